/*
 * Lets a sticker on the insert be dragged with the Input System while staying inside the insert's
 * bounds. Each sticker owns its own input map, enabled and disabled with the component. A static
 * field lets only one sticker drag at a time. Init must run before dragging, because it supplies
 * the bounds and the z depth that Update and GetCursorWorldPos rely on.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Стикер на вкладыше выцветающего фона.
///
/// Перетаскивание стикера реализовано через Input System
/// (FP_InputMap, actions Cut и PointerPosition) и ограничено границами вкладыша.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class VkladyshSticker : MonoBehaviour
{
    [Header("Идентификатор — совпадает с GetVkladyshSticker.stickerId")]
    public string stickerId;

    private Bounds _vkladyshBounds;
    private float _zDepth;

    private FP_InputMap _inputMap;
    private Camera      _mainCam;
    private Collider2D  _collider;

    /// <summary>
    /// Shared by all stickers: the first one under the pointer claims the drag, and the others
    /// ignore that press until it is released.
    /// </summary>
    private static VkladyshSticker _draggedSticker;

    private bool    _isDragging;
    private Vector3 _dragOffset;

    private void Awake()
    {
        _inputMap = new FP_InputMap();
        _mainCam  = Camera.main;
        _collider = GetComponent<Collider2D>();
    }

    private void OnEnable()
    {
        _inputMap.Enable();
        _inputMap.Player.Cut.started  += OnPressStarted;
        _inputMap.Player.Cut.canceled += OnPressCanceled;
    }

    private void OnDisable()
    {
        _inputMap.Player.Cut.started  -= OnPressStarted;
        _inputMap.Player.Cut.canceled -= OnPressCanceled;
        _inputMap.Disable();
    }

    public void Init(Bounds vkladyshBounds)
    {
        _vkladyshBounds = vkladyshBounds;
        // The depth fixes the sticker's z while dragging and sets the camera distance used to
        // convert the cursor to world space.
        _zDepth         = transform.position.z;
    }

    private void OnPressStarted(InputAction.CallbackContext ctx)
    {
        Vector2 worldPos = GetCursorWorldPos();
        if (_draggedSticker != null || !_collider.OverlapPoint(worldPos)) return;

        _draggedSticker = this;
        _isDragging = true;
        // The offset keeps the grabbed point under the cursor instead of snapping the sticker's
        // centre to it.
        _dragOffset = transform.position - (Vector3)worldPos;
        _dragOffset.z = 0f;
    }

    private void OnPressCanceled(InputAction.CallbackContext ctx)
    {
        _isDragging = false;
        // Only the sticker that holds the claim releases it.
        if (_draggedSticker == this) _draggedSticker = null;
    }

    private void Update()
    {
        if (!_isDragging) return;

        Vector3 target = (Vector3)GetCursorWorldPos() + _dragOffset;
        target.z = _zDepth;

        // Half-extents keep the whole sprite inside, and without a SpriteRenderer only the pivot
        // is clamped. Example: bounds from -2 to 2 with halfW 0.5 limit x to [-1.5, 1.5].
        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        float halfW = sr != null ? sr.bounds.extents.x : 0f;
        float halfH = sr != null ? sr.bounds.extents.y : 0f;

        target.x = Mathf.Clamp(target.x, _vkladyshBounds.min.x + halfW, _vkladyshBounds.max.x - halfW);
        target.y = Mathf.Clamp(target.y, _vkladyshBounds.min.y + halfH, _vkladyshBounds.max.y - halfH);

        transform.position = target;
    }

    private Vector2 GetCursorWorldPos()
    {
        Vector2 screenPos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        // For a perspective camera, the z distance picks the plane at the sticker's depth.
        return _mainCam.ScreenToWorldPoint(new Vector3(
            screenPos.x, screenPos.y,
            Mathf.Abs(_mainCam.transform.position.z - _zDepth)));
    }
}
