/*
 * Builds start, game-over and victory overlays at runtime under an assigned canvas and shows the
 * start overlay first. After "start" it listens to PlayerInventory balance and toy events. A
 * balance below `minimumAffordablePrice` schedules one delayed game-over that checks the balance
 * again when the delay ends. Each added toy counts the finished series and shows victory once
 * every entry in `allSeries` counts. Victory cancels a pending game-over and blocks new ones until
 * "continue" lifts the block. Both restart buttons reload the active scene by build index.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Runtime-построенная локальная система информационных окон без ручного UI.
/// ▸ При перезапуске просто перезагружается сцена через SceneManager.LoadScene(buildIndex).
/// ▸ Окна Game Over / Victory показываются оверлеями, в которых можно «Начать заново».
/// </summary>
[DisallowMultipleComponent]
public class GameInfoWindowManager : MonoBehaviour
{
    [Header("Canvas-хост")]
    [Tooltip("Canvas, в котором будут созданы панели. Тот же, что у BlindBoxAutoAudio.")]
    [SerializeField] private Canvas menuHostCanvas;

    [Header("Серии (для победы)")]
    [Tooltip("Перетащите сюда все SeriesData-ассеты (обычно 7 штук).")]
    [SerializeField] private SeriesData[] allSeries;
    [Tooltip("true  — победа, когда все игрушки серии собраны (IsSeriesComplete).\n" +
             "false — победа, когда открыта хотя бы одна коробка из серии (IsSeriesOpened).")]
    [SerializeField] private bool requireFullCompletion = false;

    [Header("Визуал")]
    [SerializeField] private Color dimmerColor            = new Color(0f, 0f, 0f, 0.55f);
    [SerializeField] private Color panelBackgroundColor   = new Color(0.17f, 0.16f, 0.18f, 0.97f);
    [SerializeField] private Color buttonColor            = new Color(0.70f, 0.83f, 0.74f, 1f);
    [SerializeField] private Color buttonHoverColor       = new Color(0.80f, 0.93f, 0.84f, 1f);
    [SerializeField] private Color buttonPressColor       = new Color(0.55f, 0.70f, 0.60f, 1f);
    [SerializeField] private Color buttonTextColor        = new Color(0.10f, 0.10f, 0.10f, 1f);
    [SerializeField] private Vector2 panelSize            = new Vector2(800f, 520f);

    [Header("Текст — Старт")]
    [TextArea(4, 12)]
    [SerializeField] private string startBodyText =
        "Всем нам знакомо то чувство, когда на полке с почти полной коллекцией " +
        "осталось место лишь для одного экспоната, и в руках уже пакет с, " +
        "возможно, той самой, заветной фигуркой... С трепетом разрезаем почтовый пакет, " +
        "дрожащими пальцами открываем коробочку... И видим её!\n" +
        "\n• Заказывай фигурки, нажимая ЛКМ на нужные тебе позиции в магазине." +
        "\n• Аккуратно вскрывай упаковку, зажав ЛКМ и осторожно проводя по " +
        "выступающему контуру." +
        "\n• Ищи идеальный способ добыть игрушку, не повредив коробку, " +
        "покрутив её в разные стороны." +
        "\n• И собирай свою идеальную коллекцию.";

    [Header("Текст — Нет денег")]
    [TextArea(2, 4)]
    [SerializeField] private string gameOverBodyText =
        "Увы, ты вышел из бюджета.\nНачнёшь с начала?";

    [Header("Текст — Победа")]
    [TextArea(2, 6)]
    [SerializeField] private string victoryBodyText =
        "Спасибо, что сыграли в игру.\n" +
        "Здесь могли бы быть улучшения и прогрессия,\n" +
        "но есть только одна кнопка.";

    [Header("Game Over")]
    [Tooltip("Баланс ниже этого порога — показываем «нет денег». Ставьте цену самой дешёвой коробки.")]
    [SerializeField] private float minimumAffordablePrice = 1f;
    [Tooltip("Задержка перед окном «нет денег», чтобы анимация открытия успела доиграть.")]
    [SerializeField] private float gameOverDelay = 0.8f;

    private GameObject _startRoot;
    private GameObject _gameOverRoot;
    private GameObject _victoryRoot;
    /// <summary>
    /// True while the handlers are attached to PlayerInventory.Instance; it keeps attach and detach
    /// from running twice.
    /// </summary>
    private bool _subscribed;
    private bool _gameStarted;
    private bool _victoryShown;
    /// <summary>
    /// Set by "continue" so game-over can appear again after victory has been shown.
    /// </summary>
    private bool _waitingForGameOverAfterVictory;
    /// <summary>
    /// The single pending delayed game-over; while it is non-null, ScheduleGameOver starts no
    /// second one.
    /// </summary>
    private Coroutine _gameOverCoroutine;

    // ------------------------------------------------------------------ lifecycle

    private void Awake()
    {
        // Built in Awake so Start can toggle the roots. If the canvas is missing, the roots stay
        // null and the Show/Hide helpers ignore them.
        BuildAllPanels();
    }

    private void Start()
    {
        ShowRoot(_startRoot);
        HideRoot(_gameOverRoot);
        HideRoot(_victoryRoot);
    }

    /// <summary>
    /// PlayerInventory.Instance may not exist yet when this is enabled; TrySubscribe then returns
    /// and Update retries.
    /// </summary>
    private void OnEnable()  { TrySubscribe(); }
    private void OnDisable() { Unsubscribe(); }
    private void OnDestroy() { Unsubscribe(); }

    private void Update()
    {
        // Retries every frame after start until the inventory singleton appears.
        if (_gameStarted && !_subscribed)
            TrySubscribe();
    }

    // ------------------------------------------------------------------ building UI

    private void BuildAllPanels()
    {
        RectTransform menuParent = ResolveMenuParent();
        if (menuParent == null)
        {
            Debug.LogError("[GameInfoWindowManager] menuHostCanvas не назначен!");
            return;
        }

        // Without an EventSystem in the scene, the generated buttons would get no clicks.
        EnsureEventSystem();
        Font uiFont = ResolveUiFont();

        _startRoot    = BuildStartPanel   (menuParent, uiFont);
        _gameOverRoot = BuildGameOverPanel(menuParent, uiFont);
        _victoryRoot  = BuildVictoryPanel (menuParent, uiFont);
    }

    private GameObject BuildStartPanel(RectTransform parent, Font font)
    {
        // The full-screen dimmer is the returned root, so toggling it shows or hides the whole
        // window. Its Image also catches pointer input meant for UI behind it.
        GameObject dimmer = MakeDimmer("StartRoot", parent);
        GameObject panel  = MakeCenteredPanel("Panel", dimmer.transform, panelSize);

        MakeText(panel.transform, font, "Добро пожаловать", 30, FontStyle.Bold,
                 new Vector2(0, 200), new Vector2(720, 42), TextAnchor.MiddleCenter, Color.white);

        MakeText(panel.transform, font, startBodyText, 22, FontStyle.Normal,
                 new Vector2(0, 10), new Vector2(720, 310), TextAnchor.UpperCenter,
                 new Color(0.93f, 0.96f, 0.94f, 1f));

        MakeButton(panel.transform, font, "Начать", new Vector2(0, -215f),
                   new Vector2(220f, 56f), OnStartClicked);

        return dimmer;
    }

    private GameObject BuildGameOverPanel(RectTransform parent, Font font)
    {
        GameObject dimmer = MakeDimmer("GameOverRoot", parent);
        GameObject panel  = MakeCenteredPanel("Panel", dimmer.transform, new Vector2(560f, 260f));

        MakeText(panel.transform, font, gameOverBodyText, 24, FontStyle.Normal,
                 new Vector2(0, 50), new Vector2(480, 120), TextAnchor.MiddleCenter,
                 new Color(0.93f, 0.96f, 0.94f, 1f));

        MakeButton(panel.transform, font, "Начать заново", new Vector2(0, -70f),
                   new Vector2(240f, 56f), OnRestartClicked);

        return dimmer;
    }

    private GameObject BuildVictoryPanel(RectTransform parent, Font font)
    {
        GameObject dimmer = MakeDimmer("VictoryRoot", parent);
        GameObject panel  = MakeCenteredPanel("Panel", dimmer.transform, new Vector2(640f, 320f));

        MakeText(panel.transform, font, victoryBodyText, 22, FontStyle.Normal,
                 new Vector2(0, 70), new Vector2(560, 160), TextAnchor.MiddleCenter,
                 new Color(0.93f, 0.96f, 0.94f, 1f));

        MakeButton(panel.transform, font, "Начать заново", new Vector2(-130f, -105f),
                   new Vector2(220f, 52f), OnRestartClicked);

        MakeButton(panel.transform, font, "Продолжить", new Vector2(130f, -105f),
                   new Vector2(200f, 52f), OnContinueClicked);

        return dimmer;
    }

    // ------------------------------------------------------------------ handlers

    private void OnStartClicked()
    {
        HideRoot(_startRoot);
        _gameStarted = true;
        TrySubscribe();
        // Conditions may already hold before any event fires, so both are checked right away. An
        // empty balance at start still leads to game-over.
        CheckGameOverImmediate();
        CheckVictory();
    }

    private void OnRestartClicked()
    {
        // Detaches from the inventory before the reload tears this object down.
        Unsubscribe();
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    private void OnContinueClicked()
    {
        HideRoot(_victoryRoot);
        // After this, balance checks no longer stop at `_victoryShown`.
        _waitingForGameOverAfterVictory = true;
        CheckGameOverImmediate();
    }

    // ------------------------------------------------------------------ events

    private void TrySubscribe()
    {
        if (_subscribed || PlayerInventory.Instance == null) return;

        // Removing before adding leaves exactly one copy of each handler, even if one was attached
        // earlier.
        PlayerInventory.Instance.OnBalanceChanged -= OnBalanceChanged;
        PlayerInventory.Instance.OnBalanceChanged += OnBalanceChanged;

        PlayerInventory.Instance.OnToyAdded -= OnToyAdded;
        PlayerInventory.Instance.OnToyAdded += OnToyAdded;

        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        if (PlayerInventory.Instance != null)
        {
            PlayerInventory.Instance.OnBalanceChanged -= OnBalanceChanged;
            PlayerInventory.Instance.OnToyAdded -= OnToyAdded;
        }
        _subscribed = false;
    }

    private void OnBalanceChanged(float balance)
    {
        if (!_gameStarted) return;
        // Once victory has been shown, balance changes are ignored until "continue" is pressed.
        if (_victoryShown && !_waitingForGameOverAfterVictory) return;

        // With a threshold of 1 and a balance of 0.5, game-over is scheduled. A balance of exactly
        // 1 is not below the threshold, so it does not schedule.
        if (balance < minimumAffordablePrice)
            ScheduleGameOver();
    }

    private void OnToyAdded(ToyData toy)
    {
        // Victory triggers only once, so later toys do not count again.
        if (!_gameStarted || _victoryShown) return;
        CheckVictory();
    }

    // ------------------------------------------------------------------ logic

    private void CheckVictory()
    {
        if (allSeries == null || allSeries.Length == 0 || PlayerInventory.Instance == null)
            return;

        int opened = 0;
        for (int i = 0; i < allSeries.Length; i++)
        {
            if (allSeries[i] == null) continue;

            // Full completion requires every toy of the series; otherwise one opened box is
            // enough.
            bool done = requireFullCompletion
                ? PlayerInventory.Instance.IsSeriesComplete(allSeries[i])
                : PlayerInventory.Instance.IsSeriesOpened(allSeries[i]);

            if (done) opened++;
        }

        // Every entry has to pass. For example, 7 assets with 6 done give no victory.
        if (opened >= allSeries.Length)
            TriggerVictory();
    }

    private void TriggerVictory()
    {
        if (_victoryShown) return;
        _victoryShown = true;

        // A pending game-over is stopped here, so it cannot cover the victory window when its
        // delay ends.
        if (_gameOverCoroutine != null)
        {
            StopCoroutine(_gameOverCoroutine);
            _gameOverCoroutine = null;
        }
        HideRoot(_gameOverRoot);
        ShowRoot(_victoryRoot);
    }

    private void CheckGameOverImmediate()
    {
        if (PlayerInventory.Instance != null &&
            PlayerInventory.Instance.Balance < minimumAffordablePrice)
        {
            ScheduleGameOver();
        }
    }

    private void ScheduleGameOver()
    {
        // Uses the same victory gate as OnBalanceChanged, because CheckGameOverImmediate can reach
        // this without going through it.
        if (_victoryShown && !_waitingForGameOverAfterVictory) return;
        if (_gameOverCoroutine != null) return;

        _gameOverCoroutine = StartCoroutine(ShowGameOverDelayed());
    }

    private IEnumerator ShowGameOverDelayed()
    {
        yield return new WaitForSeconds(gameOverDelay);
        // Cleared before the check, so a later balance drop can schedule a new one.
        _gameOverCoroutine = null;

        // The balance may have changed during the delay, so the window opens only if it is still
        // too low.
        if (PlayerInventory.Instance != null &&
            PlayerInventory.Instance.Balance < minimumAffordablePrice)
        {
            HideRoot(_victoryRoot);
            ShowRoot(_gameOverRoot);
        }
    }

    // ------------------------------------------------------------------ UI helpers

    private static void ShowRoot(GameObject root) { if (root != null) root.SetActive(true); }
    private static void HideRoot(GameObject root) { if (root != null) root.SetActive(false); }

    private GameObject MakeDimmer(string name, RectTransform parent)
    {
        var go = CreateUiObject(name, parent, typeof(Image));
        var rt = go.GetComponent<RectTransform>();
        StretchFull(rt);
        go.GetComponent<Image>().color = dimmerColor;
        return go;
    }

    private GameObject MakeCenteredPanel(string name, Transform parent, Vector2 size)
    {
        var go = CreateUiObject(name, parent, typeof(Image));
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin        = new Vector2(0.5f, 0.5f);
        rt.anchorMax        = new Vector2(0.5f, 0.5f);
        rt.pivot            = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta        = size;
        go.GetComponent<Image>().color = panelBackgroundColor;
        return go;
    }

    private Text MakeText(Transform parent, Font font, string text, int fontSize,
                          FontStyle style, Vector2 anchoredPos, Vector2 size,
                          TextAnchor anchor, Color color)
    {
        var go = CreateUiObject("Text", parent, typeof(Text));
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin        = new Vector2(0.5f, 0.5f);
        rt.anchorMax        = new Vector2(0.5f, 0.5f);
        rt.pivot            = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta        = size;

        var t = go.GetComponent<Text>();
        t.font                = font;
        t.text                = text;
        t.fontSize            = fontSize;
        t.fontStyle           = style;
        t.alignment           = anchor;
        t.color               = color;
        // Long body text spills past the rect rather than being cut off, and horizontal text wraps
        // inside the set width.
        t.verticalOverflow    = VerticalWrapMode.Overflow;
        t.horizontalOverflow  = HorizontalWrapMode.Wrap;
        // Labels ignore raycasts, so clicks reach the button under them.
        t.raycastTarget       = false;

        return t;
    }

    private Button MakeButton(Transform parent, Font font, string label,
                              Vector2 anchoredPos, Vector2 size, UnityEngine.Events.UnityAction onClick)
    {
        var go = CreateUiObject("Btn_" + label, parent, typeof(Image), typeof(Button));
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin        = new Vector2(0.5f, 0.5f);
        rt.anchorMax        = new Vector2(0.5f, 0.5f);
        rt.pivot            = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta        = size;

        Image bg = go.GetComponent<Image>();
        bg.color = buttonColor;

        var label_go = CreateUiObject("Label", go.transform, typeof(Text));
        StretchFull(label_go.GetComponent<RectTransform>());
        var t = label_go.GetComponent<Text>();
        t.font       = font;
        t.text       = label;
        t.fontSize   = 22;
        t.fontStyle  = FontStyle.Bold;
        t.alignment  = TextAnchor.MiddleCenter;
        t.color      = buttonTextColor;
        t.raycastTarget = false;

        Button btn = go.GetComponent<Button>();
        var colors = btn.colors;
        colors.normalColor      = buttonColor;
        colors.highlightedColor = buttonHoverColor;
        colors.pressedColor     = buttonPressColor;
        // Selected keeps the normal color, so a clicked button does not stay tinted after the
        // pointer leaves.
        colors.selectedColor    = buttonColor;
        colors.fadeDuration     = 0.08f;
        btn.colors       = colors;
        // The background Image is the graphic that the color transitions tint.
        btn.targetGraphic = bg;

        if (onClick != null)
            btn.onClick.AddListener(onClick);

        return btn;
    }

    private GameObject CreateUiObject(string name, Transform parent, params System.Type[] extras)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // Passing false keeps the new object's local layout values relative to the parent, not to
        // world space.
        go.transform.SetParent(parent, false);
        foreach (var e in extras)
            if (go.GetComponent(e) == null) go.AddComponent(e);
        return go;
    }

    private void StretchFull(RectTransform rt)
    {
        rt.anchorMin  = Vector2.zero;
        rt.anchorMax  = Vector2.one;
        rt.offsetMin  = Vector2.zero;
        rt.offsetMax  = Vector2.zero;
    }

    // ------------------------------------------------------------------ scene bootstrap

    private RectTransform ResolveMenuParent()
    {
        if (menuHostCanvas != null)
            return menuHostCanvas.transform as RectTransform;
        return null;
    }

    private void EnsureEventSystem()
    {
        var existing = FindAnyObjectByType<EventSystem>();
        if (existing != null) return;

        // The new EventSystem comes with a StandaloneInputModule so mouse and keyboard input reach
        // the UI.
        new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
    }

    private Font ResolveUiFont()
    {
        Font fallback = null;

        // Each built-in font lookup is tried in turn; a missing font either throws, which is
        // caught, or gives null. If both fail, an OS Arial is created. The result can still be
        // null.
        try { fallback = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
        catch { }

        if (fallback == null)
        {
            try { fallback = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch { }
        }

        if (fallback == null)
        {
            try { fallback = Font.CreateDynamicFontFromOSFont("Arial", 16); }
            catch { }
        }

        return fallback;
    }

    /// <summary>
    /// Inspector context-menu entries. The game-over one shows the window directly, skipping the
    /// balance check and the delay.
    /// </summary>
    [ContextMenu("Debug — показать Victory")] private void DebugShowVictory()  { _gameStarted = true; TriggerVictory(); }
    [ContextMenu("Debug — показать GameOver")] private void DebugShowGameOver() { _gameStarted = true; ShowRoot(_gameOverRoot); }
}
