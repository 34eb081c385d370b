using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Префаб PF_ItemPanel.
///
/// Иерархия узлов (children):
///   - SeriesImage (внутри — ToyImage, опционально), TMP_Title, TMP_Description, TMP_Price, Buy_Button (с TMP), BuyOverlay (опционально).
///   - ToyImage вёрстается в префабе; при его отсутствии код создаёт дочерний Image автоматически.
///   - Для анимации покупки удобнее добавить BuyOverlay: Image (Type=Filled, Method=Horizontal, Origin=Left),
///     растянуть на всю панель, цвет белый с alpha ~100. Скрыт по умолчанию — кликер его показывает.
/// </summary>
public class ItemPanelUI : MonoBehaviour
{
    /// <summary>
    /// Spawned into the parent in the panel's place when the company level is too low; at most one
    /// instance is kept in spawnedLockedObject.
    /// </summary>
    [Header("Locked-префаб (уровень компании недостаточен)")]
    public GameObject lockedPrefab;

    [Header("HiddenButKnown — серия скрыта с рынка")]
    public Color hiddenColor = Color.black;
    /// <summary>
    /// Applied to the CanvasGroup, so it dims the whole card, children included.
    /// </summary>
    [Range(0f, 1f)] public float hiddenAlpha = 0.5f;

    [Header("Анимация покупки")]
    [Tooltip("Image: Type=Filled, Method=Horizontal, Origin=Left.\nРастянуть на панель, белый цвет alpha~100. Выключен по умолчанию.")]
    public Image buyOverlay;
    /// <summary>
    /// Unscaled seconds; at 0 the sweep loop never runs and the delivery fires within the same
    /// click.
    /// </summary>
    public float sweepDuration = 0.45f;

    [Header("Фигурка внутри SeriesImage")]
    [Tooltip("Если true, common-фигурки будут циклично меняться.")]
    public bool cycleShowcaseToys = true;
    [Tooltip("Интервал между сменой фигурок.")]
    public float showcaseSwitchInterval = 2.2f;
    [Tooltip("Длительность fade-out/fade-in при смене фигурки.")]
    public float showcaseFadeDuration = 0.22f;
    [Tooltip("Показывать фигурку и в hidden-состоянии карточки.")]
    public bool showToyInHiddenState = true;
    [Tooltip("Внутренний отступ дочерней фигурки от краёв SeriesImage.")]
    public Vector2 toyImagePadding = new Vector2(10f, 10f);
    [Tooltip("Насколько непрозрачна фигурка поверх коробки.")]
    [Range(0f, 1f)] public float toyImageAlpha = 1f;

    // ── Кэш компонентов ──
    private Image panelBg, seriesImage, seriesToyImage;
    private TextMeshProUGUI tmpTitle, tmpDescription, tmpPrice;
    private Button buyButton;
    private TextMeshProUGUI tmpBuy;
    private CanvasGroup selfGroup;

    // ── Состояние ──
    private BoxListing listing;
    private CompanyData company;
    private Color companyColor;
    /// <summary>
    /// Returns the delivery to run after the animation; a null result means the purchase was
    /// refused and nothing plays.
    /// </summary>
    private Func<BoxListing, CompanyData, Action> onBuyCallback;
    private const float BuyCooldown = 0.5f;
    /// <summary>
    /// Far in the past so the very first click is never blocked by the cooldown.
    /// </summary>
    private float lastBuyTime = -999f;
    private bool isAnimating;
    private GameObject spawnedLockedObject;
    /// <summary>
    /// Held until the sweep ends, then cleared before it is invoked so one purchase delivers at
    /// most once.
    /// </summary>
    private Action pendingDelivery;
    private Color buyBaseColor;
    private bool isShuttingDown;
    private Coroutine showcaseRoutine;
    /// <summary>
    /// Kept across Refresh calls and clamped to the current pool size, so a redraw does not restart
    /// the cycle from the first toy.
    /// </summary>
    private int showcaseIndex;
    private readonly List<ToyData> showcasePool = new List<ToyData>();

