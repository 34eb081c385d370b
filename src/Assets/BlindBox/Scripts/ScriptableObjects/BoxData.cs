/*
 * Describes one blind box as a Unity asset: its series, packaging art, per-side art with optional
 * damaged variants, price and delivery time. The opening method follows from sideCount. Side
 * lookups fall back from damaged art to normal art. The resale price applies damage and off-market
 * multipliers to three quarters of the base price.
 */
using UnityEngine;

// Тип открытия вычисляется автосимвольно из sideCount: Two → Clicks, Four → SplineCut.
[CreateAssetMenu(fileName = "NewBoxData", menuName = "BlindBox/Box Data")]
public class BoxData : ScriptableObject
{
    [Header("ID")]
    [HideInInspector] public string internalId;

    [Header("Серия")]
    public SeriesData assignedSeries;

    [Header("Название и описание (автозаполняется из серии)")]
    public string displayName;
    [TextArea(1, 3)] public string description;

    [Header("Упаковка")]
    [Tooltip("Префаб упаковочной коробки.")]
    public GameObject packagingPrefab;
    [Tooltip("Спрайт упаковки для нарезки.")]
    public Sprite packagingSprite;
    [Tooltip("Спрайт второй части упаковки (фон).")]
    public Sprite packagingSpriteBack;

    [Header("Стороны коробки (авторесайз под sideCount)")]
    [Tooltip("Two: [перед, зад]\nFour: [перед, зад, верх, низ]")]
    public BoxSide[] sides;

    [Header("Стороны при повреждённой упаковке (опционально)")]
    [Tooltip("Показываются вместо sides когда hitCount > maxDamageHits.\n" +
             "Авторесайз под sideCount. Оставьте пустыми слоты где нет повреждённой версии — тогда используется обычная сторона.")]
    public BoxSide[] damagedSides;

    [Header("Допустимое количество касаний при резе до ухудшения упаковки")]
    [Tooltip("0 = любое касание портит упаковку. N = до N касаний включительно считаются допустимыми.")]
    public int maxDamageHits = 0;

    [Header("Цена")]
    public float basePrice;

    [Header("Доставка")]
    public float deliverySeconds = 5f;

    [Header("Тип коробки")]
    public BoxSideCount sideCount = BoxSideCount.Four;

    /// <summary>
    /// Two sides open by clicks. Four sides, the default, open by spline cut.
    /// </summary>
    public OpenMethod OpenMethod => sideCount == BoxSideCount.Two ? OpenMethod.Clicks : OpenMethod.SplineCut;

    /// При damaged=true возвращает damagedSides[index], если задан. Иначе sides[index].
    public BoxSide GetSide(int index, bool damaged = false)
    {
        // A damaged slot is used only when it holds a sprite or a prefab; an empty slot falls
        // through to the normal side.
        if (damaged && damagedSides != null && index < damagedSides.Length)
        {
            var ds = damagedSides[index];
            if (ds != null && (ds.sprite != null || ds.prefab != null)) return ds;
        }
        // A missing array or an index past its end returns null instead of throwing.
        if (sides == null || index >= sides.Length) return null;
        return sides[index];
    }

    public Sprite GetSideSprite(int index, bool damaged = false)
    {
        var s = GetSide(index, damaged);
        if (s == null) return null;
        // A prefab takes precedence over the plain sprite. Its SpriteRenderer's sprite is
        // returned, or null if it has no SpriteRenderer.
        if (s.prefab != null)
        {
            var sr = s.prefab.GetComponent<SpriteRenderer>();
            return sr != null ? sr.sprite : null;
        }
        return s.sprite;
    }

    [Tooltip("Множитель при повреждённой упаковке.")]
    public float damagedMultiplier = 0.6f;
    [Tooltip("Множитель при исчезновении с рынка, упаковка цела.")]
    public float offMarketSealedMultiplier = 1f;
    [Tooltip("Множитель при исчезновении с рынка, упаковка повреждена.")]
    public float offMarketDamagedMultiplier = 1f;

    /// Цена продажи коробки (base * 0.75) с модификаторами damaged/offMarket.
    public float GetResalePrice(bool damaged, bool offMarket = false)
    {
        // Rounding up happens both before and after the multipliers. For example, basePrice 10
        // gives ceil(7.5) = 8, and damaged gives 8 × 0.6 = 4.8, which rounds up to 5.
        float p = Mathf.Ceil(basePrice * 0.75f);
        if (damaged) p *= damagedMultiplier;
        // The off-market multiplier depends on the damage state. With the default of 1, the price
        // is unchanged.
        if (offMarket) p *= damaged ? offMarketDamagedMultiplier : offMarketSealedMultiplier;
        return Mathf.Ceil(p);
    }
}

public enum BoxSideCount { Two, Four }

public enum OpenMethod { Clicks, SplineCut }

/// <summary>
/// Serializable so that Unity stores BoxSide entries inside the sides and damagedSides arrays.
/// </summary>
[System.Serializable]
public class BoxSide
{
    public Sprite sprite;
    public GameObject prefab;
}
