/*
 * Turns a world-space sprite with a 2D collider into a clickable button driven by its own input
 * map instance. Update polls the pointer for hover changes. A Cut press that starts inside the
 * collider enters the pressed look and plays a shrink-and-return scale animation. A release still
 * inside fires OnClicked. Visual states are either a sprite swap or a colour tint. An optional
 * link to unboxing events blocks the button while an unboxing runs and unblocks it after a delay;
 * blocking clears hover and press state, stops coroutines and restores the scale.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent(typeof(SpriteRenderer))]
[RequireComponent(typeof(Collider2D))]
public class SceneButton : MonoBehaviour
{
    /// <summary>
    /// In Sprite mode with a sprite assigned the sprite replaces the current one and the tint
    /// resets to white; otherwise only the colour is applied.
    /// </summary>
    [System.Serializable]
    public class ButtonState
    {
        public Sprite sprite;
        public StateMode mode = StateMode.Color;
        public Color color = Color.white;
    }

    public enum StateMode { Sprite, Color }

    [Header("Состояния")]
    public ButtonState normal   = new ButtonState { mode = StateMode.Sprite, color = Color.white };
    public ButtonState hover    = new ButtonState { mode = StateMode.Color,  color = new Color(0.85f, 0.85f, 1f) };
    public ButtonState pressed  = new ButtonState { mode = StateMode.Sprite, color = new Color(0.65f, 0.65f, 0.9f) };

    [Header("Состояние блокировки")]
    public Color blockedColor = new Color(0.5f, 0.5f, 0.5f, 1f);

    [Header("Масштаб при нажатии")]
    public float pressedScale    = 0.92f;
    public float pressedDuration = 0.08f;

    [Header("Связь с Анбоксингом")]
    [Tooltip("Если включено, кнопка будет недоступна во время вскрытия (Включать ТОЛЬКО для коробок!)")]
    public bool disableDuringUnboxing = false;

    [Tooltip("Задержка включения после завершения анбоксинга (чтобы игрок случайно не кликнул)")]
    public float enableDelayAfterUnboxing = 1.0f;

    /// <summary>
    /// Raised only when a press both started and ended over the collider while the button was not
    /// blocked.
    /// </summary>
    public event System.Action OnClicked;

    private SpriteRenderer sr;
    private Collider2D     col;
    private FP_InputMap    inputMap;
    private Camera         mainCam;

    private bool   isHovered;
    private bool   isPressed;
    private bool   isBlocked;
    /// <summary>
    /// Captured in EnsureInitialized on each call until initialization succeeds, then kept;
    /// SetBlocked and the press animation restore the scale to this value.
    /// </summary>
    private Vector3 originalScale;
    private ButtonClickEffect clickEffect;
    private Coroutine _unblockRoutine;
    /// <summary>
    /// Marks a block caused by unboxing, so OnEnable can schedule the delayed unblock if the
    /// unboxing ended while the object was disabled.
    /// </summary>
    private bool _blockedByUnboxing;
    private bool _initialized;

    private void Awake()
    {
        EnsureInitialized();

        if (sr != null)
        {
            ApplyState(normal);
        }
    }

    private void Start()
    {
        if (disableDuringUnboxing && UnboxingController.Instance != null && UnboxingController.Instance.CurrentState != UnboxingState.Idle)
        {
            SetBlocked(true);
        }
    }

    private void OnEnable()
    {
        EnsureInitialized();

        // Each button owns its input map, enabled and bound here and unbound and disabled in
        // OnDisable.
        if (inputMap != null)
        {
            inputMap.Enable();
            inputMap.Player.Cut.started  += OnPressStarted;
            inputMap.Player.Cut.canceled += OnPressCanceled;
        }

        // These are static events, so the handlers must be removed in OnDisable to stop a disabled
        // button from reacting.
        UnboxingController.OnUnboxingStarted += HandleUnboxingStarted;
        UnboxingController.OnUnboxingEnded   += HandleUnboxingEnded;

        // Пока объект был выключен, события анбоксинга и отложенное включение могли пройти мимо
        if (UnboxingController.Instance != null)
        {
            if (UnboxingController.Instance.CurrentState != UnboxingState.Idle) HandleUnboxingStarted(null);
            else if (_blockedByUnboxing) HandleUnboxingEnded();
        }
    }

    private void OnDisable()
    {
        if (inputMap != null)
        {
            inputMap.Player.Cut.started  -= OnPressStarted;
            inputMap.Player.Cut.canceled -= OnPressCanceled;
            inputMap.Disable();
        }

        UnboxingController.OnUnboxingStarted -= HandleUnboxingStarted;
        UnboxingController.OnUnboxingEnded   -= HandleUnboxingEnded;
    }

    /// <summary>
    /// Called from every entry point because Unity may run OnEnable, Update or input callbacks in
    /// varying order. Only the sprite renderer, collider and input map count toward _initialized,
    /// so a missing camera or click effect doesn't cause repeated lookups, but a missing required
    /// component does.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        if (sr == null)
        {
            sr = GetComponent<SpriteRenderer>();
        }

        if (col == null)
        {
            col = GetComponent<Collider2D>();
        }

        if (inputMap == null)
        {
            inputMap = new FP_InputMap();
        }

        if (mainCam == null)
        {
            mainCam = Camera.main;
        }

        if (clickEffect == null)
        {
            clickEffect = GetComponent<ButtonClickEffect>();
        }

        originalScale = transform.localScale;
        _initialized = sr != null && col != null && inputMap != null;
    }

    private void HandleUnboxingStarted(BoxInstance _)
    {
        if (!disableDuringUnboxing) return;

        if (_unblockRoutine != null)
        {
            StopCoroutine(_unblockRoutine);
            _unblockRoutine = null;
        }

        _blockedByUnboxing = true;
        SetBlocked(true);
    }

    private void HandleUnboxingEnded()
    {
        if (!disableDuringUnboxing) return;
        // Unblocking waits enableDelayAfterUnboxing seconds so a click right after the unboxing
        // ends is ignored.
        _unblockRoutine = StartCoroutine(UnblockDelayedRoutine());
    }

    private IEnumerator UnblockDelayedRoutine()
    {
        yield return new WaitForSeconds(enableDelayAfterUnboxing);
        SetBlocked(false);
        _blockedByUnboxing = false;
        _unblockRoutine = null;
    }

    /// <summary>
    /// Hover is recomputed only on a change of inside/outside; while pressed the hover flag still
    /// updates, but the pressed look stays until release.
    /// </summary>
    private void Update()
    {
        EnsureInitialized();

        if (isBlocked) return;
        if (mainCam == null || col == null || inputMap == null) return;

        Vector2 pointerScreenPos = inputMap.Player.PointerPosition.ReadValue<Vector2>();
        // The screen position has z = 0; with an orthographic camera z doesn't affect the
        // resulting x and y.
        Vector2 worldPos = mainCam.ScreenToWorldPoint(pointerScreenPos);

        bool inside = col.OverlapPoint(worldPos);

        if (inside == isHovered) return;

        isHovered = inside;

        if (!isPressed)
        {
            ApplyState(isHovered ? hover : normal);
        }
    }

    private void OnPressStarted(InputAction.CallbackContext ctx)
    {
        EnsureInitialized();

        if (isBlocked) return;
        if (mainCam == null || col == null || inputMap == null) return;

        Vector2 pointerScreenPos = inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector2 worldPos = mainCam.ScreenToWorldPoint(pointerScreenPos);

        // A press that starts outside the collider is ignored, so dragging onto the button and
        // releasing never clicks.
        if (!col.OverlapPoint(worldPos)) return;

        isPressed = true;
        ApplyState(pressed);
        StartCoroutine(PressAnimation());
    }

    private void OnPressCanceled(InputAction.CallbackContext ctx)
    {
        EnsureInitialized();

        // A release counts only if this button recorded a press, so presses that started elsewhere
        // are skipped.
        if (isBlocked || !isPressed) return;
        if (mainCam == null || col == null || inputMap == null) return;

        isPressed = false;

        Vector2 pointerScreenPos = inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector2 worldPos = mainCam.ScreenToWorldPoint(pointerScreenPos);

        // The look resets before the position check, so releasing after dragging off still leaves
        // the button in its hover or normal state.
        ApplyState(isHovered ? hover : normal);

        if (!col.OverlapPoint(worldPos)) return;

        clickEffect?.Play(transform.position);
        OnClicked?.Invoke();
    }

    private void ApplyState(ButtonState state)
    {
        EnsureInitialized();
        if (sr == null) return;

        if (state.mode == StateMode.Sprite && state.sprite != null)
        {
            sr.sprite = state.sprite;
            sr.color  = Color.white;
        }
        else
        {
            sr.color = state.color;
        }
    }

    /// <summary>
    /// Resets hover, press and scale and stops every coroutine on this component, including a
    /// running press animation or delayed unblock. When blocked it keeps the normal sprite if one
    /// is set and tints it blockedColor.
    /// </summary>
    public void SetBlocked(bool blocked)
    {
        EnsureInitialized();

        isBlocked = blocked;
        StopAllCoroutines();
        isPressed = false;
        isHovered = false;
        transform.localScale = originalScale;

        if (sr == null) return;

        if (isBlocked)
        {
            if (normal.mode == StateMode.Sprite && normal.sprite != null)
            {
                sr.sprite = normal.sprite;
            }
            sr.color = blockedColor;
        }
        else
        {
            ApplyState(normal);
        }
    }

    /// <summary>
    /// Interpolation is clamped, so a last frame overshooting half still lands on the target scale,
    /// and the final assignment snaps back to the original scale; with pressedDuration 0 both loops
    /// are skipped.
    /// </summary>
    private IEnumerator PressAnimation()
    {
        float half = pressedDuration * 0.5f;
        float t    = 0f;

        while (t < half)
        {
            transform.localScale = Vector3.Lerp(originalScale, originalScale * pressedScale, t / half);
            t += Time.deltaTime;
            yield return null;
        }

        t = 0f;

        while (t < half)
        {
            transform.localScale = Vector3.Lerp(originalScale * pressedScale, originalScale, t / half);
            t += Time.deltaTime;
            yield return null;
        }

        transform.localScale = originalScale;
    }
}