    // ─── Инициализация ───

    public void Setup(BoxListing bl, CompanyData comp, Color tintColor, Func<BoxListing, CompanyData, Action> onBuy)
    {
        listing = bl;
        company = comp;
        companyColor = tintColor;
        onBuyCallback = onBuy;

        // Автонаходим дочерние элементы по имени
        panelBg = GetComponent<Image>();
        seriesImage = FindChild<Image>("SeriesImage");
        tmpTitle = FindChild<TextMeshProUGUI>("TMP_Title");
        tmpDescription = FindChild<TextMeshProUGUI>("TMP_Description");
        tmpPrice = FindChild<TextMeshProUGUI>("TMP_Price");

        var buyTrans = transform.Find("Buy_Button");
        if (buyTrans != null)
        {
            buyButton = buyTrans.GetComponent<Button>();
            // The label is the first TextMeshProUGUI anywhere under the button.
            tmpBuy = buyTrans.GetComponentInChildren<TextMeshProUGUI>();
        }

        // An overlay assigned in the inspector wins over the child lookup.
        if (buyOverlay == null)
        {
            var overlayTrans = transform.Find("BuyOverlay");
            if (overlayTrans != null) buyOverlay = overlayTrans.GetComponent<Image>();
        }
        if (buyOverlay != null)
        {
            buyOverlay.fillAmount = 0f;
            buyOverlay.gameObject.SetActive(false);
        }

        selfGroup = GetComponent<CanvasGroup>();
        // A CanvasGroup is added when missing because the hidden state dims through it.
        if (selfGroup == null) selfGroup = gameObject.AddComponent<CanvasGroup>();

        EnsureSeriesToyImage();

        buyButton?.onClick.RemoveAllListeners();
        buyButton?.onClick.AddListener(OnBuyClicked);

        Refresh();
    }

    public void Refresh()
    {
        // Refresh before Setup, or with missing data, leaves the card as it is.
        if (listing == null || company == null) return;

        // Ворлд-ордерный гейт: доступно ли действие с этой серией сейчас.
        // Недоступно -> скрыта полностью (как compLocked).
        int totalWorldOrders = WorldOrderTracker.Instance != null
            ? WorldOrderTracker.Instance.TotalWorldOrders : 0;
        // With no WorldOrderTracker, 0 orders are passed to both world checks.
        bool worldCompanyOk = company.IsWorldUnlocked(totalWorldOrders);
        bool worldListingOk = listing.IsWorldUnlocked(totalWorldOrders);

        bool compUnlocked = company.currentLevel >= listing.availableFromLevel;
        bool hidden = listing.isCurrentlyHidden;

        if (!worldCompanyOk || !worldListingOk) { ShowWorldLocked(); return; }
        if (!compUnlocked) { ShowLocked(); return; }
        if (hidden) { ShowHiddenButKnown(); return; }
        ShowAvailable();
    }

    // ─── Ворлд-гейт: скрыта ───

    private void ShowWorldLocked()
    {
        DestroyLocked();
        StopShowcaseRoutine();
        HideSeriesToyImage();
        // Deactivating runs OnDisable, which stops the showcase and finishes a purchase still
        // animating.
        gameObject.SetActive(false); // панель неактивна
    }

    // ─── Доступна ───

    private void ShowAvailable()
    {
        DestroyLocked();
        gameObject.SetActive(true);

        if (selfGroup != null) selfGroup.alpha = 1f;
        // Restores the company tint that the hidden state replaced.
        if (panelBg != null) panelBg.color = companyColor;
        if (buyButton != null) buyButton.gameObject.SetActive(true);

        var d = listing.boxData;
        if (seriesImage != null) seriesImage.sprite = d.GetSideSprite(0);
        if (tmpTitle != null) tmpTitle.text = d.displayName;
        if (tmpDescription != null) tmpDescription.text = d.description;
        // Two decimals with the current culture's separator, e.g. a basePrice of 12.5 shows as
        // $12.50.
        if (tmpPrice != null) tmpPrice.text = $"${d.basePrice:F2}";
        if (tmpBuy != null) tmpBuy.text = "Купить";
        RefreshSeriesToyShowcase(true);
    }

