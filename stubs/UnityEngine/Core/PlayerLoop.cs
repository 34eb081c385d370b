// Stand-in for Unity (not Unity's code): the player loop the host drives, and Time. See README.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour owner, string method, float due)> s_Invokes = new();
        static readonly List<(Object obj, float due)> s_Destroys = new();

        public static float StepSeconds { get; } = 1f / 60f;

        // One frame: input, Start, Update, coroutines, Invoke, LateUpdate, then scene loads and end-of-frame destroys.
        public static void RunFrame()
        {
            Time.Advance(StepSeconds);
            InputHost.Apply();
            for (int pass = 0; pass < 10; pass++)
            {
                var pending = Components(c => c.m_Live && !c.m_Started);
                if (pending.Count == 0) break;
                foreach (var c in pending)
                    if (c.m_Live && !c.m_Started && !c.m_Destroyed) { c.m_Started = true; Messages.Call(c, "Start"); }
            }
            // No FixedUpdate or physics step runs in this frame; Unity runs them before Update.
            Broadcast("Update");
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (!co.m_Owner || !co.m_Owner.gameObject.activeInHierarchy) { co.m_Done = true; continue; }
                if (co.Ready) co.Advance();
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
            foreach (var inv in s_Invokes.ToArray())
            {
                if (inv.owner && Time.time < inv.due) continue;
                s_Invokes.Remove(inv);
                if (inv.owner && !Messages.Call(inv.owner, inv.method))
                    Debug.LogError($"Trying to Invoke method: {inv.owner.GetType().Name}.{inv.method} couldn't be called.");
            }
            Broadcast("LateUpdate");
            SceneManager.RunPendingLoad();
            foreach (var d in s_Destroys.ToArray())
                if (Time.time >= d.due) { s_Destroys.Remove(d); Object.DestroyNow(d.obj); }
        }

        public static void RunSeconds(float s)
        {
            int frames = (int)Math.Ceiling(s / StepSeconds - 1e-4);
            for (int i = 0; i < frames; i++) RunFrame();
        }

        // Destroys everything (kept objects too) and clears the loop's state and Time: a fresh start for tests.
        public static void Reset()
        {
            foreach (var go in s_Objects.ToArray())
                if (go && go.transform.parent == null) go.DestroyTree();
            s_Objects.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_Destroys.Clear();
            SceneManager.ResetState();
            InputHost.Reset();
            Time.Reset();
        }

        internal static void QueueDestroy(Object obj, float delay) => s_Destroys.Add((obj, Time.time + Math.Max(0f, delay)));

        static List<Component> Components(Func<Component, bool> match)
        {
            var list = new List<Component>();
            foreach (var go in s_Objects)
                foreach (var c in go.m_Components) if (match(c)) list.Add(c);
            return list;
        }

        static void Broadcast(string message)
        {
            foreach (var c in Components(c => c.m_Started && Messages.Find(c.GetType(), message) != null))
                if (c.m_Live && !c.m_Destroyed) Messages.Call(c, message);
        }
    }

    public static class Time
    {
        static double s_Time, s_Unscaled;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_Time;
        public static float unscaledTime => (float)s_Unscaled;
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            unscaledDeltaTime = step;
            // deltaTime always equals the fixed step because this stub has no time scale; Unity's
            // deltaTime follows real frame time scaled by Time.timeScale.
            deltaTime = step;
            s_Time += step;
            s_Unscaled += step;
            frameCount++;
        }

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = 0f;
            s_Time = s_Unscaled = 0;
            frameCount = 0;
        }
    }
}
