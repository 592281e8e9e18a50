/*
 * Lets a player's manual interaction with a smelter or cooking station pull one matching input or
 * fuel item from a nearby chest when their own inventory has none. Harmony postfixes on both
 * station types' Awake hook every station into registration, which binds a request RPC and a reply
 * RPC on its network view. A request first tries a direct move when this client owns both the
 * chest and the station, and otherwise hands the job to DirectStationTransfer. A ticket saved on
 * the character is resent by Tick to whichever peer owns the station. That owner applies the item
 * once per sequence number and replies with the accepted count, and the reply returns any
 * unaccepted remainder to the withdrawal cache.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine;
using Component = UnityEngine.Component;

namespace InventoryTweaks
{
    [HarmonyPatch(typeof(Smelter), "Awake")] internal static class SmelterFeedPatch { private static void Postfix(Smelter __instance) { AutoFeed.Register(__instance); } }
    [HarmonyPatch(typeof(CookingStation), "Awake")] internal static class CookingFeedPatch { private static void Postfix(CookingStation __instance) { AutoFeed.Register(__instance); } }
    internal static class AutoFeed
    {
        private const string Prefix = "com.obdeza.InventoryTweaks.autofeed.v1.", PendingKey = Prefix + "pending", Rpc = "IT_Feed_v1", ReplyRpc = "IT_FeedReply_v1";
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Owner peer IDs that the current ticket was sent to. Send fills it, Reply ignores any
        /// other sender, and it is cleared when a reply settles the ticket.
        /// </summary>
        private static readonly HashSet<long> contacted = new HashSet<long>();
        /// <summary>
        /// The player all of the static state belongs to. Ensure resets everything when the local
        /// player changes.
        /// </summary>
        private static Player owner; private static FeedTicket pending;
        /// <summary>
        /// Both station types keep their network view in a private m_nview field, which is read
        /// through reflection.
        /// </summary>
        private static readonly FieldInfo SmelterView = AccessTools.Field(typeof(Smelter), "m_nview"), CookingView = AccessTools.Field(typeof(CookingStation), "m_nview");
        private static readonly MethodInfo LoadChest = AccessTools.Method(typeof(Container), "Load"), SaveChest = AccessTools.Method(typeof(Container), "Save"), WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled"), WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside"), WardPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
        /// <summary>
        /// While any of these flags is set, Request refuses to start and the shared busy predicates
        /// report true. failed stays set until the local player changes.
        /// </summary>
        private static bool holding, dirty, failed;
        private static float nextSend;
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("AutoFeed", "Enabled", true, "Allow manual station interactions to use chest ingredients and food. Both character toggles default off. / Брать ингредиенты и еду из сундуков при ручном взаимодействии со станцией; оба чекбокса по умолчанию выключены. Применяется без перезапуска.");
            // Both hooks share the same predicate, so withdrawal caching and other transfers wait
            // while a feed is unsettled.
            CraftWithdrawal.CacheReserved = () => holding || pending != null || dirty || failed;
            TransferGuard.AdditionalBusy = () => holding || pending != null || dirty || failed;
        }
        /// <summary>
        /// A missing key or a missing player gives false, so both toggles start off until Set
        /// writes "1".
        /// </summary>
        internal static bool Selected(bool food) { string v; Player p = Player.m_localPlayer; return p && p.m_customData.TryGetValue(Prefix + (food ? "food" : "ingredients"), out v) && v == "1"; }

        internal static float Radius {
            // Falls back to 50 when there is no local player or the stored text cannot be read as
            // a radius.
            get { string v; Player p = Player.m_localPlayer; float r; return p && p.m_customData.TryGetValue(Prefix + "radius", out v) && StorageTransferRules.TryReadRadius(v, out r) ? r : 50f; }
        }
        internal static void Set(bool food, bool value, float radius)
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            // Writes only on a change, so a repeated Set with the same toggle leaves the custom
            // data untouched.
            if (Selected(food) != value) p.m_customData[Prefix + (food ? "food" : "ingredients")] = value ? "1" : "0";
            UpdateRadius(radius);
        }
        /// <summary>
        /// Values are compared as invariant "0.##" text, so a value whose two-decimal form matches
        /// the stored one causes no write. Returns whether the stored value was replaced.
        /// </summary>
        private static bool UpdateRadius(float radius)
        {
            Player p = Player.m_localPlayer;
            if (!p) return false;
            string value = StorageTransferRules.NormalizeRadius(radius).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            if (Radius.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) == value) return false;
            p.m_customData[Prefix + "radius"] = value;
            return true;
        }
        internal static void SetRadius(float radius) { UpdateRadius(radius); }
        /// <summary>
        /// Any station that is not a Smelter is read through the CookingStation field. A destroyed
        /// or null station yields null.
        /// </summary>
        internal static ZNetView View(Component station) { return station ? (station is Smelter ? SmelterView : CookingView).GetValue(station) as ZNetView : null; }
        internal static void Register(Component station)
        {
            DirectStationTransfer.Register(station);
            ZNetView view = View(station); if (!view || !view.IsValid()) return;
            // Handlers already registered under these names are removed first, so the view keeps
            // only the pair bound to this station.
            view.Unregister(Rpc); view.Unregister(ReplyRpc);
            view.Register<ZPackage>(Rpc, (sender, packet) => Receive(station, sender, packet));
            view.Register<ZPackage>(ReplyRpc, (sender, packet) => Reply(station, sender, packet));
        }
        /// <summary>
        /// Fails outside the radius or while the player is dead or teleporting. Then it checks each
        /// enabled ward covering the station. The first ward the player created or is permitted on
        /// grants access at once, even if an earlier ward blocked. With no covering ward at all,
        /// access is allowed.
        /// </summary>
        internal static bool Access(Component station, Player player, float radius)
        {
            if (!station || !player || player.IsDead() || player.IsTeleporting() || Vector3.Distance(station.transform.position, player.transform.position) > radius) return false;
            bool blocked = false;
            foreach (PrivateArea a in UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
            {
                if (!(bool)WardEnabled.Invoke(a, null) || !(bool)WardInside.Invoke(a, new object[] { station.transform.position, 0f })) continue;
                Piece p = a.GetComponent<Piece>();
                if ((p && p.GetCreator() == player.GetPlayerID()) || (bool)WardPermitted.Invoke(a, new object[] { player.GetPlayerID() })) return true;
                blocked = true;
            }
            return !blocked;
        }
        /// <summary>
        /// Fuel is offered only by smelters with a positive m_maxFuel and by cooking stations with
        /// m_useFuel set. Ingredients are the m_from items of conversions that name both ends.
        /// </summary>
        internal static IEnumerable<ItemDrop> Inputs(Component station, bool fuel)
        {
            Smelter s = station as Smelter; CookingStation c = station as CookingStation;
            if (fuel) { ItemDrop f = s ? (s.m_maxFuel > 0 ? s.m_fuelItem : null) : (c.m_useFuel ? c.m_fuelItem : null); return f ? new[] { f } : new ItemDrop[0]; }
            return s ? s.m_conversion.Where(x => x.m_from && x.m_to).Select(x => x.m_from) : c.m_conversion.Where(x => x.m_from && x.m_to).Select(x => x.m_from);
        }
        /// <summary>
        /// Fuel space is rounded down, so a maximum of 20 with 17.5 stored gives 2. A smelter's
        /// space is its ore limit minus the queue. A cooking station's space is its count of empty
        /// slots. An invalid view gives 0.
        /// </summary>
        internal static int Space(Component station, bool fuel)
        {
            ZNetView view = View(station); if (!view || !view.IsValid()) return 0;
            ZDO z = view.GetZDO(); Smelter s = station as Smelter; CookingStation c = station as CookingStation;
            if (fuel) return Math.Max(0, (int)Math.Floor((s ? s.m_maxFuel : c.m_maxFuel) - z.GetFloat(ZDOVars.s_fuel)));
            return s ? Math.Max(0, s.m_maxOre - z.GetInt(ZDOVars.s_queued)) : Enumerable.Range(0, c.m_slots.Length).Count(i => z.GetString("slot" + i, "") == "");
        }
        private static void Ensure()
        {
            if (owner == Player.m_localPlayer) return;
            owner = Player.m_localPlayer; pending = null; failed = dirty = holding = false; contacted.Clear(); nextSend = 0f;
            if (!owner) return;
            // The owner is assigned before this throw, so later calls return early with failed
            // set. The exception is raised once per player change and reaches Request's caller
            // directly, because only Tick catches it.
            if (owner.m_customData.TryGetValue(PendingKey, out string v)) { pending = ChestTransactionCodec.Decode<FeedTicket>(v); if (!Valid(pending) || pending.character != owner.GetPlayerID()) { failed = true; throw new InvalidOperationException("Invalid saved automatic loading transfer"); } }
        }
        internal static void Tick()
        {
            DirectStationTransfer.Tick();
            // Nothing is sent during a load. dirty lasts exactly one Tick after a reply, which
            // keeps Request closed for that gap.
            try { Ensure(); if (!owner || failed || InventoryTweaksPlugin.LoadDepth > 0) return; if (dirty) dirty = false; if (pending != null) Send(); }
            catch (Exception ex) { Log(ex); }
        }
        internal static bool Request(Component station, bool fuel)
        {
            Ensure();
            // Besides the feature toggles, a feed may not start while any crafting job, withdrawal
            // or transfer is active, or while the withdrawal cache still holds items.
            if (!owner || !station || failed || holding || dirty || pending != null || !Enabled.Value || !CraftingSettings.Enabled.Value || !Selected(station is CookingStation) || owner.IsDead() || owner.IsTeleporting() || CraftResources.JobActive || CraftWithdrawal.Busy || TransferGuard.PlayerBusy() || CraftWithdrawal.Cache.GetAllItems().Count != 0) return false;
            float radius = Radius; var inputs = Inputs(station, fuel).ToArray();
            // If the player already carries any accepted input, the station is left to the normal
            // interaction.
            if (inputs.Any(input => owner.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == input.name && i.m_stack > 0))) return false;
            if (!View(station) || !View(station).IsValid() || !Access(station, owner, radius) || Space(station, fuel) < 1) return false;
            Container[] nearby = DirectStationTransfer.Nearby(owner, radius);
            // Inputs are tried in order, and for each one every nearby chest in turn. A chest
            // qualifies only if it holds a usable stack: not a quest item, not equipped, and at or
            // above the current world level.
            foreach (ItemDrop input in inputs) foreach (Container c in nearby)
            {
                if (!CraftResources.Eligible(c, radius) || DirectStationTransfer.Busy(c)) continue;
                if (!c.GetInventory().GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == input.name && i.m_stack > 0 && !i.m_shared.m_questItem && !i.m_equipped && i.m_worldLevel >= Game.m_worldLevel)) continue;
                // A failed local move keeps searching. The first chest that needs another owner
                // ends the search with DirectStationTransfer's answer.
                if (View(station).IsOwner() && CraftWithdrawal.View(c).IsOwner()) { if (TransferLocal(c, station, fuel, input.name, radius)) return true; }
                else return DirectStationTransfer.Begin(c, station, fuel, input.name, radius);
            }
            return false;
        }
        private static bool TransferLocal(Container chest, Component station, bool fuel, string prefab, float radius)
        {
            ZNetView cv = CraftWithdrawal.View(chest), sv = View(station);
            if (!cv || !sv || !cv.IsOwner() || !sv.IsOwner() || !CraftResources.Eligible(chest, radius) || !Access(station, owner, radius)) return false;
            // Reloads the chest's saved contents before reading them, so the counts reflect the
            // latest saved state.
            LoadChest.Invoke(chest, null);
            Inventory inv = chest.GetInventory();
            // At most one item moves per request. With a space of 0 the loop stops before touching
            // any stack.
            int remaining = Math.Min(1, Space(station, fuel));
            bool moved = false;
            // The loop runs over a copy because emptied stacks are removed from the live list.
            foreach (ItemDrop.ItemData stack in inv.GetAllItems().ToList())
            {
                if (remaining <= 0) break;
                if (!stack.m_dropPrefab || stack.m_dropPrefab.name != prefab || stack.m_shared.m_questItem || stack.m_equipped || stack.m_worldLevel < Game.m_worldLevel) continue;
                int n = Math.Min(remaining, stack.m_stack); if (n <= 0) continue;
                Apply(station, fuel, stack, n);
                stack.m_stack -= n; remaining -= n; moved = true;
                if (stack.m_stack == 0) inv.GetAllItems().Remove(stack);
            }
            if (moved) { InventoryTweaksPlugin.Signal(inv); SaveChest.Invoke(chest, null); CraftResources.Invalidate(); }
            return moved;
        }
        /// <summary>
        /// A ticket needs a positive sequence, a radius in [1, 1000] that is not NaN, and a
        /// non-empty payload.
        /// </summary>
        private static bool Valid(FeedTicket t) { return t != null && t.sequence > 0 && t.radius >= 1 && t.radius <= 1000 && !float.IsNaN(t.radius) && !string.IsNullOrEmpty(t.payload); }
        private static void Send()
        {
            // Runs at most once every 2 seconds of unscaled time, and only in the world the ticket
            // was made for.
            if (Time.unscaledTime < nextSend || !ZNet.instance || pending.world != ZNet.instance.GetWorldUID()) return;
            nextSend = Time.unscaledTime + 2f; GameObject station = ZNetScene.instance.FindInstance(new ZDOID(pending.stationUser, pending.stationId)); if (!station) return;
            // Looks for a Smelter, then a CookingStation, then a Smelter on a child object.
            Component c = station.GetComponent<Smelter>(); if (!c) c = station.GetComponent<CookingStation>(); if (!c) c = station.GetComponentInChildren<Smelter>();
            ZNetView v = View(c); if (!v || !v.IsValid()) return;
            // The station's owner is recorded before sending, so its reply passes the check in
            // Reply.
            contacted.Add(v.GetZDO().GetOwner()); ZPackage p = new ZPackage(); p.Write(ChestTransactionCodec.Encode(pending));
            // When this client owns the station, the handler is called directly with a fresh
            // package copy, so reading starts from the beginning.
            if (v.IsOwner()) Receive(c, owner.GetComponent<ZNetView>().GetZDO().GetOwner(), new ZPackage(p.GetArray()));
            else v.InvokeRPC(Rpc, p);
        }
        private static void Receive(Component station, long sender, ZPackage packet)
        {
            try
            {
                ZNetView view = View(station); if (!view || !view.IsValid() || !view.IsOwner()) return;
                FeedTicket t = ChestTransactionCodec.Decode<FeedTicket>(packet.ReadString());
                // Only the station's owner handles a ticket, and only one made for this world and
                // naming this station's ZDO.
                if (!Valid(t) || t.world != ZNet.instance.GetWorldUID() || view.GetZDO().m_uid != new ZDOID(t.stationUser, t.stationId)) return;
                Player p = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerID() == t.character); ZNetView pv = p ? p.GetComponent<ZNetView>() : null;
                // The ticket is used only when the peer that sent it owns the named character's
                // network object.
                if (!pv || !pv.IsValid() || pv.GetZDO().GetOwner() != sender) return;
                // One receipt per character is kept on the station ZDO. It lets the station ignore
                // older sequences and answer a resend without loading twice.
                string key = Prefix + "receipt." + t.character;
                string existing = view.GetZDO().GetString(key, "");
                FeedTicket prior = existing == "" ? null : ChestTransactionCodec.Decode<FeedTicket>(existing);
                if (prior != null && t.sequence < prior.sequence) return;
                // A resend with the same sequence gets the stored answer back, so the item is
                // applied only once. A different payload under a used sequence gets no answer.
                if (prior != null && prior.sequence == t.sequence)
                { if (prior.payload != t.payload || prior.fuel != t.fuel) return; t = prior; }
                else
                {
                    var list = SharedChestTransfer.Unpack(t.payload).GetAllItems();
                    // The payload must hold exactly one stack of 1 to min(max stack, 50) items.
                    if (list.Count != 1 || list[0].m_stack <= 0 || list[0].m_stack > list[0].m_shared.m_maxStackSize || list[0].m_stack > 50) return;
                    ItemDrop.ItemData item = list[0]; t.accepted = 0;
                    // This uses the station owner's own settings. For example, 5 coal offered when
                    // 3 units of fuel space remain gives accepted = 3. A rejected ticket is still
                    // stored with accepted = 0.
                    if (Enabled.Value && CraftingSettings.Enabled.Value && Access(station, p, t.radius) && !item.m_shared.m_questItem && item.m_dropPrefab && Inputs(station, t.fuel).Any(i => i.name == item.m_dropPrefab.name)) { t.accepted = Math.Min(item.m_stack, Space(station, t.fuel)); Apply(station, t.fuel, item, t.accepted); }
                    view.GetZDO().Set(key, ChestTransactionCodec.Encode(t));
                }
                ZPackage r = new ZPackage(); r.Write(ChestTransactionCodec.Encode(t));
                if (p == Player.m_localPlayer) Reply(station, view.GetZDO().GetOwner(), new ZPackage(r.GetArray())); else view.InvokeRPC(sender, ReplyRpc, r);
            }
            catch (Exception e) { Log(e); }
        }
        /// <summary>
        /// Fuel adds count to the stored float. A smelter appends count queue entries after the
        /// current queue length, and its cheated flag, once set, stays set. A cooking station fills
        /// its empty slots from the first onward until count or the slots run out.
        /// </summary>
        internal static void Apply(Component station, bool fuel, ItemDrop.ItemData item, int count)
        {
            if (count <= 0) return; ZDO z = View(station).GetZDO(); Smelter s = station as Smelter; CookingStation c = station as CookingStation;
            if (fuel) { z.Set(ZDOVars.s_fuel, z.GetFloat(ZDOVars.s_fuel) + count); return; }
            if (s)
            {
                int q = z.GetInt(ZDOVars.s_queued);
                for (int i = 0; i < count; i++) z.Set("item" + (q + i), item.m_dropPrefab.name);
                z.Set(ZDOVars.s_queued, q + count); z.Set(ZDOVars.s_cheatedQueued, z.GetBool(ZDOVars.s_cheatedQueued) || item.m_cheated);
            }
            else for (int i = 0; i < c.m_slots.Length && count > 0; i++)
            { if (z.GetString("slot" + i, "") != "") continue; z.Set("slot" + i, item.m_dropPrefab.name); z.Set("slot" + i, 0f); z.Set("slotstatus" + i, 0); z.Set(ZDOVars.s_cheatedQueued + i, item.m_cheated); count--; }
        }
        private static void Reply(Component station, long sender, ZPackage packet)
        {
            try
            {
                // Ignores replies when no ticket is pending or when the sender was never contacted
                // for it.
                if (pending == null || !contacted.Contains(sender)) return;
                FeedTicket r = ChestTransactionCodec.Decode<FeedTicket>(packet.ReadString());
                // Every identifying field of the reply must match the pending ticket exactly.
                if (!Valid(r) || r.sequence != pending.sequence || r.character != pending.character || r.world != pending.world || r.stationUser != pending.stationUser || r.stationId != pending.stationId || r.payload != pending.payload || r.fuel != pending.fuel || View(station).GetZDO().m_uid != new ZDOID(r.stationUser, r.stationId)) return;
                ItemDrop.ItemData item = SharedChestTransfer.Unpack(pending.payload).GetAllItems()[0];
                if (r.accepted < 0 || r.accepted > item.m_stack) return;
                // The remainder goes back to the withdrawal cache. A payload of 5 with 3 accepted
                // returns 2.
                item.m_stack -= r.accepted; if (item.m_stack > 0) CraftWithdrawal.Cache.GetAllItems().Add(item);
                // The saved key is removed together with the in-memory ticket, so the feed is not
                // resent after a reload. dirty blocks a new request until the next Tick.
                owner.m_customData.Remove(PendingKey); pending = null; CraftWithdrawal.Changed(); dirty = true; contacted.Clear(); CraftResources.Invalidate();
            }
            catch (Exception e) { Log(e); }
        }
        private static void Log(Exception ex) { InventoryTweaksPlugin.Instance.LogWarning("Automatic loading: " + ex); }
    }
    /// <summary>
    /// A DataContract record holding a requester, a source chest and a station as user/ID pairs,
    /// plus the moved prefab, a payload and a result. Its accepted field starts at -1 until a
    /// result is written.
    /// </summary>
    [DataContract] internal sealed class DirectFeed
    {
        [DataMember] public long character, request, sequence, world, sourceUser, stationUser, deliveryOwner;
        [DataMember] public uint sourceId, stationId;
        [DataMember] public string prefab, payload;
        [DataMember] public float radius;
        [DataMember] public int accepted = -1;
        [DataMember] public bool fuel, stationDestroyed;
    }
}
