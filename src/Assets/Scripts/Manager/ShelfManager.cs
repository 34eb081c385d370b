using System.Collections.Generic;
using UnityEngine;

public class ShelfManager: MonoBehaviour
{
    [Tooltip("Запасной prefab полки. Используется ТОЛЬКО если на сцене нет ни одной готовой полки.")]
    public ShelfView shelfPrefab;
    [Header("Расстановка полок")]
    [Tooltip("Дополнительный вертикальный зазор между полками. Пользователь задаёт только его.")]
    public float shelfVerticalGap = 0.20f;
    [Tooltip("Список текущих полок. В динамическом режиме может дополняться автоматически.")]
    public List<ShelfView> shelves = new List<ShelfView>();

    [Header("Динамическое создание (Auto-Expand)")]
    [Tooltip("Разрешить игре самой создавать новые полки при нехватке места")]
    public bool isDynamicMode = true;
    [Tooltip("Базовое количество полок при старте игры")]
    public int initialShelfCount = 4;
    [Tooltip("Родительский объект, куда будут спавниться полки")]
    public Transform shelfContainer;

    private readonly Dictionary<SeriesData, ShelfView> seriesToShelf = new Dictionary<SeriesData, ShelfView>();
    private Vector3 _firstShelfAnchorLocalPos;
    private bool _anchorInitialized;

    private void Start()
    {
        CleanupNullShelves();
        ResetExistingShelvesRuntime();
        CacheFirstShelfAnchor();

        if (isDynamicMode)
        {
            InitializeDynamicShelves();
        }

        LayoutShelves();
        RebuildSeriesMapFromShelves();
    }

    // Сбрасывает runtime-состояние всех полок, уже стоящих на сцене.
    private void ResetExistingShelvesRuntime()
    {
        CleanupNullShelves();
        for (int i = 0; i < shelves.Count; i++)
        {
            if (shelves[i] != null)
            {
                shelves[i].HardResetShelfRuntime();
            }
        }
    }

    // Запоминает эталонную локальную позицию первой полки
    private void CacheFirstShelfAnchor()
    {
        if (_anchorInitialized)
        {
            return;
        }

        var source = GetCloneSource();
        _firstShelfAnchorLocalPos = source != null ? source.transform.localPosition : Vector3.zero;
        _anchorInitialized = true;
    }

    // Запускаем первоначальную генерацию полок
    private void InitializeDynamicShelves()
    {
        if (shelfContainer == null)
        {
            Debug.LogError("[ShelfManager] Не назначен контейнер для полок!");
            return;
        }

        int shelvesNeeded = initialShelfCount - shelves.Count;
        if (shelvesNeeded <= 0)
        {
            return;
        }

        for (int i = 0; i < shelvesNeeded; i++)
        {
            CreateNewShelf();
        }
    }

    // Источник клонирования для новой полки: СНАЧАЛА существующие полки сцены,
    // и только если их нет — shelfPrefab.
    private ShelfView GetCloneSource()
    {
        CleanupNullShelves();
        for (int i = 0; i < shelves.Count; i++)
        {
            if (shelves[i] != null)
            {
                return shelves[i];
            }
        }
        return shelfPrefab; // крайний случай: на сцене ни одной полки
    }

    // Метод для создания и спавна физической полки
    private ShelfView CreateNewShelf()
    {
        var source = GetCloneSource();
        if (source == null || shelfContainer == null)
        {
            Debug.LogError("[ShelfManager] Нет источника для клонирования полки (ни одной готовой полки и shelfPrefab пуст).");
            return null;
        }

        ShelfView newShelf = Instantiate(source, shelfContainer);
        newShelf.name = $"Shelf_{shelves.Count + 1}";
        // Чистая полка: клон делался с живой полки, в нём могут остаться игрушки/
        // рантайм-состояние источника — сбрасываем его.
        newShelf.HardResetShelfRuntime();
        shelves.Add(newShelf);
        return newShelf;
    }

    // Физическая высота полки в ЛОКАЛЬНЫХ единицах shelfContainer
    // (с учётом масштаба контейнера). Так шаг не «раздувается» из-за scale.
    private float GetShelfHeightLocal()
    {
        var source = GetCloneSource();
        if (source == null || source.backRenderer == null)
        {
            return 1f;
        }

        float worldHeight = source.backRenderer.bounds.size.y;
        float parentScaleY = shelfContainer != null ? shelfContainer.lossyScale.y : 1f;
        if (Mathf.Abs(parentScaleY) < 0.0001f)
        {
            parentScaleY = 1f;
        }
        return worldHeight / parentScaleY;
    }

    // ЕДИНЫЙ источник вертикального шага полок: высота физической полки
    // + чистый зазор.
    public float GetShelfStep()
    {
        return GetShelfHeightLocal() + shelfVerticalGap;
    }

