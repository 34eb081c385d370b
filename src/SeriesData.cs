/*
 * Holds one toy series as an asset: brand, insert prefab, owner company, the toys array, rarity
 * odds and sale multipliers. RecalculateChances turns rarePer and secretPer into per-slot
 * probabilities in computedChances, which runs parallel to toys, and copies each one onto its
 * ToyData as a percentage. GetRandomToy recalculates on every draw and then walks the cumulative
 * sum. The price helpers derive suggested toy prices and a full-set value from the toys' rarities
 * and base prices.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewSeriesData", menuName = "BlindBox/Series Data")]
public class SeriesData : ScriptableObject
{
    [Header("ID")]
    [HideInInspector]
    public string internalId;

    [Header("Бренд и серия")]
    public string brandName;
    public string seriesName;
    [TextArea(1, 3)]
    public string description;

    [Tooltip("Спрайт вкладыша — иконка SO в Project window")]
    public Sprite insertSprite;

    [Tooltip("Префаб вкладыша — GameObject с VkladyshView и дочерними VkladyshSticker.")]
    public GameObject vkladyshPrefab;

    [Header("Компания-производитель")]
    [Tooltip("Компания, которой начисляется опыт при публикации коллекции.")]
    public CompanyData ownerCompany;

    public ToyData[] toys;

    /// <summary>
    /// Indexed like toys and rebuilt from scratch by RecalculateChances; a null slot gets 0 so it
    /// adds nothing to the cumulative walk.
    /// </summary>
    [HideInInspector]
    public float[] computedChances;

    [Header("Игрушки")]
    [Range(4, 20)]
    public int toyCount = 6;
    
    [Header("Шансы редкости")]
    [Tooltip("Rare появляется 1 раз в N попыток. Например 10 = 10%")]
    public int rarePer = 10;
    [Tooltip("Secret появляется 1 раз в N попыток. Например 20 = 5%")]
    public int secretPer = 20;

    [Header("Коллекция — продажа и публикация")]
    [Tooltip("Множитель стоимости при продаже полной коллекции через SellAll.\n1.0 = базовая стоимость. 1.25 = +25% бонус за полный набор.")]
    public float collectionSellMultiplier = 1.25f;
    [Tooltip("Бонус за публикацию: доля от стоимости коллекции.\n0.1 = 10% от суммарной цены игрушек в коллекции.")]
    public float postBonusMultiplier = 0.1f;
    [Tooltip("Опыт компании-производителя за публикацию полной коллекции в соцсети.")]
    public int postXpReward = 5;

    /// <summary>
    /// Counts null slots too, unlike GetAssignedToyCount.
    /// </summary>
    public int TotalToysInSeries => toys?.Length ?? 0;

    public int GetAssignedToyCount()
    {
        if (toys == null) return 0;
        int count = 0;
        for (int i = 0; i < toys.Length; i++)
            if (toys[i] != null) count++;
        return count;
    }

    public int GetCommonAndRareToyCount()
    {
        if (toys == null) return 0;
        int count = 0;
        for (int i = 0; i < toys.Length; i++)
        {
            ToyData t = toys[i];
            if (t == null) continue;
            if (t.rarity == ToyRarity.Common || t.rarity == ToyRarity.Rare)
                count++;
        }
        return count;
    }

    public float GetSuggestedToyPrice(ToyRarity rarity, float boxBasePrice)
    {
        if (boxBasePrice <= 0f)
            return 0f;

        // Example: boxBasePrice 9 gives basePrice ceil(4.5) = 5; with 5 common or rare toys and 6
        // assigned, Rare costs 25 and Secret 150. The Max(1, …) keeps a series with no commons or
        // rares from pricing its rarities at 0.
        float basePrice = Mathf.Ceil(boxBasePrice * 0.5f);
        int commonAndRareCount = Mathf.Max(1, GetCommonAndRareToyCount());
        int assignedCount = Mathf.Max(1, GetAssignedToyCount());

        return rarity switch
        {
            ToyRarity.Rare => Mathf.Ceil(basePrice * commonAndRareCount),
            ToyRarity.Secret => Mathf.Ceil(basePrice * commonAndRareCount * assignedCount),
            _ => basePrice
        };
    }

    public ToyData GetRandomToy()
    {
        if (toys == null || toys.Length == 0)
            return null;

        // Rebuilds computedChances first, so its length matches the current toys array and index i
        // below stays in range.
        RecalculateChances();

        // The float overload of Random.Range includes both ends, so rand lies in [0, 1].
        float rand = UnityEngine.Random.Range(0f, 1f);
        float cumulative = 0f;

        for (int i = 0; i < toys.Length; i++)
        {
            if (toys[i] == null) continue;
            cumulative += computedChances[i];
            if (rand <= cumulative)
                return toys[i];
        }

        // Reached when rand is above the summed chances, for example when there are no commons and
        // the rare plus secret chances add up to less than 1; the last slot is returned then.
        return toys[toys.Length - 1];
    }

    public void RecalculateChances()
    {
        if (toys == null || toys.Length == 0)
            return;

        computedChances = new float[toys.Length];

        // rarePer 10 gives 0.1. A value of 0 or below turns that rarity's chance off.
        float rareChance = rarePer > 0 ? 1f / rarePer : 0f;
        float secretChance = secretPer > 0 ? 1f / secretPer : 0f;

        int commonCount = 0, rareCount = 0, secretCount = 0;
        foreach (var t in toys)
        {
            if (t == null) continue;
            // Any rarity other than Secret or Rare is counted as common here.
            if (t.rarity == ToyRarity.Secret) secretCount++;
            else if (t.rarity == ToyRarity.Rare) rareCount++;
            else commonCount++;
        }

        // Example: 6 toys with 1 rare (rarePer 10) and 1 secret (secretPer 20) leave 1 - 0.1 -
        // 0.05 = 0.85, so each of the 4 commons gets 0.2125. If the rare and secret chances exceed
        // 1, this is clamped to 0 and the commons get nothing.
        float remaining = Mathf.Max(0f, 1f - rareChance * rareCount - secretChance * secretCount);
        float commonChance = commonCount > 0 ? remaining / commonCount : 0f;

        for (int i = 0; i < toys.Length; i++)
        {
            if (toys[i] == null)
            {
                computedChances[i] = 0f;
                continue;
            }

            float chance = toys[i].rarity switch
            {
                ToyRarity.Secret => secretChance,
                ToyRarity.Rare => rareChance,
                _ => commonChance
            };

            computedChances[i] = chance;
            // Stores the chance as a percentage on the toy object itself, so 0.2125 becomes 21.25.
            toys[i].dropChancePercent = chance * 100f;
        }
    }

    public float GetCollectionValue()
    {
        if (toys == null) return 0f;
        float sum = 0f;
        foreach (var t in toys)
            if (t != null) sum += t.basePrice;
        // Example: base prices 10, 10 and 20 sum to 40, and 40 * 5 * 1.25 = 250.
        return Mathf.Ceil(sum * 5f * collectionSellMultiplier);
    }
}
