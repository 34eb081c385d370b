using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Хранит разрез упаковки: путь лезвия по спрайту упаковки, который передаёт HiddenObjectGameRule.
/// BoxSceneSetup сбрасывает его между коробками через ResetTarget.
/// </summary>
public class SplineMaskSlicer : MonoBehaviour
{
    [Header("Спрайт упаковки, по которому режем")]
    public SpriteRenderer target;

    private readonly List<Vector2> _cutPath = new List<Vector2>();

    public IReadOnlyList<Vector2> CutPath => _cutPath;

    public void ResetTarget(SpriteRenderer newTarget)
    {
        target = newTarget;
        _cutPath.Clear();
    }

    public void AddCutSegment(Vector2 from, Vector2 to)
    {
        if (_cutPath.Count == 0 || _cutPath[_cutPath.Count - 1] != from) _cutPath.Add(from);
        _cutPath.Add(to);
    }
}
