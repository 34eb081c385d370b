// The scene as it would be set up in the editor, in code: data assets, prefabs, objects, the game's
// components and their inspector fields. Art and sounds are blank placeholders named after what they stand for.
// Screens side by side in world space: PC (x = -20), MainRoom (x = 0), Cabinet (x = 20).
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the whole scene in code: data assets, inactive prefab templates, a camera, managers, a UI
/// canvas, three world-space screens and a hidden unboxing rig, with each reference between
/// components set directly. Every root is created inactive and collected in _roots, and the roots
/// are activated together in creation order only at the end, so no component wakes up before the
/// fields it reads are filled. Series must be built before the boxes that use them, because Box
/// reads the sticker id from the series card prefab. Small helpers make objects, UI elements,
/// colliders, placeholder sprites and silent clips, and Set writes private serialized fields
/// through reflection.
/// </summary>
public static class SceneBuilder
{
    /// <summary>
    /// Filled by Root during Build and cleared at its end; Root relies on it, so Root can only be
    /// called while Build is running.
    /// </summary>
    private static List<GameObject> _roots;

    public static void Build()
    {
        _roots = new List<GameObject>();
        GameObject prefabs = new GameObject("Prefabs");
        // This container never goes through Root and so is never activated; everything under it
        // stays inactive and serves only as a template for copies.
        prefabs.SetActive(false);

        // ── Prefabs ──
        GameObject clickFx = Obj(prefabs, "ClickEffect_Text", 0, 0, -1);
        clickFx.AddComponent<TextMeshPro>().text = "+$";
        // The click effect carries its own sound: one half-second clip, with the trigger's time
        // set to 1.
        AudioTrigger trigger = clickFx.AddComponent<AudioTrigger>();
        trigger.onClip = Sound("click_effect");
        trigger.time = 1f;

        GameObject locked = UI(prefabs, "Locked_Item", 0, 0, 360, 160, typeof(Image));
        UText(locked, "TMP_Locked", 0, 0, "???");

        // Both particle prefabs get their own ParticleSystemRenderer; the second one is the extra
        // burst passed to every box along with the first.
        ParticleSystem burst = Obj(prefabs, "Particles_CapsuleBreak", 0, 0, 0).AddComponent<ParticleSystem>();
        burst.gameObject.AddComponent<ParticleSystemRenderer>();
        ParticleSystem burstExtra = Obj(prefabs, "Particles_SecretBreak", 0, 0, 0).AddComponent<ParticleSystem>();
        burstExtra.gameObject.AddComponent<ParticleSystemRenderer>();

        // ── Data: companies, series, toys, boxes ──
        CompanyData mimi = Company("MimiToys", 0, new Color(1f, 0.8f, 0.85f));
        // The second argument becomes availableFromWorldOrders: 0 for the first company, 2 for the
        // second.
        CompanyData kaiju = Company("KaijuLab", 2, new Color(0.7f, 0.9f, 0.7f));

        // Each series gets four toys in order: two Common, one Rare and one Secret. Their ids come
        // from the first letter of the series id and their position: "cats" gives C1 to C4 and
        // internal ids toy_cats_c1 to toy_cats_c4.
        SeriesData cats = Series(prefabs, "cats", "MimiToys", "Котики", mimi, "cat_star",
            ("Мурзик", ToyRarity.Common, "Мурзик. Спит на клавиатуре и не стыдится."),
            ("Барсик", ToyRarity.Common, "Барсик. Ловит солнечных зайчиков."),
            ("Пушок", ToyRarity.Rare, "Пушок! Редкий, пушистый и очень важный."),
            ("Кот-призрак", ToyRarity.Secret, "Кот-призрак... Говорят, его никто не видел."));
        SeriesData dogs = Series(prefabs, "dogs", "MimiToys", "Пёсики", mimi, "dog_bone",
            ("Шарик", ToyRarity.Common, "Шарик. Верный и круглый."),
            ("Бобик", ToyRarity.Common, "Бобик в гостях у Барбоса."),
            ("Рекс", ToyRarity.Rare, "Рекс. Редкий служебный пёс."),
            ("Пёс-космонавт", ToyRarity.Secret, "Пёс-космонавт! Вернулся с орбиты."));
        SeriesData monsters = Series(prefabs, "kaiju", "KaijuLab", "Кайдзю", kaiju, "kaiju_claw",
            ("Годзя", ToyRarity.Common, "Годзя. Маленький, но топает громко."),
            ("Мотра", ToyRarity.Common, "Мотра. Бабочка размером с город."),
            ("Кинг-Гидра", ToyRarity.Rare, "Кинг-Гидра. Три головы — три мнения."),
            ("Механо", ToyRarity.Secret, "Механо. Секретный робот-кайдзю!"));

        // Prices 10, 15 and 25; four, two and four sides; maxDamageHits 1, 0 and 2; and parcel
        // heights of 0.8 for two boxes and 1.4 for the tall one.
        BoxData catBox = Box(prefabs, "CatBox", cats, "Коробка с котиками.", 10f, BoxSideCount.Four, 1, 0.8f, burst, burstExtra);
        BoxData dogBox = Box(prefabs, "DogBox", dogs, "Коробка с пёсиками.", 15f, BoxSideCount.Two, 0, 0.8f, burst, burstExtra);
        BoxData kaijuBox = Box(prefabs, "KaijuBox", monsters, "Высокая коробка с монстрами.", 25f, BoxSideCount.Four, 2, 1.4f, burst, burstExtra);
        // Replaces the all-empty damaged sides made by Box: only the cat box's front (index 0) has
        // a damaged sprite, and the array keeps the four-side length.
        catBox.damagedSides = new[] { new BoxSide { sprite = Art("catbox_front_damaged", 3, 3) }, new BoxSide(), new BoxSide(), new BoxSide() };

        mimi.listings = new List<BoxListing>
        {
            new BoxListing { boxData = catBox },
            new BoxListing { boxData = dogBox, availableFromLevel = 2, disappearAfterWorldOrders = 3, reappearAfterWorldOrders = 2 },
        };
        kaiju.listings = new List<BoxListing> { new BoxListing { boxData = kaijuBox, stepsPerPurchaseByLevel = new List<int> { 2, 1 } } };

        // ── Camera ──
        GameObject camGo = Root("Main Camera", 0, 0, -10);
        // The tag makes this the camera that Camera.main returns, which Host.Move and Host.Show
        // depend on.
        camGo.tag = "MainCamera";
        Camera cam = camGo.AddComponent<Camera>();
        cam.orthographic = true;
        // An orthographic size of 5 shows 10 world units vertically, the same height as the 17 ×
        // 10 backgrounds.
        cam.orthographicSize = 5f;
        ScreenNavigator nav = camGo.AddComponent<ScreenNavigator>();
        CabinetScroller scroller = camGo.AddComponent<CabinetScroller>();
        // The material uses the shader looked up by name at build time.
        camGo.AddComponent<PixelateEffect>().pixelateMaterial = new Material(Shader.Find("Custom/Pixelate")) { name = "Pixelate" };

        // ── Persistent root: music and sounds with their own menu canvas ──
        GameObject gameManagers = Root("GameManagers", 0, 0, 0);
        gameManagers.AddComponent<GameManagersRoot>();
        // The audio menu gets a canvas of its own under the persistent root, apart from the main
        // UI canvas.
        GameObject audioCanvas = UI(gameManagers, "AudioMenuCanvas", 0, 0, 1920, 1080, typeof(Canvas));
        BlindBoxAutoAudio audio = gameManagers.AddComponent<BlindBoxAutoAudio>();
        // The canvas is written into a private field by reflection, just as the inspector would
        // set it.
        Set(audio, "menuHostCanvas", audioCanvas.GetComponent<Canvas>());
        // Two 20-second music clips at half volume, a 2-second cutting loop, and every other
        // effect as a single half-second clip at 0.8 volume.
        Pool(audio.bgMusic, 0.5f, 20f, "music_morning", "music_evening");
        Pool(audio.packagingCutLoop, 0.8f, 2f, "packaging_cut_loop");
        Pool(audio.buySuccessSfx, 0.8f, 0.5f, "buy_success");
        Pool(audio.unboxingEnterSfx, 0.8f, 0.5f, "unboxing_enter");
        Pool(audio.deliverySpawnSfx, 0.8f, 0.5f, "parcel_arrive");
        Pool(audio.deliveryMoveSfx, 0.8f, 0.5f, "parcel_move");
        Pool(audio.deliveryHopSfx, 0.8f, 0.5f, "parcel_hop");
        Pool(audio.deliveryLandSfx, 0.8f, 0.5f, "parcel_land");
        Pool(audio.packagingHitForbiddenSfx, 0.8f, 0.5f, "cut_hit_forbidden");
        Pool(audio.packagingSuccessSfx, 0.8f, 0.5f, "cut_done");
        Pool(audio.packagingDamagedSfx, 0.8f, 0.5f, "cut_damaged");
        Pool(audio.inspectRotateSfx, 0.8f, 0.5f, "box_turn");
        Pool(audio.stashBoxSfx, 0.8f, 0.5f, "box_stash");
        Pool(audio.sellBoxSfx, 0.8f, 0.5f, "box_sell");
        Pool(audio.sequencePlayerClickSfx, 0.8f, 0.5f, "sequence_click");
        Pool(audio.sequenceCapsuleShownSfx, 0.8f, 0.5f, "capsule_shown");
        Pool(audio.sequenceCapsuleOpenedSfx, 0.8f, 0.5f, "capsule_opened");
        Pool(audio.capsuleBreakParticlesSfx, 0.8f, 0.5f, "capsule_particles");
        Pool(audio.capsuleBreakParticlesExtraSfx, 0.8f, 0.5f, "capsule_particles_secret");
        Pool(audio.toyRevealSfx, 0.8f, 0.5f, "toy_reveal");
        Pool(audio.secretRevealSfx, 0.8f, 0.5f, "secret_reveal");
        Pool(audio.shelfToySfx, 0.8f, 0.5f, "toy_shelved");
        Pool(audio.sellToySfx, 0.8f, 0.5f, "toy_sold");
        Pool(audio.stickerUnlockSfx, 0.8f, 0.5f, "sticker_unlocked");

        // ── Managers ──
        GameObject managers = Root("Managers", 0, 0, 0);
        managers.AddComponent<PlayerInventory>();
        managers.AddComponent<WorldOrderTracker>();
        UnboxingController unboxing = managers.AddComponent<UnboxingController>();
        HeroSubtitleSystem subtitles = managers.AddComponent<HeroSubtitleSystem>();
        PlayerDebugUI debugUi = managers.AddComponent<PlayerDebugUI>();
        GameInfoWindowManager windows = managers.AddComponent<GameInfoWindowManager>();
        Set(windows, "allSeries", new[] { cats, dogs, monsters });
        // The cat box's base price of 10 is the cheapest price among the three boxes.
        Set(windows, "minimumAffordablePrice", catBox.basePrice);

        // ── UI canvas: shop (PC screen), navigation, hero line, debug panel ──
        GameObject canvasGo = Root("Canvas", 0, 0, 0, typeof(RectTransform));
        ((RectTransform)canvasGo.transform).sizeDelta = new Vector2(1920, 1080);
        Canvas canvas = canvasGo.AddComponent<Canvas>();
        // The info windows use the main UI canvas, while the audio menu uses its own canvas.
        Set(windows, "menuHostCanvas", canvas);

        GameObject shopLayer = UI(canvasGo, "ShopLayer", 0, 0, 1920, 1080);
        GameObject shopUi = UI(shopLayer, "ShopUI", 0, 0, 1920, 1080);
        GameObject shopRow = UI(shopUi, "ShopRow", 0, 0, 1920, 1000);
        // The shop sits 480 px left of centre, inside ShopUI, the object that the screen rules
        // below show only on the PC screen.
        GameObject shop = UI(shopRow, "Shop", -480, 0, 600, 900);
        ShopManager shopManager = shop.AddComponent<ShopManager>();
        shopManager.companies = new List<CompanyData> { mimi, kaiju };
        GameObject companyGo = UI(shop, "CompanyPanel", 0, 0, 600, 900);
        CompanyPanel companyPanel = companyGo.AddComponent<CompanyPanel>();
        GameObject panel = UI(companyGo, "Panel", 0, 350, 580, 180, typeof(Image));
        UText(panel, "TMP_Title", 0, 50, "");
        UI(panel, "LogoImage", -220, 0, 100, 100, typeof(Image));
        UText(panel, "TMP_Level", 200, 50, "");
        // Show lists this slider by its full path, for example
        // "Canvas/ShopLayer/ShopUI/ShopRow/Shop/CompanyPanel/Panel/Slider", and a trailing part
        // such as "Panel/Slider" is enough for the Host slider command.
        UI(panel, "Slider", 0, -50, 500, 20, typeof(Slider));

        GameObject item = UI(companyGo, "ItemPanel", 0, 0, 560, 200, typeof(Image));
        GameObject seriesImage = UI(item, "SeriesImage", -190, 0, 160, 160, typeof(Image));
        UI(seriesImage, "ToyImage", 0, 0, 140, 140, typeof(Image));
        UText(item, "TMP_Title", 60, 60, "");
        UText(item, "TMP_Description", 60, 10, "");
        UText(item, "TMP_Price", 60, -40, "");
        // Both Image and Button are added; the button's label is a child text object named "Text".
        GameObject buy = UI(item, "Buy_Button", 200, -70, 140, 44, typeof(Image), typeof(Button));
        UText(buy, "Text", 0, 0, "Купить");
        // The overlay is a Filled image, so Show prints its fill amount whenever the fill is below
        // 1.
        UI(item, "BuyOverlay", 0, 0, 560, 200, typeof(Image)).GetComponent<Image>().type = Image.Type.Filled;
        ItemPanelUI itemPanel = item.AddComponent<ItemPanelUI>();
        itemPanel.lockedPrefab = locked;
        companyPanel.templateItemPanel = itemPanel;
        // The shop is given the company panel, which in turn holds the item panel, as templates.
        shopManager.templatePanel = companyPanel;

        GameObject navRoot = UI(canvasGo, "NavRoot", 0, 0, 1920, 1080);
        // The arrow buttons sit 900 px either side of centre on the canvas, outside ShopUI, so no
        // screen rule hides them.
        nav.leftButton = UButton(navRoot, "Btn_Left", -900, 0, "<");
        nav.rightButton = UButton(navRoot, "Btn_Right", 900, 0, ">");
        subtitles.subtitleText = UText(canvasGo, "SubtitleText", 0, -480, "");
        debugUi.uiText = UText(canvasGo, "DebugText", -700, 300, "");

        // ── Screens in world space ──
        GameObject pc = Root("PC", -20, 0, 0);
        Transform pcPoint = Obj(pc, "CameraPoint", 0, 0, 0).transform;
        // Every screen has a CameraPoint at its local origin, so the camera points land at x =
        // -20, 0 and 20, and each background lies at z = 5, behind everything else.
        Pic(pc, "Desk", "pc_desk", 17, 10, 0, 0, 5);

        GameObject room = Root("MainRoom", 0, 0, 0);
        Transform roomPoint = Obj(room, "CameraPoint", 0, 0, 0).transform;
        Pic(room, "Background", "room_background", 17, 10, 0, 0, 5);
        GameObject pile = Pic(room, "Pile", "pile_rug", 4, 1.2f, 2, -3, 4).gameObject;
        // The fan spins through AutoRotate with a rotation of 90 on the z axis only.
        Pic(room, "Fan", "ceiling_fan", 1.5f, 1.5f, -6, 4, 4).gameObject.AddComponent<AutoRotate>().RotateAngle = new Vector3(0, 0, 90);

        GameObject cabinet = Root("Cabinet", 20, 0, 0);
        Transform cabinetPoint = Obj(cabinet, "CameraPoint", 0, 0, 0).transform;
        SpriteRenderer cabinetBg = Pic(cabinet, "Background", "cabinet_wall", 17, 10, 0, 0, 5);

        nav.screens = new[]
        {
            new ScreenData { screenID = "PC", cameraPoint = pcPoint },
            new ScreenData { screenID = "MainRoom", cameraPoint = roomPoint },
            new ScreenData { screenID = "Cabinet", cameraPoint = cabinetPoint },
        };
        // The game starts on the middle screen, with PC to its left and Cabinet to its right.
        nav.startingScreenID = "MainRoom";
        nav.screenObjectRules = new[]
        {
            new ScreenObjectRule { target = shopUi, mode = ScreenVisibilityMode.ShowOnListed, screenIDs = new[] { "PC" } },
            new ScreenObjectRule { target = pile, mode = ScreenVisibilityMode.ShowOnListed, screenIDs = new[] { "MainRoom" } },
        };

        // ── Delivery (MainRoom) ──
        GameObject deliveryGo = Root("DeliveryArea", 0, 0, 0);
        DeliveryArea delivery = deliveryGo.AddComponent<DeliveryArea>();
        delivery.firstSlot = Obj(deliveryGo, "FirstSlot", -4.5f, -3, 0).transform;
        delivery.pileCenter = Obj(deliveryGo, "PileCenter", 2, -2.5f, 0).transform;
        // Two columns of at most two cells each, 1.3 units apart, starting at FirstSlot.
        delivery.columnsCount = 2;
        delivery.maxBoxesPerColumn = 2;
        delivery.columnSpacing = 1.3f;
        delivery.fallbackBoxHeight = 0.9f; // one cell: a 0.8 parcel (+ measuring padding) takes one, the tall 1.4 one two
        shopManager.deliveryArea = delivery;

        // ── Cabinet: shelf manager, container and one shelf in the scene ──
        ShelfManager shelfManager = Obj(cabinet, "ShelfManager", 0, 0, 0).AddComponent<ShelfManager>();
        GameObject container = Obj(cabinet, "ShelfContainer", 0, 0, 0);
        // Only one shelf exists in the scene; dynamic mode with an initial count of 5 is left to
        // ShelfManager, which holds this shelf and the container it lives in.
        ShelfView shelf = BuildShelf(container, clickFx);
        shelfManager.shelves = new List<ShelfView> { shelf };
        shelfManager.shelfContainer = container.transform;
        shelfManager.isDynamicMode = true;
        shelfManager.initialShelfCount = 5;
        scroller.shelfManager = shelfManager;
        scroller.shelfContainer = container.transform;
        scroller.followBackgroundSprite = true;
        // The scroller moves the same container that the shelf manager owns and can move the
        // cabinet background along with it.
        scroller.backgroundFollowTarget = cabinetBg.transform;

        // ── Unboxing root (MainRoom, hidden until an unboxing starts) ──
        GameObject unboxRoot = Root("UnboxingRoot", 0, 0, -3, null, false);
        GameObject sceneGo = Obj(unboxRoot, "BoxScene", 0, 0, 0);
        BoxSceneSetup sceneSetup = sceneGo.AddComponent<BoxSceneSetup>();
        SplineMaskSlicer slicer = sceneGo.AddComponent<SplineMaskSlicer>();
        // The packaging is drawn over the box (sorting order) but lies behind it in depth, so that clicks
        // (OnMouseDown picks the nearest collider) reach the box side and its sticker spot.
        sceneSetup.targetSprite = Pic(sceneGo, "TargetSprite", null, 0, 0, 0, 0, 0.4f);
        sceneSetup.targetSprite.sortingOrder = 5;
        sceneSetup.targetSprite.gameObject.AddComponent<PolygonCollider2D>();
        sceneSetup.targetSprite2 = Pic(sceneGo, "TargetSprite2", null, 0, 0, 0, 0, 0.5f);
        sceneSetup.targetSprite2.sortingOrder = -1;
        sceneSetup.itemMain = Pic(sceneGo, "ItemMain", null, 0, 0, 0, 0, 0);
        sceneSetup.itemMain.gameObject.AddComponent<PolygonCollider2D>();
        sceneSetup.itemMainPoint = Obj(sceneGo, "Pos_ItemMain", 0, 0, 0).transform;
        // The arrow container sits at z = -1, nearer to the camera than the box and its packaging.
        GameObject arrows = Obj(sceneGo, "Buttons", 0, 0, -1);
        sceneSetup.buttons = arrows;
        sceneSetup.slicer = slicer;
        slicer.target = sceneSetup.targetSprite;

        GameObject ruleGo = Obj(unboxRoot, "PackagingRule", 0, 0, 0);
        LineRenderer line = ruleGo.AddComponent<LineRenderer>();
        // The packaging rule draws with a 0.05-unit line; Show reports the line's point count
        // while the renderer is enabled.
        line.startWidth = line.endWidth = 0.05f;
        ruleGo.AddComponent<HiddenObjectOutline>();
        HiddenObjectGameRule rule = ruleGo.AddComponent<HiddenObjectGameRule>();
        rule.slicer = slicer;

        GameObject inspectGo = Obj(unboxRoot, "BoxInspect", 0, 0, 0);
        inspectGo.AddComponent<BoxSideSwipeAnimation>();
        BoxInspectLayer inspect = inspectGo.AddComponent<BoxInspectLayer>();
        inspect.itemMain = sceneSetup.itemMain;
        // The side spawn point sits 0.1 units nearer to the camera than the inspect root.
        inspect.sideSpawnPoint = Obj(inspectGo, "SideSpawnPoint", 0, 0, -0.1f).transform;
        // Four arrows, 3.2 units from the centre in each direction, all children of the shared
        // "Buttons" container.
        inspect.arrowLeft = Arrow(arrows, ArrowDirection.Left, -3.2f, 0);
        inspect.arrowRight = Arrow(arrows, ArrowDirection.Right, 3.2f, 0);
        inspect.arrowUp = Arrow(arrows, ArrowDirection.Up, 0, 3.2f);
        inspect.arrowDown = Arrow(arrows, ArrowDirection.Down, 0, -3.2f);
        inspect.stashButton = SceneBtn(inspectGo, "Btn_Stash", "В кладовку", -3.5f, -3.8f, clickFx, "В кладовку");
        ButtonClickEffect stashFx = inspect.stashButton.GetComponent<ButtonClickEffect>();        // particles placed in the scene
        stashFx.mode = ButtonClickEffect.EffectMode.Particle;
        // This particle system is placed under MainRoom, an active root, rather than under the
        // hidden unboxing root.
        stashFx.particleEffect = Obj(room, "Particles_StashClick", 0, 0, -4).AddComponent<ParticleSystem>();
        stashFx.particleEffect.gameObject.AddComponent<ParticleSystemRenderer>();
        ParticleSystem.MainModule stashMain = stashFx.particleEffect.main;
        stashMain.loop = false;
        // Looping and play-on-awake are turned off, so the system does not start by itself when
        // the scene loads.
        stashMain.playOnAwake = false;
        // The sell button shows "+$" as its effect text, while the stash button shows its own
        // label.
        inspect.sellButton = SceneBtn(inspectGo, "Btn_Sell", "Продать", 3.5f, -3.8f, clickFx, "+$");
        inspect.boxPriceLabel = WText(inspectGo, "BoxPriceLabel", "", 3.5f, -3f);

        GameObject revealGo = Obj(unboxRoot, "ToyReveal", 0, 0, 0);
        ToyRevealLayer reveal = revealGo.AddComponent<ToyRevealLayer>();
        reveal.toyRenderer = Pic(revealGo, "ToyRenderer", null, 0, 0, 0, 0.3f, -1);
        // The toy's sell and shelf buttons get 2 × 0.8 box colliders, the same size as their
        // sprites.
        reveal.colSell = Collider(Pic(revealGo, "Btn_SellToy", "button_sell_toy", 2, 0.8f, -3.5f, -3.8f, -1).gameObject, 2, 0.8f);
        reveal.colShelf = Collider(Pic(revealGo, "Btn_ToShelf", "button_to_shelf", 2, 0.8f, 3.5f, -3.8f, -1).gameObject, 2, 0.8f);
        reveal.toyPriceLabel = WText(revealGo, "ToyPriceLabel", "", 0, -2.6f);
        reveal.toyNameLabel = WText(revealGo, "ToyNameLabel", "", 0, 3.6f);
        reveal.shelfManager = shelfManager;

        unboxing.sceneSetup = sceneSetup;
        unboxing.packagingRule = rule;
        unboxing.boxInspectLayer = inspect;
        unboxing.toyRevealLayer = reveal;
        // The controller is given the hidden rig along with the shop layer and navigation roots.
        unboxing.unboxingRoot = unboxRoot;
        unboxing.shopUiRoot = shopLayer;
        unboxing.screenNavigationRoot = navRoot;

        // Scene load: every root that is saved active wakes up, in this order.
        foreach (GameObject root in _roots) root.SetActive(true);
        // Clearing the list makes any later use of Root outside Build fail, instead of adding to a
        // finished scene.
        _roots = null;
    }

