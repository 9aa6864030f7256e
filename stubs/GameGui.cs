// Stand-in for Valheim's inventory screen and popups (not on this machine): the screen builds its
// own tree of panels and buttons (the game's prefab) and runs its own flow, with the private
// members and handlers that OdinsReclaim's patches and GuiAccess look up by name.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// InventoryGui builds its panel tree in Awake when none is assigned and hooks both grids' clicks
/// and the tab and craft buttons to its own handlers. While the screen is shown, each Update
/// redraws both grids and the selected recipe. UnifiedPopup keeps a stack of popups and shows only
/// the newest.
/// </summary>
public class InventoryElement : MonoBehaviour, IPointerClickHandler
{
    public Vector2i Position { get; set; }
    public InventoryGrid m_grid;
    public Image m_icon;
    public TMP_Text m_amount;
    public GameObject m_equiped;

    public RectTransform GetElementRectTransform() => (RectTransform)transform;

    public void OnPointerClick(PointerEventData eventData)
    {
        // A left click always reports Modifier.Select in this stub, unlike the game's grid, which
        // reports Split or Move when a modifier key is held.
        if (eventData.button == PointerEventData.InputButton.Left) m_grid.OnLeftClick(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_grid.OnRightClick(this);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public float m_elementSpace = 70f;
    Inventory m_inventory;
    List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// One element a slot, laid out in rows; each shows its item's icon, amount and equipped mark.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h)
        {
            foreach (InventoryElement e in m_elements) Destroy(e.gameObject);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    RectTransform rt = InventoryGui.Rect(transform, "Element", new Vector2(0f, 1f), new Vector2(x * m_elementSpace, -y * m_elementSpace), new Vector2(64f, 64f));
                    var e = rt.gameObject.AddComponent<InventoryElement>();
                    e.Position = new Vector2i(x, y);
                    e.m_grid = this;
                    e.m_icon = InventoryGui.Rect(rt, "icon", new Vector2(0f, 1f), Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
                    e.m_amount = InventoryGui.Text(rt, "amount", Vector2.zero, new Vector2(64f, 20f));
                    e.m_equiped = InventoryGui.Rect(rt, "equiped", new Vector2(0f, 1f), Vector2.zero, new Vector2(10f, 10f)).gameObject;
                    m_elements.Add(e);
                }
        }
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_icon.gameObject.SetActive(item != null);
            if (item != null) e.m_icon.sprite = item.GetIcon();
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_equiped.SetActive(item != null && item.m_equipped);
        }
    }

    public void OnLeftClick(InventoryElement e) =>
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(e.Position.x, e.Position.y), e.Position, Modifier.Select);

    public void OnRightClick(InventoryElement e)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(e.Position.x, e.Position.y);
        if (item != null) m_onRightClick?.Invoke(this, item, e.Position);
    }
}

public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}

