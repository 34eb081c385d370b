// Unity's part at run time: the mouse, the keyboard, the event system and the screen, driven by typed commands.
// Each method returns what the host itself has to say ("" when nothing); Execute also prints it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Parses one typed command line at a time and turns it into simulated input, calls on UI controls,
/// or a text listing of what is on screen, running the player loop one frame or for a span of time
/// after each change. Execute trims the line, Run splits off the command word and dispatches on
/// word and arguments, and each action method talks to InputHost or to scene objects and then
/// advances PlayerLoop. Objects are named by their hierarchy path or any trailing part of it, and
/// Find, Matches and PathOf resolve those names. Start must run first: it registers and loads the
/// scene that every later command acts on. QuitRequested is the only state shared across calls;
/// Start clears it and Quit sets it.
/// </summary>
public static class Host
{
    /// <summary>
    /// Parsing and formatting both use the invariant culture, so "1.5" parses and numbers print
    /// with a dot whatever the machine's locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Cleared by Start and set only by Quit; Program's read loop stops reading commands once it is
    /// true.
    /// </summary>
    public static bool QuitRequested { get; private set; }

    // Registers the scene and loads it: the load happens at the end of the first frame, Start in the second.
    public static void Start()
    {
        QuitRequested = false;
        SceneManager.RegisterScene(0, SceneBuilder.Build);
        SceneManager.LoadScene(0);
        PlayerLoop.RunFrame();
        PlayerLoop.RunFrame();
    }

    public static string Execute(string commandLine)
    {
        // A null line is treated as empty, and surrounding whitespace is dropped before parsing.
        string output = Run((commandLine ?? "").Trim());
        if (output.Length > 0) Console.WriteLine(output);
        return output;
    }

    private static string Run(string line)
    {
        // Empty lines and lines starting with '#' are comments and produce no output and no
        // frames.
        if (line.Length == 0 || line.StartsWith("#")) return "";
        int space = line.IndexOf(' ');
        string cmd = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        // The command word is lowercased, but the rest keeps its case; for "Slider Shop Row/Slider
        // 3", cmd is "slider", rest is "Shop Row/Slider 3" and args is ["Shop", "Row/Slider",
        // "3"].
        string[] args = rest.Length == 0 ? new string[0] : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        switch (cmd)
        {
            // Each case has a guard on the argument count and on whether the numbers parse; when a
            // guard fails, the next case with the same word is tried, and otherwise the line falls
            // to "unknown command", so "wait abc" is rejected.
            case "wait" when args.Length == 1 && Num(args[0], out float s): return Wait(s);
            case "move" when args.Length == 2 && Num(args[0], out float x) && Num(args[1], out float y): return Move(x, y);
            case "press" when args.Length == 0: return Press();
            case "release" when args.Length == 0: return Release();
            // Two numbers mean world coordinates; any other non-empty rest falls to the next case
            // and is taken as an object path, so a path may contain spaces.
            case "click" when args.Length == 2 && Num(args[0], out float x) && Num(args[1], out float y): return Click(x, y);
            case "click" when rest.Length > 0: return Click(rest);
            case "scroll" when args.Length == 1 && Num(args[0], out float dy): return Scroll(dy);
            case "key" when args.Length == 1: return Key(args[0]);
            case "hold" when args.Length == 2 && Num(args[1], out float s): return Hold(args[0], s);
            case "button" when rest.Length > 0: return Button(rest);
            // The last word is the value and everything before the last space is the path: "slider
            // Shop Row/Slider 3" gives the path "Shop Row/Slider" and the value 3.
            case "slider" when args.Length >= 2 && Num(args[args.Length - 1], out float v):
                return Slider(rest.Substring(0, rest.LastIndexOf(' ')).Trim(), v);
            case "show" when args.Length == 0: return Show();
            case "quit" when args.Length == 0: return Quit();
            default: return "unknown command: " + line;
        }
    }

    public static string Wait(float seconds)
    {
        PlayerLoop.RunSeconds(seconds);
        return "";
    }

    public static string Move(float x, float y)
    {
        // World x and y at z = 0 are projected through the main camera into screen pixels before
        // being given to the pointer; without a main camera, nothing changes and no frame runs.
        Camera cam = Camera.main;
        if (cam == null) return "no main camera";
        Vector3 screen = cam.WorldToScreenPoint(new Vector3(x, y, 0f));
        InputHost.SetPointer(new Vector2(screen.x, screen.y));
        PlayerLoop.RunFrame();
        return "";
    }

    public static string Press()
    {
        InputHost.SetLeftButton(true);
        PlayerLoop.RunFrame();
        return "";
    }

    public static string Release()
    {
        InputHost.SetLeftButton(false);
        PlayerLoop.RunFrame();
        return "";
    }

