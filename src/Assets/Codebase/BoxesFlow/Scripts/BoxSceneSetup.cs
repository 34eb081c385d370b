using UnityEngine;

/// <summary>
/// Настраивает сцену перед спавном предмета коробки.
/// Навешивается на пустой GameObject в BoxesScreen.
/// Скрытые объекты показываются вручную в BoxClickHandler по очереди, независимо от этого скрипта.
/// </summary>
public class BoxSceneSetup : MonoBehaviour
{
    [Header("Объекты MainScreen")]
    public SpriteRenderer targetSprite;   // TargetSprite — упаковка (треугольник/квадрат)
    public SpriteRenderer targetSprite2;  // TargetSprite2 — вторая сторона упаковки
    public SpriteRenderer itemMain;       // ItemMain — левитация предмета/игрушки
    public Transform itemMainPoint;       // Pos_ItemMain — точка приёма из левитации
    
    [Header("Родитель кнопок вращения (Buttons)")]
    [Tooltip("SetActive управляется отсюда. BoxInspectLayer управляет отдельными стрелками внутри.")]
    public GameObject buttons;

    [Header("Сплайсер — сброс маски между коробками")]
    public SplineMaskSlicer slicer;

    // Ссылки на коллайдеры (кешируются в Awake, восстанавливаются для каждого нового спрайта)
    private PolygonCollider2D targetCollider;  // коллайдер TargetSprite (упаковка)
    private PolygonCollider2D itemCollider;    // коллайдер ItemMain (предмет)

    // Для перепозиционирования ItemMain после поворота
    private Vector3 itemBasePosition;

    // Текущий открываемый объект из BoxData — для фокуса камеры на нужный объект при открытии
    public GameObject CurrentHiddenObject { get; private set; }

    private void Awake()
    {
        targetCollider = targetSprite != null ? targetSprite.GetComponent<PolygonCollider2D>() : null;
        itemCollider = itemMain != null ? itemMain.GetComponent<PolygonCollider2D>() : null;
        itemBasePosition = itemMain != null ? itemMain.transform.position : Vector3.zero;

        SetPackagingVisible(false);
        if (buttons != null) buttons.SetActive(false);
    }

    /// <summary>
    /// Вызывается из BoxesFlowController.CompleteBoxGestureAndStartOpen() при каждом новом свайпе.
    /// Назначает спрайты, пересчитывает коллайдеры.
    /// Скрытые объекты НЕ показываются здесь — только в BoxClickHandler по клику.
    /// </summary>
    public void Setup(BoxData boxData)
    {
        if (boxData == null) return;

        // Сбрасываем маску от предыдущей коробки
        slicer?.ResetTarget(targetSprite);

        // TargetSprite = упаковка
        if (targetSprite != null)
        {
            targetSprite.sprite = boxData.packagingSprite;
            targetSprite.enabled = boxData.packagingSprite != null;
            RegenerateCollider(targetCollider, boxData.packagingSprite);
        }

        // TargetSprite2 = вторая сторона упаковки
        if (targetSprite2 != null)
        {
            targetSprite2.sprite = boxData.packagingSpriteBack;
            targetSprite2.enabled = boxData.packagingSpriteBack != null;
        }

        // ItemMain = первый объект из sides[0], но БЕЗ вращения (только назначение спрайта)
        TrySetupSpriteSide(boxData, sideIndex: 0);

        if (buttons != null) buttons.SetActive(false);
    }

    /// <summary>Упаковка собрана — прячем TargetSprite, показываем Buttons.</summary>
    public void OnPackagingComplete()
    {
        if (targetSprite != null) targetSprite.enabled = false;
        if (buttons != null) buttons.SetActive(true);
    }

    public void OnToyReveal()
    {
        if (targetSprite != null) targetSprite.enabled = false;
        if (buttons != null) buttons.SetActive(false);
    }

    /// <summary>
    /// Вызывается при первом клике по коробке.
    /// Прячет кнопки вращения и TargetSprite — началось открытие.
    /// </summary>
    public void OnBoxOpeningStarted()
    {
        if (targetSprite != null) targetSprite.enabled = false;
        if (buttons != null) buttons.SetActive(false);
    }

    /// <summary>
    /// Сбрасывает все объекты MainScreen до исходного состояния.
    /// Вызывается при перезапуске — коробка только что улетела, данные уже обработаны.
    /// </summary>
    public void Cleanup()
    {
        SetPackagingVisible(false);
        if (buttons != null) buttons.SetActive(false);

        // Сбрасываем спрайты и позиции
        if (targetSprite != null) { targetSprite.sprite = null; targetSprite.enabled = false; }
        if (targetSprite2 != null) { targetSprite2.sprite = null; targetSprite2.enabled = false; }

        ResetItemMain();
    }

    // ─── private ──────────────────────────────────────────────────────────────

    private void TrySetupSpriteSide(BoxData boxData, int sideIndex)
    {
        CurrentHiddenObject = null;
        if (boxData?.sides == null || sideIndex >= boxData.sides.Length) return;
        var side = boxData.sides[sideIndex];
        if (side == null) return;

        // 3D Prefab обрабатывается отдельно (не здесь)
        if (side.prefab != null)
        {
            ResetItemMain();
            return;
        }

        // 2D Sprite → ItemMain, без вращения при setup
        if (itemMain != null && side.sprite != null)
        {
            itemMain.sprite = side.sprite;
            itemMain.enabled = true;
            itemMain.transform.localRotation = Quaternion.identity;
            RegenerateCollider(itemCollider, side.sprite);
            if (itemCollider != null) itemCollider.enabled = true;
            CurrentHiddenObject = itemMain.gameObject;
            return;
        }

        ResetItemMain();
    }

    private void SetPackagingVisible(bool visible)
    {
        if (targetSprite  != null) targetSprite.enabled  = visible && targetSprite.sprite  != null;
        if (targetSprite2 != null) targetSprite2.enabled = visible && targetSprite2.sprite != null;
        if (itemMain      != null) itemMain.enabled      = visible && itemMain.sprite      != null;
    }

    private void ResetItemMain()
    {
        CurrentHiddenObject = null;
        if (itemMain == null) return;
        itemMain.sprite = null;
        itemMain.enabled = false;
        itemMain.transform.position = itemBasePosition;
        itemMain.transform.localRotation = Quaternion.identity;

        if (itemCollider != null) itemCollider.enabled = false;
    }

    private void RegenerateCollider(PolygonCollider2D col, Sprite sprite)
    {
        if (col == null) return;
        if (sprite == null) { col.enabled = false; return; }

        var vertices = new System.Collections.Generic.List<Vector2>();
        col.pathCount = sprite.GetPhysicsShapeCount();
        for (int i = 0; i < col.pathCount; i++)
        {
            vertices.Clear();
            sprite.GetPhysicsShape(i, vertices);
            col.SetPath(i, vertices);
        }
        col.enabled = true;
    }
}
