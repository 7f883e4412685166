// Stand-in for the game's inventory screen: the player and container panels and the crafting panel (recipe list, tabs, craft button, crafting timer).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour {
    public static InventoryGui instance { get; private set; }
    public RectTransform m_inventoryRoot, m_player, m_info, m_crafting, m_container;
    public TMP_Text m_playerItems, m_containerName, m_containerItems;
    public Button m_craftButton, m_variantButton, m_tabCraft, m_tabUpgrade;
    public TMP_Text m_recipeName, m_recipeDecription;
    public Image m_recipeIcon;
    public Scrollbar m_recipeListScroll;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public GameObject[] m_recipeRequirementList;
    public float m_recipeListSpace = 30f;
    public int m_multiCraftAmount = 5;
    public float m_craftDuration = 1f;
    /// <summary>
    /// These four panel checks always give false here, while the game's inventory screen reports
    /// whether its skills, text, trophies and achievements panels are open.
    /// </summary>
    public bool IsSkillsPanelOpen => false;
    public bool IsTextPanelOpen => false;
    public bool IsTrophisPanelOpen => false;
    public bool IsAchievementsPanelOpen => false;

    List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    RecipeDataPair m_selectedRecipe;
    Recipe m_craftRecipe;
    float m_craftTimer = -1f;
    int m_selectedVariant;
    bool m_multiCrafting, m_touchMultiCrafting;
    Container m_currentContainer;
    CraftingStation m_station;
    int m_shownFrame;

    /// <summary>A listed recipe and its row in the list.</summary>
    public struct RecipeDataPair {
        public Recipe Recipe { get; }
        public GameObject InterfaceElement { get; }

        public RecipeDataPair(Recipe recipe, GameObject interfaceElement) {
            Recipe = recipe;
            InterfaceElement = interfaceElement;
        }
    }

    public void Awake() {
        instance = this;
        m_craftButton.onClick.AddListener(OnCraftPressed);
        // Each press steps to the next icon variant of the selected item and wraps back to the
        // first, where the game opens a dialog to choose the variant.
        m_variantButton.onClick.AddListener(() => m_selectedVariant = (m_selectedVariant + 1) % m_selectedRecipe.Recipe.m_item.m_itemData.m_shared.m_icons.Length);
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_inventoryRoot.gameObject.activeSelf;

    /// <summary>The Inventory key opens the screen; it, Use or Escape close it. While open the crafting panel follows the player's station.</summary>
    public void Update() {
        var player = Player.m_localPlayer;
        if (!player || player.IsDead()) {
            if (IsVisible()) Hide();
            return;
        }
        if (!IsVisible()) {
            if (ZInput.GetButtonDown("Inventory") && !Menu.IsActive()) Show(null);
            return;
        }
        if (Time.frameCount != m_shownFrame && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use") || ZInput.GetKeyDown(KeyCode.Escape))) {
            Hide();
            return;
        }
        if (player.GetCurrentCraftingStation() != m_station) UpdateCraftingPanel(true);
        UpdateRecipeGamepadInput();
        UpdateRecipe(player, Time.deltaTime);
        // Both inventories are written out as plain lines of localized name and stack count, where
        // the game draws them as item grids with slots.
        List(m_playerItems, player.GetInventory());
        if (m_currentContainer) List(m_containerItems, m_currentContainer.GetInventory());
        else if (m_container.gameObject.activeSelf) m_container.gameObject.SetActive(false);
    }

    static void List(TMP_Text text, Inventory inventory) =>
        text.text = string.Join("\n", inventory.GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack));

    public void Show(Container container) {
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_container.gameObject.SetActive(container);
        if (container) m_containerName.text = Localization.instance.Localize(container.GetInventory().GetName());
        m_inventoryRoot.gameObject.SetActive(true);
        m_shownFrame = Time.frameCount;
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() {
        m_inventoryRoot.gameObject.SetActive(false);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_craftTimer = -1f;
    }

    /// <summary>The active tab is the one that cannot be pressed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InCraftTab() => !m_tabCraft.interactable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed() {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed() {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel(true);
    }

    /// <summary>
    /// Lists what the player can craft at the current station (craft tab) or the carried items it can upgrade
    /// (upgrade tab); with focusView the first recipe is selected when none is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false) {
        var player = Player.m_localPlayer;
        m_station = player.GetCurrentCraftingStation();
        m_tabCraft.gameObject.SetActive(!m_station || m_station.m_hasCraftTab);
        if (!m_tabCraft.gameObject.activeSelf) { m_tabCraft.interactable = true; m_tabUpgrade.interactable = false; }
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        if (!InCraftTab()) recipes = recipes.Where(r => Upgradable(player, r) != null).ToList();
        UpdateRecipeList(recipes);
        if (focusView && !m_selectedRecipe.Recipe && m_availableRecipes.Count > 0) SetRecipe(0, true);
    }

    /// <summary>Rebuilds the recipe rows; the selection is kept when its recipe is still listed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes) {
        foreach (var pair in m_availableRecipes) {
            pair.InterfaceElement.SetActive(false);
            Destroy(pair.InterfaceElement);
        }
        m_availableRecipes.Clear();
        var selected = m_selectedRecipe.Recipe;
        m_selectedRecipe = default;
        foreach (var recipe in recipes) {
            var element = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
            element.name = recipe.name;
            element.SetActive(true);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
            var item = recipe.m_item.m_itemData;
            element.transform.Find("name").GetComponent<TMP_Text>().text =
                Localization.instance.Localize(item.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
            element.transform.Find("icon").GetComponent<Image>().sprite = item.GetIcon();
            element.GetComponent<Button>().onClick.AddListener(() => SetRecipe(m_availableRecipes.FindIndex(p => p.InterfaceElement == element), false));
            var pair = new RecipeDataPair(recipe, element);
            if (recipe == selected) m_selectedRecipe = pair;
            m_availableRecipes.Add(pair);
        }
        m_recipeListRoot.sizeDelta = new Vector2(m_recipeListRoot.sizeDelta.x, recipes.Count * m_recipeListSpace);
        MarkSelected();
    }

    void SetRecipe(int index, bool center) {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        m_selectedVariant = 0;
        MarkSelected();
        if (center && index >= 0) m_recipeListScroll.value = m_availableRecipes.Count > 1 ? 1f - index / (m_availableRecipes.Count - 1f) : 1f;
    }

    void MarkSelected() {
        foreach (var pair in m_availableRecipes)
            pair.InterfaceElement.transform.Find("selected").gameObject.SetActive(pair.InterfaceElement == m_selectedRecipe.InterfaceElement);
    }

    /// <summary>The selected recipe's details and requirements, the craft button, and the running craft.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt) {
        var recipe = m_selectedRecipe.Recipe;
        var item = recipe ? recipe.m_item.m_itemData : null;
        var quality = recipe ? CraftQuality(player, recipe, out _) ?? 1 : 1;
        var amount = CraftAmount(MultiCraftWanted());
        m_recipeIcon.enabled = recipe;
        m_recipeIcon.sprite = item == null ? null : item.m_shared.m_icons.ElementAtOrDefault(m_selectedVariant);
        m_recipeName.text = recipe ? Localization.instance.Localize(item.m_shared.m_name) : "";
        m_recipeDecription.text = recipe ? Localization.instance.Localize(item.m_shared.m_description) : "";
        m_variantButton.gameObject.SetActive(item != null && item.m_shared.m_icons.Length > 1);
        for (var i = 0; i < m_recipeRequirementList.Length; i++) {
            var requirement = recipe && i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            SetupRequirement(m_recipeRequirementList[i].transform, requirement, player, InCraftTab(), quality, amount);
        }
        var can = recipe && (player.NoCostCheat() || player.HaveRequirements(recipe, false, quality, amount)) && player.RequiredCraftingStation(recipe, quality, true);
        m_craftButton.interactable = can && m_craftTimer < 0f;
        m_craftButton.GetComponent<UITooltip>().m_text = recipe && !can ? "Missing requirements" : "";
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    /// <summary>Gamepad d-pad moves the selection up and down the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeGamepadInput() {
        var step = ZInput.GetButtonDown("JoyDPadDown") ? 1 : ZInput.GetButtonDown("JoyDPadUp") ? -1 : 0;
        if (step == 0 || m_availableRecipes.Count == 0) return;
        var index = m_availableRecipes.FindIndex(p => p.InterfaceElement == m_selectedRecipe.InterfaceElement);
        SetRecipe(Mathf.Clamp(index + step, 0, m_availableRecipes.Count - 1), true);
    }

    /// <summary>Starts the crafting timer for the selected recipe when the player has what it needs (the multi-craft amount with AltPlace).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed() {
        var player = Player.m_localPlayer;
        var recipe = m_selectedRecipe.Recipe;
        if (!player || !recipe || m_craftTimer >= 0f) return;
        m_multiCrafting = MultiCraftWanted();
        var amount = CraftAmount(m_multiCrafting);
        var quality = CraftQuality(player, recipe, out _) ?? 0;
        if (quality == 0 || !player.RequiredCraftingStation(recipe, quality, true) ||
            !player.NoCostCheat() && !player.HaveRequirements(recipe, false, quality, amount)) return;
        m_craftRecipe = recipe;
        m_craftTimer = 0f;
    }

    /// <summary>The carried item of the recipe's kind with the lowest quality below its maximum; null when none can be upgraded.</summary>
    ItemDrop.ItemData Upgradable(Player player, Recipe recipe) => player.GetInventory().GetAllItems()
        .Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && i.m_quality < i.m_shared.m_maxQuality)
        .OrderBy(i => i.m_quality).FirstOrDefault();

    /// <summary>The quality the recipe makes: 1 in the craft tab, else one above the item to upgrade (null when there is none).</summary>
    int? CraftQuality(Player player, Recipe recipe, out ItemDrop.ItemData upgrade) {
        upgrade = null;
        if (InCraftTab()) return 1;
        upgrade = Upgradable(player, recipe);
        return upgrade?.m_quality + 1;
    }

    /// <summary>Multi-crafting: in the craft tab, with AltPlace held (or the touch toggle on).</summary>
    bool MultiCraftWanted() => InCraftTab() && (m_touchMultiCrafting || ZInput.GetButton("AltPlace"));

    int CraftAmount(bool multiCrafting) => multiCrafting ? m_multiCraftAmount : 1;

    /// <summary>Takes the requirements from the player's inventory, then adds the crafted stack (or raises the upgraded item's quality).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoCrafting(Player player) {
        var recipe = m_craftRecipe;
        if (!recipe) return;
        var inventory = player.GetInventory();
        var quality = CraftQuality(player, recipe, out var upgrade) ?? 1;
        var amount = CraftAmount(m_multiCrafting);
        if (!InCraftTab() && upgrade == null || !player.NoCostCheat() && !player.HaveRequirements(recipe, false, quality, amount)) return;
        var extra = 0;
        if (!player.NoCostCheat())
            foreach (var requirement in recipe.m_resources) {
                if (!requirement.m_resItem || requirement.GetAmount(quality) == 0) continue;
                var name = requirement.m_resItem.m_itemData.m_shared.m_name;
                var need = requirement.GetAmount(quality) * amount;
                if (recipe.m_requireOnlyOneIngredient && inventory.CountItems(name) < need) continue;
                inventory.RemoveItem(name, need);
                extra = requirement.m_extraAmountOnlyOneIngredient * amount;
                if (recipe.m_requireOnlyOneIngredient) break;
            }
        if (upgrade != null) {
            upgrade.m_quality = quality;
            UpdateCraftingPanel();
        } else {
            inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount * amount + (recipe.m_requireOnlyOneIngredient ? extra : 0), 1, m_selectedVariant,
                player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, true, true);
        }
    }

    /// <summary>One requirement row: icon, name and the amount needed, red when the player has too few.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier) {
        var shown = req != null && req.m_resItem && req.GetAmount(quality) > 0;
        elementRoot.gameObject.SetActive(shown);
        if (!shown) return false;
        var shared = req.m_resItem.m_itemData.m_shared;
        var need = req.GetAmount(quality) * craftMultiplier;
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_name);
        var amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        amount.text = need.ToString();
        amount.color = player.GetInventory().CountItems(shared.m_name) < need ? Color.red : Color.white;
        return true;
    }
}
