/*
 * Builds a rich-text status report of the player's wallet, stashed boxes and every shelf, and
 * writes the same string to whichever TextMeshPro targets are assigned. A scene-wide singleton
 * subscribes to PlayerInventory events, and each event rebuilds the whole report. A timer in
 * Update also rebuilds it every updateInterval seconds. Event and timer refreshes never log to the
 * console; only Start and ForceRefreshAndLog use the logging path. The shelf part looks up
 * ShelfManager on every rebuild and counts stashed boxes per series by scanning the inventory's
 * stash list again.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;

/// <summary>
/// PlayerDebugUI — debug-текст о состоянии коробок и полок, выводится в TMPro.
///
/// Показывает:
///   - Счётчик отложенных коробок (общий + разбивка по сериям)
///   - Список [#Index | Series | Toy | Quality] для каждой
///   - Состояние каждой полки: assigned series, отображено X из Y уникальных, коробок в резерве
///
/// Setup:
///   Способ 1 (рекомендуется): используй TextMeshProUGUI внутри Canvas.
///     - Создай Canvas в сцене, добавь TextMeshProUGUI
///     - Перетащи в поле uiText
///
///   Способ 2: Используй TextMeshPro на сцене (3D-текст).
///     - Создай пустой GameObject с TextMeshPro
///     - Перетащи в поле worldText
///
///   Можно использовать обоймы параллельно — текст попадёт в оба.
/// </summary>
public class PlayerDebugUI : MonoBehaviour
{
    /// <summary>
    /// Either or both fields may be set; Refresh skips a null one, so with neither assigned the
    /// report only reaches the console when logging is requested.
    /// </summary>
    [Header("Текстовое поле")]
    [Tooltip("TextMeshProUGUI внутри Canvas или TextMeshPro на сцене — любой из двух.")]
    public TextMeshProUGUI uiText;
    public TextMeshPro worldText;

    [Header("Настройки консоли")]
    [Tooltip("Если включено, перед выводом статуса консоль будет очищаться. В консоли будет только этот лог.")]
    public bool exclusiveConsoleMode = false;

    [Header("Настройки обновления")]
    [Tooltip("Принудительное обновление раз в N секунд (дополнение к event-driven).")]
    public float updateInterval = 2f;

    /// <summary>
    /// Accumulated time since the last timer refresh, reset to zero when it fires.
    /// </summary>
    private float _timer;

    // === Singleton ===

    public static PlayerDebugUI Instance { get; private set; }

    /// <summary>
    /// The first instance claims Instance; any later one destroys its own GameObject, so only one
    /// report is built per scene.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    /// <summary>
    /// Subscribing needs the inventory singleton; if it is not ready yet, Start tries again.
    /// </summary>
    private void OnEnable()
    {
        if (PlayerInventory.Instance != null)
        {
            SubscribeEvents();
        }
    }

    /// <summary>
    /// Refresh() takes the default logToConsole = true, so one report is printed to the console at
    /// startup.
    /// </summary>
    private void Start()
    {
        SubscribeEvents();
        Refresh();
    }

    /// <summary>
    /// Clearing Instance only when it is this object keeps a destroyed duplicate from wiping the
    /// live reference.
    /// </summary>
    private void OnDisable()
    {
        UnsubscribeEvents();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void SubscribeEvents()
    {
        if (PlayerInventory.Instance == null) return;
        // OnEnable and Start can both subscribe, so each handler is removed before it is added to
        // keep exactly one subscription and one refresh per event.
        PlayerInventory.Instance.OnBalanceChanged -= OnBalanceChanged;
        PlayerInventory.Instance.OnToyAdded -= OnToyChanged;
        PlayerInventory.Instance.OnToyRemoved -= OnToyChanged;
        PlayerInventory.Instance.OnBoxStashed -= OnBoxStashed;

        PlayerInventory.Instance.OnBalanceChanged += OnBalanceChanged;
        PlayerInventory.Instance.OnToyAdded += OnToyChanged;
        PlayerInventory.Instance.OnToyRemoved += OnToyChanged;
        PlayerInventory.Instance.OnBoxStashed += OnBoxStashed;
    }

    private void UnsubscribeEvents()
    {
        if (PlayerInventory.Instance == null) return;
        PlayerInventory.Instance.OnBalanceChanged -= OnBalanceChanged;
        PlayerInventory.Instance.OnToyAdded -= OnToyChanged;
        PlayerInventory.Instance.OnToyRemoved -= OnToyChanged;
        PlayerInventory.Instance.OnBoxStashed -= OnBoxStashed;
    }

    /// <summary>
    /// The event payloads are ignored; any balance, toy or stash change rebuilds the full report
    /// without logging.
    /// </summary>
    private void OnBalanceChanged(float _) { Refresh(false); }
    private void OnToyChanged(ToyData _) { Refresh(false); }
    private void OnBoxStashed(StashedBoxEntry _) { Refresh(false); }

    private void Update()
    {
        _timer += Time.deltaTime;
        if (_timer >= updateInterval)
        {
            _timer = 0f;
            Refresh(false);
        }
    }

    // === Public API ===

    /// <summary>Принудительное обновление и лог — на клик кнопки, на отладку и т.п.</summary>
    public void ForceRefreshAndLog()
    {
        Refresh(true);
    }

    /// <summary>
    /// Builds the text once and assigns the same string to both targets, then optionally logs it.
    /// </summary>
    public void Refresh(bool logToConsole = true)
    {
        string text = BuildDebugText();

        if (uiText != null)
        {
            uiText.text = text;
        }

        if (worldText != null)
        {
            worldText.text = text;
        }

        if (logToConsole)
        {
            Debug.Log(text);
        }
    }

    /// <summary>
    /// Sections come in a fixed order: wallet, stashed boxes, shelves. A missing inventory returns
    /// only a red error line, and a missing ShelfManager or empty shelf list ends the report after
    /// the shelves header.
    /// </summary>
    private string BuildDebugText()
    {
        PlayerInventory inv = PlayerInventory.Instance;

        if (inv == null)
        {
            return "<color=red>[PlayerInventory не найден]</color>";
        }

        StringBuilder sb = new StringBuilder();

        // === КОШЕЛЁК ===
        sb.AppendLine("<b>── КОШЕЛЁК ──</b>");
        // F2 keeps two decimals, so a balance of 7.5 shows as $7.50.
        sb.AppendLine($"  Баланс:    <color=yellow>${inv.Balance:F2}</color>");
        sb.AppendLine($"  Заработано: ${inv.TotalEarned:F2}");
        sb.AppendLine($"  Заказов:    {inv.TotalOrders}");

        // === ОТЛОЖЕННЫЕ КОРОБКИ ===
        IReadOnlyList<StashedBoxEntry> stashed = inv.GetStashedBoxes();

        sb.AppendLine();
        sb.AppendLine($"<b>── ОТЛОЖЕНО КОРОБОК: {stashed.Count} ──</b>");

        if (stashed.Count == 0)
        {
            sb.AppendLine("  (нет)");
        }
        else
        {
            // Entries are numbered from 1 for display, so stash index 0 prints as [1].
            for (int i = 0; i < stashed.Count; i++)
            {
                StashedBoxEntry entry = stashed[i];

                // A missing box or toy asset prints ??? instead of throwing; the series name needs
                // both the box and its assigned series.
                string boxName = entry.boxData != null ? entry.boxData.displayName : "???";
                string toyName = entry.toyData != null ? entry.toyData.toyName : "???";
                string seriesName = (entry.boxData != null && entry.boxData.assignedSeries != null)
                    ? entry.boxData.assignedSeries.seriesName : "???";

                sb.AppendLine($"  [{i + 1}] {boxName} → {toyName} " +
                             $"<color=#aaaaaa>({seriesName}, {entry.quality})</color>");
            }
        }

        // === ПОЛКИ ===
        sb.AppendLine();
        sb.AppendLine("<b>── ПОЛКИ ──</b>");

        // The manager is searched for on every rebuild rather than cached, so a shelf manager
        // added later is still picked up.
        ShelfManager manager = FindAnyObjectByType<ShelfManager>();
        if (manager == null)
        {
            sb.AppendLine("  <color=red>(ShelfManager не найден)</color>");
            return sb.ToString();
        }

        if (manager.shelves == null || manager.shelves.Count == 0)
        {
            sb.AppendLine("  (полки не назначены)");
            return sb.ToString();
        }

        for (int i = 0; i < manager.shelves.Count; i++)
        {
            AppendShelfBlock(sb, inv, manager.shelves[i], i + 1);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns how many stashed entries belong to the given series; it returns 0 for a null
    /// inventory or series, and skips null entries and entries without box data.
    /// </summary>
    private int CountStashedBoxesForSeries(PlayerInventory inv, SeriesData series)
    {
        if (inv == null || series == null) return 0;

        int count = 0;
        IReadOnlyList<StashedBoxEntry> stashed = inv.GetStashedBoxes();
        for (int i = 0; i < stashed.Count; i++)
        {
            StashedBoxEntry entry = stashed[i];
            if (entry == null || entry.boxData == null) continue;
            // Matching is by reference to the same SeriesData object, so a stash holding boxes of
            // series A, A and B gives 2 for A.
            if (entry.boxData.assignedSeries != series) continue;
            count++;
        }
        return count;
    }
    /// <summary>
    /// Writes one line per shelf. An empty or unassigned shelf gets a grey placeholder. An assigned
    /// one shows its displayed-unique/total count, an optional completion tag, each toy of the
    /// series in array order and the number of stashed boxes of that series.
    /// </summary>
    private void AppendShelfBlock(StringBuilder sb, PlayerInventory inv, ShelfView shelf, int shelfIndex)
    {
        if (shelf == null || shelf.AssignedSeries == null)
        {
            sb.AppendLine($"  полка {shelfIndex} - <color=#888888>пусто</color>");
            return;
        }

        SeriesData series = shelf.AssignedSeries;
        int totalSeries = series.TotalToysInSeries;
        int displayed = shelf.GetDisplayedUniqueCount();

        StringBuilder toysLine = new StringBuilder();

        if (series.toys != null)
        {
            for (int i = 0; i < series.toys.Length; i++)
            {
                ToyData toy = series.toys[i];
                // The separator goes before every toy except the first, so three toys produce two
                // separators.
                if (i > 0)
                {
                    toysLine.Append(" - ");
                }

                if (toy == null)
                {
                    toysLine.Append("нет");
                    continue;
                }

                // Zero or fewer copies, or a null toy slot, print a placeholder; one copy prints
                // the bare name; more add a count, e.g. A x2, none of B and C x1 give "A (х2) -
                // нет - C".
                int amount = shelf.GetDisplayedToyCount(toy);
                if (amount <= 0)
                {
                    toysLine.Append("нет");
                }
                else if (amount == 1)
                {
                    toysLine.Append(toy.toyName);
                }
                else
                {
                    toysLine.Append($"{toy.toyName} (х{amount})");
                }
            }
        }

        string isCollectText = shelf.IsDisplayedSeriesComplete() ? " <color=#52ff7a><b>кол. собрана</b></color>" : string.Empty;
        int stashedCount = CountStashedBoxesForSeries(inv, series);
        // The box count suffix appears only when at least one stashed box matches the shelf's
        // series.
        string stashedText = stashedCount > 0 ? $". Коробок: х{stashedCount}" : string.Empty;

        sb.AppendLine($"  полка {shelfIndex} - серия {series.seriesName} ({displayed}/{totalSeries}){isCollectText} : {toysLine}{stashedText}");
    }
}