    // ─── Hidden but known: ознакомление, покупка невозможна ───

    private void ShowHiddenButKnown()
    {
        DestroyLocked();
        gameObject.SetActive(true);

        // Without the button no purchase can start from a hidden card.
        if (buyButton != null) buyButton.gameObject.SetActive(false);
        if (panelBg != null) panelBg.color = hiddenColor;
        if (selfGroup != null) selfGroup.alpha = hiddenAlpha;

        var d = listing.boxData;
        if (seriesImage != null) seriesImage.sprite = d.GetSideSprite(0);
        if (tmpTitle != null) tmpTitle.text = d.displayName;
        if (tmpDescription != null) tmpDescription.text = "Нет в наличии";
        if (tmpPrice != null) tmpPrice.text = "";
        // The toy shows only when showToyInHiddenState allows it.
        RefreshSeriesToyShowcase(showToyInHiddenState);
    }

    // ─── Locked ───

    private void ShowLocked()
    {
        StopShowcaseRoutine();
        HideSeriesToyImage();
        gameObject.SetActive(false);
        if (spawnedLockedObject != null) return;
        if (lockedPrefab == null) return;

        spawnedLockedObject = Instantiate(lockedPrefab, transform.parent);
        // Instantiate appends it last; moving it to the panel's index puts it in the same layout
        // slot the inactive panel holds.
        spawnedLockedObject.transform.SetSiblingIndex(transform.GetSiblingIndex());
    }

    private void DestroyLocked()
    {
        if (spawnedLockedObject == null) return;
        Destroy(spawnedLockedObject);
        spawnedLockedObject = null;
        // Reactivates the panel; ShowWorldLocked turns it off again right after.
        gameObject.SetActive(true);
    }

    // ─── Покупка ───

    private void OnBuyClicked()
    {
        // Guards in order: a sweep already running, a 0.5 s unscaled cooldown, a missing
        // inventory, and a price above the balance.
        if (isAnimating) return;
        if (Time.unscaledTime - lastBuyTime < BuyCooldown) return;
        if (PlayerInventory.Instance == null) return;
        if (!PlayerInventory.Instance.CanAfford(listing.boxData.basePrice)) return;

        // The callback makes the purchase decision; this card only plays the animation for an
        // accepted one.
        var delivery = onBuyCallback?.Invoke(listing, company);
        if (delivery != null)
        {
            // The cooldown restarts only after an accepted purchase.
            lastBuyTime = Time.unscaledTime;
            StartCoroutine(BuyAnimation(delivery));
        }
    }

    private IEnumerator BuyAnimation(Action onComplete)
    {
        isAnimating = true;
        pendingDelivery = onComplete;
        // Stored in a field so CompleteBuy can restore it even when OnDisable ends the sweep
        // early.
        Color baseColor = buyBaseColor = panelBg != null ? panelBg.color : companyColor;
        // 45% of the way from the card colour to white.
        Color flashColor = Color.Lerp(baseColor, Color.white, 0.45f);

        if (buyOverlay != null)
        {
            buyOverlay.fillAmount = 0f;
            buyOverlay.gameObject.SetActive(true);
        }

        float elapsed = 0f;
        while (elapsed < sweepDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / sweepDuration);
            float eased = Mathf.SmoothStep(0f, 1f, t);
            if (buyOverlay != null) buyOverlay.fillAmount = eased;
            // sin(t·π) is 0 at both ends and 1 at t = 0.5, so the flash peaks mid-sweep and fades
            // back, while SmoothStep eases the fill.
            if (panelBg != null) panelBg.color = Color.Lerp(baseColor, flashColor, Mathf.Sin(t * Mathf.PI));
            yield return null;
        }

