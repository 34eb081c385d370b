/*
 * Pans the object this sits on between the camera points of an ordered screens array, keeping its
 * own z. The left and right buttons step through the array, and GoToScreenByID jumps straight to a
 * screen. Each change of screen refreshes which buttons show and applies screenObjectRules, which
 * show or hide target objects by screen ID. UI targets can fade and scale through a CanvasGroup
 * coroutine; other targets switch on or off at once. Button steps are blocked while
 * UnboxingController.Instance reports a state other than Idle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ScreenNavigator : MonoBehaviour
{
    [Header("Экраны (Порядок слева направо)")]
    [Tooltip("Добавь сюда любое количество экранов. Кнопки будут листать их по порядку.")]
    public ScreenData[] screens;

    [Header("UI Навигация (Canvas)")]
    public Button leftButton;
    public Button rightButton;

    [Header("Объекты, завязанные на экран")]
    [Tooltip("Какие объекты должны быть видимы/скрыты на конкретных экранах")]
    public ScreenObjectRule[] screenObjectRules;

    [Tooltip("ID экрана, с которого начинается игра")]
    public string startingScreenID = "MainRoom";

    [Header("Настройки камеры")]
    public float moveDuration = 0.5f;

    /// <summary>
    /// Index into screens. Awake sets it, and GoLeft, GoRight and GoToScreenByID change it before
    /// calling GoToScreen.
    /// </summary>
    private int _currentIndex = 0;
    /// <summary>
    /// The camera pan that is running, or null. A new pan stops it first so that two lerps never
    /// fight over the position.
    /// </summary>
    private Coroutine _moveRoutine;

    /// <summary>
    /// Set in Awake without any check, so the last navigator to wake wins. OnDestroy clears it only
    /// if it still points here.
    /// </summary>
    public static ScreenNavigator Instance { get; private set; }

    public string CurrentScreenID
    {
        get
        {
            // Returns empty when there are no screens or the index is out of range. With an empty
            // ID no rule counts as listed, so ShowOnListed targets hide and targets in any other
            // mode show.
            if (screens == null || screens.Length == 0 || _currentIndex < 0 || _currentIndex >= screens.Length)
                return string.Empty;

            return screens[_currentIndex].screenID;
        }
    }

    /// <summary>
    /// The fade coroutine for each target. Entries are set to null, not removed, when a fade stops
    /// or ends.
    /// </summary>
    private readonly Dictionary<GameObject, Coroutine> _visibilityRoutines = new Dictionary<GameObject, Coroutine>();
    /// <summary>
    /// The first localScale seen for each UI target. It is captured once, so fades that are cut
    /// short always return to the original scale and never build on a shrunken one.
    /// </summary>
    private readonly Dictionary<GameObject, Vector3> _baseScales = new Dictionary<GameObject, Vector3>();

    private void Awake()
    {
        Instance = this;

        // Takes the first screen whose ID equals startingScreenID, or stays at 0 if none match.
        // This runs in Awake, so the index is set before Start.
        _currentIndex = 0;

        if (screens != null)
        {
            for (int i = 0; i < screens.Length; i++)
            {
                if (screens[i] != null && screens[i].screenID == startingScreenID)
                {
                    _currentIndex = i;
                    break;
                }
            }
        }
    }

    private void Start()
    {
        if (leftButton != null)
            leftButton.onClick.AddListener(GoLeft);

        if (rightButton != null)
            rightButton.onClick.AddListener(GoRight);

        // Snaps to the starting screen with no animation. With no screens, the rules are still
        // applied with an empty ID, so their targets get a starting state.
        if (screens != null && screens.Length > 0)
            GoToScreen(_currentIndex, true);
        else
            ApplyScreenObjectVisibility(string.Empty, true);
    }

    /// <summary>
    /// Removes the same listeners that Start added, so destroyed navigators leave no handlers on
    /// the buttons.
    /// </summary>
    private void OnDestroy()
    {
        if (leftButton != null)
            leftButton.onClick.RemoveListener(GoLeft);

        if (rightButton != null)
            rightButton.onClick.RemoveListener(GoRight);

        if (Instance == this)
            Instance = null;
    }

    public void GoLeft()
    {
        if (!CanMove())
            return;

        if (screens == null || screens.Length == 0)
            return;

        // Stops at the first screen; there is no wraparound.
        if (_currentIndex <= 0)
            return;

        _currentIndex--;
        GoToScreen(_currentIndex);
    }

    public void GoRight()
    {
        if (!CanMove())
            return;

        if (screens == null || screens.Length == 0)
            return;

        // Stops at the last screen; there is no wraparound.
        if (_currentIndex >= screens.Length - 1)
            return;

        _currentIndex++;
        GoToScreen(_currentIndex);
    }

    /// <summary>
    /// Jumps to the first screen with a matching ID. Unlike the button steps, this does not check
    /// CanMove.
    /// </summary>
    public void GoToScreenByID(string screenID, bool instant = false)
    {
        if (screens == null || screens.Length == 0)
        {
            Debug.LogWarning("[ScreenNavigator] Список экранов пуст.");
            return;
        }

        for (int i = 0; i < screens.Length; i++)
        {
            if (screens[i] != null && screens[i].screenID == screenID)
            {
                _currentIndex = i;
                GoToScreen(_currentIndex, instant);
                return;
            }
        }

        Debug.LogWarning($"[ScreenNavigator] Экран с ID '{screenID}' не найден!");
    }

    [ContextMenu("Refresh Screen Object Visibility")]
    public void RefreshScreenObjectVisibility()
    {
        ApplyScreenObjectVisibility(CurrentScreenID, false);
    }

    /// <summary>
    /// Only GoLeft and GoRight check this. With no UnboxingController instance, movement is always
    /// allowed.
    /// </summary>
    private bool CanMove()
    {
        if (UnboxingController.Instance != null &&
            UnboxingController.Instance.CurrentState != UnboxingState.Idle)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks the index and the cameraPoint before anything else. It updates the buttons and rule
    /// targets before the camera moves, so the UI shows the target screen while the pan is still
    /// running.
    /// </summary>
    private void GoToScreen(int index, bool instant = false)
    {
        if (screens == null || screens.Length == 0)
            return;

        if (index < 0 || index >= screens.Length)
            return;

        if (screens[index] == null || screens[index].cameraPoint == null)
        {
            Debug.LogWarning($"[ScreenNavigator] У экрана с индексом {index} не назначен cameraPoint.");
            return;
        }

        Transform target = screens[index].cameraPoint;

        UpdateButtonVisibility();
        ApplyScreenObjectVisibility(screens[index].screenID, instant);

        if (instant)
        {
            // The instant move copies only x and y; the camera keeps its own z.
            transform.position = new Vector3(target.position.x, target.position.y, transform.position.z);
        }
        else
        {
            if (_moveRoutine != null)
                StopCoroutine(_moveRoutine);

            _moveRoutine = StartCoroutine(MoveCameraRoutine(target.position));
        }
    }

    private void UpdateButtonVisibility()
    {
        if (leftButton != null)
            leftButton.gameObject.SetActive(_currentIndex > 0);

        if (rightButton != null)
            rightButton.gameObject.SetActive(screens != null && _currentIndex < screens.Length - 1);
    }

    private void ApplyScreenObjectVisibility(string currentScreenID, bool instant)
    {
        if (screenObjectRules == null || screenObjectRules.Length == 0)
            return;

        for (int i = 0; i < screenObjectRules.Length; i++)
        {
            ScreenObjectRule rule = screenObjectRules[i];
            if (rule == null || rule.target == null)
                continue;

            bool listed = IsScreenListed(currentScreenID, rule.screenIDs);
            // ShowOnListed shows the target only on the listed screens, and any other mode does
            // the reverse. For example, a ShowOnListed rule listing "Shop" hides its target on
            // "MainRoom".
            bool shouldBeActive = rule.mode == ScreenVisibilityMode.ShowOnListed ? listed : !listed;

            ApplyVisibilityToRule(rule, shouldBeActive, instant);
        }
    }

    private void ApplyVisibilityToRule(ScreenObjectRule rule, bool shouldBeActive, bool instant)
    {
        if (rule == null || rule.target == null)
            return;

        GameObject go = rule.target;

        // Skips a target that is already settled, so it does not restart a fade. A target that is
        // halfway through a fade is not settled, so it is redirected.
        if (IsTargetAlreadyInDesiredState(go, shouldBeActive))
            return;

        // Stops any fade already running on this target, so only one coroutine drives its
        // CanvasGroup.
        if (_visibilityRoutines.TryGetValue(go, out Coroutine existing) && existing != null)
        {
            StopCoroutine(existing);
            _visibilityRoutines[go] = null;
        }

        bool isUi = IsUiTarget(go);

        // Targets switch at once when the change is instant, when the rule does not animate, or
        // when the target is not UI.
        if (instant || !rule.animate || !isUi)
        {
            SetTargetImmediately(go, shouldBeActive);
            return;
        }

        CanvasGroup cg = GetOrCreateCanvasGroup(go);
        CacheBaseScale(go);

        // Each duration has a floor of 0.01s so the fade never divides by zero. appearFromScale is
        // clamped to 0.7–1, so 0.5 becomes 0.7.
        Coroutine routine = StartCoroutine(
            AnimateVisibilityRoutine(
                go,
                cg,
                shouldBeActive,
                Mathf.Max(0.01f, rule.fadeInDuration),
                Mathf.Max(0.01f, rule.fadeOutDuration),
                Mathf.Clamp(rule.appearFromScale, 0.7f, 1f)
            )
        );

        _visibilityRoutines[go] = routine;
    }

    /// <summary>
    /// A non-UI target only compares activeSelf. A UI target counts as shown when it is active and,
    /// if it has a group, at full alpha and interactive. It counts as hidden when it is inactive,
    /// or active with a group at zero alpha and not interactive. An active UI target with no group
    /// is never counted as hidden.
    /// </summary>
    private bool IsTargetAlreadyInDesiredState(GameObject target, bool shouldBeActive)
    {
        if (target == null)
            return true;

        if (!IsUiTarget(target))
            return target.activeSelf == shouldBeActive;

        CanvasGroup cg = target.GetComponent<CanvasGroup>();

        if (shouldBeActive)
        {
            if (!target.activeSelf)
                return false;

            if (cg == null)
                return true;

            return cg.alpha >= 0.999f && cg.blocksRaycasts && cg.interactable;
        }
        else
        {
            if (!target.activeSelf)
                return true;

            if (cg == null)
                return false;

            return cg.alpha <= 0.001f && !cg.blocksRaycasts && !cg.interactable;
        }
    }

    /// <summary>
    /// Uses unscaled time, so fades still run when timeScale is 0. A show fades alpha in linearly
    /// from 0 while the scale eases out from fromScale. A hide fades from the current alpha and
    /// scale down to fromScale.
    /// </summary>
    private IEnumerator AnimateVisibilityRoutine(GameObject target, CanvasGroup cg, bool show, float fadeInDuration, float fadeOutDuration, float appearFromScale)
    {
        if (target == null || cg == null)
            yield break;

        CacheBaseScale(target);
        Vector3 baseScale = _baseScales[target];
        // For example, a base scale of (1,1,1) with appearFromScale 0.9 gives (0.9,0.9,0.9).
        Vector3 fromScale = baseScale * appearFromScale;

        if (show)
        {
            // Activates the target first so it renders during the fade-in. Input stays off until
            // the end.
            target.SetActive(true);

            cg.alpha = 0f;
            cg.interactable = false;
            cg.blocksRaycasts = false;
            target.transform.localScale = fromScale;

            float elapsed = 0f;
            while (elapsed < fadeInDuration)
            {
                // Ends quietly if the target or its group is destroyed partway through a frame
                // wait.
                if (target == null || cg == null)
                    yield break;

                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / fadeInDuration);
                float eased = EaseOutCubic(t);

                cg.alpha = t;
                target.transform.localScale = Vector3.LerpUnclamped(fromScale, baseScale, eased);

                yield return null;
            }

            if (target != null)
                target.transform.localScale = baseScale;

            if (cg != null)
            {
                cg.alpha = 1f;
                cg.interactable = true;
                cg.blocksRaycasts = true;
            }
        }
        else
        {
            // A target that is already inactive is simply set to its hidden values, with no fade.
            if (!target.activeSelf)
            {
                ResetUiState(target, cg, baseScale, false);
                yield break;
            }

            // Input is turned off before the fade starts, so a disappearing panel takes no more
            // clicks.
            cg.interactable = false;
            cg.blocksRaycasts = false;

            float startAlpha = cg.alpha;
            Vector3 startScale = target.transform.localScale;

            float elapsed = 0f;
            while (elapsed < fadeOutDuration)
            {
                if (target == null || cg == null)
                    yield break;

                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / fadeOutDuration);
                float eased = EaseOutCubic(t);

                cg.alpha = Mathf.Lerp(startAlpha, 0f, t);
                target.transform.localScale = Vector3.LerpUnclamped(startScale, fromScale, eased);

                yield return null;
            }

            // Deactivates the target and puts back its base scale, so the next show starts from
            // the right size.
            ResetUiState(target, cg, baseScale, false);
        }

        // Marks the target as having no fade running, once this routine finishes.
        if (_visibilityRoutines.ContainsKey(target))
            _visibilityRoutines[target] = null;
    }

    /// <summary>
    /// Puts the scale, active flag and CanvasGroup into one matching state: full alpha and
    /// interactive, or zero alpha and inert.
    /// </summary>
    private void ResetUiState(GameObject target, CanvasGroup cg, Vector3 baseScale, bool active)
    {
        if (target != null)
        {
            target.transform.localScale = baseScale;
            target.SetActive(active);
        }

        if (cg != null)
        {
            cg.alpha = active ? 1f : 0f;
            cg.interactable = active;
            cg.blocksRaycasts = active;
        }
    }

    /// <summary>
    /// For UI targets, this adds a CanvasGroup if none exists, so later state checks have
    /// consistent values. It also restores the cached base scale, undoing any scale left by a fade
    /// that was cut short.
    /// </summary>
    private void SetTargetImmediately(GameObject target, bool active)
    {
        if (target == null)
            return;

        if (IsUiTarget(target))
        {
            CanvasGroup cg = GetOrCreateCanvasGroup(target);
            CacheBaseScale(target);

            if (cg != null)
            {
                cg.alpha = active ? 1f : 0f;
                cg.interactable = active;
                cg.blocksRaycasts = active;
            }

            target.transform.localScale = _baseScales[target];
        }

        target.SetActive(active);
    }

    /// <summary>
    /// Counts as UI if the target has a RectTransform or a Canvas, or if any child, inactive ones
    /// included, has a CanvasRenderer.
    /// </summary>
    private bool IsUiTarget(GameObject target)
    {
        if (target == null)
            return false;

        if (target.GetComponent<RectTransform>() != null)
            return true;

        if (target.GetComponent<Canvas>() != null)
            return true;

        if (target.GetComponentInChildren<CanvasRenderer>(true) != null)
            return true;

        return false;
    }

    private CanvasGroup GetOrCreateCanvasGroup(GameObject target)
    {
        if (target == null)
            return null;

        CanvasGroup cg = target.GetComponent<CanvasGroup>();
        if (cg == null)
            cg = target.AddComponent<CanvasGroup>();

        return cg;
    }

    /// <summary>
    /// Only the first call for a target records its scale; later calls keep that value.
    /// </summary>
    private void CacheBaseScale(GameObject target)
    {
        if (target == null)
            return;

        if (_baseScales.ContainsKey(target))
            return;

        _baseScales[target] = target.transform.localScale;
    }

    /// <summary>
    /// Compares IDs with a case-sensitive ordinal ==. Blank entries are skipped, and an empty
    /// screen ID never matches.
    /// </summary>
    private bool IsScreenListed(string currentScreenID, string[] ids)
    {
        if (string.IsNullOrEmpty(currentScreenID) || ids == null || ids.Length == 0)
            return false;

        for (int i = 0; i < ids.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(ids[i]))
                continue;

            if (ids[i] == currentScreenID)
                return true;
        }

        return false;
    }

    /// <summary>
    /// For example, t=0.5 gives 1-0.5³=0.875, so most of the motion happens early.
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        return 1f - Mathf.Pow(1f - t, 3f);
    }

    /// <summary>
    /// Uses scaled Time.deltaTime, unlike the fades, so the pan stalls when timeScale is 0. If
    /// moveDuration is 0 or less, the loop is skipped and the camera snaps to the end.
    /// </summary>
    private IEnumerator MoveCameraRoutine(Vector3 targetPos)
    {
        Vector3 startPos = transform.position;
        Vector3 endPos = new Vector3(targetPos.x, targetPos.y, transform.position.z);
        float elapsed = 0f;

        // The buttons are locked during the pan. A pan that starts over this one locks them again
        // and unlocks them when it finishes.
        if (leftButton != null) leftButton.interactable = false;
        if (rightButton != null) rightButton.interactable = false;

        while (elapsed < moveDuration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases the pan in and out.
            transform.position = Vector3.Lerp(startPos, endPos, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / moveDuration)));
            yield return null;
        }

        transform.position = endPos;

        if (leftButton != null) leftButton.interactable = true;
        if (rightButton != null) rightButton.interactable = true;

        _moveRoutine = null;
    }
}
