/*
 * Shows one inventory cell that holds either a toy or a box: its icon, a count badge, and a sell
 * button with a price that appear only while the cell is selected and has content. Setup,
 * SetupAsBoxSlot and SetBoxVisual choose the content, and SetCount and SetSelected then decide
 * what is visible. ConfigureVisualLayout stores a target cell size and sorting. RefreshVisualScale
 * fits the sprite into that size, and RefreshColliderSize sizes a trigger collider on the root to
 * match it. The ToyIcon child and the root collider are created on demand when missing.
 */
using System;
using TMPro;
using UnityEngine;

public class ToySlotView : MonoBehaviour
{
    [Header("Визуал")]
    public SpriteRenderer toyIcon;
    public Transform visualAnchor;

    public TextMeshPro nameLabel;
    public TextMeshPro priceLabel;

    public TextMeshPro countBadge;

    [Header("Кнопка продажи")]
    public SceneButton sellButton;

    [Header("Оверлей пустой ячейки")]
    public GameObject emptyOverlay;

    [Header("Выделение")]
    public Color normalColor = Color.white;
    public Color selectedColor = new Color(1f, 0.92f, 0.7f, 1f);

    public bool showCountWhenSingle = true;
    public bool showNameLabel = false;

    [Header("Сортировка (Z-Index)")]
    [Tooltip("Слой отрисовки для иконки фигурки")]
    public int spriteSortingOrder = 30;

    [Header("Подгонка изображения в ячейку")]
    [Range(0.1f, 1f)]
    public float visualFillPercent = 0.78f;
    /// <summary>
    /// World-space size of the cell. It stays one unit square until ConfigureVisualLayout sets it.
    /// </summary>
    private Vector2 _targetVisualSize = Vector2.one;

    private ToyData currentToy;
    private BoxData currentBoxData;
    private Action onSell;
    private bool isBoxSlot;
    private bool isSelected;
    private int currentCount;
    private float currentSellPrice;
    /// <summary>
    /// A zero here means not configured: ApplyVisualSorting then leaves the icon's layer unchanged
    /// and falls back to spriteSortingOrder.
    /// </summary>
    private int _targetSortingLayerID;
    private int _targetSortingOrder;
    private Collider2D _rootClickCollider;

    public ToyData CurrentToy => currentToy;
    public BoxData CurrentBoxData => currentBoxData;
    public bool IsBoxSlot => isBoxSlot;
    public bool HasContent => currentCount > 0;

    /// <summary>
    /// The fields are stored first because the sorting, scale and collider steps below all read
    /// them.
    /// </summary>
    public void ConfigureVisualLayout(Vector2 targetVisualSize, int sortingLayerID, int sortingOrder)
    {
        _targetVisualSize = targetVisualSize;
        _targetSortingLayerID = sortingLayerID;
        _targetSortingOrder = sortingOrder;

        EnsureToyIconExists();
        EnsureRootClickCollider();
        ApplyVisualSorting();
        RefreshVisualScale();
        RefreshColliderSize();
    }

    /// <summary>
    /// Count is reset to 0, so the slot shows its empty overlay until SetCount. The sell price
    /// starts at the toy's basePrice until SetSellPrice replaces it.
    /// </summary>
    public void Setup(ToyData toy, Action onSellCallback)
    {
        currentToy = toy;
        currentBoxData = null;
        isBoxSlot = false;
        onSell = onSellCallback;
        currentSellPrice = toy != null ? toy.basePrice : 0f;

        EnsureToyIconExists();
        EnsureRootClickCollider();

        if (nameLabel != null)
            nameLabel.text = toy != null ? toy.toyName : "—";

        BindSellButton();
        UpdateButtonEffectText();
        RefreshDisplayedSprite();
        SetSelected(false);
        SetCount(0);
    }

    /// <summary>
    /// No BoxData yet, so the icon sprite is null until SetBoxVisual supplies one.
    /// </summary>
    public void SetupAsBoxSlot(Action onSellCallback)
    {
        currentToy = null;
        currentBoxData = null;
        isBoxSlot = true;
        onSell = onSellCallback;
        currentSellPrice = 0f;

        EnsureToyIconExists();
        EnsureRootClickCollider();

        if (nameLabel != null)
            nameLabel.text = "Коробка";

        BindSellButton();
        RefreshDisplayedSprite();
        SetSelected(false);
        SetCount(0);
    }

