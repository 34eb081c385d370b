using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ShelfSlot
{
    // Назначенная серия для этой полки. Если null — слот пустой, принимает любую серию.
    public SeriesData assignedSeries;
    // Счётчик выложенных игрушек по ключу (idInSeries или имя игрушки).
    // Коллекция полная, когда число разных ключей равно числу игрушек в серии.
    public Dictionary<string, int> collectedToys = new Dictionary<string, int>();

    public bool IsEmpty => assignedSeries == null;

    public bool IsCollectionComplete
    {
        get
        {
            if (IsEmpty)
            {
                return false;
            }

            return collectedToys.Count == assignedSeries.TotalToysInSeries;
        }
    }

    public bool isPostedToSocials;

    public void AddToy(ToyData toy)
    {
        if (assignedSeries == null)
        {
            return;
        }

        string key = GetKey(toy);

        if (collectedToys.ContainsKey(key))
        {
            collectedToys[key] += 1;
            return;
        }

        collectedToys.Add(key, 1);
    }

    public void RemoveToy(ToyData toy)
    {
        string key = GetKey(toy);

        if (!collectedToys.ContainsKey(key))
        {
            return;
        }

        collectedToys[key] -= 1;
        if (collectedToys[key] <= 0)
        {
            collectedToys.Remove(key);
        }
    }

    public string GetKey(ToyData toy)
    {
        // Для idInSeries ключ уникален внутри серии — одного ключа достаточно.
        if (string.IsNullOrEmpty(toy.idInSeries))
        {
            return toy.toyName;
        }

        return toy.idInSeries;
    }
}
