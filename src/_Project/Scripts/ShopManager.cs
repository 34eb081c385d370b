/*
 * Builds one Shop copy per company at startup, laid out horizontally, and keeps their visibility
 * and each box listing's hide and reappear cycle in step with the world order count. Start resets
 * the companies' runtime level and listing state. It then clones this Shop for every company after
 * the first and binds each CompanyPanel to its company, with OnBuyClicked as the buy handler.
 * Finally it syncs cooldowns, refreshes visibility and subscribes to WorldOrderTracker so each
 * later order repeats the sync and refresh. panelMap and shopRootMap link each company to its
 * panel and Shop object, and both the refresh and purchase paths read them.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    [Header("Компании")]
    public List<CompanyData> companies = new List<CompanyData>();

    [Header("Шаблон CompanyPanel внутри этого Shop")]
    public CompanyPanel templatePanel;

    [Header("Зона доставки")]
    public DeliveryArea deliveryArea;

    [Header("Раскладка копий Shop по горизонтали")]
    [Tooltip("Дополнительный зазор между копиями Shop по X")]
    public float shopSpacingX = 40f;

    [Tooltip("Если > 0, используется как жёсткий шаг по X вместо ширины Shop")]
    public float overrideShopStepX = 0f;

    /// <summary>
    /// Filled by BuildShopCopiesAndAssignCompanies; a company whose copy had no CompanyPanel gets
    /// no entry, so refresh and purchase skip it.
    /// </summary>
    private readonly Dictionary<CompanyData, CompanyPanel> panelMap
        = new Dictionary<CompanyData, CompanyPanel>();

    /// <summary>
    /// For companies after the first this holds the copy that gets switched on and off; for the
    /// first it holds this object, which RefreshAllShopsAndPanels never deactivates.
    /// </summary>
    private readonly Dictionary<CompanyData, GameObject> shopRootMap
        = new Dictionary<CompanyData, GameObject>();

    private readonly List<GameObject> spawnedShopClones
        = new List<GameObject>();

    /// <summary>
    /// The company shown by the original Shop; stays null when companies[0] is null.
    /// </summary>
    private CompanyData _rootCompany;

    // ------------------------------------------------------------
    private void Start()
    {
        // Any of these early returns leaves no copies built and no event subscription, so the Shop
        // stays as laid out in the scene.
        if (templatePanel == null)
        {
            Debug.LogError("[ShopManager] templatePanel не назначен.");
            return;
        }

        if (deliveryArea == null)
        {
            Debug.LogError("[ShopManager] deliveryArea не назначен.");
            return;
        }

        if (companies == null || companies.Count == 0)
        {
            Debug.LogWarning("[ShopManager] Список companies пуст.");
            return;
        }

        // Runtime state is reset first so the cooldown sync below replays every listing from its
        // unlock point instead of continuing from values left on the data objects.
        ResetRuntimeState();
        BuildShopCopiesAndAssignCompanies();

        // Taken as 0 when no tracker exists.
        int totalOrders = GetCurrentWorldOrders();
        SyncAllListingsCooldownState(totalOrders);

        RefreshAllShopsAndPanels();

        if (WorldOrderTracker.Instance != null)
        {
            // Subscribing only after the first sync means later changes arrive through
            // OnWorldOrderChanged; OnDestroy removes the same handler.
            WorldOrderTracker.Instance.OnWorldOrderAdded += OnWorldOrderChanged;
        }
        else
        {
            Debug.LogWarning("[ShopManager] WorldOrderTracker не найден.");
        }
    }

    // ------------------------------------------------------------
    private void OnDestroy()
    {
        if (WorldOrderTracker.Instance != null)
        {
            // Unsubscribing keeps the tracker from calling into this destroyed component.
            WorldOrderTracker.Instance.OnWorldOrderAdded -= OnWorldOrderChanged;
        }
    }

    // ------------------------------------------------------------
    // SPAWN CLONES / PLACE CLONES
    // ------------------------------------------------------------
    private void BuildShopCopiesAndAssignCompanies()
    {
        panelMap.Clear();
        shopRootMap.Clear();
        spawnedShopClones.Clear();
        _rootCompany = null;

        // Copies are spawned as siblings of this Shop, so a parent is required.
        Transform parent = transform.parent;
        if (parent == null)
        {
            Debug.LogError("[ShopManager] У Shop нет родителя. Копии Shop некуда спавнить.");
            return;
        }

        RectTransform rootRect = transform as RectTransform;
        bool hasRectRoot = rootRect != null;

        Vector3 baseLocalPos = transform.localPosition;
        Vector2 baseAnchoredPos = hasRectRoot ? rootRect.anchoredPosition : Vector2.zero;

        // Copy i gets sibling index rootSiblingIndex + i, which keeps the hierarchy in the same
        // order as companies.
        int rootSiblingIndex = transform.GetSiblingIndex();
        float stepX = ResolveShopStepX(rootRect);

        List<(CompanyData company, GameObject clone, CompanyPanel panel)> clones
            = new List<(CompanyData, GameObject, CompanyPanel)>();

        // ------------------------------------------------------------
        // Шаг 1. Создаём копии для companies[1..N]
        // ------------------------------------------------------------
        for (int i = 1; i < companies.Count; i++)
        {
            CompanyData company = companies[i];
            if (company == null)
            {
                Debug.LogWarning("[ShopManager] Один из элементов companies == null.");
                continue;
            }

            // Instantiate copies this whole Shop, including its ShopManager and CompanyPanel
            // child; copies are made before step 2 renames and moves the original.
            GameObject clone = Instantiate(gameObject, parent);
            clone.name = "Shop_" + company.companyName;
            clone.SetActive(true);

            // Positioning by the list index i, not by the number of copies made, leaves an empty
            // slot where a null company was skipped.
            ApplyManualShopPosition(clone.transform, i, stepX, baseLocalPos, baseAnchoredPos);
            clone.transform.SetSiblingIndex(rootSiblingIndex + i);

            ShopManager cloneManager = clone.GetComponent<ShopManager>();
            if (cloneManager != null)
            {
                // Disabling the copied ShopManager keeps its Start from running, which would
                // otherwise repeat this whole build from the copy.
                cloneManager.enabled = false;
            }

            CompanyPanel panel = clone.GetComponentInChildren<CompanyPanel>(true);
            if (panel == null)
            {
                Debug.LogError("[ShopManager] В копии Shop '" + clone.name + "' не найден CompanyPanel.");
                // A copy without a panel stays in the scene but is not registered in either map.
                continue;
            }

            spawnedShopClones.Add(clone);
            clones.Add((company, clone, panel));
        }

        // ------------------------------------------------------------
        // Шаг 2. Настраиваем оригинальный Shop под companies[0]
        // ------------------------------------------------------------
        CompanyData firstCompany = companies[0];
        if (firstCompany != null)
        {
            _rootCompany = firstCompany;

            gameObject.name = "Shop_" + firstCompany.companyName;
            ApplyManualShopPosition(transform, 0, stepX, baseLocalPos, baseAnchoredPos);

            // The original keeps templatePanel for companies[0]; each copy uses its own duplicated
            // panel.
            templatePanel.Setup(firstCompany, OnBuyClicked);

            panelMap[firstCompany] = templatePanel;
            shopRootMap[firstCompany] = gameObject;
        }

        // ------------------------------------------------------------
        // Шаг 3. Настраиваем панели копий
        // ------------------------------------------------------------
        foreach (var entry in clones)
        {
            entry.panel.Setup(entry.company, OnBuyClicked);
            panelMap[entry.company] = entry.panel;
            shopRootMap[entry.company] = entry.clone;
        }
    }

    // ------------------------------------------------------------
    private float ResolveShopStepX(RectTransform shopRect)
    {
        // A positive override wins; otherwise the step is the Shop width plus spacing, for example
        // 860 + 40 = 900.
        if (overrideShopStepX > 0f)
        {
            return overrideShopStepX;
        }

        if (shopRect != null)
        {
            return shopRect.rect.width + shopSpacingX;
        }

        // Fixed fallback used only when the Shop is not a RectTransform and no override is set.
        return 900f + shopSpacingX;
    }

    private void ApplyManualShopPosition(Transform shopTransform, int index, float stepX, Vector3 baseLocalPos, Vector2 baseAnchoredPos)
    {
        RectTransform shopRectTransform = shopTransform as RectTransform;

        if (shopRectTransform != null)
        {
            // Only X moves: index 0 sits at the base position, and index 2 with a stepX of 900
            // sits 1800 units to its right.
            shopRectTransform.anchoredPosition = new Vector2(
                baseAnchoredPos.x + (stepX * index),
                baseAnchoredPos.y
            );
        }
        else
        {
            shopTransform.localPosition = new Vector3(
                baseLocalPos.x + (stepX * index),
                baseLocalPos.y,
                baseLocalPos.z
            );
        }
    }

    // ------------------------------------------------------------
    private void ResetRuntimeState()
    {
        foreach (var company in companies)
        {
            if (company == null) continue;

            company.currentLevel = 1;
            company.currentSteps = 0;

            if (company.listings == null)
                continue;

            foreach (var listing in company.listings)
            {
                if (listing == null) continue;

                listing.cyclesCompleted = 0;
                listing.isCurrentlyHidden = false;
                // -1 marks an unset boundary; the sync treats a visible listing with a negative
                // visibleSinceWorldOrder as newly visible.
                listing.hiddenAtWorldOrder = -1;
                listing.visibleSinceWorldOrder = -1;
            }
        }
    }

    // ------------------------------------------------------------
    private int GetCurrentWorldOrders()
    {
        return WorldOrderTracker.Instance != null
            ? WorldOrderTracker.Instance.TotalWorldOrders
            : 0;
    }

    // ------------------------------------------------------------
    private bool ShouldShowCompany(CompanyData company)
    {
        // A company shows only if it is world-unlocked and has at least one world-unlocked
        // listing; the order count is read again here rather than passed in.
        if (company == null) return false;

        int totalOrders = GetCurrentWorldOrders();
        if (!company.IsWorldUnlocked(totalOrders))
            return false;

        return company.HasAnyWorldUnlockedListing(totalOrders);
    }

        // ------------------------------------------------------------
    private void RefreshAllShopsAndPanels()
    {
        foreach (var company in companies)
        {
            if (company == null) continue;

            bool shouldShow = ShouldShowCompany(company);

            if (!panelMap.TryGetValue(company, out var panel) || panel == null)
                continue;

            // исходный Shop / исходный root
            if (company == _rootCompany)
            {
                // For the original Shop only the panel is toggled, because switching off its
                // shopRootMap entry, this GameObject, would also switch off this manager.
                panel.gameObject.SetActive(shouldShow);

                if (shouldShow)
                {
                    panel.RefreshLevel();
                }

                continue;
            }

            // клоны Shop
            if (shopRootMap.TryGetValue(company, out GameObject shopRoot) && shopRoot != null)
            {
                // Copies are hidden as a whole Shop object.
                shopRoot.SetActive(shouldShow);
            }

            if (shouldShow)
            {
                panel.RefreshLevel();
            }
        }
    }

    // ------------------------------------------------------------
    private void SyncAllListingsCooldownState(int totalOrders)
    {
        foreach (var company in companies)
        {
            if (company?.listings == null)
                continue;

            foreach (var listing in company.listings)
            {
                SyncSingleListingCooldownState(listing, totalOrders);
            }
        }
    }

    // ------------------------------------------------------------
    private void SyncSingleListingCooldownState(BoxListing listing, int totalOrders)
    {
        if (listing == null)
            return;

        // A listing that is not yet unlocked is held in its initial state, so its cycle starts
        // fresh once it unlocks.
        if (!listing.IsWorldUnlocked(totalOrders))
        {
            listing.isCurrentlyHidden = false;
            listing.hiddenAtWorldOrder = -1;
            listing.visibleSinceWorldOrder = -1;
            listing.cyclesCompleted = 0;
            return;
        }

        // The first visible window is measured from availableFromWorldOrders even when the count
        // is already past it.
        if (!listing.isCurrentlyHidden && listing.visibleSinceWorldOrder < 0)
        {
            listing.visibleSinceWorldOrder = listing.availableFromWorldOrders;
        }

        bool changed = true;

        // The loop replays every hide and reappear boundary up to totalOrders in one call.
        // Example: availableFrom 10, disappearAfter 5, reappearAfter 3, cycleCount 0, totalOrders
        // 20. It hides at 15, reappears at 18 with cyclesCompleted 1, and the next hideAt of 23 is
        // beyond 20, so it ends visible.
        while (changed)
        {
            changed = false;

            if (!listing.isCurrentlyHidden)
            {
                if (listing.disappearAfterWorldOrders > 0)
                {
                    // A cycleCount of 0 means no limit; otherwise, once cyclesCompleted reaches
                    // cycleCount, the listing stays visible.
                    bool allowCycle =
                        listing.cycleCount == 0 ||
                        listing.cyclesCompleted < listing.cycleCount;

                    int hideAt = listing.visibleSinceWorldOrder + listing.disappearAfterWorldOrders;

                    if (allowCycle && totalOrders >= hideAt)
                    {
                        listing.isCurrentlyHidden = true;
                        // Boundaries are stored as the computed order numbers, not totalOrders, so
                        // the next window starts where this one ended.
                        listing.hiddenAtWorldOrder = hideAt;
                        changed = true;
                    }
                }
            }
            else
            {
                // With reappearAfterWorldOrders of 0 or less, a hidden listing stays hidden.
                if (listing.reappearAfterWorldOrders > 0)
                {
                    int showAt = listing.hiddenAtWorldOrder + listing.reappearAfterWorldOrders;

                    if (totalOrders >= showAt)
                    {
                        listing.isCurrentlyHidden = false;
                        listing.cyclesCompleted++;
                        listing.visibleSinceWorldOrder = showAt;
                        changed = true;
                    }
                }
            }
        }
    }

    // ------------------------------------------------------------
    private System.Action OnBuyClicked(BoxListing listing, CompanyData company)
    {
        // Every check runs before money is spent, and each failure returns null instead of an
        // action; the random toy is also picked before charging, so a null toy costs nothing.
        if (listing?.boxData == null)
        {
            Debug.LogError("[ShopManager] listing или boxData == null.");
            return null;
        }

        if (company == null)
        {
            Debug.LogError("[ShopManager] company == null.");
            return null;
        }

        if (PlayerInventory.Instance == null)
        {
            Debug.LogError("[ShopManager] PlayerInventory не найден.");
            return null;
        }

        if (deliveryArea == null)
        {
            Debug.LogError("[ShopManager] deliveryArea не назначен.");
            return null;
        }

        int totalOrders = GetCurrentWorldOrders();

        if (!company.IsWorldUnlocked(totalOrders))
        {
            Debug.Log("[ShopManager] Компания '" + company.companyName + "' ещё не открыта по мировому времени.");
            return null;
        }

        if (!listing.IsWorldUnlocked(totalOrders))
        {
            Debug.Log("[ShopManager] Серия '" + listing.boxData.displayName + "' ещё не открыта по мировому времени.");
            return null;
        }

        if (listing.isCurrentlyHidden)
        {
            Debug.Log("[ShopManager] Серия '" + listing.boxData.displayName + "' сейчас в cooldown и скрыта с рынка.");
            return null;
        }

        // Capacity is checked before affordability, so a full delivery area shows the subtitle
        // even when the player could not pay.
        if (!deliveryArea.CanQueueAnotherPurchase())
        {
            HeroSubtitleSystem.Show(
                "Черт. И куда я положу еще одну посылку?.. Сначала надо открыть купленные...",
                -1f,
                "delivery_no_space",
                HeroSubtitlePriority.Normal,
                true,
                true
            );

            return null;
        }

        BoxData box = listing.boxData;

        if (!PlayerInventory.Instance.CanAfford(box.basePrice))
        {
            Debug.Log("[ShopManager] Недостаточно средств.");
            return null;
        }

        if (box.assignedSeries == null)
        {
            Debug.LogError("[ShopManager] У " + box.displayName + " не назначена SeriesData.");
            return null;
        }

        ToyData toy = box.assignedSeries.GetRandomToy();
        if (toy == null)
        {
            Debug.LogWarning("[ShopManager] GetRandomToy вернул null у " + box.assignedSeries.seriesName + ".");
            return null;
        }

        // Charging, order registration and level steps happen now; only the package spawn waits
        // for the returned action.
        PlayerInventory.Instance.Spend(box.basePrice);
        PlayerInventory.Instance.RegisterOrder();
        WorldOrderTracker.Instance?.RegisterPurchase();

        // Steps are looked up at the level before AddSteps, so a purchase that levels the company
        // up is counted at the old level's rate.
        int stepsGained = listing.GetStepsForLevel(company.currentLevel);
        bool leveledUp = company.AddSteps(stepsGained);

        if (panelMap.TryGetValue(company, out var panel) && panel != null)
        {
            panel.RefreshLevel();
        }

        if (leveledUp)
        {
            Debug.Log("[ShopManager] " + company.companyName + " → Lv." + company.currentLevel);
        }

        // The lambda captures box and toy, so invoking it later spawns this purchase's package
        // with Mint quality; it does nothing if deliveryArea is null by then.
        return () =>
        {
            if (deliveryArea != null)
            {
                deliveryArea.SpawnPackage(box, toy, DeliveryQuality.Mint);
            }
        };
    }

    // ------------------------------------------------------------
    private void OnWorldOrderChanged(int totalOrders)
    {
        // Uses the count passed by the event, although ShouldShowCompany inside the refresh reads
        // the tracker again.
        SyncAllListingsCooldownState(totalOrders);
        RefreshAllShopsAndPanels();
    }

    // ------------------------------------------------------------
    public bool IsBoxCurrentlyHidden(BoxData boxData)
    {
        // Only the first listing whose boxData matches is synced and decides the answer; the
        // result is false for null input, no match or a locked listing.
        if (boxData == null)
            return false;

        int totalOrders = GetCurrentWorldOrders();

        foreach (var company in companies)
        {
            if (company?.listings == null)
                continue;

            foreach (var listing in company.listings)
            {
                if (listing == null) continue;
                if (listing.boxData != boxData) continue;

                // Syncing here brings this listing's stored state up to date even between order
                // events.
                SyncSingleListingCooldownState(listing, totalOrders);

                if (!listing.IsWorldUnlocked(totalOrders))
                    return false;

                return listing.isCurrentlyHidden;
            }
        }

        return false;
    }

    // ------------------------------------------------------------
    public bool IsSeriesCurrentlyHidden(SeriesData series)
    {
        // Matches on the box's assignedSeries; as in IsBoxCurrentlyHidden, the first matching
        // listing decides even if a later one with the same series is in a different state.
        if (series == null)
            return false;

        int totalOrders = GetCurrentWorldOrders();

        foreach (var company in companies)
        {
            if (company?.listings == null)
                continue;

            foreach (var listing in company.listings)
            {
                if (listing?.boxData?.assignedSeries != series)
                    continue;

                SyncSingleListingCooldownState(listing, totalOrders);

                if (!listing.IsWorldUnlocked(totalOrders))
                    return false;

                return listing.isCurrentlyHidden;
            }
        }

        return false;
    }
}
