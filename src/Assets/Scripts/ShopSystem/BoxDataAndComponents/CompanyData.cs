/*
 * Holds one company's shop setup as an asset: its box series with world-order and level
 * thresholds, and a leveling table. BoxListing answers questions about one series, such as the
 * steps a purchase earns at a given level and whether its world-order threshold is met.
 * CompanyData checks its own threshold, asks its listings whether any is unlocked, and turns
 * earned steps into level-ups. Level and step progress are non-serialized runtime fields, starting
 * at level 1 with zero steps.
 */
using System.Collections.Generic;
using UnityEngine;

// ──────────────────────────────────────────────────────────
//  BOX LISTING
//  Одна серия/коробка компании + её настройки появления.
// ──────────────────────────────────────────────────────────
[System.Serializable]
public class BoxListing
{
    [Tooltip("Коробка этой серии")]
    public BoxData boxData;

    [Header("Появление в мире")]
    [Tooltip("Через сколько мировых заказов серия вообще появляется в магазине.\n0 = доступна с самого начала.")]
    public int availableFromWorldOrders;

    [Tooltip("С какого уровня компании эта серия становится доступна для покупки.\nДо этого уровня показывается заглушка ???.")]
    public int availableFromLevel = 1;

    [Tooltip("Шагов к следующему уровню компании за 1 покупку этой коробки, по уровням.\nИндекс = уровень компании - 1. Если список короче — берётся последнее значение.")]
    public List<int> stepsPerPurchaseByLevel = new List<int> { 1 };

    [Header("Цикл исчезновения с рынка")]
    [Tooltip("Через сколько мировых заказов после ПОЯВЛЕНИЯ серия исчезает с рынка.\n0 = никогда не исчезает.")]
    public int disappearAfterWorldOrders;

    [Tooltip("Через сколько мировых заказов после ИСЧЕЗНОВЕНИЯ серия появляется снова.")]
    public int reappearAfterWorldOrders;

    [Tooltip("Сколько раз цикл исчезновения/появления повторяется.\n0 = бесконечно.")]
    public int cycleCount;

    [System.NonSerialized] public int cyclesCompleted;
    [System.NonSerialized] public bool isCurrentlyHidden;
    [System.NonSerialized] public int hiddenAtWorldOrder = -1;
    [System.NonSerialized] public int visibleSinceWorldOrder = -1;

    public int GetStepsForLevel(int companyLevel)
    {
        if (stepsPerPurchaseByLevel == null || stepsPerPurchaseByLevel.Count == 0)
            return 1;

        // Clamping makes levels past the list reuse its last value and levels below 1 use the
        // first. For example, with {1, 2}, level 5 gives index clamp(4, 0, 1) = 1 and returns 2.
        int index = Mathf.Clamp(companyLevel - 1, 0, stepsPerPurchaseByLevel.Count - 1);
        return stepsPerPurchaseByLevel[index];
    }

    // Только мировой порог появления самой серии — уровень компании НЕ учитывается.
    public bool IsWorldUnlocked(int totalWorldOrders)
    {
        // A negative threshold is treated as 0, so the series counts as unlocked from the start.
        return totalWorldOrders >= Mathf.Max(0, availableFromWorldOrders);
    }
}

// ──────────────────────────────────────────────────────────
//  COMPANY DATA
//  Компания = несколько серий (BoxListing) + свой уровень и прогресс.
// ──────────────────────────────────────────────────────────
[CreateAssetMenu(fileName = "NewCompanyData", menuName = "BlindBox/Company Data")]
public class CompanyData : ScriptableObject
{
    [Header("Идентификация")]
    public string companyName;
    public Sprite companyLogo;
    public Color panelColor = Color.white;

    [Header("Появление компании в мире")]
    [Tooltip("Через сколько мировых заказов компания вообще появляется в магазине.\n0 = доступна с самого начала.")]
    public int availableFromWorldOrders;

    [Header("Уровни компании")]
    [Tooltip("Количество шагов для перехода на каждый следующий уровень.\nИндекс 0 = шагов для перехода с 1-го на 2-й уровень, и т.д.\nКоличество уровней = stepsToNextLevel.Count + 1.")]
    public List<int> stepsToNextLevel = new List<int> { 5, 10, 20 };

    [Header("Серии коробок (в порядке отображения)")]
    public List<BoxListing> listings = new List<BoxListing>();

    [System.NonSerialized] public int currentLevel = 1;
    [System.NonSerialized] public int currentSteps = 0;

    public int MaxLevel => (stepsToNextLevel != null) ? stepsToNextLevel.Count + 1 : 1;

    /// <summary>
    /// Entry currentLevel - 1 holds the cost of leaving the current level. At the top level no
    /// entry exists and 0 is returned: with {5, 10, 20}, level 4 gives 0.
    /// </summary>
    public int StepsToNextLevel =>
        (stepsToNextLevel != null && currentLevel <= stepsToNextLevel.Count)
            ? stepsToNextLevel[currentLevel - 1]
            : 0;

    public bool IsWorldUnlocked(int totalWorldOrders)
    {
        return totalWorldOrders >= Mathf.Max(0, availableFromWorldOrders);
    }

    public bool HasAnyWorldUnlockedListing(int totalWorldOrders)
    {
        if (listings == null || listings.Count == 0) return false;

        for (int i = 0; i < listings.Count; i++)
        {
            BoxListing listing = listings[i];
            // Empty slots and listings without a box are skipped, so they never make the company
            // count as unlocked.
            if (listing == null || listing.boxData == null) continue;
            if (listing.IsWorldUnlocked(totalWorldOrders)) return true;
        }

        return false;
    }

    public bool AddSteps(int steps)
    {
        // At max level the added steps are dropped and currentSteps stays as it was.
        if (currentLevel >= MaxLevel) return false;

        currentSteps += steps;
        bool levelUp = false;

        // Carries the overflow across several levels in one call. With {5, 10, 20}, level 1 with 3
        // steps plus 14 gives 17, then 12 at level 2, then 2 at level 3, where 2 < 20 stops the
        // loop. The StepsToNextLevel > 0 test ends the loop at the top level and on a zero table
        // entry.
        while (currentLevel < MaxLevel && currentSteps >= StepsToNextLevel && StepsToNextLevel > 0)
        {
            currentSteps -= StepsToNextLevel;
            currentLevel++;
            levelUp = true;
        }

        return levelUp;
    }
}
