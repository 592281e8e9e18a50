// Stand-in for Valheim's placed objects (Container, Piece, PrivateArea, TombStone, stations), Game, ZoneSystem, and the prefabs of placed objects.
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Runtime.CompilerServices.MethodImplOptions;
using MI = System.Runtime.CompilerServices.MethodImplAttribute;
using UnityEngine;

public partial class Switch : MonoBehaviour { }

public partial class Container
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_loading;
    public uint m_lastRevision;
    public string m_lastDataString = "";
    public float m_holdStart;
    public bool m_holdDone;

    [MI(NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        m_lastRevision = uint.MaxValue; m_lastDataString = "";
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        Load();
    }

    void Update() { if (m_nview && m_nview.IsValid()) Load(); }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    public void SetInUse(bool inUse) { if (m_nview.IsOwner() && IsInUse() != inUse) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0); }
    public bool IsOwner() => m_nview.IsOwner();

    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || !m_piece || m_piece.GetCreator() == playerID;

    [MI(NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            if (m_holdDone || Time.time - m_holdStart < 0.5f) return false;
            m_holdDone = true;
            if (!IsInUse() || m_nview.IsOwner()) StackAll();
            return true;
        }
        m_holdStart = Time.time; m_holdDone = false;
        long playerID = character is Player p ? p.GetPlayerID() : 0;
        if (!CheckAccess(playerID)) { WorldPrefabs.Message(character, "You can't open this"); return true; }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    [MI(NoInlining)]
    void StackAll()
    {
        var player = Player.m_localPlayer;
        if (!player || !m_nview.IsValid() || !CheckAccess(player.GetPlayerID())) return;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        m_nview.InvokeRPC("RPC_RequestStack", player.GetPlayerID());
    }

    bool Grant(long uid, long playerID, string response)
    {
        if (!m_nview.IsOwner()) return false;
        bool granted = (!IsInUse() || uid == ZNet.GetUID()) && CheckAccess(playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, response, granted);
        return granted;
    }

    void RPC_RequestOpen(long uid, long playerID) => Grant(uid, playerID, "OpenRespons");
    void RPC_RequestStack(long uid, long playerID) => Grant(uid, playerID, "RPC_StackResponse");

    void RPC_OpenRespons(long uid, bool granted)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        if (!granted) WorldPrefabs.Message(player, "Someone else is using this");
        else if (ZNet.CurrentPeer == ZNet.LocalPeer && InventoryGui.instance) InventoryGui.instance.Show(this, 1);
        else SetInUse(true);
    }

    void RPC_StackResponse(long uid, bool granted)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        if (!granted) { WorldPrefabs.Message(player, "Someone else is using this"); return; }
        Load();
        if (m_inventory.StackAll(player.GetInventory(), true) > 0) Save();
    }

    void OnContainerChanged() { if (!m_loading && m_nview.IsOwner()) Save(); }

    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
        m_lastRevision = m_nview.GetZDO().DataRevision; m_lastDataString = data;
    }

    public void Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString(ZDOVars.s_items);
        if (data == "" || data == m_lastDataString) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        m_lastDataString = data;
    }
}

public partial class Piece
{
    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public long m_creator;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : m_creator;
    public void SetCreator(long uid) { m_creator = uid; if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public partial class PrivateArea
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "$piece_guardstone";
    public float m_radius = 10f;
    public Piece m_piece;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>();
        if (m_nview && m_nview.IsValid()) m_allAreas.Add(this);
    }
    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true);
    public void SetEnabled(bool enabled) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled); }
    public bool IsInside(Vector3 point, float radius)
    {
        float dx = transform.position.x - point.x, dz = transform.position.z - point.z;
        return Math.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }
    public bool IsPermitted(long playerID)
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0, n = zdo.GetInt(ZDOVars.s_permitted); i < n; i++) if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }
    public void AddPermitted(long playerID, string playerName)
    {
        if (!m_nview.IsOwner() || IsPermitted(playerID)) return;
        var zdo = m_nview.GetZDO(); int n = zdo.GetInt(ZDOVars.s_permitted);
        zdo.Set("pu_id" + n, playerID); zdo.Set("pu_name" + n, playerName); zdo.Set(ZDOVars.s_permitted, n + 1);
    }
    /// <summary>
    /// This stub ignores flash and wardCheck. In Valheim, a refused check with flash set makes the
    /// blocking ward flash its shield.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        m_allAreas.RemoveAll(a => !a);
        return !m_allAreas.Any(a => a.IsEnabled() && a.IsInside(point, radius) && !(a.m_piece && a.m_piece.GetCreator() == playerID) && !a.IsPermitted(playerID));
    }
}