    // ── Data ──

    private static CompanyData Company(string name, int fromWorldOrders, Color color)
    {
        CompanyData c = ScriptableObject.CreateInstance<CompanyData>();
        c.name = c.companyName = name;
        // The logo name is the company name lowercased, for example "logo_mimitoys".
        c.companyLogo = Art("logo_" + name.ToLowerInvariant(), 1, 1);
        c.panelColor = color;
        c.availableFromWorldOrders = fromWorldOrders;
        // Every company gets the same level steps, 2 then 4.
        c.stepsToNextLevel = new List<int> { 2, 4 };
        return c;
    }

    private static SeriesData Series(GameObject prefabs, string id, string brand, string title, CompanyData owner, string stickerId,
        params (string name, ToyRarity rarity, string line)[] toys)
    {
        SeriesData s = ScriptableObject.CreateInstance<SeriesData>();
        s.name = s.internalId = id;
        s.brandName = brand;
        s.seriesName = title;
        s.description = "Серия «" + title + "».";
        s.ownerCompany = owner;
        s.toys = new ToyData[toys.Length];
        for (int i = 0; i < toys.Length; i++)
        {
            ToyData t = ScriptableObject.CreateInstance<ToyData>();
            t.name = t.toyName = toys[i].name;
            // The first letter of the series id is uppercased and followed by a position counted
            // from 1: for "dogs", the third toy becomes "D3".
            t.idInSeries = id.Substring(0, 1).ToUpperInvariant() + (i + 1);
            t.internalId = "toy_" + id + "_" + t.idInSeries.ToLowerInvariant();
            t.hoverDescription = toys[i].line;
            t.toySprite = Art(t.internalId, 1, 1);
            t.series = s;
            t.rarity = toys[i].rarity;
            s.toys[i] = t;
        }
        // toyCount is the length of the toys array, so the two always agree.
        s.toyCount = toys.Length;
        s.insertSprite = Art("insert_" + id, 2.6f, 3.6f);

        // The insert card is a prefab under the inactive container; its sticker child carries the
        // sticker id that Box reads later.
        GameObject card = Obj(prefabs, "Vkladysh_" + id, 5.8f, 1.2f, -3.5f);
        card.AddComponent<SpriteRenderer>().sprite = s.insertSprite;
        card.AddComponent<VkladyshView>();
        GameObject sticker = Pic(card, "Sticker_" + stickerId, "sticker_" + stickerId, 0.8f, 0.8f, -0.5f, 0.8f, -0.1f).gameObject;
        // The sticker gets a collider of the same 0.8 × 0.8 size as its sprite, so it can be
        // clicked.
        Collider(sticker, 0.8f, 0.8f);
        sticker.AddComponent<VkladyshSticker>().stickerId = stickerId;
        s.vkladyshPrefab = card;
        return s;
    }

