// Stand-in for Valheim's item classes: Vector2i, ItemDrop (+ItemData, SharedData), Inventory, ObjectDB, Recipe, Piece.Requirement.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MI = System.Runtime.CompilerServices.MethodImplAttribute;
using static System.Runtime.CompilerServices.MethodImplOptions;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ItemDrop
{
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    public float m_spawnTime;

    /// <summary>
    /// Valheim's ItemDrop.Awake also ties the drop to its network object and loads the item data
    /// saved there. Here Awake only records the spawn time, links the ObjectDB prefab whose name
    /// matches, and registers the instance.
    /// </summary>
    private void Awake()
    {
        m_spawnTime = Time.time;
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        if (!s_instances.Contains(this)) s_instances.Add(this);
    }
    private void OnDestroy() => s_instances.Remove(this);
    public static string PrefabName(string name) { int i = name.IndexOf('('); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
    public bool CanPickup(bool autoPickupDelay = true) => !autoPickupDelay || Time.time - m_spawnTime >= 0.5f;
    public void OnPlayerDrop() { m_spawnTime = Time.time; }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        var data = item.Clone();
        data.m_stack = amount > 0 ? Math.Min(amount, item.m_stack) : item.m_stack;
        data.m_equipped = false;
        data.m_gridPos = default;
        data.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData = data;
        go.SetActive(true);
        return drop;
    }

    public static List<ItemDrop> SpawnOnGround(GameObject prefab, int count, Vector3 pos)
    {
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        var result = new List<ItemDrop>();
        while (count > 0)
        {
            int n = Math.Min(count, Math.Max(1, template.m_shared.m_maxStackSize));
            var data = template.Clone(); data.m_stack = n; data.m_dropPrefab = prefab; data.m_durability = data.GetMaxDurability(); data.m_worldLevel = Game.m_worldLevel;
            result.Add(DropItem(data, n, pos, Quaternion.identity));
            count -= n;
        }
        return result;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Ammo = 9, Tool = 19, AmmoNonEquipable = 23 }
        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_cheated;
        public bool m_pickedUp;
        public Dictionary<string, string> m_customData = new();
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow;

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_questItem;
        }
    }
}

public partial class Inventory
{
    public const int currentVersion = 108;
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int NrOfItems() => m_inventory.Count;
    public int NrOfItemsIncludingStacks() => m_inventory.Sum(i => i.m_stack);
    /// <summary>
    /// Valheim's Inventory.Changed also recalculates the total carried weight before calling
    /// m_onChanged. This stub tracks no weight, ignores both flags and only invokes m_onChanged.
    /// </summary>
    [MI(NoInlining)]
    public void Changed(bool added = false, bool removed = false) => m_onChanged?.Invoke();

