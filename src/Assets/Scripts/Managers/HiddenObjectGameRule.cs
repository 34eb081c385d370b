/*
 * Runs the packaging-cutting step. PrepareForRun first calls AbortPreviousRun to clear the last
 * run, then samples points along the outline's outer contour and records the hidden sprite's shape
 * in world space. While Cut is held, Update passes each pointer move to MoveBlade and, if set, to
 * the slicer. MoveBlade marks contour points passed within cutTolerance and counts each entry into
 * the hidden shape as a hit. Once every point is marked, Complete stops the run and raises
 * OnLevelComplete.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public enum PackagingResult { Success }

/// <summary>
/// Шаг разреза упаковки: зажать кнопку и вести по внешнему контуру вокруг скрытой коробки.
/// Пройденные точки контура разрезаны; каждый заход лезвия на саму коробку — одно касание (currentHitCount).
/// Когда разрезан весь контур — OnLevelComplete(Success). Порча упаковки решается в UnboxingController.
/// </summary>
[RequireComponent(typeof(HiddenObjectOutline))]
public class HiddenObjectGameRule : MonoBehaviour
{
    /// <summary>
    /// cutTolerance is the radius for marking contour points, and half of it is the sampling step
    /// in MoveBlade.
    /// </summary>
    [Header("Разрез")]
    [Tooltip("Насколько близко к точке контура должно пройти лезвие, чтобы она считалась разрезанной")]
    public float cutTolerance = 0.2f;
    [Tooltip("Шаг точек контура вдоль линий (в мировых единицах)")]
    public float contourPointStep = 0.25f;

    [Header("Маска упаковки (необязательно)")]
    public SplineMaskSlicer slicer;

    public int currentHitCount;
    public event Action<PackagingResult> OnLevelComplete;

    private HiddenObjectOutline _outline;
    private FP_InputMap _inputMap;
    private Camera _mainCam;

    private GameObject _hiddenObject;
    /// <summary>
    /// World-space polygon of the hidden sprite. It is captured once in PrepareForRun, so later
    /// movement of the hidden object is not seen by the hit checks.
    /// </summary>
    private readonly List<Vector2> _hiddenShape = new List<Vector2>();
    private readonly List<Vector2> _contour = new List<Vector2>();
    /// <summary>
    /// Parallel to _contour, and _cutCount counts its true entries. The run completes when
    /// _cutCount reaches the array length.
    /// </summary>
    private bool[] _cut;
    private int _cutCount;
    private bool _running;
    private bool _bladeDown;
    private bool _bladeInside;
    private Vector2 _lastBladePoint;
    private int _runStartFrame;

    private void Awake()
    {
        _outline = GetComponent<HiddenObjectOutline>();
        _inputMap = new FP_InputMap();
        _mainCam = Camera.main;
    }

    private void OnEnable()
    {
        _inputMap.Enable();
        _inputMap.Player.Cut.started += OnCutStarted;
        _inputMap.Player.Cut.canceled += OnCutCanceled;
    }

    private void OnDisable()
    {
        _inputMap.Player.Cut.started -= OnCutStarted;
        _inputMap.Player.Cut.canceled -= OnCutCanceled;
        _inputMap.Disable();
        _bladeDown = false;
    }

    public void PrepareForRun(GameObject hiddenObject)
    {
        AbortPreviousRun();
        currentHitCount = 0;
        // A null object or a missing sprite returns with the run stopped, since AbortPreviousRun
        // has already cleared _running.
        SpriteRenderer sr = hiddenObject != null ? hiddenObject.GetComponent<SpriteRenderer>() : null;
        if (sr == null || sr.sprite == null)
        {
            Debug.LogWarning("[HiddenObjectGameRule] У скрытого объекта нет спрайта — контур не построить.");
            return;
        }
        _hiddenObject = hiddenObject;
        _outline.InitializeOutline(hiddenObject);

        _contour.Clear();
        Vector2[] corners = _outline.OuterContourWorldPoints;
        if (corners == null || corners.Length == 0)
        {
            Debug.LogWarning("[HiddenObjectGameRule] Нет контура вокруг скрытого объекта.");
            return;
        }
        // Each edge runs to the next corner, and the last one wraps to the first. The loop
        // variable s stops before steps, so each corner is added once, as the start of its own
        // edge. Example: corners (0,0) and (1,0) with step 0.25 give steps 4 and points at x 0,
        // 0.25, 0.5 and 0.75.
        for (int i = 0; i < corners.Length; i++)
        {
            Vector2 a = corners[i];
            Vector2 b = corners[(i + 1) % corners.Length];
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / Mathf.Max(0.01f, contourPointStep)));
            for (int s = 0; s < steps; s++) _contour.Add(Vector2.Lerp(a, b, (float)s / steps));
        }

        _hiddenShape.Clear();
        var local = new List<Vector2>();
        sr.sprite.GetPhysicsShape(0, local);
        for (int i = 0; i < local.Count; i++) _hiddenShape.Add(hiddenObject.transform.TransformPoint(local[i]));

        _cut = new bool[_contour.Count];
        _cutCount = 0;
        _bladeDown = false;
        _runStartFrame = Time.frameCount;
        _running = true;
    }

    public void AbortPreviousRun()
    {
        if (_outline != null) _outline.HideLines();
        _running = false;
        _bladeDown = false;
        _cut = null;
        _cutCount = 0;
        _contour.Clear();
    }

    private void OnCutStarted(InputAction.CallbackContext ctx)
    {
        // A press that arrives in the same frame PrepareForRun armed the run is ignored, so a
        // later press is needed to lower the blade.
        if (!_running || Time.frameCount == _runStartFrame) return;
        _bladeDown = true;
        _lastBladePoint = PointerWorld();
        _bladeInside = IsInsideHiddenObject(_lastBladePoint);
        // Штрих, начатый на коробке, — одно касание, как и заход на неё.
        if (_bladeInside) CountHit();
    }

    private void OnCutCanceled(InputAction.CallbackContext ctx)
    {
        _bladeDown = false;
    }

    private void Update()
    {
        if (!_running || !_bladeDown) return;

        Vector2 point = PointerWorld();
        if (point == _lastBladePoint) return;

        MoveBlade(_lastBladePoint, point);
        if (slicer != null) slicer.AddCutSegment(_lastBladePoint, point);
        _lastBladePoint = point;

        // This is checked after the segment is applied, so the completing segment has also been
        // passed to the slicer.
        if (_cutCount >= _cut.Length) Complete();
    }

    private void MoveBlade(Vector2 from, Vector2 to)
    {
        // Samples are at most half the tolerance apart. Example: tolerance 0.2 gives step 0.1, so
        // a 0.35 segment gives 4 samples 0.0875 apart. Sampling starts at s = 1, because from was
        // already handled as the previous end or the press point.
        float step = Mathf.Max(0.01f, cutTolerance * 0.5f);
        int samples = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / step));
        for (int s = 1; s <= samples; s++)
        {
            Vector2 p = Vector2.Lerp(from, to, (float)s / samples);

            bool inside = IsInsideHiddenObject(p);
            // Only a change from outside to inside counts, so keeping the blade on the box adds no
            // further hits.
            if (inside && !_bladeInside) CountHit();
            _bladeInside = inside;

            for (int i = 0; i < _contour.Count; i++)
            {
                if (_cut[i] || Vector2.Distance(_contour[i], p) > cutTolerance) continue;
                _cut[i] = true;
                _cutCount++;
            }
        }
    }

    private void CountHit()
    {
        currentHitCount++;
        Debug.Log($"[HiddenObjectGameRule] Касание коробки: {currentHitCount}");
    }

    private void Complete()
    {
        _outline.HideLines();
        _running = false;
        _bladeDown = false;
        Debug.Log($"[HiddenObjectGameRule] Упаковка разрезана, касаний: {currentHitCount}");
        OnLevelComplete?.Invoke(PackagingResult.Success);
    }

    /// <summary>
    /// Even-odd ray test. Each edge (j, i), including last to first, that straddles p's height and
    /// crosses to the right of p flips inside. Level edges fail the straddle check, so the division
    /// never divides by zero. Example: a unit square and p (0.5, 0.5) cross only the right edge, so
    /// p is inside. An empty shape, or an inactive or missing object, gives false.
    /// </summary>
    private bool IsInsideHiddenObject(Vector2 p)
    {
        if (_hiddenObject == null || !_hiddenObject.activeInHierarchy) return false;
        bool inside = false;
        for (int i = 0, j = _hiddenShape.Count - 1; i < _hiddenShape.Count; j = i++)
        {
            Vector2 a = _hiddenShape[i];
            Vector2 b = _hiddenShape[j];
            if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }

    private Vector2 PointerWorld()
    {
        if (_mainCam == null) _mainCam = Camera.main;
        // The screen position becomes a Vector3 with z 0, and the z of the result is dropped.
        Vector2 screenPos = _inputMap.Player.PointerPosition.ReadValue<Vector2>();
        return _mainCam.ScreenToWorldPoint(screenPos);
    }
}
