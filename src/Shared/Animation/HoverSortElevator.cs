/*
 * Raises the sorting order of every cached SpriteRenderer under this object while the pointer is
 * over its 2D collider, and lowers it again when the pointer leaves. Each Update converts the
 * pointer's screen position to world space with the main camera and tests it against the collider.
 * The orders shift only when the hover flag changes, so the offset is added once and removed once.
 * While UnboxingController reports a state other than Idle, or when the component is disabled, any
 * raised offset is taken back.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class HoverSortElevator : MonoBehaviour
{
    [Header("Настройки")]
    [Tooltip("На сколько увеличить Sorting Order при наведении. \n(+100 сохраняет правильную сортировку деталей внутри самого префаба)")]
    public int hoverOffset = 100;

    private FP_InputMap _inputMap;
    private Camera _mainCam;
    private Collider2D _col;
    /// <summary>
    /// Collected once in Awake, inactive children included; renderers added later are never
    /// shifted.
    /// </summary>
    private SpriteRenderer[] _renderers;

    /// <summary>
    /// True exactly while the renderers carry the +hoverOffset shift.
    /// </summary>
    private bool _isHovered = false;

    private void Awake()
    {
        _inputMap = new FP_InputMap();
        _mainCam = Camera.main;
        _col = GetComponent<Collider2D>();
        _renderers = GetComponentsInChildren<SpriteRenderer>(true);
    }

    private void OnEnable()
    {
        _inputMap.Enable();
        _isHovered = false;
    }

    private void OnDisable()
    {
        _inputMap.Disable();
        ResetHover();
    }

    private void Update()
    {
        if (_mainCam == null) return;

        if (UnboxingController.Instance != null && UnboxingController.Instance.CurrentState != UnboxingState.Idle)
        {
            if (_isHovered) ResetHover();
            return;
        }

        Vector2 mousePos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector2 worldPos = _mainCam.ScreenToWorldPoint(mousePos);

        bool isMouseOver = _col.OverlapPoint(worldPos);

        if (isMouseOver != _isHovered)
        {
            _isHovered = isMouseOver;
            // The shift is relative, so the parts keep their order among themselves: orders 5 and
            // 6 become 105 and 106.
            ApplySortingOffset(_isHovered ? hoverOffset : -hoverOffset);
        }
    }

    private void ApplySortingOffset(int offset)
    {
        foreach (var rend in _renderers)
        {
            if (rend != null)
            {
                rend.sortingOrder += offset;
            }
        }
    }

    private void ResetHover()
    {
        // The guard stops the offset from being subtracted twice.
        if (_isHovered)
        {
            ApplySortingOffset(-hoverOffset);
            _isHovered = false;
        }
    }
}
