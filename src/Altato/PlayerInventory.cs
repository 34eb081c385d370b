/*
 * Keeps the single shared inventory: money balance, boxes set aside in the stash, and per-series
 * counts of collected toys. Awake makes the first instance the static Instance and destroys later
 * duplicates. Earn and Spend change the balance and raise OnBalanceChanged. Toys are counted
 * inside each series under a key from idInSeries or toyName. A separate lowercase key set
 * remembers toys seen even after they are removed. Events report stashing, additions and removals
 * to listeners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Хранит коллекционные фигурки (по сериям) И коробки, отложенные в кладовку.
///
/// Коробка помещается в кладовку (<see cref="StashBox"/>), а фигурка попадает
/// в коллекцию через <see cref="AddToy"/>.
/// </summary>
public class PlayerInventory : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance; later ones destroy their own game object.
    /// </summary>
    public static PlayerInventory Instance { get; private set; }

    /// <summary>
    /// Copied into the balance only once, in Awake.
    /// </summary>
    [Header("Начальный баланс")]
    [SerializeField] private float startingBalance = 100f;

    private float balance;
    /// <summary>
    /// Inspector mirror of the balance; editing it does not change the balance.
    /// </summary>
    [Header("Отладка")]
    [SerializeField] private float balanceDebug;

    public event Action<float> OnBalanceChanged;
    public event Action<StashedBoxEntry> OnBoxStashed;
    public event Action<ToyData> OnToyAdded;
    public event Action<ToyData> OnToyRemoved;

    // ─── Отложенные коробки ───────────────────────────────
    private List<StashedBoxEntry> stashedBoxes = new List<StashedBoxEntry>();

    // ─── Коллекция фигурок: SeriesData -> {ToyId: count} ───
    private Dictionary<SeriesData, Dictionary<string, int>> collectedToys
        = new Dictionary<SeriesData, Dictionary<string, int>>();

    /// <summary>
    /// Filled only through MarkSeriesOpened and independent of what is collected.
    /// </summary>
    private HashSet<SeriesData> openedSeries = new HashSet<SeriesData>();
    /// <summary>
    /// RemoveToy never clears it, so a toy stays seen after its last copy is gone.
    /// </summary>
    private HashSet<string> seenToyKeys = new HashSet<string>();

    // ─── Счётчики для достижений ───
    public float TotalEarned { get; private set; }
    /// <summary>
    /// Incremented only by RegisterOrder.
    /// </summary>
    public int TotalOrders { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        balance = startingBalance;
        balanceDebug = balance;
    }

    public float Balance => balance;

    /// <summary>
    /// Inclusive: a balance of 10 can afford exactly 10.
    /// </summary>
    public bool CanAfford(float amount) => balance >= amount;

    public void Earn(float amount)
    {
        // Zero and negative amounts are ignored, so TotalEarned only grows.
        if (amount <= 0) return;
        balance += amount;
        TotalEarned += amount;
        balanceDebug = balance;
        OnBalanceChanged?.Invoke(balance);
    }

    public bool Spend(float amount)
    {
        // When short, returns false and leaves the balance alone; e.g. 100 minus 30 leaves 70 and
        // reports 70.
        if (!CanAfford(amount)) return false;
        balance -= amount;
        balanceDebug = balance;
        OnBalanceChanged?.Invoke(balance);
        return true;
    }

    public void RegisterOrder()
    {
        TotalOrders++;
    }

    // ═══════════════════════════════════════════════════════════════
    //  КОРОБКИ В КЛАДОВКЕ
    // ═══════════════════════════════════════════════════════════════

    /// <summary>Кладётся в кладовку. Фигурка здесь НЕ открывается.</summary>
    public void StashBox(StashedBoxEntry entry)
    {
        // The same entry can be added more than once.
        stashedBoxes.Add(entry);
        OnBoxStashed?.Invoke(entry);
    }

    public IReadOnlyList<StashedBoxEntry> GetStashedBoxes() => stashedBoxes;

    public void RemoveStashedBox(StashedBoxEntry entry)
    {
        // Removes the first match by List.Remove equality and raises no event.
        stashedBoxes.Remove(entry);
    }

    public void MarkSeriesOpened(SeriesData series)
    {
        if (series != null) openedSeries.Add(series);
    }

    public bool IsSeriesOpened(SeriesData series)
    {
        return series != null && openedSeries.Contains(series);
    }

    // ═══════════════════════════════════════════════════════════════
    //  ФИГУРКИ КОЛЛЕКЦИИ
    // ═══════════════════════════════════════════════════════════════

    public void AddToy(ToyData toy)
    {
        if (toy == null || toy.series == null)
        {
            Debug.LogWarning("[PlayerInventory] AddToy: toy или toy.series == null.");
            return;
        }

        // Marked seen before counting, so the toy is seen even if it is later removed.
        MarkToySeen(toy);

        if (!collectedToys.ContainsKey(toy.series))
            collectedToys[toy.series] = new Dictionary<string, int>();

        string key = GetKey(toy);
        // A missing key reads as 0, so the first copy is stored as 1.
        collectedToys[toy.series].TryGetValue(key, out int current);
        collectedToys[toy.series][key] = current + 1;

        OnToyAdded?.Invoke(toy);
    }

    public bool HasSeenToy(ToyData toy)
    {
        if (toy == null) return false;
        return seenToyKeys.Contains(GetSeenKey(toy));
    }

    public void MarkToySeen(ToyData toy)
    {
        if (toy == null) return;
        seenToyKeys.Add(GetSeenKey(toy));
    }

    private static string GetSeenKey(ToyData toy)
    {
        if (toy == null) return string.Empty;
        // internalId wins when present; otherwise, e.g., series internalId S1 with idInSeries A
        // gives toy_s1_a.
        if (!string.IsNullOrEmpty(toy.internalId))
            return toy.internalId.ToLowerInvariant();

        string seriesId = toy.series != null ? toy.series.internalId : "unknown";
        string toyKey = !string.IsNullOrEmpty(toy.idInSeries) ? toy.idInSeries : toy.toyName;
        return $"toy_{seriesId}_{toyKey}".ToLowerInvariant();
    }

    /// <summary>Удаляет 1 фигурку. Возвращает false если её нет.</summary>
    public bool RemoveToy(ToyData toy)
    {
        if (toy == null || toy.series == null) return false;
        if (!collectedToys.TryGetValue(toy.series, out var seriesDict)) return false;

        string key = GetKey(toy);
        if (!seriesDict.TryGetValue(key, out int count) || count <= 0) return false;

        // The entry is removed at the last copy, so stored counts are always positive; the series
        // dictionary itself stays.
        if (count == 1)
            seriesDict.Remove(key);
        else
            seriesDict[key] = count - 1;

        OnToyRemoved?.Invoke(toy);
        return true;
    }

    /// <summary>Удаляет ВСЕ фигурки одной серии из коллекции.</summary>
    public void RemoveAllToysOfSeries(SeriesData series)
    {
        if (series == null) return;
        if (!collectedToys.ContainsKey(series)) return;

        if (series.toys != null)
        {
            // Raises OnToyRemoved once per copy, e.g. three copies give three events, then drops
            // the series entry whole.
            foreach (var toy in series.toys)
            {
                if (toy == null) continue;
                string key = GetKey(toy);
                if (collectedToys[series].TryGetValue(key, out int count))
                {
                    for (int i = 0; i < count; i++)
                        OnToyRemoved?.Invoke(toy);
                }
            }
        }

        collectedToys.Remove(series);
    }

    public int GetToyCount(ToyData toy)
    {
        if (toy == null || toy.series == null) return 0;
        if (!collectedToys.TryGetValue(toy.series, out var seriesDict)) return 0;
        string key = GetKey(toy);
        return seriesDict.TryGetValue(key, out int count) ? count : 0;
    }

    public bool IsSeriesComplete(SeriesData series)
    {
        if (series == null) return false;
        if (!collectedToys.TryGetValue(series, out var seriesDict)) return false;

        // Counts series toys with at least one copy and compares that with TotalToysInSeries.
        int unique = 0;
        if (series.toys != null)
        {
            foreach (var toy in series.toys)
            {
                if (toy == null) continue;
                if (seriesDict.TryGetValue(GetKey(toy), out int count) && count > 0)
                    unique++;
            }
        }
        return unique >= series.TotalToysInSeries;
    }

    public float GetSeriesCollectionValue(SeriesData series)
    {
        float total = 0;
        if (series?.toys == null) return total;
        foreach (var toy in series.toys)
        {
            if (toy == null) continue;
            int count = GetToyCount(toy);
            // Sums price × copies, e.g. two copies at 5 and one at 12 give 22.
            if (count > 0) total += toy.basePrice * count;
        }
        return total;
    }

    private static string GetKey(ToyData toy)
    {
        // Toys in one series that share this key share one count; callers pass only non-null toys.
        if (string.IsNullOrEmpty(toy.idInSeries)) return toy.toyName;
        return toy.idInSeries;
    }
}

/// <summary>
/// Одна отложенная коробка в кладовке.
/// - <see cref="toyData"/> = null для «сырой» коробки (фигурка ещё не раскрыта).
/// </summary>
[Serializable]
public class StashedBoxEntry
{
    public BoxData boxData;
    public string toyId;
    public ToyData toyData;
    public DeliveryQuality quality;
    public DateTime purchaseTime;
}
