/*
 * Draws three looped outlines around a sprite's first physics shape: one on the shape itself and
 * two pushed outward by linesOffset and by twice linesOffset. Each outline is a LineRenderer with
 * a generated dash or dot texture tiled along it. InitializeOutline reads the shape and fixes its
 * winding, then creates or reuses two child renderers and copies width and sorting from the
 * component's own LineRenderer. It then computes the offset points and stores the outermost ring
 * in OuterContourWorldPoints. HideLines disables only the renderers that have been assigned.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class HiddenObjectOutline : MonoBehaviour
{
    [Header("Настройки 3-х линий")]
    public float linesOffset = 0.2f;
    
    // Масштабы текстур (тайлинг) для пунктира
    public Vector2 longDashScale = new Vector2(1f, 1f);  // Пунктир для контура 1 и 3
    public Vector2 dotDashScale = new Vector2(3f, 1f);   // Точки для контура 2

    public Color outlineColor = Color.white;

    // Ссылки на линии
    private LineRenderer _lineRenderer1;
    private LineRenderer _lineRenderer2;
    private LineRenderer _lineRenderer3;

    // Динамические материалы
    private Material _dashMaterial;
    private Material _dotMaterial;

    /// <summary>
    /// Written only when InitializeOutline runs to the end; any early return keeps the previous
    /// value, which is null before the first success. Holds the world x and y of the outermost
    /// ring, with z dropped.
    /// </summary>
    public Vector2[] OuterContourWorldPoints { get; private set; }

    public void InitializeOutline(GameObject hiddenObject)
    {
        if (hiddenObject == null) return;

        SpriteRenderer sr = hiddenObject.GetComponent<SpriteRenderer>();
        if (sr == null || sr.sprite == null) return;

        _lineRenderer1 = GetComponent<LineRenderer>();
        if (_lineRenderer1 == null) return;

        List<Vector2> shapePoints = new List<Vector2>();
        // Only shape 0 is used; any further physics shapes on the sprite are ignored.
        if (sr.sprite.GetPhysicsShapeCount() > 0) sr.sprite.GetPhysicsShape(0, shapePoints);
        else return;

        // Reversing to a positive (counterclockwise) area makes the right-hand normals below point
        // outside, so the offset rings grow instead of shrink.
        if (ComputeSignedArea(shapePoints) < 0) shapePoints.Reverse();

        _lineRenderer2 = GetOrCreateChildLineRenderer("Outline_Dot");
        _lineRenderer3 = GetOrCreateChildLineRenderer("Outline_OuterDash");

        GenerateMaterials();

        // Настройка базовых параметров (наследуем ширину и слои от Line 1)
        ApplyBaseSettings(_lineRenderer1, _dashMaterial);
        ApplyBaseSettings(_lineRenderer2, _dotMaterial);
        ApplyBaseSettings(_lineRenderer3, _dashMaterial);

        // Расчет геометрии
        Vector3[] pts1 = new Vector3[shapePoints.Count];
        Vector3[] pts2 = new Vector3[shapePoints.Count];
        Vector3[] pts3 = new Vector3[shapePoints.Count];

        for (int i = 0; i < shapePoints.Count; i++)
        {
            Vector2 current = shapePoints[i];
            // Indices wrap so the shape is treated as closed: with 4 points, i=0 takes prev from
            // index 3, and i=3 takes next from index 0.
            Vector2 prev = shapePoints[(i - 1 + shapePoints.Count) % shapePoints.Count];
            Vector2 next = shapePoints[(i + 1) % shapePoints.Count];

            Vector2 dirPrev = (current - prev).normalized;
            Vector2 dirNext = (next - current).normalized;

            // Rotates the direction 90° clockwise, so (1,0) gives (0,-1), which lies outside a
            // counterclockwise polygon.
            Vector2 normalPrev = new Vector2(dirPrev.y, -dirPrev.x);
            Vector2 normalNext = new Vector2(dirNext.y, -dirNext.x);
            Vector2 miterNormal = (normalPrev + normalNext).normalized;

            float cosTheta = Vector2.Dot(normalPrev, miterNormal);
            // Dividing by cos keeps each offset edge linesOffset away from its source edge. At a
            // square corner, cos is 0.707 and the scale is 1.414, so an offset of 0.2 moves the
            // corner about 0.283. When cos is 0.1 or less, the scale falls back to 1 instead of
            // exceeding 10.
            float miterScale = cosTheta > 0.1f ? (1f / cosTheta) : 1f;
            Vector2 miterOffset = miterNormal * (linesOffset * miterScale);

            // The offset is added before TransformPoint, so linesOffset is in the hidden object's
            // local units and scales with it. The results are world positions, matching
            // useWorldSpace in SetupLine.
            Vector3 localPos0 = hiddenObject.transform.TransformPoint(current);
            Vector3 localPos1 = hiddenObject.transform.TransformPoint(current + miterOffset);
            Vector3 localPos2 = hiddenObject.transform.TransformPoint(current + miterOffset * 2f);

            // All three rings share the flat depth of -1.
            localPos0.z = localPos1.z = localPos2.z = -1f;

            pts1[i] = localPos0;
            pts2[i] = localPos1;
            pts3[i] = localPos2;
        }

        // Применяем точки и масштабы текстур (тайлинг)
        SetupLine(_lineRenderer1, pts1, longDashScale); // Первый контур (Пунктир)
        SetupLine(_lineRenderer2, pts2, dotDashScale);  // Второй контур (Точки)
        SetupLine(_lineRenderer3, pts3, longDashScale); // Третий контур (Пунктир)

        _lineRenderer1.enabled = true;
        _lineRenderer2.enabled = true;
        _lineRenderer3.enabled = true;

        // Сохраняем 3-й контур для расчета подсказок
        OuterContourWorldPoints = new Vector2[pts3.Length];
        for (int i = 0; i < pts3.Length; i++)
        {
            OuterContourWorldPoints[i] = new Vector2(pts3[i].x, pts3[i].y);
        }
    }

    public void HideLines()
    {
        // Null checks let this run before InitializeOutline, or after it returned early.
        if (_lineRenderer1 != null) _lineRenderer1.enabled = false;
        if (_lineRenderer2 != null) _lineRenderer2.enabled = false;
        if (_lineRenderer3 != null) _lineRenderer3.enabled = false;
    }

    private void GenerateMaterials()
    {
        // Генерируем текстурку длинного пунктира: 32 пикселя видно, 32 пикселя прозрачно (ширина 64)
        if (_dashMaterial == null)
        {
            _dashMaterial = new Material(Shader.Find("Sprites/Default"));
            _dashMaterial.mainTexture = CreateLineTexture(32, 64);
        }

        // Генерируем текстурку точек (маленьких штрихов): 8 пикселей видно, 56 пикселей прозрачно (ширина 64)
        if (_dotMaterial == null)
        {
            _dotMaterial = new Material(Shader.Find("Sprites/Default"));
            _dotMaterial.mainTexture = CreateLineTexture(8, 64);
        }
    }

    // Создает текстуру dash или dot полосой нужной длины
    private Texture2D CreateLineTexture(int fillPixels, int totalPixels)
    {
        // The strip is 4 pixels tall, and Repeat wrapping lets tiling repeat the gap pattern along
        // the line.
        Texture2D tex = new Texture2D(totalPixels, 4, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Point; // Сохраняет четкость, без размытия

        Color[] pixels = new Color[totalPixels * 4];
        for (int x = 0; x < totalPixels; x++)
        {
            // Видимая часть - белая, в дальнейшем перекрасим в outlineColor через startColor/endColor
            Color col = (x < fillPixels) ? Color.white : new Color(1f, 1f, 1f, 0f);
            for (int y = 0; y < 4; y++)
            {
                // Pixels are row-major, so index = y * width + x.
                pixels[y * totalPixels + x] = col;
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    private LineRenderer GetOrCreateChildLineRenderer(string childName)
    {
        // An existing child with this name is reused, so repeated initialization adds no duplicate
        // objects.
        Transform child = transform.Find(childName);
        if (child == null)
        {
            GameObject obj = new GameObject(childName);
            obj.transform.SetParent(transform, false);
            child = obj.transform;
        }

        LineRenderer lr = child.GetComponent<LineRenderer>();
        if (lr == null)
        {
            lr = child.gameObject.AddComponent<LineRenderer>();
        }

        return lr;
    }

    private void ApplyBaseSettings(LineRenderer lr, Material mat)
    {
        lr.startWidth = _lineRenderer1.startWidth;
        lr.endWidth = _lineRenderer1.endWidth;
        lr.sortingLayerID = _lineRenderer1.sortingLayerID;
        lr.sortingOrder = _lineRenderer1.sortingOrder;
        lr.startColor = outlineColor;
        lr.endColor = outlineColor;

        // Создаем уникальный экземпляр материала, чтобы все 3 линии не перекрашивались одновременно
        lr.material = new Material(mat);
    }

    private void SetupLine(LineRenderer lr, Vector3[] pts, Vector2 texScale)
    {
        if (lr == null) return;
        
        lr.positionCount = pts.Length;
        lr.SetPositions(pts);
        // Looping joins the last point to the first, so the point arrays need no repeated closing
        // point.
        lr.loop = true;
        lr.useWorldSpace = true;
        
        // ВАЖНО: используем Tile, чтобы пунктир повторялся вдоль линии, а не растягивался
        lr.textureMode = LineTextureMode.Tile;
        // Each line has its own material copy, so this scale affects only this line. An x of 3
        // fits three texture repeats where 1 fits one, which makes the dots denser.
        lr.material.mainTextureScale = texScale;
    }

    private float ComputeSignedArea(List<Vector2> points)
    {
        float area = 0f;
        int count = points.Count;
        for (int i = 0; i < count; i++)
        {
            Vector2 p1 = points[i];
            Vector2 p2 = points[(i + 1) % count];
            // Shoelace formula. For the square (0,0),(1,0),(1,1),(0,1), the terms are 0, 1, 1, 0,
            // which sum to 2, giving an area of 1; the area is positive for counterclockwise
            // order.
            area += (p1.x * p2.y - p2.x * p1.y);
        }
        return area * 0.5f;
    }
}
