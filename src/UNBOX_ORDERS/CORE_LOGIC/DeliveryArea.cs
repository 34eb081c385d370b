/*
 * Manages a delivery area. Each new package waits at firstSlot, and the package it displaces is
 * pushed after pushDelay into a staggered pile of columns and tiers. Occupancy is kept in parallel
 * per-slot arrays laid out tier by tier. The bottom slot of a box (its anchor) holds its span,
 * measured height and rotation, while the slots above it only point to the same box. Spans come
 * from measuring sprite heights against a base unit taken from a reference prefab. Coroutines
 * animate moving boxes, LateUpdate snaps every other anchored box to its computed position, and
 * removed or destroyed boxes trigger a downward compaction of their column.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DeliveryArea : MonoBehaviour
{
    /// <summary>
    /// SpawnPackage raises PackageArrived. A tier-0 slide starts with FloorMove, a push hop starts
    /// with Jump, and a compaction hop starts with Lowered. Settled fires when a slide or a push
    /// hop finishes.
    /// </summary>
    public enum DeliveryAudioCue
    {
        PackageArrived,
        FloorMove,
        Jump,
        Settled,
        Lowered
    }

    /// <summary>
    /// Snapshot of one anchored box, taken by CompactColumn so the column can be cleared and
    /// rebuilt from tier 0 while each box keeps its span, height and wobble rotation.
    /// </summary>
    private struct ColumnEntry
    {
        public GameObject box;
        public int oldAnchorIndex;
        public int spanUnits;
        public float measuredHeight;
        public Quaternion targetRotation;
    }

    /// <summary>
    /// Seconds a displaced package stays at the delivery point before DelayedPushRoutine moves it
    /// into the pile.
    /// </summary>
    [Header("Тайминг")]
    public float pushDelay = 0.4f;

    [Header("Точки доставки")]
    public Transform firstSlot;
    /// <summary>
    /// Origin of the pile grid; position methods return zero or skip work while it is unassigned.
    /// </summary>
    public Transform pileCenter;

    [Header("Геометрия кучи")]
    public int columnsCount = 5;
    public int maxBoxesPerColumn = 4;
    public float columnSpacing = 1.1f;

    [Header("Базовый размер посылки")]
    [Tooltip("Эталонный prefab посылки. Его высота считается за 1 логическую ячейку.")]
    public GameObject baseSizePackagePrefab;

    [Tooltip("Запасная высота одной ячейки, если prefab не назначен или не удалось измерить.")]
    public float fallbackBoxHeight = 0.55f;

    /// <summary>
    /// Example with a base unit of 0.55: a raw height of 0.45 becomes 0.50 and needs one unit,
    /// while a raw 0.60 becomes 0.65 and needs two.
    /// </summary>
    [Tooltip("Добавка к измеренной высоте пришедшей посылки перед расчетом числа ячеек.")]
    public float heightMeasurePadding = 0.05f;

    [Tooltip("Зазор между коробками по высоте. 0 = касаются краями.")]
    public float verticalContactGap = 0f;

    [Header("Изометрия пола")]
    [Tooltip("Направление линии коробок по полу. Например (1, -0.35)")]
    public Vector2 floorAxis = new Vector2(1f, -0.35f);

    [Tooltip("Направление роста ярусов вверх на экране")]
    public Vector2 stackAxis = new Vector2(0f, 1f);

    [Range(0f, 1f)]
    [Tooltip("Вертикальное смещение нечетных колонок в основании (0.5 = полкоробки).")]
    public float staggerOffset = 0.5f;

    [Header("Псевдо-3D по Z")]
    [Tooltip("Насколько сильно глубина pile зависит от визуальной глубины на полу.")]
    public float zSortMultiplier = 0.1f;

    [Tooltip("Насколько сильнее верхние ярусы уводятся по Z.")]
    public float upperTierZBias = 2f;

    [Tooltip("Z-смещение для latestPackage. Должно быть ближе pile.")]
    public float latestPackageZOffset = -1f;

    [Tooltip("Z-смещение для коробок, ждущих сдвига.")]
    public float waitingPackageZOffset = -0.5f;

    [Tooltip("Z-смещение для коробки, пока она анимируется в pile.")]
    public float animatedPackageZOffset = -0.75f;

    [Range(0.5f, 0.99f)]
    [Tooltip("С какого процента анимации коробка начинает уходить с переднего плана на свой Z в pile.")]
    public float animatedZBlendStart = 0.88f;

    [Header("Анимации")]
    public float slideDuration = 0.7f;
    public float throwDuration = 0.5f;
    public float throwHopHeight = 1.2f;
    /// <summary>
    /// Boxes landing above tier 0 get a random z rotation within ±this angle; tier-0 boxes stay
    /// upright.
    /// </summary>
    public float maxWobbleAngle = 12f;

    [Header("Интерактивность")]
    public bool spreadOnHover = true;
    public float spreadMultiplier = 1.4f;
    public float hoverDetectRadius = 3f;

    [Header("Визуализация")]
    public bool showPreviewGrid = true;
    public bool showOccupiedBoxes = true;
    public Color previewColor = Color.cyan;
    public Color occupiedColor = new Color(1f, 0.8f, 0.2f, 0.95f);

    /// <summary>
    /// World height of one logical cell. It is recomputed in Awake, OnValidate and every
    /// OnDrawGizmos so it follows the prefab and fallback settings.
    /// </summary>
    private float _baseUnitHeight = 0.55f;
    /// <summary>
    /// Boxes currently moved by a coroutine; LateUpdate leaves them alone so the animation is not
    /// overwritten.
    /// </summary>
    private readonly HashSet<GameObject> _animatingBoxes = new HashSet<GameObject>();
    /// <summary>
    /// Displaced packages whose push coroutine has not run yet; they are outside the grid, and
    /// LateUpdate only sets their z.
    /// </summary>
    private readonly HashSet<GameObject> _waitingToPush = new HashSet<GameObject>();

    /// <summary>
    /// Subscribers receive the area, the cue and the box the cue concerns.
    /// </summary>
    public event System.Action<DeliveryArea, DeliveryAudioCue, GameObject> OnDeliveryAudioCue;

    private FP_InputMap _inputMap;
    private Camera _mainCam;

    /// <summary>
    /// All slot arrays share one index per slot. Only an anchor slot stores span, measured height
    /// and rotation; continuation slots of a tall box reference the same GameObject with zeroed
    /// data.
    /// </summary>
    private GameObject[] _slotBoxes;
    private bool[] _slotIsAnchor;
    private int[] _slotSpanUnits;
    private float[] _slotMeasuredHeights;
    private Quaternion[] _slotTargetRots;

    /// <summary>
    /// x is the signed column value (negative to the left of centre) and y the tier. _columnOrder
    /// lists column values in placement order.
    /// </summary>
    private Vector2[] _slotBaseCoords;
    private int[] _slotTiers;
    private int[] _columnOrder;

    /// <summary>
    /// Newest package, standing at firstSlot and never part of the grid until a later spawn
    /// displaces it.
    /// </summary>
    private GameObject _latestPackage;
    /// <summary>
    /// Factor applied to column spacing, eased by Update between 1 and spreadMultiplier.
    /// </summary>
    private float _currentSpread = 1f;

    /// <summary>
    /// Runs before OnEnable, which enables the input map created here, so this order matters.
    /// </summary>
    void Awake()
    {
        _inputMap = new FP_InputMap();
        _mainCam = Camera.main;
        RebuildBaseUnitHeight();
        GenerateStaggeredGrid();
    }

    /// <summary>
    /// Regenerating the grid allocates fresh empty arrays, so changing values during play drops the
    /// pile's current occupancy.
    /// </summary>
    void OnValidate()
    {
        if (columnsCount < 1) columnsCount = 1;
        if (maxBoxesPerColumn < 1) maxBoxesPerColumn = 1;
        if (fallbackBoxHeight <= 0.001f) fallbackBoxHeight = 0.55f;
        animatedZBlendStart = Mathf.Clamp(animatedZBlendStart, 0.5f, 0.99f);
        RebuildBaseUnitHeight();

        if (pileCenter != null)
            GenerateStaggeredGrid();
    }

    /// <summary>
    /// Static events would keep calling a disabled component, so OnDisable removes exactly these
    /// handlers.
    /// </summary>
    void OnEnable()
    {
        _inputMap.Enable();
        UnboxingController.OnUnboxingStarted += OnUnboxingStarted;
        UnboxingController.OnUnboxingEnded += HandleUnboxingEnded;
    }

    void OnDisable()
    {
        _inputMap.Disable();
        UnboxingController.OnUnboxingStarted -= OnUnboxingStarted;
        UnboxingController.OnUnboxingEnded -= HandleUnboxingEnded;
    }

    /// <summary>
    /// Boxes destroyed during unboxing leave null slots; CleanupNulls clears them and compacts the
    /// affected columns.
    /// </summary>
    private void HandleUnboxingEnded()
    {
        CleanupNulls();
    }

    private void EmitDeliveryAudio(DeliveryAudioCue cue, GameObject box)
    {
        OnDeliveryAudioCue?.Invoke(this, cue, box);
    }

    /// <summary>
    /// True if there is a latest package, a waiting package or any occupied slot.
    /// </summary>
    public bool HasAnyPackages()
    {
        if (_latestPackage != null) return true;
        if (_waitingToPush != null && _waitingToPush.Count > 0) return true;

        if (_slotBoxes != null)
        {
            for (int i = 0; i < _slotBoxes.Length; i++)
            {
                if (_slotBoxes[i] != null) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Buying is allowed only when the area is completely empty.
    /// </summary>
    public bool CanBuyNewPackage()
    {
        return !HasAnyPackages();
    }

    private void RebuildBaseUnitHeight()
    {
        _baseUnitHeight = CalculateBaseUnitHeight();
    }

    /// <summary>
    /// Аренда / слот: если в очереди уже есть коробка, а места под текущие переносы нет —
    /// сборку блокируем, чтобы не терять товар (автомат очередью не ставит).
    /// </summary>
    public bool CanQueueAnotherPurchase()
    {
        // Before the grid exists there is nothing to conflict with, so queueing is allowed.
        if (_slotBoxes == null || _columnOrder == null || _columnOrder.Length == 0)
            return true;

        int[] filled = BuildFilledUnitsByColumnOrder();
        List<int> pendingSpans = new List<int>();
        if (_waitingToPush != null)
        {
            foreach (GameObject w in _waitingToPush)
            {
                if (w == null) continue;
                pendingSpans.Add(GetSpanUnitsForBox(w));
            }
        }

        if (_latestPackage != null)
        {
            pendingSpans.Add(GetSpanUnitsForBox(_latestPackage));
        }

        if (pendingSpans.Count == 0)
            return true;

        // Waiting packages come first, then the latest one; each is measured now and placed
        // greedily against the current fill.
        return CanFitPendingSequence(filled, pendingSpans);
    }

    /// <summary>
    /// Indexed by position in _columnOrder, not by column value. Only anchors are counted, with
    /// their full span, so a two-unit box adds 2 once instead of 1 per slot.
    /// </summary>
    private int[] BuildFilledUnitsByColumnOrder()
    {
        int[] filled = new int[_columnOrder.Length];
        for (int i = 0; i < _slotBoxes.Length; i++)
        {
            if (!_slotIsAnchor[i] || _slotBoxes[i] == null) continue;
            int col = (int)_slotBaseCoords[i].x;
            int oi = GetColumnOrderIndex(col);
            if (oi < 0) continue;
            filled[oi] += Mathf.Max(1, _slotSpanUnits[i]);
        }

        return filled;
    }

    /// <summary>
    /// Linear search. Example with order [0,1,-1,2,-2]: column -1 gives 2, and a value outside the
    /// grid gives -1.
    /// </summary>
    private int GetColumnOrderIndex(int columnValue)
    {
        if (_columnOrder == null) return -1;
        for (int i = 0; i < _columnOrder.Length; i++)
        {
            if (_columnOrder[i] == columnValue) return i;
        }

        return -1;
    }

    /// <summary>
    /// A null box counts as one unit; otherwise padded height is turned into units clamped to
    /// 1..maxBoxesPerColumn.
    /// </summary>
    private int GetSpanUnitsForBox(GameObject box)
    {
        if (box == null) return 1;
        float h = MeasurePackageHeight(box);
        return Mathf.Max(1, CalculateRequiredUnits(h));
    }

    /// <summary>Жадная укладка последовательности спанов по колонкам.</summary>
    private bool CanFitPendingSequence(int[] filledUnitsByColumnOrder, List<int> pendingSpans)
    {
        if (filledUnitsByColumnOrder == null || pendingSpans == null) return true;

        // Works on a copy, so the caller's fill counts stay unchanged.
        int[] f = new int[filledUnitsByColumnOrder.Length];
        for (int i = 0; i < filledUnitsByColumnOrder.Length; i++)
            f[i] = filledUnitsByColumnOrder[i];

        // Example with max 4, fill [2,0,1,4,3] and spans [2,3]: span 2 goes to position 1 (fill
        // 0→2), then span 3 fits only at position 2 (1→4), so the result is true.
        for (int k = 0; k < pendingSpans.Count; k++)
        {
            int S = Mathf.Max(1, pendingSpans[k]);
            int bestCi = -1;
            int bestFill = int.MaxValue;

            for (int ci = 0; ci < f.Length; ci++)
            {
                int cur = f[ci];
                // Strict < means that on equal fill the earliest column in placement order wins.
                if (cur + S <= maxBoxesPerColumn && cur < bestFill)
                {
                    bestFill = cur;
                    bestCi = ci;
                }
            }

            if (bestCi < 0) return false;
            f[bestCi] += S;
        }

        return true;
    }

    /// <summary>
    /// The 0.0001 floor keeps CalculateRequiredUnits from dividing by zero when the fallback is set
    /// to zero.
    /// </summary>
    private float CalculateBaseUnitHeight()
    {
        if (baseSizePackagePrefab == null)
            return Mathf.Max(0.0001f, fallbackBoxHeight);

        float measured = MeasurePrefabAssetHeightNoInstantiate(baseSizePackagePrefab);
        if (measured > 0.0001f)
            return measured;

        return Mathf.Max(0.0001f, fallbackBoxHeight);
    }

    /// <summary>
    /// Высота по SpriteRenderer на префабе без Instantiate — обёрнутое содержимое всегда полной высоты,
    /// а пришедший объект уже с упакованной верхней частью.
    /// </summary>
    private float MeasurePrefabAssetHeightNoInstantiate(GameObject prefabRoot)
    {
        if (prefabRoot == null) return 0f;

        Transform root = prefabRoot.transform;
        bool has = false;
        float minY = float.PositiveInfinity;
        float maxY = float.NegativeInfinity;

        // Inactive children are included. Min and max y are gathered across every sprite, giving
        // the vertical extent in the root's local space, so the root's own transform does not
        // scale the result.
        foreach (SpriteRenderer sr in prefabRoot.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null || sr.sprite == null) continue;
            if (!TryGetSpriteRendererMinMaxYInRootSpace(root, sr, out float loc0, out float loc1))
                continue;
            has = true;
            if (loc0 < minY) minY = loc0;
            if (loc1 > maxY) maxY = loc1;
        }

        if (has)
            return Mathf.Max(0.0001f, maxY - minY);

        return 0f;
    }

    /// <summary>
    /// The four corners of the sprite's local bounds go through the renderer's transform into world
    /// space and back into root space, so child offsets, rotation and scale shape the y range.
    /// </summary>
    private bool TryGetSpriteRendererMinMaxYInRootSpace(Transform root, SpriteRenderer sr, out float minY, out float maxY)
    {
        minY = 0f;
        maxY = 0f;
        if (root == null || sr == null || sr.sprite == null) return false;

        Bounds b = sr.sprite.bounds;
        Vector3[] localCorners =
        {
            new Vector3(b.min.x, b.min.y, 0f),
            new Vector3(b.min.x, b.max.y, 0f),
            new Vector3(b.max.x, b.min.y, 0f),
            new Vector3(b.max.x, b.max.y, 0f)
        };

        minY = float.PositiveInfinity;
        maxY = float.NegativeInfinity;
        for (int i = 0; i < localCorners.Length; i++)
        {
            Vector3 w = sr.transform.TransformPoint(localCorners[i]);
            Vector3 r = root.InverseTransformPoint(w);
            if (r.y < minY) minY = r.y;
            if (r.y > maxY) maxY = r.y;
        }

        return true;
    }

    /// <summary>
    /// Slots are laid out tier by tier. With 5 columns, indices 0–4 are tier 0 in columns 0, 1, -1,
    /// 2, -2, and index 5 is column 0 at tier 1.
    /// </summary>
    private void GenerateStaggeredGrid()
    {
        int totalSlots = columnsCount * maxBoxesPerColumn;
        _slotBoxes = new GameObject[totalSlots];
        _slotIsAnchor = new bool[totalSlots];
        _slotSpanUnits = new int[totalSlots];
        _slotMeasuredHeights = new float[totalSlots];
        _slotTargetRots = new Quaternion[totalSlots];
        _slotBaseCoords = new Vector2[totalSlots];
        _slotTiers = new int[totalSlots];

        _columnOrder = BuildColumnOrder();

        int idx = 0;
        for (int tier = 0; tier < maxBoxesPerColumn; tier++)
        {
            foreach (int col in _columnOrder)
            {
                _slotBaseCoords[idx] = new Vector2(col, tier);
                _slotTiers[idx] = tier;
                _slotTargetRots[idx] = Quaternion.identity;
                idx++;
            }
        }
    }

    /// <summary>
    /// Fills outward from the centre, alternating right then left; 5 columns give [0, 1, -1, 2,
    /// -2].
    /// </summary>
    private int[] BuildColumnOrder()
    {
        int[] order = new int[columnsCount];
        order[0] = 0;

        int left = -1;
        int right = 1;

        for (int i = 1; i < columnsCount; i++)
        {
            bool takeRight = (i % 2) != 0;
            if (takeRight) order[i] = right++;
            else order[i] = left--;
        }

        return order;
    }

    private float CalculatePileZ(float floorVisualY, float stackHeightFromLogicalBase)
    {
        // Example with multipliers 0.1 and 2: floor y -0.36 and stack height 1.725 give center z −
        // 0.036 − 0.345 = center z − 0.381.
        return pileCenter.position.z + (floorVisualY * zSortMultiplier) - (stackHeightFromLogicalBase * zSortMultiplier * upperTierZBias);
    }

    /// <summary>
    /// Fallback order: firstSlot, then pileCenter, then the raw offset.
    /// </summary>
    private float GetAnimatedForegroundZ()
    {
        if (firstSlot != null)
            return firstSlot.position.z + animatedPackageZOffset;

        if (pileCenter != null)
            return pileCenter.position.z + animatedPackageZOffset;

        return animatedPackageZOffset;
    }

    /// <summary>Внутри фазы коробка временно держится «над» полом, под конец уходит по z в ячейку pile.</summary>
    private float EvaluateAnimatedZ(float t, float targetZ)
    {
        if (t < animatedZBlendStart)
            return GetAnimatedForegroundZ();

        // InverseLerp maps 0.88..1 to 0..1, so at t = 0.94 the z sits midway between foreground
        // and target.
        float blend = Mathf.InverseLerp(animatedZBlendStart, 1f, t);
        return Mathf.Lerp(GetAnimatedForegroundZ(), targetZ, blend);
    }

    /// <summary>
    /// Gives the resting position of the box in a slot, so boxes stack by their measured heights
    /// rather than by uniform cells; continuation slots resolve to their box's anchor.
    /// </summary>
    public Vector3 CalculateTargetPos(int index)
    {
        if (pileCenter == null) return Vector3.zero;

        if (_slotBoxes == null || index < 0 || index >= _slotBoxes.Length)
            return pileCenter.position;

        if (!_slotIsAnchor[index] && _slotBoxes[index] != null)
        {
            int anchorIdx = GetAnchorIndex(_slotBoxes[index]);
            if (anchorIdx >= 0) index = anchorIdx;
        }

        int col = (int)_slotBaseCoords[index].x;
        int tier = _slotTiers[index];

        Vector2 floorDir = GetFloorDir();
        Vector2 stackDir = GetStackDir();

        Vector2 floorOffset = floorDir * (col * columnSpacing * _currentSpread);

        // Shifts the base down by half a full column (4 × 0.55 = 2.2, so −1.1) to centre the
        // pile's total height on pileCenter.
        float totalHeight = maxBoxesPerColumn * _baseUnitHeight;
        Vector2 basementAdjustment = -stackDir * (totalHeight * 0.5f);

        float staggerVisual = (Mathf.Abs(col) % 2 != 0) ? (_baseUnitHeight * staggerOffset) : 0f;

        // Sums the measured heights of anchored boxes lower in the same column. Each tall box has
        // one anchor, so it counts once however many tiers it spans. The contact gap is then added
        // once per counted box.
        float accumulatedHeight = 0f;
        int belowSpanningBoxes = 0;
        for (int i = 0; i < _slotBoxes.Length; i++)
        {
            if (!_slotIsAnchor[i]) continue;
            if (_slotBoxes[i] == null) continue;
            if ((int)_slotBaseCoords[i].x != col) continue;
            if (_slotTiers[i] >= tier) continue;

            accumulatedHeight += Mathf.Max(0.0001f, _slotMeasuredHeights[i]);
            belowSpanningBoxes++;
        }

        if (belowSpanningBoxes > 0)
            accumulatedHeight += verticalContactGap * belowSpanningBoxes;

        float ownHeight = Mathf.Max(0.0001f, GetMeasuredHeightAtAnchor(index));
        // Example in column 1 with base 0.55: stagger 0.275 + 1.15 below + half of own 0.6 gives
        // 1.725, which is 0.625 above pileCenter after the −1.1 base shift.
        float tierVisualY = staggerVisual + accumulatedHeight + ownHeight * 0.5f;

        Vector2 finalXY = (Vector2)pileCenter.position + floorOffset + basementAdjustment + (stackDir * tierVisualY);
        Vector3 pos = new Vector3(finalXY.x, finalXY.y, pileCenter.position.z);

        float floorVisualY = floorOffset.y;
        pos.z = CalculatePileZ(floorVisualY, tierVisualY);

        return pos;
    }

    /// <summary>
    /// The factor 8 × deltaTime moves about 13% of the remaining distance per frame at 60 fps.
    /// During unboxing the spread holds its current value.
    /// </summary>
    void Update()
    {
        if (spreadOnHover && !IsUnboxing())
        {
            bool hovering = IsHoveringUpperTiers();
            float target = hovering ? spreadMultiplier : 1f;
            _currentSpread = Mathf.Lerp(_currentSpread, target, Time.deltaTime * 8f);
        }
    }

    private bool IsUnboxing()
    {
        return UnboxingController.Instance != null && UnboxingController.Instance.CurrentState != UnboxingState.Idle;
    }

    /// <summary>
    /// Hover means the pointer's world position is within hoverDetectRadius of the centre and above
    /// it.
    /// </summary>
    private bool IsHoveringUpperTiers()
    {
        if (_mainCam == null || pileCenter == null) return false;

        Vector2 mousePos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector2 mouseWorldPos = _mainCam.ScreenToWorldPoint(mousePos);

        float distToMouse = Vector2.Distance(mouseWorldPos, pileCenter.position);
        return distToMouse < hoverDetectRadius && mouseWorldPos.y > pileCenter.position.y;
    }

    /// <summary>
    /// The new package replaces the latest one; the displaced package is marked waiting and pushed
    /// after pushDelay.
    /// </summary>
    public void SpawnPackage(BoxData boxData, ToyData toy, DeliveryQuality quality)
    {
        if (firstSlot == null || boxData == null || boxData.packagingPrefab == null) return;

        // Runs first so slots freed by destroyed boxes are compacted before anything else happens.
        CleanupNulls();

        GameObject oldBox = _latestPackage;
        GameObject newBox = Instantiate(boxData.packagingPrefab, firstSlot.position, Quaternion.identity);

        if (newBox.TryGetComponent(out BoxInstance inst))
            inst.Initialize(boxData, toy, quality);

        _latestPackage = newBox;

        EmitDeliveryAudio(DeliveryAudioCue.PackageArrived, newBox);

        if (oldBox != null)
        {
            _waitingToPush.Add(oldBox);
            StartCoroutine(DelayedPushRoutine(oldBox));
        }
    }

    private IEnumerator DelayedPushRoutine(GameObject oldBox)
    {
        yield return new WaitForSeconds(pushDelay);

        // Skips a box that was destroyed, or taken out of the waiting set, during the delay.
        if (oldBox == null || !_waitingToPush.Contains(oldBox))
        {
            yield break;
        }

        _waitingToPush.Remove(oldBox);
        float measuredHeight = MeasurePackageHeight(oldBox);
        int spanUnits = CalculateRequiredUnits(measuredHeight);

        // When no column has room, the routine ends and the box is placed in neither the grid nor
        // the waiting set.
        int anchorIdx = FindFirstFittingAnchor(spanUnits);
        if (anchorIdx < 0)
        {
            yield break;
        }

        Quaternion targetRot = _slotTiers[anchorIdx] == 0
            ? Quaternion.identity
            : Quaternion.Euler(0f, 0f, Random.Range(-maxWobbleAngle, maxWobbleAngle));

        // Slots are reserved before the animation starts, so later pushes already see this space
        // as taken.
        PlaceBoxInSlots(oldBox, anchorIdx, spanUnits, measuredHeight, targetRot);

        if (_slotTiers[anchorIdx] == 0)
        {
            StartCoroutine(SlideRoutine(oldBox, anchorIdx));
        }
        else
        {
            StartCoroutine(HopRoutine(oldBox, anchorIdx, true));
        }
    }

    /// <summary>
    /// The latest package only needs its reference cleared. A box with no anchor, such as a waiting
    /// one, changes nothing here. A grid box is removed and its column closes the gap.
    /// </summary>
    private void OnUnboxingStarted(BoxInstance inst)
    {
        if (inst == null) return;

        CleanupNulls();

        GameObject removedBox = inst.gameObject;

        if (_latestPackage == removedBox)
        {
            _latestPackage = null;
            return;
        }

        int anchorIdx = GetAnchorIndex(removedBox);
        if (anchorIdx < 0) return;

        int colIndex = (int)_slotBaseCoords[anchorIdx].x;
        ClearBoxFromSlots(removedBox);
        CompactColumn(colIndex);
    }

    /// <summary>
    /// Collects anchors from tier 0 upward, empties the column, then re-places them bottom to top
    /// so every box below the removed one keeps its position and those above drop down.
    /// </summary>
    private void CompactColumn(int colIndex)
    {
        List<ColumnEntry> entries = new List<ColumnEntry>();

        for (int tier = 0; tier < maxBoxesPerColumn; tier++)
        {
            int idx = GetIndexByColAndTier(colIndex, tier);
            if (idx < 0) continue;
            if (!_slotIsAnchor[idx] || _slotBoxes[idx] == null) continue;

            entries.Add(new ColumnEntry
            {
                box = _slotBoxes[idx],
                oldAnchorIndex = idx,
                spanUnits = Mathf.Max(1, _slotSpanUnits[idx]),
                measuredHeight = Mathf.Max(0.0001f, _slotMeasuredHeights[idx]),
                targetRotation = _slotTargetRots[idx]
            });
        }

        ClearColumn(colIndex);

        int nextTier = 0;
        for (int e = 0; e < entries.Count; e++)
        {
            ColumnEntry entry = entries[e];
            if (nextTier >= maxBoxesPerColumn) break;

            // A span is clamped to the tiers left. With max 4 and nextTier 3, a two-unit box takes
            // one unit, and entries reached after the column is full are not placed.
            int desiredSpan = Mathf.Clamp(entry.spanUnits, 1, maxBoxesPerColumn - nextTier);
            int anchorIdx = GetIndexByColAndTier(colIndex, nextTier);
            if (anchorIdx < 0) break;

            PlaceBoxInSlots(entry.box, anchorIdx, desiredSpan, entry.measuredHeight, entry.targetRotation);

            // Only boxes whose anchor moved get a short compaction hop.
            if (entry.oldAnchorIndex != anchorIdx)
            {
                StartCoroutine(HopRoutine(entry.box, anchorIdx, false));
            }

            nextTier += desiredSpan;
        }
    }

    /// <summary>
    /// Keeps the anchor invariant: the first slot carries span, height and rotation, and the rest
    /// point to the box with zeroed data. Tiers outside the grid are skipped.
    /// </summary>
    private void PlaceBoxInSlots(GameObject box, int anchorIdx, int spanUnits, float measuredHeight, Quaternion targetRot)
    {
        int col = (int)_slotBaseCoords[anchorIdx].x;
        int tier = _slotTiers[anchorIdx];

        for (int i = 0; i < spanUnits; i++)
        {
            int idx = GetIndexByColAndTier(col, tier + i);
            if (idx < 0) continue;

            _slotBoxes[idx] = box;
            _slotIsAnchor[idx] = (i == 0);

            if (i == 0)
            {
                _slotSpanUnits[idx] = spanUnits;
                _slotMeasuredHeights[idx] = measuredHeight;
                _slotTargetRots[idx] = targetRot;
            }
            else
            {
                _slotSpanUnits[idx] = 0;
                _slotMeasuredHeights[idx] = 0f;
                _slotTargetRots[idx] = Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Clears every slot that references the box, anchor and continuations alike.
    /// </summary>
    private void ClearBoxFromSlots(GameObject box)
    {
        for (int i = 0; i < _slotBoxes.Length; i++)
        {
            if (_slotBoxes[i] != box) continue;
            _slotBoxes[i] = null;
            _slotIsAnchor[i] = false;
            _slotSpanUnits[i] = 0;
            _slotMeasuredHeights[i] = 0f;
            _slotTargetRots[i] = Quaternion.identity;
        }
    }

    /// <summary>
    /// Resets all tiers of one column value; a value outside the grid changes nothing.
    /// </summary>
    private void ClearColumn(int colIndex)
    {
        for (int tier = 0; tier < maxBoxesPerColumn; tier++)
        {
            int idx = GetIndexByColAndTier(colIndex, tier);
            if (idx < 0) continue;

            _slotBoxes[idx] = null;
            _slotIsAnchor[idx] = false;
            _slotSpanUnits[idx] = 0;
            _slotMeasuredHeights[idx] = 0f;
            _slotTargetRots[idx] = Quaternion.identity;
        }
    }

    /// <summary>
    /// Scans in slot order, so the lowest tier wins first, and within a tier columns are tried from
    /// the centre outward. On an empty 5-column grid, spans of 1 land in columns 0, then 1, then
    /// -1.
    /// </summary>
    private int FindFirstFittingAnchor(int spanUnits)
    {
        for (int i = 0; i < _slotBoxes.Length; i++)
        {
            int col = (int)_slotBaseCoords[i].x;
            int tier = _slotTiers[i];

            if (CanPlaceAt(col, tier, spanUnits))
                return i;
        }

        return -1;
    }

    private bool CanPlaceAt(int colIndex, int startTier, int spanUnits)
    {
        // Example with max 4: a span of 2 starting at tier 3 would reach tier 5, so it is
        // rejected.
        if (startTier + spanUnits > maxBoxesPerColumn)
            return false;

        for (int i = 0; i < spanUnits; i++)
        {
            int idx = GetIndexByColAndTier(colIndex, startTier + i);
            if (idx < 0) return false;
            if (_slotBoxes[idx] != null) return false;
        }

        return true;
    }

    /// <summary>
    /// A tall box appears in several slots; only the slot flagged as its anchor counts.
    /// </summary>
    private int GetAnchorIndex(GameObject box)
    {
        if (box == null) return -1;

        for (int i = 0; i < _slotBoxes.Length; i++)
        {
            if (_slotIsAnchor[i] && _slotBoxes[i] == box)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Linear search over all slots; a column value outside the grid returns -1.
    /// </summary>
    private int GetIndexByColAndTier(int colIndex, int tier)
    {
        for (int i = 0; i < _slotBaseCoords.Length; i++)
        {
            if ((int)_slotBaseCoords[i].x == colIndex && _slotTiers[i] == tier)
                return i;
        }

        return -1;
    }

    private float GetMeasuredHeightAtAnchor(int anchorIdx)
    {
        // An empty anchor or an out-of-range index falls back to one base unit.
        if (anchorIdx < 0 || anchorIdx >= _slotMeasuredHeights.Length) return _baseUnitHeight;
        return _slotMeasuredHeights[anchorIdx] > 0.0001f ? _slotMeasuredHeights[anchorIdx] : _baseUnitHeight;
    }

    /// <summary>
    /// Example with base 0.55: a padded height of 1.05 gives 1.05 / 0.55 ≈ 1.91, which rounds up to
    /// 2, clamped to 1..maxBoxesPerColumn.
    /// </summary>
    private int CalculateRequiredUnits(float measuredHeight)
    {
        float unit = Mathf.Max(0.0001f, _baseUnitHeight);
        return Mathf.Clamp(Mathf.CeilToInt(measuredHeight / unit), 1, maxBoxesPerColumn);
    }

    private float MeasurePackageHeight(GameObject go)
    {
        // Nothing measurable counts as one base unit before padding.
        float measured = MeasurePackageRawHeight(go);
        if (measured <= 0.0001f)
            measured = _baseUnitHeight;

        return Mathf.Max(measured + heightMeasurePadding, 0.0001f);
    }

    /// <summary>
    /// Uses world-space renderer bounds, so the root's scale and rotation are included. With no
    /// sprites it falls back to the first Collider2D, and with neither it returns 0.
    /// </summary>
    private float MeasurePackageRawHeight(GameObject go)
    {
        if (go == null) return 0f;

        bool hasBounds = false;
        Bounds combined = new Bounds();

        SpriteRenderer[] renderers = go.GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;

            if (!hasBounds)
            {
                combined = renderers[i].bounds;
                hasBounds = true;
            }
            else
            {
                combined.Encapsulate(renderers[i].bounds);
            }
        }

        if (!hasBounds)
        {
            Collider2D col = go.GetComponentInChildren<Collider2D>();
            if (col != null)
            {
                combined = col.bounds;
                hasBounds = true;
            }
        }

        if (!hasBounds)
            return 0f;

        return Mathf.Max(0.0001f, combined.size.y);
    }

    private Vector2 GetFloorDir()
    {
        if (floorAxis.sqrMagnitude <= 0.0001f)
            return Vector2.right;
        return floorAxis.normalized;
    }

    private Vector2 GetStackDir()
    {
        if (stackAxis.sqrMagnitude <= 0.0001f)
            return Vector2.up;
        return stackAxis.normalized;
    }

    /// <summary>
    /// The target is recomputed every frame, so a spread change or compaction during the slide is
    /// followed. Ease-out cubic: at t = 0.5 the box has covered 87.5% of the way.
    /// </summary>
    private IEnumerator SlideRoutine(GameObject item, int targetIdx)
    {
        _animatingBoxes.Add(item);
        EmitDeliveryAudio(DeliveryAudioCue.FloorMove, item);
        Vector3 startPos = item.transform.position;
        Quaternion startRot = item.transform.rotation;
        float elapsed = 0f;

        while (elapsed < slideDuration)
        {
            if (item == null) break;
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / slideDuration);
            float easedT = 1f - Mathf.Pow(1f - t, 3f);

            Vector3 target = CalculateTargetPos(targetIdx);
            Vector3 pos = Vector3.Lerp(startPos, target, easedT);
            pos.z = EvaluateAnimatedZ(t, target.z);
            item.transform.position = pos;
            item.transform.rotation = Quaternion.Lerp(startRot, _slotTargetRots[targetIdx], easedT);

            yield return null;
        }

        if (item != null)
        {
            item.transform.position = CalculateTargetPos(targetIdx);
            item.transform.rotation = _slotTargetRots[targetIdx];
            EmitDeliveryAudio(DeliveryAudioCue.Settled, item);
        }

        // Runs even when the box was destroyed mid-slide, so the set keeps no dead entry.
        _animatingBoxes.Remove(item);
    }

    /// <summary>
    /// isBig distinguishes a push onto an upper tier (Jump, throwDuration, throwHopHeight) from a
    /// compaction drop (Lowered, 0.4 s, 0.3 arc); only the push emits Settled.
    /// </summary>
    private IEnumerator HopRoutine(GameObject item, int targetIdx, bool isBig)
    {
        _animatingBoxes.Add(item);
        if (isBig)
        {
            EmitDeliveryAudio(DeliveryAudioCue.Jump, item);
        }
        else
        {
            EmitDeliveryAudio(DeliveryAudioCue.Lowered, item);
        }
        Vector3 startPos = item.transform.position;
        Quaternion startRot = item.transform.rotation;
        float dur = isBig ? throwDuration : 0.4f;
        float elapsed = 0f;

        while (elapsed < dur)
        {
            if (item == null) break;
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / dur);
            float easedT = 1f - Mathf.Pow(1f - t, 2f);

            // A sine arc is added on top of the eased path: zero at both ends and the full hop
            // height at t = 0.5.
            float yOffset = Mathf.Sin(t * Mathf.PI) * (isBig ? throwHopHeight : 0.3f);

            Vector3 target = CalculateTargetPos(targetIdx);
            Vector3 pos = Vector3.Lerp(startPos, target, easedT);
            pos.y += yOffset;
            pos.z = EvaluateAnimatedZ(t, target.z);

            item.transform.position = pos;
            item.transform.rotation = Quaternion.Lerp(startRot, _slotTargetRots[targetIdx], easedT);

            yield return null;
        }

        if (item != null)
        {
            item.transform.position = CalculateTargetPos(targetIdx);
            item.transform.rotation = _slotTargetRots[targetIdx];
            if (isBig)
            {
                EmitDeliveryAudio(DeliveryAudioCue.Settled, item);
            }
        }

        _animatingBoxes.Remove(item);
    }

    /// <summary>
    /// Snaps every idle anchored box to its computed slot each frame, so spread changes and
    /// compaction show without extra animation. Packages outside the grid keep their x and y and
    /// only get their z layer.
    /// </summary>
    void LateUpdate()
    {
        if (_slotBoxes == null) return;

        for (int i = 0; i < _slotBoxes.Length; i++)
        {
            if (!_slotIsAnchor[i]) continue;
            if (_slotBoxes[i] == null) continue;
            if (_animatingBoxes.Contains(_slotBoxes[i])) continue;

            Vector3 pos = CalculateTargetPos(i);
            _slotBoxes[i].transform.position = pos;
            _slotBoxes[i].transform.rotation = _slotTargetRots[i];
        }

        if (_latestPackage != null && firstSlot != null)
        {
            Vector3 p = _latestPackage.transform.position;
            p.z = firstSlot.position.z + latestPackageZOffset;
            _latestPackage.transform.position = p;
        }

        if (_waitingToPush != null && firstSlot != null)
        {
            foreach (GameObject pkg in _waitingToPush)
            {
                if (pkg == null) continue;
                Vector3 p = pkg.transform.position;
                p.z = firstSlot.position.z + waitingPackageZOffset;
                pkg.transform.position = p;
            }
        }
    }

    /// <summary>
    /// Destroyed boxes compare equal to null. An empty slot that still has anchor data marks its
    /// column as needing compaction, and every empty slot is then reset.
    /// </summary>
    private void CleanupNulls()
    {
        _animatingBoxes.RemoveWhere(b => b == null);
        _waitingToPush.RemoveWhere(b => b == null);

        if (_slotBoxes == null) return;

        bool hadBrokenLinks = false;
        // Column values range from -columnsCount to columnsCount, so adding columnsCount gives a
        // valid index; with 5 columns, column -2 maps to 3.
        bool[] columnsNeedingCompact = new bool[columnsCount * 2 + 1];

        for (int i = 0; i < _slotBoxes.Length; i++)
        {
            if (_slotBoxes[i] != null) continue;

            if (_slotIsAnchor[i] || _slotSpanUnits[i] != 0 || _slotMeasuredHeights[i] != 0f)
            {
                int col = (int)_slotBaseCoords[i].x;
                columnsNeedingCompact[col + columnsCount] = true;
                hadBrokenLinks = true;
            }

            _slotIsAnchor[i] = false;
            _slotSpanUnits[i] = 0;
            _slotMeasuredHeights[i] = 0f;
            _slotTargetRots[i] = Quaternion.identity;
        }

        if (!hadBrokenLinks) return;

        for (int i = 0; i < columnsNeedingCompact.Length; i++)
        {
            if (!columnsNeedingCompact[i]) continue;
            int col = i - columnsCount;
            CompactColumn(col);
        }
    }

    /// <summary>
    /// Gives uniform base-unit cells that ignore occupancy and measured heights, for the editor
    /// preview grid only.
    /// </summary>
    private Vector3 CalculatePreviewCellPos(int index)
    {
        if (pileCenter == null) return Vector3.zero;

        int tier = _slotTiers[index];
        int col = (int)_slotBaseCoords[index].x;

        Vector2 floorDir = GetFloorDir();
        Vector2 stackDir = GetStackDir();

        Vector2 floorOffset = floorDir * (col * columnSpacing * _currentSpread);

        float totalHeight = maxBoxesPerColumn * _baseUnitHeight;
        Vector2 basementAdjustment = -stackDir * (totalHeight * 0.5f);

        float staggerVisual = (Mathf.Abs(col) % 2 != 0) ? (_baseUnitHeight * staggerOffset) : 0f;
        Vector2 tierOffset = stackDir * (staggerVisual + (tier * _baseUnitHeight) + (_baseUnitHeight * 0.5f));

        Vector2 finalPos = (Vector2)pileCenter.position + floorOffset + basementAdjustment + tierOffset;
        Vector3 pos = new Vector3(finalPos.x, finalPos.y, pileCenter.position.z);

        float floorVisualY = floorOffset.y;
        float stackHeightFromLogicalBase = staggerVisual + (tier * _baseUnitHeight) + (_baseUnitHeight * 0.5f);
        pos.z = CalculatePileZ(floorVisualY, stackHeightFromLogicalBase);

        return pos;
    }

    /// <summary>
    /// Builds the grid in the editor when it is missing. Occupied boxes are drawn with their
    /// measured height at the same positions CalculateTargetPos gives at runtime.
    /// </summary>
    void OnDrawGizmos()
    {
        if (pileCenter == null) return;

        if (_slotBaseCoords == null || _slotBaseCoords.Length == 0)
            GenerateStaggeredGrid();

        RebuildBaseUnitHeight();

        if (showPreviewGrid)
        {
            Gizmos.color = previewColor;
            for (int i = 0; i < columnsCount * maxBoxesPerColumn; i++)
            {
                Vector3 pos = CalculatePreviewCellPos(i);
                Gizmos.DrawWireCube(pos, new Vector3(columnSpacing * 0.9f, _baseUnitHeight * 0.9f, 0.1f));
            }
        }

        if (showOccupiedBoxes && _slotBoxes != null)
        {
            Gizmos.color = occupiedColor;
            for (int i = 0; i < _slotBoxes.Length; i++)
            {
                if (!_slotIsAnchor[i]) continue;
                if (_slotBoxes[i] == null) continue;

                Vector3 pos = CalculateTargetPos(i);
                float measuredHeight = GetMeasuredHeightAtAnchor(i);
                Gizmos.DrawWireCube(pos, new Vector3(columnSpacing * 0.82f, measuredHeight, 0.12f));
            }
        }

        Gizmos.color = Color.red;
        Gizmos.DrawSphere(pileCenter.position, 0.1f);
    }
}
