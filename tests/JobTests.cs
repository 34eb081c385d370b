// Job tests (issue 7): one test per job of JOBS.md (1–18), each a fresh game in the scene that example/ builds,
// driven by the same input calls a user types, asserting the result the game computes.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

public class JobTests : IDisposable
{
    /// <summary>
    /// The process id keeps separate test processes apart, while every test in this process reads
    /// and writes the same prefs file.
    /// </summary>
    static readonly string PrefsPath = Path.Combine(Path.GetTempPath(), "blindbox-jobtests-" + Environment.ProcessId + ".txt");
    readonly StringWriter output = new StringWriter();
    readonly TextWriter oldOut;
    readonly ITestOutputHelper xout;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own captured console, and
    /// the prefs path is set before the test starts a game.
    /// </summary>
    public JobTests(ITestOutputHelper xout)
    {
        this.xout = xout;
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", PrefsPath);
        oldOut = Console.Out;
        // The game reports sounds, music and hero lines on the console; capturing it is what lets
        // Log and Count check them.
        Console.SetOut(output);
    }

    public void Dispose()
    {
        // Console.Out is restored before the captured text goes to the xUnit output, and the loop
        // is reset after the test as well as before each new game.
        Console.SetOut(oldOut);
        xout.WriteLine(output.ToString());
        PlayerLoop.Reset();
    }

    // ─── common sequences ───

    static void NewGame(int seed = 1)
    {
        // Resetting first and then seeding gives each game a repeatable run of random draws for a
        // given seed.
        PlayerLoop.Reset();
        UnityEngine.Random.InitState(seed);
        Host.Start();
    }

    // Fresh game with the start window closed, camera on MainRoom.
    static void Begin(int seed = 1)
    {
        NewGame(seed);
        // An empty string means the press went through; a refused press returns text starting with
        // "button ... refused" (see Job02).
        Assert.Equal("", Host.Button("Btn_Начать"));
    }

    /// <summary>
    /// Screens sit 20 units apart on x (PC at -20, MainRoom at 0, the shelf room at 20, per Job02),
    /// and 0.6 s lets the camera finish the move.
    /// </summary>
    static void ToPc() { Host.Button("Btn_Left"); Host.Wait(0.6f); }
    static void ToRoom() { Host.Button("Btn_Right"); Host.Wait(0.6f); }

    // Presses a listing's buy button on the PC screen and lets the parcel arrive.
    static string Buy(string box = "CatBox")
    {
        // The 1.5 s wait covers the buy sweep, since right after the press no parcel exists yet
        // (Job04).
        string r = Host.Button("ItemPanel_" + box + "/Buy_Button");
        Host.Wait(1.5f);
        return r;
    }

    /// <summary>
    /// The search is unordered, so [0] is just some parcel; tests that need a particular one keep a
    /// reference or filter by BoxData.
    /// </summary>
    static BoxInstance[] Parcels() => UnityEngine.Object.FindObjectsByType<BoxInstance>(FindObjectsSortMode.None);

    static void ClickAt(Vector3 p) => Host.Click(p.x, p.y);

    // Clicks a parcel (the first one when none is given) and cuts the packaging along the outline;
    // with hits, the blade dips into the box that many times first.
    static void Cut(BoxInstance parcel = null, int hits = 0)
    {
        parcel ??= Parcels()[0];
        // The parcel is clicked at its collider's center, and 0.3 s passes before the cut begins.
        ClickAt(parcel.GetComponent<Collider2D>().bounds.center);
        Host.Wait(0.3f);
        // The outline is the square with corners at ±1.9: press at bottom-left, go right, up, left
        // and back, then release; a partial loop leaves the state at Packaging (Job07).
        Host.Move(-1.9f, -1.9f);
        Host.Press();
        // Each hit dips to (0, -1), inside the square, and returns to the start corner so the loop
        // still closes; hits 2 gives two dips, and the log then reads two touches.
        for (int i = 0; i < hits; i++) { Host.Move(0f, -1f); Host.Move(-1.9f, -1.9f); }
        Host.Move(1.9f, -1.9f);
        Host.Move(1.9f, 1.9f);
        Host.Move(-1.9f, 1.9f);
        Host.Move(-1.9f, -1.9f);
        Host.Release();
        Host.Wait(0.5f);
    }

    // After the cut: turns to the side that opens and clicks through its stages until the toy shows.
    static void OpenCapsule(string arrow = "Arrow_Down")
    {
        // Job09 shows the order: two clicks step through the side's stages, two more show the
        // capsule and the fifth breaks it; 0.5 s after it plus 1.5 s gives the 2 s the reveal
        // takes there.
        Host.Click(arrow);
        Host.Wait(1f);
        for (int i = 0; i < 5; i++) { Host.Click(0f, 0f); Host.Wait(0.5f); }
        Host.Wait(1.5f);
    }