    /// <summary>
    /// Does not rebind the sell callback or reset selection, so the callback from SetupAsBoxSlot
    /// and any current selection stay in place.
    /// </summary>
    public void SetBoxVisual(BoxData boxData, int count, float sellPrice)
    {
        currentBoxData = boxData;
        currentToy = null;
        isBoxSlot = true;
        currentSellPrice = sellPrice;

        EnsureToyIconExists();
        EnsureRootClickCollider();

        if (nameLabel != null)
            nameLabel.text = "Коробка";

        UpdateButtonEffectText();
        RefreshDisplayedSprite();
        SetCount(count);
    }

    public void SetSellPrice(float price)
    {
        currentSellPrice = price;
        UpdateButtonEffectText();
        RefreshAuxiliaryVisibility();
    }

    public void SetCount(int count)
    {
        // Negative counts clamp to 0.
        currentCount = Mathf.Max(0, count);
        bool hasValidSprite = toyIcon != null && toyIcon.sprite != null;
        // The icon shows only with a count and a sprite. For example, count 2 with a null sprite
        // keeps the overlay visible, while the badge still reads x2.
        bool showContent = HasContent && hasValidSprite;

        if (emptyOverlay != null)
            emptyOverlay.SetActive(!showContent);

        if (toyIcon != null)
            toyIcon.gameObject.SetActive(showContent);

        if (countBadge != null)
        {
            // With showCountWhenSingle off, the badge appears only from a count of 2.
            bool show = HasContent && (showCountWhenSingle || currentCount > 1);
            countBadge.gameObject.SetActive(show);
            countBadge.text = $"x{currentCount}";
        }

        RefreshAuxiliaryVisibility();
    }

    public void SetSelected(bool selected)
    {
        // A slot with no content cannot become selected, so SetSelected(true) at count 0 leaves it
        // unselected.
        isSelected = selected && HasContent;

        if (toyIcon != null)
            toyIcon.color = isSelected ? selectedColor : normalColor;

        RefreshAuxiliaryVisibility();
    }

