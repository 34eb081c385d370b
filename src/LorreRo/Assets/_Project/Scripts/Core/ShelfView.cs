/*
 * Shows one toy series on a shelf as a row of cells: the first cell stands for the player's
 * stashed boxes of that series, and each later cell stands for one toy of the series. AssignSeries
 * builds the row from clones of squareTemplate sized to fit backRenderer, and RefreshFromInventory
 * then fills each cell with a sprite, a collider, a SceneButton and an "xN" label, or removes them
 * when the count is zero. Toy counts come from the local shelfToyCounts, which only AddToy raises;
 * box counts come from PlayerInventory's stashed boxes. Clicking a filled cell selects it and
 * spawns a sell popup that sells one toy or one box, while btnAction sells, or first posts and
 * then sells, a complete set. When no toys and no boxes remain, the shelf clears itself and hands
 * the series back to ShelfManager.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;

public class ShelfView : MonoBehaviour
{
    /// <summary>
    /// World-space offset added to GetCellWorldPos of the selected cell to place the sell popup.
    /// </summary>
    public Vector3 itemSellButtonOffset = new Vector3(0.42f, 0.12f, -0.05f);
    /// <summary>
    /// World-space offset from a cell's content position to its "xN" count label.
    /// </summary>
    public Vector3 itemCountOffset = new Vector3(0f, -0.42f, -0.01f);

    [Header("Цвета предметов")]
    public Color normalItemColor = Color.white;
    /// <summary>
    /// Normal tint of the selected cell, and the hover and pressed tint of every cell button and of
    /// the sell popup.
    /// </summary>
    public Color selectedItemColor = new Color(1f, 0.92f, 0.72f, 1f);

    [Header("Структура: Подложки")]
    public SpriteRenderer backRenderer;
    /// <summary>
    /// Hidden in Awake and cloned once per cell by CreateCell; its local y, z, rotation and y/z
    /// scale are reused for every cell, while x position and x scale are recomputed by BuildRow.
    /// </summary>
    public GameObject squareTemplate;
    public GameObject toySlotPrefab;

    [Header("Структура: UI Полки")]
    public TextMeshPro seriesLabel;

    [Header("Структура: Универсальная Кнопка")]
    public SceneButton btnAction;
    public TextMeshPro actionPriceText;

    [Header("Структура: Инфо-строка")]
    public GameObject lineInfoContainer;
    public TextMeshPro infoTMP;

    [Header("Popup продажи предмета")]
    public SceneButton itemSellButtonTemplate;
    public TextMeshPro itemCountTemplate;

    [Header("Взаимодействие")]
    public string activeOnScreenID = "Cabinet";

    [Header("Настройки ряда")]
    [Range(0f, 1f)] public float paddingPercent = 0.1f;
    /// <summary>
    /// Share of a cell's width and height that a toy or box sprite is scaled to fit inside.
    /// </summary>
    [Range(0.1f, 1f)] public float contentFillPercent = 0.8f;
    public float slotGapX = 0f;
    /// <summary>
    /// Z offset added to each square's position for sprites, count labels and the sell popup.
    /// </summary>
    public float contentZOffset = -0.2f;
    /// <summary>
    /// Sorting order above backRenderer for cell sprites; count labels use this plus 2 and the
    /// popup text this plus 6.
    /// </summary>
    public int contentSortingOffset = 10;

    [Header("Режим кнопки коллекции")]
    public bool enablePostingPhase = false;

    public SeriesData AssignedSeries { get; private set; }

    /// <summary>
    /// Squares and visuals are tracked here so ClearShelf can destroy every runtime object it
    /// spawned.
    /// </summary>
    private readonly List<GameObject> spawnedSquares = new List<GameObject>();
    private readonly List<GameObject> spawnedVisuals = new List<GameObject>();
    /// <summary>
    /// Keyed by GetKey(toy); the box cell is kept apart in _boxCell.
    /// </summary>
    private readonly Dictionary<string, ShelfCell> toyCells = new Dictionary<string, ShelfCell>();
    /// <summary>
    /// Toys shown on the shelf per key, separate from the inventory; AddToy increments, selling
    /// decrements, and a key is removed when it reaches zero, so Count &gt; 0 means at least one
    /// toy is on display.
    /// </summary>
    private readonly Dictionary<string, int> shelfToyCounts = new Dictionary<string, int>();

    private ShelfManager _shelfManager;
    private ShopManager _shopManager;
    private FP_InputMap _inputMap;
    private Camera _mainCam;

    /// <summary>
    /// Cell at index 0 of the row for stashed boxes; null after ClearShelf until BuildRow runs
    /// again.
    /// </summary>
    private ShelfCell _boxCell;
    /// <summary>
    /// Set by the post step of the action button and reset by every assign, sale and clear.
    /// </summary>
    private bool isPostedToSocials = false;
    /// <summary>
    /// Cell whose sell popup is open; it is drawn with selectedItemColor as its normal tint.
    /// </summary>
    private ShelfCell _selectedCell = null;

    /// <summary>
    /// Popup clone of itemSellButtonTemplate for the selected cell; its collider lets
    /// OnPointerStarted ignore presses on the popup.
    /// </summary>
    private SceneButton _runtimeSellButton;
    private TextMeshPro _runtimeSellButtonText;
    private Collider2D _runtimeSellButtonCollider;

    /// <summary>
    /// One slot of the row. The square always exists, while the visual, its renderer, collider and
    /// button, and the count label exist only while the slot's count is above zero.
    /// </summary>
    private class ShelfCell
    {
        public bool isBox;
        public ToyData toy;
        /// <summary>
        /// "__BOX__" for the box cell, otherwise GetKey(toy).
        /// </summary>
        public string key;
        public GameObject squareObject;

        public GameObject visualObject;
        public SpriteRenderer visualRenderer;
        public Collider2D visualCollider;
        public SceneButton visualButton;
        public TextMeshPro countLabel;
    }

    /// <summary>
    /// Caches managers and the camera, and creates the input map here so OnEnable can enable it;
    /// the templates are hidden so only their clones appear.
    /// </summary>
    private void Awake()
    {
        _shelfManager = FindAnyObjectByType<ShelfManager>();
        _shopManager = FindAnyObjectByType<ShopManager>();
        _inputMap = new FP_InputMap();
        _mainCam = Camera.main;

        if (squareTemplate != null) squareTemplate.SetActive(false);
        if (lineInfoContainer != null) lineInfoContainer.SetActive(false);

        if (itemSellButtonTemplate != null) itemSellButtonTemplate.gameObject.SetActive(false);
        if (itemCountTemplate != null) itemCountTemplate.gameObject.SetActive(false);
    }

    /// <summary>
    /// The started phase of the Cut action serves as the pointer-press event for deselecting on
    /// empty space.
    /// </summary>
    private void OnEnable()
    {
        if (btnAction != null) btnAction.OnClicked += OnActionButtonClicked;

        if (_inputMap != null)
        {
            _inputMap.Enable();
            _inputMap.Player.Cut.started += OnPointerStarted;
        }
    }

    /// <summary>
    /// Also drops the selection and destroys the popup, so the shelf comes back with nothing
    /// selected when enabled again.
    /// </summary>
    private void OnDisable()
    {
        if (btnAction != null) btnAction.OnClicked -= OnActionButtonClicked;

        if (_inputMap != null)
        {
            _inputMap.Player.Cut.started -= OnPointerStarted;
            _inputMap.Disable();
        }

        ClearSelectedItemVisual();
        DestroySellPopup();
    }

    /// <summary>
    /// Unsubscribes once more and disposes the input map; nulling it lets the guards in OnEnable
    /// and the pointer handlers skip it.
    /// </summary>
    private void OnDestroy()
    {
        if (_inputMap != null)
        {
            _inputMap.Player.Cut.started -= OnPointerStarted;
            _inputMap.Disable();
            _inputMap.Dispose();
            _inputMap = null;
        }
    }

    /// <summary>
    /// While a box is selected, re-reads its price every frame, because the box price depends on
    /// the first stashed box and on whether the shop hides the series, and either can change
    /// without this shelf being refreshed; toy prices are not re-checked here.
    /// </summary>
    private void LateUpdate()
    {
        if (_selectedCell == null || !_selectedCell.isBox)
            return;

        if (_runtimeSellButtonText == null)
            return;

        // Text and click effect are rewritten only when the string differs, so an unchanged price
        // costs no text update.
        string expected = GetSelectedCellPriceText();
        if (_runtimeSellButtonText.text != expected)
        {
            _runtimeSellButtonText.text = expected;
            _runtimeSellButton?.GetComponent<ButtonClickEffect>()?.SetEffectText("+" + expected);
        }
    }

    private Vector3 GetCellWorldPos(ShelfCell cell)
    {
        // Returns Vector3.zero when the cell has no square.
        if (cell?.squareObject == null) return Vector3.zero;
        return cell.squareObject.transform.position + new Vector3(0f, 0f, contentZOffset);
    }

    /// <summary>
    /// Scales the sprite so it fits inside contentFillPercent of the square and keeps its aspect
    /// ratio. Example: a 1×1 square sprite with local scale 0.5×1 gives 0.5×1, and a fill of 0.8
    /// gives a target of 0.4×0.8; a 2×1 toy sprite then needs 0.2 on x and 0.8 on y, and the
    /// smaller value, 0.2, is used on both axes.
    /// </summary>
    private void FitSpriteToCell(Transform visualTransform, Sprite toySprite, ShelfCell cell)
    {
        if (visualTransform == null || toySprite == null || cell?.squareObject == null) return;

        SpriteRenderer squareRenderer = cell.squareObject.GetComponent<SpriteRenderer>();
        if (squareRenderer == null || squareRenderer.sprite == null) return;

        // Local scales are compared because squares and visuals are both children of this
        // transform.
        Vector2 squareSpriteSize = squareRenderer.sprite.bounds.size;
        Vector2 squareWorldSize = new Vector2(
            squareSpriteSize.x * cell.squareObject.transform.localScale.x,
            squareSpriteSize.y * cell.squareObject.transform.localScale.y);

        Vector2 toySpriteSize = toySprite.bounds.size;
        // Skips sprites with almost no size, which would make the scale divide by nearly zero.
        if (toySpriteSize.x < 0.001f || toySpriteSize.y < 0.001f) return;

        float targetX = squareWorldSize.x * contentFillPercent;
        float targetY = squareWorldSize.y * contentFillPercent;
        float scaleX = targetX / toySpriteSize.x;
        float scaleY = targetY / toySpriteSize.y;
        float uniformScale = Mathf.Min(scaleX, scaleY);
        visualTransform.localScale = new Vector3(uniformScale, uniformScale, 1f);
    }

    // --- Научный метод жесткого сброса ---
    public void HardResetShelfRuntime()
    {
        AssignedSeries = null;
        isPostedToSocials = false;
        shelfToyCounts.Clear();
        ClearSelectedItemVisual();
        DestroySellPopup();

        // 1. Моментально топим все квадраты
        ClearShelf();

        // 2. Дистанционный отстрел любых "хвостов"
        PurgeUntrackedRuntimeChildren();

        // 3. Визуальный сброс подписей и кнопок
        if (seriesLabel != null) seriesLabel.text = "— пусто —";
        if (btnAction != null) btnAction.gameObject.SetActive(false);
        if (actionPriceText != null) actionPriceText.text = "";
        if (lineInfoContainer != null) lineInfoContainer.SetActive(false);
    }

    // --- Заселение полки ---
    public void AssignSeries(SeriesData series)
    {
        AssignedSeries = series;
        isPostedToSocials = false;
        shelfToyCounts.Clear();
        ClearSelectedItemVisual();
        DestroySellPopup();

        if (lineInfoContainer != null) lineInfoContainer.SetActive(false);
        if (seriesLabel != null)
        {
            seriesLabel.text = series != null
                ? series.brandName + " · " + series.seriesName
                : "— пусто —";
        }

        BuildRow(series);
        RefreshFromInventory();
    }

    /// <summary>
    /// Handles every pointer press while the shelf is active, but only to drop the selection.
    /// Presses on a filled cell are left to that cell's SceneButton and HandleCellClicked.
    /// </summary>
    private void OnPointerStarted(InputAction.CallbackContext ctx)
    {
        if (!CanProcessPointer())
            return;

        // The camera is looked up again if it was missing in Awake or has been destroyed since.
        if (_mainCam == null)
            _mainCam = Camera.main;

        if (_mainCam == null || _inputMap == null)
            return;

        Vector2 screenPos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector3 worldPos = _mainCam.ScreenToWorldPoint(screenPos);
        // Z is zeroed so the 2D OverlapPoint tests below see the point on the collider plane.
        worldPos.z = 0f;

        // A press on the sell popup must not deselect, because DeselectCurrent would destroy the
        // popup before its own click runs.
        if (IsPointerOverPopup(worldPos))
            return;

        ShelfCell underCell = GetCellUnderPointer(worldPos);

        // Если нажали по квадрату — клик обработает кнопка ячейки, а сюда не лезем.
        if (underCell != null && HasCellContent(underCell))
            return;

        // Пустое место — снимаем выделение.
        DeselectCurrent();
    }

    /// <summary>
    /// Pointer presses count only when this shelf is active with a series, no unboxing is running,
    /// and, if activeOnScreenID is set, its screen is the current one.
    /// </summary>
    private bool CanProcessPointer()
    {
        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
            return false;

        if (AssignedSeries == null)
            return false;

        // Any UnboxingController state other than Idle blocks shelf input.
        if (UnboxingController.Instance != null && UnboxingController.Instance.CurrentState != UnboxingState.Idle)
            return false;

        if (ScreenNavigator.Instance != null && !string.IsNullOrEmpty(activeOnScreenID))
        {
            if (ScreenNavigator.Instance.CurrentScreenID != activeOnScreenID)
                return false;
        }

        return true;
    }

    private bool IsPointerOverPopup(Vector3 worldPos)
    {
        return _runtimeSellButtonCollider != null &&
               _runtimeSellButtonCollider.enabled &&
               _runtimeSellButtonCollider.OverlapPoint(worldPos);
    }

    /// <summary>
    /// Tests the box cell first and then the toy cells in dictionary order. Only cells with a
    /// visual have a collider, so empty cells are never returned.
    /// </summary>
    private ShelfCell GetCellUnderPointer(Vector3 worldPos)
    {
        if (_boxCell?.visualCollider != null && _boxCell.visualCollider.OverlapPoint(worldPos))
            return _boxCell;

        foreach (KeyValuePair<string, ShelfCell> pair in toyCells)
        {
            ShelfCell cell = pair.Value;
            if (cell?.visualCollider != null && cell.visualCollider.OverlapPoint(worldPos))
                return cell;
        }

        return null;
    }

    /// <summary>
    /// A box cell counts stashed boxes in PlayerInventory, while a toy cell uses the shelf's own
    /// count rather than the inventory.
    /// </summary>
    private bool HasCellContent(ShelfCell cell)
    {
        if (cell == null) return false;
        if (cell.isBox) return CountStashedBoxesForSeries(AssignedSeries) > 0;
        return GetDisplayedToyCountByKey(cell.key) > 0;
    }

    /// <summary>
    /// Clicking the cell that is already selected only refreshes its popup. Otherwise the old cell
    /// gets its normal tint back, and the new cell is assigned before RefreshCellButtonState,
    /// because ConfigureCellSceneButton reads _selectedCell to choose the selected tint.
    /// </summary>
    private void SelectCell(ShelfCell cell)
    {
        if (cell == null)
        {
            DeselectCurrent();
            return;
        }

        if (_selectedCell == cell)
        {
            RefreshSellPopup();
            return;
        }

        ClearSelectedItemVisual();
        _selectedCell = cell;

        RefreshCellButtonState(_selectedCell);
        SpawnSellPopupForSelected();
    }

    /// <summary>
    /// Both steps are needed: ClearSelectedItemVisual keeps the popup, and DestroySellPopup keeps
    /// the tint.
    /// </summary>
    private void DeselectCurrent()
    {
        ClearSelectedItemVisual();
        DestroySellPopup();
    }

    /// <summary>
    /// Clears the field before the refresh so the previous cell is drawn with normalItemColor; the
    /// popup is not touched here.
    /// </summary>
    private void ClearSelectedItemVisual()
    {
        if (_selectedCell == null) return;
        ShelfCell previous = _selectedCell;
        _selectedCell = null;
        RefreshCellButtonState(previous);
    }

    // --- ПОСТРОЕНИЕ РЯДА НА ПОЛКЕ ---
    private void BuildRow(SeriesData series)
    {
        // Cells of the previous layout are destroyed before anything new is spawned, including
        // when the series is null.
        ClearShelf(); // Кладем топор в "0" перед полной застройкой

        if (series == null) return;
        if (squareTemplate == null) { Debug.LogError("[ShelfView] Не назначен squareTemplate!"); return; }

        // The extra 1 is the box cell, which always comes first.
        int count = (series.toys?.Length ?? 0) + 1;
        if (count <= 0) return;

        Vector3 startPos = squareTemplate.transform.localPosition;
        Vector3 templateScale = squareTemplate.transform.localScale;
        Quaternion templateRotation = squareTemplate.transform.localRotation;

        // Берем размер спрайта для автовписывания в полку
        SpriteRenderer templateRenderer = squareTemplate.GetComponent<SpriteRenderer>();
        // Without a template sprite, a size of 1×1 is assumed.
        Vector2 squareSpriteSize = templateRenderer != null && templateRenderer.sprite != null
            ? (Vector2)templateRenderer.sprite.bounds.size
            : Vector2.one;

        // spriteWidth falls back to 1 so the cellScaleX division below never divides by zero.
        float spriteWidth = Mathf.Approximately(squareSpriteSize.x, 0f) ? 1f : squareSpriteSize.x;
        float squareWidth = squareSpriteSize.x * templateScale.x;
        float cellScaleX = templateScale.x;
        float gapX = slotGapX;

        // Without backRenderer the template's own width is kept and no fitting is done.
        if (backRenderer != null && shelfContainerOrSelf() != null && count > 0)
        {
            float availableWidth = backRenderer.bounds.size.x * (1f - paddingPercent);
            // The available world width is turned into local units by the absolute x lossy scale
            // of the parent, or of this object if it has no parent; a scale close to zero is
            // treated as 1.
            float globalScale = Mathf.Abs(shelfContainerOrSelf().lossyScale.x);
            if (globalScale < 0.0001f) globalScale = 1f;

            float availableLocalWidth = availableWidth / globalScale;
            float totalGap = gapX * (count - 1);
            float availableSquareWidth = availableLocalWidth - totalGap;

            // If the gaps alone use up the width, the template width is kept instead of going to
            // zero or below.
            if (availableSquareWidth > 0f)
                squareWidth = availableSquareWidth / count;
        }

        // The width is clamped to a tiny positive value so cellScaleX can never be zero or
        // negative.
        squareWidth = Mathf.Max(0.0001f, squareWidth);
        cellScaleX = squareWidth / spriteWidth;
        float cellStep = squareWidth + gapX;
        float centerX = startPos.x;
        if (backRenderer != null)
        {
            // The back's world bounds center is converted into this transform's local space, where
            // the squares are positioned.
            Vector3 localCenter = base.transform.InverseTransformPoint(backRenderer.bounds.center);
            centerX = localCenter.x;
        }

        float totalWidth = squareWidth * count + gapX * (count - 1);
        float startX = centerX - totalWidth / 2f + squareWidth / 2f;

        int index = 0;

        // Ячейка коробки (всегда первая)
        Vector3 boxPos = new Vector3(startX + cellStep * index, startPos.y, startPos.z);
        // The box takes slot 0, and the post-increment moves the toys to slot 1 and onward.
        CreateCell(boxPos, new Vector3(cellScaleX, templateScale.y, templateScale.z), templateRotation, index++, null);

        // Ячейки игрушек
        if (series.toys != null)
        {
            foreach (var toy in series.toys)
            {
                // Null toys are skipped without using up a slot, so the next toy moves into that
                // position.
                if (toy == null) continue;
                Vector3 slotPos = new Vector3(startX + cellStep * index, startPos.y, startPos.z);
                CreateCell(slotPos, new Vector3(cellScaleX, templateScale.y, templateScale.z), templateRotation, index, toy);
                index++;
            }
        }
    }

    /// <summary>
    /// Clones the template under this transform, places it, and registers a ShelfCell for it. Two
    /// toys with the same key share one toyCells entry: the later cell replaces the earlier one,
    /// while both squares stay in spawnedSquares.
    /// </summary>
    private void CreateCell(Vector3 localPos, Vector3 localScale, Quaternion localRot, int index, ToyData toy)
    {
        GameObject sq = Instantiate(squareTemplate, transform);
        sq.name = toy == null ? "Square_Box" : "Square_" + GetKey(toy);
        sq.transform.localPosition = localPos;
        sq.transform.localRotation = localRot;
        sq.transform.localScale = localScale;
        sq.SetActive(true);
        spawnedSquares.Add(sq);

        // Ячейку коробки делаем полупрозрачной
        if (toy == null)
        {
            SpriteRenderer bgImg = sq.GetComponent<SpriteRenderer>();
            if (bgImg != null)
            {
                Color c = bgImg.color;
                c.a = 0.5f;
                bgImg.color = c;
            }
        }

        // Упаковка данных ячейки и регистрация
        ShelfCell cell = new ShelfCell
        {
            isBox = toy == null,
            toy = toy,
            key = toy != null ? GetKey(toy) : "__BOX__",
            squareObject = sq
        };

        if (cell.isBox) _boxCell = cell;
        else toyCells[cell.key] = cell;
    }

    // --- ОБНОВЛЕНИЕ ВИДА ПОЛКИ ---
    public void RefreshFromInventory()
    {
        if (AssignedSeries == null)
        {
            DeselectCurrent();
            RefreshCollectionButton();
            return;
        }

        // Обновляем ячейку коробки
        if (_boxCell != null)
        {
            // The box cell shows the sprite of the first stashed box of this series, found in
            // inventory order.
            StashedBoxEntry stashedBoxEntry = GetFirstStashedBoxEntryForSeries(AssignedSeries);
            int boxCount = CountStashedBoxesForSeries(AssignedSeries);
            Sprite boxSprite = boxCount > 0 ? ResolveBoxSprite(stashedBoxEntry?.boxData) : null;
            ApplySpriteToCell(_boxCell, boxSprite, boxCount > 0 ? "BoxVisual" : null);
            UpdateCountLabel(_boxCell, boxCount);
            RefreshCellButtonState(_boxCell);
        }

        // Обновляем ячейки игрушек
        if (AssignedSeries.toys != null)
        {
            foreach (ToyData toy in AssignedSeries.toys)
            {
                if (toy == null) continue;

                string key = GetKey(toy);
                if (!toyCells.TryGetValue(key, out ShelfCell cell)) continue;

                int count = GetDisplayedToyCountByKey(key);
                Sprite toySprite = count > 0 ? toy.toySprite : null;
                ApplySpriteToCell(cell, toySprite, count > 0 ? "ToyVisual_" + key : null);
                UpdateCountLabel(cell, count);
                RefreshCellButtonState(cell);
            }
        }

        // If the selected cell has just emptied, its selection and popup go away; otherwise the
        // popup is moved and its price updated.
        if (_selectedCell != null && !HasCellContent(_selectedCell))
            DeselectCurrent();
        else
            RefreshSellPopup();

        RefreshCollectionButton();
    }

    /// <summary>
    /// Adds one toy to the shelf display only when it belongs to the assigned series, compared by
    /// reference; the inventory is not changed here.
    /// </summary>
    public void AddToy(ToyData toy)
    {
        if (toy == null || AssignedSeries == null || toy.series != AssignedSeries) return;

        string key = GetKey(toy);
        shelfToyCounts.TryGetValue(key, out int current);
        shelfToyCounts[key] = current + 1;
        RefreshFromInventory();
    }

    public int GetDisplayedToyCount(ToyData toy)
    {
        return toy == null ? 0 : GetDisplayedToyCountByKey(GetKey(toy));
    }

    /// <summary>
    /// Null or empty keys and unknown keys give 0.
    /// </summary>
    public int GetDisplayedToyCountByKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return 0;
        return shelfToyCounts.TryGetValue(key, out int count) ? count : 0;
    }

    /// <summary>
    /// Counts the toy types with at least one copy on display, not the total number of copies.
    /// </summary>
    public int GetDisplayedUniqueCount()
    {
        if (AssignedSeries?.toys == null) return 0;

        int unique = 0;
        foreach (ToyData toy in AssignedSeries.toys)
        {
            if (toy != null && GetDisplayedToyCount(toy) > 0)
                unique++;
        }

        return unique;
    }

    /// <summary>
    /// True only when every non-null toy of the series has at least one displayed copy; a missing
    /// or empty toy array gives false, and an array holding only nulls gives true.
    /// </summary>
    public bool IsDisplayedSeriesComplete()
    {
        if (AssignedSeries?.toys == null || AssignedSeries.toys.Length == 0) return false;

        foreach (ToyData toy in AssignedSeries.toys)
        {
            if (toy == null) continue;
            if (GetDisplayedToyCount(toy) <= 0) return false;
        }

        return true;
    }

    /// <summary>
    /// Sums basePrice × displayed count, so duplicates add value. Example: toy A at 5 shown twice
    /// and toy B at 3 shown once give 13.
    /// </summary>
    public float GetDisplayedSeriesCollectionValue()
    {
        if (AssignedSeries?.toys == null) return 0f;

        float total = 0f;
        foreach (ToyData toy in AssignedSeries.toys)
        {
            if (toy == null) continue;
            int count = GetDisplayedToyCount(toy);
            if (count > 0) total += toy.basePrice * count;
        }

        return total;
    }

    /// <summary>
    /// Value of one copy of each toy in the series, whatever the displayed counts are.
    /// </summary>
    private float GetTargetSeriesCollectionValue()
    {
        if (AssignedSeries?.toys == null) return 0f;

        float total = 0f;
        foreach (ToyData toy in AssignedSeries.toys)
        {
            if (toy != null) total += toy.basePrice;
        }

        return total;
    }

    private bool HasAnyDisplayedToy()
    {
        // This relies on zero counts being removed from the dictionary rather than stored as 0.
        return shelfToyCounts.Count > 0;
    }

    /// <summary>
    /// Click handler of the sell popup; it sells one unit of whatever cell is selected.
    /// </summary>
    private void SellSelectedItem()
    {
        if (_selectedCell == null || PlayerInventory.Instance == null) return;

        if (_selectedCell.isBox)
        {
            SellSelectedBox();
            return;
        }

        SellToy(_selectedCell.toy);
    }

    /// <summary>
    /// The shelf count drops only after PlayerInventory.RemoveToy reports success, so a failed
    /// removal changes nothing and earns nothing. The refresh after that may deselect the emptied
    /// cell, and TryClearShelfIfCompletelyEmpty may release the whole series.
    /// </summary>
    private void SellToy(ToyData toy)
    {
        if (PlayerInventory.Instance == null || toy == null) return;

        string key = GetKey(toy);
        if (GetDisplayedToyCountByKey(key) <= 0) return;

        if (PlayerInventory.Instance.RemoveToy(toy))
        {
            int count = GetDisplayedToyCountByKey(key);
            if (count <= 1)
                shelfToyCounts.Remove(key);
            else
                shelfToyCounts[key] = count - 1;

            PlayerInventory.Instance.Earn(toy.basePrice);
            RefreshFromInventory();
            TryClearShelfIfCompletelyEmpty();
            PlayerDebugUI.Instance?.ForceRefreshAndLog();
        }
    }

    /// <summary>
    /// Sells the first stashed box of the series found in inventory order.
    /// </summary>
    private void SellSelectedBox()
    {
        if (PlayerInventory.Instance == null || AssignedSeries == null) return;

        StashedBoxEntry entry = GetFirstStashedBoxEntryForSeries(AssignedSeries);
        if (entry?.boxData == null) return;

        // The price is read before removal, because GetShelfBoxSellPrice prices the first stashed
        // box, and after removal that would be the next box or nothing.
        float boxPrice = GetShelfBoxSellPrice();
        PlayerInventory.Instance.RemoveStashedBox(entry);
        if (boxPrice > 0f)
            PlayerInventory.Instance.Earn(boxPrice);

        RefreshFromInventory();
        TryClearShelfIfCompletelyEmpty();
        PlayerDebugUI.Instance?.ForceRefreshAndLog();
    }

    /// <summary>
    /// A null sprite means the cell is empty, so its visual is destroyed, and deselected if it was
    /// selected. Otherwise the visual is created or reused, sorted above the back, moved onto the
    /// square, scaled to fit, and given a collider and button that match the sprite.
    /// </summary>
    private void ApplySpriteToCell(ShelfCell cell, Sprite sprite, string objectName)
    {
        if (cell == null) return;

        if (sprite == null)
        {
            DestroyCellVisual(cell);
            return;
        }

        EnsureCellVisualExists(cell, objectName);
        if (cell.visualRenderer == null) return;

        cell.visualRenderer.sprite = sprite;

        if (backRenderer != null)
        {
            cell.visualRenderer.sortingLayerID = backRenderer.sortingLayerID;
            cell.visualRenderer.sortingOrder = backRenderer.sortingOrder + contentSortingOffset;
        }

        cell.visualObject.transform.position = GetCellWorldPos(cell);
        cell.visualObject.transform.localRotation = Quaternion.identity;
        FitSpriteToCell(cell.visualObject.transform, sprite, cell);
        UpdateVisualCollider(cell, sprite);
        ConfigureCellSceneButton(cell, sprite);
        cell.visualObject.SetActive(true);
    }

    /// <summary>
    /// Reuses the cell's visual and only renames it when a name is given. A new one is parented
    /// with world position kept, then gets a SpriteRenderer, a trigger BoxCollider2D and a
    /// SceneButton, and is tracked in spawnedVisuals for ClearShelf.
    /// </summary>
    private void EnsureCellVisualExists(ShelfCell cell, string objectName)
    {
        if (cell.visualObject != null && cell.visualRenderer != null)
        {
            if (!string.IsNullOrEmpty(objectName))
                cell.visualObject.name = objectName;
            return;
        }

        GameObject vis = new GameObject(string.IsNullOrEmpty(objectName) ? "ShelfVisual" : objectName);
        vis.transform.SetParent(transform, true);
        vis.transform.position = GetCellWorldPos(cell);
        vis.transform.localRotation = Quaternion.identity;
        vis.transform.localScale = Vector3.one;

        SpriteRenderer renderer = vis.AddComponent<SpriteRenderer>();
        BoxCollider2D collider = vis.AddComponent<BoxCollider2D>();
        collider.isTrigger = true;

        SceneButton button = vis.AddComponent<SceneButton>();

        cell.visualObject = vis;
        cell.visualRenderer = renderer;
        cell.visualCollider = collider;
        cell.visualButton = button;
        spawnedVisuals.Add(vis);
    }

    /// <summary>
    /// Runs on every refresh and every selection change, so HandleCellClicked is removed before it
    /// is added, which keeps exactly one subscription per button.
    /// </summary>
    private void ConfigureCellSceneButton(ShelfCell cell, Sprite sprite)
    {
        if (cell?.visualButton == null || cell.visualRenderer == null) return;

        cell.visualRenderer.sprite = sprite;

        // The normal tint shows the selection, while hover and pressed always use the selected
        // tint.
        Color normalColor = _selectedCell == cell ? selectedItemColor : normalItemColor;

        cell.visualButton.normal.mode = SceneButton.StateMode.Color;
        cell.visualButton.normal.color = normalColor;
        cell.visualButton.normal.sprite = sprite;

        cell.visualButton.hover.mode = SceneButton.StateMode.Color;
        cell.visualButton.hover.color = selectedItemColor;
        cell.visualButton.hover.sprite = sprite;

        cell.visualButton.pressed.mode = SceneButton.StateMode.Color;
        cell.visualButton.pressed.color = selectedItemColor;
        cell.visualButton.pressed.sprite = sprite;

        cell.visualButton.blockedColor = normalItemColor;
        cell.visualButton.disableDuringUnboxing = false;

        cell.visualButton.OnClicked -= HandleCellClicked;
        cell.visualButton.OnClicked += HandleCellClicked;
        cell.visualButton.SetBlocked(false);
    }

    /// <summary>
    /// Every cell button shares this handler, so the cell is found again by hit-testing the current
    /// pointer position; where colliders overlap, the box cell wins.
    /// </summary>
    private void HandleCellClicked()
    {
        if (_mainCam == null)
            _mainCam = Camera.main;

        if (_mainCam == null || _inputMap == null)
            return;

        Vector2 screenPos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector3 worldPos = _mainCam.ScreenToWorldPoint(screenPos);
        worldPos.z = 0f;

        ShelfCell cell = GetCellUnderPointer(worldPos);
        // Empty cells or a press that lands on no collider select nothing.
        if (cell == null || !HasCellContent(cell))
            return;

        SelectCell(cell);
    }

    /// <summary>
    /// Only cells that currently show a sprite have a button to restyle; empty cells are skipped.
    /// </summary>
    private void RefreshCellButtonState(ShelfCell cell)
    {
        if (cell?.visualRenderer?.sprite == null || cell.visualButton == null)
            return;

        ConfigureCellSceneButton(cell, cell.visualRenderer.sprite);
    }

    /// <summary>
    /// Unsubscribes, drops the selection if this cell held it, then destroys and forgets the visual
    /// so EnsureCellVisualExists builds a new one next time.
    /// </summary>
    private void DestroyCellVisual(ShelfCell cell)
    {
        if (cell?.visualObject == null) return;

        if (cell.visualButton != null)
            cell.visualButton.OnClicked -= HandleCellClicked;

        if (_selectedCell == cell)
            DeselectCurrent();

        spawnedVisuals.Remove(cell.visualObject);
        Destroy(cell.visualObject);

        cell.visualObject = null;
        cell.visualRenderer = null;
        cell.visualCollider = null;
        cell.visualButton = null;
    }

    /// <summary>
    /// The collider takes the sprite's local bounds, so the transform scale set by FitSpriteToCell
    /// also scales the clickable area.
    /// </summary>
    private void UpdateVisualCollider(ShelfCell cell, Sprite sprite)
    {
        if (cell?.visualCollider is not BoxCollider2D boxCollider || sprite == null) return;

        boxCollider.size = sprite.bounds.size;
        boxCollider.offset = Vector2.zero;
    }

    /// <summary>
    /// Transform whose lossy scale BuildRow uses to turn the back's world width into local units.
    /// </summary>
    private Transform shelfContainerOrSelf()
    {
        return transform.parent != null ? transform.parent : transform;
    }

    /// <summary>
    /// A count of zero or less removes the label. Otherwise it shows "x" and the count, for example
    /// "x3", placed by itemCountOffset and sorted two orders above the cell sprite.
    /// </summary>
    private void UpdateCountLabel(ShelfCell cell, int count)
    {
        if (cell == null) return;

        if (count <= 0)
        {
            DestroyCellCountLabel(cell);
            return;
        }

        EnsureCountLabelExists(cell);
        if (cell.countLabel == null) return;

        cell.countLabel.text = "x" + count;
        cell.countLabel.transform.position = GetCellWorldPos(cell) + itemCountOffset;

        MeshRenderer textRenderer = cell.countLabel.GetComponent<MeshRenderer>();
        if (textRenderer != null && backRenderer != null)
        {
            textRenderer.sortingLayerID = backRenderer.sortingLayerID;
            textRenderer.sortingOrder = backRenderer.sortingOrder + contentSortingOffset + 2;
        }

        cell.countLabel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Clones itemCountTemplate when one is assigned; otherwise builds a plain white, centered
    /// TextMeshPro with font size 4.
    /// </summary>
    private void EnsureCountLabelExists(ShelfCell cell)
    {
        if (cell.countLabel != null) return;

        TextMeshPro text;
        if (itemCountTemplate != null)
        {
            text = Instantiate(itemCountTemplate, transform);
            text.gameObject.name = cell.isBox ? "BoxCountLabel" : "CountLabel_" + cell.key;
        }
        else
        {
            GameObject ob = new GameObject(cell.isBox ? "BoxCountLabel" : "CountLabel_" + cell.key);
            ob.transform.SetParent(transform, true);
            text = ob.AddComponent<TextMeshPro>();
            text.fontSize = 4f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
        }

        text.gameObject.SetActive(true);
        cell.countLabel = text;
    }

    private void DestroyCellCountLabel(ShelfCell cell)
    {
        if (cell?.countLabel == null) return;

        Destroy(cell.countLabel.gameObject);
        cell.countLabel = null;
    }

    private Vector2 GetWorldSize(GameObject go)
    {
        if (go == null) return Vector2.one;
        SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
        return sr != null ? (Vector2)sr.bounds.size : Vector2.one;
    }

    /// <summary>
    /// Uses the sprite of side 0 from the box data, and falls back to the first SpriteRenderer in
    /// that side's prefab, inactive ones included; null means the box cell shows nothing.
    /// </summary>
    private Sprite ResolveBoxSprite(BoxData boxData)
    {
        if (boxData == null) return null;
        Sprite random = boxData.GetSideSprite(0, false);
        if (random != null) return random;
        
        BoxSide front = boxData.GetSide(0, false);
        if (front?.prefab != null)
        {
            SpriteRenderer sr = front.prefab.GetComponentInChildren<SpriteRenderer>(true);
            if (sr != null) return sr.sprite;
        }
        return null;
    }

    /// <summary>
    /// Any old popup is destroyed first, so at most one popup exists. It is named by cell, placed
    /// next to the selected cell and wired to SellSelectedItem; its button states are restyled only
    /// when it has a SpriteRenderer with a sprite.
    /// </summary>
    private void SpawnSellPopupForSelected()
    {
        DestroySellPopup();
        if (_selectedCell == null || !HasCellContent(_selectedCell)) return;

        if (itemSellButtonTemplate == null)
        {
            Debug.LogWarning("[ShelfView] Не назначен itemSellButtonTemplate.");
            return;
        }

        _runtimeSellButton = Instantiate(itemSellButtonTemplate, transform);
        _runtimeSellButton.gameObject.name = _selectedCell.isBox
            ? "SellButton_Box"
            : "SellButton_" + _selectedCell.key;
        _runtimeSellButton.gameObject.SetActive(true);
        _runtimeSellButton.transform.position = GetCellWorldPos(_selectedCell) + itemSellButtonOffset;
        _runtimeSellButton.transform.localRotation = Quaternion.identity;
        _runtimeSellButton.OnClicked += SellSelectedItem;

        _runtimeSellButtonCollider = _runtimeSellButton.GetComponent<Collider2D>();

        SpriteRenderer rend = _runtimeSellButton.GetComponent<SpriteRenderer>();
        if (rend?.sprite != null)
        {
            _runtimeSellButton.normal.mode = SceneButton.StateMode.Color;
            _runtimeSellButton.normal.color = normalItemColor;
            _runtimeSellButton.normal.sprite = rend.sprite;

            _runtimeSellButton.hover.mode = SceneButton.StateMode.Color;
            _runtimeSellButton.hover.color = selectedItemColor;
            _runtimeSellButton.hover.sprite = rend.sprite;

            _runtimeSellButton.pressed.mode = SceneButton.StateMode.Color;
            _runtimeSellButton.pressed.color = selectedItemColor;
            _runtimeSellButton.pressed.sprite = rend.sprite;

            _runtimeSellButton.SetBlocked(false);
        }

        _runtimeSellButtonText = FindBestButtonText(_runtimeSellButton.transform);
        if (_runtimeSellButtonText != null)
        {
            _runtimeSellButtonText.text = GetSelectedCellPriceText();

            MeshRenderer textRenderer = _runtimeSellButtonText.GetComponent<MeshRenderer>();
            if (textRenderer != null && backRenderer != null)
            {
                textRenderer.sortingLayerID = backRenderer.sortingLayerID;
                // Price text is sorted six orders above the cell sprites so it draws over the cell
                // and its count label.
                textRenderer.sortingOrder = backRenderer.sortingOrder + contentSortingOffset + 6;
            }
        }

        _runtimeSellButton.GetComponent<ButtonClickEffect>()?.SetEffectText("+" + GetSelectedCellPriceText());
    }

    /// <summary>
    /// Picks the first TextMeshPro, in GetComponentsInChildren order, whose lowercase object name
    /// contains "price", "text", "label" or "tmp", and otherwise the first one found; inactive
    /// children are searched too.
    /// </summary>
    private TextMeshPro FindBestButtonText(Transform root)
    {
        if (root == null) return null;

        TextMeshPro[] texts = root.GetComponentsInChildren<TextMeshPro>(true);
        if (texts == null || texts.Length == 0) return null;

        foreach (TextMeshPro t in texts)
        {
            if (t == null) continue;
            string n = t.gameObject.name.ToLowerInvariant();
            if (n.Contains("price") || n.Contains("text") || n.Contains("label") || n.Contains("tmp"))
                return t;
        }

        return texts[0];
    }

    /// <summary>
    /// Destroys the popup when the selection is gone or empty, spawns it when it is missing, and
    /// otherwise only moves it and updates its price.
    /// </summary>
    private void RefreshSellPopup()
    {
        if (_selectedCell == null || !HasCellContent(_selectedCell))
        {
            DestroySellPopup();
            return;
        }

        if (_runtimeSellButton == null)
        {
            SpawnSellPopupForSelected();
            return;
        }

        _runtimeSellButton.transform.position = GetCellWorldPos(_selectedCell) + itemSellButtonOffset;
        if (_runtimeSellButtonText != null)
            _runtimeSellButtonText.text = GetSelectedCellPriceText();

        _runtimeSellButton.GetComponent<ButtonClickEffect>()?.SetEffectText("+" + GetSelectedCellPriceText());
    }

    /// <summary>
    /// Whole prices drop the decimals, and any other price keeps two. Example: 12 becomes "$12",
    /// and 12.5 becomes "$12.50".
    /// </summary>
    private string GetSelectedCellPriceText()
    {
        if (_selectedCell == null) return "$0";

        float price = _selectedCell.isBox
            ? GetShelfBoxSellPrice()
            : (_selectedCell.toy?.basePrice ?? 0f);

        if (!Mathf.Approximately(price, Mathf.Round(price)))
            return string.Format("${0:F2}", price);

        return string.Format("${0:F0}", price);
    }

    /// <summary>
    /// Unsubscribes before destroying so a pending click cannot sell through a popup that no longer
    /// exists; the cached text and collider are cleared in all cases.
    /// </summary>
    private void DestroySellPopup()
    {
        if (_runtimeSellButton != null)
        {
            _runtimeSellButton.OnClicked -= SellSelectedItem;
            Destroy(_runtimeSellButton.gameObject);
            _runtimeSellButton = null;
        }

        _runtimeSellButtonText = null;
        _runtimeSellButtonCollider = null;
    }

    /// <summary>
    /// The button is hidden while no toy is on display. An incomplete set shows the button blocked
    /// with the target value, for example a target of 20 on a hidden series shows "$40". A complete
    /// set shows current value × the series multiplier × the bonus, for example 13 × 1.5 × 2 =
    /// "$39", as "$N", "Post (+$N)" or "Sell ($N)" depending on the posting mode and flag.
    /// </summary>
    private void RefreshCollectionButton()
    {
        if (btnAction == null) return;

        if (AssignedSeries == null || !HasAnyDisplayedToy())
        {
            btnAction.gameObject.SetActive(false);
            btnAction.SetBlocked(true);
            if (actionPriceText != null) actionPriceText.text = "";
            return;
        }

        btnAction.gameObject.SetActive(true);

        bool isComplete = IsDisplayedSeriesComplete();
        float currentCollectionValue = GetDisplayedSeriesCollectionValue();
        float targetCollectionValue = GetTargetSeriesCollectionValue();

        bool isOffMarket = IsShelfSeriesOffMarket();
        // A series the shop currently hides is worth double, both here and in
        // OnActionButtonClicked.
        float bonusMultiplier = isOffMarket ? 2.0f : 1.0f;

        ButtonClickEffect btnEffect = btnAction.GetComponent<ButtonClickEffect>();

        if (!isComplete)
        {
            btnAction.SetBlocked(true);
            if (actionPriceText != null)
                actionPriceText.text = string.Format("${0:F0}", targetCollectionValue * bonusMultiplier);

            return;
        }

        btnAction.SetBlocked(false);

        if (!enablePostingPhase)
        {
            float price = currentCollectionValue * AssignedSeries.collectionSellMultiplier * bonusMultiplier;

            if (actionPriceText != null) actionPriceText.text = string.Format("${0:F0}", price);
            btnEffect?.SetEffectText(string.Format("+${0:F0}", price));
        }
        else
        {
            if (!isPostedToSocials)
            {
                float price = currentCollectionValue * AssignedSeries.postBonusMultiplier * bonusMultiplier;

                if (actionPriceText != null) actionPriceText.text = string.Format("Post (+${0:F0})", price);
                btnEffect?.SetEffectText(string.Format("+${0:F0}", price));
            }
            else
            {
                float price = currentCollectionValue * AssignedSeries.collectionSellMultiplier * bonusMultiplier;

                if (actionPriceText != null) actionPriceText.text = string.Format("Sell (${0:F0})", price);
                btnEffect?.SetEffectText(string.Format("+${0:F0}", price));
            }
        }
    }

    /// <summary>
    /// Uses the same pricing as RefreshCollectionButton. Completeness is checked again here, so an
    /// incomplete set does nothing even though the selection was already dropped.
    /// </summary>
    private void OnActionButtonClicked()
    {
        DeselectCurrent();
        if (AssignedSeries == null || PlayerInventory.Instance == null) return;
        if (!IsDisplayedSeriesComplete()) return;

        float currentCollectionValue = GetDisplayedSeriesCollectionValue();

        bool isOffMarket = IsShelfSeriesOffMarket();
        float bonusMultiplier = isOffMarket ? 2.0f : 1.0f;

        if (!enablePostingPhase)
        {
            float sellPrice = currentCollectionValue * AssignedSeries.collectionSellMultiplier * bonusMultiplier;
            // The series is saved first because ForceClearShelf sets AssignedSeries to null before
            // it releases the series.
            SeriesData soldSeries = AssignedSeries;

            // PlayerInventory is asked to remove the series' toys, and then every shelf count is
            // cleared.
            PlayerInventory.Instance.RemoveAllToysOfSeries(AssignedSeries);
            shelfToyCounts.Clear();

            if (sellPrice > 0f) PlayerInventory.Instance.Earn(sellPrice);
            isPostedToSocials = false;

            if (lineInfoContainer != null) lineInfoContainer.SetActive(false);

            // If stashed boxes of the series remain, the shelf keeps the series and only
            // refreshes; otherwise it is cleared and released.
            if (HasStashedBoxesForSeries(soldSeries))
                RefreshFromInventory();
            else
                ForceClearShelf(soldSeries);

            PlayerDebugUI.Instance?.ForceRefreshAndLog();
            return;
        }

        if (!isPostedToSocials)
        {
            // The flag is set before earning, so the next click goes to the sell branch.
            isPostedToSocials = true;

            float postPrice = currentCollectionValue * AssignedSeries.postBonusMultiplier * bonusMultiplier;
            if (postPrice > 0f) PlayerInventory.Instance.Earn(postPrice);

            // XP is given only when the series has an owner company and a positive postXpReward,
            // and the info line is shown only in that case.
            if (AssignedSeries.ownerCompany != null && AssignedSeries.postXpReward > 0)
            {
                AssignedSeries.ownerCompany.AddSteps(AssignedSeries.postXpReward);
                ShowLineInfo($"+{AssignedSeries.postXpReward} XP для {AssignedSeries.ownerCompany.companyName}!");
            }

            // Refreshes the button so it switches from "Post" to "Sell".
            RefreshCollectionButton();
        }
        else
        {
            float sellPrice = currentCollectionValue * AssignedSeries.collectionSellMultiplier * bonusMultiplier;
            SeriesData soldSeries = AssignedSeries;

            PlayerInventory.Instance.RemoveAllToysOfSeries(AssignedSeries);
            shelfToyCounts.Clear();

            if (sellPrice > 0f) PlayerInventory.Instance.Earn(sellPrice);
            isPostedToSocials = false;

            if (lineInfoContainer != null) lineInfoContainer.SetActive(false);

            if (HasStashedBoxesForSeries(soldSeries))
                RefreshFromInventory();
            else
                ForceClearShelf(soldSeries);
        }

        PlayerDebugUI.Instance?.ForceRefreshAndLog();
    }

    /// <summary>
    /// The line stays visible until an assign, sale or clear hides the container again.
    /// </summary>
    private void ShowLineInfo(string text)
    {
        if (lineInfoContainer == null || infoTMP == null) return;
        lineInfoContainer.SetActive(true);
        infoTMP.text = text;
    }

    /// <summary>
    /// Releases the series only when no toys are on display and the inventory holds no stashed box
    /// of this series.
    /// </summary>
    private void TryClearShelfIfCompletelyEmpty()
    {
        if (AssignedSeries == null) return;

        if (shelfToyCounts.Count > 0 || HasStashedBoxesForSeries(AssignedSeries)) return;

        ForceClearShelf(AssignedSeries);
    }

    private bool HasStashedBoxesForSeries(SeriesData s)
    {
        return CountStashedBoxesForSeries(s) > 0;
    }

    /// <summary>
    /// Counts stashed boxes whose box data is assigned to this series, compared by reference; with
    /// no inventory or no series the result is 0.
    /// </summary>
    private int CountStashedBoxesForSeries(SeriesData series)
    {
        IReadOnlyList<StashedBoxEntry> boxes = PlayerInventory.Instance?.GetStashedBoxes();
        if (boxes == null || series == null) return 0;

        int count = 0;
        foreach (StashedBoxEntry entry in boxes)
        {
            if (entry?.boxData?.assignedSeries == series)
                count++;
        }
        return count;
    }

    private StashedBoxEntry GetFirstStashedBoxEntryForSeries(SeriesData series)
    {
        IReadOnlyList<StashedBoxEntry> boxes = PlayerInventory.Instance?.GetStashedBoxes();
        if (boxes == null || series == null) return null;

        foreach (StashedBoxEntry entry in boxes)
        {
            if (entry?.boxData?.assignedSeries == series)
                return entry;
        }
        return null;
    }

    /// <summary>
    /// Uses the box's basePrice, falls back to its resale price when that is zero or less, gives 0
    /// if both are, and doubles the result when the series is hidden. Example: a basePrice of 0 and
    /// a resale price of 8 on a hidden series give 16.
    /// </summary>
    private float GetShelfBoxSellPrice()
    {
        BoxData boxData = GetFirstStashedBoxEntryForSeries(AssignedSeries)?.boxData;
        if (boxData == null) return 0f;

        float basePrice = boxData.basePrice;
        if (basePrice <= 0f)
            basePrice = boxData.GetResalePrice(false, false);

        if (basePrice <= 0f) return 0f;

        if (!IsShelfSeriesOffMarket()) return basePrice;

        return basePrice * 2f;
    }

    private bool IsShelfSeriesOffMarket()
    {
        if (AssignedSeries == null) return false;
        // ShopManager is looked up again if it was not found in Awake.
        if (_shopManager == null) _shopManager = FindAnyObjectByType<ShopManager>();
        return _shopManager != null && _shopManager.IsSeriesCurrentlyHidden(AssignedSeries);
    }

    /// <summary>
    /// Destroys the popup, every count label, every visual with its click handler, and every
    /// square, then empties the cell maps. AssignedSeries, shelfToyCounts and the selection are
    /// left alone, so callers drop the selection first.
    /// </summary>
    private void ClearShelf()
    {
        DestroySellPopup();

        foreach (ShelfCell cell in toyCells.Values)
            DestroyCellCountLabel(cell);

        DestroyCellCountLabel(_boxCell);

        foreach (GameObject visual in spawnedVisuals)
        {
            if (visual == null) continue;

            if (visual.TryGetComponent<SceneButton>(out SceneButton btn))
                btn.OnClicked -= HandleCellClicked;

            Destroy(visual);
        }

        spawnedVisuals.Clear();

        foreach (GameObject sq in spawnedSquares)
        {
            if (sq != null) Destroy(sq);
        }

        spawnedSquares.Clear();
        toyCells.Clear();
        _boxCell = null;

        if (squareTemplate != null) squareTemplate.SetActive(false);
    }

    /// <summary>
    /// Empties the shelf fully and then calls ShelfManager.ReleaseSeries with the series that was
    /// on display, which is passed in because AssignedSeries is already null by then.
    /// </summary>
    private void ForceClearShelf(SeriesData oldSeries)
    {
        DeselectCurrent();
        AssignedSeries = null;
        isPostedToSocials = false;
        shelfToyCounts.Clear();

        ClearShelf();

        if (seriesLabel != null) seriesLabel.text = "— пусто —";
        if (btnAction != null) btnAction.gameObject.SetActive(false);
        if (actionPriceText != null) actionPriceText.text = "";
        if (lineInfoContainer != null) lineInfoContainer.SetActive(false);

        if (_shelfManager == null)
            _shelfManager = FindAnyObjectByType<ShelfManager>();

        _shelfManager?.ReleaseSeries(oldSeries);
    }

    /// <summary>
    /// Destroys direct children named like the runtime objects of CreateCell,
    /// EnsureCellVisualExists, ApplySpriteToCell, EnsureCountLabelExists and
    /// SpawnSellPopupForSelected, and skips the serialized templates and UI children. Matches are
    /// gathered into a list first and destroyed afterwards.
    /// </summary>
    private void PurgeUntrackedRuntimeChildren()
    {
        List<GameObject> toDestroy = new List<GameObject>();

        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child == null) continue;

            GameObject go = child.gameObject;

            if (go == squareTemplate) continue;
            if (lineInfoContainer != null && go == lineInfoContainer) continue;
            if (seriesLabel != null && go == seriesLabel.gameObject) continue;
            if (btnAction != null && go == btnAction.gameObject) continue;
            if (actionPriceText != null && go == actionPriceText.gameObject) continue;
            if (infoTMP != null && go == infoTMP.gameObject) continue;
            if (itemSellButtonTemplate != null && go == itemSellButtonTemplate.gameObject) continue;
            if (itemCountTemplate != null && go == itemCountTemplate.gameObject) continue;

            string n = go.name;

            // Хвост прицеплен жестко к runtime-объектам. Если имеет такое имя — отстрел.
            if (n.StartsWith("Square_") || n.StartsWith("ToyVisual_") || n.StartsWith("CountLabel_") || n.StartsWith("SellButton_") || n == "BoxVisual" || n == "BoxCountLabel" || n == "SellButton_Box" || n == "ShelfVisual")
                toDestroy.Add(go);
        }

        foreach (GameObject go in toDestroy)
            Destroy(go);
    }

    /// <summary>
    /// Uses idInSeries, or toyName when it is empty; toy must not be null, and every caller checks
    /// that first.
    /// </summary>
    private string GetKey(ToyData toy)
    {
        return string.IsNullOrEmpty(toy.idInSeries) ? toy.toyName : toy.idInSeries;
    }
}
