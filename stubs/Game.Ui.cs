// Stand-in for Valheim's inventory UI: InventoryGui (player grid, chest panel, crafting panel), InventoryGrid, InventoryElement, UIInputHandler, UITooltip.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static System.Runtime.CompilerServices.MethodImplOptions;
using Object = UnityEngine.Object;

public static class UiBuild
{
    public static T Canvas<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform), typeof(Canvas));
        Stretch((RectTransform)go.transform);
        return go.AddComponent<T>();
    }
    static Sprite blank;
    public static Sprite Blank => blank ? blank : blank = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false, true), new Rect(0, 0, 4, 4), new Vector2(.5f, .5f), 100);
    public static RectTransform Rect(string name, Transform parent, params Type[] types)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
        if (parent) go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
    public static RectTransform Place(RectTransform r, float x, float y, float w, float h)
    {
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
        r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        return r;
    }
    public static RectTransform Stretch(RectTransform r, float inset = 0)
    {
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(inset, inset); r.offsetMax = new Vector2(-inset, -inset);
        return r;
    }
    public static Image Panel(string name, Transform parent)
    {
        var img = Rect(name, parent, typeof(Image)).GetComponent<Image>();
        img.sprite = Blank; img.color = new Color(.2f, .15f, .1f, .9f);
        return img;
    }
    public static TMP_Text Text(string name, Transform parent, string text, float inset = 0)
    {
        var t = Stretch(Rect(name, parent, typeof(TextMeshProUGUI)), inset).GetComponent<TMP_Text>();
        t.text = text; t.fontSize = 18; t.color = Color.white; t.alignment = TextAlignmentOptions.Center;
        return t;
    }
    public static Button Button(string name, Transform parent, string label, GameObject tooltipPrefab)
    {
        var img = Panel(name, parent);
        var b = img.gameObject.AddComponent<Button>();
        b.targetGraphic = img;
        Text("Text", img.transform, label, 4);
        img.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltipPrefab;
        return b;
    }
    public static Sprite Icon(ItemDrop.ItemData item)
    {
        var icons = item.m_shared.m_icons;
        return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)] : null;
    }
    public static string L(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
}

public struct RecipeDataPair
{
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
    { Recipe = recipe; ItemData = item; InterfaceElement = element; CanCraft = canCraft; }
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public GameObject InterfaceElement { get; }
    public bool CanCraft { get; private set; }
}