public class VariantDialog : MonoBehaviour { }

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public GameObject m_inventoryRoot;
    public RectTransform m_player, m_container, m_crafting, m_recipeListRoot;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_armor, m_weight, m_containerName, m_recipeName, m_recipeDecription, m_itemCraftType, m_minStationLevelText;
    public Image m_recipeIcon, m_minStationLevelIcon;
    public Button m_tabCraft, m_tabUpgrade, m_craftButton, m_variantButton, m_takeAllButton, m_stackAllButton;
    public GameObject m_recipeElementPrefab;
    public GameObject[] m_recipeRequirementList;
    public float m_recipeListSpace = 30f;
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;

    /// <summary>
    /// All four panel checks give a fixed false in this stub, unlike the game, which reports
    /// whether each panel is open.
    /// </summary>
    public bool IsSkillsPanelOpen => false;
    public bool IsTextPanelOpen => false;
    public bool IsTrophisPanelOpen => false;
    public bool IsAchievementsPanelOpen => false;

    Container m_currentContainer;
    float m_craftTimer = -1f;
    float m_recipeListBaseSize;
    List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    RecipeDataPair m_selectedRecipe;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount = 1;
    bool m_visible;
    CraftingStation m_shownStation;

    struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    // ---- The screen's tree (the game's prefab) ----

    internal static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    static readonly TMP_FontAsset s_font = new TMP_FontAsset { name = "Norse" };

    internal static TMP_Text Text(Transform parent, string name, Vector2 pos, Vector2 size)
    {
        var text = Rect(parent, name, new Vector2(0f, 1f), pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = s_font;
        return text;
    }

    static Button MakeButton(Transform parent, string name, string label, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        RectTransform rt = Rect(parent, name, anchor, pos, size);
        rt.gameObject.AddComponent<Image>();
        var button = rt.gameObject.AddComponent<Button>();
        rt.gameObject.AddComponent<UITooltip>();
        Text(rt, "Text", Vector2.zero, size).text = label;
        rt.gameObject.AddComponent<UIGamePad>().m_hint = Rect(rt, "hint", Vector2.zero, Vector2.zero, new Vector2(20f, 20f)).gameObject;
        return button;
    }

    void Build()
    {
        var topLeft = new Vector2(0f, 1f);
        var root = Rect(transform, "root", Vector2.zero, Vector2.zero, Vector2.zero);
        root.anchorMax = Vector2.one;
        m_inventoryRoot = root.gameObject;

        m_player = Rect(root, "Player", topLeft, new Vector2(100f, -560f), new Vector2(580f, 300f));
        m_playerGrid = Rect(m_player, "PlayerGrid", topLeft, new Vector2(10f, -10f), new Vector2(560f, 280f)).gameObject.AddComponent<InventoryGrid>();
        RectTransform tabs = Rect(m_player, "Tabs", new Vector2(1f, 1f), new Vector2(8f, 0f), new Vector2(90f, 300f));
        tabs.pivot = topLeft;
        m_armor = Text(Rect(tabs, "Armor", topLeft, Vector2.zero, new Vector2(90f, 60f)), "Text", Vector2.zero, new Vector2(90f, 60f));
        m_weight = Text(Rect(tabs, "Weight", topLeft, new Vector2(0f, -200f), new Vector2(90f, 60f)), "Text", Vector2.zero, new Vector2(90f, 60f));

        m_container = Rect(root, "Container", topLeft, new Vector2(100f, -100f), new Vector2(580f, 300f));
        m_containerName = Text(m_container, "Name", new Vector2(10f, 30f), new Vector2(300f, 30f));
        m_containerGrid = Rect(m_container, "ContainerGrid", topLeft, new Vector2(10f, -10f), new Vector2(560f, 280f)).gameObject.AddComponent<InventoryGrid>();
        m_takeAllButton = MakeButton(m_container, "TakeAll", "Take all", Vector2.zero, new Vector2(10f, -50f), new Vector2(140f, 40f));
        m_stackAllButton = MakeButton(m_container, "StackAll", "Stack all", Vector2.zero, new Vector2(170f, -50f), new Vector2(140f, 40f));

        m_crafting = Rect(root, "Crafting", topLeft, new Vector2(800f, -100f), new Vector2(900f, 700f));
        m_tabCraft = MakeButton(m_crafting, "TabCraft", "Craft", topLeft, new Vector2(10f, 50f), new Vector2(110f, 40f));
        m_tabUpgrade = MakeButton(m_crafting, "TabUpgrade", "Upgrade", topLeft, new Vector2(130f, 50f), new Vector2(110f, 40f));
        m_recipeListRoot = Rect(Rect(m_crafting, "RecipeList", topLeft, new Vector2(10f, -10f), new Vector2(300f, 680f)), "Root", topLeft, Vector2.zero, new Vector2(300f, 680f));
        m_recipeElementPrefab = MakeButton(m_crafting, "RecipeElement", "", topLeft, Vector2.zero, new Vector2(300f, 28f)).gameObject;
        m_recipeElementPrefab.transform.Find("Text").gameObject.name = "name";
        m_recipeElementPrefab.SetActive(false);

        RectTransform desc = Rect(m_crafting, "Description", topLeft, new Vector2(330f, -10f), new Vector2(560f, 680f));
        m_recipeIcon = Rect(desc, "icon", topLeft, Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
        m_recipeName = Text(desc, "name", new Vector2(80f, 0f), new Vector2(400f, 30f));
        m_itemCraftType = Text(desc, "craftType", new Vector2(80f, -30f), new Vector2(400f, 30f));
        m_minStationLevelIcon = Rect(desc, "levelIcon", topLeft, new Vector2(490f, 0f), new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
        m_minStationLevelText = Text(m_minStationLevelIcon.transform, "level", Vector2.zero, new Vector2(40f, 40f));
        m_recipeDecription = Text(desc, "description", new Vector2(0f, -80f), new Vector2(560f, 300f));
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            RectTransform row = Rect(desc, "req" + i, topLeft, new Vector2(i * 130f, -400f), new Vector2(120f, 120f));
            row.gameObject.AddComponent<UITooltip>();
            Rect(row, "res_icon", topLeft, Vector2.zero, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
            Text(row, "res_name", new Vector2(0f, -70f), new Vector2(120f, 24f));
            Text(row, "res_amount", new Vector2(0f, -94f), new Vector2(120f, 24f));
            m_recipeRequirementList[i] = row.gameObject;
        }
        m_craftButton = MakeButton(desc, "CraftButton", "Craft", topLeft, new Vector2(200f, -600f), new Vector2(200f, 50f));
        m_variantButton = MakeButton(desc, "VariantButton", "Style", topLeft, new Vector2(420f, -600f), new Vector2(100f, 50f));

        m_splitDialog = Rect(transform, "SplitDialog", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 200f)).gameObject.AddComponent<SplitDialog>();
        m_splitDialog.gameObject.SetActive(false);
        m_variantDialog = Rect(transform, "VariantDialog", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 200f)).gameObject.AddComponent<VariantDialog>();
        m_variantDialog.gameObject.SetActive(false);
    }

    // ---- The flow ----

    void Awake()
    {
        instance = this;
        if (!m_player) Build();
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_tabCraft.interactable = false;
        m_recipeListBaseSize = m_recipeListRoot.rect.height;
        m_inventoryRoot.SetActive(false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        m_inventoryRoot.SetActive(true);
        UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
        m_inventoryRoot.SetActive(false);
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || !player) return;
        if (player.GetCurrentCraftingStation() != m_shownStation) UpdateCraftingPanel();
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        float weight = 0f;
        foreach (ItemDrop.ItemData i in player.GetInventory().GetAllItems()) weight += i.m_shared.m_weight * i.m_stack;
        // The armor label and the 300 weight cap are fixed in this stub, unlike the game, which
        // shows the player's armor value and current maximum carry weight.
        m_armor.text = "Armor";
        m_weight.text = Mathf.RoundToInt(weight) + "/300";
    }

    void UpdateContainer(Player player)
    {
        bool open = m_currentContainer;
        m_container.gameObject.SetActive(open);
        if (!open) return;
        m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    bool InCraftTab() => !m_tabCraft.interactable;
    bool InUpgradeTab() => !m_tabUpgrade.interactable;

    void UpdateCraftingPanel(bool focusView1 = false)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = m_shownStation = player.GetCurrentCraftingStation();
        m_tabUpgrade.gameObject.SetActive(station);
        if (!station && InUpgradeTab())
        {
            m_tabCraft.interactable = false;
            m_tabUpgrade.interactable = true;
        }
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);
        int index = m_availableRecipes.FindIndex(p => p.Recipe == m_selectedRecipe.Recipe && p.ItemData == m_selectedRecipe.ItemData);
        SetRecipe(m_availableRecipes.Count == 0 ? -1 : Mathf.Max(0, index), focusView1);
    }

    void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        foreach (Recipe recipe in recipes)
        {
            if (InCraftTab()) AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
            else if (InUpgradeTab())
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                        AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
        var name = element.transform.Find("name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (item != null ? " +" + (item.m_quality + 1) : "");
        name.color = canCraft ? Color.white : new Color(0.5f, 0.5f, 0.5f);
        element.GetComponent<Button>().onClick.AddListener(() => SetRecipe(m_availableRecipes.FindIndex(p => p.InterfaceElement == element), false));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    void SetRecipe(int index, bool center)
    {
        // The center argument is ignored in this stub, so the list never scrolls to the chosen
        // recipe as the game's can.
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        for (int i = 0; i < m_availableRecipes.Count; i++)
            m_availableRecipes[i].InterfaceElement.GetComponent<Button>().interactable = i != index;
    }

    void SetupRequirementList(int quality, Player player, bool allowedQuality)
    {
        Piece.Requirement[] reqs = m_selectedRecipe.Recipe.m_resources;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform row = m_recipeRequirementList[i].transform;
            Piece.Requirement req = i < reqs.Length ? reqs[i] : null;
            foreach (string part in new[] { "res_icon", "res_name", "res_amount" }) row.Find(part).gameObject.SetActive(req != null);
            if (req == null) continue;
            string name = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
            row.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
            row.Find("res_name").GetComponent<TMP_Text>().text = name;
            var amount = row.Find("res_amount").GetComponent<TMP_Text>();
            amount.text = req.GetAmount(quality).ToString();
            amount.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(quality) ? Color.white : Color.red;
            row.GetComponent<UITooltip>().m_text = name;
        }
    }

    void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        // The style button is always hidden in this stub, unlike the game, which shows it when the
        // selected item has variants.
        m_variantButton.gameObject.SetActive(false);
        m_craftButton.GetComponentInChildren<TMP_Text>().text = item != null ? "Upgrade" : "Craft";
        if (!recipe)
        {
            m_recipeName.text = m_recipeDecription.text = "";
            m_recipeIcon.sprite = null;
            m_itemCraftType.gameObject.SetActive(false);
            m_minStationLevelIcon.gameObject.SetActive(false);
            foreach (GameObject row in m_recipeRequirementList)
                foreach (Transform part in row.transform) part.gameObject.SetActive(false);
            m_craftButton.interactable = false;
            return;
        }
        int quality = item != null ? item.m_quality + 1 : 1;
        ItemDrop.ItemData shown = item ?? recipe.m_item.m_itemData;
        m_recipeIcon.sprite = shown.GetIcon();
        m_recipeName.text = Localization.instance.Localize(shown.m_shared.m_name);
        m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(shown, quality, true, Game.m_worldLevel));
        m_itemCraftType.gameObject.SetActive(true);
        m_itemCraftType.text = item != null ? "Upgrade" : "Craft";
        int level = recipe.GetRequiredStationLevel(quality);
        m_minStationLevelIcon.gameObject.SetActive(recipe.GetRequiredStation(quality) && level > 1);
        m_minStationLevelText.text = level.ToString();
        SetupRequirementList(quality, player, true);
        m_craftButton.interactable = player.HaveRequirements(recipe, false, quality) && m_craftTimer < 0f;
    }

    /// Crafting here is instant: the materials go and the item (or its next level) comes.
    void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        int quality = item != null ? item.m_quality + 1 : 1;
        if (!recipe || !player.HaveRequirements(recipe, false, quality)) return;
        player.ConsumeResources(recipe.m_resources, quality);
        if (item != null) item.m_quality = quality;
        else
        {
            ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
            made.m_dropPrefab = recipe.m_item.gameObject;
            made.m_stack = recipe.m_amount;
            made.m_durability = made.GetMaxDurability();
            made.m_crafterID = player.GetPlayerID();
            made.m_crafterName = player.GetPlayerName();
            if (!player.GetInventory().AddItem(made)) ItemDrop.DropItem(made, made.m_stack, player.transform.position, Quaternion.identity);
        }
        UpdateCraftingPanel();
    }

    void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    /// Picks an item up, or puts the picked one down in that slot (when it is free or holds the same item).
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        // The modifier is ignored in this stub, so no split or direct move ever happens; the whole
        // picked amount is always placed.
        if (m_dragItem == null)
        {
            if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
            return;
        }
        if (item != m_dragItem && m_dragInventory.ContainsItem(m_dragItem))
        {
            ItemDrop.ItemData moved = m_dragItem.Clone();
            moved.m_stack = m_dragAmount;
            if (grid.GetInventory().AddItem(moved, pos)) m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
        }
        SetupDragItem(null, null, 1);
    }

    /// In the player's inventory: use the item; in a chest: take it.
    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player) return;
        if (grid == m_playerGrid) player.UseItem(player.GetInventory(), item, true);
        else if (player.GetInventory().AddItem(item.Clone())) grid.GetInventory().RemoveItem(item);
    }

    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }
}

