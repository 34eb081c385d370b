// Rule tests (issue 7): the rules, branches and error paths the jobs rest on, each set up small, without the scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// The stand-in's engine state is global: no two tests may run at once (this holds for the whole assembly).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RuleTests : IDisposable
{
    /// <summary>
    /// Inactive root object made fresh for each test. Template objects are parented under it so
    /// they stay inactive in hierarchy and run no behaviour until something copies them. Parcel,
    /// the box-slot side prefab and the floating-text template all park here.
    /// </summary>
    readonly Transform prefabs;

    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one. It resets the loop
    /// and seeds Random with 1, so random-driven code repeats from run to run, and only then
    /// creates the prefab root.
    /// </summary>
    public RuleTests()
    {
        PlayerLoop.Reset();
        UnityEngine.Random.InitState(1);
        prefabs = Go("Prefabs", active: false).transform;
    }

    /// <summary>
    /// Resets the loop again after each test. Tests run one at a time, so nothing built in this
    /// test is left for the next.
    /// </summary>
    public void Dispose() => PlayerLoop.Reset();

    // ─── building blocks ───

    static Sprite Spr(string name, float w = 1f, float h = 1f)
    {
        // The texture is w×100 by h×100 pixels at 100 pixels per unit, so the sprite spans w by h
        // world units with a centred pivot. With the defaults that is a 100×100 texture shown as a
        // 1×1 sprite around its origin, which the hit tests below rely on.
        var s = Sprite.Create(new Texture2D((int)(w * 100), (int)(h * 100)), new Rect(0, 0, w * 100f, h * 100f), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        return s;
    }

    static T Asset<T>(Action<T> set) where T : ScriptableObject
    {
        // The setter runs on the fresh instance before it is returned, so callers get a fully
        // configured asset in one expression.
        var a = ScriptableObject.CreateInstance<T>();
        set(a);
        return a;
    }

    static SeriesData Series(string name, params string[] ids)
    {
        // A null id leaves a null entry in toys, an empty slot that keeps later toys at their
        // index. Every other id becomes a ToyData that points back to this series.
        var s = ScriptableObject.CreateInstance<SeriesData>();
        s.seriesName = name;
        s.toys = ids.Select(id => id == null ? null : Toy(s, id)).ToArray();
        return s;
    }

    /// <summary>
    /// The toy name defaults to "Toy " plus the id, and the base price defaults to 1.
    /// </summary>
    static ToyData Toy(SeriesData s, string id, string toyName = null, float price = 1f)
        => Asset<ToyData>(t => { t.series = s; t.idInSeries = id; t.toyName = toyName ?? "Toy " + id; t.basePrice = price; });

    // Common c1, c2, an empty slot, rare r, secret s.
    static SeriesData RaritySeries()
    {
        // The null at index 2 keeps its place, so the rare toy sits at index 3 and the secret toy
        // at index 4.
        var s = Series("Rarity", "c1", "c2", null, "r", "s");
        s.toys[3].rarity = ToyRarity.Rare;
        s.toys[4].rarity = ToyRarity.Secret;
        return s;
    }

    /// <summary>
    /// Deactivating before parenting and before components are added lets callers set fields before
    /// any activation callback runs. worldPositionStays false keeps the local transform at identity
    /// under the parent.
    /// </summary>
    static GameObject Go(string name, Transform parent = null, bool active = true)
    {
        var go = new GameObject(name);
        if (!active) go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    static T Add<T>(string name, Transform parent = null) where T : Component => Go(name, parent).AddComponent<T>();

    /// <summary>
    /// The MainCamera tag makes Camera.main find this camera. At z = -10, looking down +z, it sees
    /// everything built at z = 0, so the world-to-screen conversion in Pointer works.
    /// </summary>
    static void Cam()
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.transform.position = new Vector3(0f, 0f, -10f);
        go.AddComponent<Camera>();
    }

    static void Frame() => PlayerLoop.RunFrame();
    /// <summary>
    /// Converts a world point to screen space through Camera.main, so a camera from Cam must exist
    /// first.
    /// </summary>
    static void Pointer(Vector2 world) => InputHost.SetPointer(Camera.main.WorldToScreenPoint(world));
    /// <summary>
    /// Runs a frame right after changing the button, so the press or release is seen in a frame of
    /// its own.
    /// </summary>
    static void Press(bool down) { InputHost.SetLeftButton(down); Frame(); }
    /// <summary>
    /// The frame after moving the pointer registers the position before the button goes down. Down
    /// and up then each get their own frame.
    /// </summary>
    static void Click(Vector2 world) { Pointer(world); Frame(); Press(true); Press(false); }
    /// <summary>
    /// One frame per point with the button state unchanged. A held button makes this a drag; a
    /// released one only moves the pointer.
    /// </summary>
    static void Drag(params Vector2[] points) { foreach (var p in points) { Pointer(p); Frame(); } }
    /// <summary>
    /// Calls RegisterPurchase on the tracker n times, so a WorldOrderTracker must already exist;
    /// Shop adds one.
    /// </summary>
    static void WorldOrders(int n) { for (int i = 0; i < n; i++) WorldOrderTracker.Instance.RegisterPurchase(); }
    static PlayerInventory Inventory() => Add<PlayerInventory>("Inventory");

    /// <summary>
    /// Redirects Console output while the action runs. The finally restores the previous writer
    /// even if the action throws, and all captured text comes back as one string for the warning
    /// checks.
    /// </summary>
    static string Log(Action a)
    {
        var old = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        try { a(); } finally { Console.SetOut(old); }
        return w.ToString();
    }

    // ─── SeriesData ───

    [Theory]
    [InlineData(10, 20, 0.10, 0.05)]
    [InlineData(0, 20, 0.00, 0.05)]
    public void RandomToyDropsEachRarityAtItsChanceAndCommonsShareTheRest(int rarePer, int secretPer, double rare, double secret)
    {
        // Trace for the first row: one in 10 gives 0.10 rare and one in 20 gives 0.05 secret. The
        // two commons share the remaining 0.85 at 0.425 each, and the empty slot gets nothing.
        var s = RaritySeries();
        s.rarePer = rarePer;
        s.secretPer = secretPer;
        // A fixed seed makes the 20000 draws the same on every run, so the ±0.01 tolerance cannot
        // fail by chance.
        UnityEngine.Random.InitState(42);
        const int n = 20000;
        var got = new Dictionary<string, int>();
        for (int i = 0; i < n; i++)
        {
            // Reading idInSeries on every draw means a null result, such as the empty slot, would
            // throw; the test therefore also needs every draw to return a real toy.
            string id = s.GetRandomToy().idInSeries;
            got[id] = got.GetValueOrDefault(id) + 1;
        }
        // With 0 rare and 0.05 secret, as in the second row, each common gets (1 − 0 − 0.05) / 2 =
        // 0.475.
        double common = (1 - rare - secret) / 2;
        foreach (var (id, p) in new[] { ("c1", common), ("c2", common), ("r", rare), ("s", secret) })
            Assert.InRange(got.GetValueOrDefault(id) / (double)n, p - 0.01, p + 0.01);
        Assert.Equal(n, got.Values.Sum());
    }

    /// <summary>
    /// With a box price of 15, half is 7.5 and the common price expected is 8. Rare is 8 × 3 = 24,
    /// the three common-or-rare toys, and secret is 24 × 4 = 96, the four assigned toys. A box
    /// price of 0 yields 0.
    /// </summary>
    [Theory]
    [InlineData(ToyRarity.Common, 0f, 0f)]
    [InlineData(ToyRarity.Common, 15f, 8f)]
    [InlineData(ToyRarity.Rare, 15f, 24f)]
    [InlineData(ToyRarity.Secret, 15f, 96f)]
    public void SuggestedToyPriceIsHalfTheBoxTimesCommonAndRareCountTimesToyCountForSecrets(ToyRarity rarity, float boxPrice, float expected)
    {
        // 3 common-or-rare toys and 4 assigned ones: the empty slot counts for neither.
        Assert.Equal(expected, RaritySeries().GetSuggestedToyPrice(rarity, boxPrice));
    }

    [Fact]
    public void CollectionValueSumsAssignedToysTimesFiveWithTheSellMultiplier()
    {
        var s = RaritySeries();
        // Only the four assigned slots get prices; index 2 is the null slot and must not be
        // touched.
        s.toys[0].basePrice = 1f; s.toys[1].basePrice = 2f; s.toys[3].basePrice = 3f; s.toys[4].basePrice = 4f;
        Assert.Equal(63f, s.GetCollectionValue()); // ceil(10 * 5 * 1.25)
    }

    // ─── BoxData ───

    [Theory]
    [InlineData(false, false, 12f)]
    [InlineData(true, false, 8f)]
    [InlineData(false, true, 18f)]
    [InlineData(true, true, 4f)]
    public void ResalePriceIsThreeQuartersOfBaseWithDamagedAndOffMarketMultipliers(bool damaged, bool offMarket, float expected)
    {
        // The expected values are consistent with rounding up at each step. Three quarters of 15
        // is 11.25, giving 12; 12 × 0.6 = 7.2 gives 8 when damaged; 12 × 1.5 = 18 off-market
        // sealed; and 8 × 0.5 = 4 off-market damaged.
        var b = Asset<BoxData>(x =>
        {
            x.basePrice = 15f; x.damagedMultiplier = 0.6f;
            x.offMarketSealedMultiplier = 1.5f; x.offMarketDamagedMultiplier = 0.5f;
        });
        Assert.Equal(expected, b.GetResalePrice(damaged, offMarket));
    }

    [Theory]
    [InlineData(0, false, "front")]
    [InlineData(0, true, "front-damaged")]
    [InlineData(1, true, "back")]   // damaged slot left empty
    [InlineData(2, true, "top")]    // past the damaged sides
    [InlineData(4, true, null)]     // past every side
    public void DamagedSideFallsBackToTheNormalSide(int index, bool damaged, string expected)
    {
        var b = ScriptableObject.CreateInstance<BoxData>();
        // Four normal sides whose sprite names let the assertion tell which side came back.
        b.sides = new[] { "front", "back", "top", "bottom" }.Select(n => new BoxSide { sprite = Spr(n) }).ToArray();
        // The second damaged entry has no sprite, which is what sends index 1 back to the normal
        // "back" side.
        b.damagedSides = new[] { new BoxSide { sprite = Spr("front-damaged") }, new BoxSide() };
        // The null-conditional turns "no side at all" into a null name, the last row's
        // expectation.
        Assert.Equal(expected, b.GetSide(index, damaged)?.sprite.name);
    }

    // ─── CompanyData and BoxListing ───

    [Theory]
    [InlineData(1, 3, 1, 3, false)]
    [InlineData(1, 5, 2, 0, true)]
    [InlineData(1, 16, 3, 1, true)]  // several levels at once
    [InlineData(1, 35, 4, 0, true)]  // up to the last level
    [InlineData(4, 5, 4, 0, false)]  // at the last level nothing more is counted
    public void CompanyStepsCarryOverIntoLevelsUpToTheMax(int level, int add, int newLevel, int steps, bool leveledUp)
    {
        // Levels are 1-based and the list holds the steps each level needs: 5 from 1 to 2, 10 from
        // 2 to 3, and 20 from 3 to 4. Adding 16 at level 1 spends 5 and then 10, leaving level 3
        // with 1 step. Adding 35 spends all three and ends at level 4 with 0.
        var c = Asset<CompanyData>(x => { x.stepsToNextLevel = new List<int> { 5, 10, 20 }; x.currentLevel = level; });
        Assert.Equal(leveledUp, c.AddSteps(add));
        Assert.Equal(newLevel, c.currentLevel);
        Assert.Equal(steps, c.currentSteps);
    }

    [Theory]
    [InlineData("1,2,3", 2, 2)]
    [InlineData("1,2,3", 9, 3)]  // past the list: its last value
    [InlineData("", 1, 1)]       // no list: one step
    public void ListingStepsPerPurchaseFollowTheCompanyLevel(string perLevel, int level, int expected)
    {
        // RemoveEmptyEntries turns "" into an empty list instead of passing an empty string to
        // int.Parse. That empty list is the row that expects one step. The rows also show level 2
        // reading the second entry and level 9 falling back to the last one.
        var l = new BoxListing { stepsPerPurchaseByLevel = perLevel.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList() };
        Assert.Equal(expected, l.GetStepsForLevel(level));
    }

    [Theory]
    [InlineData(3, 2, false)]
    [InlineData(3, 3, true)]
    [InlineData(-2, 0, true)]
    public void ListingIsInTheWorldFromItsWorldOrderCount(int from, int orders, bool unlocked)
    {
        // Unlocked once the count reaches the threshold: 3 orders open a listing set at 3, and a
        // negative threshold is open at 0 orders.
        Assert.Equal(unlocked, new BoxListing { availableFromWorldOrders = from }.IsWorldUnlocked(orders));
    }

    // ─── ShopManager (real shop: companies, WorldOrderTracker, RegisterPurchase) ───

    static CompanyData Company(string name, int from, params BoxListing[] listings) => Asset<CompanyData>(c =>
    {
        c.companyName = name; c.availableFromWorldOrders = from;
        c.stepsToNextLevel = new List<int> { 1, 5 }; c.listings = listings.ToList();
    });

    /// <summary>
    /// The prefab is parked under the inactive root. Its collider height is the parcel's height in
    /// the pile: 0.4 fits one cell and 0.9 is tall. Base price 10 is what a purchase costs, and the
    /// one-toy series gives the box something to hold.
    /// </summary>
    BoxData Parcel(float height, string name = "Parcel")
    {
        var prefab = Go(name, prefabs);
        prefab.AddComponent<BoxCollider2D>().size = new Vector2(1f, height);
        return Asset<BoxData>(b =>
        {
            b.displayName = name; b.description = name + " desc"; b.basePrice = 10f;
            b.packagingPrefab = prefab; b.assignedSeries = Series(name + " series", "1");
        });
    }

    BoxListing Listing(string name, int from = 0) => new BoxListing { boxData = Parcel(0.4f, name), availableFromWorldOrders = from };

    /// <summary>
    /// Built inactive so column count, column height and both anchor transforms are set before the
    /// component's activation callbacks run.
    /// </summary>
    static DeliveryArea Delivery(int columns, int perColumn)
    {
        var go = Go("Delivery", active: false);
        var d = go.AddComponent<DeliveryArea>();
        d.columnsCount = columns;
        d.maxBoxesPerColumn = perColumn;
        d.firstSlot = Go("FirstSlot").transform;
        d.pileCenter = Go("PileCenter").transform;
        go.SetActive(true);
        return d;
    }

    // Shop parent / Shop (ShopManager) / CompanyPanel [Panel/TMP_Level, ItemPanel (TMP_Description, Buy_Button)].
    static ShopManager Shop(DeliveryArea delivery, params CompanyData[] companies)
    {
        // Buying needs a world-order tracker and a player inventory. An inventory already made by
        // the test is reused so its balance is kept.
        Add<WorldOrderTracker>("WorldOrders");
        if (PlayerInventory.Instance == null) Inventory();
        // The shop sits under its own parent because the tests look up the cards and per-company
        // shop objects under that parent. It stays inactive until the templates are wired.
        var shop = Go("Shop", Go("ShopParent").transform, active: false);
        var sm = shop.AddComponent<ShopManager>();
        var panel = Go("CompanyPanel", shop.transform);
        sm.templatePanel = panel.AddComponent<CompanyPanel>();
        Add<TextMeshProUGUI>("TMP_Level", Go("Panel", panel.transform).transform);
        var item = Go("ItemPanel", panel.transform);
        sm.templatePanel.templateItemPanel = item.AddComponent<ItemPanelUI>();
        Add<TextMeshProUGUI>("TMP_Description", item.transform);
        Add<Button>("Buy_Button", item.transform);
        // Tests that pass no delivery area get a roomy 5 × 4 pile, so room never blocks a
        // purchase.
        sm.deliveryArea = delivery ?? Delivery(5, 4);
        sm.companies = companies.ToList();
        shop.SetActive(true);
        // One frame after activation lets the shop build its panels before the test reads them.
        Frame();
        return sm;
    }

    static ItemPanelUI Card(ShopManager sm, string box)
        => sm.transform.parent.GetComponentsInChildren<ItemPanelUI>(true).Single(p => p.name == "ItemPanel_" + box);

    /// <summary>
    /// Maps a card to three states. An inactive card is absent. A card whose description equals the
    /// fixed out-of-stock text is hidden. Any other card is available.
    /// </summary>
    static string CardState(ShopManager sm, string box)
    {
        var card = Card(sm, box);
        if (!card.gameObject.activeInHierarchy) return "absent";
        return card.transform.Find("TMP_Description").GetComponent<TextMeshProUGUI>().text == "Нет в наличии" ? "hidden" : "available";
    }

    [Theory]
    [InlineData(1, 1, "absent")]      // not yet in the world
    [InlineData(4, 1, "available")]
    [InlineData(5, 1, "hidden")]      // 3 orders after it appeared it leaves the market
    [InlineData(7, 1, "available")]   // 2 orders later it is back
    [InlineData(10, 1, "available")]  // its one cycle is used up: it stays
    [InlineData(10, 0, "hidden")]     // endless cycles: it leaves again
    public void ListingAppearsLeavesAndReturnsWithWorldOrdersForItsCycles(int orders, int cycles, string expected)
    {
        // Trace: the listing appears at 2 orders. It leaves 3 orders later at 5 and returns 2
        // orders after that at 7. With one cycle it stays from then on, so it is still shown at
        // 10. With endless cycles it leaves again at 7 + 3 = 10.
        var l = Listing("Cycling", from: 2);
        l.disappearAfterWorldOrders = 3; l.reappearAfterWorldOrders = 2; l.cycleCount = cycles;
        // The always-open Base listing keeps company A in the world, so only the cycling listing's
        // own state changes.
        var sm = Shop(null, Company("A", 0, Listing("Base"), l));
        WorldOrders(orders);
        Assert.Equal(expected, CardState(sm, "Cycling"));
        // The shop's own query must agree with the card: true for hidden, false for both absent
        // and available.
        Assert.Equal(expected == "hidden", sm.IsBoxCurrentlyHidden(l.boxData));
    }

    [Theory]
    [InlineData(3, 0, 2, false)]  // company not yet in the world
    [InlineData(3, 0, 3, true)]
    [InlineData(0, 3, 2, false)]  // company in the world but none of its listings
    public void CompanyShopShowsOnceItAndOneOfItsListingsAreInTheWorld(int companyFrom, int listingFrom, int orders, bool shown)
    {
        // Company A with its open listing is always shown. B is shown only once its own threshold
        // and at least one of its listings are reached.
        var sm = Shop(null, Company("A", 0, Listing("Base")), Company("B", companyFrom, Listing("New", listingFrom)));
        WorldOrders(orders);
        Assert.Equal(shown, sm.transform.parent.Find("Shop_B").gameObject.activeSelf);
    }

    [Theory]
    [InlineData(100f, false, true)]
    [InlineData(5f, false, false)]   // too little money
    [InlineData(100f, true, false)]  // no room in the pile: the hero says so
    public void BuyingNeedsMoneyAndRoomThenSpendsCountsOrdersLevelsUpAndDelivers(float money, bool pileFull, bool bought)
    {
        // The subtitle system is built before the purchase so the complaint about a full pile has
        // a place to appear.
        var hero = Subtitles();
        var inv = Inventory();
        // A new inventory holds 100, so spending 100 − money leaves exactly money: 95 is spent to
        // leave 5, and 0 to leave 100.
        inv.Spend(100f - money);
        // One column of one cell holds a single short parcel.
        var d = Delivery(1, 1);
        // Two parcels and 1.5 s of settling fill the one-cell pile and leave one waiting, so the
        // later purchase finds no room.
        if (pileFull) { d.SpawnPackage(Parcel(0.4f), null, DeliveryQuality.Mint); d.SpawnPackage(Parcel(0.4f), null, DeliveryQuality.Mint); PlayerLoop.RunSeconds(1.5f); }
        var company = Company("A", 0, Listing("Buy"));
        var sm = Shop(d, company);
        // Invokes the card's button handler directly, the way a UI click would.
        Card(sm, "Buy").transform.Find("Buy_Button").GetComponent<Button>().onClick.Invoke();
        // Gives the purchase 0.6 s to turn into a delivered parcel before checking the pile.
        PlayerLoop.RunSeconds(0.6f);
        Assert.Equal(bought ? money - 10f : money, inv.Balance);
        Assert.Equal(bought ? 1 : 0, WorldOrderTracker.Instance.TotalWorldOrders);
        Assert.Equal(bought ? 1 : 0, inv.TotalOrders);
        // Together with the empty steps-per-level list, which yields one step, and the company's
        // first threshold of 1, a purchase raises the level from 1 to 2.
        Assert.Equal(bought ? 2 : 1, company.currentLevel);
        Assert.Equal(bought ? "Lv.2" : "Lv.1", sm.GetComponentInChildren<CompanyPanel>().transform.Find("Panel/TMP_Level").GetComponent<TextMeshProUGUI>().text);
        // The pile holds something only if this purchase delivered a parcel or the pile was filled
        // beforehand.
        Assert.Equal(bought || pileFull, d.HasAnyPackages());
        // Compares the opening of the hero's fixed complaint text, which should appear only when
        // the pile was full.
        Assert.Equal(pileFull, hero.text.StartsWith("Черт. И куда я положу"));
    }

    // ─── DeliveryArea: room in the pile ───

    [Theory]
    [InlineData("", true, true)]       // nothing delivered
    [InlineData("SS", true, true)]     // one in the pile, the latest fits on top
    [InlineData("ST", true, false)]    // the latest is tall: two cells, one left
    [InlineData("SSS", false, false)]  // parcels still waiting to move in count too
    public void PileHasRoomWhileTheWaitingAndLatestParcelsStillFit(string parcels, bool settle, bool room)
    {
        // One column of two cells. A short parcel takes one cell and a tall one, at 0.9, takes
        // two.
        var d = Delivery(1, 2);
        // S spawns a 0.4 parcel and T a 0.9 one; all are mint with no extra argument.
        foreach (char c in parcels) d.SpawnPackage(Parcel(c == 'T' ? 0.9f : 0.4f), null, DeliveryQuality.Mint);
        // 1.5 s lets the spawned parcels move into the pile. Without it they stay waiting, and the
        // SSS row shows that three waiting parcels already exceed two cells.
        if (settle) PlayerLoop.RunSeconds(1.5f);
        Assert.Equal(room, d.CanQueueAnotherPurchase());
    }

    // ─── PlayerInventory ───

    [Theory]
    [InlineData(0f, 100f)]
    [InlineData(20f, 120f)]
    public void EarningAddsOnlyPositiveAmounts(float amount, float balance)
    {
        // The starting 100 is not counted as earned, so earning 20 gives a balance of 120 with 20
        // earned, and earning 0 changes neither.
        var inv = Inventory();
        inv.Earn(amount);
        Assert.Equal(balance, inv.Balance);
        Assert.Equal(balance - 100f, inv.TotalEarned);
    }

    [Theory]
    [InlineData(100f, true, 0f)]
    [InlineData(100.5f, false, 100f)]
    public void SpendingTakesTheWholeBalanceButNeverMore(float amount, bool spent, float balance)
    {
        // Spending exactly the balance succeeds and leaves 0. Going over it, even by 0.5, fails
        // and leaves the balance at 100.
        var inv = Inventory();
        Assert.Equal(spent, inv.Spend(amount));
        Assert.Equal(balance, inv.Balance);
    }

    [Theory]
    [InlineData("A1", "X", "A1", "Y", 2)]  // same id in series, other name: one key
    [InlineData("", "X", "", "X", 2)]      // no id: keyed by name
    [InlineData("A1", "X", "A2", "X", 1)]  // same name, other id: two keys
    public void ToysShareACountOnlyWhenTheirKeyMatches(string idA, string nameA, string idB, string nameB, int countA)
    {
        var inv = Inventory();
        var s = Series("S");
        // Both toys share one series, so only the id-or-name key decides whether they count
        // together. With an empty id the name becomes the key, hence two copies of X.
        var a = Toy(s, idA, nameA);
        inv.AddToy(a);
        inv.AddToy(Toy(s, idB, nameB));
        Assert.Equal(countA, inv.GetToyCount(a));
    }

    [Theory]
    [InlineData(0, false, 0)]
    [InlineData(1, true, 0)]
    [InlineData(2, true, 1)]
    public void RemovingAToyTakesOneCopyAndFailsWhenNoneIsLeft(int added, bool removed, int left)
    {
        var inv = Inventory();
        var s = Series("S", "1", "2");
        var t = s.toys[0];
        // Adding a different toy of the same series first shows that knowing the series is not
        // enough to remove an unowned toy.
        inv.AddToy(s.toys[1]);  // the series is known, this toy may not be
        // Add count 0 makes the removal fail; add count 2 leaves one copy after it.
        for (int i = 0; i < added; i++) inv.AddToy(t);
        Assert.Equal(removed, inv.RemoveToy(t));
        Assert.Equal(left, inv.GetToyCount(t));
    }

    [Theory]
    [InlineData("1", "Shark", "2", "SHARK", true)]  // same internal id, any case
    [InlineData("1", "", "1", "", true)]            // no internal id: series and id in series
    [InlineData("1", "", "2", "", false)]
    public void ToyStaysSeenAfterItIsGoneByInternalIdElseBySeriesAndId(string idA, string internalA, string idB, string internalB, bool seen)
    {
        var inv = Inventory();
        var s = Series("S");
        // The series id is what the fallback key combines with the id in series when a toy has no
        // internal id.
        s.internalId = "s1";
        var a = Toy(s, idA); a.internalId = internalA;
        var b = Toy(s, idB); b.internalId = internalB;
        inv.AddToy(a);
        // Adding and then removing leaves no copies, so the check is only about having seen a
        // matching toy: by internal id ignoring case, else by series id plus id in series.
        inv.RemoveToy(a);
        Assert.Equal(seen, inv.HasSeenToy(b));
    }

    [Theory]
    [InlineData("1,2", true)]
    [InlineData("1,1", false)]  // a double is not the missing toy
    [InlineData("", false)]
    public void SeriesIsCompleteWithOneOfEveryToyUntilItIsSold(string added, bool complete)
    {
        var inv = Inventory();
        var s = Series("S", "1", "2");
        // Ids are 1-based positions in the series. "1,1" adds the first toy twice and never the
        // second; the empty string adds nothing.
        foreach (var id in added.Split(',', StringSplitOptions.RemoveEmptyEntries)) inv.AddToy(s.toys[int.Parse(id) - 1]);
        Assert.Equal(complete, inv.IsSeriesComplete(s));
        // Clearing the series undoes completion and removes every copy, including doubles.
        inv.RemoveAllToysOfSeries(s);
        Assert.False(inv.IsSeriesComplete(s));
        Assert.Equal(0, inv.GetToyCount(s.toys[0]));
    }

    [Fact]
    public void ToyWithoutSeriesIsRefusedWithAWarning()
    {
        var inv = Inventory();
        // A toy with no series; the inventory must refuse it entirely and log a warning.
        var t = Toy(null, "1");
        Assert.Contains("[Warning]", Log(() => inv.AddToy(t)));
        Assert.Equal(0, inv.GetToyCount(t));
        Assert.False(inv.HasSeenToy(t));
    }

    [Fact]
    public void OpeningOneSeriesDoesNotOpenAnother()
    {
        var inv = Inventory();
        SeriesData a = Series("A"), b = Series("B");
        inv.MarkSeriesOpened(a);
        Assert.True(inv.IsSeriesOpened(a));
        Assert.False(inv.IsSeriesOpened(b));
        // A null series is simply not opened and does not throw.
        Assert.False(inv.IsSeriesOpened(null));
    }

    // ─── ShelfSlot ───

    [Theory]
    [InlineData("A1", "Shark", "A1")]
    [InlineData("", "Shark", "Shark")]
    public void ShelfSlotKeysAToyByIdInSeriesElseByName(string id, string name, string key)
    {
        // The slot's key needs no series; an empty id falls back to the toy name.
        Assert.Equal(key, new ShelfSlot().GetKey(Toy(null, id, name)));
    }

    [Theory]
    [InlineData(false, "1,2", false)]  // no series: nothing is kept
    [InlineData(true, "1", false)]
    [InlineData(true, "1,1", false)]   // a double is not a second toy
    [InlineData(true, "1,2", true)]
    public void ShelfSlotCollectionIsCompleteWithOneOfEveryToy(bool assigned, string added, bool complete)
    {
        var s = Series("S", "1", "2");
        // Without an assigned series the slot keeps no toys at all, which the count check
        // confirms.
        var slot = new ShelfSlot { assignedSeries = assigned ? s : null };
        // Splitting without removing empty entries is fine here because every row lists at least
        // one id.
        foreach (var id in added.Split(',')) slot.AddToy(s.toys[int.Parse(id) - 1]);
        Assert.Equal(complete, slot.IsCollectionComplete);
        // collectedToys holds one entry per distinct key, so "1,1" gives one entry and "1,2" gives
        // two.
        Assert.Equal(assigned ? added.Split(',').Distinct().Count() : 0, slot.collectedToys.Count);
    }

    [Fact]
    public void ShelfSlotRemovingTheLastCopyDropsTheKey()
    {
        var s = Series("S", "1", "2");
        var slot = new ShelfSlot { assignedSeries = s };
        // Two adds of the same toy make the count for key "1" equal to 2.
        slot.AddToy(s.toys[0]);
        slot.AddToy(s.toys[0]);
        slot.RemoveToy(s.toys[1]);  // not there: nothing happens
        slot.RemoveToy(s.toys[0]);
        // The removal of the absent toy left this count alone; one removal took it from 2 to 1.
        Assert.Equal(1, slot.collectedToys["1"]);
        slot.RemoveToy(s.toys[0]);
        // Removing the last copy deletes the key rather than leaving a zero entry.
        Assert.Empty(slot.collectedToys);
    }

    // ─── ShelfManager and its shelves ───

    static ShelfManager Shelves(bool dynamic)
    {
        // The camera is needed for clicks on the collection button, and the inventory for selling
        // and for toy placement.
        Cam();
        Inventory();
        // The manager stays inactive until its container, mode and initial count are set. The rows
        // expect two shelves up front in dynamic mode and only the one added here otherwise.
        var mgrGo = Go("ShelfManager", active: false);
        var mgr = mgrGo.AddComponent<ShelfManager>();
        mgr.shelfContainer = Go("Shelves").transform;
        mgr.isDynamicMode = dynamic;
        mgr.initialShelfCount = 2;
        var shelf = Go("Shelf", mgr.shelfContainer, active: false);
        var view = shelf.AddComponent<ShelfView>();
        view.squareTemplate = Go("Square", shelf.transform);
        view.squareTemplate.AddComponent<SpriteRenderer>().sprite = Spr("square");
        var button = Go("Collection", shelf.transform);
        // The button sits 4 units to the right of the shelf. Its 1×1 sprite and collider give the
        // click test something to hit.
        button.transform.localPosition = new Vector3(4f, 0f, 0f);
        button.AddComponent<SpriteRenderer>().sprite = Spr("button");
        button.AddComponent<BoxCollider2D>();
        view.btnAction = button.AddComponent<SceneButton>();
        mgr.shelves.Add(view);
        mgrGo.SetActive(true);
        // The manager is activated before the shelf. One frame then lets both start before any
        // shelf is assigned.
        shelf.SetActive(true);
        Frame();
        return mgr;
    }

    [Theory]
    [InlineData(true, "A", 'A', 0, 2)]    // its own shelf again
    [InlineData(true, "A", 'B', 1, 2)]    // the first empty shelf
    [InlineData(true, "AB", 'C', 2, 3)]   // all taken: a new shelf below the last
    [InlineData(false, "A", 'B', -1, 1)]  // all taken and no growing: none
    public void SeriesTakesItsShelfElseTheFirstEmptyElseANewOne(bool dynamic, string before, char series, int index, int count)
    {
        var mgr = Shelves(dynamic);
        // Three two-toy series keyed by letter, so the before string and the asked series pick
        // them by character.
        var all = "ABC".ToDictionary(c => c, c => Series(c.ToString(), "1", "2"));
        foreach (char c in before) mgr.EnsureShelfAssigned(all[c]);
        var shelf = mgr.EnsureShelfAssigned(all[series]);
        // A null shelf is reported as index -1 so one assertion covers the non-dynamic row.
        Assert.Equal(index, shelf == null ? -1 : mgr.shelves.IndexOf(shelf));
        Assert.Equal(count, mgr.shelves.Count);
        if (shelf == null) return;
        Assert.Same(all[series], shelf.AssignedSeries);
        // Shelves stack downward one step apart: a shelf at index 2 sits at y = -2 × step,
        // compared to three decimals.
        Assert.Equal(-index * mgr.GetShelfStep(), shelf.transform.localPosition.y, 3);
    }

    [Theory]
    [InlineData(2, false, 12.5f, true)]   // complete: sold at x1.25 and the shelf is released
    [InlineData(1, false, 0f, false)]     // incomplete: the button is blocked
    [InlineData(2, true, 12.5f, false)]   // a stashed box of the series keeps the shelf
    public void SellingACompleteCollectionPaysAndReleasesTheEmptiedShelf(int toys, bool stashedBox, float earned, bool released)
    {
        var mgr = Shelves(true);
        var inv = PlayerInventory.Instance;
        var s = Series("A", "1", "2");
        // The prices sum to 10, and a complete sale pays 10 × 1.25 = 12.5 on top of the starting
        // 100.
        s.toys[0].basePrice = 4f;
        s.toys[1].basePrice = 6f;
        var shelf = mgr.EnsureShelfAssigned(s);
        // A stashed box of the same series counts as unfinished business, so the shelf stays
        // assigned even after the sale.
        if (stashedBox) inv.StashBox(new StashedBoxEntry { boxData = Asset<BoxData>(b => b.assignedSeries = s) });
        // Each toy goes into both the inventory and the shelf, so inventory and shelf display
        // agree before the sale.
        for (int i = 0; i < toys; i++) { inv.AddToy(s.toys[i]); mgr.PlaceToy(s.toys[i]); }
        // Clicks the collection button at its world position through the simulated pointer.
        Click(shelf.btnAction.transform.position);
        Assert.Equal(100f + earned, inv.Balance);
        Assert.Equal(released, shelf.AssignedSeries == null);
        // A fresh series takes this exact shelf only if the sale released it; otherwise it gets
        // another shelf.
        Assert.Equal(released, mgr.EnsureShelfAssigned(Series("B", "1")) == shelf);
    }

    // ─── HeroSubtitleSystem ───

    static TextMeshProUGUI Subtitles()
    {
        // Built inactive so the text field is set before the system activates and registers
        // itself.
        var go = Go("Hero", active: false);
        var hero = go.AddComponent<HeroSubtitleSystem>();
        hero.subtitleText = go.AddComponent<TextMeshProUGUI>();
        go.SetActive(true);
        return hero.subtitleText;
    }

    // Lines shown one after another while frames run (blank gaps left out).
    static List<string> Watch(TMP_Text text, float seconds)
    {
        var seen = new List<string> { text.text };
        // Runs seconds × 60 frames and records the text only when it changes. seen[^1] is the last
        // recorded line.
        for (int i = 0; i < seconds * 60; i++) { Frame(); if (text.text != seen[^1]) seen.Add(text.text); }
        return seen.Where(s => s != "").ToList();
    }

    // Calls "text key priority[!]": key "-" is none, priority N/T/C, "!" interrupts; each line lasts 1 s.
    [Theory]
    [InlineData("A k N;B k N", "A")]             // the key is showing: dropped
    [InlineData("A a N;B k N;C k N", "A,B")]     // the key is waiting: dropped
    [InlineData("N - N;T - T;C - C", "C,T,N")]   // higher priority replaces at once; the displaced line waits first
    [InlineData("A - T;B - N!", "B")]            // interrupt replaces at once
    [InlineData("A - T;B - N", "A,B")]           // otherwise it waits its turn
    [InlineData("A - C;N - N;T - T", "A,T,N")]   // and waits ahead of lower priorities
    public void HeroLinesDropRepeatedKeysReplaceByPriorityOrInterruptElseWait(string calls, string shown)
    {
        var text = Subtitles();
        foreach (var call in calls.Split(';'))
        {
            var p = call.Split(' ');
            // The priority letter is the first character of the third field. Anything other than C
            // or T is Normal.
            var priority = p[2][0] == 'C' ? HeroSubtitlePriority.Critical : p[2][0] == 'T' ? HeroSubtitlePriority.Tech : HeroSubtitlePriority.Normal;
            // A key of "-" means no key, and a trailing "!" asks for an interrupt.
            HeroSubtitleSystem.Show(p[0], 1f, p[1] == "-" ? null : p[1], priority, p[2].EndsWith("!"));
        }
        // The first expected line must be on screen at once, before any frame has run.
        Assert.Equal(shown.Split(',')[0], text.text);
        // Trace for "N - N;T - T;C - C": N shows, T replaces it and N waits, then C replaces T and
        // T waits ahead of N. Over 5 s the screen shows C, T, N.
        Assert.Equal(shown, string.Join(",", Watch(text, 5f)));
        // Once every queued line has run its second, the text is left blank.
        Assert.Equal("", text.text);
    }

    [Theory]
    [InlineData(2f, 5, 2f)]
    [InlineData(-1f, 5, 1.5f)]   // no duration: the minimum
    [InlineData(-1f, 50, 3f)]    // no duration: 0.06 s a letter
    public void HeroLineStaysItsDurationElseAReadingTimeByLength(float duration, int length, float seconds)
    {
        var text = Subtitles();
        HeroSubtitleSystem.Show(new string('a', length), duration);
        // Checks 0.05 s before the expected end and 0.05 s after it. For 50 letters at 0.06 s each
        // that is 3 s; 5 letters would take 0.3 s, so the 1.5 s minimum applies.
        PlayerLoop.RunSeconds(seconds - 0.05f);
        Assert.Equal(length, text.text.Length);
        PlayerLoop.RunSeconds(0.1f);
        Assert.Equal("", text.text);
    }

    [Fact]
    public void TypedHeroLineAppearsLetterByLetterThenStaysItsDuration()
    {
        var text = Subtitles();
        HeroSubtitleSystem.Show("abcdefghij", 1f, typewriter: true);
        // Typing starts empty; nothing is shown before a frame runs.
        Assert.Equal("", text.text);
        // 0.11 s at 40 letters a second is 4.4 letters, of which 4 are shown.
        PlayerLoop.RunSeconds(0.11f);  // 40 letters a second
        Assert.Equal("abcd", text.text);
        // At 1.21 s the line is complete: 10 letters take 0.25 s, then the 1 s duration is still
        // running until 1.25 s.
        PlayerLoop.RunSeconds(1.1f);   // 0.25 s of typing, then 1 s
        Assert.Equal("abcdefghij", text.text);
        PlayerLoop.RunSeconds(0.1f);
        Assert.Equal("", text.text);
    }

    [Fact]
    public void HeroLineWithoutSubtitleSystemOnlyWarns()
    {
        // No subtitle system exists in this test, so the call can only log a warning that includes
        // the line.
        string log = Log(() => HeroSubtitleSystem.Show("hello"));
        Assert.Contains("[Warning]", log);
        Assert.Contains("hello", log);
    }

    // ─── ToyRevealLayer: the hero's line on a revealed toy ───

    [Theory]
    [InlineData("b", true)]      // the toy the collection still lacks
    [InlineData("a,b", false)]   // a repeat in a collection already complete
    public void RevealedToyGetsACompletionLineOnlyWhenItIsTheMissingOne(string owned, bool completion)
    {
        Inventory();
        Subtitles();
        var s = Series("S", "a", "b");
        // Owning only b makes a the missing toy. Owning both makes revealing a a repeat in a
        // complete collection.
        foreach (var id in owned.Split(',')) PlayerInventory.Instance.AddToy(s.toys.First(t => t.idInSeries == id));
        var layer = Add<ToyRevealLayer>("Reveal");
        layer.repeatedCommentChanceDivisor = 1;
        // The layer starts on toy a, the first toy of the series.
        layer.Begin(s.toys[0]);
        // Captures the log while the reveal runs, because the hero line reaches the log with the
        // subtitle system's tag.
        string log = Log(() => layer.AnimateReveal(null));
        // Reads every public field whose name starts with collectionCompleteLine by reflection, so
        // the check covers however many such lines the layer has.
        var lines = typeof(ToyRevealLayer).GetFields().Where(f => f.Name.StartsWith("collectionCompleteLine")).Select(f => (string)f.GetValue(layer));
        Assert.Contains("[HeroSubtitleSystem] ", log);
        // A line is logged in both rows, but one of the completion lines appears only when the
        // revealed toy was the missing one.
        Assert.Equal(completion, lines.Any(l => log.Contains("[HeroSubtitleSystem] " + l)));
    }

    // ─── HiddenObjectGameRule: the packaging cut ───

    static GameObject HiddenBox()
    {
        var box = Go("HiddenBox");
        // With Spr's defaults the box spans -0.5 to 0.5 on both axes.
        box.AddComponent<SpriteRenderer>().sprite = Spr("box");  // 1 x 1 around the origin
        return box;
    }

    /// <summary>
    /// The world-space outer contour of the prepared box. The tests use its first four points as
    /// the corners walked around the outline.
    /// </summary>
    static Vector2[] Outline(HiddenObjectGameRule rule) => rule.GetComponent<HiddenObjectOutline>().OuterContourWorldPoints;

    [Fact]
    public void DragAllAroundTheOutlineCompletesTheCutOnce()
    {
        Cam();
        var box = HiddenBox();
        var rule = Add<HiddenObjectGameRule>("Cut");
        int done = 0;
        rule.OnLevelComplete += _ => done++;
        rule.PrepareForRun(box);
        var c = Outline(rule);
        // The blade goes down on the first contour point after the pointer has been registered
        // there.
        Pointer(c[0]); Frame(); Press(true);
        // Three sides of the four are traced here.
        Drag(c[1], c[2], c[3]);
        Assert.Equal(0, done);  // three sides of four
        // Passing c[0] closes the loop, and c[1], c[2] carry past it; the cut must still complete
        // only once.
        Drag(c[0], c[1], c[2]);
        Assert.Equal(1, done);
        // The hit count reads 0 after a completed cut.
        Assert.Equal(0, rule.currentHitCount);
    }

    [Fact]
    public void PressThatStartsTheCutRunDoesNotCut()
    {
        Cam();
        var box = HiddenBox();
        HiddenObjectGameRule rule = null;
        bool started = false;
        // Heard before the rule's own press: the run starts in the frame of this press, as a click on a parcel does.
        var starter = new InputAction("StartRun", InputActionType.Button, "<Mouse>/leftButton");
        // The flag limits run preparation to the first press; the later press must not re-prepare
        // the box.
        starter.started += _ => { if (!started) { started = true; rule.PrepareForRun(box); } };
        starter.Enable();
        rule = Add<HiddenObjectGameRule>("Cut");
        int done = 0;
        rule.OnLevelComplete += _ => done++;
        // The press starts just outside the 1×1 box, at (-0.9, -0.9).
        Pointer(new Vector2(-0.9f, -0.9f)); Frame(); Press(true);
        var c = Outline(rule);
        // A full lap and more, all from the press that started the run, must not complete a cut.
        Drag(c[1], c[2], c[3], c[0], c[1]);
        Assert.Equal(0, done);
        // Releasing and pressing again, each in its own frame, gives the rule a press of its own.
        Press(false); Press(true);  // a new press cuts
        Drag(c[2], c[3], c[0], c[1]);
        Assert.Equal(1, done);
    }

    [Theory]
    [InlineData(2, -1.5f, 0f, 1.5f, 0f, -1.5f, 0f)]               // in and out twice: each entry is a hit
    [InlineData(1, -1.5f, 0f, 0f, 0f, 0.3f, 0.3f, -0.3f, 0.2f)]   // moving about inside adds none
    [InlineData(1, 0f, 0f, 0.3f, 0.3f, -1.5f, 0f)]                // pressed on the box: one hit, leaving it none
    public void EachEntryOfTheBladeIntoTheBoxCountsOneHit(int hits, params float[] xy)
    {
        // The first x, y pair is where the blade goes down and each later pair is one frame of
        // drag. Only the count of entries into the 1×1 box is checked.
        Cam();
        var box = HiddenBox();
        var rule = Add<HiddenObjectGameRule>("Cut");
        rule.PrepareForRun(box);
        // In the first row neither -1.5 nor 1.5 lies inside the box, so its two hits come from the
        // paths crossing the box between frames, not from sampled points inside it.
        Pointer(new Vector2(xy[0], xy[1])); Frame(); Press(true);
        for (int i = 2; i < xy.Length; i += 2) Drag(new Vector2(xy[i], xy[i + 1]));
        Assert.Equal(hits, rule.currentHitCount);
    }

    // ─── ToySlotView ───

    class SlotParts { public ToySlotView view; public SceneButton sell; public TextMeshPro price, badge; public GameObject overlay; }

    static SlotParts Slot(bool countWhenSingle = true)
    {
        Cam();
        // Inactive until every part is wired into the view, so its activation sees the finished
        // slot.
        var go = Go("Slot", active: false);
        var p = new SlotParts { view = go.AddComponent<ToySlotView>() };
        var sell = Go("Sell", go.transform);
        // The sell button sits 2 units right of the slot. Its 1×1 sprite and collider span x 1.5
        // to 2.5, which the hit test relies on.
        sell.transform.localPosition = new Vector3(2f, 0f, 0f);
        sell.AddComponent<SpriteRenderer>().sprite = Spr("sell");
        sell.AddComponent<BoxCollider2D>();
        p.view.sellButton = p.sell = sell.AddComponent<SceneButton>();
        p.view.priceLabel = p.price = Add<TextMeshPro>("Price", go.transform);
        p.view.countBadge = p.badge = Add<TextMeshPro>("Badge", go.transform);
        p.view.emptyOverlay = p.overlay = Go("Empty", go.transform);
        p.view.showCountWhenSingle = countWhenSingle;
        go.SetActive(true);
        return p;
    }

    static ToyData SlotToy(float price = 5f, bool sprite = true)
    {
        // The toy has no series, and its sprite is optional so tests can check the no-sprite case.
        var t = Toy(null, "1", price: price);
        if (sprite) t.toySprite = Spr("toy");
        return t;
    }

    [Theory]
    [InlineData(true, 1, true)]
    [InlineData(false, 1, false)]  // nothing to draw
    [InlineData(true, 0, false)]
    public void SlotShowsTheToyOnlyWhenItHasOneAndASprite(bool sprite, int count, bool shown)
    {
        var s = Slot();
        // Setup receives no sell callback here; only visibility is checked.
        s.view.Setup(SlotToy(sprite: sprite), null);
        s.view.SetCount(count);
        // The icon must show only for a toy with a sprite and a count above 0, with the empty
        // overlay showing exactly when it does not.
        Assert.Equal(shown, s.view.toyIcon.gameObject.activeSelf);
        Assert.Equal(!shown, s.overlay.activeSelf);
    }

    [Theory]
    [InlineData(true, 1, "x1")]
    [InlineData(false, 1, null)]
    [InlineData(false, 2, "x2")]
    [InlineData(true, 0, null)]
    public void CountBadgeShowsForSeveralOrForOneWhenAsked(bool countWhenSingle, int count, string badge)
    {
        var s = Slot(countWhenSingle);
        s.view.Setup(SlotToy(), null);
        // The badge reads "x" plus the count. A single copy shows only when the slot was built to
        // show singles, and a count of 0 shows none.
        s.view.SetCount(count);
        Assert.Equal(badge != null, s.badge.gameObject.activeSelf);
        if (badge != null) Assert.Equal(badge, s.badge.text);
    }

    [Theory]
    [InlineData(0, 5f, null)]  // an empty slot cannot be selected
    [InlineData(1, 5f, "$5")]
    [InlineData(1, 2.5f, "$2.50")]
    public void SelectingAFilledSlotShowsTheSellButtonAndPrice(int count, float price, string label)
    {
        var s = Slot();
        s.view.Setup(SlotToy(price), null);
        s.view.SetCount(count);
        // Selecting an empty slot must change nothing: no sell button, an empty price and the
        // normal icon colour.
        s.view.SetSelected(true);
        Assert.Equal(label != null, s.sell.gameObject.activeSelf);
        // Whole prices show without cents, such as $5; fractional ones show two decimals, such as
        // $2.50.
        Assert.Equal(label ?? "", s.price.text);
        Assert.Equal(label != null ? s.view.selectedColor : s.view.normalColor, s.view.toyIcon.color);
    }

    [Fact]
    public void SellButtonOfASelectedSlotCallsTheSeller()
    {
        var s = Slot();
        int sold = 0;
        s.view.Setup(SlotToy(), () => sold++);
        s.view.SetCount(1);
        s.view.SetSelected(true);
        // A real pointer click on the sell button's world position, not a direct handler call.
        Click(s.sell.transform.position);
        Assert.Equal(1, sold);
    }

    [Theory]
    [InlineData(true, "prefab-front")]
    [InlineData(false, "front")]
    public void BoxSlotShowsTheFrontSidePreferringItsPrefabSprite(bool prefab, string sprite)
    {
        var s = Slot();
        var side = new BoxSide { sprite = Spr("front") };
        // The prefab's child sprite, parked under the inactive root, must win over the side's own
        // sprite.
        if (prefab)
        {
            side.prefab = Go("Side", prefabs);
            Add<SpriteRenderer>("Art", side.prefab.transform).sprite = Spr("prefab-front");
        }
        s.view.SetupAsBoxSlot(null);
        // The box has only one side, the front, so the displayed sprite can come only from it.
        s.view.SetBoxVisual(Asset<BoxData>(b => b.sides = new[] { side }), 2, 7f);
        Assert.Equal(sprite, s.view.toyIcon.sprite.name);
        Assert.True(s.view.IsBoxSlot && s.view.HasContent && s.view.toyIcon.gameObject.activeSelf);
    }

    [Fact]
    public void SlotHitTestCoversTheLaidOutCellAndItsSellButton()
    {
        var s = Slot();
        // A 2×2 cell around the origin covers -1 to 1 on both axes.
        s.view.ConfigureVisualLayout(new Vector2(2f, 2f), 0, 0);
        Assert.True(s.view.ContainsPoint(new Vector2(0.9f, 0.9f)));
        Assert.True(s.view.ContainsPoint(new Vector2(2f, 0f)));
        // x 1.2 lies past the cell edge at 1 and before the sell button's edge at 1.5, so it hits
        // neither.
        Assert.False(s.view.ContainsPoint(new Vector2(1.2f, 0f)));
    }

    [Fact]
    public void FlaggedButtonBlockedByItsOwnerStaysBlockedWhenSwitchedOffAndOn()
    {
        Cam();
        // A controller is present so the button's flag for disabling during unboxing has something
        // to react to.
        Add<UnboxingController>("Unboxing");
        var button = Add<SceneButton>("Button");
        button.gameObject.AddComponent<SpriteRenderer>();
        button.gameObject.AddComponent<BoxCollider2D>();
        button.disableDuringUnboxing = true;
        // One frame lets the button start before it is blocked.
        Frame();
        button.SetBlocked(true);  // e.g. an incomplete collection
        button.gameObject.SetActive(false);
        button.gameObject.SetActive(true);
        // Waits past the button's own re-enable delay plus margin, so any re-enable after the
        // toggle has had time to run.
        PlayerLoop.RunSeconds(button.enableDelayAfterUnboxing + 0.5f);
        Assert.Equal(button.blockedColor, button.GetComponent<SpriteRenderer>().color);
    }

    // ─── ButtonClickEffect and VkladyshSticker ───

    [Fact]
    public void ClickEffectTextIsRemovedWhenItsButtonIsSwitchedOffMidFlight()
    {
        // The template is parked under the inactive root, so FindAnyObjectByType, which skips
        // inactive objects, can find only the spawned copy.
        Go("FloatingText", prefabs).AddComponent<TextMeshPro>();
        var fx = Add<ButtonClickEffect>("Button");
        fx.effectPrefab = prefabs.Find("FloatingText").gameObject;
        fx.Play(Vector3.zero);
        PlayerLoop.RunSeconds(0.3f);
        var text = UnityEngine.Object.FindAnyObjectByType<TextMeshPro>();
        // Unity's overloaded comparison is used instead of Assert.NotNull/Null because a destroyed
        // object compares equal to null only through that operator.
        Assert.True(text != null);
        fx.gameObject.SetActive(false);  // a panel closing on the click
        // Runs the full effect duration after the button is switched off; the spawned text must be
        // gone by then.
        PlayerLoop.RunSeconds(fx.duration);
        Assert.True(text == null);
    }

    [Fact]
    public void PressOnOverlappingStickersDragsOnlyOne()
    {
        Cam();
        VkladyshSticker Sticker(string id)
        {
            var go = Go("Sticker_" + id);
            go.AddComponent<BoxCollider2D>();
            var sticker = go.AddComponent<VkladyshSticker>();
            // Both stickers share the same position, collider and 6×6 bounds around the origin, so
            // a press at the origin lands on both.
            sticker.Init(new Bounds(Vector3.zero, new Vector3(6f, 6f, 1f)));
            return sticker;
        }
        var stickers = new[] { Sticker("a"), Sticker("b") };
        Pointer(Vector2.zero); Frame(); Press(true);
        Drag(new Vector2(1f, 1f));
        // After the drag to (1, 1), exactly one sticker has moved past x 0.5, so one press picked
        // up one sticker.
        Assert.Single(stickers, st => st.transform.position.x > 0.5f);
    }
}