public partial class InventoryGui
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot, m_player, m_container, m_crafting, m_recipeListRoot;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Button m_takeAllButton, m_stackAllButton, m_craftButton;
    public TMP_Text m_containerName, m_recipeName;
    public GameObject m_prefabs, m_tooltipPrefab, m_recipeElementPrefab, m_dragItemPrefab;
    public GameObject[] m_recipeRequirementList;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;
    public List<RecipeDataPair> m_availableRecipes = new();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant, m_multiCraftAmount = 1;
    public bool m_multiCrafting;
    public CraftingStation m_recipeStation;

    public static InventoryGui CreateForWorld() => UiBuild.Canvas<InventoryGui>();

    private void Awake()
    {
        instance = this;
        var root = transform;
        m_prefabs = UiBuild.Rect("Prefabs", root).gameObject;
        m_prefabs.SetActive(false);
        var tip = UiBuild.Rect("UITooltip", m_prefabs.transform);
        var bkg = UiBuild.Place(UiBuild.Panel("Bkg", tip).rectTransform, 0, 0, 300, 120);
        UiBuild.Text("Topic", bkg, "").rectTransform.offsetMax = new Vector2(0, -4);
        UiBuild.Text("Text", bkg, "", 8);
        m_tooltipPrefab = tip.gameObject;

        var el = UiBuild.Place(UiBuild.Panel("Element", m_prefabs.transform).rectTransform, 0, 0, 64, 64);
        var e = el.gameObject.AddComponent<InventoryElement>();
        e.m_go = el.gameObject;
        e.m_button = el.gameObject.AddComponent<Button>();
        e.m_button.targetGraphic = el.GetComponent<Image>();
        el.gameObject.AddComponent<UIInputHandler>();
        e.m_tooltip = el.gameObject.AddComponent<UITooltip>();
        e.m_tooltip.m_tooltipPrefab = m_tooltipPrefab;
        e.m_icon = UiBuild.Stretch(UiBuild.Rect("icon", el, typeof(Image)), 4).GetComponent<Image>();
        e.m_amount = UiBuild.Text("amount", el, "");
        e.m_quality = UiBuild.Text("quality", el, "");
        Image Mark(string n) { var i = UiBuild.Place(UiBuild.Rect(n, el, typeof(Image)), 2, 2, 10, 10).GetComponent<Image>(); i.enabled = false; return i; }
        e.m_durability = Mark("durability"); e.m_equiped = Mark("equiped"); e.m_queued = Mark("queued");
        e.m_noteleport = Mark("noteleport"); e.m_food = Mark("food"); e.m_dropFocus = Mark("dropFocus");
        e.m_selected = Mark("selected").gameObject;
        m_playerGridPrefab = el.gameObject;

        var drag = UiBuild.Place(UiBuild.Rect("DragItem", m_prefabs.transform), 0, 0, 64, 64);
        UiBuild.Stretch(UiBuild.Rect("icon", drag, typeof(Image)), 4);
        UiBuild.Text("amount", drag, "");
        m_dragItemPrefab = drag.gameObject;

        var row = UiBuild.Place(UiBuild.Panel("RecipeElement", m_prefabs.transform).rectTransform, 0, 0, 260, 34);
        row.gameObject.AddComponent<Button>().targetGraphic = row.GetComponent<Image>();
        UiBuild.Place(UiBuild.Rect("icon", row, typeof(Image)), 2, 2, 30, 30);
        UiBuild.Text("name", row, "").rectTransform.offsetMin = new Vector2(40, 0);
        m_recipeElementPrefab = row.gameObject;

        m_inventoryRoot = UiBuild.Stretch(UiBuild.Rect("root", root));
        m_player = UiBuild.Place(UiBuild.Rect("Player", m_inventoryRoot), 100, 80, 620, 340);
        UiBuild.Stretch(UiBuild.Panel("Bkg", m_player).rectTransform);
        m_playerGrid = Grid("PlayerGrid", m_player, 30, 40, 560, 280);
        m_container = UiBuild.Place(UiBuild.Rect("Container", m_inventoryRoot), 100, 560, 620, 260);
        UiBuild.Stretch(UiBuild.Panel("Bkg", m_container).rectTransform);
        m_containerName = UiBuild.Place(UiBuild.Text("ContainerName", m_container, "").rectTransform, 0, 4, 620, 30).GetComponent<TMP_Text>();
        m_containerGrid = Grid("ContainerGrid", m_container, 30, 40, 560, 140);
        m_takeAllButton = UiBuild.Button("TakeAll", m_container, "Take all", m_tooltipPrefab);
        UiBuild.Place((RectTransform)m_takeAllButton.transform, 30, 200, 180, 40);
        m_stackAllButton = UiBuild.Button("StackAll", m_container, "Place stacks", m_tooltipPrefab);
        UiBuild.Place((RectTransform)m_stackAllButton.transform, 220, 200, 180, 40);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_container.gameObject.SetActive(false);

        m_crafting = UiBuild.Place(UiBuild.Rect("Crafting", m_inventoryRoot), 800, 80, 640, 460);
        UiBuild.Stretch(UiBuild.Panel("Bkg", m_crafting).rectTransform);
        m_recipeListRoot = UiBuild.Place(UiBuild.Rect("RecipeList", m_crafting), 20, 20, 270, 420);
        m_recipeName = UiBuild.Place(UiBuild.Text("RecipeName", m_crafting, "").rectTransform, 310, 20, 310, 34).GetComponent<TMP_Text>();
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            var req = UiBuild.Place(UiBuild.Rect("Requirement" + i, m_crafting), 310 + i * 78, 80, 72, 110);
            UiBuild.Place(UiBuild.Rect("res_icon", req, typeof(Image)), 4, 0, 64, 64);
            UiBuild.Place(UiBuild.Text("res_name", req, "").rectTransform, 0, 64, 72, 22);
            UiBuild.Place(UiBuild.Text("res_amount", req, "").rectTransform, 0, 86, 72, 22);
            m_recipeRequirementList[i] = req.gameObject;
        }
        m_craftButton = UiBuild.Button("Craft", m_crafting, "Craft", m_tooltipPrefab);
        UiBuild.Place((RectTransform)m_craftButton.transform, 400, 380, 160, 50);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_crafting.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }
    GameObject m_playerGridPrefab;

    InventoryGrid Grid(string name, Transform parent, float x, float y, float w, float h)
    {
        var g = UiBuild.Place(UiBuild.Rect(name, parent), x, y, w, h).gameObject.AddComponent<InventoryGrid>();
        g.m_elementPrefab = m_playerGridPrefab;
        g.m_gridRoot = (RectTransform)g.transform;
        g.m_tooltipAnchor = (RectTransform)parent;
        g.m_onSelected = OnSelectedItem;
        return g;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_inventoryRoot && instance.m_inventoryRoot.gameObject.activeSelf;
    public bool IsContainerOpen() => m_currentContainer;

    [MethodImpl(NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer && m_currentContainer != container) CloseContainer();
        m_inventoryRoot.gameObject.SetActive(true);
        if (container) { m_currentContainer = container; container.SetInUse(true); }
        var player = Player.m_localPlayer;
        if (player) { UpdateInventory(player); UpdateContainer(player); UpdateCraftingPanel(player); }
    }

    public void Hide()
    {
        if (!IsVisible()) return;
        CloseContainer();
        SetupDragItem(null, null, 1);
        if (Player.m_localPlayer) Player.m_localPlayer.SetCraftingStation(null);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!IsVisible()) return;
        var player = Player.m_localPlayer;
        if (!player || player.IsDead()) { Hide(); return; }
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateCraftingPanel(player);
    }

    [MethodImpl(NoInlining)]
    public void UpdateInventory(Player player) => m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);

    [MethodImpl(NoInlining)]
    public void UpdateContainer(Player player)
    {
        if ((object)m_currentContainer != null && !m_currentContainer) { CloseContainer(); return; }
        bool open = m_currentContainer && m_currentContainer.GetInventory() != null;
        m_container.gameObject.SetActive(open);
        if (!open) return;
        m_containerName.text = m_currentContainer.name;
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    [MethodImpl(NoInlining)]
    public void CloseContainer()
    {
        if (m_dragInventory != null && m_currentContainer && m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    [MethodImpl(NoInlining)]
    private void OnStackAll()
    {
        if (!m_currentContainer || !Player.m_localPlayer) return;
        m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    [MethodImpl(NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem) && grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
                SetupDragItem(null, null, 1);
            else if (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem)) SetupDragItem(null, null, 1);
            return;
        }
        if (item != null) SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Destroy(m_dragGo);
        m_dragGo = null; m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, transform, false);
        m_dragGo.transform.Find("icon").GetComponent<Image>().sprite = UiBuild.Icon(item);
        m_dragGo.transform.Find("amount").GetComponent<TMP_Text>().text = amount > 1 ? amount.ToString() : "";
    }

    public void UpdateCraftingPanel(Player player)
    {
        var station = player.GetCurrentCraftingStation();
        m_crafting.gameObject.SetActive(station);
        if (station != m_recipeStation) { m_recipeStation = station; m_selectedRecipe = default; }
        if (!station) return;
        UpdateRecipeList(player);
        UpdateRecipe(player);
    }

    public void UpdateRecipeList(Player player)
    {
        var station = player.GetCurrentCraftingStation();
        // A recipe is listed when it needs no station or needs a station with the same name as the
        // current one; nothing checks which recipes the player knows. The game lists only recipes
        // the player has learned.
        var recipes = ObjectDB.instance ? ObjectDB.instance.m_recipes.Where(r => r && r.m_item && (!r.m_craftingStation
            || station && r.m_craftingStation.m_name == station.m_name)).ToList() : new List<Recipe>();
        if (!recipes.SequenceEqual(m_availableRecipes.Select(p => p.Recipe)))
        {
            foreach (var p in m_availableRecipes) Destroy(p.InterfaceElement);
            m_availableRecipes.Clear();
            foreach (var r in recipes)
            {
                var el = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
                el.name = "Recipe_" + r.m_item.name;
                UiBuild.Place((RectTransform)el.transform, 0, m_availableRecipes.Count * 36, 260, 34);
                el.transform.Find("icon").GetComponent<Image>().sprite = UiBuild.Icon(r.m_item.m_itemData);
                el.transform.Find("name").GetComponent<TMP_Text>().text = UiBuild.L(r.m_item.m_itemData.m_shared.m_name);
                el.GetComponent<Button>().onClick.AddListener(() => SelectRecipe(r));
                m_availableRecipes.Add(new RecipeDataPair(r, null, el, false));
            }
            if (!recipes.Contains(m_selectedRecipe.Recipe)) m_selectedRecipe = m_availableRecipes.FirstOrDefault();
        }
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            var p = m_availableRecipes[i];
            bool can = player.HaveRequirements(p.Recipe, false, 1);
            m_availableRecipes[i] = p = new RecipeDataPair(p.Recipe, p.ItemData, p.InterfaceElement, can);
            p.InterfaceElement.transform.Find("icon").GetComponent<Image>().color = can ? Color.white : new Color(1, 0, 1, 0);
            p.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().color = can ? Color.white : new Color(.66f, .66f, .66f);
            if (p.Recipe == m_selectedRecipe.Recipe) m_selectedRecipe = p;
        }
    }

    public bool SelectRecipe(Recipe recipe)
    {
        foreach (var p in m_availableRecipes) if (p.Recipe == recipe) { m_selectedRecipe = p; return true; }
        return false;
    }
    public bool SelectRecipe(string itemPrefab) => SelectRecipe(m_availableRecipes.Select(p => p.Recipe).FirstOrDefault(r => r.m_item.name == itemPrefab));

    void UpdateRecipe(Player player)
    {
        var recipe = m_selectedRecipe.Recipe;
        m_recipeName.text = recipe ? UiBuild.L(recipe.m_item.m_itemData.m_shared.m_name) : "";
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            m_recipeRequirementList[i].SetActive(recipe && i < recipe.m_resources.Length
                && SetupRequirement(m_recipeRequirementList[i].transform, recipe.m_resources[i], player, true, quality, m_multiCrafting ? m_multiCraftAmount : 1));
        m_craftButton.interactable = recipe;
    }

    [MethodImpl(NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req == null || !req.m_resItem) return false;
        int amount = req.GetAmount(quality) * craftMultiplier;
        if (amount <= 0) return false;
        var data = req.m_resItem.m_itemData;
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = UiBuild.Icon(data);
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = UiBuild.L(data.m_shared.m_name);
        var text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        text.text = amount.ToString();
        text.color = player.GetInventory().CountItems(data.m_shared.m_name) < amount ? Color.red : Color.white;
        return true;
    }

    [MethodImpl(NoInlining)]
    private void OnCraftPressed()
    {
        var player = Player.m_localPlayer;
        if (!player || !m_selectedRecipe.Recipe) return;
        // Crafting completes at once here, whereas the game starts a craft timer and calls
        // DoCrafting only when that timer runs out.
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        DoCrafting(player);
    }

    [MethodImpl(NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (!recipe || !recipe.m_item) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        var inv = player.GetInventory();
        if (!player.NoCostCheat() && !player.HaveRequirements(recipe, false, quality, amount))
        { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
        if (m_craftUpgradeItem == null && !inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount * amount))
        { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$inventory_full"); return; }
        if (m_craftUpgradeItem != null) inv.RemoveItem(m_craftUpgradeItem);
        if (!player.NoCostCheat()) player.ConsumeResources(recipe.m_resources, quality, -1, amount);
        inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount * amount, quality, m_craftVariant, player.GetPlayerID(), player.GetPlayerName());
    }
}

