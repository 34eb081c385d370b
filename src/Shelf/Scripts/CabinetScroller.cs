/*
 * Scrolls the shelf container vertically with the mouse wheel, the arrow keys, or by dragging
 * while the Cut action is held. It does this only while the navigator shows activeOnScreenID and
 * no unboxing is running. Each LateUpdate retries missing references, reads one frame of input,
 * clamps the container's local Y between its cached starting value and a computed maximum, and can
 * move a background by the same local delta. The maximum comes from the shelves' rendered bounds
 * and the bottom edge of an orthographic camera. When those can't be used, it falls back to the
 * shelves beyond visibleShelvesCount times the shelf step.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class CabinetScroller : MonoBehaviour
{
    [Header("Интеграция")]
    [Tooltip("ID экрана (из ScreenNavigator), на котором работает скролл")]
    public string activeOnScreenID = "Cabinet";

    [Tooltip("Главная связь со шкафом")]
    public ShelfManager shelfManager;

    [Tooltip("Контейнер полок. Если не задан, берётся из ShelfManager")]
    public Transform shelfContainer;

    [Header("Скролл")]
    public float scrollSpeed = 250f;
    public float swipeSensitivity = 1.5f;

    [Header("Видимая область")]
    [Tooltip("Небольшой отступ сверху от камеры")]
    public float topViewportPadding = 0f;

    [Tooltip("Небольшой отступ снизу от камеры")]
    public float bottomViewportPadding = 0f;

    [Header("Fallback-режим")]
    [Tooltip("Используется только как запасной вариант, если не удалось посчитать реальные границы полок")]
    [Min(1)]
    public int visibleShelvesCount = 3;

    [Header("Фон")]
    [Tooltip("Если включено — фон едет вместе с контейнером полок")]
    public bool followBackgroundSprite = false;

    [Tooltip("Transform фонового спрайта")]
    public Transform backgroundFollowTarget;

    private FP_InputMap _inputMap;
    private Camera _cam;
    private bool _isDragging;
    private Vector2 _lastPos;
    /// <summary>
    /// Keeps the Cut handlers from being added twice over repeated enable cycles.
    /// </summary>
    private bool _subscribedInput;

    /// <summary>
    /// Starting positions are cached once and serve as the lower scroll limit and the reference for
    /// every delta.
    /// </summary>
    private bool _cachedInitialPositions;
    private Vector3 _initialShelfContainerLocalPos;
    private Vector3 _initialBackgroundLocalPos;

    private void Awake()
    {
        _inputMap = new FP_InputMap();
        ResolveReferences();
        CacheInitialPositions();
    }

    private void OnEnable()
    {
        // Retries lookups that found nothing in Awake; LateUpdate repeats this every frame.
        ResolveReferences();

        if (_inputMap != null)
            _inputMap.Enable();

        if (!_subscribedInput && _inputMap != null)
        {
            _inputMap.Player.Cut.started += OnCutStarted;
            _inputMap.Player.Cut.canceled += OnCutCanceled;
            _subscribedInput = true;
        }
    }

    private void OnDisable()
    {
        if (_subscribedInput && _inputMap != null)
        {
            _inputMap.Player.Cut.started -= OnCutStarted;
            _inputMap.Player.Cut.canceled -= OnCutCanceled;
            _subscribedInput = false;
        }

        if (_inputMap != null)
            _inputMap.Disable();

        // Handlers are detached while disabled, so a missed release must not leave a drag running
        // after re-enable.
        _isDragging = false;
        _lastPos = Vector2.zero;
    }

    private void LateUpdate()
    {
        ResolveReferences();

        if (shelfManager == null || shelfContainer == null || _cam == null)
            return;

        // With no navigator present, scrolling works on any screen.
        if (ScreenNavigator.Instance != null &&
            ScreenNavigator.Instance.CurrentScreenID != activeOnScreenID)
        {
            return;
        }

        if (UnboxingController.Instance != null &&
            UnboxingController.Instance.CurrentState != UnboxingState.Idle)
        {
            return;
        }

        float scrollDelta = ReadScrollInput();

        ApplyScroll(scrollDelta);
        SyncBackgroundFollow();
    }

    /// <summary>
    /// Later sources overwrite earlier ones: the wheel, then the arrow keys, then the drag. With
    /// scrollSpeed 250 and a 0.02 s frame, a key gives ±5 local units.
    /// </summary>
    private float ReadScrollInput()
    {
        float frameScroll = 0f;

        if (Mouse.current != null)
        {
            float scrollY = Mouse.current.scroll.ReadValue().y;

            if (Mathf.Abs(scrollY) > 0.01f)
            {
                // Only the wheel's direction counts, not its size; rolling forward gives a
                // negative delta, which moves the content down.
                float scrollDir = scrollY > 0f ? -1f : 1f;
                frameScroll = scrollDir * scrollSpeed * Time.deltaTime;
            }
        }

        if (Keyboard.current != null)
        {
            if (Keyboard.current.upArrowKey.isPressed)
                frameScroll = scrollSpeed * Time.deltaTime;

            if (Keyboard.current.downArrowKey.isPressed)
                frameScroll = -scrollSpeed * Time.deltaTime;
        }

        if (_isDragging && _inputMap != null)
        {
            Vector2 mousePos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();

            // A zero _lastPos means "no previous sample", so the first drag frame only records the
            // pointer. After that, a move from y 400 to 460 px gives 60 × 0.01 × 1.5 = 0.9 units.
            if (_lastPos != Vector2.zero)
            {
                float deltaY = mousePos.y - _lastPos.y;
                frameScroll = deltaY * 0.01f * swipeSensitivity;
            }

            _lastPos = mousePos;
        }
        else
        {
            _lastPos = Vector2.zero;
        }

        return frameScroll;
    }

    private void OnCutStarted(InputAction.CallbackContext ctx)
    {
        _isDragging = true;
        // Prevents the first drag frame from jumping relative to a stale position.
        _lastPos = Vector2.zero;
    }

    private void OnCutCanceled(InputAction.CallbackContext ctx)
    {
        _isDragging = false;
        _lastPos = Vector2.zero;
    }

    private void ResolveReferences()
    {
        if (shelfManager == null)
            shelfManager = FindAnyObjectByType<ShelfManager>();

        if (shelfContainer == null && shelfManager != null)
        {
            // Falls back to the manager's own transform when it names no container.
            shelfContainer = shelfManager.shelfContainer != null
                ? shelfManager.shelfContainer
                : shelfManager.transform;
        }

        // A camera on this object is preferred over Camera.main.
        if (_cam == null)
            _cam = GetComponent<Camera>();

        if (_cam == null)
            _cam = Camera.main;

        if (!_cachedInitialPositions && shelfContainer != null)
            CacheInitialPositions();
    }

    private void CacheInitialPositions()
    {
        // The first capture wins; later calls change nothing.
        if (_cachedInitialPositions) return;
        if (shelfContainer == null) return;

        _initialShelfContainerLocalPos = shelfContainer.localPosition;

        if (backgroundFollowTarget != null)
            _initialBackgroundLocalPos = backgroundFollowTarget.localPosition;

        _cachedInitialPositions = true;
    }

    private void ApplyScroll(float delta)
    {
        if (shelfContainer == null || shelfManager == null) return;

        CacheInitialPositions();

        // The container can't go below where it started, so content only moves up from its initial
        // layout.
        float minAllowedLocalY = _initialShelfContainerLocalPos.y;
        float maxAllowedLocalY = CalculateMaxAllowedLocalY();

        Vector3 pos = shelfContainer.localPosition;
        // Example: start 0, max 6, current 5.5, delta 1 gives 6.
        pos.y = Mathf.Clamp(pos.y + delta, minAllowedLocalY, maxAllowedLocalY);
        shelfContainer.localPosition = pos;
    }

    /// <summary>
    /// Returns the start Y plus the local distance needed to lift the content's lowest bound to the
    /// view's bottom edge. Example: camera y 0 and size 5 put the edge at -5. A content bottom at
    /// -11 is 6 world units short, and with a parent scale of 2 that is 3 local units, so the
    /// maximum is start + 3.
    /// </summary>
    private float CalculateMaxAllowedLocalY()
    {
        if (_cam == null || shelfContainer == null)
            return _initialShelfContainerLocalPos.y + CalculateFallbackMaxYOffset();

        // Основной алгоритм работает для ortho-камеры.
        if (!_cam.orthographic)
            return _initialShelfContainerLocalPos.y + CalculateFallbackMaxYOffset();

        // Bounds are measured where the content is now and shifted back, so the limit doesn't
        // change as the content scrolls.
        if (!TryGetContentBoundsAtInitialPosition(out float initialTopWorld, out float initialBottomWorld))
            return _initialShelfContainerLocalPos.y + CalculateFallbackMaxYOffset();

        float viewportBottomWorld = GetViewportBottomWorld();

        // Дно заднего плана. Если оно ещё выше нижней границы камеры,
        // то туда сдвигать не нужно.
        float missingWorldToBottom = viewportBottomWorld - initialBottomWorld;

        // The content already reaches the view's bottom, so scrolling stays locked at the start.
        if (missingWorldToBottom <= 0f)
            return _initialShelfContainerLocalPos.y;

        // Множитель обязателен: родитель может масштабировать shelfContainer.
        float worldYPerLocalY = GetWorldYPerLocalY();

        if (worldYPerLocalY <= 0.0001f)
            return _initialShelfContainerLocalPos.y + CalculateFallbackMaxYOffset();

        float requiredLocalDeltaY = missingWorldToBottom / worldYPerLocalY;

        return _initialShelfContainerLocalPos.y + Mathf.Max(0f, requiredLocalDeltaY);
    }

    private bool TryGetContentBoundsAtInitialPosition(out float initialTopWorld, out float initialBottomWorld)
    {
        initialTopWorld = 0f;
        initialBottomWorld = 0f;

        if (!TryGetShelvesWorldBounds(out Bounds contentBoundsAtCurrentPosition))
            return false;

        Vector3 currentLocalDelta = shelfContainer.localPosition - _initialShelfContainerLocalPos;
        Vector3 currentWorldDelta = LocalVectorToWorld(currentLocalDelta);

        // Example: container moved up 2 world units, bottom now at -9, gives an initial bottom of
        // -11.
        initialTopWorld = contentBoundsAtCurrentPosition.max.y - currentWorldDelta.y;
        initialBottomWorld = contentBoundsAtCurrentPosition.min.y - currentWorldDelta.y;

        return true;
    }

    /// <summary>
    /// The first shelf found seeds the union, because encapsulating into a default Bounds would
    /// also take in the world origin.
    /// </summary>
    private bool TryGetShelvesWorldBounds(out Bounds bounds)
    {
        bounds = new Bounds();
        bool found = false;

        if (shelfManager == null || shelfManager.shelves == null)
            return false;

        for (int i = 0; i < shelfManager.shelves.Count; i++)
        {
            ShelfView shelf = shelfManager.shelves[i];
            if (shelf == null || !shelf.gameObject.activeInHierarchy)
                continue;

            if (!TryGetShelfWorldBounds(shelf, out Bounds shelfBounds))
                continue;

            if (!found)
            {
                bounds = shelfBounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(shelfBounds);
            }
        }

        return found;
    }

    private bool TryGetShelfWorldBounds(ShelfView shelf, out Bounds bounds)
    {
        bounds = new Bounds();

        if (shelf == null)
            return false;

        // В этой игре задний план полки — главный визуальный bounds.
        if (shelf.backRenderer != null)
        {
            // When a back renderer exists, the shelf's other renderers are ignored.
            bounds = shelf.backRenderer.bounds;
            return true;
        }

        // Fallback на все renderer-компоненты полки.
        Renderer[] renderers = shelf.GetComponentsInChildren<Renderer>(true);
        bool found = false;

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer r = renderers[i];
            if (r == null || !r.gameObject.activeInHierarchy)
                continue;

            if (!found)
            {
                bounds = r.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }

        return found;
    }

    private float CalculateFallbackMaxYOffset()
    {
        if (shelfManager == null)
            return 0f;

        int shelfCount = CountValidShelves();
        // Everything fits, so there is nothing to scroll.
        if (shelfCount <= visibleShelvesCount)
            return 0f;

        float step = shelfManager.GetShelfStep();
        int hiddenShelves = shelfCount - visibleShelvesCount;

        // Example: 5 shelves, 3 visible, step 2 gives 4.
        return Mathf.Max(0f, hiddenShelves * step);
    }

    private int CountValidShelves()
    {
        if (shelfManager == null || shelfManager.shelves == null)
            return 0;

        int count = 0;

        for (int i = 0; i < shelfManager.shelves.Count; i++)
        {
            ShelfView shelf = shelfManager.shelves[i];
            if (shelf == null) continue;
            if (!shelf.gameObject.activeInHierarchy) continue;
            count++;
        }

        return count;
    }

    private float GetViewportTopWorld()
    {
        return _cam.transform.position.y + _cam.orthographicSize - topViewportPadding;
    }

    /// <summary>
    /// Camera y − orthoSize + padding is only valid for an orthographic camera. A positive padding
    /// raises the edge and adds scroll range: y 0, size 5, padding 0.5 gives -4.5.
    /// </summary>
    private float GetViewportBottomWorld()
    {
        return _cam.transform.position.y - _cam.orthographicSize + bottomViewportPadding;
    }

    /// <summary>
    /// World vertical length of one local unit along the parent's up axis: a parent scale y of 2
    /// gives 2. If rotation zeroes the vertical part, it falls back to the vector's length, and to
    /// 1 for a zero-scale parent.
    /// </summary>
    private float GetWorldYPerLocalY()
    {
        Vector3 worldVector = LocalVectorToWorld(Vector3.up);

        // dot(worldVector, worldUp) = worldVector.y
        // Это корректно учитывает вращение родителя.
        float yAmount = Mathf.Abs(Vector3.Dot(worldVector, Vector3.up));
        if (yAmount > 0.0001f)
            return yAmount;

        // Если полки каким-то образом стали вертикальными, не делим на 0.
        float magnitude = worldVector.magnitude;
        return magnitude > 0.0001f ? magnitude : 1f;
    }

    private Vector3 LocalVectorToWorld(Vector3 localVector)
    {
        if (shelfContainer == null)
            return localVector;

        Transform parent = shelfContainer.parent;
        if (parent == null)
            return localVector;

        // localPosition lives in the parent's space, so the parent's scale and rotation apply, and
        // translation is left out.
        return parent.TransformVector(localVector);
    }

    private void SyncBackgroundFollow()
    {
        if (!followBackgroundSprite) return;
        if (backgroundFollowTarget == null) return;
        if (shelfContainer == null) return;

        CacheInitialPositions();

        // The background gets the container's local Y delta added to its own cached start:
        // container up 3 moves the background up 3 in its parent's space.
        float deltaY = shelfContainer.localPosition.y - _initialShelfContainerLocalPos.y;

        Vector3 pos = backgroundFollowTarget.localPosition;
        pos.y = _initialBackgroundLocalPos.y + deltaY;
        backgroundFollowTarget.localPosition = pos;
    }
}
