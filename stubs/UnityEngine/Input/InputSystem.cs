// Stand-in for Unity (not Unity's code): a small Input System (actions, mouse, keyboard) fed by the host. See README.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape, LeftShift, LeftCtrl,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public abstract class InputControl
    {
        /// <summary>
        /// Holds the binding form, for example &lt;Mouse&gt;/position, which TryGetControl matches
        /// against; Unity's InputControl.path gives the device path instead, for example
        /// /Mouse/position.
        /// </summary>
        public string path { get; internal set; }
        internal abstract object Value { get; }
        internal abstract bool Actuated { get; }
    }

    public class InputAction
    {
        internal static readonly List<InputAction> s_Enabled = new List<InputAction>();
        internal readonly InputControl m_Control;
        int m_PerformedFrame = -1;

        public InputActionType type { get; }
        public InputActionPhase phase { get; private set; }
        public bool enabled => phase != InputActionPhase.Disabled;

        /// <summary>
        /// Only started and canceled exist here; Unity's InputAction also raises performed, which
        /// this stub exposes only through phase and WasPerformedThisFrame.
        /// </summary>
        public event Action<CallbackContext> started, canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.type = type;
            if (binding != null && !InputHost.TryGetControl(binding, out m_Control))
                Debug.LogError($"InputAction '{name}': unknown binding '{binding}'.");
        }

        public void Enable()
        {
            // An action with no resolved control stays disabled here, so enabled stays false and
            // ReadValue gives default; Unity enables an action even when it has no bound controls.
            if (enabled || m_Control == null) return;
            phase = InputActionPhase.Waiting;
            s_Enabled.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed) Fire(canceled, InputActionPhase.Canceled);
            phase = InputActionPhase.Disabled;
            s_Enabled.Remove(this);
        }

        public TValue ReadValue<TValue>() where TValue : struct
            => enabled && m_Control.Value is TValue v ? v : default;
        public bool IsPressed() => enabled && m_Control.Actuated;
        public bool WasPerformedThisFrame() => m_PerformedFrame == Time.frameCount;

        // Called when the bound control changed at the start of a frame.
        internal void OnControlChanged()
        {
            bool on = m_Control.Actuated;
            bool button = type == InputActionType.Button || m_Control is ButtonControl;
            if (on)
            {
                if (phase == InputActionPhase.Waiting)
                {
                    if (!Fire(started, InputActionPhase.Started)) return;
                    Perform();
                }
                else if (!button) Perform();
            }
            else if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed)
            {
                if (Fire(canceled, InputActionPhase.Canceled)) phase = InputActionPhase.Waiting;
            }
        }

        void Perform()
        {
            m_PerformedFrame = Time.frameCount;
            phase = InputActionPhase.Performed;
        }

        // Returns false when a callback disabled the action.
        bool Fire(Action<CallbackContext> handlers, InputActionPhase p)
        {
            phase = p;
            if (handlers != null)
                foreach (Action<CallbackContext> h in handlers.GetInvocationList())
                {
                    try { h(default); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            return enabled;
        }

        /// <summary>
        /// Carries no data here, and every callback receives the default value; Unity's context
        /// gives the action, the control, the phase and the value.
        /// </summary>
        public struct CallbackContext { }
    }

    public class Mouse
    {
        /// <summary>
        /// Mouse.current and Keyboard.current are never null here; in Unity either one is null when
        /// no such device is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control { path = "<Mouse>/position" };
        public Vector2Control scroll { get; } = new Vector2Control { path = "<Mouse>/scroll" };
        public ButtonControl leftButton { get; } = new ButtonControl { path = "<Mouse>/leftButton" };
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                var n = k.ToString();
                m_Keys[k] = new KeyControl { path = "<Keyboard>/" + char.ToLowerInvariant(n[0]) + n.Substring(1) };
            }
        }

        public KeyControl this[Key key] => m_Keys[key];
        internal IEnumerable<KeyControl> allKeys => m_Keys.Values;
        public KeyControl upArrowKey => m_Keys[Key.UpArrow];
        public KeyControl downArrowKey => m_Keys[Key.DownArrow];
    }

    // The host is the mouse and the keyboard: state set here is applied at the start of the next frame.
    public static class InputHost
    {
        static Vector2 s_Pointer, s_Scroll;
        static bool s_Left;
        static readonly Dictionary<Key, bool> s_Keys = new Dictionary<Key, bool>();
        static Dictionary<string, InputControl> s_Paths;

        public static void SetPointer(Vector2 screenPixels) => s_Pointer = screenPixels;
        public static void SetLeftButton(bool down) => s_Left = down;
        public static void SetScroll(Vector2 delta) => s_Scroll = delta;
        public static void SetKey(Key key, bool down) => s_Keys[key] = down;

        internal static bool TryGetControl(string binding, out InputControl control)
        {
            if (s_Paths == null)
            {
                var m = Mouse.current;
                s_Paths = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase)
                {
                    [m.position.path] = m.position, [m.scroll.path] = m.scroll, [m.leftButton.path] = m.leftButton,
                };
                foreach (var k in Keyboard.current.allKeys) s_Paths[k.path] = k;
            }
            return s_Paths.TryGetValue(binding, out control);
        }

        internal static void Apply()
        {
            var changed = new HashSet<InputControl>();
            var mouse = Mouse.current;
            if (mouse.position.m_Value != s_Pointer) { mouse.position.m_Value = s_Pointer; changed.Add(mouse.position); }
            if (mouse.scroll.m_Value != s_Scroll) { mouse.scroll.m_Value = s_Scroll; changed.Add(mouse.scroll); }
            s_Scroll = Vector2.zero;
            bool leftPressed = mouse.leftButton.Set(s_Left, changed);
            foreach (var kv in s_Keys) Keyboard.current[kv.Key].Set(kv.Value, changed);
            foreach (var action in InputAction.s_Enabled.ToArray())
                if (action.enabled && changed.Contains(action.m_Control)) action.OnControlChanged();
            if (leftPressed) SendMouseDown();
        }

        // OnMouseDown goes to the object whose enabled Collider2D is under the pointer: the nearest one,
        // i.e. smallest world z, then highest SpriteRenderer sortingOrder on that object, then the first found.
        static void SendMouseDown()
        {
            var cam = Camera.main;
            if (cam == null) return;
            var p = Mouse.current.position.m_Value;
            var w = cam.ScreenToWorldPoint(new Vector3(p.x, p.y, 0f));
            Collider2D best = null;
            float bestZ = 0f;
            int bestOrder = 0;
            foreach (var c in Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None))
            {
                if (!c.OverlapPoint(new Vector2(w.x, w.y))) continue;
                float z = c.transform.position.z;
                var sr = c.GetComponent<SpriteRenderer>();
                int order = sr != null ? sr.sortingOrder : int.MinValue;
                if (best == null || z < bestZ || (z == bestZ && order > bestOrder)) { best = c; bestZ = z; bestOrder = order; }
            }
            if (best == null) return;
            foreach (var mb in best.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled) Messages.Call(mb, "OnMouseDown");
        }

        internal static void Reset()
        {
            s_Pointer = s_Scroll = Vector2.zero;
            s_Left = false;
            s_Keys.Clear();
            var m = Mouse.current;
            m.position.m_Value = m.scroll.m_Value = Vector2.zero;
            m.leftButton.m_Pressed = false;
            foreach (var k in Keyboard.current.allKeys) k.m_Pressed = false;
            InputAction.s_Enabled.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool m_Pressed;
        public bool isPressed => m_Pressed;
        public float ReadValue() => m_Pressed ? 1f : 0f;
        internal override object Value => ReadValue();
        internal override bool Actuated => m_Pressed;

        // Returns true when the button went down.
        internal bool Set(bool down, HashSet<InputControl> changed)
        {
            if (down == m_Pressed) return false;
            m_Pressed = down;
            changed.Add(this);
            return down;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        internal Vector2 m_Value;
        public Vector2 ReadValue() => m_Value;
        internal override object Value => m_Value;
        internal override bool Actuated => m_Value != Vector2.zero;
    }
}
