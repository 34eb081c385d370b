/*
 * Shows one hero line at a time in a TextMeshPro text through a scene singleton. Static Show calls
 * reach Enqueue, which drops empty text and duplicate keys and fixes the duration. Enqueue then
 * either displays the line at once or inserts it into a queue kept in descending priority order.
 * Update runs on unscaled time: it reveals typewriter text, and after typing time plus duration it
 * shows the queue head or clears the text.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public enum HeroSubtitlePriority { Normal, Tech, Critical }

/// <summary>
/// Реплики героя: одна строка за раз в TextMeshProUGUI.
///   - duration <= 0 — время чтения по длине текста;
///   - строка с ключом, который уже показан или ждёт очереди, отбрасывается;
///   - более высокий приоритет или interrupt заменяет текущую строку сразу, иначе строка ждёт очереди;
///     вытесненная приоритетом строка ждёт в начале очереди;
///   - typewriter — текст печатается по буквам.
/// </summary>
public class HeroSubtitleSystem : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy. While it is null, Show logs a warning and drops the
    /// line.
    /// </summary>
    public static HeroSubtitleSystem Instance { get; private set; }

    [Header("Текст реплики")]
    [Tooltip("TextMeshProUGUI, в котором показывается реплика")]
    public TextMeshProUGUI subtitleText;

    [Header("Время показа")]
    [Tooltip("Минимальное время показа, если длительность не задана (сек)")]
    public float minAutoDuration = 1.5f;
    [Tooltip("Секунд чтения на один символ, если длительность не задана")]
    public float secondsPerChar = 0.06f;
    [Tooltip("Скорость печати по буквам (символов в секунду)")]
    public float typewriterCharsPerSecond = 40f;

    private class Line
    {
        public string text;
        public float duration;
        public string key;
        public HeroSubtitlePriority priority;
        public bool typewriter;
    }

    /// <summary>
    /// Lines of equal priority keep their arrival order, but a pre-empted line is put at the front
    /// regardless of its priority.
    /// </summary>
    private readonly List<Line> _queue = new List<Line>();
    private Line _current;
    /// <summary>
    /// Uses unscaled time, so lines still advance while Time.timeScale is 0.
    /// </summary>
    private float _shownAt;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // A second instance destroys its whole GameObject.
            Destroy(gameObject);
            return;
        }
        Instance = this;
        Hide();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public static void Show(string text, float duration = -1f, string key = null,
        HeroSubtitlePriority priority = HeroSubtitlePriority.Normal, bool interrupt = false, bool typewriter = false)
    {
        if (Instance == null)
        {
            Debug.LogWarning("[HeroSubtitleSystem] Нет HeroSubtitleSystem на сцене, реплика пропущена: " + text);
            return;
        }
        Instance.Enqueue(text, duration, key, priority, interrupt, typewriter);
    }

    public static void ShowTech(string text, string key) => Show(text, -1f, key, HeroSubtitlePriority.Tech);

    public static void ShowCritical(string text, string key) => Show(text, -1f, key, HeroSubtitlePriority.Critical);

    private void Enqueue(string text, float duration, string key, HeroSubtitlePriority priority, bool interrupt, bool typewriter)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Keys are compared only when non-empty, so lines without a key never count as duplicates.
        if (!string.IsNullOrEmpty(key) && (_current?.key == key || _queue.Exists(l => l.key == key))) return;

        // Auto duration example: 10 characters give 0.6 s, which is raised to the 1.5 s minimum,
        // and 50 characters give 3 s.
        var line = new Line
        {
            text = text,
            duration = duration > 0f ? duration : Mathf.Max(minAutoDuration, text.Length * secondsPerChar),
            key = key,
            priority = priority,
            typewriter = typewriter
        };

        // With interrupt, the current line is dropped rather than put back in the queue.
        if (_current == null || interrupt || priority > _current.priority)
        {
            // Строка, вытесненная приоритетом (не interrupt), возвращается в начало очереди.
            if (_current != null && !interrupt) _queue.Insert(0, _current);
            Display(line);
            return;
        }

        // Inserts before the first lower-priority line, which places it after all lines of equal
        // priority, and appends when none is found. Example: adding Tech to [Critical, Tech,
        // Normal] puts it before Normal.
        int index = _queue.FindIndex(l => l.priority < priority);
        _queue.Insert(index < 0 ? _queue.Count : index, line);
    }

    private void Update()
    {
        if (_current == null) return;

        float elapsed = Time.unscaledTime - _shownAt;
        // Typing time is added to the duration: 40 characters at 40 per second add 1 s. The Max
        // guards against a zero or negative speed.
        float typingTime = _current.typewriter ? _current.text.Length / Mathf.Max(1f, typewriterCharsPerSecond) : 0f;

        if (_current.typewriter && subtitleText != null)
        {
            int visible = Mathf.Min(_current.text.Length, Mathf.FloorToInt(elapsed * typewriterCharsPerSecond));
            subtitleText.text = _current.text.Substring(0, visible);
        }

        if (elapsed < typingTime + _current.duration) return;

        if (_queue.Count > 0)
        {
            Line next = _queue[0];
            _queue.RemoveAt(0);
            // Display resets _shownAt, so a line taken back from the queue restarts its full time,
            // and its typing starts from the beginning.
            Display(next);
        }
        else
        {
            Hide();
        }
    }

    private void Display(Line line)
    {
        _current = line;
        _shownAt = Time.unscaledTime;
        Debug.Log("[HeroSubtitleSystem] " + line.text);
        if (subtitleText != null) subtitleText.text = line.typewriter ? string.Empty : line.text;
    }

    private void Hide()
    {
        _current = null;
        if (subtitleText != null) subtitleText.text = string.Empty;
    }
}
