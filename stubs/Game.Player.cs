// Stand-in for Valheim's characters (Character, Humanoid, Player) and the PlayerProfile kept in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MI = System.Runtime.CompilerServices.MethodImplAttribute;
using static System.Runtime.CompilerServices.MethodImplOptions;

public partial class Character
{
    public bool m_dead;
    public bool m_teleporting;
    public ZNetView m_nview;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, 0, null, false, true);
    }
}

public partial class Humanoid
{
    public Inventory m_inventory = new("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);

    [MI(NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        // The drop is destroyed locally as soon as it fits, and no ownership request goes to the
        // drop's owner as it would in the game.
        if (!drop || !drop.CanPickup(autoPickupDelay) || m_inventory.ContainsItem(drop.m_itemData)) return false;
        if (!m_inventory.AddItem(drop.m_itemData)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        UnityEngine.Object.Destroy(go);
        return true;
    }

    [MI(NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null || !inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_questItem) { Message(MessageHud.MessageType.Center, "$msg_cantdrop"); return false; }
        amount = Math.Min(amount, item.m_stack);
        item.m_equipped = false;
        var drop = ItemDrop.DropItem(item, amount, transform.position, transform.rotation);
        inventory.RemoveItem(item, amount);
        drop.OnPlayerDrop();
        return true;
    }
}

public partial class Player
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    public long m_playerID;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new();
    public PlayerProfile m_profile;
    public GameObject m_tombstone;
    public float m_autoPickupRange = 2f;
    public bool m_enableAutoPickup = true;
    public bool m_noPlacementCost;
    public CraftingStation m_currentStation;
    public List<Piece> m_buildPieces;
    public Piece m_selectedPiece;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public Vector3 m_placementPoint;
    public float m_placePressedTime = -1000f;

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
    public long GetPeer() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetOwner() : 0;

    private void Awake()
    {
        if (!s_players.Contains(this)) s_players.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (!m_tombstone) m_tombstone = WorldPrefabs.Grave;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_placementGhost) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        if (m_currentStation && !InventoryGui.IsVisible()) m_currentStation = null;
        AutoPickup(Time.deltaTime);
        if (!InPlaceMode()) return;
        UpdatePlacementGhost(false);
        if (Time.time - m_placePressedTime < 0.2f)
        {
            m_placePressedTime = -1000f;
            var piece = GetSelectedPiece();
            if (piece) TryPlacePiece(piece);
        }
    }

    [MI(NoInlining)]
    private void AutoPickup(float dt)
    {
        if (IsTeleporting() || !m_enableAutoPickup) return;
        foreach (var drop in ItemDrop.s_instances.ToList())
        {
            if (!drop || !drop.gameObject.activeInHierarchy || !drop.CanPickup(true)) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData)) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    public bool NoCostCheat() => m_noPlacementCost;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation ? m_currentStation : null;
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel)
    {
        if (!recipe.m_craftingStation || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return true;
        var station = GetCurrentCraftingStation();
        return station && station.m_name == recipe.m_craftingStation.m_name;
    }

    [MI(NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!recipe) return false;
        if (discover) return recipe.m_resources.Any(r => r.m_resItem && m_inventory.HaveItem(r.m_resItem.m_itemData.m_shared.m_name));
        if (!RequiredCraftingStation(recipe, qualityLevel)) return false;
        if (NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
        if (recipe.m_requireOnlyOneIngredient) return GetFirstRequiredItem(m_inventory, recipe, qualityLevel, out _, out _, amount) != null;
        foreach (var r in recipe.m_resources)
        {
            if (!r.m_resItem) continue;
            int need = r.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    [MI(NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (!piece) return false;
        // A null build list makes every piece count as known, because this stub has no
        // known-recipe list like the game's.
        if (mode == RequirementMode.IsKnown) return m_buildPieces == null || m_buildPieces.Contains(piece);
        if (mode == RequirementMode.CanAlmostBuild) return piece.m_resources.All(r => !r.m_resItem || m_inventory.HaveItem(r.m_resItem.m_itemData.m_shared.m_name));
        if (NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
        return piece.m_resources.All(r => !r.m_resItem || r.m_amount <= 0 || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    [MI(NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (var r in recipe.m_resources)
        {
            if (!r.m_resItem) continue;
            int need = r.GetAmount(qualityLevel) * craftMultiplier;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            for (int q = 1; q <= Math.Max(1, r.m_resItem.m_itemData.m_shared.m_maxQuality); q++)
            {
                if (inventory.CountItems(name, q) < need) continue;
                var item = inventory.GetItem(name, q);
                if (item == null) continue;
                amount = need; extraAmount = r.m_extraAmountOnlyOneIngredient;
                return item;
            }
        }
        amount = 0; extraAmount = 0;
        return null;
    }

    [MI(NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
        {
            if (!r.m_resItem) continue;
            int n = r.GetAmount(qualityLevel) * multiplier;
            if (n > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, n, itemQuality);
        }
    }

    public bool InPlaceMode() => m_buildPieces != null;
    public void SetPlaceMode(List<Piece> pieces)
    {
        m_buildPieces = pieces;
        if (pieces != null) { if (!m_selectedPiece || !pieces.Contains(m_selectedPiece)) m_selectedPiece = pieces.FirstOrDefault(); return; }
        m_selectedPiece = null;
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
    }
    public Piece GetSelectedPiece() => InPlaceMode() && m_selectedPiece ? m_selectedPiece : null;
    public void SetSelectedPiece(Piece piece) { m_selectedPiece = piece; }

    [MI(NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var piece = GetSelectedPiece();
        if (!piece)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            m_placementGhost = null; m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        string ghostName = ItemDrop.PrefabName(piece.gameObject.name) + "_ghost";
        if (!m_placementGhost || m_placementGhost.name != ghostName)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            m_placementGhost = new GameObject(ghostName);
        }
        m_placementGhost.transform.position = m_placementPoint;
        m_placementStatus = PrivateArea.CheckAccess(m_placementPoint, 0f, flashGuardStone, false) ? PlacementStatus.Valid : PlacementStatus.PrivateZone;
    }

    [MI(NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (!m_placementGhost) return false;
        if (m_placementStatus != PlacementStatus.Valid) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        var go = WorldPrefabs.Spawn(piece.gameObject, m_placementGhost.transform.position, ZNet.CurrentPeer);
        go.transform.rotation = m_placementGhost.transform.rotation;
        if (!NoCostCheat() && !(ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    [MI(NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    [MI(NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_inventory.Load(pkg);
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }

    public void SaveProfile()
    {
        if (m_profile == null) return;
        m_profile.SavePlayerData(this);
        m_profile.Save();
    }

    [MI(NoInlining)]
    public void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        CreateTombStone();
        var profile = m_profile; long peer = GetPeer();
        SaveProfile();
        Destroy(gameObject);
        // The player respawns immediately at the world origin from the just-saved profile, rather
        // than through the game's delayed respawn. Because the player is already dead, that save
        // holds no logout point.
        if (profile != null) Spawn(profile, peer, Vector3.zero);
    }

    [MI(NoInlining)]
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || !m_tombstone) return;
        var go = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        go.SetActive(true);
        go.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
        go.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
    }

    public static Player Spawn(string name, long peer) => Spawn(PlayerProfile.Open(name), peer, null);
    public static Player Spawn(PlayerProfile profile, long peer, Vector3? position)
    {
        Player player = null;
        ZNet.RunAs(peer, () =>
        {
            var go = new GameObject("Player", typeof(ZNetView), typeof(Player));
            player = go.GetComponent<Player>();
            player.transform.position = position ?? profile.m_logoutPoint ?? Vector3.zero;
            player.m_profile = profile;
            profile.LoadPlayerData(player);
        });
        if (peer == ZNet.LocalPeer)
        {
            m_localPlayer = player;
            if (Game.instance) Game.instance.m_playerProfile = profile;
        }
        return player;
    }
}

public partial class PlayerProfile
{
    public long m_playerID;
    public string m_playerName;
    public byte[] m_playerData;
    public Vector3? m_logoutPoint;

    public PlayerProfile(string name)
    {
        m_playerName = name;
        ulong h = 14695981039346656037UL;
        foreach (char c in name) { h ^= c; h *= 1099511628211UL; }
        // The ID is a 64-bit hash of the name, so the same name always gets the same ID, whereas
        // the game generates a random one.
        m_playerID = (long)(h & long.MaxValue) is var id && id != 0 ? id : 1;
    }
    public static string Folder => Path.Combine(World.DataPath, "characters");
    public string GetPath() => Path.Combine(Folder, m_playerName + ".fch");
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public static PlayerProfile Open(string name) { var p = new PlayerProfile(name); p.Load(); return p; }

    [MI(NoInlining)]
    public bool Load()
    {
        // The file layout here (version int, ID, name, length-prefixed player data, optional
        // logout point) is this stub's own, so character files written by the game can't be read
        // by it.
        if (!File.Exists(GetPath())) return false;
        using var r = new BinaryReader(File.OpenRead(GetPath()));
        r.ReadInt32();
        m_playerID = r.ReadInt64(); m_playerName = r.ReadString();
        int n = r.ReadInt32(); m_playerData = n > 0 ? r.ReadBytes(n) : null;
        m_logoutPoint = r.ReadBoolean() ? new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) : null;
        return true;
    }

    [MI(NoInlining)]
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        using var w = new BinaryWriter(File.Create(GetPath()));
        w.Write(1); w.Write(m_playerID); w.Write(m_playerName);
        w.Write(m_playerData?.Length ?? 0); if (m_playerData != null) w.Write(m_playerData);
        w.Write(m_logoutPoint.HasValue);
        if (m_logoutPoint is Vector3 p) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
        m_logoutPoint = player.IsDead() ? null : player.transform.position;
    }

    [MI(NoInlining)]
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}