    /// <summary>
    /// Хит-тест точки в мире у этой фигурки и любой её встраиваемой кнопки.
    /// </summary>
    public bool ContainsPoint(Vector2 worldPos)
    {
        // Inactive children are searched too, but disabled colliders are skipped. The set covers
        // the root click collider and any collider on the sell button.
        Collider2D[] colliders = GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider2D c = colliders[i];
            if (c == null || !c.enabled) continue;
            if (c.OverlapPoint(worldPos)) return true;
        }
        return false;
    }

    private void RefreshDisplayedSprite()
    {
        EnsureToyIconExists();
        if (toyIcon == null)
            return;

        if (isBoxSlot)
            toyIcon.sprite = ResolveBoxSprite(currentBoxData);
        else
            toyIcon.sprite = currentToy != null ? currentToy.toySprite : null;

        ApplyVisualSorting();
        RefreshVisualScale();
        RefreshColliderSize();

        // Clears any highlight tint left on an empty slot.
        if (!HasContent)
            toyIcon.color = normalColor;
    }

    private Sprite ResolveBoxSprite(BoxData boxData)
    {
        if (boxData == null)
            return null;

        // Uses side 0 of the box. A SpriteRenderer found in that side's prefab wins over the
        // side's own sprite.
        BoxSide sourceSide = boxData.GetSide(0, false);
        if (sourceSide == null)
            return null;

        if (sourceSide.prefab != null)
        {
            SpriteRenderer prefabRenderer = sourceSide.prefab.GetComponentInChildren<SpriteRenderer>(true);
            if (prefabRenderer != null)
                return prefabRenderer.sprite;
        }

        return sourceSide.sprite;
    }

    private void ApplyVisualSorting()
    {
        if (toyIcon == null)
            return;

        if (_targetSortingLayerID != 0)
            toyIcon.sortingLayerID = _targetSortingLayerID;

        toyIcon.sortingOrder = _targetSortingOrder != 0 ? _targetSortingOrder : spriteSortingOrder;
    }

    private void RefreshVisualScale()
    {
        if (toyIcon == null || toyIcon.sprite == null)
            return;

        Vector2 spriteSize = toyIcon.sprite.bounds.size;
        // Zero-sized sprite bounds are treated as 1 to avoid dividing by zero.
        float spriteWidth = Mathf.Approximately(spriteSize.x, 0f) ? 1f : spriteSize.x;
        float spriteHeight = Mathf.Approximately(spriteSize.y, 0f) ? 1f : spriteSize.y;

        float maxWidth = _targetVisualSize.x * visualFillPercent;
        float maxHeight = _targetVisualSize.y * visualFillPercent;

        // A target size of 0 or below makes the limit equal to the sprite size, which gives a
        // scale of 1 on that axis.
        if (maxWidth <= 0f) maxWidth = spriteWidth;
        if (maxHeight <= 0f) maxHeight = spriteHeight;

        // Uniform scale limited by the tighter axis. Example: a 2x2 cell at 0.78 allows 1.56, and
        // a 1x0.5 sprite gets min(1.56, 3.12) = 1.56.
        float scale = Mathf.Min(maxWidth / spriteWidth, maxHeight / spriteHeight);
        toyIcon.transform.localScale = new Vector3(scale, scale, 1f);
        toyIcon.transform.localPosition = Vector3.zero;
    }

    private void BindSellButton()
    {
        if (sellButton == null)
            return;

        // Removing before adding keeps repeated Setup calls from stacking the handler.
        sellButton.OnClicked -= OnSellClicked;
        sellButton.OnClicked += OnSellClicked;
    }

    private void RefreshAuxiliaryVisibility()
    {
        // The sell button and price label are shown only for a selected slot with content, and
        // hidden otherwise.
        bool showAux = isSelected && HasContent;

        if (sellButton != null)
            sellButton.gameObject.SetActive(showAux);

        if (priceLabel != null)
        {
            priceLabel.gameObject.SetActive(showAux);
            priceLabel.text = showAux ? FormatMoney(currentSellPrice) : string.Empty;
        }

        if (nameLabel != null)
            nameLabel.gameObject.SetActive(showNameLabel && HasContent);
    }

    private void UpdateButtonEffectText()
    {
        if (sellButton == null)
            return;

        ButtonClickEffect effect = sellButton.GetComponent<ButtonClickEffect>();
        if (effect != null)
            effect.SetEffectText("+" + FormatMoney(currentSellPrice));
    }

    private static string FormatMoney(float value)
    {
        // Whole values print without decimals, so 12 gives "$12" and 12.5 gives "$12.50". The
        // decimal separator follows the current culture.
        if (Mathf.Approximately(value, Mathf.Round(value)))
            return $"${value:F0}";

        return $"${value:F2}";
    }

    private void EnsureToyIconExists()
    {
        if (toyIcon != null)
            return;

        // Transform.Find with a plain name looks only at direct children of this transform.
        Transform existingChild = transform.Find("ToyIcon");
        if (existingChild != null)
        {
            toyIcon = existingChild.GetComponent<SpriteRenderer>();
            if (toyIcon != null)
            {
                ApplyVisualSorting();
                return;
            }
        }

        Transform parent = visualAnchor != null ? visualAnchor : transform;
        GameObject iconObject = new GameObject("ToyIcon");
        iconObject.transform.SetParent(parent, false);
        iconObject.transform.localPosition = Vector3.zero;
        iconObject.transform.localScale = Vector3.one;
        toyIcon = iconObject.AddComponent<SpriteRenderer>();
        ApplyVisualSorting();
    }

    private void EnsureRootClickCollider()
    {
        if (_rootClickCollider != null)
            return;

        // Any existing Collider2D on the root is reused, but only a BoxCollider2D is resized
        // later.
        _rootClickCollider = GetComponent<Collider2D>();
        if (_rootClickCollider == null)
            _rootClickCollider = gameObject.AddComponent<BoxCollider2D>();
    }

    private void RefreshColliderSize()
    {
        EnsureRootClickCollider();

        if (!(_rootClickCollider is BoxCollider2D boxCollider))
            return;

        // BoxCollider2D.size is in local units, so the world target is divided by lossyScale.
        // Example: a target of 2 with scale 0.5 gives size 4. A near-zero scale counts as 1, and
        // each side is at least 0.05.
        Vector3 scale = transform.lossyScale;
        float safeScaleX = Mathf.Abs(scale.x) < 0.0001f ? 1f : Mathf.Abs(scale.x);
        float safeScaleY = Mathf.Abs(scale.y) < 0.0001f ? 1f : Mathf.Abs(scale.y);

        boxCollider.size = new Vector2(
            Mathf.Max(0.05f, _targetVisualSize.x / safeScaleX),
            Mathf.Max(0.05f, _targetVisualSize.y / safeScaleY));
        boxCollider.offset = Vector2.zero;
        // As a trigger, the collider serves clicks and hit tests and produces no physical
        // collisions.
        boxCollider.isTrigger = true;
    }

    private void OnSellClicked() => onSell?.Invoke();

    private void OnDestroy()
    {
        // Unsubscribes so the button no longer calls into a destroyed slot.
        if (sellButton != null)
            sellButton.OnClicked -= OnSellClicked;
    }
}