    // A box of a series: package prefab, packaging sprites, plain sprite sides and one side prefab that opens
    // (front/back for two sides; front/back/top/bottom for four, the top opens).
    private static BoxData Box(GameObject prefabs, string id, SeriesData series, string description, float price,
        BoxSideCount sideCount, int maxHits, float packageHeight, ParticleSystem burst, ParticleSystem burstExtra)
    {
        BoxData b = ScriptableObject.CreateInstance<BoxData>();
        string key = id.ToLowerInvariant();
        b.name = b.internalId = b.displayName = id;
        b.description = description;
        b.assignedSeries = series;
        b.basePrice = price;
        b.sideCount = sideCount;
        b.maxDamageHits = maxHits;
        b.packagingSprite = Art("packaging_" + key, 4.5f, 4.5f);
        b.packagingSpriteBack = Art("packaging_back_" + key, 4.5f, 4.5f);

        GameObject package = Obj(prefabs, "Package_" + id, 0, 0, 0);
        package.AddComponent<SpriteRenderer>().sprite = Art("parcel_" + key, 1.1f, packageHeight);
        Collider(package, 1.1f, packageHeight);
        package.AddComponent<BoxInstance>();
        package.AddComponent<BoxArrivalAnimation>();
        package.AddComponent<HoverSortElevator>();
        b.packagingPrefab = package;

        // The includeInactive argument is true because the card lives under the inactive prefab
        // container; a series built without a card here would make this line fail.
        string sticker = series.vkladyshPrefab.GetComponentInChildren<VkladyshSticker>(true).stickerId;
        bool four = sideCount == BoxSideCount.Four;
        // The openable side is "Top" for four sides and "Back" for two, and it appears at index 2
        // or index 1 of sides respectively.
        GameObject open = Obj(prefabs, "Side_" + id + (four ? "_Top" : "_Back"), 0, 0, 0);
        Sprite[] stages = { Art(key + (four ? "_top" : "_back"), 3, 3), Art(key + "_torn", 3, 3) };
        open.AddComponent<SpriteRenderer>().sprite = stages[0];
        Collider(open, 3, 3);
        open.AddComponent<ShakeAnimation>();
        BoxSideClickSequence seq = open.AddComponent<BoxSideClickSequence>();
        seq.clickSprites = stages;
        // Two clicks, matching the two stage sprites: the closed side and then the torn one.
        seq.clicksRequired = 2;
        seq.capsuleSprite = Art("capsule_" + key, 1.5f, 1.5f);
        seq.capsuleTopSprite = Art("capsule_top_" + key, 1.5f, 0.75f);
        seq.capsuleBottomSprite = Art("capsule_bottom_" + key, 1.5f, 0.75f);
        seq.capsuleBreakParticlesPrefab = burst;
        seq.capsuleBreakParticlesExtraPrefab = burstExtra;
        // The sticker spot is a child of the openable side, in its lower right corner and 0.2
        // units nearer to the camera, and it carries the series' sticker id.
        GameObject spot = Obj(open, "StickerSpot_" + sticker, 1f, -1f, -0.2f);
        Collider(spot, 0.6f, 0.6f);
        spot.AddComponent<GetVkladyshSticker>().stickerId = sticker;

        // Plain sides hold only a sprite named after the box key and the side, for example
        // "catbox_front".
        BoxSide Plain(string side) => new BoxSide { sprite = Art(key + "_" + side, 3, 3) };
        b.sides = four
            ? new[] { Plain("front"), Plain("back"), new BoxSide { prefab = open }, Plain("bottom") }
            : new[] { Plain("front"), new BoxSide { prefab = open } };
        // Damaged sides start out as the same number of empty entries as sides, one for each
        // index.
        b.damagedSides = new BoxSide[b.sides.Length];
        for (int i = 0; i < b.damagedSides.Length; i++) b.damagedSides[i] = new BoxSide();

        // Toy prices come from the series' suggestion for each rarity at this box's price; a
        // series used by several boxes would keep the prices from the last Box call.
        foreach (ToyData t in series.toys) t.basePrice = series.GetSuggestedToyPrice(t.rarity, price);
        return b;
    }

