/*
 * Shows the toy that came out of a box and lets the player sell it or put it on a shelf. Begin
 * loads the toy and hides everything. AnimateReveal pops the sprite in with an overshooting scale,
 * then fades in the name and picks at most one subtitle comment. Clicks do nothing until
 * ShowActions(true) enables the sell and shelf colliders and the price label. A hit on either
 * collider pays the price or adds the toy to the inventory and shelf, then CloseLayer clears the
 * state and reports to UnboxingController.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

public class ToyRevealLayer : MonoBehaviour
{
    [Header("SpriteRenderer-родитель (для позиционирования)")]
    public SpriteRenderer toyRenderer;

    /// <summary>
    /// Local scale the toy sprite settles at when the reveal ends.
    /// </summary>
    public float targetScale = 2f;
    public float revealDuration = 0.5f;
    [Header("Анимация появления игрушки")]
    public float startScale;

    public float toyNameRevealDuration = 0.28f;
    /// <summary>
    /// A negative value starts the name below its resting place, so it rises into position.
    /// </summary>
    public float toyNameStartOffsetY = -0.18f;
    public float toyNameStartScale = 0.92f;

    [Header("Кнопки и UI действий")]
    public Collider2D colSell;
    public Collider2D colShelf;
    [Tooltip("Назначьте сюда TextMeshPro на сцене для вывода ценника игрушки")]
    public TextMeshPro toyPriceLabel;

    [Header("Название игрушки")]
    [Tooltip("Назначьте сюда TextMeshPro на сцене для вывода названия игрушки")]
    public TextMeshPro toyNameLabel;

    [Header("Частота комментариев")]
    [Min(1)]
    [Tooltip("Для повторных реакций: 1 = всегда, 4 = шанс 1 к 4, 6 = шанс 1 к 6.")]
    public int repeatedCommentChanceDivisor = 4;

    [Header("Фразы для повторки")]
    [TextArea(1, 3)] public string repeatLine01 = "О, это повторка.";
    [TextArea(1, 3)] public string repeatLine02 = "Уже была такая.";
    [TextArea(1, 3)] public string repeatLine03 = "Снова она. Повтор.";
    [TextArea(1, 3)] public string repeatLine04 = "Повторка. Не повезло.";
    [TextArea(1, 3)] public string repeatLine05 = "Кажется, эта у меня уже есть.";
    [TextArea(1, 3)] public string repeatLine06 = "Опять дубликат.";
    [TextArea(1, 3)] public string repeatLine07 = "Ну вот, снова повторка.";
    [TextArea(1, 3)] public string repeatLine08 = "Да, такая уже открывалась.";
    [TextArea(1, 3)] public string repeatLine09 = "Дубликат. Бывает.";
    [TextArea(1, 3)] public string repeatLine10 = "Опять та же игрушка.";

    [Header("Фразы: видели раньше, но сейчас в коллекции нет")]
    [TextArea(1, 3)] public string seenButMissingLine01 = "Ой, такое уже встречалось - и для него как раз есть местечко в коллекции!";
    [TextArea(1, 3)] public string seenButMissingLine02 = "Что-то знакомое! Как хорошо, что в коллекции для этого осталось место.";
    [TextArea(1, 3)] public string seenButMissingLine03 = "Уже попадалось раньше - значит, можно с радостью поселить в коллекцию.";
    [TextArea(1, 3)] public string seenButMissingLine04 = "Снова знакомая находка! А в коллекции как раз есть свободное местечко.";
    [TextArea(1, 3)] public string seenButMissingLine05 = "Ой, это уже виделось раньше. Значит, пора занимать свободное место в коллекции!";

    [Header("Фразы: этой игрушкой собирается коллекция")]
    [TextArea(1, 3)] public string collectionCompleteLine01 = "С этой соберется коллекция.";
    [TextArea(1, 3)] public string collectionCompleteLine02 = "Эта закроет всю серию.";
    [TextArea(1, 3)] public string collectionCompleteLine03 = "Вот и последняя для полной коллекции.";
    [TextArea(1, 3)] public string collectionCompleteLine04 = "Этой игрушкой серия будет собрана.";
    [TextArea(1, 3)] public string collectionCompleteLine05 = "После этой коллекция станет полной.";

    [Header("Полки")]
    public ShelfManager shelfManager;

    /// <summary>
    /// Runtime child that actually draws the toy. toyRenderer is only used for its position and
    /// render settings and is hidden in Awake.
    /// </summary>
    private GameObject _visualHolderObj;
    private SpriteRenderer _visualHolderRenderer;

    private ToyData _toy;
    /// <summary>
    /// Gate for OnClick. It is true only between ShowActions(true) and the next ShowActions(false).
    /// </summary>
    private bool _actionsActive;
    /// <summary>
    /// Limits each toy to one comment, even if TryShowRevealComment runs more than once for it.
    /// </summary>
    private bool _commentShownForCurrentToy;
    private FP_InputMap _inputMap;
    private Camera _mainCam;

    private Coroutine _toyNameRoutine;
    /// <summary>
    /// The label's resting position and colour, captured once, so every animation and hide returns
    /// to the scene layout and never to a mid-animation state.
    /// </summary>
    private Vector3 _toyNameBaseLocalPos;
    private Color _toyNameBaseColor;
    private bool _toyNameVisualCached;

    void Awake()
    {
        if (toyRenderer == null)
        {
            Debug.LogError($"[{gameObject.name}] ОШИБКА: Не назначен toyRenderer!");
        }
        if (colSell == null)
        {
            Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: colSell");
        }
        if (colShelf == null)
        {
            Debug.LogWarning($"[{gameObject.name}] отсутствует элемент: colShelf");
        }
        _inputMap = new FP_InputMap();
        _mainCam = Camera.main;

        _visualHolderObj = new GameObject("ToyVisualHolder");
        // worldPositionStays is false, so the holder sits at the parent's origin. It falls back to
        // this object when toyRenderer is missing.
        _visualHolderObj.transform.SetParent(toyRenderer != null ? toyRenderer.transform : transform, false);
        _visualHolderRenderer = _visualHolderObj.AddComponent<SpriteRenderer>();

        if (toyRenderer != null)
        {
            // Copying the sorting layer, order, colour and material makes the holder draw exactly
            // as the original would. The original is then disabled so the toy is not drawn twice.
            _visualHolderRenderer.sortingLayerID = toyRenderer.sortingLayerID;
            _visualHolderRenderer.sortingOrder = toyRenderer.sortingOrder;
            _visualHolderRenderer.color = toyRenderer.color;
            _visualHolderRenderer.material = toyRenderer.sharedMaterial;
            toyRenderer.enabled = false;
        }

        // Caching has to happen before HideToyNameImmediate changes the label's alpha, position
        // and scale, otherwise the hidden state would become the base state.
        CacheToyNameVisualState();
        _visualHolderObj.SetActive(false);
        ShowActions(false);
        HideToyNameImmediate();
    }

    void OnEnable()
    {
        _inputMap.Enable();
        // The Cut action serves as the click. The handler is removed in OnDisable, so a disabled
        // layer does not react.
        _inputMap.Player.Cut.started += OnClick;
    }

    void OnDisable()
    {
        _inputMap.Player.Cut.started -= OnClick;
        _inputMap.Disable();
        // Stopping coroutines here cuts a running reveal short, so its onComplete callback is not
        // invoked.
        StopAllCoroutines();
        _toyNameRoutine = null;
        HideToyNameImmediate();
    }

    // Вызывается UnboxingController перед анимацией
    public void Begin(ToyData toyData)
    {
        // A null toy is accepted. The sprite is then cleared, and AnimateReveal takes its
        // no-animation path.
        _toy = toyData;
        _commentShownForCurrentToy = false;

        if (_visualHolderRenderer != null)
        {
            _visualHolderRenderer.sprite = _toy != null ? _toy.toySprite : null;
            _visualHolderObj.SetActive(false);
            // Resetting the scale lets each reveal start from startScale, even when the previous
            // toy ended at targetScale.
            _visualHolderObj.transform.localScale = Vector3.one * startScale;
        }

        // Sets the name text but keeps the label hidden until the reveal finishes.
        PrepareToyName();
        ShowActions(false);
    }

    /// <summary>
    /// Without a sprite, the scale animation is skipped, but the name, the comment and onComplete
    /// still run right away, so the caller's flow goes on either way.
    /// </summary>
    public void AnimateReveal(System.Action onComplete)
    {
        if (_visualHolderRenderer != null && _toy != null && _toy.toySprite != null)
        {
            _visualHolderObj.SetActive(true);
            StartCoroutine(RevealRoutine(onComplete));
        }
        else
        {
            StartToyNameReveal();
            TryShowRevealComment();
            onComplete?.Invoke();
        }
    }

    private IEnumerator RevealRoutine(System.Action onComplete)
    {
        float elapsed = 0f;
        Vector3 initialScale = Vector3.one * startScale;
        Vector3 finalScale = Vector3.one * targetScale;

        // If revealDuration is 0 or less, the loop never runs and the scale snaps straight to
        // targetScale.
        while (elapsed < revealDuration)
        {
            elapsed += Time.deltaTime;
            // Clamping keeps t at 1 on the last frame, even when deltaTime pushes elapsed past the
            // duration.
            float t = Mathf.Clamp01(elapsed / revealDuration);
            float s = 1.70158f;
            float c3 = s + 1f;
            // Ease-out-back, the same curve as EaseOutBack: it is 0 at t=0 and 1 at t=1, and peaks
            // near 1.10 around t≈0.58. With startScale 0 and targetScale 2, the sprite briefly
            // reaches about 2.2 before settling.
            float easedT = 1f + c3 * Mathf.Pow(t - 1f, 3f) + s * Mathf.Pow(t - 1f, 2f);
            // LerpUnclamped is required, because Lerp would clamp the overshoot above 1.
            _visualHolderObj.transform.localScale = Vector3.LerpUnclamped(initialScale, finalScale, easedT);
            yield return null;
        }
        // Snaps to the exact target, since the last frame's eased value can be slightly off.
        _visualHolderObj.transform.localScale = finalScale;
        // The name and the comment start only after the scale has settled, and the caller is told
        // last.
        StartToyNameReveal();
        TryShowRevealComment();
        onComplete?.Invoke();
    }

    // Показать или скрыть кнопки продать/на полку
    public void ShowActions(bool visible)
    {
        // The flag follows the request even when the colliders are unassigned.
        _actionsActive = visible;
        if (colSell != null)
        {
            colSell.enabled = visible;
            // Both the collider and its GameObject are toggled, so a hidden button is neither
            // drawn nor hit by OverlapPoint.
            colSell.gameObject.SetActive(visible);
        }
        if (colShelf != null)
        {
            colShelf.enabled = visible;
            colShelf.gameObject.SetActive(visible);
        }
        if (toyPriceLabel != null)
        {
            toyPriceLabel.gameObject.SetActive(visible);
            if (visible && _toy != null)
            {
                // The price text is refreshed only when the actions are shown for a loaded toy.
                toyPriceLabel.text = $"${_toy.basePrice:F0}";
            }
        }
    }
    private void OnClick(InputAction.CallbackContext ctx)
    {
        if (!_actionsActive) return;

        // Camera.main is looked up again if the cached camera is missing or destroyed.
        if (_mainCam == null)
        {
            _mainCam = Camera.main;
        }

        Vector2 screenPos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        Vector2 worldPos = _mainCam.ScreenToWorldPoint(screenPos);

        // Sell is tested first, so a point inside both colliders counts as a sell.
        if (colSell != null && colSell.enabled && colSell.OverlapPoint(worldPos))
        {
            OnSell();
            return;
        }

        if (colShelf != null && colShelf.enabled && colShelf.OverlapPoint(worldPos))
        {
            OnShelf();
            return;
        }
    }

    private void OnSell()
    {
        if (_toy != null)
        {
            // Without a PlayerInventory no money is paid, but the layer still closes.
            PlayerInventory.Instance?.Earn(_toy.basePrice);
        }
        CloseLayer();
    }

    private void OnShelf()
    {
        if (_toy != null)
        {
            // The toy goes both into the inventory and onto a shelf. Either step is skipped if its
            // target is missing.
            PlayerInventory.Instance?.AddToy(_toy);
            shelfManager?.PlaceToy(_toy);
        }
        CloseLayer();
    }

    private void CloseLayer()
    {
        // All state is cleared before UnboxingController is notified, so whatever that call starts
        // finds an empty, hidden layer.
        ShowActions(false);
        if (_visualHolderObj != null)
        {
            _visualHolderObj.SetActive(false);
        }
        if (_visualHolderRenderer != null)
        {
            _visualHolderRenderer.sprite = null;
        }
        HideToyNameImmediate();
        _toy = null;
        _commentShownForCurrentToy = false;
        UnboxingController.Instance?.OnToyRevealDone();
    }

    //подстрахованная проверка, что при любом попадании на акт полки - комментарий таки появится
    private void TryShowRevealComment()
    {
        // The guards for a missing toy or subtitle system return before the flag is set, so a
        // later call can still show the comment.
        if (_commentShownForCurrentToy)
        {
            return;
        }

        if (_toy == null)
        {
            return;
        }

        if (HeroSubtitleSystem.Instance == null)
        {
            return;
        }

        _commentShownForCurrentToy = true;

        // Seen status and owned count are read before any MarkToySeen call, so they describe the
        // inventory as it was before this reveal.
        bool isSeen = PlayerInventory.Instance != null && PlayerInventory.Instance.HasSeenToy(_toy);
        int ownedCount = PlayerInventory.Instance != null
            ? PlayerInventory.Instance.GetToyCount(_toy)
            : 0;

        // Order of priority: completing the series comes first, then first sight, then repeats.
        // The first two always show a line, and only repeats are throttled.
        if (WillCompleteCollectionWithCurrentToy())
        {
            // The toy is marked seen here too, so that a later copy counts as a repeat.
            PlayerInventory.Instance?.MarkToySeen(_toy);
            string completeLine = GetRandomCollectionCompleteLine();
            if (!string.IsNullOrWhiteSpace(completeLine))
            {
                HeroSubtitleSystem.Show(completeLine, -1f, null, HeroSubtitlePriority.Normal, true, true);
            }
            return;
        }

        if (!isSeen)
        {
            PlayerInventory.Instance?.MarkToySeen(_toy);

            if (!string.IsNullOrWhiteSpace(_toy.hoverDescription))
            {
                HeroSubtitleSystem.Show(_toy.hoverDescription, -1f, null, HeroSubtitlePriority.Normal, true, true);
            }

            return;
        }

        if (!ShouldShowRepeatedComment())
        {
            return;
        }

        // The toy has been seen before but none is held in the inventory, so a "there is room for
        // it" line is used instead of a duplicate line.
        if (ownedCount <= 0)
        {
            string missingLine = GetRandomSeenButMissingLine();
            if (!string.IsNullOrWhiteSpace(missingLine))
            {
                HeroSubtitleSystem.Show(missingLine, -1f, null, HeroSubtitlePriority.Normal, true, true);
            }
            return;
        }

        string repeatLine = GetRandomRepeatLine();
        if (!string.IsNullOrWhiteSpace(repeatLine))
        {
            HeroSubtitleSystem.Show(repeatLine, -1f, null, HeroSubtitlePriority.Normal, true, true);
        }
    }

    private bool ShouldShowRepeatedComment()
    {
        // Example: with divisor 4, Random.Range(0, 4) returns 0 to 3, so a repeat comment appears
        // on about one reveal in four.
        int divisor = Mathf.Max(1, repeatedCommentChanceDivisor);
        if (divisor <= 1)
        {
            return true;
        }

        return Random.Range(0, divisor) == 0;
    }

    /// <summary>
    /// Predicts whether shelving the current toy would complete its series. The toy is not yet in
    /// the inventory here, so it is counted once by hand. Example: for series [A, B, C] with A=1,
    /// B=2 and C=0 owned, revealing C gives counts 1, 2, 1 and returns true. Revealing another B
    /// while C is missing returns false at the ownership check.
    /// </summary>
    private bool WillCompleteCollectionWithCurrentToy()
    {
        if (_toy == null || _toy.series == null)
        {
            return false;
        }

        if (PlayerInventory.Instance == null)
        {
            return false;
        }

        // Повтор уже собранной фигурки коллекцию не завершает.
        if (PlayerInventory.Instance.GetToyCount(_toy) > 0)
        {
            return false;
        }

        SeriesData series = _toy.series;
        // A series with no toys listed never counts as completed.
        if (series.toys == null || series.toys.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < series.toys.Length; i++)
        {
            ToyData seriesItem = series.toys[i];
            if (seriesItem == null)
            {
                // Null slots in the series are ignored instead of blocking completion.
                continue;
            }

            int count = PlayerInventory.Instance.GetToyCount(seriesItem);
            if (seriesItem == _toy)
            {
                count += 1;
            }

            if (count <= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Picks a random non-blank line in two passes. The first counts the valid lines, the second
    /// copies them into an exact-size array. If all five are blank, it returns a built-in fallback.
    /// </summary>
    private string GetRandomSeenButMissingLine()
    {
        string[] lines =
        {
            seenButMissingLine01,
            seenButMissingLine02,
            seenButMissingLine03,
            seenButMissingLine04,
            seenButMissingLine05
        };

        int validCount = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(lines[i]))
            {
                validCount++;
            }
        }

        if (validCount == 0)
        {
            return "Эта игрушка мне уже знакома, но сейчас её нет в коллекции.";
        }

        string[] filtered = new string[validCount];
        int writeIndex = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(lines[i]))
            {
                filtered[writeIndex] = lines[i];
                writeIndex++;
            }
        }

        // The integer Random.Range excludes its upper bound, so the index always falls within
        // filtered.
        return filtered[Random.Range(0, filtered.Length)];
    }

    /// <summary>
    /// Same count, copy and pick pattern as GetRandomSeenButMissingLine, applied to the five
    /// completion lines, with its own fallback.
    /// </summary>
    private string GetRandomCollectionCompleteLine()
    {
        string[] lines =
        {
            collectionCompleteLine01,
            collectionCompleteLine02,
            collectionCompleteLine03,
            collectionCompleteLine04,
            collectionCompleteLine05
        };

        int validCount = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(lines[i]))
            {
                validCount++;
            }
        }

        if (validCount == 0)
        {
            return "Этой игрушкой коллекция соберётся.";
        }

        string[] filtered = new string[validCount];
        int writeIndex = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(lines[i]))
            {
                filtered[writeIndex] = lines[i];
                writeIndex++;
            }
        }

        return filtered[Random.Range(0, filtered.Length)];
    }

    /// <summary>
    /// Same pattern again, applied to the ten repeat lines, with a short fallback when all are
    /// blank.
    /// </summary>
    private string GetRandomRepeatLine()
    {
        string[] lines =
        {
            repeatLine01,
            repeatLine02,
            repeatLine03,
            repeatLine04,
            repeatLine05,
            repeatLine06,
            repeatLine07,
            repeatLine08,
            repeatLine09,
            repeatLine10
        };

        int validCount = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(lines[i]))
            {
                validCount++;
            }
        }

        if (validCount == 0)
        {
            return "Повторка.";
        }

        string[] filtered = new string[validCount];
        int writeIndex = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(lines[i]))
            {
                filtered[writeIndex] = lines[i];
                writeIndex++;
            }
        }

        return filtered[Random.Range(0, filtered.Length)];
    }

    /// <summary>
    /// Runs its capture only once. Later calls return early, so a pose from an animation in
    /// progress never replaces the base.
    /// </summary>
    private void CacheToyNameVisualState()
    {
        if (_toyNameVisualCached)
        {
            return;
        }

        // With no label assigned, nothing is marked cached, so a later call can still capture the
        // base once a label exists.
        if (toyNameLabel == null)
        {
            return;
        }

        _toyNameBaseLocalPos = toyNameLabel.transform.localPosition;
        _toyNameBaseColor = toyNameLabel.color;
        _toyNameVisualCached = true;
    }

    private void PrepareToyName()
    {
        if (toyNameLabel == null)
        {
            return;
        }

        CacheToyNameVisualState();

        if (_toy != null && !string.IsNullOrWhiteSpace(_toy.toyName))
        {
            toyNameLabel.text = _toy.toyName;
        }
        else
        {
            toyNameLabel.text = string.Empty;
        }

        // Passes false to keep the text that was just set while the label stays hidden.
        HideToyNameImmediate(false);
    }

    private void StartToyNameReveal()
    {
        if (toyNameLabel == null)
        {
            return;
        }

        if (_toy == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_toy.toyName))
        {
            return;
        }

        CacheToyNameVisualState();

        // Restarting cancels any running name animation, so two coroutines never fight over the
        // label.
        if (_toyNameRoutine != null)
        {
            StopCoroutine(_toyNameRoutine);
        }

        _toyNameRoutine = StartCoroutine(ShowToyNameRoutine(_toy.toyName));
    }

    private IEnumerator ShowToyNameRoutine(string toyName)
    {
        if (toyNameLabel == null)
        {
            yield break;
        }

        CacheToyNameVisualState();

        toyNameLabel.text = toyName;
        toyNameLabel.gameObject.SetActive(true);

        // Example: with a base y of 1.0 and an offset of -0.18, the name starts at y 0.82 and
        // rises to 1.0 with a small overshoot.
        Vector3 startPos = _toyNameBaseLocalPos + Vector3.up * toyNameStartOffsetY;
        Vector3 endPos = _toyNameBaseLocalPos;

        Vector3 startScale = Vector3.one * toyNameStartScale;
        Vector3 endScale = Vector3.one;

        Color startColor = _toyNameBaseColor;
        startColor.a = 0f;
        Color endColor = _toyNameBaseColor;

        toyNameLabel.transform.localPosition = startPos;
        toyNameLabel.transform.localScale = startScale;
        toyNameLabel.color = startColor;

        float elapsed = 0f;
        while (elapsed < toyNameRevealDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / toyNameRevealDuration);
            float easedT = EaseOutBack(t);

            toyNameLabel.transform.localPosition = Vector3.LerpUnclamped(startPos, endPos, easedT);
            toyNameLabel.transform.localScale = Vector3.LerpUnclamped(startScale, endScale, easedT);
            // Colour uses the raw t with Color.Lerp, so alpha climbs steadily from 0 to the base
            // alpha without overshoot, while position and scale follow the eased curve.
            toyNameLabel.color = Color.Lerp(startColor, endColor, t);

            yield return null;
        }

        toyNameLabel.transform.localPosition = endPos;
        toyNameLabel.transform.localScale = endScale;
        toyNameLabel.color = endColor;
        // Clearing the handle once finished means later restarts or hides do not try to stop a
        // coroutine that has already ended.
        _toyNameRoutine = null;
    }

    /// <summary>
    /// Stops the name animation and returns the label to its base position and scale with alpha 0,
    /// then deactivates it. Begin passes false here so the prepared text survives.
    /// </summary>
    private void HideToyNameImmediate(bool clearText = true)
    {
        if (toyNameLabel == null)
        {
            return;
        }

        CacheToyNameVisualState();

        if (_toyNameRoutine != null)
        {
            StopCoroutine(_toyNameRoutine);
            _toyNameRoutine = null;
        }

        Color hiddenColor = _toyNameBaseColor;
        hiddenColor.a = 0f;

        toyNameLabel.transform.localPosition = _toyNameBaseLocalPos;
        toyNameLabel.transform.localScale = Vector3.one;
        toyNameLabel.color = hiddenColor;

        if (clearText)
        {
            toyNameLabel.text = string.Empty;
        }

        toyNameLabel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Ease-out-back with overshoot constant 1.70158, where 2.70158 is that constant plus 1. It
    /// maps 0 to 0 and 1 to 1 and peaks near 1.10 around t≈0.58. RevealRoutine computes the same
    /// curve inline.
    /// </summary>
    internal static float EaseOutBack(float t)
    {
        return 1f + 2.70158f * Mathf.Pow(t - 1f, 3f) + 1.70158f * Mathf.Pow(t - 1f, 2f);
    }
}