        CompleteBuy();
    }

    // Конец покупки: оверлей скрыт, цвет карточки возвращён, доставка передана дальше.
    private void CompleteBuy()
    {
        // Reached from the end of the sweep or from OnDisable; it resets the overlay and colour,
        // then hands the delivery on.
        if (buyOverlay != null)
        {
            buyOverlay.fillAmount = 0f;
            buyOverlay.gameObject.SetActive(false);
        }
        if (panelBg != null) panelBg.color = buyBaseColor;

        isAnimating = false;
        var delivery = pendingDelivery;
        pendingDelivery = null;
        // During quit the delivery is dropped instead of run.
        if (!isShuttingDown) delivery?.Invoke();
    }

    private void EnsureSeriesToyImage()
    {
        // Order of search: a direct child named ToyImage, then the first direct child with an
        // Image, then a new ToyImage child.
        if (seriesImage == null) return;
        // Once cached, layout and alpha are not reapplied, so later padding changes do not reach
        // this image.
        if (seriesToyImage != null) return;

        var existing = seriesImage.transform.Find("ToyImage");
        if (existing != null) seriesToyImage = existing.GetComponent<Image>();
        if (seriesToyImage == null)
        {
            for (int i = 0; i < seriesImage.transform.childCount; i++)
            {
                var child = seriesImage.transform.GetChild(i);
                if (child == null) continue;
                var childImg = child.GetComponent<Image>();
                if (childImg == null) continue;
                seriesToyImage = childImg;
                break;
            }
        }

        if (seriesToyImage == null)
        {
            var go = new GameObject("ToyImage", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(seriesImage.transform, false);
            seriesToyImage = go.GetComponent<Image>();
        }

        var rt = seriesToyImage.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(toyImagePadding.x, toyImagePadding.y);
        rt.offsetMax = new Vector2(-toyImagePadding.x, -toyImagePadding.y);
        seriesToyImage.preserveAspect = true;
        seriesToyImage.raycastTarget = false;

        var c = seriesToyImage.color;
        c.a = toyImageAlpha;
        seriesToyImage.color = c;

        // Starts hidden until SetShowcaseToy gives it a sprite.
        seriesToyImage.gameObject.SetActive(false);
    }

    private void RefreshSeriesToyShowcase(bool visible)
    {
        EnsureSeriesToyImage();
        // Hides the toy when it should not show, when there is no image, or when the box has no
        // assigned series.
        if (!visible || seriesToyImage == null || listing?.boxData?.assignedSeries == null)
        {
            StopShowcaseRoutine();
            HideSeriesToyImage();
            return;
        }

        BuildShowcasePool(listing.boxData.assignedSeries);
        if (showcasePool.Count == 0)
        {
            StopShowcaseRoutine();
            HideSeriesToyImage();
            return;
        }

        // Keeps the previous position when the pool shrinks, e.g. index 4 with a 3-toy pool
        // becomes 2.
        showcaseIndex = Mathf.Clamp(showcaseIndex, 0, showcasePool.Count - 1);
        SetShowcaseToy(showcasePool[showcaseIndex], instant: true);

        if (cycleShowcaseToys && showcasePool.Count > 1)
        {
            // Stopped first so only one cycle coroutine runs at a time.
            StopShowcaseRoutine();
            showcaseRoutine = StartCoroutine(ShowcaseCycleRoutine());
        }
        else
        {
            StopShowcaseRoutine();
        }
    }

    private void BuildShowcasePool(SeriesData series)
    {
        // Pool is the common toys that have sprites; if there are none, every toy with a sprite is
        // used instead.
        showcasePool.Clear();
        if (series == null || series.toys == null) return;

        for (int i = 0; i < series.toys.Length; i++)
        {
            var toy = series.toys[i];
            if (toy == null) continue;
            if (toy.toySprite == null) continue;
            if (toy.rarity != ToyRarity.Common) continue;
            showcasePool.Add(toy);
        }

        if (showcasePool.Count == 0)
        {
            for (int i = 0; i < series.toys.Length; i++)
            {
                var toy = series.toys[i];
                if (toy == null || toy.toySprite == null) continue;
                showcasePool.Add(toy);
            }
        }
    }

    private IEnumerator ShowcaseCycleRoutine()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(showcaseSwitchInterval);
            // Ends the cycle if the image is gone or the pool no longer has two toys to switch
            // between.
            if (seriesToyImage == null || showcasePool.Count <= 1) yield break;

            // Wraps around, e.g. index 2 in a 3-toy pool goes to 0.
            int nextIndex = (showcaseIndex + 1) % showcasePool.Count;
            var nextToy = showcasePool[nextIndex];

            // Fade out, swap the sprite at full target alpha, then fade back in from 0.
            yield return FadeSeriesToyAlpha(toyImageAlpha, 0f, showcaseFadeDuration);
            showcaseIndex = nextIndex;
            SetShowcaseToy(nextToy, instant: true);
            yield return FadeSeriesToyAlpha(0f, toyImageAlpha, showcaseFadeDuration);
        }
    }

    private IEnumerator FadeSeriesToyAlpha(float from, float to, float duration)
    {
        if (seriesToyImage == null) yield break;
        Color startColor = seriesToyImage.color;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Tiny positive durations jump straight to the end value instead of dividing by nearly
            // zero.
            float t = duration > 0.0001f ? Mathf.Clamp01(elapsed / duration) : 1f;
            var c = startColor;
            c.a = Mathf.Lerp(from, to, t);
            seriesToyImage.color = c;
            yield return null;
        }
        // Sets the exact target, which is the only assignment when the duration is 0 or less and
        // the loop is skipped.
        var end = seriesToyImage.color;
        end.a = to;
        seriesToyImage.color = end;
    }

    private void SetShowcaseToy(ToyData toy, bool instant)
    {
        if (seriesToyImage == null) return;
        if (toy == null || toy.toySprite == null)
        {
            HideSeriesToyImage();
            return;
        }

        seriesToyImage.sprite = toy.toySprite;
        seriesToyImage.gameObject.SetActive(true);

        var c = seriesToyImage.color;
        // Instant sets the target alpha; otherwise the current alpha is kept for a running fade.
        c.a = instant ? toyImageAlpha : c.a;
        seriesToyImage.color = c;
    }

    private void HideSeriesToyImage()
    {
        if (seriesToyImage == null) return;
        seriesToyImage.sprite = null;
        seriesToyImage.gameObject.SetActive(false);
    }

    private void StopShowcaseRoutine()
    {
        if (showcaseRoutine != null)
        {
            StopCoroutine(showcaseRoutine);
            showcaseRoutine = null;
        }
    }

    // ─── Утилита ───

    private T FindChild<T>(string childName) where T : Component
    {
        // A plain name makes Transform.Find search direct children only.
        var trans = transform.Find(childName);
        if (trans == null) return null;
        return trans.GetComponent<T>();
    }

    // При закрытии игры: отложенная доставка отбрасывается.
    private void OnApplicationQuit()
    {
        // Unity calls this before the quit-time OnDisable, so the flag makes that OnDisable drop
        // the delivery.
        isShuttingDown = true;
        pendingDelivery = null;
        StopShowcaseRoutine();
    }

    // При включении панели с её листингом фигурка снова циклично меняется.
    private void OnEnable()
    {
        // Before Setup the listing is null, so the first activation skips this.
        if (listing != null) RefreshSeriesToyShowcase(!listing.isCurrentlyHidden || showToyInHiddenState);
    }

    // При отключении панели корутины останавливаются; при выходе из игры доставка отбрасывается,
    // иначе покупка завершается сразу.
    private void OnDisable()
    {
        // Disabling mid-sweep delivers right away rather than losing the purchase.
        if (isShuttingDown)
            pendingDelivery = null;
        else if (isAnimating)
            CompleteBuy();
        isAnimating = false;
        StopShowcaseRoutine();
    }

    // При уничтожении панели убираем locked-объект и отбрасываем доставку.
    private void OnDestroy()
    {
        if (spawnedLockedObject != null)
            Destroy(spawnedLockedObject);
        pendingDelivery = null;
        StopShowcaseRoutine();
    }
}
