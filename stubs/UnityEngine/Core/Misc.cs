// Stand-in for Unity (not Unity's code): Debug, Application, attributes, ScriptableObject, PlayerPrefs, Resources. See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => LogError(exception);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)CreateRaw(type);
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_Builtin = new();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_Builtin.TryGetValue((typeof(T), path), out var o))
            {
                // Instead of loading an asset, this stub creates a blank object of the requested
                // type named after the file; Unity returns its actual built-in asset.
                o = (Object)Object.CreateRaw(typeof(T));
                o.name = Path.GetFileNameWithoutExtension(path);
                s_Builtin[(typeof(T), path)] = o;
            }
            return (T)o;
        }
    }

    // Kept as "key<TAB>value" lines in $UNITY_PLAYERPREFS_PATH (default ./playerprefs.txt).
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;

        static string FilePath => Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS_PATH") is string p && p.Length > 0
            ? p : Path.Combine(Environment.CurrentDirectory, "playerprefs.txt");

        static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) s_Values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                return s_Values;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f)
            => Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Values are written to the file only when Save is called; Unity also writes PlayerPrefs
        /// to disk when the application quits.
        /// </summary>
        public static void Save()
        {
            if (s_Values == null) return;
            var lines = new List<string>();
            foreach (var kv in s_Values) lines.Add(kv.Key + "\t" + kv.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }

    public class PropertyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    public class HeaderAttribute : PropertyAttribute { public HeaderAttribute(string header) { } }
    public class TooltipAttribute : PropertyAttribute { public TooltipAttribute(string tooltip) { } }
    public class TextAreaAttribute : PropertyAttribute { public TextAreaAttribute(int minLines, int maxLines) { } }
    /// <summary>
    /// The bounds are discarded in this stub; Unity's RangeAttribute keeps them in its min and max
    /// fields.
    /// </summary>
    public class RangeAttribute : PropertyAttribute { public RangeAttribute(float min, float max) { } }
    public class MinAttribute : PropertyAttribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool m_Valid;
        internal Scene(int buildIndex, bool valid) { this.buildIndex = buildIndex; m_Valid = valid; }
        public int buildIndex { get; }
        public bool IsValid() => m_Valid;
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, Action> s_Builders = new();
        static int s_Active;
        static int? s_Pending;

        public static void RegisterScene(int buildIndex, Action build) => s_Builders[buildIndex] = build;
        public static Scene GetActiveScene() => new Scene(s_Active, true);

        // Unity loads at the end of the frame; so does this (PlayerLoop.RunFrame).
        public static void LoadScene(int sceneBuildIndex)
        {
            if (s_Builders.ContainsKey(sceneBuildIndex)) s_Pending = sceneBuildIndex;
            else Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded: no builder registered.");
        }

        internal static void RunPendingLoad()
        {
            if (s_Pending is not int index) return;
            s_Pending = null;
            foreach (var go in PlayerLoop.s_Objects.ToArray())
                if (go && go.transform.parent == null && !go.m_KeepOnLoad) go.DestroyTree();
            s_Active = index;
            try { s_Builders[index](); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static void ResetState() { s_Active = 0; s_Pending = null; }
    }
}