    public static string Click(float x, float y)
    {
        // Three frames in all, one each for the move, the press and the release; if the move
        // fails, its message is returned and no button goes down.
        string moved = Move(x, y);
        if (moved.Length > 0) return moved;
        Press();
        return Release();
    }

    // Clicks the centre of the object's collider (its renderer or its position when it has none).
    public static string Click(string path)
    {
        // Only objects in active hierarchies are searched, and only a 2D collider is considered
        // before falling back to the renderer.
        Transform t = Find<Transform>(path, false);
        if (t == null) return NoMatch(path);
        Collider2D col = t.GetComponent<Collider2D>();
        Renderer rend = t.GetComponent<Renderer>();
        Vector3 p = col != null ? col.bounds.center : rend != null ? rend.bounds.center : t.position;
        return Click(p.x, p.y);
    }

    public static string Scroll(float dy)
    {
        InputHost.SetScroll(new Vector2(0f, dy));
        PlayerLoop.RunFrame();
        return "";
    }

    public static string Key(string name)
    {
        if (!TryKey(name, out Key key)) return "unknown key: " + name;
        // Down for one frame and up on the next, so code that checks for a press in one frame and
        // a release in another sees each state.
        InputHost.SetKey(key, true);
        PlayerLoop.RunFrame();
        InputHost.SetKey(key, false);
        PlayerLoop.RunFrame();
        return "";
    }

    public static string Hold(string name, float seconds)
    {
        if (!TryKey(name, out Key key)) return "unknown key: " + name;
        InputHost.SetKey(key, true);
        // The key stays down for the whole span, and one more frame runs after the release so the
        // key-up is seen.
        PlayerLoop.RunSeconds(seconds);
        InputHost.SetKey(key, false);
        PlayerLoop.RunFrame();
        return "";
    }

    // The event system's click on a uGUI Button.
    public static string Button(string path)
    {
        Button b = Find<Button>(path, false);
        // A missing button is looked up again with inactive objects included, to tell "inactive"
        // apart from "no match"; a found button is checked for anything that would block a real
        // click.
        string refused = b == null ? Unreachable<Button>(path) : Blocked(b);
        if (refused != null) return "button " + path + ": " + refused;
        // The click listeners are invoked directly, without pointer events, and then one frame
        // runs so their effects settle.
        b.onClick.Invoke();
        PlayerLoop.RunFrame();
        return "";
    }

    // The user drags a Slider to a value.
    public static string Slider(string path, float value)
    {
        Slider s = Find<Slider>(path, false);
        string refused = s == null ? Unreachable<Slider>(path) : Blocked(s);
        if (refused != null) return "slider " + path + ": " + refused;
        // Slider's value setter clamps to its range and raises onValueChanged when the value
        // changes, just as dragging does.
        s.value = value;
        PlayerLoop.RunFrame();
        return "";
    }

