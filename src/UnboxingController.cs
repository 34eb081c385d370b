/*
 * Runs one unboxing session at a time as the state sequence Idle, Packaging, BoxInspect,
 * ToyReveal, then back to Idle. StartUnboxing copies the box, toy and quality from a BoxInstance,
 * hides the shop UI, shows the unboxing root, starts the scene and layers, and waits for the
 * packaging rule's completion event. OnPackagingDone compares the hit count with the box's
 * maxDamageHits and activates inspection. Stashing or selling from BoxInspect ends the session
 * through OnToyRevealDone, which clears the state and restores the UI. Static events announce the
 * start and end of each session.
 */
using System;
using UnityEngine;

/// <summary>
/// Оркестратор процесса распаковки коробки.
/// Управляет всеми слоями и состоянием процесса.
///
/// Перед процессом вскрытия интерфейсы списка коробок и фигурок скрываются
/// (shopUiRoot + школьная навигация).
/// unboxingRoot сам является корнем распаковки и виден на время процесса.
/// </summary>
public class UnboxingController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. Any later instance destroys its own GameObject.
    /// </summary>
    public static UnboxingController Instance { get; private set; }

    public UnboxingState CurrentState { get; private set; } = UnboxingState.Idle;
    public BoxData CurrentBoxData { get; private set; }
    public ToyData CurrentToyData { get; private set; }
    public DeliveryQuality CurrentQuality { get; private set; }

    [Header("Управление сценой")]
    public BoxSceneSetup sceneSetup;
    public HiddenObjectGameRule packagingRule;

    [Header("Слои 2 и 3")]
    public BoxInspectLayer boxInspectLayer;
    public ToyRevealLayer toyRevealLayer;

    [Header("Корень режима вскрытия (показывается при старте, скрывается в конце)")]
    public GameObject unboxingRoot;

    [Header("UI скрываемый на время распаковки")]
    public GameObject shopUiRoot;
    public GameObject screenNavigationRoot;

    /// <summary>
    /// True when packaging hits exceeded the box limit. It decides how inspection is activated and
    /// the resale price in OnSellClicked.
    /// </summary>
    private bool _packagingDamaged = false;

    public static event Action<BoxInstance> OnUnboxingStarted;
    public static event Action              OnUnboxingEnded;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        Instance = this;
        // Hidden at load so the unboxing scene is visible only during a session.
        if (unboxingRoot != null) unboxingRoot.SetActive(false);
    }

    public bool StartUnboxing(BoxInstance sourceBox)
    {
        // Refuses while a session runs, and also when the box lacks data or a resolved toy; either
        // way nothing changes and false is returned.
        if (CurrentState != UnboxingState.Idle) return false;
        if (sourceBox?.BoxData == null || sourceBox.ResolvedToy == null)
            return false;

        CurrentBoxData   = sourceBox.BoxData;
        CurrentToyData   = sourceBox.ResolvedToy;
        CurrentQuality   = sourceBox.Quality;
        CurrentState     = UnboxingState.Packaging;
        _packagingDamaged = false;

        OnUnboxingStarted?.Invoke(sourceBox);

        // Скрываем UI магазина и навигацию по экранам школы
        if (shopUiRoot != null) shopUiRoot.SetActive(false);
        if (screenNavigationRoot != null) screenNavigationRoot.SetActive(false);

        // Показываем корень распаковки
        if (unboxingRoot != null) unboxingRoot.SetActive(true);

        // Прерываем предыдущий прогон если осталось что-то с прошлого вскрытия
        packagingRule?.AbortPreviousRun();

        sceneSetup?.Setup(CurrentBoxData);

        // Read before OnBoxInspectDone calls MarkSeriesOpened, so the first box of a series gets
        // false here.
        bool isSecondOpening = PlayerInventory.Instance != null
            && PlayerInventory.Instance.IsSeriesOpened(CurrentBoxData.assignedSeries);
        boxInspectLayer?.Begin(CurrentBoxData, isSecondOpening, false);
        toyRevealLayer?.Begin(CurrentToyData);

        if (packagingRule != null)
        {
            // Prefers the inspect layer's current side object and falls back to the scene's hidden
            // object.
            GameObject sideObj = boxInspectLayer?.CurrentSideObject ?? sceneSetup?.CurrentHiddenObject;
            packagingRule.PrepareForRun(sideObj);
            // OnPackagingDone removes this handler itself, so it runs once per session. Without a
            // rule, inspection starts at once as a success.
            packagingRule.OnLevelComplete += OnPackagingDone;
        }
        else
        {
            OnPackagingDone(PackagingResult.Success);
        }
        return true;
    }

    public void OnPackagingDone(PackagingResult result)
    {
        if (packagingRule != null)
            packagingRule.OnLevelComplete -= OnPackagingDone;

        CurrentState = UnboxingState.BoxInspect;
        // Example: 3 hits against maxDamageHits 2 marks the box damaged; 2 hits does not, since
        // the test is strict. A missing rule counts as 0 hits.
        int hits = packagingRule?.currentHitCount ?? 0;
        int max = CurrentBoxData?.maxDamageHits ?? 0;
        _packagingDamaged = hits > max;

        sceneSetup?.OnPackagingComplete();
        boxInspectLayer?.Activate(_packagingDamaged);
    }

    public void OnBoxOpeningStarted()
    {
        sceneSetup?.OnBoxOpeningStarted();
    }

    public void OnBoxInspectDone()
    {
        boxInspectLayer?.ForceHideAllUI();
        CurrentState = UnboxingState.ToyReveal;
        if (CurrentBoxData?.assignedSeries != null)
            PlayerInventory.Instance?.MarkSeriesOpened(CurrentBoxData.assignedSeries);

        sceneSetup?.OnToyReveal();
        // The action buttons appear only after the reveal animation calls back.
        if (toyRevealLayer != null)
            toyRevealLayer.AnimateReveal(
                () => toyRevealLayer.ShowActions(true));
    }

    /// <summary>
    /// Ends every path, whether stash, sell or a direct call. CurrentQuality keeps its last value.
    /// </summary>
    public void OnToyRevealDone()
    {
        toyRevealLayer?.ShowActions(false);

        sceneSetup?.Cleanup();
        boxInspectLayer?.Cleanup();

        CurrentState   = UnboxingState.Idle;
        CurrentBoxData = null;
        CurrentToyData = null;

        if (unboxingRoot != null) unboxingRoot.SetActive(false);
        if (shopUiRoot != null)   shopUiRoot.SetActive(true);
        if (screenNavigationRoot != null) screenNavigationRoot.SetActive(true);

        OnUnboxingEnded?.Invoke();
    }

    public void OnStashClicked()
    {
        // Stashing and selling are accepted only during BoxInspect, before OnBoxInspectDone moves
        // the session on.
        if (CurrentState != UnboxingState.BoxInspect) return;

        if (CurrentBoxData == null || CurrentToyData == null)
            return;

        // Uses the reveal layer's shelf manager, or searches the scene for one.
        ShelfManager sm = null;
        if (toyRevealLayer != null) sm = toyRevealLayer.shelfManager;
        if (sm == null)
            sm = UnityEngine.Object.FindAnyObjectByType<ShelfManager>();

        ShelfView targetShelf = sm?.EnsureShelfAssigned(CurrentBoxData.assignedSeries);

        var entry = new StashedBoxEntry
        {
            boxData      = CurrentBoxData,
            toyData      = CurrentToyData,
            toyId        = !string.IsNullOrEmpty(CurrentToyData.idInSeries)
                              ? CurrentToyData.idInSeries
                              : CurrentToyData.toyName,
            quality      = CurrentQuality,
            purchaseTime = DateTime.Now
        };

        PlayerInventory.Instance?.StashBox(entry);

        if (targetShelf != null)
            targetShelf.RefreshFromInventory();

        PlayerDebugUI.Instance?.ForceRefreshAndLog();

        OnToyRevealDone();
    }

    public void OnSellClicked()
    {
        if (CurrentState != UnboxingState.BoxInspect) return;

        if (CurrentBoxData == null)
            return;

        // A damaged package changes the resale price through the first argument.
        float sellPrice = CurrentBoxData.GetResalePrice(_packagingDamaged, false);

        PlayerInventory.Instance?.Earn(sellPrice);
        OnToyRevealDone();
    }
}

public enum UnboxingState { Idle, Packaging, BoxInspect, ToyReveal }
