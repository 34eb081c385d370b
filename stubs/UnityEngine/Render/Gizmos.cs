// Stand-in for Unity (not Unity's code): Gizmos are editor drawing; outside the editor they draw nothing. See README.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