    static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    [MI(NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    [MI(NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    public int FindFreeStackSpace(string name, int quality, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    [MI(NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_quality, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }
    [MI(NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_worldLevel = Game.m_worldLevel;
        return CanAddItem(item, stack);
    }
    [MI(NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count(i => i.m_gridPos.x >= 0 && i.m_gridPos.x < m_width && i.m_gridPos.y >= 0 && i.m_gridPos.y < m_height);
    [MI(NoInlining)]
    public bool HaveEmptySlot() => FindEmptySlot(true).x >= 0;

    [MI(NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        bool added = false;
        if (item.m_shared.m_maxStackSize > 1)
            while (item.m_stack > 0)
            {
                var free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null || free == item) break;
                int n = Math.Min(item.m_stack, free.m_shared.m_maxStackSize - free.m_stack);
                if (n <= 0) break;
                free.m_stack += n; item.m_stack -= n; added = true;
            }
        bool done = item.m_stack == 0;
        if (!done)
        {
            var pos = FindEmptySlot(true);
            if (pos.x >= 0) { item.m_gridPos = pos; m_inventory.Add(item); done = added = true; }
        }
        if (added) Changed(true, false);
        return done;
    }

    [MI(NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item.m_stack <= 0 || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at == null) { item.m_gridPos = pos; m_inventory.Add(item); Changed(true, false); return true; }
        if (at == item || !Stacks(at, item)) return false;
        int n = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, item.m_stack);
        if (n <= 0) return false;
        at.m_stack += n; item.m_stack -= n;
        Changed(true, false);
        return item.m_stack == 0;
    }

    [MI(NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify = true)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        bool all;
        if (at != null)
        {
            if (at == item || !Stacks(at, item)) return false;
            int n = Math.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            if (n <= 0) return false;
            at.m_stack += n; item.m_stack -= n; all = n == amount;
        }
        else
        {
            var copy = item.Clone();
            copy.m_stack = amount; copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            item.m_stack -= amount; all = true;
        }
        if (notify) Changed(true, false);
        return all;
    }

    [MI(NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_quality = quality; item.m_variant = variant;
            item.m_durability = item.GetMaxDurability(); item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_worldLevel = Game.m_worldLevel; item.m_pickedUp = pickedUp;
            item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
            stack -= item.m_stack;
            if (!AddItem(item)) return last;
            last = item;
        }
        return last;
    }

    [MI(NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        bool result = AddItem(item, amount, x, y);
        if (item.m_stack <= 0) fromInventory.RemoveItem(item);
        else fromInventory.Changed();
        return result;
    }

    [MI(NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        if (fromInventory == this) return 0;
        foreach (var item in fromInventory.GetAllItems().OrderByDescending(i => i.m_stack).ToList())
        {
            if (item.m_equipped || item.m_shared.m_questItem || !m_inventory.Any(i => i.m_shared.m_name == item.m_shared.m_name)) continue;
            int before = item.m_stack;
            AddItem(item);
            if (m_inventory.Contains(item) || item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
            moved += before - Math.Max(0, m_inventory.Contains(item) ? 0 : item.m_stack);
        }
        if (moved > 0) { fromInventory.Changed(false, true); Changed(true, false); }
        if (message && moved > 0 && MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_stackall " + moved, 0, null, false, true);
        return moved;
    }

    [MI(NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, true);
        return true;
    }
    [MI(NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, true);
        return true;
    }
    [MI(NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n; amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, true);
    }

    static bool Matches(ItemDrop.ItemData i, string name, int quality, bool matchWorldLevel) =>
        (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel);
    [MI(NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);
    [MI(NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));
    [MI(NoInlining)]
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));
    [MI(NoInlining)]
    public bool ItemCheated(Piece.Requirement[] resources, int quality, bool matchWorldLevel) =>
        m_inventory.Any(i => i.m_cheated && resources.Any(r => r.m_resItem && Matches(i, r.m_resItem.m_itemData.m_shared.m_name, quality, matchWorldLevel)));

    [MI(NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width; m_height = original.m_height;
        foreach (var item in original.m_inventory.ToList())
        {
            if (item.m_shared.m_questItem) continue;
            item.m_equipped = false;
            m_inventory.Add(item);
            original.m_inventory.Remove(item);
        }
        original.Changed(false, true); Changed(true, false);
    }

    [MI(NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(currentVersion);
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y); pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName ?? "");
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel); pkg.Write(i.m_pickedUp); pkg.Write(i.m_cheated);
        }
    }

    [MI(NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(); int variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            for (int k = pkg.ReadInt(); k > 0; k--) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool(); bool cheated = version >= 108 && pkg.ReadBool();
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_customData = data;
            item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp; item.m_cheated = cheated;
            bool inside = pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height && GetItemAt(pos.x, pos.y) == null;
            item.m_gridPos = inside ? pos : FindEmptySlot(true);
            if (item.m_gridPos.x < 0) item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public partial class Piece
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public GameObject m_prefabRoot;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => item == null ? null : m_recipes.FirstOrDefault(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    /// <summary>
    /// Valheim fills ObjectDB from item and recipe prefabs assigned in its scene. This stub instead
    /// builds a small fixed set of items with blank 32 by 32 icons, under an inactive parent, plus
    /// a single club recipe that needs the Workbench only if one already exists.
    /// </summary>
    public static ObjectDB CreateDatabase()
    {
        var db = new GameObject("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
        instance = db;
        var T = ItemDrop.ItemData.ItemType.Material;
        db.MakeItem("Wood", "$item_wood", 50, T); db.MakeItem("Stone", "$item_stone", 50, T); db.MakeItem("Resin", "$item_resin", 50, T); db.MakeItem("Coal", "$item_coal", 50, T);
        db.MakeItem("CopperOre", "$item_copperore", 30, T); db.MakeItem("Copper", "$item_copper", 30, T);
        db.MakeItem("RawMeat", "$item_meat_raw", 20, T); db.MakeItem("CookedMeat", "$item_meat_cooked", 20, ItemDrop.ItemData.ItemType.Consumable);
        db.MakeItem("ArrowWood", "$item_arrow_wood", 100, ItemDrop.ItemData.ItemType.Ammo);
        var club = db.MakeItem("Club", "$item_club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        club.m_itemData.m_shared.m_useDurability = true; club.m_itemData.m_shared.m_maxQuality = 4; club.m_itemData.m_durability = club.m_itemData.GetMaxDurability();
        db.m_recipes.Add(new Recipe { name = "Recipe_Club", m_item = club, m_amount = 1,
            m_resources = new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 6, m_amountPerLevel = 3 } },
            m_craftingStation = WorldPrefabs.Workbench ? WorldPrefabs.Workbench.GetComponent<CraftingStation>() : null });
        return db;
    }

    public ItemDrop MakeItem(string prefab, string token, int stack, ItemDrop.ItemData.ItemType type)
    {
        if (!m_prefabRoot) { m_prefabRoot = new GameObject("ItemPrefabs"); m_prefabRoot.SetActive(false); m_prefabRoot.transform.SetParent(transform, false); }
        var go = new GameObject(prefab);
        go.transform.SetParent(m_prefabRoot.transform, false);
        var drop = go.AddComponent<ItemDrop>();
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false, true);
        var sprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100f);
        sprite.name = prefab;
        drop.m_itemData = new ItemDrop.ItemData { m_dropPrefab = go, m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_maxStackSize = stack, m_itemType = type, m_icons = new[] { sprite } } };
        m_items.Add(go);
        return drop;
    }
}
