// Stand-in for Unity (not Unity's code): Camera (orthographic projection between screen pixels and the world) and Screen. See README.
using System.Reflection;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Camera : Behaviour
    {
        [SerializeField] private bool m_Orthographic = true;
        [SerializeField] private float m_OrthographicSize = 5f;

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float aspect => (float)Screen.width / Screen.height;

        // Screen pixels (0,0 bottom-left), z = distance in front of the camera. Orthographic projection;
        // the camera's scale plays no part, as in Unity.
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float halfH = m_OrthographicSize, halfW = halfH * aspect;
            Vector3 local = new Vector3((p.x / Screen.width * 2f - 1f) * halfW, (p.y / Screen.height * 2f - 1f) * halfH, p.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            float halfH = m_OrthographicSize, halfW = halfH * aspect;
            Vector3 local = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            return new Vector3((local.x / halfW + 1f) * 0.5f * Screen.width, (local.y / halfH + 1f) * 0.5f * Screen.height, local.z);
        }

        // After the frame's LateUpdate the image goes through the object's OnRenderImage effects:
        // each gets the frame and a screen-sized destination (Graphics.Blit records what it was handed).
        [System.NonSerialized] private RenderTexture m_Frame, m_Output;
        private void LateUpdate()
        {
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = null;
                for (System.Type t = mb.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(RenderTexture), typeof(RenderTexture) }, null);
                if (m == null || !mb.isActiveAndEnabled) continue;
                m_Frame ??= new RenderTexture(Screen.width, Screen.height, 24);
                m_Output ??= new RenderTexture(Screen.width, Screen.height, 24);
                m.Invoke(mb, new object[] { m_Frame, m_Output });
            }
        }
    }
}