    // ── Cabinet shelf: back, square template, label, collection button, info line, sell button and count templates ──
    private static ShelfView BuildShelf(GameObject container, GameObject clickFx)
    {
        // The shelf sits 3.4 units above the container, with its back at z = 0.1 behind the items.
        GameObject go = Obj(container, "Shelf_1", 0, 3.4f, 0);
        ShelfView shelf = go.AddComponent<ShelfView>();
        shelf.backRenderer = Pic(go, "Back", "shelf_back", 14, 2, 0, 0, 0.1f);
        shelf.squareTemplate = Pic(go, "SquareTemplate", "shelf_square", 1, 1, 0, -0.1f, 0).gameObject;
        shelf.seriesLabel = WText(go, "SeriesLabel", "", -4.5f, 0.75f);
        shelf.btnAction = SceneBtn(go, "Btn_Collection", "Коллекция", 5.6f, 0.75f, clickFx, "");
        shelf.actionPriceText = WText(shelf.btnAction.gameObject, "PriceText", "", 0, 0);
        shelf.lineInfoContainer = Obj(go, "LineInfo", 0, 0.75f, -0.1f);
        shelf.infoTMP = WText(shelf.lineInfoContainer, "InfoTMP", "", 0, 0);
        shelf.itemSellButtonTemplate = SceneBtn(go, "ItemSellButton", "", 0, 0, clickFx, "");
        // The per-item sell button template is set to be disabled during unboxing.
        shelf.itemSellButtonTemplate.disableDuringUnboxing = true;
        WText(shelf.itemSellButtonTemplate.gameObject, "PriceText", "", 0, 0);
        // The count label template starts out as "x1".
        shelf.itemCountTemplate = WText(go, "CountTemplate", "x1", 0, 0);
        return shelf;
    }