public partial class TombStone
{
    public ZNetView m_nview;
    public Container m_container;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_container = GetComponent<Container>(); }
    /// <summary>
    /// Stores only the owner's name and ID. Valheim's version also records the time of death and
    /// the spawn point.
    /// </summary>
    public void Setup(string ownerName, long ownerUID)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName); m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }
}

public partial class CraftingStation
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_upgrader;

    /// <summary>
    /// Valheim's station also checks its roof and fire requirements before opening the crafting
    /// panel; this stub skips them.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user is not Player player) return false;
        player.SetCraftingStation(this);
        if (player == Player.m_localPlayer && InventoryGui.instance) InventoryGui.instance.Show(null, 3);
        return true;
    }
}

public partial class Smelter
{
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public string m_name = "$piece_smelter";
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 20;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [MI(NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", s => WorldPrefabs.RPC_AddFuel(m_nview, m_maxFuel));
    }

    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    public string GetQueuedOre(int i) => m_nview.GetZDO().GetString("item" + i);
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    bool IsItemAllowed(ItemDrop.ItemData item) => item.m_dropPrefab && m_conversion.Any(c => c.m_from && c.m_from.name == item.m_dropPrefab.name);

    [MI(NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().FirstOrDefault(IsItemAllowed);
        if (item == null) { WorldPrefabs.Message(user, "You have nothing that can be processed here"); return false; }
        if (!IsItemAllowed(item)) { WorldPrefabs.Message(user, "That won't work"); return true; }
        if (GetQueueSize() >= m_maxOre) { WorldPrefabs.Message(user, "It's full"); return true; }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    [MI(NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) => WorldPrefabs.AddFuel(m_nview, user, item, m_fuelItem, m_maxFuel);

    /// <summary>
    /// Here the owner only destroys the object. In Valheim the owner's smelter drops its queued
    /// ore, fuel and finished items when it is destroyed.
    /// </summary>
    [MI(NoInlining)]
    public void OnDestroyed() { if (m_nview.IsOwner()) UnityEngine.Object.Destroy(gameObject); }

    void RPC_AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetQueueSize() >= m_maxOre) return;
        var zdo = m_nview.GetZDO(); int q = GetQueueSize();
        zdo.Set("item" + q, name); zdo.Set(ZDOVars.s_queued, q + 1);
    }
}

public partial class CookingStation
{
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public string m_name = "$piece_cookingstation";
    public ZNetView m_nview;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public bool m_useFuel, m_requireFire, m_fireLit;

    [MI(NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", s => WorldPrefabs.RPC_AddFuel(m_nview, m_maxFuel));
    }

    public string GetSlot(int i) => m_nview.GetZDO().GetString("slot" + i);
    public int GetFreeSlot() { for (int i = 0; i < m_slots.Length; i++) if (GetSlot(i) == "") return i; return -1; }
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    bool IsCookable(ItemDrop.ItemData item) => item.m_dropPrefab && m_conversion.Any(c => c.m_from && c.m_from.name == item.m_dropPrefab.name);
    [MI(NoInlining)]
    public bool HaveDoneItem() => Enumerable.Range(0, m_slots.Length).Any(i => m_conversion.Any(c => c.m_to && c.m_to.name == GetSlot(i)));
    [MI(NoInlining)]
    public bool IsFireLit() => m_fireLit;

    [MI(NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        var item = user.GetInventory().GetAllItems().FirstOrDefault(IsCookable);
        if (item == null) { WorldPrefabs.Message(user, "You have nothing to cook"); return false; }
        if (m_requireFire && !IsFireLit()) { WorldPrefabs.Message(user, "Needs fire"); return false; }
        if (GetFreeSlot() < 0) { WorldPrefabs.Message(user, "It's full"); return false; }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    [MI(NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useFuel && m_fuelItem) return WorldPrefabs.AddFuel(m_nview, user, item, m_fuelItem, m_maxFuel);
        WorldPrefabs.Message(user, "That won't work"); return false;
    }

    /// <summary>
    /// Here the owner only destroys the object. In Valheim the owner's cooking station drops the
    /// items in its slots when it is destroyed.
    /// </summary>
    [MI(NoInlining)]
    public void OnDestroyed() { if (m_nview.IsOwner()) UnityEngine.Object.Destroy(gameObject); }

    void RPC_AddItem(long sender, string name)
    {
        int slot = GetFreeSlot();
        if (!m_nview.IsOwner() || slot < 0) return;
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, name); zdo.Set("slot" + slot, 0f); zdo.Set("slotstatus" + slot, 0);
    }
}

public partial class Game
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public partial class ZoneSystem
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    void Awake() { instance = this; m_globalKeys = new HashSet<string>(); }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString().ToLowerInvariant());
}

public static class WorldPrefabs
{
    static GameObject s_root;
    static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

    public static GameObject Chest => Get("piece_chest_wood");
    public static GameObject Grave => Get("Player_tombstone");
    public static GameObject Ward => Get("guard_stone");
    public static GameObject Workbench => Get("piece_workbench");
    public static GameObject Smelter => Get("smelter");
    public static GameObject CookingStation => Get("piece_cookingstation");
    public static GameObject WoodWall => Get("wood_wall");
    public static Piece[] BuildPieces => new[] { WoodWall.GetComponent<Piece>(), Chest.GetComponent<Piece>() };

    public static GameObject Get(string name) { Build(); return s_prefabs.TryGetValue(name, out var go) ? go : null; }

    public static GameObject Spawn(GameObject prefab, Vector3 pos, long peer)
    {
        GameObject go = null;
        ZNet.RunAs(peer, () =>
        {
            go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            go.name = prefab.name;
            var piece = go.GetComponent<Piece>(); var player = ZNet.GetPlayer(peer);
            if (piece && player) piece.SetCreator(player.GetPlayerID());
        });
        return go;
    }

    public static void Message(Humanoid user, string text)
    {
        if (user && user == Player.m_localPlayer && ZNet.CurrentPeer == ZNet.LocalPeer && MessageHud.instance)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }

    public static bool AddFuel(ZNetView view, Humanoid user, ItemDrop.ItemData item, ItemDrop fuel, int maxFuel)
    {
        bool IsFuel(ItemDrop.ItemData i) => i.m_dropPrefab && i.m_dropPrefab.name == fuel.name;
        if (item != null && !IsFuel(item)) { Message(user, "That won't work"); return false; }
        if (view.GetZDO().GetFloat(ZDOVars.s_fuel) > maxFuel - 1) { Message(user, "It's full"); return false; }
        item ??= user.GetInventory().GetAllItems().FirstOrDefault(IsFuel);
        if (item == null) { Message(user, "You don't have any " + fuel.name); return false; }
        user.GetInventory().RemoveItem(item, 1);
        view.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public static void RPC_AddFuel(ZNetView view, int maxFuel)
    {
        float fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (view.IsOwner() && fuel < maxFuel) view.GetZDO().Set(ZDOVars.s_fuel, fuel + 1);
    }

    static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
    static Piece.Requirement[] Cost(string item, int amount) => new[] { new Piece.Requirement { m_resItem = Item(item), m_amount = amount } };

    static GameObject Make(string name, string pieceName, Piece.Requirement[] cost)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.AddComponent<ZNetView>();
        if (pieceName != null) { var p = go.AddComponent<Piece>(); p.m_name = pieceName; p.m_resources = cost ?? new Piece.Requirement[0]; }
        s_prefabs[name] = go;
        return go;
    }

    static void Build()
    {
        if (s_root) return;
        s_prefabs.Clear();
        s_root = new GameObject("_WorldPrefabs");
        s_root.SetActive(false);
        var chest = Make("piece_chest_wood", "$piece_chest_wood", Cost("Wood", 10)).AddComponent<Container>();
        chest.m_name = "$piece_chest_wood"; chest.m_width = 5; chest.m_height = 2; chest.m_checkGuardStone = true;
        var grave = Make("Player_tombstone", null, null);
        var graveBox = grave.AddComponent<Container>(); graveBox.m_name = "$piece_tombstone"; graveBox.m_width = 8; graveBox.m_height = 4;
        grave.AddComponent<TombStone>();
        Make("guard_stone", "$piece_guardstone", null).AddComponent<PrivateArea>();
        Make("piece_workbench", "$piece_workbench", Cost("Wood", 10)).AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var smelter = Make("smelter", "$piece_smelter", null).AddComponent<global::Smelter>();
        smelter.m_conversion.Add(new global::Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });
        smelter.m_fuelItem = Item("Coal"); smelter.m_maxOre = 10; smelter.m_maxFuel = 20;
        var cookingObject = Make("piece_cookingstation", "$piece_cookingstation", null);
        var cooking = cookingObject.AddComponent<global::CookingStation>();
        cooking.m_conversion.Add(new global::CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat") });
        cooking.m_slots = Enumerable.Range(0, 2).Select(i => { var s = new GameObject("slot" + i); s.transform.SetParent(cookingObject.transform, false); return s.transform; }).ToArray();
        cooking.m_useFuel = false; cooking.m_requireFire = false;
        Make("wood_wall", "$piece_woodwall", Cost("Wood", 2));
    }
}