    // Раскладка: каждая полка смещена ниже предыдущей на полный шаг.
    public void LayoutShelves()
    {
        CleanupNullShelves();
        CacheFirstShelfAnchor();

        float step = GetShelfStep();

        for (int i = 0; i < shelves.Count; i++)
        {
            if (shelves[i] == null) continue;

            Vector3 pos = _firstShelfAnchorLocalPos;
            pos.y -= i * step;
            shelves[i].transform.localPosition = pos;
        }
    }

    // Основной метод размещения
    public void PlaceToy(ToyData toy)
    {
        if (toy == null || toy.series == null)
        {
            return;
        }

        ShelfView targetShelf = GetOrAssignShelf(toy.series);

        if (targetShelf != null)
        {
            // Защита: серия кладётся только на СВОЮ полку.
            // Если у полки другая серия — ничего не трогаем.
            if (targetShelf.AssignedSeries != toy.series)
            {
                Debug.LogError($"[ShelfManager] PlaceToy aborted: полка '{targetShelf.gameObject.name}' назначена на '{targetShelf.AssignedSeries?.seriesName ?? "null"}', а игрушка принадлежит '{toy.series.seriesName}'.");
                return;
            }

            targetShelf.AddToy(toy);
        }
    }

    // Закрепление серии за полкой.
    // Возвращает полку этой серии: уже назначенную, пустую или новую динамическую.
    // null — места нет.
    public ShelfView EnsureShelfAssigned(SeriesData series)
    {
        if (series == null)
        {
            return null;
        }

        return GetOrAssignShelf(series);
    }

    // Возвращает полку, куда идёт игрушка данной серии.
    // Приоритет: уже существующая полка серии -> первый пустой слот -> новая полка (dynamic).
    private ShelfView GetOrAssignShelf(SeriesData series)
    {
        CleanupNullShelves();

        // 1) Уже существующая полка этой серии
        if (TryGetMappedShelf(series, out ShelfView mapped))
        {
            return mapped;
        }

        for (int i = 0; i < shelves.Count; i++)
        {
            ShelfView shelf = shelves[i];
            if (shelf != null && shelf.AssignedSeries == series)
            {
                seriesToShelf[series] = shelf;
                return shelf;
            }
        }

        // 2) Первый пустой слот
        for (int i = 0; i < shelves.Count; i++)
        {
            ShelfView shelf = shelves[i];
            if (shelf != null && shelf.AssignedSeries == null)
            {
                shelf.AssignSeries(series);
                seriesToShelf[series] = shelf;
                return shelf;
            }
        }

        // 3) Свободных слотов нет — пробуем динамический рост
        if (isDynamicMode)
        {
            ShelfView newShelf = CreateNewShelf();
            if (newShelf == null)
            {
                return null;
            }

            LayoutShelves();
            newShelf.AssignSeries(series);
            seriesToShelf[series] = newShelf;

            return newShelf;
        }

        Debug.LogWarning("[ShelfManager] Места нет, а динамический режим выключен!");
        return null;
    }
    private bool TryGetMappedShelf(SeriesData series, out ShelfView shelf)
    {
        shelf = null;

        if (!seriesToShelf.TryGetValue(series, out ShelfView mappedShelf))
        {
            return false;
        }

        if (mappedShelf == null || !shelves.Contains(mappedShelf) || mappedShelf.AssignedSeries != series)
        {
            seriesToShelf.Remove(series);
            return false;
        }

        shelf = mappedShelf;
        return true;
    }

    public void ReleaseSeries(SeriesData series)
    {
        if (series == null)
        {
            return;
        }

        seriesToShelf.Remove(series);
    }

    private void CleanupNullShelves()
    {
        for (int i = shelves.Count - 1; i >= 0; i--)
        {
            if (shelves[i] == null)
            {
                shelves.RemoveAt(i);
            }
        }

        RemoveStaleMappings();
    }

    // Убирает из кэша устаревшие записи, если выбранный series или его полка больше не валидны.
    private void RemoveStaleMappings()
    {
        if (seriesToShelf.Count == 0)
        {
            return;
        }

        List<SeriesData> staleKeys = null;
        foreach (var pair in seriesToShelf)
        {
            if (pair.Key == null || pair.Value == null || !shelves.Contains(pair.Value) || pair.Value.AssignedSeries != pair.Key)
            {
                if (staleKeys == null)
                {
                    staleKeys = new List<SeriesData>();
                }
                staleKeys.Add(pair.Key);
            }
        }

        if (staleKeys == null)
        {
            return;
        }

        for (int i = 0; i < staleKeys.Count; i++)
        {
            seriesToShelf.Remove(staleKeys[i]);
        }
    }

    // Полностью пересобирает кэш по полкам.
    private void RebuildSeriesMapFromShelves()
    {
        seriesToShelf.Clear();

        for (int i = 0; i < shelves.Count; i++)
        {
            ShelfView shelf = shelves[i];
            if (shelf == null || shelf.AssignedSeries == null || seriesToShelf.ContainsKey(shelf.AssignedSeries))
            {
                continue;
            }

            seriesToShelf.Add(shelf.AssignedSeries, shelf);
        }
    }
}
