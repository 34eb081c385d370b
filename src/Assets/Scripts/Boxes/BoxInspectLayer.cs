/*
 * Drives the box-inspection view. It shows one side of a box at a time, either as an instantiated
 * side prefab or as a plain sprite on a holder child, and arrows rotate between sides with a swipe
 * animation. Begin loads a box with side scripts disabled and all UI hidden. Activate then enables
 * the current side's click sequence, the arrows and the stash/sell buttons, and Cleanup tears
 * everything down for the next box. Starting a side's click sequence hides the UI and hands
 * control to UnboxingController. While the controller is in BoxInspect, a click that hits none of
 * the side, arrows or buttons schedules a delayed subtitle hint.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class BoxInspectLayer : MonoBehaviour
{
    [Header("SpriteRenderer текущей стороны коробки")]
    public SpriteRenderer itemMain;

    [Header("Точка спавна side-prefab")]
    public Transform sideSpawnPoint;

    [Header("Стрелки вращения")]
    public SideArrow arrowLeft;
    public SideArrow arrowRight;
    public SideArrow arrowUp;
    public SideArrow arrowDown;

    [Header("Кнопки Продать / Отложить коробку")]
    public SceneButton stashButton;
    public SceneButton sellButton;
    public TextMeshPro boxPriceLabel;

    [Header("Подсказки при промахе в режиме осмотра")]
    [TextArea(2, 4)]
    public string[] inspectMissHints =
    {
        "Надо повращать упаковку. Чтоб найти правильную сторону.",
        "Жаль, они не пишут номер серии... Но тоже надо найти правильную грань.",
        "Пытаться открыть её не с той стороны — это варварство."
    };
    /// <summary>
    /// Minimum unscaled seconds between a shown hint and the next miss that may schedule one.
    /// </summary>
    public float inspectMissHintCooldown = 1f;
    /// <summary>
    /// Realtime seconds a miss waits before its hint appears; a negative value is treated as zero.
    /// </summary>
    public float inspectMissHintDelay = 2.2f;
    public float inspectMissHintDuration = 1.8f;
    public HeroSubtitlePriority inspectMissHintPriority;
    public bool inspectMissHintInterrupt = false;
    public bool inspectMissHintTypewriter = false;
    /// <summary>
    /// Starts far in the past so the very first miss always passes the cooldown check.
    /// </summary>
    private float _lastInspectMissHintTime = -100f;
    /// <summary>
    /// Index of the last hint shown, or -1 before any, so the random pick can avoid repeating it.
    /// </summary>
    private int _lastInspectMissHintIndex = -1;

    private BoxSideSwipeAnimation _swipeAnimation;
    private BoxData _boxData;
    /// <summary>
    /// Passed to GetSide, so a damaged box may show different sides, and it blocks the stash/sell
    /// buttons.
    /// </summary>
    private bool _damaged;
    /// <summary>
    /// Gates arrow handling and miss hints; false between Begin and Activate and once a click
    /// sequence has started.
    /// </summary>
    private bool _scriptsEnabled;
    private bool _actionsVisible;
    /// <summary>
    /// Either the spawned side-prefab instance or the sprite holder, whichever currently draws the
    /// side; used for hit-testing and as the swipe source.
    /// </summary>
    public GameObject CurrentSideObject { get; private set; }
    /// <summary>
    /// For four-sided boxes this is a position in VerticalCycle; for other boxes it is the side
    /// index itself, 0 or 1.
    /// </summary>
    private int _vCycleIndex;
    /// <summary>
    /// Maps cycle positions to side indices: up/down step through 2, 0, 3, 1, and the Four case
    /// starts at position 1, i.e. side 0.
    /// </summary>
    private static readonly int[] VerticalCycle = { 2, 0, 3, 1 };
    private bool _actionsBlocked;

    private FP_InputMap _inputMap;
    private Camera _mainCam;
    private Coroutine _inspectMissHintCoroutine;

    private GameObject _spawnedSidePrefab;
    private GameObject _lastUsedPrefab;
    private BoxSideClickSequence _activeClickSequence;
    private GameObject _spawnedVkladysh;
    private VkladyshView _activeVkladysh;

    private GameObject _animSpriteObj;
    private SpriteRenderer _animSpriteRenderer;

    /// <summary>
    /// Example for a four-sided box: _vCycleIndex 3 gives side 1; for a two-sided box _vCycleIndex
    /// 1 gives side 1.
    /// </summary>
    private int CurrentSideIndex
    {
        get
        {
            if (_boxData != null && _boxData.sideCount == BoxSideCount.Four)
                return VerticalCycle[_vCycleIndex];
            return _vCycleIndex % 2;
        }
    }

    private void Awake()
    {
        if (itemMain == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: itemMain");
        if (sideSpawnPoint == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: sideSpawnPoint");
        if (arrowLeft == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: arrowLeft");
        if (arrowRight == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: arrowRight");
        if (arrowUp == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: arrowUp");
        if (arrowDown == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: arrowDown");
        if (stashButton == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: stashButton");
        if (sellButton == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: sellButton");
        if (boxPriceLabel == null) Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: boxPriceLabel");

        // Fallbacks after the warnings: the component's own SpriteRenderer and own transform stand
        // in for missing references.
        if (itemMain == null) itemMain = GetComponent<SpriteRenderer>();
        if (sideSpawnPoint == null) sideSpawnPoint = transform;

        _swipeAnimation = GetComponent<BoxSideSwipeAnimation>();
        if (_swipeAnimation == null) Debug.LogWarning($"[{gameObject.name}] отсутствует компонент: BoxSideSwipeAnimation");

        _inputMap = new FP_InputMap();
        _mainCam = Camera.main;

        // Holder for plain-sprite sides, parented to itemMain and copying its sorting layer,
        // order, color and material so it draws where itemMain would.
        _animSpriteObj = new GameObject("AnimSpriteHolder");
        _animSpriteObj.transform.SetParent(itemMain != null ? itemMain.transform : transform, false);
        _animSpriteRenderer = _animSpriteObj.AddComponent<SpriteRenderer>();
        if (itemMain != null)
        {
            _animSpriteRenderer.sortingLayerID = itemMain.sortingLayerID;
            _animSpriteRenderer.sortingOrder = itemMain.sortingOrder;
            _animSpriteRenderer.color = itemMain.color;
            _animSpriteRenderer.material = itemMain.sharedMaterial;
        }
        // Starts hidden; RefreshSide and ShowSide switch it on only for sides without a prefab.
        _animSpriteObj.SetActive(false);

        // Страховка: в Awake стороны и кнопки уже выключены,
        // независимо от порядка Awake-ов других скриптов.
        ForceHideAllUI();
    }

    private void OnEnable()
    {
        // Unity's bool conversion also treats destroyed arrows as absent.
        if (arrowLeft)
            arrowLeft.OnClicked += OnLeft;
        if (arrowRight)
            arrowRight.OnClicked += OnRight;
        if (arrowUp)
            arrowUp.OnClicked += OnUp;
        if (arrowDown)
            arrowDown.OnClicked += OnDown;
        if (stashButton != null)
            stashButton.OnClicked += OnStashClicked;
        if (sellButton != null)
            sellButton.OnClicked += OnSellClicked;
        // The input map is created in Awake and nulled in OnDestroy, so this guard only skips
        // after destruction.
        if (_inputMap != null)
        {
            _inputMap.Enable();
            _inputMap.Player.Cut.started += OnInspectClickStarted;
        }
    }

    private void OnDisable()
    {
        if (arrowLeft)
            arrowLeft.OnClicked -= OnLeft;
        if (arrowRight)
            arrowRight.OnClicked -= OnRight;
        if (arrowUp)
            arrowUp.OnClicked -= OnUp;
        if (arrowDown)
            arrowDown.OnClicked -= OnDown;
        if (stashButton != null)
            stashButton.OnClicked -= OnStashClicked;
        if (sellButton != null)
            sellButton.OnClicked -= OnSellClicked;
        // Drops handlers on the active side's click sequence so a disabled layer is not called
        // back when it finishes.
        UnsubscribeClickSequence();
        CancelInspectMissHint();
        if (_inputMap != null)
        {
            _inputMap.Player.Cut.started -= OnInspectClickStarted;
            _inputMap.Disable();
        }
    }

    /// <summary>
    /// Unity calls OnDisable before this, so the unsubscribe here repeats it; removing an absent
    /// handler is a no-op in C#.
    /// </summary>
    private void OnDestroy()
    {
        CancelInspectMissHint();
        if (_inputMap != null)
        {
            _inputMap.Player.Cut.started -= OnInspectClickStarted;
            _inputMap.Disable();
            _inputMap.Dispose();
            // Nulling lets any later OnEnable/OnDisable skip the disposed map.
            _inputMap = null;
        }
    }

    /// <summary>
    /// Runs on every press of the Cut action; only presses during BoxInspect with scripts enabled
    /// are tested for a miss.
    /// </summary>
    private void OnInspectClickStarted(InputAction.CallbackContext ctx)
    {
        if (!_scriptsEnabled) return;
        if (UnboxingController.Instance == null || UnboxingController.Instance.CurrentState != UnboxingState.BoxInspect) return;
        if (_mainCam == null) _mainCam = Camera.main;
        if (_mainCam == null || _inputMap == null) return;

        Vector2 screenPos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector3 worldPos = _mainCam.ScreenToWorldPoint(screenPos);
        // Flattened to z=0 so the 2D OverlapPoint tests work in the sprites' plane.
        worldPos.z = 0f;

        // A hit on any interactive element cancels a pending hint instead of scheduling one, so a
        // correct click right after a miss suppresses it.
        if (IsPointerOverGameObject(CurrentSideObject, worldPos)) { CancelInspectMissHint(); return; }
        if (IsPointerOverGameObject(stashButton != null ? stashButton.gameObject : null, worldPos)) { CancelInspectMissHint(); return; }
        if (IsPointerOverGameObject(sellButton != null ? sellButton.gameObject : null, worldPos)) { CancelInspectMissHint(); return; }
        if (IsPointerOverGameObject(arrowLeft != null ? arrowLeft.gameObject : null, worldPos)) { CancelInspectMissHint(); return; }
        if (IsPointerOverGameObject(arrowRight != null ? arrowRight.gameObject : null, worldPos)) { CancelInspectMissHint(); return; }
        if (IsPointerOverGameObject(arrowUp != null ? arrowUp.gameObject : null, worldPos)) { CancelInspectMissHint(); return; }
        if (IsPointerOverGameObject(arrowDown != null ? arrowDown.gameObject : null, worldPos)) { CancelInspectMissHint(); return; }

        ScheduleInspectMissHint();
    }

    /// <summary>
    /// Inactive targets never count as hit; colliders on inactive children are gathered too, but
    /// disabled colliders are skipped.
    /// </summary>
    private bool IsPointerOverGameObject(GameObject target, Vector3 worldPos)
    {
        if (target == null || !target.activeInHierarchy) return false;
        Collider2D[] colliders = target.GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider2D col = colliders[i];
            if (col == null || !col.enabled) continue;
            if (!col.OverlapPoint(worldPos)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Example with cooldown 1 and delay 2.2: after a hint shown at t=10, a miss at 10.5 is
    /// ignored, while a miss at 11.2 shows a hint at 13.4. A miss while one is pending restarts the
    /// wait.
    /// </summary>
    private void ScheduleInspectMissHint()
    {
        if (Time.unscaledTime - _lastInspectMissHintTime < inspectMissHintCooldown)
            return;
        if (_inspectMissHintCoroutine != null)
            StopCoroutine(_inspectMissHintCoroutine);
        _inspectMissHintCoroutine = StartCoroutine(ShowInspectMissHintDelayed());
    }

    private IEnumerator ShowInspectMissHintDelayed()
    {
        float delay = Mathf.Max(0f, inspectMissHintDelay);
        if (delay > 0f)
            yield return new WaitForSecondsRealtime(delay);

        // Cleared before the checks so CancelInspectMissHint does not stop an already-finished
        // coroutine.
        _inspectMissHintCoroutine = null;
        // State is checked again after the wait because the box may have been opened, sold or
        // cleaned up meanwhile.
        if (!_scriptsEnabled) yield break;
        if (UnboxingController.Instance == null || UnboxingController.Instance.CurrentState != UnboxingState.BoxInspect) yield break;

        string line = GetRandomInspectMissHint();
        // Covers an empty or all-blank hint list with a built-in line.
        if (string.IsNullOrWhiteSpace(line))
            line = "Надо повращать упаковку. Чтоб найти правильную сторону.";

        HeroSubtitleSystem.Show(
            line,
            inspectMissHintDuration,
            null,
            inspectMissHintPriority,
            inspectMissHintInterrupt,
            inspectMissHintTypewriter);

        // The cooldown runs from the time the hint was actually shown, not from the miss.
        _lastInspectMissHintTime = Time.unscaledTime;
    }

    private void CancelInspectMissHint()
    {
        if (_inspectMissHintCoroutine == null)
            return;
        StopCoroutine(_inspectMissHintCoroutine);
        _inspectMissHintCoroutine = null;
    }

    /// <summary>
    /// Returns null when no entry is usable, so the caller falls back to its built-in line. Blank
    /// entries are never picked.
    /// </summary>
    private string GetRandomInspectMissHint()
    {
        if (inspectMissHints == null || inspectMissHints.Length == 0)
            return null;

        // Collects indices of non-blank entries; with entries {a, "", c} this holds {0, 2} and
        // validCount is 2.
        int[] valid = new int[inspectMissHints.Length];
        int validCount = 0;
        for (int i = 0; i < inspectMissHints.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(inspectMissHints[i]))
                continue;
            valid[validCount] = i;
            validCount++;
        }
        if (validCount == 0)
            return null;
        if (validCount == 1)
        {
            _lastInspectMissHintIndex = valid[0];
            return inspectMissHints[_lastInspectMissHintIndex];
        }

        // Starting from the last index forces at least one draw; with -1 the first draw is always
        // accepted.
        int chosen = _lastInspectMissHintIndex;
        int guard = 0;
        // Redraws until the pick differs from the last shown hint; the 40-try cap bounds the loop,
        // and with two valid hints a repeat survives all tries only with chance 0.5^40.
        while (chosen == _lastInspectMissHintIndex && guard < 40)
        {
            chosen = valid[Random.Range(0, validCount)];
            guard++;
        }
        // Guards against a last index that no longer points at a usable entry after the array was
        // edited.
        if (chosen < 0 || chosen >= inspectMissHints.Length || string.IsNullOrWhiteSpace(inspectMissHints[chosen]))
            chosen = valid[0];
        _lastInspectMissHintIndex = chosen;
        return inspectMissHints[chosen];
    }

    // Инициализация нового бокса в Unboxing. Скрипты сторон выключены до вызова Activate.
    public void Begin(BoxData boxData, bool showVkladysh = false, bool damaged = false)
    {
        // boxData is dereferenced just below, so it must not be null.
        _boxData = boxData;
        _damaged = damaged;
        _scriptsEnabled = false;
        // Position 1 maps to side 0 in VerticalCycle, so both box kinds start on side 0.
        _vCycleIndex = boxData.sideCount == BoxSideCount.Four ? 1 : 0;
        CancelInspectMissHint();

        // Finishes any running swipe before the previous box's side objects are replaced.
        if (_swipeAnimation != null)
            _swipeAnimation.ForceComplete();

        ForceHideAllUI();
        // Shows the first side with its scripts disabled, so clicks on it do nothing until
        // Activate.
        RefreshSide(CurrentSideIndex);

        if (showVkladysh) SpawnVkladysh(boxData.assignedSeries);
    }

    /// <summary>
    /// Must follow Begin, since RefreshSide and the arrow setup need the box data set there.
    /// </summary>
    public void Activate(bool damaged)
    {
        _damaged = damaged;
        _scriptsEnabled = true;
        RefreshSide(CurrentSideIndex); // повреждённый бокс сразу показывает повреждённую сторону
        // Subscribes to the side's click sequence only now, after RefreshSide has left its scripts
        // disabled.
        EnableScriptsOnCurrentSide();

        bool fourSided = _boxData != null && _boxData.sideCount == BoxSideCount.Four;
        if (arrowLeft) arrowLeft.gameObject.SetActive(true);
        if (arrowRight) arrowRight.gameObject.SetActive(true);
        // Up/down arrows only make sense for the four-sided vertical cycle.
        if (arrowUp) arrowUp.gameObject.SetActive(fourSided);
        if (arrowDown) arrowDown.gameObject.SetActive(fourSided);

        ShowBoxActions(true);
    }

    public void ShowBoxActions(bool visible)
    {
        _actionsVisible = visible;
        // A damaged box shows the buttons but in a blocked state; hiding always unblocks.
        _actionsBlocked = visible && _damaged;
        if (stashButton != null)
        {
            stashButton.gameObject.SetActive(visible);
            stashButton.SetBlocked(_actionsBlocked);
        }
        if (sellButton != null)
        {
            sellButton.gameObject.SetActive(visible);
            sellButton.SetBlocked(_actionsBlocked);
        }
        if (boxPriceLabel != null)
        {
            // When visible and undamaged this calls _boxData, so the box must be loaded. The
            // format rounds to whole units, e.g. 12.6 becomes "$13".
            if (!visible) boxPriceLabel.text = string.Empty;
            else boxPriceLabel.text = _damaged
                ? "NaN"
                : string.Format("${0:0}", _boxData.GetResalePrice(false, false));
        }
    }

    /// <summary>
    /// Buttons are unblocked before being hidden so the next box does not inherit a blocked state.
    /// </summary>
    public void ForceHideAllUI()
    {
        if (arrowLeft) arrowLeft.gameObject.SetActive(false);
        if (arrowRight) arrowRight.gameObject.SetActive(false);
        if (arrowUp) arrowUp.gameObject.SetActive(false);
        if (arrowDown) arrowDown.gameObject.SetActive(false);
        _actionsVisible = false;
        _actionsBlocked = false;
        if (stashButton != null)
        {
            stashButton.SetBlocked(false);
            stashButton.gameObject.SetActive(false);
        }
        if (sellButton != null)
        {
            sellButton.SetBlocked(false);
            sellButton.gameObject.SetActive(false);
        }
        if (boxPriceLabel != null)
            boxPriceLabel.text = string.Empty;
    }

    private void OnStashClicked()
    {
        // A click on the button counts as a hit, so the hint is cancelled even when the action
        // itself is blocked.
        CancelInspectMissHint();
        if (!_actionsVisible || _actionsBlocked) return;
        UnboxingController.Instance?.OnStashClicked();
    }

    private void OnSellClicked()
    {
        CancelInspectMissHint();
        if (!_actionsVisible || _actionsBlocked) return;
        UnboxingController.Instance?.OnSellClicked();
    }

    // LEFT — пара L/R, side-индекс инвертируется при каждом показе.
    private void OnLeft()
    {
        // Both horizontal arrows toggle the same pair; only the swipe direction passed to ShowSide
        // differs.
        if (_boxData == null || !_scriptsEnabled) return;
        CancelInspectMissHint();
        SwitchPairOnly();
        ShowSide(CurrentSideIndex, Vector3.right);
    }

    // RIGHT — пара L/R, side-индекс инвертируется при каждом показе.
    private void OnRight()
    {
        if (_boxData == null || !_scriptsEnabled) return;
        CancelInspectMissHint();
        SwitchPairOnly();
        ShowSide(CurrentSideIndex, Vector3.left);
    }

    /// <summary>
    /// Example: from position 1 (side 0) Up moves to position 2 (side 3) and Down to position 0
    /// (side 2).
    /// </summary>
    private void OnUp()
    {
        if (_boxData == null || !_scriptsEnabled || _boxData.sideCount != BoxSideCount.Four) return;
        CancelInspectMissHint();
        _vCycleIndex = (_vCycleIndex + 1) % VerticalCycle.Length;
        ShowSide(CurrentSideIndex, Vector3.down);
    }

    private void OnDown()
    {
        if (_boxData == null || !_scriptsEnabled || _boxData.sideCount != BoxSideCount.Four) return;
        CancelInspectMissHint();
        // Adding the length before the modulo keeps the index non-negative when stepping back from
        // 0.
        _vCycleIndex = (_vCycleIndex - 1 + VerticalCycle.Length) % VerticalCycle.Length;
        ShowSide(CurrentSideIndex, Vector3.up);
    }

    /// <summary>
    /// For two-sided boxes this flips side 0 and 1. Otherwise it swaps cycle positions 0↔2 and 1↔3,
    /// which pairs side 2 with side 3 and side 0 with side 1.
    /// </summary>
    private void SwitchPairOnly()
    {
        if (_boxData == null) return;
        if (_boxData.sideCount == BoxSideCount.Two)
        {
            _vCycleIndex = _vCycleIndex == 0 ? 1 : 0;
            return;
        }

        if (_vCycleIndex == 0) _vCycleIndex = 2;
        else if (_vCycleIndex == 2) _vCycleIndex = 0;
        else if (_vCycleIndex == 1) _vCycleIndex = 3;
        else if (_vCycleIndex == 3) _vCycleIndex = 1;
    }

    /// <summary>
    /// Swaps the displayed side without animation and leaves its scripts disabled; Begin and
    /// Activate use it. A null side from GetSide leaves the current display as it is.
    /// </summary>
    private void RefreshSide(int sideIndex)
    {
        if (_boxData == null) return;
        BoxSide side = _boxData.GetSide(sideIndex, _damaged);
        if (side == null) return;

        if (side.prefab != null)
        {
            // Уже созданный инстанс того же префаба переиспользуем.
            if (_spawnedSidePrefab != null && _lastUsedPrefab == side.prefab)
                DisableScripts(_spawnedSidePrefab);
            else
            {
                // Also unsubscribes the old instance's click sequence before destroying it.
                DestroySpawnedSide();
                var anchor = sideSpawnPoint != null ? sideSpawnPoint : transform;
                // Parenting to the anchor makes the instance follow the box and be removed with
                // it.
                _spawnedSidePrefab = Object.Instantiate(side.prefab, anchor.position, anchor.rotation, anchor);
                _lastUsedPrefab = side.prefab;
                DisableScripts(_spawnedSidePrefab);
            }
            // The holder is hidden so only the prefab's own renderers draw this side.
            _animSpriteObj.SetActive(false);
            CurrentSideObject = _spawnedSidePrefab;
            if (itemMain != null)
            {
                // itemMain is also blanked and disabled here, so no leftover sprite shows behind
                // the prefab.
                itemMain.sprite = null;
                itemMain.enabled = false;
            }
        }
        else
        {
            if (_spawnedSidePrefab != null)
                DestroySpawnedSide();
            _animSpriteObj.SetActive(true);
            _animSpriteRenderer.sprite = side.sprite;
            if (itemMain != null)
            {
                // Prefab-side может рисовать itemMain; обычная картинка живёт только в AnimSpriteHolder.
                itemMain.sprite = null;
                itemMain.enabled = false;
            }
            CurrentSideObject = _animSpriteObj;
        }

        // Puts the new side back to its unrotated local orientation.
        ApplyRotation(sideIndex);
    }

    /// <summary>
    /// Animated, interactive counterpart of RefreshSide used by the arrows: the new side gets its
    /// scripts enabled and, with a direction, slides in over a ghost of the old one.
    /// </summary>
    private void ShowSide(int sideIndex, Vector3? swipeDir)
    {
        if (_boxData == null) return;
        BoxSide side = _boxData.GetSide(sideIndex, _damaged);
        if (side == null) return;

        // Detaches the outgoing side's click sequence before EnableScriptsOnCurrentSide subscribes
        // the incoming one.
        UnsubscribeClickSequence();

        // Completing any running swipe first keeps two swipes from animating the same objects.
        if (_swipeAnimation != null)
            _swipeAnimation.ForceComplete();

        // Ghost создаём до смены CurrentSideObject — иначе свайп
        // потерял бы ссылку на уходящую картинку.
        GameObject ghost = null;
        if (swipeDir.HasValue)
            ghost = CreateGhost(CurrentSideObject);

        if (side.prefab != null)
        {
            // When consecutive sides share a prefab, the existing instance is reused rather than
            // recreated.
            if (_spawnedSidePrefab == null || _lastUsedPrefab != side.prefab)
            {
                // The ghost is already a separate clone, so destroying the old instance does not
                // remove the outgoing image.
                if (_spawnedSidePrefab != null) Object.Destroy(_spawnedSidePrefab);
                var anchor = sideSpawnPoint != null ? sideSpawnPoint : transform;
                _spawnedSidePrefab = Object.Instantiate(side.prefab, anchor.position, anchor.rotation, anchor);
                _lastUsedPrefab = side.prefab;
            }
            EnableScriptsOnCurrentSide();
            _animSpriteObj.SetActive(false);
            CurrentSideObject = _spawnedSidePrefab;
            if (itemMain != null)
            {
                itemMain.sprite = null;
                itemMain.enabled = false;
            }
        }
        else
        {
            // Leaving a prefab side for a sprite side destroys the instance and clears the reuse
            // reference so it is never reused.
            if (_spawnedSidePrefab != null)
            {
                Object.Destroy(_spawnedSidePrefab);
                _spawnedSidePrefab = null;
                _lastUsedPrefab = null;
            }
            _animSpriteObj.SetActive(true);
            _animSpriteRenderer.sprite = side.sprite;
            if (itemMain != null)
            {
                // Так же, как для prefab-стороны: AnimSpriteHolder — единственный рендер.
                itemMain.sprite = null;
                itemMain.enabled = false;
            }
            CurrentSideObject = _animSpriteObj;
        }

        ApplyRotation(sideIndex);

        if (swipeDir.HasValue && _swipeAnimation != null)
            // PlaySwipe сам уничтожит ghost после завершения корутины —
            // двойной Destroy (здесь + в корутине) молча падал бы с warning.
            _swipeAnimation.PlaySwipe(ghost, CurrentSideObject, swipeDir.Value);
        else if (ghost != null)
            Object.Destroy(ghost);
    }

    // Клон текущей стороны для свайп-анимации. Сначала деактивируется оригинал —
    // иначе в ghost попали бы компоненты, инициализирующиеся в OnEnable.
    private GameObject CreateGhost(GameObject original)
    {
        if (original == null) return null;
        bool wasActive = original.activeSelf;
        original.SetActive(false);
        var ghost = Object.Instantiate(original, original.transform.parent);
        ghost.name = original.name + "_Ghost";
        original.SetActive(wasActive);

        var behaviours = ghost.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < behaviours.Length; i++)
            Object.DestroyImmediate(behaviours[i]);
        var colliders = ghost.GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < colliders.Length; i++)
            Object.DestroyImmediate(colliders[i]);

        ghost.SetActive(true);
        return ghost;
    }

    /// <summary>
    /// The index is not read; every side is reset to the identity local rotation, and a null side
    /// is skipped.
    /// </summary>
    private void ApplyRotation(int sideIndex)
    {
        if (CurrentSideObject != null)
            CurrentSideObject.transform.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Only a BoxSideClickSequence on the instance's root is enabled and subscribed, while stickers
    /// anywhere below are enabled. Sprite sides have no instance, so nothing happens for them.
    /// </summary>
    private void EnableScriptsOnCurrentSide()
    {
        if (_spawnedSidePrefab == null) return;
        _activeClickSequence = _spawnedSidePrefab.GetComponent<BoxSideClickSequence>();
        if (_activeClickSequence != null)
        {
            _activeClickSequence.enabled = true;
            _activeClickSequence.OnSequenceStarted += OnKinderSequenceStarted;
            _activeClickSequence.OnSequenceComplete += OnKinderSequenceComplete;
        }
        var stickers = _spawnedSidePrefab.GetComponentsInChildren<GetVkladyshSticker>(true);
        for (int i = 0; i < stickers.Length; i++)
        {
            stickers[i].enabled = true;
            // Stickers only receive the insert view if SpawnVkladysh found one on the spawned
            // object.
            if (_activeVkladysh != null) stickers[i].SetVkladysh(_activeVkladysh);
        }
    }

    /// <summary>
    /// Unlike enabling, this turns off every click sequence and sticker in the whole hierarchy,
    /// including inactive children.
    /// </summary>
    private void DisableScripts(GameObject go)
    {
        var seqs = go.GetComponentsInChildren<BoxSideClickSequence>(true);
        for (int i = 0; i < seqs.Length; i++) seqs[i].enabled = false;
        var stickers = go.GetComponentsInChildren<GetVkladyshSticker>(true);
        for (int i = 0; i < stickers.Length; i++) stickers[i].enabled = false;
    }

    /// <summary>
    /// A null series or missing prefab spawns nothing; an earlier insert is replaced. The instance
    /// has no parent, so Cleanup must destroy it explicitly.
    /// </summary>
    private void SpawnVkladysh(SeriesData series)
    {
        if (series?.vkladyshPrefab == null) return;
        if (_spawnedVkladysh != null) Object.Destroy(_spawnedVkladysh);
        _spawnedVkladysh = Object.Instantiate(series.vkladyshPrefab);
        _activeVkladysh = _spawnedVkladysh.GetComponent<VkladyshView>();
        if (_activeVkladysh == null) Debug.LogWarning($"[{gameObject.name}] Нет VkladyshView на vkladyshPrefab.");
    }

    /// <summary>
    /// Opening has begun: arrows and miss hints stop responding and all UI is hidden before the
    /// controller takes over.
    /// </summary>
    private void OnKinderSequenceStarted()
    {
        CancelInspectMissHint();
        _scriptsEnabled = false;
        ForceHideAllUI();
        UnboxingController.Instance?.OnBoxOpeningStarted();
    }

    private void OnKinderSequenceComplete()
    {
        CancelInspectMissHint();
        UnsubscribeClickSequence();
        UnboxingController.Instance?.OnBoxInspectDone();
    }

    /// <summary>
    /// Clearing the reference makes repeated calls harmless.
    /// </summary>
    private void UnsubscribeClickSequence()
    {
        if (_activeClickSequence == null) return;
        _activeClickSequence.OnSequenceStarted -= OnKinderSequenceStarted;
        _activeClickSequence.OnSequenceComplete -= OnKinderSequenceComplete;
        _activeClickSequence = null;
    }

    /// <summary>
    /// The old instance is captured first so CurrentSideObject is cleared only when it pointed at
    /// the destroyed prefab, not at the sprite holder.
    /// </summary>
    private void DestroySpawnedSide()
    {
        var old = _spawnedSidePrefab;
        UnsubscribeClickSequence();
        if (_spawnedSidePrefab != null)
        {
            Object.Destroy(_spawnedSidePrefab);
            _spawnedSidePrefab = null;
        }
        _lastUsedPrefab = null;
        if (CurrentSideObject == old) CurrentSideObject = null;
    }

    /// <summary>
    /// After this every arrow handler returns early because _boxData is null; Begin must be called
    /// before the layer is used again.
    /// </summary>
    public void Cleanup()
    {
        CancelInspectMissHint();
        DestroySpawnedSide();
        if (_spawnedVkladysh != null)
        {
            Object.Destroy(_spawnedVkladysh);
            _spawnedVkladysh = null;
        }
        if (_animSpriteObj != null)
            _animSpriteObj.SetActive(false);
        _activeVkladysh = null;
        _boxData = null;
        _scriptsEnabled = false;
        ForceHideAllUI();
        // Also resets this object's own rotation so the next box starts upright.
        transform.localRotation = Quaternion.identity;
    }
}
