/*
 * Moves one item at a time from a nearby chest into a smelter or cooking station across the
 * network, as a retried two-phase handoff. Begin sends a request to the chest's owner.
 * ReceiveRequest takes one item out and stores the whole transaction as a pending string on the
 * chest's ZDO. Tick and Advance then resend it to the station's owner until ReceiveDelivery
 * records a receipt and answers through ReceiveReply. Finish puts a refused item back and clears
 * the pending string. Sequence numbers and per-chest receipts on the station ZDO stop a repeated
 * delivery from feeding the station twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using HarmonyLib;
using UnityEngine;

namespace InventoryTweaks;

internal static class DirectStationTransfer
{
    /// <summary>
    /// Every RPC name and ZDO key below is built from this string, so all peers must use the same
    /// value to see each other's transfers.
    /// </summary>
    private const string Prefix = "IT_DirectFeed_v1";
    private const string Pending = Prefix + "_pending";
    private const string RequestRpc = Prefix + "_request";
    private const string DeliveryRpc = Prefix + "_delivery";
    private const string ReplyRpc = Prefix + "_reply";
    /// <summary>
    /// Container's private Load and Save are called by reflection: Load refreshes the inventory
    /// from the ZDO before it is edited, and Save writes the edited inventory back.
    /// </summary>
    private static readonly MethodInfo Load = AccessTools.Method(typeof(Container), "Load");
    private static readonly MethodInfo Save = AccessTools.Method(typeof(Container), "Save");
    /// <summary>
    /// chests holds every container seen in Awake. active holds the chests that still have a
    /// pending transfer to drive. retry holds the earliest unscaled time at which each active chest
    /// may be advanced again.
    /// </summary>
    private static readonly HashSet<Container> chests = new HashSet<Container>();
    private static readonly HashSet<Container> active = new HashSet<Container>();
    private static readonly Dictionary<Container, float> retry = new Dictionary<Container, float>();
    /// <summary>
    /// Cache state for Nearby: the player, radius and position of the last scan and the time the
    /// next full rescan is due.
    /// </summary>
    private static Player scannedPlayer;
    private static float nextScan;
    private static float lastRadius;
    private static Container[] nearby = Array.Empty<Container>();
    private static float nextTick;
    private static float nextRecoveryScan;
    private static Vector3 lastPosition;
    /// <summary>
    /// Kept strictly increasing so a chest owner can reject requests that are replayed or arrive
    /// out of order.
    /// </summary>
    private static long requestSequence;

    /// <summary>
    /// A chest that already carries a pending transfer when it loads goes straight into active, so
    /// the owner resumes driving it. Handlers are unregistered before registering so that a
    /// repeated Awake does not fail on a duplicate name.
    /// </summary>
    internal static void Register(Container chest)
    {
        var view = CraftWithdrawal.View(chest);
        if (!view || !view.IsValid()) return;
        chests.Add(chest);
        // Forces the next Nearby call to rescan so the new chest is included.
        nextScan = 0f;
        if (Busy(chest)) active.Add(chest);
        view.Unregister(RequestRpc); view.Unregister(ReplyRpc);
        view.Register<ZPackage>(RequestRpc, (sender, packet) => ReceiveRequest(chest, sender, packet));
        view.Register<ZPackage>(ReplyRpc, (sender, packet) => ReceiveReply(chest, sender, packet));
    }

    /// <summary>
    /// Station side of the exchange: only the delivery RPC lives on the station's view.
    /// </summary>
    internal static void Register(Component station)
    {
        var view = AutoFeed.View(station);
        if (!view || !view.IsValid()) return;
        view.Unregister(DeliveryRpc);
        view.Register<ZPackage>(DeliveryRpc, (sender, packet) => ReceiveDelivery(station, sender, packet));
    }

    /// <summary>
    /// A chest is busy while its ZDO holds a non-empty pending transaction string. Only one
    /// transfer per chest can be in flight at a time.
    /// </summary>
    internal static bool Busy(Container chest) => CraftWithdrawal.View(chest) is { } v && v.IsValid() && v.GetZDO().GetString(Pending) != "";

    /// <summary>
    /// Returns registered chests within radius, nearest first. The full scan is redone when 0.75 s
    /// have passed, the player or radius changes, or the player has moved more than 2 units
    /// (squared distance above 4).
    /// </summary>
    internal static Container[] Nearby(Player player, float radius)
    {
        if (Time.unscaledTime >= nextScan || player != scannedPlayer || radius != lastRadius ||
            (player.transform.position - lastPosition).sqrMagnitude > 4f)
        {
            chests.RemoveWhere(c => !c);
            nearby = chests.Where(c => NearbyStorage.IsChest(c) && c.isActiveAndEnabled &&
                (c.transform.position - player.transform.position).sqrMagnitude <= radius * radius).OrderBy(c =>
                    (c.transform.position - player.transform.position).sqrMagnitude).ToArray();
            scannedPlayer = player; lastRadius = radius; lastPosition = player.transform.position; nextScan = Time.unscaledTime + 0.75f;
        }
        // Re-filters the cached array, because a chest may be destroyed between scans.
        return nearby.Where(c => c).ToArray();
    }

    /// <summary>
    /// Resolves the station from the ids carried in the transaction. It tries a Smelter, then a
    /// CookingStation, then a Smelter on a child object, and returns null when the object is not
    /// loaded here.
    /// </summary>
    private static Component Station(DirectFeed t)
    {
        var obj = ZNetScene.instance.FindInstance(new ZDOID(t.stationUser, t.stationId));
        if (!obj) return null;
        Component result = obj.GetComponent<Smelter>();
        if (!result) result = obj.GetComponent<CookingStation>();
        if (!result) result = obj.GetComponentInChildren<Smelter>();
        return result;
    }

    private static Container Source(DirectFeed t)
    {
        var obj = ZNetScene.instance.FindInstance(new ZDOID(t.sourceUser, t.sourceId));
        return obj ? obj.GetComponent<Container>() : null;
    }

    /// <summary>
    /// Transactions travel as a single encoded string inside a ZPackage.
    /// </summary>
    private static ZPackage Packet(DirectFeed t) { var p = new ZPackage(); p.Write(ChestTransactionCodec.Encode(t)); return p; }
    private static DirectFeed Read(ZPackage p) => ChestTransactionCodec.Decode<DirectFeed>(p.ReadString());

    /// <summary>
    /// Checked on every received or stored transaction. Example: a radius of 0.5 or 2000, an empty
    /// prefab, or a world id other than the current world rejects it.
    /// </summary>
    private static bool Valid(DirectFeed t) => t is not null && t.request > 0 && t.radius is >= 1f and <= 1000f && !float.IsNaN(t.radius) &&
        !string.IsNullOrEmpty(t.prefab) && t.prefab.Length < 256 && t.world == ZNet.instance.GetWorldUID();

    /// <summary>
    /// Runs on the local client. True only means the request was sent; the chest owner can still
    /// refuse it silently.
    /// </summary>
    internal static bool Begin(Container chest, Component station, bool fuel, string prefab, float radius)
    {
        var v = CraftWithdrawal.View(chest);
        var sv = AutoFeed.View(station);
        var player = Player.m_localPlayer;
        if (!v || !sv || !player || !v.IsValid() || !sv.IsValid() || Busy(chest)) return false;
        // Ticks are used while they are larger, otherwise the previous value plus one, so two
        // calls in the same tick still get distinct, increasing numbers.
        requestSequence = Math.Max(DateTime.UtcNow.Ticks, requestSequence + 1);
        var t = new DirectFeed { character = player.GetPlayerID(), request = requestSequence, world = ZNet.instance.GetWorldUID(),
            sourceUser = v.GetZDO().m_uid.UserID, sourceId = v.GetZDO().m_uid.ID, stationUser = sv.GetZDO().m_uid.UserID,
            stationId = sv.GetZDO().m_uid.ID, fuel = fuel, prefab = prefab, radius = radius };
        var p = Packet(t);
        // When this client owns the chest the handler is called directly. A new package is built
        // from the bytes so that reading starts at the beginning of the data.
        if (v.IsOwner()) ReceiveRequest(chest, player.GetComponent<ZNetView>().GetZDO().GetOwner(), new ZPackage(p.GetArray()));
        else v.InvokeRPC(RequestRpc, p);
        return true;
    }

    /// <summary>
    /// Runs on the chest owner. Reservation step: it checks everything, removes one matching item,
    /// and records the pending transaction on the chest ZDO before anything reaches the station.
    /// </summary>
    private static void ReceiveRequest(Container chest, long sender, ZPackage packet)
    {
        try
        {
            var v = CraftWithdrawal.View(chest);
            if (!v || !v.IsValid() || !v.IsOwner()) return;
            var t = Read(packet); if (!Valid(t) || v.GetZDO().m_uid != new ZDOID(t.sourceUser, t.sourceId)) return;
            var character = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == t.character);
            if (!character || !AutoFeed.Enabled.Value || !CraftingSettings.Enabled.Value ||
                !SharedChestTransfer.RemoteAccess(chest, character, sender, t.radius)) return;
            // Per-character high-water mark of request numbers. A request at or below it is a
            // duplicate or stale and is dropped.
            string key = Prefix + "_request_" + t.character;
            long.TryParse(v.GetZDO().GetString(key, "0"), out long previous);
            if (t.request <= previous || Busy(chest) || TransferGuard.MultiUserPending(chest.GetInventory())) return;
            var station = Station(t);
            if (!station || !AutoFeed.Access(station, character, t.radius) || AutoFeed.Space(station, t.fuel) < 1 ||
                !AutoFeed.Inputs(station, t.fuel).Any(i => i.name == t.prefab)) return;
            Load.Invoke(chest, null); var inv = chest.GetInventory();
            // Picks the first stack of the requested prefab that is not a quest item, not
            // equipped, and not below the current world level.
            var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == t.prefab &&
                i.m_stack > 0 && !i.m_shared.m_questItem && !i.m_equipped && !(i.m_worldLevel < Game.m_worldLevel));
            if (item is null) return;
            // The single item is packed into a 1x1 inventory so it can travel inside the
            // transaction and be unpacked by the station owner.
            var carrier = new Inventory("Station transfer", null, 1, 1);
            var one = item.Clone(); one.m_stack = 1; one.m_gridPos = new Vector2i(0, 0); carrier.GetAllItems().Add(one);
            t.payload = SharedChestTransfer.Pack(carrier);
            long.TryParse(v.GetZDO().GetString(Prefix + "_sequence", "0"), out long previousSequence);
            // Same monotonic rule as the request number, but per chest. The station's receipt
            // compares these values.
            t.sequence = Math.Max(DateTime.UtcNow.Ticks, previousSequence + 1);
            // Encoded before the stack is decremented. The payload already holds its own copy of
            // one item.
            string encoded = ChestTransactionCodec.Encode(t);
            item.m_stack--; if (item.m_stack == 0) inv.GetAllItems().Remove(item);
            v.GetZDO().Set(Pending, encoded);
            v.GetZDO().Set(key, t.request.ToString()); v.GetZDO().Set(Prefix + "_sequence", t.sequence.ToString());
            InventoryTweaksPlugin.Signal(inv);
            // Advance is called right away so the delivery goes out without waiting for the next
            // Tick.
            Save.Invoke(chest, null); active.Add(chest); retry[chest] = 0f; Advance(chest);
        }
        catch (Exception ex) { Log(ex); }
    }

    /// <summary>
    /// Throttled to once every 0.2 s. Only chests this peer owns are advanced. After an exception a
    /// chest waits 2 s before it is tried again.
    /// </summary>
    internal static void Tick()
    {
        if (Time.unscaledTime < nextTick || !ZNetScene.instance || !ZNet.instance) return;
        nextTick = Time.unscaledTime + 0.2f;
        foreach (var chest in active.ToArray())
        {
            if (!chest) { active.Remove(chest); retry.Remove(chest); continue; }
            var v = CraftWithdrawal.View(chest); if (!v || !v.IsValid() || !v.IsOwner()) continue;
            if (retry.TryGetValue(chest, out float next) && Time.unscaledTime < next) continue;
            try { Advance(chest); } catch (Exception ex) { Log(ex); retry[chest] = Time.unscaledTime + 2f; }
        }
        // Every 2 s, busy chests that are not yet in active are added back. This covers pending
        // work found on chests this peer did not start.
        if (Time.unscaledTime >= nextRecoveryScan)
        {
            nextRecoveryScan = Time.unscaledTime + 2f;
            chests.RemoveWhere(c => !c);
            foreach (var chest in chests) if (!active.Contains(chest) && Busy(chest)) active.Add(chest);
        }
    }

    /// <summary>
    /// Drives one pending transaction. If the station has already answered (accepted is
    /// non-negative), the item is settled. Otherwise the delivery is resent at most about once a
    /// second until a reply arrives.
    /// </summary>
    private static void Advance(Container chest)
    {
        var v = CraftWithdrawal.View(chest); string raw = v.GetZDO().GetString(Pending);
        if (raw == "") { active.Remove(chest); retry.Remove(chest); return; }
        var t = ChestTransactionCodec.Decode<DirectFeed>(raw); if (!Valid(t)) return; retry[chest] = Time.unscaledTime + 1f;
        if (t.accepted >= 0) { Finish(chest, t); return; }
        var station = Station(t); var sv = AutoFeed.View(station);
        if (!sv || !sv.IsValid()) return;
        // The station owner is remembered in the pending record so ReceiveReply can trust that
        // peer if the station is later destroyed.
        t.deliveryOwner = sv.GetZDO().GetOwner();
        v.GetZDO().Set(Pending, ChestTransactionCodec.Encode(t));
        var p = Packet(t);
        if (sv.IsOwner()) ReceiveDelivery(station, v.GetZDO().GetOwner(), new ZPackage(p.GetArray()));
        else sv.InvokeRPC(DeliveryRpc, p);
    }

    /// <summary>
    /// Runs on the station owner. It feeds the item at most once per chest sequence and always
    /// replies with the recorded outcome.
    /// </summary>
    private static void ReceiveDelivery(Component station, long sender, ZPackage packet)
    {
        try
        {
            var sv = AutoFeed.View(station); if (!sv || !sv.IsValid() || !sv.IsOwner()) return;
            var t = Read(packet); if (!Valid(t) || t.sequence <= 0 || sv.GetZDO().m_uid != new ZDOID(t.stationUser, t.stationId)) return;
            var chest = Source(t); var cv = CraftWithdrawal.View(chest);
            // Only the current owner of the source chest may deliver.
            if (!cv || !cv.IsValid() || cv.GetZDO().GetOwner() != sender) return;
            // One receipt per source chest, stored on the station ZDO.
            string stateKey = Prefix + "_receipt_" + t.sourceUser + "_" + t.sourceId;
            string saved = sv.GetZDO().GetString(stateKey, "");
            var durable = saved == "" ? null : ChestTransactionCodec.Decode<DirectFeed>(saved);
            // A receipt with a higher sequence means this delivery is stale, so it gets no reply.
            if (durable?.sequence > t.sequence) return;
            ZPackage reply;
            // A repeat of an already handled delivery: the stored outcome is replayed and nothing
            // is applied again.
            if (durable?.sequence == t.sequence)
            {
                if (durable.payload != t.payload || durable.fuel != t.fuel || durable.request != t.request) return;
                t = durable;
            }
            else
            {
                string currentRaw = cv.GetZDO().GetString(Pending); if (currentRaw == "") return;
                var current = ChestTransactionCodec.Decode<DirectFeed>(currentRaw);
                // The chest's live pending record must match, so a delivery that was already
                // finished or replaced cannot be applied.
                if (current.sequence != t.sequence || current.payload != t.payload || current.stationId != t.stationId ||
                    current.stationUser != t.stationUser || current.fuel != t.fuel) return;
                var items = SharedChestTransfer.Unpack(t.payload).GetAllItems();
                if (items.Count != 1 || items[0].m_stack != 1) return;
                // 0 means refused and the item goes back to the chest. It becomes 1 only if every
                // check passes again here on the station owner.
                var item = items[0]; t.accepted = 0;
                var player = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == t.character);
                if (player && AutoFeed.Enabled.Value && CraftingSettings.Enabled.Value &&
                    AutoFeed.Access(station, player, t.radius) &&
                    SharedChestTransfer.RemoteAccess(chest, player, player.GetComponent<ZNetView>().GetZDO().GetOwner(), t.radius) &&
                    AutoFeed.Space(station, t.fuel) > 0 && item.m_dropPrefab &&
                    AutoFeed.Inputs(station, t.fuel).Any(i => i.name == item.m_dropPrefab.name)) t.accepted = 1;
                string encoded = ChestTransactionCodec.Encode(t);
                if (t.accepted == 1) AutoFeed.Apply(station, t.fuel, item, 1);
                // The receipt is written right after the item is applied, so a retried delivery
                // hits the replay branch above.
                sv.GetZDO().Set(stateKey, encoded);
            }
            reply = Packet(t);
            if (cv.IsOwner()) ReceiveReply(chest, sv.GetZDO().GetOwner(), new ZPackage(reply.GetArray()));
            else cv.InvokeRPC(ReplyRpc, reply);
        }
        catch (Exception ex) { Log(ex); }
    }

    /// <summary>
    /// Runs on the chest owner and records the station's verdict on the pending transaction before
    /// settling it.
    /// </summary>
    private static void ReceiveReply(Container chest, long sender, ZPackage packet)
    {
        try
        {
            var v = CraftWithdrawal.View(chest); if (!v || !v.IsValid() || !v.IsOwner()) return;
            var t = Read(packet); if (!Valid(t) || (t.accepted != 0 && t.accepted != 1)) return;
            string raw = v.GetZDO().GetString(Pending); if (raw == "") return;
            var current = ChestTransactionCodec.Decode<DirectFeed>(raw);
            var reportingView = AutoFeed.View(Station(current));
            // The reply must come from the station's current owner. If the station can no longer
            // be resolved, it is accepted only when flagged as destroyed and sent by the owner
            // recorded in Advance. A deliveryOwner of 0 is never accepted.
            bool senderAllowed = reportingView && reportingView.IsValid()
                ? reportingView.GetZDO().GetOwner() == sender
                : t.stationDestroyed && current.deliveryOwner != 0 && current.deliveryOwner == sender;
            if (!senderAllowed || current.sequence != t.sequence || current.payload != t.payload ||
                current.stationId != t.stationId || current.stationUser != t.stationUser || current.sourceId != t.sourceId || current.sourceUser != t.sourceUser) return;
            current.accepted = t.accepted;
            v.GetZDO().Set(Pending, ChestTransactionCodec.Encode(current)); Finish(chest, current);
        }
        catch (Exception ex) { Log(ex); }
    }

    /// <summary>
    /// Called before a station is destroyed. Undecided transfers aimed at it are closed with the
    /// stored receipt's outcome, or with 0 when there is none, so the chests get their items back.
    /// </summary>
    internal static void StationDestroyed(Component station)
    {
        var sv = AutoFeed.View(station);
        if (!sv || !sv.IsValid() || !sv.IsOwner()) return;
        var id = sv.GetZDO().m_uid;
        // Every registered chest is checked, whoever owns it. The reply is sent as an RPC when
        // this peer is not the chest owner.
        foreach (var chest in chests.ToArray())
        {
            try
            {
                var v = CraftWithdrawal.View(chest); if (!v || !v.IsValid()) continue;
                string raw = v.GetZDO().GetString(Pending); if (raw == "") continue;
                var t = ChestTransactionCodec.Decode<DirectFeed>(raw);
                if (!Valid(t) || t.stationUser != id.UserID || t.stationId != id.ID || t.accepted >= 0) continue;
                string stateKey = Prefix + "_receipt_" + t.sourceUser + "_" + t.sourceId;
                string saved = sv.GetZDO().GetString(stateKey, "");
                var durable = saved == "" ? null : ChestTransactionCodec.Decode<DirectFeed>(saved);
                if (durable?.sequence > t.sequence) continue;
                t.accepted = durable?.sequence == t.sequence ? durable.accepted : 0;
                t.stationDestroyed = true;
                sv.GetZDO().Set(stateKey, ChestTransactionCodec.Encode(t));
                var packet = Packet(t);
                if (v.IsOwner()) ReceiveReply(chest, sv.GetZDO().GetOwner(), new ZPackage(packet.GetArray()));
                else v.InvokeRPC(ReplyRpc, packet);
            }
            catch (Exception ex) { Log(ex); }
        }
    }

    /// <summary>
    /// Settles a decided transaction. Returns early, leaving it pending for a later retry, while
    /// another user has the chest inventory in use.
    /// </summary>
    private static void Finish(Container chest, DirectFeed t)
    {
        if (TransferGuard.MultiUserPending(chest.GetInventory())) return;
        if (t.accepted == 0)
        {
            Load.Invoke(chest, null); var inv = chest.GetInventory();
            var item = SharedChestTransfer.Unpack(t.payload).GetAllItems()[0];
            // First tries to merge into a non-full stack that Rules.SameStack considers equal,
            // then falls back to the first empty slot, scanning each row from the left.
            var stack = inv.GetAllItems().FirstOrDefault(i => i.m_stack < i.m_shared.m_maxStackSize && Rules.SameStack(InventoryTweaksPlugin.Describe(i), InventoryTweaksPlugin.Describe(item)));
            if (stack is not null) stack.m_stack += 1;
            else
            {
                bool placed = false;
                for (int y = 0; y < inv.GetHeight() && !placed; ++y)
                    for (int x = 0; x < inv.GetWidth() && !placed; ++x)
                        if (inv.GetItemAt(x, y) is null) { item.m_gridPos = new Vector2i(x, y); inv.GetAllItems().Add(item); placed = true; }
                if (!placed) return; // Leave the source retrying rather than destroying data.
            }
            InventoryTweaksPlugin.Signal(inv); Save.Invoke(chest, null);
        }
        // Clearing the pending string ends the transaction. An accepted item needs no return, so
        // case 1 comes straight here.
        CraftWithdrawal.View(chest).GetZDO().Set(Pending, ""); active.Remove(chest); retry.Remove(chest);
        CraftResources.Invalidate();
    }

    private static void Log(Exception ex) => InventoryTweaksPlugin.Instance.LogWarning("Direct station transfer: " + ex);
}

/// <summary>
/// Plain data contracts for serialized crafting messages. quality -1 and version 1 are the values
/// used when a sender leaves them unset.
/// </summary>
[DataContract]
internal sealed class CraftNeed { [DataMember] public string name; [DataMember] public int amount; [DataMember] public int quality = -1; }
[DataContract]
internal sealed class CraftRequest { [DataMember] public int version = 1; [DataMember] public long character, sequence, world, chestUser; [DataMember] public uint chestId;
    [DataMember] public float radius; [DataMember] public List<CraftNeed> needs; [DataMember] public string payload; }

/// <summary>
/// Every container registers its RPCs when it wakes.
/// </summary>
[HarmonyPatch(typeof(Container), "Awake")] static class DirectFeedContainerPatch
{ static void Postfix(Container __instance) => DirectStationTransfer.Register(__instance); }
/// <summary>
/// Prefix, so the station's view and receipts can still be read before it goes away.
/// </summary>
[HarmonyPatch(typeof(Smelter), "OnDestroyed")] static class DirectFeedSmelterDestroyedPatch
{ static void Prefix(Smelter __instance) => DirectStationTransfer.StationDestroyed(__instance); }
[HarmonyPatch(typeof(CookingStation), "OnDestroyed")] static class DirectFeedCookingDestroyedPatch
{ static void Prefix(CookingStation __instance) => DirectStationTransfer.StationDestroyed(__instance); }

/// <summary>
/// An empty-handed ore interaction by the local player is handed to AutoFeed.Request. When that
/// accepts, the original is skipped and reports success; otherwise the game's own behaviour runs.
/// </summary>
[HarmonyPatch(typeof(Smelter), "OnAddOre")] static class ManualOrePatch
{
    static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    { if (user != Player.m_localPlayer || item is not null || !AutoFeed.Request(__instance, false)) return true; __result = true; return false; }
}
[HarmonyPatch(typeof(Smelter), "OnAddFuel")] static class ManualFuelPatch
{
    static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    { if (user != Player.m_localPlayer || item is not null || !AutoFeed.Request(__instance, true)) return true; __result = true; return false; }
}
[HarmonyPatch(typeof(CookingStation), "OnInteract")] static class ManualFoodPatch
{
    static readonly MethodInfo Done = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
    static readonly MethodInfo Fire = AccessTools.Method(typeof(CookingStation), "IsFireLit");
    /// <summary>
    /// Stations with a finished item, or that need fire and are unlit, fall through to the original
    /// interaction so the player can take the item or see the game's response.
    /// </summary>
    static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result)
    { if (user != Player.m_localPlayer || (bool)Done.Invoke(__instance, null) || (__instance.m_requireFire && !(bool)Fire.Invoke(__instance, null)) || !AutoFeed.Request(__instance, false)) return true; __result = true; return false; }
}
[HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")] static class ManualCookingFuelPatch
{
    static bool Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    { if (user != Player.m_localPlayer || item is not null || !AutoFeed.Request(__instance, true)) return true; __result = true; return false; }
}