// ---- The game's popup, with a Yes/No box ----

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string m_header, m_text;
}

public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback m_yes, m_no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true)
    {
        m_header = localizeText ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    static UnifiedPopup s_instance;
    readonly List<PopupBase> m_queue = new List<PopupBase>();
    GameObject m_box;
    TMP_Text m_header, m_text;

    void Awake()
    {
        s_instance = this;
        m_box = InventoryGui.Rect(transform, "Popup", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(500f, 250f)).gameObject;
        m_header = InventoryGui.Text(m_box.transform, "Header", new Vector2(10f, -10f), new Vector2(480f, 30f));
        m_text = InventoryGui.Text(m_box.transform, "Text", new Vector2(10f, -50f), new Vector2(480f, 120f));
        Button(m_box.transform, "Yes", 100f, () => (m_queue[m_queue.Count - 1] as YesNoPopup)?.m_yes?.Invoke());
        Button(m_box.transform, "No", 300f, () => (m_queue[m_queue.Count - 1] as YesNoPopup)?.m_no?.Invoke());
        m_box.SetActive(false);
    }

    static void Button(Transform parent, string label, float x, UnityEngine.Events.UnityAction onClick)
    {
        RectTransform rt = InventoryGui.Rect(parent, label, new Vector2(0f, 1f), new Vector2(x, -190f), new Vector2(100f, 40f));
        rt.gameObject.AddComponent<Button>().onClick.AddListener(onClick);
        InventoryGui.Text(rt, "Text", Vector2.zero, new Vector2(100f, 40f)).text = label;
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsAvailable() => s_instance;

    public static void Push(PopupBase popup)
    {
        s_instance.m_queue.Add(popup);
        s_instance.ShowTop();
    }

    public static void Pop()
    {
        if (!s_instance || s_instance.m_queue.Count == 0) return;
        s_instance.m_queue.RemoveAt(s_instance.m_queue.Count - 1);
        s_instance.ShowTop();
    }

    void ShowTop()
    {
        m_box.SetActive(m_queue.Count > 0);
        if (m_queue.Count == 0) return;
        m_header.text = m_queue[m_queue.Count - 1].m_header;
        m_text.text = m_queue[m_queue.Count - 1].m_text;
    }
}
