/*
 * Turns a box side into a click sequence: each Cut press on the collider counts toward the current
 * stage, every clicksRequired presses swap to the next clickSprites entry, and after the last
 * entry the capsule sprite appears. The next press opens the capsule once: break particles spawn
 * (plus an extra set for a Secret toy from UnboxingController), then two half sprites fly apart
 * spinning, fade and are destroyed. Audio is not played here but requested through events.
 * OnEnable resets the sequence and the authored pose, and OnDisable stops coroutines and removes
 * everything spawned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent(typeof(SpriteRenderer))]
[RequireComponent(typeof(Collider2D))]
public class BoxSideClickSequence : MonoBehaviour
{
    [Header("Основная последовательность")]
    [Tooltip("Спрайты стадий. Индекс 0 — исходный вид.")]
    public Sprite[] clickSprites;
    [Tooltip("Кликов для перехода к следующему этапу.")]
    public int clicksRequired = 3;

    [Header("Аудио override для этого BoxSide")]
    [Tooltip("1. Клики игрока по коробке.")]
    public AudioClip[] playerClickSfxOverrides;
    [Tooltip("2. Момент, когда показали капсулу.")]
    public AudioClip[] capsuleShownSfxOverrides;
    [Tooltip("3. Момент, когда капсулу открыли.")]
    public AudioClip[] capsuleOpenedSfxOverrides;

    [Header("Финальная стадия — капсула")]
    public Sprite capsuleSprite;
    public Sprite capsuleTopSprite;
    public Sprite capsuleBottomSprite;

    [Header("Частицы (визуальные эффекты)")]
    public ParticleSystem capsuleBreakParticlesPrefab;
    public ParticleSystem capsuleBreakParticlesExtraPrefab;
    /// <summary>
    /// Applied as a uniform scale to each spawned particle system.
    /// </summary>
    public float particleScale = 10f;
    /// <summary>
    /// Particles take this order within the sorting layer copied from this sprite.
    /// </summary>
    public int particleSortingOrder = 11;

    [Header("Настройки полета половинок")]
    public float flightDistance = 3f;
    /// <summary>
    /// Flight lasts flightDistance / flightSpeed seconds, with speed floored at 0.1; the defaults
    /// give 3 / 5 = 0.6 s.
    /// </summary>
    public float flightSpeed = 5f;
    /// <summary>
    /// Degrees per second; each half spins at 50–100% of this value in a random direction.
    /// </summary>
    public float maxSpinSpeed = 400f;

    [Header("Фейд")]
    [Range(0f, 3f)]
    public float fadeStartDelay = 0.3f;
    public float capsuleFadeDuration = 1f;

    [Header("Тряска при клике")]
    public float shakeAmount = 0.05f;
    public float shakeDuration = 0.2f;

    [Header("Реакция на наведение")]
    public bool enableHoverReaction = true;
    public float hoverPulseScale = 1.05f;
    public float hoverPulseDuration = 0.12f;

    /// <summary>
    /// Particle systems and capsule halves created at runtime, tracked so that OnDisable and
    /// OnDestroy can remove any that still exist.
    /// </summary>
    private readonly List<GameObject> spawnedRuntimeObjects = new List<GameObject>();

    private SpriteRenderer sr;
    private Collider2D col;
    private FP_InputMap inputMap;
    private Camera mainCam;

    /// <summary>
    /// currentStage indexes clickSprites; clicksInStage counts presses since the last stage change.
    /// </summary>
    private int currentStage = 0;
    private int clicksInStage = 0;
    /// <summary>
    /// inCapsuleStage means the next hit opens the capsule; isDone means opening has begun, which
    /// stops clicks and hover checks.
    /// </summary>
    private bool inCapsuleStage = false;
    private bool isDone = false;
    /// <summary>
    /// Lets OnSequenceStarted fire only on the first hit after each enable.
    /// </summary>
    private bool hasStartedSequence = false;

    /// <summary>
    /// Captured in Awake and restored on enable, on disable and after a shake or pulse, so the
    /// animations return to the authored pose.
    /// </summary>
    private Vector3 originLocalPos;
    private Color originColor;
    private Vector3 originLocalScale;
    private bool isHovered;
    private Coroutine _hoverReactionCoroutine;
    /// <summary>
    /// Optional component on the same object; when present it replaces the built-in scale pulse on
    /// hover.
    /// </summary>
    private ShakeAnimation _hoverShakeAnimation;

    public event Action OnSequenceStarted;
    public event Action OnSequenceComplete;
    /// <summary>
    /// The audio events pass this instance, whose override clip arrays are public.
    /// </summary>
    public event Action<BoxSideClickSequence> OnPlayerClickAudioRequested;
    public event Action<BoxSideClickSequence> OnCapsuleShownAudioRequested;
    public event Action<BoxSideClickSequence> OnCapsuleOpenedAudioRequested;
    /// <summary>
    /// The bool is true for the extra Secret-rarity particle set.
    /// </summary>
    public event Action<BoxSideClickSequence, bool> OnBreakParticlesSpawned;

    /// <summary>
    /// Index of the clip last returned by GetRandomOpenCapsuleSfxOverride, or -1 before the first
    /// pick.
    /// </summary>
    private int _lastCompatOpenIndex = -1;

    private void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
        col = GetComponent<Collider2D>();
        inputMap = new FP_InputMap();
        mainCam = Camera.main;

        originLocalPos = transform.localPosition;
        // Captured before any fading, so this is the value that halves and resets start from.
        originColor = sr.color;
        originLocalScale = transform.localScale;
        // May be null, in which case PlayHoverReaction falls back to HoverPulseRoutine.
        _hoverShakeAnimation = GetComponent<ShakeAnimation>();
    }

    private void OnEnable()
    {
        inputMap.Enable();
        inputMap.Player.Cut.started += OnClick;

        // Each enable starts a fresh sequence, so a side re-enabled after completion can be
        // clicked through again.
        currentStage = 0;
        clicksInStage = 0;
        inCapsuleStage = false;
        isDone = false;
        hasStartedSequence = false;
        isHovered = false;

        sr.color = originColor;
        transform.localPosition = originLocalPos;
        transform.localScale = originLocalScale;

        if (clickSprites != null && clickSprites.Length > 0)
            sr.sprite = clickSprites[0];
    }

    private void OnDisable()
    {
        if (inputMap != null)
        {
            inputMap.Player.Cut.started -= OnClick;
            inputMap.Disable();
        }

        // Stopping coroutines abandons any half-finished shake, pulse or capsule opening, so the
        // pose is restored explicitly afterwards and the spawned halves and particles are
        // destroyed.
        StopAllCoroutines();
        CleanupRuntimeObjects();
        _hoverReactionCoroutine = null;
        isHovered = false;
        transform.localPosition = originLocalPos;
        transform.localScale = originLocalScale;
        sr.color = originColor;
    }

    private void OnDestroy()
    {
        if (inputMap != null)
        {
            inputMap.Player.Cut.started -= OnClick;
            inputMap.Disable();
            // Dispose happens only here; OnDisable just disables the map so that OnEnable can
            // enable it again.
            inputMap.Dispose();
            inputMap = null;
        }

        CleanupRuntimeObjects();
    }

    private void Update()
    {
        // Hover checks stop once the capsule is being opened.
        if (!enableHoverReaction || isDone)
            return;

        if (mainCam == null)
            mainCam = Camera.main;

        if (mainCam == null || col == null || inputMap == null)
            return;

        Vector2 screenPos = inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector3 worldPos = mainCam.ScreenToWorldPoint(screenPos);
        worldPos.z = 0f;

        bool hoveringNow = col.OverlapPoint(worldPos);
        // Only changes count: entering the collider plays a reaction, leaving only clears the
        // flag, and staying over it does nothing.
        if (hoveringNow == isHovered)
            return;

        isHovered = hoveringNow;
        if (isHovered)
            PlayHoverReaction();
    }

    private void OnClick(InputAction.CallbackContext ctx)
    {
        if (isDone)
            return;

        if (mainCam == null)
            mainCam = Camera.main;

        if (mainCam == null)
            return;

        Vector2 screenPos = inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector3 worldPos = mainCam.ScreenToWorldPoint(screenPos);
        worldPos.z = 0f;

        // Every instance receives every Cut press; only presses over this collider go on.
        if (!col.OverlapPoint(worldPos))
            return;

        if (!hasStartedSequence)
        {
            hasStartedSequence = true;
            OnSequenceStarted?.Invoke();
        }

        // Raised for every hit, including the press that opens the capsule.
        OnPlayerClickAudioRequested?.Invoke(this);

        if (inCapsuleStage)
        {
            // OpenCapsule sets isDone before its first yield, so later presses are rejected at the
            // top of OnClick.
            StartCoroutine(OpenCapsule());
            return;
        }

        HandleMainSequenceClick();
    }

    private void HandleMainSequenceClick()
    {
        if (clickSprites == null || clickSprites.Length == 0)
            return;

        clicksInStage++;
        // Each counted press starts a new shake coroutine, even while an earlier one is still
        // running.
        StartCoroutine(Shake());

        if (clicksInStage < Mathf.Max(1, clicksRequired))
            return;

        clicksInStage = 0;

        // If a later sprite exists, finishing a stage advances to it; finishing the last stage
        // shows the capsule instead.
        if (currentStage < clickSprites.Length - 1)
        {
            currentStage++;
            sr.sprite = clickSprites[currentStage];
            return;
        }

        inCapsuleStage = true;
        sr.sprite = capsuleSprite;
        // Requested once, at the switch to the capsule.
        OnCapsuleShownAudioRequested?.Invoke(this);
    }

    private IEnumerator OpenCapsule()
    {
        if (isDone)
            yield break;

        // Set before any event or yield, which makes the opening one-shot until the next OnEnable.
        isDone = true;

        OnCapsuleOpenedAudioRequested?.Invoke(this);
        OnSequenceComplete?.Invoke();

        // Hiding the sprite leaves only the halves and particles visible; OnEnable puts sprite 0
        // back.
        sr.sprite = null;
        SpawnParticles(capsuleBreakParticlesPrefab, false);

        // The extra set spawns only when the controller exists and its current toy has Secret
        // rarity.
        ToyData toy = UnboxingController.Instance != null ? UnboxingController.Instance.CurrentToyData : null;
        if (toy != null && toy.rarity == ToyRarity.Secret)
            SpawnParticles(capsuleBreakParticlesExtraPrefab, true);

        // The top half heads upward, with x in [-0.8, 0.8] and y in [0.5, 1] before normalizing;
        // the bottom half goes exactly the opposite way.
        Vector2 topDir = new Vector2(UnityEngine.Random.Range(-0.8f, 0.8f), UnityEngine.Random.Range(0.5f, 1f)).normalized;
        Vector2 bottomDir = -topDir;

        GameObject top = CreateHalf(capsuleTopSprite, "CapsuleTopHalf");
        GameObject bottom = CreateHalf(capsuleBottomSprite, "CapsuleBottomHalf");

        // A half without a sprite is null; the loop still runs its full duration and skips it.
        Vector3 topStartPos = top != null ? top.transform.position : Vector3.zero;
        Vector3 bottomStartPos = bottom != null ? bottom.transform.position : Vector3.zero;

        SpriteRenderer topSr = top != null ? top.GetComponent<SpriteRenderer>() : null;
        SpriteRenderer bottomSr = bottom != null ? bottom.GetComponent<SpriteRenderer>() : null;

        float topSpin = UnityEngine.Random.Range(maxSpinSpeed * 0.5f, maxSpinSpeed) * (UnityEngine.Random.value > 0.5f ? 1f : -1f);
        float bottomSpin = UnityEngine.Random.Range(maxSpinSpeed * 0.5f, maxSpinSpeed) * (UnityEngine.Random.value > 0.5f ? 1f : -1f);

        float flightDuration = flightDistance / Mathf.Max(flightSpeed, 0.1f);
        // The animation lasts the longer of flight and fade: with the defaults, max(0.6, 0.3 + 1)
        // = 1.3 s.
        float totalAnimationDuration = Mathf.Max(flightDuration, fadeStartDelay + capsuleFadeDuration);

        float elapsed = 0f;

        while (elapsed < totalAnimationDuration)
        {
            float deltaTime = Time.deltaTime;
            elapsed += deltaTime;

            if (elapsed <= flightDuration)
            {
                float progress = elapsed / flightDuration;
                // Cubic ease-out: at progress 0.5 the halves have covered 1 − 0.5³ = 0.875 of
                // flightDistance.
                float smoothStep = 1f - Mathf.Pow(1f - progress, 3f);

                if (top != null)
                {
                    top.transform.position = topStartPos + (Vector3)(topDir * flightDistance * smoothStep);
                    top.transform.Rotate(0f, 0f, topSpin * deltaTime);
                }

                if (bottom != null)
                {
                    bottom.transform.position = bottomStartPos + (Vector3)(bottomDir * flightDistance * smoothStep);
                    bottom.transform.Rotate(0f, 0f, bottomSpin * deltaTime);
                }
            }
            else
            {
                // After the flight, positions are no longer set, so the halves stay where the last
                // in-flight frame put them and keep turning at 20% of their spin.
                if (top != null)
                    top.transform.Rotate(0f, 0f, topSpin * deltaTime * 0.2f);

                if (bottom != null)
                    bottom.transform.Rotate(0f, 0f, bottomSpin * deltaTime * 0.2f);
            }

            if (elapsed >= fadeStartDelay)
            {
                float fadeElapsed = elapsed - fadeStartDelay;
                // Linear fade from 1 to 0: with the defaults, at elapsed 0.8 the fade has run 0.5
                // s of 1 s, so alpha is 0.5. The 0.0001 floor keeps a zero duration from dividing
                // by zero and turns it into a near-instant drop.
                float alpha = 1f - Mathf.Clamp01(fadeElapsed / Mathf.Max(0.0001f, capsuleFadeDuration));
                SetAlpha(topSr, alpha);
                SetAlpha(bottomSr, alpha);
            }

            yield return null;
        }

        // Halves are taken off the tracked list and destroyed once the animation ends.
        DestroyRuntimeObject(top);
        DestroyRuntimeObject(bottom);
    }

    private void SpawnParticles(ParticleSystem prefab, bool isExtra)
    {
        if (prefab == null)
            return;

        ParticleSystem ps = Instantiate(prefab, transform.position, Quaternion.identity);
        // Registered so that a disable before the timed Destroy removes this system too.
        RegisterRuntimeObject(ps.gameObject);

        ps.transform.localScale = new Vector3(particleScale, particleScale, particleScale);

        ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
        if (psr != null)
        {
            // Particles use this sprite's sorting layer and are ordered within it by
            // particleSortingOrder.
            psr.sortingLayerID = sr.sortingLayerID;
            psr.sortingOrder = particleSortingOrder;
        }

        ps.Play(true);
        OnBreakParticlesSpawned?.Invoke(this, isExtra);

        float lifetime = GetParticleLifetime(ps);
        // Destroyed after the estimated lifetime unless cleanup removes it earlier.
        Destroy(ps.gameObject, lifetime);
    }

    private float GetParticleLifetime(ParticleSystem ps)
    {
        if (ps == null)
            return 0f;

        ParticleSystem.MainModule main = ps.main;
        float duration = main.duration;
        var lifetimeCurve = main.startLifetime;

        float maxLifetime;
        switch (lifetimeCurve.mode)
        {
            case ParticleSystemCurveMode.Constant:
                maxLifetime = lifetimeCurve.constant;
                break;
            case ParticleSystemCurveMode.TwoConstants:
                maxLifetime = lifetimeCurve.constantMax;
                break;
            // Curve modes also read constantMax.
            default:
                maxLifetime = lifetimeCurve.constantMax;
                break;
        }

        // Emission duration plus the longest start lifetime, floored at 0.1 s: a duration of 1 and
        // a constant lifetime of 0.5 give 1.5 s.
        return Mathf.Max(0.1f, duration + maxLifetime);
    }

    private GameObject CreateHalf(Sprite sprite, string objectName)
    {
        if (sprite == null)
            return null;

        GameObject half = new GameObject(objectName);
        RegisterRuntimeObject(half);
        half.transform.position = transform.position;

        SpriteRenderer halfSr = half.AddComponent<SpriteRenderer>();
        halfSr.sprite = sprite;
        halfSr.sortingLayerID = sr.sortingLayerID;
        // One order above this sprite, so the halves draw over the box.
        halfSr.sortingOrder = sr.sortingOrder + 1;
        // Starts from the captured original color, so the fade begins at that opacity.
        halfSr.color = originColor;
        return half;
    }

    private IEnumerator Shake()
    {
        float elapsed = 0f;
        while (elapsed < shakeDuration)
        {
            elapsed += Time.deltaTime;
            // A random offset inside a circle of radius shakeAmount around the rest position,
            // rolled again each frame; the position snaps back when the shake ends.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * shakeAmount;
            transform.localPosition = originLocalPos + new Vector3(offset.x, offset.y, 0f);
            yield return null;
        }

        transform.localPosition = originLocalPos;
    }

    private void PlayHoverReaction()
    {
        if (!enableHoverReaction)
            return;

        if (_hoverShakeAnimation != null)
        {
            _hoverShakeAnimation.Play();
            return;
        }

        // A running pulse is stopped rather than stacked, and the new pulse lerps from the
        // original scale, so the scale jumps back to it.
        if (_hoverReactionCoroutine != null)
            StopCoroutine(_hoverReactionCoroutine);

        _hoverReactionCoroutine = StartCoroutine(HoverPulseRoutine());
    }

    private IEnumerator HoverPulseRoutine()
    {
        // Scale is floored at 1 so the pulse never shrinks, and duration is floored at 0.01 s.
        // With the defaults the sprite grows to 1.05× over 0.06 s and returns over another 0.06 s.
        float safeScale = Mathf.Max(1f, hoverPulseScale);
        float safeDuration = Mathf.Max(0.01f, hoverPulseDuration);
        float halfDuration = safeDuration * 0.5f;
        float elapsed = 0f;

        while (elapsed < halfDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / halfDuration);
            transform.localScale = Vector3.Lerp(originLocalScale, originLocalScale * safeScale, t);
            yield return null;
        }

        elapsed = 0f;
        while (elapsed < halfDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / halfDuration);
            transform.localScale = Vector3.Lerp(originLocalScale * safeScale, originLocalScale, t);
            yield return null;
        }

        transform.localScale = originLocalScale;
        // Clearing the handle shows PlayHoverReaction that no pulse is running.
        _hoverReactionCoroutine = null;
    }

    private void SetAlpha(SpriteRenderer target, float alpha)
    {
        if (target == null)
            return;

        // Only alpha changes; the renderer's current RGB is kept.
        Color c = target.color;
        c.a = alpha;
        target.color = c;
    }

    /// <summary>
    /// Picks a random non-null clip from capsuleOpenedSfxOverrides and, when at least two are
    /// usable, avoids repeating the last one; returns null when none are usable.
    /// </summary>
    public AudioClip GetRandomOpenCapsuleSfxOverride()
    {
        if (capsuleOpenedSfxOverrides == null || capsuleOpenedSfxOverrides.Length == 0)
            return null;

        List<int> validIndices = new List<int>();
        for (int i = 0; i < capsuleOpenedSfxOverrides.Length; i++)
        {
            if (capsuleOpenedSfxOverrides[i] != null)
                validIndices.Add(i);
        }

        if (validIndices.Count == 0)
            return null;

        if (validIndices.Count == 1)
        {
            // With a single usable clip, that clip is returned every time.
            _lastCompatOpenIndex = validIndices[0];
            return capsuleOpenedSfxOverrides[_lastCompatOpenIndex];
        }

        int v = _lastCompatOpenIndex;
        int attempts = 0;
        // Redraws while the pick equals the previous index, at most 40 times; before any pick the
        // previous index is -1, so the first draw always differs.
        while (v == _lastCompatOpenIndex && attempts < 40)
        {
            v = validIndices[UnityEngine.Random.Range(0, validIndices.Count)];
            attempts++;
        }

        // An index outside the array or on a null entry falls back to the first usable clip.
        if (v < 0 || v >= capsuleOpenedSfxOverrides.Length || capsuleOpenedSfxOverrides[v] == null)
            v = validIndices[0];

        _lastCompatOpenIndex = v;
        return capsuleOpenedSfxOverrides[v];
    }

    private void RegisterRuntimeObject(GameObject go)
    {
        if (go == null)
            return;

        // Duplicates are skipped, so each object is listed once.
        if (!spawnedRuntimeObjects.Contains(go))
            spawnedRuntimeObjects.Add(go);
    }

    private void DestroyRuntimeObject(GameObject go)
    {
        if (go == null)
            return;

        // Removed from the list before Destroy, so a later cleanup pass no longer sees it.
        spawnedRuntimeObjects.Remove(go);
        Destroy(go);
    }

    private void CleanupRuntimeObjects()
    {
        for (int i = 0; i < spawnedRuntimeObjects.Count; i++)
        {
            // Entries already destroyed, such as particles past their timed Destroy, compare equal
            // to null and are skipped.
            if (spawnedRuntimeObjects[i] != null)
                Destroy(spawnedRuntimeObjects[i]);
        }

        spawnedRuntimeObjects.Clear();
    }
}
