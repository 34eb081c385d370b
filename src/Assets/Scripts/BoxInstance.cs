/*
 * Lets the player open a spawned box by pressing on it. A Cut press over its collider, while
 * UnboxingController reports Idle, hands the box to StartUnboxing, and the box destroys itself if
 * that call succeeds. Initialize must supply box data, toy and quality after spawning, because
 * without box data and a toy a press does nothing. A press that is still held when an unboxing
 * ends is ignored until it is released.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent(typeof(Collider2D))]
public class BoxInstance : MonoBehaviour
{
    public BoxData BoxData { get; private set; }
    public ToyData ResolvedToy { get; private set; }
    public DeliveryQuality Quality { get; private set; }

    private Collider2D _col;
    private Camera _mainCam;
    private FP_InputMap _inputMap;
    /// <summary>
    /// True only between switching the collider off and getting the StartUnboxing result.
    /// </summary>
    private bool _isOpening;
    private bool _pointerIsDown;
    /// <summary>
    /// Set when OnUnboxingEnded fires while the pointer is held, so a press held across the end of
    /// an unboxing cannot open this box.
    /// </summary>
    private bool _waitForReleaseAfterUnboxing;

    private void Awake()
    {
        _col = GetComponent<Collider2D>();
        _mainCam = Camera.main;
        _inputMap = new FP_InputMap();
    }

    private void OnEnable()
    {
        _inputMap.Enable();
        _inputMap.Player.Cut.started += OnCutStarted;
        _inputMap.Player.Cut.canceled += OnCutCanceled;
        UnboxingController.OnUnboxingEnded += HandleUnboxingEnded;
    }

    private void OnDisable()
    {
        _inputMap.Player.Cut.started -= OnCutStarted;
        _inputMap.Player.Cut.canceled -= OnCutCanceled;
        _inputMap.Disable();
        UnboxingController.OnUnboxingEnded -= HandleUnboxingEnded;
    }

    public void Initialize(BoxData boxData, ToyData toy, DeliveryQuality quality)
    {
        BoxData = boxData;
        ResolvedToy = toy;
        Quality = quality;
        _isOpening = false;
        _pointerIsDown = false;
        _waitForReleaseAfterUnboxing = false;

        // Re-enables the collider, which TryStartUnboxing switches off while an opening is in
        // progress.
        if (_col != null)
            _col.enabled = true;
    }

    private void OnCutStarted(InputAction.CallbackContext ctx)
    {
        // The pointer state is recorded before any early return, so HandleUnboxingEnded sees held
        // presses even when they are rejected here.
        _pointerIsDown = true;

        if (_isOpening)
            return;

        if (_waitForReleaseAfterUnboxing)
            return;

        if (UnboxingController.Instance == null || UnboxingController.Instance.CurrentState != UnboxingState.Idle)
            return;

        if (_mainCam == null)
            _mainCam = Camera.main;

        if (_mainCam == null || _col == null || !_col.enabled)
            return;

        // Hit test: the pointer's screen position is converted through the main camera and checked
        // only against this box's collider.
        Vector2 screenPos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector2 worldPos = _mainCam.ScreenToWorldPoint(screenPos);
        if (!_col.OverlapPoint(worldPos))
            return;

        TryStartUnboxing();
    }

    private void OnCutCanceled(InputAction.CallbackContext ctx)
    {
        _pointerIsDown = false;

        if (_waitForReleaseAfterUnboxing)
            _waitForReleaseAfterUnboxing = false;
    }

    private void HandleUnboxingEnded()
    {
        // Snapshot of whether a press is held right now; OnCutCanceled clears it on release.
        _waitForReleaseAfterUnboxing = _pointerIsDown;
    }

    private void TryStartUnboxing()
    {
        if (BoxData == null || ResolvedToy == null)
            return;

        if (UnboxingController.Instance == null || UnboxingController.Instance.CurrentState != UnboxingState.Idle)
            return;

        // Turning the collider off first makes further presses fail the enabled check. On success
        // the object is destroyed; on failure the flag and the collider are restored, so the box
        // can be pressed again.
        _isOpening = true;
        if (_col != null)
            _col.enabled = false;

        if (UnboxingController.Instance != null && UnboxingController.Instance.StartUnboxing(this))
        {
            Destroy(gameObject);
            return;
        }

        _isOpening = false;
        if (_col != null)
            _col.enabled = true;
    }
}

/// <summary>
/// A single value, Mint, which Initialize stores as given.
/// </summary>
public enum DeliveryQuality { Mint }