    static PlayerInventory Inv => PlayerInventory.Instance;
    static UnboxingState State => UnboxingController.Instance.CurrentState;
    static float CameraX => Camera.main.transform.position.x;
    // An object by name, inactive ones under an active root included.
    static GameObject Find(string name)
    {
        // Roots come from every transform found, so searching each root with includeInactive
        // reaches inactive children; with duplicate names, which match comes first depends on the
        // unordered search.
        var roots = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.root).Distinct();
        foreach (Transform root in roots)
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t.gameObject;
        return null;
    }
    static string Text(string name) => Find(name)?.GetComponent<TMP_Text>()?.text;
    /// <summary>
    /// Counts non-overlapping occurrences from the length lost by removing the needle: "abab" with
    /// "ab" gives (4 - 0) / 2 = 2. An empty needle would divide by zero.
    /// </summary>
    static int Count(string haystack, string needle) => (haystack.Length - haystack.Replace(needle, "").Length) / needle.Length;
    /// <summary>
    /// Everything the game has written to the console since this test began.
    /// </summary>
    string Log => output.ToString();

    // ─── 1. Start ───
    [Fact]
    public void Job01_StartShowsWelcomeWindowWithStartingMoney()
    {
        // NewGame rather than Begin, because the welcome window must still be open to be checked.
        NewGame();
        string screen = Host.Show();
        Assert.Contains("StartRoot/Panel/Text: \"Добро пожаловать\"", screen);
        Assert.Contains("Btn_Начать: interactable", screen);
        // Money starts at 100, and every later balance in these tests counts down from it.
        Assert.Equal(100f, Inv.Balance);

        Assert.Equal("", Host.Button("Btn_Начать"));
        Assert.DoesNotContain("Добро пожаловать", Host.Show());
    }

    // ─── 2. Screens ───
    [Fact]
    public void Job02_ScreensMoveCameraAndShowTheirObjects()
    {
        Begin();
        // Precision 2 compares to two decimal places, which allows small float error after the
        // camera's move.
        Assert.Equal(0f, CameraX, 2);
        Assert.True(Find("Pile").activeInHierarchy);

        ToPc();
        Assert.Equal(-20f, CameraX, 2);
        string pc = Host.Show();
        Assert.DoesNotContain("button Canvas/NavRoot/Btn_Left", pc);          // the left end: no left button
        Assert.Contains("Buy_Button: interactable", pc);                     // the shop UI shows on PC
        Assert.DoesNotContain("sprite MainRoom/Pile", pc);                   // the pile does not

        // Two steps right from PC pass MainRoom and end at the shelf room, the right end.
        ToRoom(); ToRoom();
        Assert.Equal(20f, CameraX, 2);
        Assert.DoesNotContain("button Canvas/NavRoot/Btn_Right", Host.Show());
        Assert.False(Find("ShopUI").activeInHierarchy);

        // No moving during an unboxing.
        ToPc(); ToPc(); Buy(); ToRoom();
        Cut();
        // The refused press returns a message instead of an empty string, and after the move time
        // the camera is still on MainRoom.
        Assert.StartsWith("button Btn_Left: refused", Host.Button("Btn_Left"));
        Host.Wait(0.6f);
        Assert.Equal(0f, CameraX, 2);
    }

    // ─── 3. Shop ───
    [Fact]
    public void Job03_ShopShowsCompaniesListingsAndLevels()
    {
        Begin();
        ToPc();
        string shop = Host.Show();
        Assert.Contains("Shop_MimiToys/CompanyPanel/Panel/TMP_Title: \"MimiToys\"", shop);
        Assert.Contains("Shop_MimiToys/CompanyPanel/Panel/TMP_Level: \"Lv.1\"", shop);
        Assert.Contains("ItemPanel_CatBox/TMP_Price: \"$10.00\"", shop);                    // available
        Assert.Contains("Locked_Item(Clone)/TMP_Locked: \"???\"", shop);                    // DogBox locked until Lv.2
        Assert.DoesNotContain("ItemPanel_DogBox/TMP_Price: \"$15.00\"", shop);
        // The listing's toy picture is sampled now and compared after 3 s to prove that it
        // changes.
        Image toyImage = Find("ItemPanel_CatBox").transform.Find("SeriesImage/ToyImage").GetComponent<Image>();
        string firstToy = toyImage.sprite?.name;
        Host.Wait(3f);
        Assert.NotEqual(firstToy, toyImage.sprite?.name);                                   // toy pictures cycle

        // Two CatBox orders raise MimiToys to Lv.2, which unlocks DogBox, and the same two world
        // orders bring KaijuLab in (Job05).
        Buy(); Buy();
        shop = Host.Show();
        Assert.Contains("Shop_MimiToys/CompanyPanel/Panel/TMP_Level: \"Lv.2\"", shop);
        Assert.Contains("ItemPanel_DogBox/TMP_Price: \"$15.00\"", shop);
        Assert.DoesNotContain("???", shop);
        Assert.Contains("Shop_KaijuLab/CompanyPanel/Panel/TMP_Title: \"KaijuLab\"", shop);  // one copy per company
        // Precision 1 on x: the two company panels must not sit at the same position.
        Assert.NotEqual(Find("Shop_MimiToys").transform.position.x, Find("Shop_KaijuLab").transform.position.x, 1);
    }

    // ─── 4. Buy ───
    [Fact]
    public void Job04_BuySpendsCountsAndDeliversOrRefusesWithoutRoom()
    {
        Begin();
        ToPc();
        Image card = Find("ItemPanel_CatBox").GetComponent<Image>();
        Color cardColor = card.color;
        Host.Button("ItemPanel_CatBox/Buy_Button");
        // CatBox costs 10, so the press takes 100 to 90 and counts the order at once, before the
        // parcel exists.
        Assert.Equal(90f, Inv.Balance);
        Assert.Equal(1, Inv.TotalOrders);
        Assert.Empty(Parcels());                                                            // the sweep plays first
        Assert.Contains("SFX_2D: buy_success", Log);
        Host.Wait(1.5f);
        Assert.Single(Parcels());
        // New parcels land at (-4.5, -3); Job06 uses this spot to tell the latest parcel from the
        // pile.
        Assert.Equal(new Vector2(-4.5f, -3f), (Vector2)Parcels()[0].transform.position);

        // Leaving for MainRoom mid-sweep must still deliver the parcel and give the card back its
        // overlay state, colour and picture cycling.
        Host.Button("ItemPanel_CatBox/Buy_Button");                                        // the shop hides mid-sweep
        ToRoom();
        Host.Wait(1.5f);
        Assert.Equal(2, Parcels().Length);
        ToPc();
        Assert.False(card.transform.Find("BuyOverlay").gameObject.activeSelf);
        Assert.Equal(cardColor, card.color);
        Image toyImage = Find("ItemPanel_CatBox").transform.Find("SeriesImage/ToyImage").GetComponent<Image>();
        string shownToy = toyImage.sprite?.name;
        Host.Wait(3f);
        Assert.NotEqual(shownToy, toyImage.sprite?.name);                                   // the toy picture cycles again

        // Three more at 10 each take 80 to 50 and make five parcels, which fills the pile; the
        // sixth press is accepted as a press but neither charges, counts nor delivers.
        for (int i = 0; i < 3; i++) Buy();                                                  // the pile is full now
        Assert.Equal(50f, Inv.Balance);
        Assert.Equal("", Buy());
        Assert.Equal(50f, Inv.Balance);
        Assert.Equal(5, Inv.TotalOrders);
        Assert.Equal(5, Parcels().Length);
        // Splitting on the subtitle tag and taking the last piece checks only the latest hero
        // line.
        Assert.StartsWith("Черт. И куда я положу", Log.Split("[HeroSubtitleSystem] ").Last());
    }

    // ─── 5. World orders ───
    [Fact]
    public void Job05_WorldOrdersUnlockHideAndBringBackListings()
    {
        Begin();
        ToPc();
        Buy();
        Assert.DoesNotContain("Shop_KaijuLab", Host.Show());
        Buy();
        Assert.Contains("ItemPanel_KaijuBox/TMP_Price: \"$25.00\"", Host.Show());          // company after 2 orders
        Assert.Contains("ItemPanel_DogBox/TMP_Price: \"$15.00\"", Host.Show());
        Buy();
        string hidden = Host.Show();                                                         // DogBox leaves after 3
        // A hidden listing keeps its panel but shows the out-of-stock description and loses its
        // buy button.
        Assert.Contains("ItemPanel_DogBox/TMP_Description: \"Нет в наличии\"", hidden);
        Assert.DoesNotContain("ItemPanel_DogBox/Buy_Button", hidden);
        Buy();
        Assert.Contains("Нет в наличии", Host.Show());
        Buy();                                                                               // ...and is back after 2 more
        string back = Host.Show();
        Assert.Contains("ItemPanel_DogBox/TMP_Price: \"$15.00\"", back);
        Assert.Contains("ItemPanel_DogBox/Buy_Button: interactable", back);
    }

    // ─── 6. Delivery pile ───
    [Fact]
    public void Job06_ParcelsPileUpAndTheGapCloses()
    {
        Begin();
        ToPc();
        Buy();
        BoxInstance first = Parcels()[0];
        // Of the four parcels, after the wait exactly one is still at the drop spot, and the rest
        // form the pile.
        for (int i = 0; i < 3; i++) Buy();
        ToRoom();
        Host.Wait(1f);
        BoxInstance[] all = Parcels();
        Assert.Equal(4, all.Length);
        BoxInstance latest = all.Single(p => (Vector2)p.transform.position == new Vector2(-4.5f, -3f));
        BoxInstance[] pile = all.Where(p => p != latest).OrderBy(p => p.transform.position.y).ToArray();
        Assert.All(pile, p => Assert.True(Vector2.Distance(p.transform.position, new Vector2(2f, -2.5f)) < 1.6f));
        // The first parcel lies at the bottom of a column with another one on top of it.
        Vector3 bottom = first.transform.position;
        BoxInstance above = pile.Single(p => p != first && Mathf.Abs(p.transform.position.x - bottom.x) < 0.3f);
        Assert.True(above.transform.position.y > bottom.y + 0.5f);

        // A pile parcel from another column is remembered so that hovering can be shown to shift
        // some parcel's x.
        Vector3 spread = pile.First(p => Mathf.Abs(p.transform.position.x - bottom.x) > 0.3f).transform.position;
        Host.Move(2f, -1f); Host.Wait(1f);                                                   // hover spreads the pile
        Assert.Contains(Parcels(), p => p.transform.position.x != spread.x && Mathf.Abs(p.transform.position.x - bottom.x) > 0.3f);
        // The pointer leaves the pile before the first parcel is cut.
        Host.Move(-6f, 3f); Host.Wait(1f);

        Cut(first);
        // Stashing the cut parcel takes it out of the pile, so four parcels become three.
        Host.Click("Btn_Stash");
        Host.Wait(1.5f);
        Assert.Equal(3, Parcels().Length);
        Assert.True(Vector2.Distance(above.transform.position, bottom) < 0.05f);              // the one above drops in
    }

    // ─── 7. Packaging cut ───
    [Fact]
    public void Job07_ClickingAParcelStartsTheCutAndHitsDamageIt()
    {
        Begin();
        // Two parcels: the first is cut cleanly and sold, which leaves the other one for the
        // damaged cut.
        ToPc(); Buy(); Buy(); ToRoom();

        // Clicking a parcel hides the shop layer and the navigation, shows the unboxing root and
        // draws the cut outline as a LineRenderer with more than two points.
        ClickAt(Parcels()[0].GetComponent<Collider2D>().bounds.center);
        Assert.Equal(UnboxingState.Packaging, State);
        Assert.False(Find("ShopLayer").activeSelf);
        Assert.False(Find("NavRoot").activeSelf);
        Assert.True(UnboxingController.Instance.unboxingRoot.activeSelf);
        Assert.Contains(Find("PackagingRule").GetComponentsInChildren<LineRenderer>(), l => l.enabled && l.positionCount > 2);
        Host.Move(-1.9f, -1.9f); Host.Press();
        Host.Move(1.9f, -1.9f); Host.Move(1.9f, 1.9f);
        Assert.Equal(UnboxingState.Packaging, State);                                       // half a cut is no cut
        Host.Move(-1.9f, 1.9f); Host.Move(-1.9f, -1.9f); Host.Release();
        Assert.Equal(UnboxingState.BoxInspect, State);
        Assert.Contains("Упаковка разрезана, касаний: 0", Log);
        Assert.Contains("SFX_2D: cut_done", Log);
        Host.Wait(0.5f);
        Host.Click("Btn_Sell");
        Host.Wait(1.5f);
        Assert.Equal(UnboxingState.Idle, State);

        Cut(hits: 2);                                                                       // CatBox allows one hit
        Assert.Equal(UnboxingState.BoxInspect, State);
        Assert.Contains("Упаковка разрезана, касаний: 2", Log);
        Assert.Contains("SFX_2D: cut_damaged", Log);
        Assert.Contains(": catbox_front_damaged at", Host.Show());                         // the damaged side at once
        // With the box damaged, the sell and stash clicks change neither the state, the balance
        // nor the stash.
        float balance = Inv.Balance;
        Host.Click("Btn_Sell"); Host.Click("Btn_Stash");                                    // blocked when damaged
        Host.Wait(0.5f);
        Assert.Equal(UnboxingState.BoxInspect, State);
        Assert.Equal(balance, Inv.Balance);
        Assert.Empty(Inv.GetStashedBoxes());
    }

    // ─── 8. Box inspect ───
    [Fact]
    public void Job08_TurningTheBoxHintingAndSellingIt()
    {
        Begin();
        ToPc(); Buy(); ToRoom();
        Cut();
        // The last SpriteRenderer under ItemMain is taken as the visible side, and turning right
        // must swap its sprite.
        Sprite front = Find("ItemMain").GetComponentsInChildren<SpriteRenderer>().Last().sprite;
        Host.Click("Arrow_Right");
        Host.Wait(1f);
        Assert.Contains("SFX_2D: box_turn", Log);
        Assert.NotEqual(front, Find("ItemMain").GetComponentsInChildren<SpriteRenderer>().Last().sprite);

        // A click on empty space at (-6, 3) is a miss; after 3 s the latest hero line must begin
        // with one of the layer's miss hints.
        Host.Click(-6f, 3f);                                                                // a miss-click
        Host.Wait(3f);
        string hint = Log.Split("[HeroSubtitleSystem] ").Last();
        Assert.Contains(Find("BoxInspect").GetComponent<BoxInspectLayer>().inspectMissHints, h => hint.StartsWith(h));

        // A $10 CatBox resells for $8, so selling takes 90 to 98.
        Assert.Equal("$8", Text("BoxPriceLabel"));
        Host.Click("Btn_Sell");
        Host.Wait(1.5f);
        Assert.Equal(98f, Inv.Balance);                                                     // 90 + the resale price
        Assert.Contains("SFX_2D: box_sell", Log);
        Assert.Equal(UnboxingState.Idle, State);
        Assert.Empty(Parcels());
    }

    // ─── 9. Toy reveal ───
    [Fact]
    public void Job09_TheCapsuleBreaksAndTheToyIsRevealedAndSold()
    {
        Begin();
        ToPc(); Buy(); ToRoom();
        // The toy is read from the parcel before the cut so the reveal can be checked against its
        // sprite, name, price and description.
        ToyData toy = Parcels()[0].ResolvedToy;
        Cut();
        Host.Click("Arrow_Down");
        Host.Wait(1f);
        for (int i = 0; i < 2; i++) { Host.Click(0f, 0f); Host.Wait(0.5f); }
        Assert.Contains("Side_CatBox_Top(Clone): catbox_torn", Host.Show());                // the side's stages
        for (int i = 0; i < 2; i++) { Host.Click(0f, 0f); Host.Wait(0.5f); }
        Assert.Contains(": capsule_catbox at", Host.Show());                                // the capsule
        // The fifth click breaks the capsule, and 2 s pass before ToyReveal is checked.
        Host.Click(0f, 0f);
        Assert.Contains("sprite CapsuleTopHalf", Host.Show());                              // breaks: halves fly apart
        Assert.Contains("SFX_2D: capsule_particles", Log);
        Host.Wait(2f);
        Assert.Equal(UnboxingState.ToyReveal, State);
        Assert.Contains("ToyRenderer/ToyVisualHolder: " + toy.toySprite.name, Host.Show());
        Assert.Equal(toy.toyName, Text("ToyNameLabel"));
        Assert.Equal("$" + toy.basePrice.ToString("0"), Text("ToyPriceLabel"));
        Assert.Contains("[HeroSubtitleSystem] " + toy.hoverDescription, Log);               // first sight: description

        Host.Click("Btn_SellToy");
        Host.Wait(1.5f);
        // Selling pays the toy's base price on top of the 90 left after the buy, and the toy is
        // not kept.
        Assert.Equal(90f + toy.basePrice, Inv.Balance);
        Assert.Equal(0, Inv.GetToyCount(toy));
        Assert.Equal(UnboxingState.Idle, State);
        Assert.True(Find("NavRoot").activeSelf);
        Assert.False(UnboxingController.Instance.unboxingRoot.activeSelf);
    }

    // ─── 10. Shelves ───
    [Fact]
    public void Job10_ShelfTakesTheSeriesAndSellsItsToysAndBoxes()
    {
        Begin();
        ToPc(); Buy(); ToRoom();
        // The first parcel's toy is revealed and shelved; a second CatBox is then cut and stashed,
        // which leaves 100 - 2 × 10 = 80.
        ToyData toy = BuyAndRevealFromPile();
        Host.Click("Btn_ToShelf");
        Host.Wait(1.5f);
        ToPc(); Buy(); ToRoom();
        Cut();
        Host.Click("Btn_Stash");
        Host.Wait(1.5f);
        Assert.Equal(80f, Inv.Balance);

        // From MainRoom one step right reaches the shelf room at x = 20.
        ToRoom();
        Assert.Equal(20f, CameraX, 2);
        Assert.Equal("MimiToys · Котики", Text("SeriesLabel"));
        Assert.Equal("x1", Text("CountLabel_" + toy.idInSeries));
        // The collection price is the sum of the base prices of every toy in the series, read from
        // the button's PriceText child.
        Assert.Equal("$" + toy.series.toys.Sum(t => t.basePrice).ToString("0"), Find("Btn_Collection").transform.Find("PriceText").GetComponent<TMP_Text>().text);

        Host.Click("ToyVisual_" + toy.idInSeries);                                          // select the toy cell
        SpriteRenderer toyLook = Find("ToyVisual_" + toy.idInSeries).GetComponent<SpriteRenderer>();
        Host.Click("Square_Box");                                                           // selecting another cell...
        Assert.Equal(Color.white, toyLook.color);                                           // ...clears the toy's highlight
        Host.Click("ToyVisual_" + toy.idInSeries);
        Assert.Equal("$" + toy.basePrice.ToString("0"), Find("SellButton_" + toy.idInSeries).GetComponentInChildren<TMP_Text>().text);
        Host.Click("SellButton_" + toy.idInSeries);
        Assert.Equal(80f + toy.basePrice, Inv.Balance);
        Assert.Equal(0, Inv.GetToyCount(toy));

        // The stashed box sells for 10 here (80 + price becomes 90 + price), the full CatBox
        // price, against the $8 offered at inspect.
        Host.Click("Square_Box");                                                           // the stashed box
        Host.Click("SellButton_Box");
        Assert.Equal(90f + toy.basePrice, Inv.Balance);                                     // at the box's price
        Assert.Empty(Inv.GetStashedBoxes());
        Assert.Equal("— пусто —", Text("SeriesLabel"));                                     // the emptied shelf is released
    }

    // The parcel at the first slot, opened to the toy reveal.
    static ToyData BuyAndRevealFromPile()
    {
        // Uses Parcels()[0] and reads its toy before the cut so that callers can check the reveal;
        // the test fails here if the reveal state is not reached.
        BoxInstance parcel = Parcels()[0];
        ToyData toy = parcel.ResolvedToy;
        Cut(parcel);
        OpenCapsule();
        Assert.Equal(UnboxingState.ToyReveal, State);
        return toy;
    }

    // ─── 11. Cabinet scroll ───
    [Fact]
    public void Job11_CabinetScrollsWithinBoundsOnlyThere()
    {
        Begin();
        // Both heights are local, measured against where the container and the cabinet background
        // start.
        Transform container = Find("ShelfContainer").transform;
        Transform wall = Find("Cabinet").transform.Find("Background");
        float top = container.localPosition.y, wallTop = wall.localPosition.y;
        // Five scrolls of -1 on MainRoom must leave the container where it was.
        for (int i = 0; i < 5; i++) Host.Scroll(-1f);                                       // MainRoom: no scrolling
        Assert.Equal(top, container.localPosition.y);

        ToRoom();
        Host.Scroll(-1f);
        // The next 20 scrolls leave this height unchanged, so one scroll already reaches the lower
        // bound.
        float max = container.localPosition.y;
        Assert.InRange(max - top, 0.5f, 3f);                                                // up to the lowest shelf
        Assert.Equal(wallTop + max - top, wall.localPosition.y, 3);                         // the wall rides along
        for (int i = 0; i < 20; i++) Host.Scroll(-1f);
        Assert.Equal(max, container.localPosition.y);                                       // bounded below
        // Holding the down key for 5 s brings the container back to its starting height, the upper
        // bound.
        Host.Hold("down", 5f);
        Assert.Equal(top, container.localPosition.y);                                       // bounded above
    }

    // ─── 12. Game over ───
    [Fact]
    public void Job12_OutOfMoneyShowsGameOverAndRestartGivesAFreshGame()
    {
        Begin();
        ToPc();
        // Two CatBox orders (80 left) bring KaijuLab in; each KaijuBox costs 25 and is cut and
        // stashed so the pile never fills, leaving 80 - 2 × 25 = 30.
        Buy(); Buy();
        for (int i = 0; i < 2; i++)                                                         // a tall parcel, put away
        {
            Buy("KaijuBox");
            ToRoom();
            Cut(Parcels().Single(p => p.BoxData.internalId == "KaijuBox"));
            Host.Click("Btn_Stash");
            Host.Wait(1.5f);
            ToPc();
        }
        Assert.Equal(30f, Inv.Balance);
        // A third KaijuBox leaves 5, below the 10 a CatBox costs, and the game-over window appears
        // only after 1.5 s.
        Host.Button("ItemPanel_KaijuBox/Buy_Button");
        Assert.Equal(5f, Inv.Balance);
        Assert.DoesNotContain("Увы, ты вышел из бюджета", Host.Show());                    // after a delay
        Host.Wait(1.5f);
        Assert.Contains("Увы, ты вышел из бюджета", Host.Show());
        Host.Button("ItemPanel_CatBox/Buy_Button");                                        // too little money
        Assert.Equal(5f, Inv.Balance);

        // After 0.2 s the restarted game must be back at 100 with no orders, no parcels, the
        // welcome window and the camera on MainRoom.
        Assert.Equal("", Host.Button("Btn_Начать заново"));
        Host.Wait(0.2f);
        Assert.Equal(100f, Inv.Balance);
        Assert.Equal(0, Inv.TotalOrders);
        Assert.Empty(Parcels());
        string fresh = Host.Show();
        Assert.Contains("Добро пожаловать", fresh);
        Assert.DoesNotContain("Увы", fresh);
        Assert.Equal(0f, CameraX, 2);
    }

    // ─── 13. Sound ───
    [Fact]
    public void Job13_MusicRotatesAndTheVolumeMenuChangesAndSavesVolumes()
    {
        Begin();
        // One background track is logged at the start, and after 21 s a second, different one
        // follows.
        Assert.Equal(1, Count(Log, "Music_BG:"));
        Host.Wait(21f);
        string[] tracks = Log.Split('\n').Where(l => l.Contains("Music_BG:")).ToArray();
        Assert.Equal(2, tracks.Length);
        Assert.NotEqual(tracks[0], tracks[1]);

        Host.Key("esc");
        Assert.Contains("\"Аудио\"", Host.Show());
        // The new volume is saved to the prefs file this process shares, so the finally block sets
        // the slider back to 1 even when an assert fails and later tests keep full volume.
        try
        {
            // An empty string means the slider took the value; the prefs file holds the key and
            // the value separated by a tab.
            Assert.Equal("", Host.Slider("Громкость звуков_Row/Slider", 0.5f));
            Assert.Contains("bb_audio_sfx\t0.5", File.ReadAllText(PrefsPath));
            Assert.Contains("\"50%\"", Host.Show());
            ToPc();
            Buy();
            Assert.Contains("SFX_2D: buy_success (volume 0.40)", Log);                      // 0.8 × 0.5
        }
        finally { Host.Slider("Громкость звуков_Row/Slider", 1f); }
        // Escape toggles the menu: the first press opened it and this one closes it.
        Host.Key("esc");
        Assert.DoesNotContain("\"Аудио\"", Host.Show());
    }

    // ─── 14. Debug panel ───
    [Fact]
    public void Job14_DebugPanelShowsWalletStashAndShelvesAndLogsAfterAStash()
    {
        Begin();
        ToPc(); Buy();
        // The debug panel updates right after a buy: 100 - 10 shows as $90.00, with one order.
        string panel = Text("DebugText");
        Assert.Contains("$90.00", panel);
        Assert.Contains("Заказов:    1", panel);
        ToRoom();
        // Wallet headers are counted before the stash so that a new dump can be told from earlier
        // ones; the last dump must list one stashed box.
        int logged = Count(Log, "── КОШЕЛЁК ──");
        Cut();
        Host.Click("Btn_Stash");
        Host.Wait(1f);
        Assert.True(Count(Log, "── КОШЕЛЁК ──") > logged);                                // logged after the stash
        Assert.Contains("ОТЛОЖЕНО КОРОБОК: 1", Log.Split("── КОШЕЛЁК ──").Last());
        Assert.Contains("ОТЛОЖЕНО КОРОБОК: 1", Text("DebugText"));
        Assert.Contains("CatBox", Text("DebugText"));
        Assert.Contains("Котики", Text("DebugText"));
    }

    // ─── 15. Hero lines ───
    [Fact]
    public void Job15_HeroLineIsTypedOutShownForItsTimeAndCleared()
    {
        Begin();
        ToPc(); Buy(); ToRoom();
        ToyData toy = Parcels()[0].ResolvedToy;
        Cut();
        Host.Click("Arrow_Down");
        Host.Wait(1f);
        // Five clicks 0.3 s apart open the capsule, and the reveal then types out the toy's
        // description as a hero line.
        for (int i = 0; i < 5; i++) { Host.Click(0f, 0f); Host.Wait(0.3f); }
        string line = toy.hoverDescription;
        string shown = null;
        // Steps up to 200 single frames until the subtitle holds a non-empty part shorter than the
        // line, which shows it is typed out rather than set at once.
        for (int i = 0; i < 200 && shown == null; i++)
        {
            PlayerLoop.RunFrame();
            string now = Text("SubtitleText");
            if (now.Length > 0 && now.Length < line.Length) shown = now;                  // part of it: typed out
        }
        Assert.NotNull(shown);
        Assert.StartsWith(shown, line);
        // The test allows line.Length / 40 s for typing, then holds the line for max(1.5, 0.06 s
        // per character) plus 0.2 s; a 50-character line gets 1.25 s and then 3.0 + 0.2 s.
        Host.Wait(line.Length / 40f);
        Assert.Equal(line, Text("SubtitleText"));
        Host.Wait(Mathf.Max(1.5f, line.Length * 0.06f) + 0.2f);
        Assert.Equal("", Text("SubtitleText"));
        // The line must be logged once, not once per typed step.
        Assert.Equal(1, Count(Log, "[HeroSubtitleSystem] " + line));
    }

    // ─── 16. Insert card ───
    [Fact]
    public void Job16_SecondOpeningShowsTheInsertCardAndUnlocksItsSticker()
    {
        Begin();
        // Two parcels: the first opening is revealed and sold, and the insert card shows only on
        // the second.
        ToPc(); Buy(); Buy(); ToRoom();
        BuyAndRevealFromPile();
        Assert.Null(Find("Vkladysh_cats(Clone)"));                                          // not on the first opening
        Host.Click("Btn_SellToy");
        Host.Wait(1.5f);

        Cut();
        GameObject card = Find("Vkladysh_cats(Clone)");
        Assert.True(card.activeInHierarchy);
        GameObject sticker = card.transform.Find("Sticker_cat_star").gameObject;
        Assert.False(sticker.activeSelf);
        Host.Click("Arrow_Down");
        Host.Wait(1f);
        Host.Click("StickerSpot_cat_star");                                                 // the spot on the side that opens
        Assert.True(sticker.activeSelf);
        Assert.Contains("Стикер 'cat_star' открыт", Log);
        Host.Wait(0.5f);
        Assert.Contains("SFX_2D: sticker_unlocked", Log);

        // The card's bounds are taken before the drag; a drop far outside must still land inside
        // them and beyond the first drag point.
        Bounds bounds = card.GetComponent<SpriteRenderer>().bounds;
        Vector3 p = sticker.transform.position;
        Host.Move(p.x, p.y); Host.Press();
        Host.Move(p.x + 0.3f, p.y - 0.5f);
        Assert.Equal(p.x + 0.3f, sticker.transform.position.x, 2);                         // drags with the pointer
        Host.Move(p.x + 10f, p.y - 10f);
        Host.Release();
        Vector3 q = sticker.transform.position;
        // z is set to the bounds' center so that only x and y are checked.
        Assert.True(bounds.Contains(new Vector3(q.x, q.y, bounds.center.z)));               // ...within the card
        Assert.True(q.x > p.x + 0.3f && q.y < p.y - 0.5f);
    }

    // ─── 17. Scene buttons and effects ───
    [Fact]
    public void Job17_SceneButtonsHoverPressShowTheirEffectAndKeepTheirBlockedLook()
    {
        Begin();
        // The fan's rotation is sampled before time passes on other screens and compared on
        // return.
        Quaternion fan = Find("Fan").transform.rotation;
        // Three parcels: one is revealed and shelved, one is sold at inspect and one is cut and
        // stashed at the end.
        ToPc(); Buy(); Buy(); Buy(); ToRoom();
        Assert.NotEqual(fan, Find("Fan").transform.rotation);                               // auto-rotate
        ToyData toy = BuyAndRevealFromPile();
        Host.Click("Btn_ToShelf");
        Host.Wait(0.3f);
        ToRoom();
        Host.Click("ToyVisual_" + toy.idInSeries);
        SpriteRenderer popup = Find("SellButton_" + toy.idInSeries).GetComponent<SpriteRenderer>();
        // From the shelf room the left button goes back to MainRoom.
        Host.Button("Btn_Left"); Host.Wait(0.6f);
        SceneButton collection = Find("Btn_Collection").GetComponent<SceneButton>();
        SpriteRenderer look = collection.GetComponent<SpriteRenderer>();
        Assert.Equal(collection.blockedColor, look.color);                                  // incomplete: blocked look

        Cut();
        Assert.Equal(collection.blockedColor, look.color);
        Assert.Equal(popup.GetComponent<SceneButton>().blockedColor, popup.color);          // the shelf's sell button is blocked...
        popup.gameObject.SetActive(false);                                                  // ...and switched off until the unboxing ends
        SceneButton sell = Find("Btn_Sell").GetComponent<SceneButton>();
        Vector3 at = sell.transform.position;
        // Hovering the sell button gives its hover colour, a press shrinks it within 0.03 s, and
        // the release sells the box and spawns the text effect.
        Host.Move(at.x, at.y);
        Assert.Equal(sell.hover.color, sell.GetComponent<SpriteRenderer>().color);          // hover look
        Vector3 scale = sell.transform.localScale;
        Host.Press();
        Host.Wait(0.03f);
        Assert.True(sell.transform.localScale.x < scale.x);                                 // press bounce
        Host.Release();
        GameObject fx = Find("ClickEffect_Text(Clone)");
        Assert.Equal("+$", fx.GetComponent<TMP_Text>().text);                               // the "+$" text
        Assert.Contains("SFX_2D: box_sell", Log);
        Assert.Contains("click_effect", Log);                                               // the effect's own sound
        Host.Wait(2f);
        Assert.Null(Find("ClickEffect_Text(Clone)"));                                       // ...which removes itself
        Assert.Equal(UnboxingState.Idle, State);
        Assert.Equal(collection.blockedColor, look.color);                                  // still incomplete after the unboxing
        popup.gameObject.SetActive(true);
        Host.Wait(1.5f);
        Assert.Equal(Color.white, popup.color);                                             // switched on again, it unblocks after the delay

        // The last parcel is cut and stashed, and the stash click must leave a playing puff at the
        // button's position.
        Cut();
        Vector3 stash = Find("Btn_Stash").transform.position;
        Host.Click("Btn_Stash");
        ParticleSystem puff = Find("Particles_StashClick").GetComponent<ParticleSystem>();
        Assert.True(puff.isPlaying);                                                        // particles at the click point
        Assert.True(Vector2.Distance(stash, puff.transform.position) < 0.05f);
    }

    // ─── 18. Singletons and data ───
    [Fact]
    public void Job18_VictoryAfterEverySeriesAndRestartKeepsOneManagersRoot()
    {
        Begin();
        // The two CatBox orders come first because they raise MimiToys to Lv.2 and bring KaijuLab
        // in, which DogBox and KaijuBox need; 10 + 10 + 15 + 25 leaves 40.
        ToPc(); Buy(); Buy(); Buy("DogBox"); Buy("KaijuBox");
        ToRoom();
        // One parcel of each box is opened, turning to the side that opens for it (the right one
        // for DogBox), and then shelved; one CatBox parcel stays unopened.
        foreach (var (box, arrow) in new[] { ("CatBox", "Arrow_Down"), ("DogBox", "Arrow_Right"), ("KaijuBox", "Arrow_Down") })
        {
            Assert.DoesNotContain("Спасибо, что сыграли", Host.Show());
            BoxInstance parcel = Parcels().First(p => p.BoxData.internalId == box);
            ToyData toy = parcel.ResolvedToy;
            Cut(parcel);
            OpenCapsule(arrow);
            Assert.Equal(UnboxingState.ToyReveal, State);
            // the toy's price is the series' suggestion for its rarity and the box price
            Assert.Equal("$" + toy.series.GetSuggestedToyPrice(toy.rarity, parcel.BoxData.basePrice).ToString("0"), Text("ToyPriceLabel"));
            Host.Click("Btn_ToShelf");
            Host.Wait(1.5f);
        }
        Assert.Contains("Спасибо, что сыграли", Host.Show());                              // every series opened

        Assert.Equal("", Host.Button("Btn_Начать заново"));
        Host.Wait(0.2f);
        // After the restart the managers root and the audio object each exist once.
        Assert.Single(UnityEngine.Object.FindObjectsByType<GameManagersRoot>(FindObjectsSortMode.None));
        Assert.Single(UnityEngine.Object.FindObjectsByType<BlindBoxAutoAudio>(FindObjectsSortMode.None));
        Assert.Equal(100f, Inv.Balance);
        Host.Button("Btn_Начать");
        ToPc();
        Assert.Contains("Shop_MimiToys/CompanyPanel/Panel/TMP_Level: \"Lv.1\"", Host.Show()); // company levels reset
        Host.Key("esc");
        Assert.Contains("\"Аудио\"", Host.Show());                                         // the volume menu still opens
    }
}