public partial class InventoryGrid
{
    public enum Modifier { Select, Split, Move }
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot, m_tooltipAnchor;
    public float m_elementSpace = 70;
    public List<InventoryElement> m_elements = new();
    public Inventory m_inventory;
    public int m_width, m_height;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int w = inventory.GetWidth(), h = inventory.GetHeight();
        if (w != m_width || h != m_height || m_elements.Count != w * h || m_elements.Any(e => !e))
        {
            foreach (var e in m_elements) if (e) Destroy(e.gameObject);
            m_elements.Clear(); m_width = w; m_height = h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot, false);
                    go.name = $"Slot_{x}_{y}";
                    UiBuild.Place((RectTransform)go.transform, x * m_elementSpace, y * m_elementSpace, 64, 64);
                    var e = go.GetComponent<InventoryElement>();
                    e.m_go = go; e.Position = new Vector2i(x, y);
                    var handler = go.GetComponent<UIInputHandler>();
                    // Only left clicks are wired, so a right click on a slot does nothing here,
                    // whereas the game uses right click to use or equip the item.
                    handler.m_onLeftClick += OnLeftClick;
                    m_elements.Add(e);
                }
        }
        foreach (var e in m_elements)
        {
            var item = inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_used = item != null;
            e.m_icon.enabled = item != null;
            e.m_icon.sprite = item != null ? UiBuild.Icon(item) : null;
            e.m_icon.color = item != null && item == dragItem ? Color.gray : Color.white;
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_quality.text = item != null && item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            // Only the icon, amount, quality and equipped mark are refreshed; the durability,
            // food, no-teleport and drop marks stay hidden, whereas the game shows them for items
            // that have them.
            e.m_equiped.enabled = item != null && item.m_equipped;
            e.m_queued.enabled = false;
            // The tooltip holds only the item name and stack count, whereas the game fills it with
            // a full item description.
            e.m_tooltip.Set(item != null ? UiBuild.L(item.m_shared.m_name) : "", item != null ? UiBuild.L(item.m_shared.m_name) + " x" + item.m_stack : "", m_tooltipAnchor);
        }
    }

    public InventoryElement GetElement(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height ? m_elements[y * m_width + x] : null;

    void OnLeftClick(UIInputHandler h)
    {
        var e = h.GetComponent<InventoryElement>();
        if (e && m_inventory != null) m_onSelected?.Invoke(this, m_inventory.GetItemAt(e.Position.x, e.Position.y), e.Position, Modifier.Select);
    }

    [MethodImpl(NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality || at.m_shared.m_maxStackSize == 1))
        {
            if (item.m_stack != amount) return false;
            var old = item.m_gridPos;
            fromInventory.RemoveItem(item);
            m_inventory.RemoveItem(at);
            if (!m_inventory.AddItem(item, pos)) { fromInventory.AddItem(item, old); m_inventory.AddItem(at, pos); return false; }
            fromInventory.AddItem(at, old);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public partial class InventoryElement
{
    public GameObject m_go, m_selected;
    public Image m_icon, m_durability, m_equiped, m_queued, m_noteleport, m_food, m_dropFocus;
    public TMP_Text m_amount, m_quality;
    public Button m_button;
    public UITooltip m_tooltip;
    public Vector2i Position;
    public bool m_used;
}

public partial class UIInputHandler : IPointerClickHandler
{
    public Action<UIInputHandler> m_onLeftClick, m_onRightClick, m_onMiddleClick;
    public void OnPointerClick(PointerEventData eventData)
    {
        var a = eventData.button switch { PointerEventData.InputButton.Left => m_onLeftClick, PointerEventData.InputButton.Right => m_onRightClick, _ => m_onMiddleClick };
        a?.Invoke(this);
    }
}

public partial class UITooltip : IPointerEnterHandler, IPointerExitHandler
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public string m_topic = "", m_text = "";
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    { m_topic = topic; m_text = text; m_anchor = anchor; m_fixedPosition = fixedPosition; }

    public void OnHover(bool on)
    {
        if (on) { HideTooltip(); m_current = this; }
        else if (m_current == this) HideTooltip();
    }

    public void OnPointerEnter(PointerEventData eventData) => OnHover(true);
    public void OnPointerExit(PointerEventData eventData) => OnHover(false);

    public static void HideTooltip()
    {
        if (m_tooltip) Destroy(m_tooltip);
        m_tooltip = null; m_current = null;
    }

    [MethodImpl(NoInlining)]
    public void LateUpdate()
    {
        if (m_current != this) return;
        if (!isActiveAndEnabled || !m_tooltipPrefab || string.IsNullOrEmpty(m_topic) && string.IsNullOrEmpty(m_text)) { HideTooltip(); return; }
        if (!m_tooltip)
        {
            var canvas = GetComponentInParent<Canvas>();
            m_tooltip = Instantiate(m_tooltipPrefab, canvas ? canvas.rootCanvas.transform : transform.root, false);
        }
        var frame = m_tooltip.transform.GetChild(0);
        frame.Find("Topic").GetComponent<TMP_Text>().text = UiBuild.L(m_topic);
        frame.Find("Text").GetComponent<TMP_Text>().text = UiBuild.L(m_text);
        m_tooltip.transform.position = m_fixedPosition != Vector2.zero ? (Vector3)m_fixedPosition : (m_anchor ? m_anchor : transform).position;
        Utils.ClampUIToScreen((RectTransform)frame);
    }
}
