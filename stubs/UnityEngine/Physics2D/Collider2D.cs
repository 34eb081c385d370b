// Stand-in for Unity (not Unity's code): 2D colliders answer point queries through their transform (no simulation). See README.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider2D : Behaviour
    {
        [SerializeField] private bool m_IsTrigger;
        [SerializeField] private Vector2 m_Offset;
        // Set once the shape was given (by hand or from the sprite), so Awake does not size it again.
        [SerializeField] private bool m_ShapeSet;

        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Vector2 offset { get => m_Offset; set { m_Offset = value; m_ShapeSet = true; } }
        protected void MarkShapeSet() => m_ShapeSet = true;

        // As Unity does when the collider is added to an object showing a sprite: fit the sprite.
        protected void Awake()
        {
            if (m_ShapeSet) return;
            SpriteRenderer sr = GetComponent<SpriteRenderer>();
            if (sr != null && sr.sprite != null) FitSprite(sr.sprite);
            m_ShapeSet = true;
        }
        protected abstract void FitSprite(Sprite sprite);

        // Point in the collider's own space (offset removed) against the shape.
        protected abstract bool LocalContains(Vector2 p);
        protected abstract IEnumerable<Vector2> LocalCorners();

        public bool OverlapPoint(Vector2 point)
        {
            if (!isActiveAndEnabled) return false;
            // Reads the transform at the moment of the call, so a moved object is hit at once; in
            // Unity, physics queries see transform changes only after they are synced to the
            // physics world.
            Vector3 local = transform.InverseTransformPoint(new Vector3(point.x, point.y, transform.position.z));
            return LocalContains(new Vector2(local.x, local.y) - m_Offset);
        }

        public Bounds bounds
        {
            get
            {
                if (!isActiveAndEnabled) return new Bounds(Vector3.zero, Vector3.zero);
                Bounds b = default;
                bool first = true;
                foreach (Vector2 c in LocalCorners())
                {
                    Vector3 w = transform.TransformPoint(new Vector3(c.x + m_Offset.x, c.y + m_Offset.y, 0f));
                    w.z = transform.position.z;
                    if (first) { b = new Bounds(w, Vector3.zero); first = false; } else b.Encapsulate(w);
                }
                return first ? new Bounds(transform.position, Vector3.zero) : b;
            }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        [SerializeField] private Vector2 m_Size = Vector2.one;

        public Vector2 size { get => m_Size; set { m_Size = value; MarkShapeSet(); } }

        protected override void FitSprite(Sprite sprite)
        {
            Bounds b = sprite.bounds;
            size = b.size;
            offset = b.center;
        }

        protected override bool LocalContains(Vector2 p) => Math.Abs(p.x) <= m_Size.x * 0.5f && Math.Abs(p.y) <= m_Size.y * 0.5f;

        protected override IEnumerable<Vector2> LocalCorners()
        {
            Vector2 h = m_Size * 0.5f;
            yield return new Vector2(-h.x, -h.y); yield return new Vector2(h.x, -h.y);
            yield return new Vector2(h.x, h.y); yield return new Vector2(-h.x, h.y);
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        [Serializable] private struct Path { public Vector2[] points; }

        // Each path's points are replaced whole, never changed in place.
        [SerializeField] private Path[] m_Paths = new Path[0];

        public int pathCount
        {
            get => m_Paths.Length;
            set
            {
                Path[] p = new Path[Math.Max(0, value)];
                for (int i = 0; i < p.Length; i++) p[i].points = i < m_Paths.Length ? m_Paths[i].points : new Vector2[0];
                m_Paths = p; MarkShapeSet();
            }
        }
        public void SetPath(int index, List<Vector2> path) => SetPath(index, (IList<Vector2>)path);
        private void SetPath(int index, IList<Vector2> path)
        {
            if (index >= m_Paths.Length) pathCount = index + 1;
            Vector2[] copy = new Vector2[path.Count];
            path.CopyTo(copy, 0);
            m_Paths[index].points = copy; MarkShapeSet();
        }

        protected override void FitSprite(Sprite sprite)
        {
            var shape = new List<Vector2>();
            pathCount = sprite.GetPhysicsShapeCount();
            for (int i = 0; i < pathCount; i++) { sprite.GetPhysicsShape(i, shape); SetPath(i, shape); }
        }

        // Even-odd rule over all paths.
        protected override bool LocalContains(Vector2 p)
        {
            bool inside = false;
            foreach (Path pa in m_Paths)
            {
                Vector2[] path = pa.points;
                for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
                {
                    Vector2 a = path[i], b = path[j];
                    if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                }
            }
            return inside;
        }

        protected override IEnumerable<Vector2> LocalCorners()
        {
            foreach (Path p in m_Paths) foreach (Vector2 v in p.points) yield return v;
        }
    }
}
