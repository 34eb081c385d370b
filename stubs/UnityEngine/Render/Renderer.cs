// Stand-in for Unity (not Unity's code): renderers (sprite, mesh, line, particle) keep what is set on them; bounds in world space. See README.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private int m_SortingOrder, m_SortingLayerID;
        [SerializeField] private Material m_Material;
        [NonSerialized] private bool m_OwnMaterial;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public int sortingLayerID { get => m_SortingLayerID; set => m_SortingLayerID = value; }
        public Material sharedMaterial { get => m_Material; set { m_Material = value; m_OwnMaterial = false; } }
        // As in Unity: reading material gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                if (m_Material != null && !m_OwnMaterial) { m_Material = new Material(m_Material); m_OwnMaterial = true; }
                return m_Material;
            }
            set { m_Material = value; m_OwnMaterial = true; }
        }

        /// <summary>
        /// Renderers without an override here, such as MeshRenderer and ParticleSystemRenderer,
        /// give a zero-size box at the transform's position, whereas Unity computes their bounds
        /// from what they draw.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Axis-aligned world box around the local box's corners put through the transform.
        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 lo = local.min, hi = local.max;
            Bounds b = new Bounds(t.TransformPoint(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return b;
        }
    }

    public class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public override Bounds bounds => m_Sprite != null ? WorldBounds(transform, m_Sprite.bounds) : base.bounds;
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = new Vector3[0];
        [SerializeField] private float m_StartWidth = 0.1f, m_EndWidth = 0.1f;
        [SerializeField] private Color m_StartColor = Color.white, m_EndColor = Color.white;
        [SerializeField] private bool m_Loop, m_UseWorldSpace = true;
        [SerializeField] private LineTextureMode m_TextureMode;

        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public Color startColor { get => m_StartColor; set => m_StartColor = value; }
        public Color endColor { get => m_EndColor; set => m_EndColor = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public LineTextureMode textureMode { get => m_TextureMode; set => m_TextureMode = value; }

        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0) return base.bounds;
                Func<Vector3, Vector3> toWorld = p => m_UseWorldSpace ? p : transform.TransformPoint(p);
                Bounds b = new Bounds(toWorld(m_Positions[0]), Vector3.zero);
                foreach (Vector3 p in m_Positions) b.Encapsulate(toWorld(p));
                return b;
            }
        }
    }
}
