/*
 * Asset type that describes one collectible toy: its display name, hover text and sprite, the
 * series it belongs to and its code there, an optional packaging number sprite, rarity, drop
 * chance and price.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewToyData", menuName = "BlindBox/Toy Data")]
public class ToyData : ScriptableObject
{
    [Header("ID")]
    [HideInInspector] public string internalId; // Для будущего сохранения

    [Header("Основное")]
    public string toyName;                      // Акула Спаркс (или №185)
    /// <summary>
    /// ToyRevealLayer shows this text as a subtitle the first time the toy is revealed, and shows
    /// nothing when it is blank.
    /// </summary>
    [TextArea(1, 3)] public string hoverDescription;
    public Sprite toySprite;

    [Header("Серия")]
    public SeriesData series;
    [Tooltip("Номер в серии. Есть у всех игрушек (A2, B3 и т.д.)")]
    public string idInSeries;

    [Header("Номер на упаковке")]
    [Tooltip("Не у всех игрушек есть номер на упаковке")]
    public bool hasNumberOnPackaging;
    [Tooltip("Спрайт номера/символа на упаковке")]
    public Sprite packagingNumberSprite;

    [Header("Редкость и цена")]
    public ToyRarity rarity;

    [Tooltip("Автовычисляется из SeriesData. Не редактировать вручную.")]
    [HideInInspector] public float dropChancePercent; 

    /// <summary>
    /// ToyRevealLayer shows this as a dollar label with no decimals (12.4 shows as $12) and pays it
    /// in full when the toy is sold.
    /// </summary>
    [Tooltip("Рассчитывается автоматически от цены коробки. При ручном вводе авторасчет не мешает, пока не нажата кнопка в редакторе.")]
    public float basePrice;
}

public enum ToyRarity { Common, Rare, Secret }
