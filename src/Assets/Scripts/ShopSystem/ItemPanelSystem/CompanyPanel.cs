/*
 * Builds and refreshes one company's block in the shop UI. Setup stores the company and the buy
 * callback, then runs in a fixed order. It finds child UI elements by name, applies the title,
 * logo and colour, clones the template row for each listing that has a box, and draws the level
 * text and slider. Every cloned row gets the same buy callback unchanged. RefreshLevel redraws the
 * level display and tells every row to refresh.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CompanyPanel : MonoBehaviour
{
    [Header("Префаб/шаблон строки товара (ItemPanel_UI)")]
    [Tooltip("Один ItemPanel_UI на сцене — шаблон. Клонируется под каждый listing, оригинал удаляется.")]
    public ItemPanelUI templateItemPanel;

    // runtime-ссылки ищутся динамически по имени
    private Image panelImage;
    private TextMeshProUGUI tmpTitle;
    private Image logoImage;
    private TextMeshProUGUI tmpLevel;
    private Slider slider;
    private CanvasGroup canvasGroup;

    private readonly List<ItemPanelUI> spawnedItemPanels = new List<ItemPanelUI>();

    public CompanyData CompanyData { get; private set; }

    private System.Func<BoxListing, CompanyData, System.Action> onBuyCallback;

    public void Setup(CompanyData data, System.Func<BoxListing, CompanyData, System.Action> onBuy)
    {
        if (data == null)
        {
            Debug.LogError("[CompanyPanel] CompanyData == null на " + gameObject.name);
            return;
        }

        CompanyData = data;
        onBuyCallback = onBuy;
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

        // The lookup must come first, because ApplyVisuals and RefreshLevel read the references it
        // fills and skip any that are still null.
        FindPanelElements();
        ApplyVisuals();
        SpawnItemPanels();
        RefreshLevel();
    }

    private void FindPanelElements()
    {
        // Transform.Find searches only direct children, so the elements must sit under a child
        // named exactly Panel. If it is missing, every reference stays null and the later steps
        // draw nothing.
        Transform panelRoot = transform.Find("Panel");
        if (panelRoot == null)
        {
            Debug.LogError("[CompanyPanel] 'Panel' не найден в " + gameObject.name);
            return;
        }

        panelImage = panelRoot.GetComponent<Image>();

        tmpTitle = FindTMP(panelRoot, "TMP_Title");
        logoImage = FindImage(panelRoot, "LogoImage");
        tmpLevel = FindTMP(panelRoot, "TMP_Level");
        slider = panelRoot.GetComponentInChildren<Slider>();
    }

    private void SpawnItemPanels()
    {
        // Rows from an earlier call are destroyed before new clones are made.
        foreach (ItemPanelUI panel in spawnedItemPanels)
        {
            if (panel != null)
                Destroy(panel.gameObject);
        }
        spawnedItemPanels.Clear();

        if (templateItemPanel == null)
        {
            Debug.LogError("[CompanyPanel] templateItemPanel не назначен на " + gameObject.name);
            return;
        }

        if (CompanyData.listings == null || CompanyData.listings.Count == 0)
        {
            Debug.LogWarning($"[CompanyPanel] У {CompanyData.companyName} нет listings.");
            // With no listings the template is still destroyed, so the unfilled row does not stay
            // on screen.
            Destroy(templateItemPanel.gameObject);
            templateItemPanel = null;
            return;
        }

        foreach (BoxListing listing in CompanyData.listings)
        {
            if (listing?.boxData == null)
            {
                Debug.LogWarning($"[CompanyPanel] Listing без boxData у {CompanyData.companyName}.");
                continue;
            }

            // Clones are parented to this object and then activated, so they show whatever the
            // template's own active state is.
            ItemPanelUI clone = Instantiate(templateItemPanel, transform);
            clone.gameObject.SetActive(true);
            clone.gameObject.name = $"ItemPanel_{listing.boxData.displayName}";
            clone.Setup(listing, CompanyData, CompanyData.panelColor, onBuyCallback);
            spawnedItemPanels.Add(clone);
        }

        // The template is destroyed and its reference cleared after cloning. A second Setup call
        // therefore finds it null, logs an error and leaves no rows.
        Destroy(templateItemPanel.gameObject);
        templateItemPanel = null;
    }

    public void RefreshLevel()
    {
        if (CompanyData == null) return;

        if (tmpLevel != null)
            tmpLevel.text = $"Lv.{CompanyData.currentLevel}";

        if (slider != null)
        {
            int stepsForNext = CompanyData.StepsToNextLevel;
            slider.minValue = 0;
            // At max level StepsToNextLevel is 0, so the range falls back to 0..1 rather than zero
            // width. At level 2 of {5, 10, 20} with 4 steps, the slider shows 4 of 10.
            slider.maxValue = stepsForNext > 0 ? stepsForNext : 1;
            slider.value = CompanyData.currentSteps;
            slider.interactable = false;
        }

        foreach (ItemPanelUI clone in spawnedItemPanels)
        {
            if (clone != null)
                clone.Refresh();
        }
    }

    private void ApplyVisuals()
    {
        if (tmpTitle != null)
            tmpTitle.text = CompanyData.companyName;
        if (logoImage != null)
            logoImage.sprite = CompanyData.companyLogo;
        if (panelImage != null)
            panelImage.color = CompanyData.panelColor;
    }

    /// <summary>
    /// Both lookup helpers search only direct children. They log a warning and return null when the
    /// name is absent, and a child without the component also gives null.
    /// </summary>
    private TextMeshProUGUI FindTMP(Transform parent, string name)
    {
        Transform t = parent.Find(name);
        if (t == null) { Debug.LogWarning($"[CompanyPanel] '{name}' не найден в {parent.name}"); return null; }
        return t.GetComponent<TextMeshProUGUI>();
    }

    private Image FindImage(Transform parent, string name)
    {
        Transform t = parent.Find(name);
        if (t == null) { Debug.LogWarning($"[CompanyPanel] '{name}' не найден в {parent.name}"); return null; }
        return t.GetComponent<Image>();
    }
}