    // ── Building blocks ──

    private static GameObject Root(string name, float x, float y, float z, Type transform = null, bool active = true)
    {
        // Objects are created inactive and made active only by the loop at the end of Build, so
        // Awake and OnEnable wait until every field has been set.
        GameObject go = transform == null ? new GameObject(name) : new GameObject(name, transform);
        go.SetActive(false);
        go.transform.position = new Vector3(x, y, z);
        // Roots passed with active set to false stay inactive for good as far as Build is
        // concerned.
        if (active) _roots.Add(go);
        return go;
    }

    private static GameObject Obj(GameObject parent, string name, float x, float y, float z)
    {
        GameObject go = new GameObject(name);
        // The local transform is kept rather than the world one, so the coordinates that follow
        // are relative to the parent.
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = new Vector3(x, y, z);
        return go;
    }

    private static GameObject UI(GameObject parent, string name, float x, float y, float w, float h, params Type[] components)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchoredPosition = new Vector2(x, y);
        // Anchored position and size are in canvas pixels; the components are added in the order
        // given.
        rt.sizeDelta = new Vector2(w, h);
        foreach (Type c in components) go.AddComponent(c);
        return go;
    }

    private static TextMeshProUGUI UText(GameObject parent, string name, float x, float y, string text)
    {
        // Every UI text gets a fixed 400 × 50 box.
        TextMeshProUGUI t = UI(parent, name, x, y, 400, 50).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    private static Button UButton(GameObject parent, string name, float x, float y, string label)
    {
        GameObject go = UI(parent, name, x, y, 80, 80, typeof(Image), typeof(Button));
        UText(go, "Text", 0, 0, label);
        Button b = go.GetComponent<Button>();
        // The Image is set as the button's target graphic, so its tint reflects the button's
        // state.
        b.targetGraphic = go.GetComponent<Image>();
        return b;
    }

    private static TextMeshPro WText(GameObject parent, string name, string text, float x, float y)
    {
        // World texts sit 0.2 units nearer to the camera than their parent, so they draw over its
        // sprite.
        TextMeshPro t = Obj(parent, name, x, y, -0.2f).AddComponent<TextMeshPro>();
        t.text = text;
        t.fontSize = 4f;
        t.alignment = TextAlignmentOptions.Center;
        return t;
    }

    private static SpriteRenderer Pic(GameObject parent, string name, string art, float w, float h, float x, float y, float z)
    {
        SpriteRenderer r = Obj(parent, name, x, y, z).AddComponent<SpriteRenderer>();
        // With null art, the renderer is left without a sprite and w and h are ignored.
        if (art != null) r.sprite = Art(art, w, h);
        return r;
    }

    private static BoxCollider2D Collider(GameObject go, float w, float h)
    {
        BoxCollider2D c = go.AddComponent<BoxCollider2D>();
        c.size = new Vector2(w, h);
        return c;
    }

    private static SideArrow Arrow(GameObject parent, ArrowDirection dir, float x, float y)
    {
        GameObject go = Pic(parent, "Arrow_" + dir, "arrow_" + dir.ToString().ToLowerInvariant(), 0.8f, 0.8f, x, y, 0).gameObject;
        Collider(go, 0.8f, 0.8f);
        SideArrow a = go.AddComponent<SideArrow>();
        a.direction = dir;
        return a;
    }

    private static SceneButton SceneBtn(GameObject parent, string name, string label, float x, float y, GameObject clickFx, string fxText)
    {
        SpriteRenderer r = Pic(parent, name, "button_" + name.ToLowerInvariant(), 2, 0.8f, x, y, -0.1f);
        Collider(r.gameObject, 2, 0.8f);
        SceneButton b = r.gameObject.AddComponent<SceneButton>();
        b.normal.sprite = r.sprite;
        ButtonClickEffect fx = r.gameObject.AddComponent<ButtonClickEffect>();
        fx.effectPrefab = clickFx;
        fx.effectText = fxText;
        if (label.Length > 0) WText(r.gameObject, "Label", label, 0, 0);
        return b;
    }

    // A blank placeholder sprite of w × h world units (10 pixels per unit), named after what it stands for.
    private static Sprite Art(string name, float w, float h)
    {
        // At 10 pixels per unit, 4.5 × 4.5 becomes 45 × 45 pixels and 1.5 × 0.75 becomes 15 × 8
        // (7.5 rounds to 8); sizes are never smaller than 1 pixel.
        int pw = Mathf.Max(1, Mathf.RoundToInt(w * 10)), ph = Mathf.Max(1, Mathf.RoundToInt(h * 10));
        Texture2D tex = new Texture2D(pw, ph) { name = name };
        // The pivot is at the centre and the sprite uses 10 pixels per unit, so it spans exactly w
        // × h world units.
        Sprite s = UnityEngine.Sprite.Create(tex, new Rect(0, 0, pw, ph), new Vector2(0.5f, 0.5f), 10f);
        s.name = name;
        return s;
    }

    private static AudioClip Sound(string name, float seconds = 0.5f) =>
        AudioClip.Create(name, Mathf.RoundToInt(seconds * 22050), 1, 22050, false);

    private static void Pool(BlindBoxAutoAudio.AudioClipPool pool, float volume, float seconds, params string[] clips)
    {
        pool.volume = volume;
        // Each name becomes one clip, and every clip in the pool has the same length.
        pool.clips = Array.ConvertAll(clips, c => Sound(c, seconds));
    }

    // Private [SerializeField] fields, as the inspector sets them.
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
}