    public static string Show()
    {
        var lines = new List<string>();
        // FindObjectsByType leaves out inactive objects by default, and with SortMode None the
        // order within each kind is not fixed; the order of the kinds, ending with the camera
        // line, is fixed.
        foreach (TMP_Text t in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
            lines.Add("text " + PathOf(t.transform) + ": " + Flat(t.text));
        foreach (Text t in Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            lines.Add("text " + PathOf(t.transform) + ": " + Flat(t.text));
        foreach (SpriteRenderer r in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
            if (r.enabled && r.sprite != null)
                lines.Add("sprite " + PathOf(r.transform) + ": " + r.sprite.name + " at " + Pos(r.transform.position) + Look(r));
        foreach (Image i in Object.FindObjectsByType<Image>(FindObjectsSortMode.None))
            if (i.sprite != null)
                lines.Add("image " + PathOf(i.transform) + ": " + i.sprite.name
                    + (i.type == Image.Type.Filled && i.fillAmount < 1f ? " fill " + Num(i.fillAmount) : ""));
        foreach (Slider s in Object.FindObjectsByType<Slider>(FindObjectsSortMode.None))
            lines.Add("slider " + PathOf(s.transform) + ": " + Num(s.value) + " of " + Num(s.maxValue));
        foreach (LineRenderer l in Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None))
            if (l.enabled)
                lines.Add("line " + PathOf(l.transform) + ": " + l.positionCount + " points");
        foreach (ParticleSystem ps in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            if (ps.isPlaying)
                lines.Add("particles " + PathOf(ps.transform) + ": playing at " + Pos(ps.transform.position));
        foreach (Button b in Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
            lines.Add("button " + PathOf(b.transform) + ": " + (Blocked(b) ?? "interactable"));
        Camera cam = Camera.main;
        lines.Add(cam != null ? "camera at " + Pos(cam.transform.position) : "no main camera");
        return string.Join(Environment.NewLine, lines);
    }

    // OnApplicationQuit to every enabled behaviour, as Unity sends it when the player closes the game.
    public static string Quit()
    {
        foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            // The search walks from the runtime type up to, but not including, MonoBehaviour,
            // looking at methods declared on each level with no parameters and any visibility; the
            // break means only the most derived OnApplicationQuit runs, never its base one as
            // well.
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod("OnApplicationQuit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(mb, null);
                break;
            }
        }
        QuitRequested = true;
        return "";
    }

    // ── Finding objects by path: the object's name or the end of its hierarchy path (a/b) ──

    private static T Find<T>(string path, bool includeInactive) where T : Component
    {
        // The first transform whose path matches and that has a T wins; which one comes first
        // among several matches depends on the enumeration order.
        foreach (Transform t in includeInactive ? AllTransforms() : Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            if (!Matches(t, path)) continue;
            T c = t.GetComponent<T>();
            if (c != null) return c;
        }
        return null;
    }

    // Every object under a root that has an active object, inactive ones included.
    private static IEnumerable<Transform> AllTransforms()
    {
        var roots = new List<Transform>();
        foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            if (!roots.Contains(t.root)) roots.Add(t.root);
        var stack = new Stack<Transform>(roots);
        while (stack.Count > 0)
        {
            Transform t = stack.Pop();
            yield return t;
            // Children are pushed in reverse so that they pop in sibling order, giving a
            // depth-first, pre-order walk.
            for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
        }
    }

    private static string Unreachable<T>(string path) where T : Component =>
        Find<T>(path, true) != null ? "refused, it is inactive" : "no " + typeof(T).Name + " matches '" + path + "'";

    // Why the event system would not reach this control, or null when it would.
    private static string Blocked(Selectable s)
    {
        // Checked in the order a user would meet them: the control itself, then its interactable
        // flag, then the nearest enabled CanvasGroup on it or any ancestor that turns interaction
        // off.
        if (!s.isActiveAndEnabled) return "refused, it is inactive";
        if (!s.interactable) return "refused, it is not interactable";
        for (Transform p = s.transform; p != null; p = p.parent)
        {
            CanvasGroup g = p.GetComponent<CanvasGroup>();
            if (g != null && g.enabled && !g.interactable) return "refused, it is under a non-interactable CanvasGroup (" + PathOf(p) + ")";
        }
        return null;
    }

    private static bool Matches(Transform t, string path)
    {
        string full = PathOf(t);
        // "Canvas/NavRoot/Btn_Left" matches "Btn_Left", "NavRoot/Btn_Left" and the full path, but
        // not "t_Left", because the suffix has to start at a '/'.
        return full == path || full.EndsWith("/" + path, StringComparison.Ordinal);
    }

    private static string PathOf(Transform t)
    {
        string path = t.name;
        for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    private static string NoMatch(string path) => "no object matches '" + path + "'";

    private static bool TryKey(string name, out Key key)
    {
        switch (name.ToLowerInvariant())
        {
            case "esc": case "escape": key = UnityEngine.InputSystem.Key.Escape; return true;
            case "up": key = UnityEngine.InputSystem.Key.UpArrow; return true;
            case "down": key = UnityEngine.InputSystem.Key.DownArrow; return true;
            case "left": key = UnityEngine.InputSystem.Key.LeftArrow; return true;
            case "right": key = UnityEngine.InputSystem.Key.RightArrow; return true;
            case "return": key = UnityEngine.InputSystem.Key.Enter; return true;
        }
        // Names are matched to the Key enum without regard to case; IsDefined rejects numbers
        // outside the enum, and the digit check rejects numbers Enum.TryParse would accept, so "5"
        // fails and "Digit5" works. An empty name fails at TryParse before name[0] is read.
        return Enum.TryParse(name, true, out key) && Enum.IsDefined(typeof(Key), key) && !char.IsDigit(name[0]);
    }

    private static bool Num(string s, out float value) =>
        float.TryParse(s, NumberStyles.Float, Inv, out value);

    // A sprite's colour when not white, its scale when not one, its z rotation when not zero.
    private static string Look(SpriteRenderer r)
    {
        Color c = r.color;
        Vector3 scale = r.transform.localScale;
        float angle = r.transform.eulerAngles.z;
        // Euler angles come back as 0 to 360, so 350 is turned into -10 to print the smaller
        // signed turn.
        if (angle > 180f) angle -= 360f;
        return (c != Color.white ? " colour (" + Num(c.r) + ", " + Num(c.g) + ", " + Num(c.b) + ", " + Num(c.a) + ")" : "")
            + (scale != Vector3.one ? " scale " + Pos(scale) : "")
            + (Mathf.Abs(angle) >= 0.005f ? " rotation " + Num(angle) : "");
    }

    private static string Num(float v) => v.ToString("0.00", Inv);

    private static string Pos(Vector3 p) => "(" + Num(p.x) + ", " + Num(p.y) + ")";

    /// <summary>
    /// Carriage returns are dropped and line feeds become a literal \n, so each text stays on one
    /// line of output.
    /// </summary>
    private static string Flat(string text) => "\"" + (text ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";
}
