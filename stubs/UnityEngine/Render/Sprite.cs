// Stand-in for Unity (not Unity's code): Sprite, a rectangle of a texture with a pivot. See README.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        [SerializeField] private Rect m_Rect;
        [SerializeField] private Vector2 m_Pivot; // in pixels from the rect's bottom-left
        [SerializeField] private float m_PixelsPerUnit = 100f;

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            return new Sprite
            {
                m_Rect = rect,
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit <= 0f ? 100f : pixelsPerUnit
            };
        }

        // Local units: the rect's size / ppu, placed so that the pivot is at the origin.
        public Bounds bounds
        {
            get
            {
                Vector2 size = m_Rect.size / m_PixelsPerUnit;
                Vector2 center = (m_Rect.size * 0.5f - m_Pivot) / m_PixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        public int GetPhysicsShapeCount() => 1;

        public int GetPhysicsShape(int shapeIdx, List<Vector2> physicsShape)
        {
            if (shapeIdx != 0) throw new System.IndexOutOfRangeException("shapeIdx");
            Bounds b = bounds;
            Vector2 lo = b.min, hi = b.max;
            physicsShape.Clear();
            physicsShape.Add(new Vector2(lo.x, lo.y));
            physicsShape.Add(new Vector2(hi.x, lo.y));
            physicsShape.Add(new Vector2(hi.x, hi.y));
            physicsShape.Add(new Vector2(lo.x, hi.y));
            return 4;
        }
    }
}
