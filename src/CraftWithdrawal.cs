/*
 * Moves crafting ingredients out of a chest that another peer may own and into an escrow inventory
 * held on the local player, using a request and reply exchange over two RPCs on the chest's
 * network view. Begin saves a numbered request in the player's custom data, and Tick resends it to
 * the chest's owner every 2 seconds. On the owner, Receive removes matching stacks, records a
 * receipt for that character on the chest and answers. Reply checks the answer against the saved
 * request, adds the items to the escrow cache and lets Tick run the completion callback. Requests
 * that time out or change world are parked and retried later, and escrowed items go back to the
 * player through Refund or into the grave on death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InventoryTweaks
{
    internal static class CraftWithdrawal
    {
        private const string Prefix = "com.obdeza.InventoryTweaks.withdraw.v1";
        private const string PendingKey = Prefix + ".pending";
        private const string CacheKey = Prefix + ".cache";
        private const string SequenceKey = Prefix + ".sequence";
        /// <summary>
        /// Completed with the requesting character's ID and stored on the chest's ZDO, so each
        /// character has one receipt per chest, holding the latest sequence that chest handled for
        /// it.
        /// </summary>
        private const string ReceiptKey = Prefix + ".receipt.";
        private const string RequestRpc = "IT_Withdraw_v1";
        private const string ReplyRpc = "IT_WithdrawReply_v1";
        /// <summary>
        /// Local player that the static state below belongs to; Ensure resets everything when
        /// Player.m_localPlayer stops being this object.
        /// </summary>
        private static Player owner;
        /// <summary>
        /// Escrow of withdrawn items: one row of up to 512 columns, mirrored into the player's
        /// custom data by Changed.
        /// </summary>
        private static Inventory cache;
        /// <summary>
        /// The request in flight; while it is non-null Busy is true and Tick keeps resending it.
        /// </summary>
        private static CraftRequest pending;
        /// <summary>
        /// Callback passed to Begin, run once by Tick after a reply is accepted; it is dropped on
        /// suspension and on death.
        /// </summary>
        private static Action completed;
        /// <summary>
        /// failed is set when saved state could not be loaded and stops Changed, Tick and OnDeath
        /// until the local player changes; received marks an accepted reply that Tick still has to
        /// finish.
        /// </summary>
        private static bool dirty, received, failed;
        private static readonly MethodInfo LoadChest =
            AccessTools.Method(typeof(Container), "Load");
        private static readonly MethodInfo SaveChest =
            AccessTools.Method(typeof(Container), "Save");
        private static readonly FieldInfo ViewField =
            AccessTools.Field(typeof(Container), "m_nview");
        /// <summary>
        /// Peer IDs that Tick has sent the current request to; Reply ignores answers from any other
        /// peer.
        /// </summary>
        private static readonly HashSet<long> contacted = new HashSet<long>();
        /// <summary>
        /// nextSend spaces resends 2 seconds apart; started is when the current request began and
        /// drives the 15-second timeout.
        /// </summary>
        private static float nextSend, started;
        /// <summary>
        /// Earliest time RestoreSuspended may scan again, pushed 5 seconds ahead on each scan and
        /// each suspension.
        /// </summary>
        private static float nextRecovery;
        /// <summary>
        /// Each parked request is stored under this prefix plus its sequence number, one key per
        /// request.
        /// </summary>
        private const string SuspendedPrefix = Prefix + ".suspended.";

        /// <summary>
        /// Optional hook; while it returns true, Tick leaves the escrow cache alone instead of
        /// refunding it.
        /// </summary>
        internal static Func<bool> CacheReserved;

        /// <summary>
        /// Reads the chest's private network view by reflection; gives null for a missing or
        /// destroyed chest.
        /// </summary>
        internal static ZNetView View(Container chest)
        {
            if (!chest) return null;
            return ViewField.GetValue(chest) as ZNetView;
        }
        /// <summary>
        /// True while a request is in flight, while saved state failed to load, or while a pending
        /// key is stored on the current local player even though Ensure has not loaded it yet.
        /// </summary>
        internal static bool Busy
        {
            get
            {
                return failed || pending != null || Player.m_localPlayer &&
                    Player.m_localPlayer.m_customData.ContainsKey(PendingKey);
            }
        }
        /// <summary>
        /// Runs Ensure first so callers get the cache of the current local player.
        /// </summary>
        internal static Inventory Cache
        {
            get
            {
                Ensure();
                return cache;
            }
        }
        /// <summary>
        /// Rebuilds all static state when the local player object changes, starting from an empty
        /// escrow and then loading the saved cache and any saved pending request. A loaded request
        /// is marked to be sent at once and gets a fresh timeout. A saved request that fails
        /// validation or belongs to another character sets failed, which halts the flow for this
        /// player.
        /// </summary>
        private static void Ensure()
        {
            // Ensure is called from almost every entry point, so this identity check makes it a
            // no-op until the player object changes.
            if (ReferenceEquals(owner, Player.m_localPlayer)) return;
            owner = Player.m_localPlayer;
            pending = null;
            completed = null;
            received = dirty = failed = false;
            contacted.Clear();
            cache = new Inventory("InventoryTweaks crafting escrow", null, 512, 1);
            if (!owner) return;
            try
            {
                string data;
                if (owner.m_customData.TryGetValue(CacheKey, out data))
                    cache = SharedChestTransfer.Unpack(data);
                if (owner.m_customData.TryGetValue(PendingKey, out data))
                {
                    pending = ChestTransactionCodec.Decode<CraftRequest>(data);
                    if (!Valid(pending) || pending.character != owner.GetPlayerID())
                        throw new InvalidOperationException("Invalid saved withdrawal");
                    dirty = true;
                    nextSend = 0;
                    started = Time.unscaledTime;
                }
            }
            catch (Exception error)
            {
                failed = true;
                Log(error);
            }
        }
        /// <summary>
        /// Call after any edit to the cache. It renumbers items into columns 0, 1, 2 and so on of
        /// the single row so positions stay unique, then saves the packed cache, or deletes the key
        /// once the cache is empty.
        /// </summary>
        internal static void Changed()
        {
            Ensure();
            if (!owner || failed) return;
            for (var i = 0; i < cache.GetAllItems().Count; i++)
                cache.GetAllItems()[i].m_gridPos = new Vector2i(i, 0);
            if (cache.GetAllItems().Count == 0)
                owner.m_customData.Remove(CacheKey);
            else owner.m_customData[CacheKey] =
                SharedChestTransfer.Pack(cache);
            dirty = true;
        }
        /// <summary>
        /// Only clears the dirty flag; the saving has already happened in Changed.
        /// </summary>
        internal static void Flush()
        {
            if (!dirty || !owner) return;
            dirty = false;
        }
        /// <summary>
        /// Binds both RPCs to this chest. Handlers already registered under the same names are
        /// removed first, so a chest that wakes again ends up with a single binding.
        /// </summary>
        internal static void Register(Container chest)
        {
            var view = View(chest);
            if (!view || !view.IsValid()) return;
            view.Unregister(RequestRpc);
            view.Unregister(ReplyRpc);
            view.Register<ZPackage>(RequestRpc,
                (sender, packet) => Receive(chest, sender, packet));
            view.Register<ZPackage>(ReplyRpc,
                (sender, packet) => Reply(chest, sender, packet));
        }
        /// <summary>
        /// Starts a withdrawal of the given needs from the chest within radius, or returns false
        /// without side effects when one cannot start. The request and its sequence are saved
        /// before returning, so after a reload Ensure resumes it.
        /// </summary>
        internal static bool Begin(Container chest, List<CraftNeed> needs,
            float radius, Action done)
        {
            Ensure();
            // Refuses while anything else is in flight, or while the cache already holds more than
            // 400 entries, which keeps headroom under its 512 slots.
            if (!owner || Busy || SharedChestTransfer.Active ||
                cache.GetAllItems().Count > 400) return false;
            var view = View(chest);
            if (!view || !view.IsValid()) return false;
            // A parked request for this same chest in this world blocks a new one and must be
            // recovered first, since the chest keeps only one receipt per character.
            if (owner.m_customData.Where(k => k.Key.StartsWith(
                    SuspendedPrefix, StringComparison.Ordinal))
                .Any(k => {
                    var c = ChestTransactionCodec.Decode<CraftRequest>(k.Value);
                    return c.world == ZNet.instance.GetWorldUID() &&
                        c.chestUser == view.GetZDO().m_uid.UserID &&
                        c.chestId == view.GetZDO().m_uid.ID;
                })) return false;
            long previous;
            string saved;
            owner.m_customData.TryGetValue(SequenceKey, out saved);
            // A missing or unparsable saved value leaves previous at 0.
            long.TryParse(saved, out previous);
            // Sequence numbers only grow: with previous at 1000 and a clock reading of 900 ticks
            // the request gets 1001, so the chest owner never treats a new request as older than
            // its receipt. Needs are copied so later edits to the caller's list do not change the
            // saved request.
            pending = new CraftRequest {
                character = owner.GetPlayerID(),
                world = ZNet.instance.GetWorldUID(),
                sequence = Math.Max(DateTime.UtcNow.Ticks, previous + 1),
                chestUser = view.GetZDO().m_uid.UserID,
                chestId = view.GetZDO().m_uid.ID,
                radius = radius,
                needs = needs.Select(n => new CraftNeed {
                    name = n.name, quality = n.quality, amount = n.amount
                }).ToList()
            };
            if (!Valid(pending))
            {
                pending = null;
                return false;
            }
            // Saved before any send so the request survives a reload.
            owner.m_customData[PendingKey] =
                ChestTransactionCodec.Encode(pending);
            owner.m_customData[SequenceKey] =
                pending.sequence.ToString();
            // Resets the send state so the next Tick sends at once and the 15-second timeout
            // starts now.
            completed = done;
            dirty = true;
            received = false;
            contacted.Clear();
            nextSend = 0;
            started = Time.unscaledTime;
            return true;
        }
        /// <summary>
        /// Bounds every field a peer controls: 1 to 64 needs, names of 1 to 255 characters, amounts
        /// from 1 to 100000, a quality of -1 or more, a finite radius and a positive sequence.
        /// Saved, received and replied requests all pass through it.
        /// </summary>
        private static bool Valid(CraftRequest request)
        {
            return request != null && request.version == 1 &&
                request.sequence > 0 && request.needs != null &&
                request.needs.Count > 0 && request.needs.Count <= 64 &&
                !float.IsNaN(request.radius) && !float.IsInfinity(request.radius) &&
                request.needs.All(n => n != null && !string.IsNullOrEmpty(n.name) &&
                    n.name.Length < 256 && n.amount > 0 && n.amount <= 100000 &&
                    n.quality >= -1);
        }
        /// <summary>
        /// Per-frame driver on the requesting side. It finishes an accepted reply; with nothing in
        /// flight it recovers parked requests or refunds the cache; otherwise it times out or
        /// resends the current request. It does nothing while the plugin is inside a load.
        /// </summary>
        internal static void Tick()
        {
            if (InventoryTweaksPlugin.LoadDepth > 0) return;
            Ensure();
            if (!owner || failed) return;
            try
            {
                Flush();
                if (dirty) return;
                if (received)
                {
                    // The callback and the request are cleared before the callback runs, so Busy
                    // is false and the callback can start a new withdrawal.
                    var done = completed;
                    pending = null;
                    completed = null;
                    received = false;
                    contacted.Clear();
                    CraftResources.Invalidate();
                    if (done != null) done();
                }
                if (pending == null)
                {
                    // A recovered parked request takes priority. Failing that, escrowed items go
                    // back to the inventory only when no crafting job, transfer, death or
                    // multi-user edit could depend on them.
                    RestoreSuspended();
                    if (pending != null) return;
                    if (CacheReserved != null && CacheReserved())
                        return;
                    if (!CraftResources.JobActive && CraftResources.Executing == 0 &&
                        !SharedChestTransfer.Active &&
                        !owner.IsDead() &&
                        !TransferGuard.MultiUserPending(owner.GetInventory()))
                        Refund();
                    return;
                }
                // Requests for another world, or older than 15 seconds, are parked. Resends do not
                // reset started, so at the 2-second spacing about eight sends fit in before this
                // happens.
                if (pending.world != ZNet.instance.GetWorldUID() ||
                    Time.unscaledTime - started > 15)
                {
                    Suspend();
                    return;
                }
                if (Time.unscaledTime < nextSend) return;
                nextSend = Time.unscaledTime + 2;
                // If the chest is not loaded on this peer nothing is sent, and the timeout keeps
                // running.
                var holder = ZNetScene.instance.FindInstance(new ZDOID(pending.chestUser, pending.chestId));
                var target = holder ? holder.GetComponent<Container>() : null;
                var view = View(target);
                if (!view || !view.IsValid()) return;
                var owning = view.GetZDO().GetOwner();
                // Records the chest's current ZDO owner so that its reply is accepted; if
                // ownership changes between sends, the new owner is added as well.
                contacted.Add(owning);
                var packet = new ZPackage();
                packet.Write(ChestTransactionCodec.Encode(pending));
                // When this peer owns the chest, the request is handled locally. The player's own
                // ZDO owner is passed as sender so Receive's caller check matches, and the packet
                // is rebuilt from its bytes so reading starts at the beginning.
                if (view.IsOwner()) Receive(target,
                    owner.GetComponent<ZNetView>().GetZDO().GetOwner(),
                    new ZPackage(packet.GetArray()));
                else view.InvokeRPC(RequestRpc, packet);
            }
            catch (Exception error)
            {
                Log(error);
            }
        }

        /// <summary>
        /// Parks the current request under its own key and clears the in-flight state. The
        /// completion callback is lost, and recovery waits at least 5 seconds.
        /// </summary>
        private static void Suspend()
        {
            owner.m_customData[SuspendedPrefix +
                pending.sequence.ToString()] =
                ChestTransactionCodec.Encode(pending);
            owner.m_customData.Remove(PendingKey);
            pending = null;
            completed = null;
            received = false;
            contacted.Clear();
            nextRecovery = Time.unscaledTime + 5;
        }
        /// <summary>
        /// At most once every 5 seconds, and only when no crafting job or transfer is running,
        /// reinstates the first parked request for this world whose chest is loaded, with a fresh
        /// timeout. A reinstated request has no callback, so its items stay in the cache until
        /// Refund returns them.
        /// </summary>
        private static void RestoreSuspended()
        {
            if (CraftResources.JobActive || SharedChestTransfer.Active ||
                Time.unscaledTime < nextRecovery) return;
            nextRecovery = Time.unscaledTime + 5;
            foreach (var item in owner.m_customData.Where(k => k.Key.StartsWith(
                    SuspendedPrefix, StringComparison.Ordinal)).ToList())
            {
                var candidate = ChestTransactionCodec.Decode<CraftRequest>(item.Value);
                if (candidate.world != ZNet.instance.GetWorldUID()) continue;
                var instance = ZNetScene.instance.FindInstance(
                    new ZDOID(candidate.chestUser, candidate.chestId));
                if (!instance || !instance.GetComponent<Container>()) continue;
                pending = candidate;
                owner.m_customData[PendingKey] = item.Value;
                owner.m_customData.Remove(item.Key);
                started = Time.unscaledTime;
                nextSend = 0;
                contacted.Clear();
                return;
            }
        }

        /// <summary>
        /// Runs on the chest's owner. It checks that the request names this chest and world and
        /// comes from the peer owning the named character. For a new sequence it performs the
        /// withdrawal; for a repeated one it reuses the stored receipt. Either way it replies with
        /// that receipt, and on any failure it logs and sends nothing.
        /// </summary>
        private static void Receive(Container chest, long sender, ZPackage packet)
        {
            try
            {
                var view = View(chest);
                if (!view || !view.IsValid() || !view.IsOwner()) return;
                var request = ChestTransactionCodec.Decode<CraftRequest>(packet.ReadString());
                if (!Valid(request) || request.world != ZNet.instance.GetWorldUID() ||
                    request.chestUser != view.GetZDO().m_uid.UserID ||
                    request.chestId != view.GetZDO().m_uid.ID) return;
                var caller = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == request.character);
                var callerView = caller ? caller.GetComponent<ZNetView>() : null;
                // Rejects the request unless the sender owns the network object of the character
                // the request names.
                if (!callerView || !callerView.IsValid() || callerView.GetZDO().GetOwner() != sender) return;
                var key = ReceiptKey + request.character.ToString();
                var data = view.GetZDO().GetString(key, "");
                var current = string.IsNullOrEmpty(data) ? null :
                    ChestTransactionCodec.Decode<CraftRequest>(data);
                // A sequence older than the stored receipt is stale and dropped. An equal sequence
                // skips straight to the reply, so a resent request is answered without taking
                // items twice.
                if (current != null && request.sequence < current.sequence) return;
                if (current == null || current.sequence != request.sequence)
                {
                    // Skips the withdrawal while another user's change to this chest is pending;
                    // the requester tries again on its next send.
                    if (TransferGuard.MultiUserPending(chest.GetInventory())) return;
                    // Reloads the chest inventory from its ZDO before reading it.
                    LoadChest.Invoke(chest, null);
                    var inventory = chest.GetInventory();
                    // Cloned snapshot used to roll the chest back if anything below throws.
                    var before = inventory.GetAllItems().Select(i => i.Clone()).ToList();
                    var picked = new Inventory("InventoryTweaks withdrawal", null, 512, 1);
                    try
                    {
                        // Without the setting or remote access the loop is skipped, but an empty
                        // payload is still recorded and sent back, which the requester accepts as
                        // a withdrawal that returned nothing.
                        if (CraftingSettings.Enabled.Value &&
                            SharedChestTransfer.RemoteAccess(chest, caller, sender, request.radius))
                        {
                            // Takes from matching stacks in chest order until each need is met,
                            // skipping quest, equipped and empty stacks, and stops once 100
                            // entries have been picked. For a need of 30 with stacks of 20 and 15,
                            // it takes 20 and then 10, leaving 5 in the second stack.
                            foreach (var wanted in request.needs)
                            {
                                var want = wanted.amount;
                                foreach (var item in inventory.GetAllItems().ToList())
                                {
                                    if (want <= 0 || picked.GetAllItems().Count >= 100) break;
                                    if (!CraftResources.Matches(item, wanted.name,
                                            wanted.quality, true) ||
                                        item.m_shared.m_questItem || item.m_equipped ||
                                        item.m_stack <= 0) continue;
                                    var take = item.Clone();
                                    take.m_stack = Math.Min(want, item.m_stack);
                                    take.m_gridPos = new Vector2i(
                                        picked.GetAllItems().Count, 0);
                                    picked.GetAllItems().Add(take);
                                    item.m_stack -= take.m_stack;
                                    want -= take.m_stack;
                                    // Emptied stacks are removed from the chest.
                                    if (item.m_stack == 0)
                                        inventory.GetAllItems().Remove(item);
                                }
                            }
                        }
                        // The receipt carries the payload and is stored before saving, so a later
                        // resend with this sequence gets back the same items.
                        request.payload = SharedChestTransfer.Pack(picked);
                        view.GetZDO().Set(key,
                            ChestTransactionCodec.Encode(request));
                        InventoryTweaksPlugin.Signal(inventory);
                        SaveChest.Invoke(chest, null);
                        current = request;
                    }
                    catch
                    {
                        // Restores the snapshot and the previous receipt (empty when there was
                        // none), saves, and rethrows so the outer handler logs and no reply goes
                        // out.
                        inventory.GetAllItems().Clear();
                        inventory.GetAllItems().AddRange(before);
                        view.GetZDO().Set(key, data);
                        SaveChest.Invoke(chest, null);
                        InventoryTweaksPlugin.Signal(inventory);
                        throw;
                    }
                }
                // If the sequence matches but the needs differ, no reply is sent; the requester
                // would reject it anyway.
                var currentText = ChestTransactionCodec.Encode(current.needs);
                var requestedText = ChestTransactionCodec.Encode(request.needs);
                if (currentText != requestedText) return;
                var reply = new ZPackage();
                reply.Write(ChestTransactionCodec.Encode(current));
                // A local requester gets the reply directly, with the chest owner as sender so it
                // matches the peer Tick recorded; any other requester gets it by RPC addressed
                // only to the sender.
                if (ReferenceEquals(caller, Player.m_localPlayer))
                    Reply(chest, view.GetZDO().GetOwner(),
                        new ZPackage(reply.GetArray()));
                else view.InvokeRPC(sender, ReplyRpc, reply);
            }
            catch (Exception error)
            {
                Log(error);
            }
        }
        /// <summary>
        /// Runs on the requester. It accepts a single reply for the request in flight, and only
        /// from a contacted peer about the same chest with identical needs. Any mismatch is
        /// ignored, and the request goes on being resent until it times out.
        /// </summary>
        private static void Reply(Container chest, long sender, ZPackage packet)
        {
            try
            {
                if (pending == null || received || !owner || !contacted.Contains(sender)) return;
                var reply = ChestTransactionCodec.Decode<CraftRequest>(packet.ReadString());
                if (!Valid(reply) || reply.character != pending.character ||
                    reply.sequence != pending.sequence ||
                    reply.world != pending.world ||
                    reply.chestUser != pending.chestUser ||
                    reply.chestId != pending.chestId ||
                    View(chest).GetZDO().m_uid != new ZDOID(pending.chestUser, pending.chestId) ||
                    ChestTransactionCodec.Encode(reply.needs) != ChestTransactionCodec.Encode(pending.needs))
                    return;
                var added = SharedChestTransfer.Unpack(reply.payload)
                    .GetAllItems();
                var remaining = pending.needs.Select(n => new CraftNeed {
                    name = n.name, quality = n.quality, amount = n.amount
                }).ToList();
                // Each returned stack must have a legal size and be wholly covered by the
                // outstanding needs, or the whole reply is rejected. For a need of 30, a stack of
                // 20 leaves 10 outstanding, and a following stack of 15 would leave 5 uncounted,
                // so the reply is rejected.
                foreach (var item in added)
                {
                    var amount = item.m_stack;
                    if (amount <= 0 || amount > item.m_shared.m_maxStackSize)
                        return;
                    foreach (var need in remaining.Where(n => CraftResources.Matches(
                        item, n.name, n.quality, true)))
                    {
                        var counted = Math.Min(amount, need.amount);
                        need.amount -= counted;
                        amount -= counted;
                    }
                    if (amount != 0)
                        return;
                }
                // Rejects the reply if it would push the cache past 512 entries.
                if (cache.GetAllItems().Count + added.Count > 512)
                    return;
                // If the player died while this request was outstanding, the items go into the
                // death delivery record instead of the cache.
                if (!EscrowDeath.Route(owner, "withdraw",
                        pending.sequence, added))
                    cache.GetAllItems().AddRange(added);
                // Clears the saved request, saves the cache and flags Tick to finish up and run
                // the callback.
                owner.m_customData.Remove(PendingKey);
                Changed();
                received = true;
                Flush();
            }
            catch (Exception error)
            {
                Log(error);
            }
        }
        /// <summary>
        /// Moves escrowed items back into the player's inventory. It first tops up existing stacks
        /// that count as the same item, respecting slot pins when there are any, then places each
        /// remainder in an empty slot. Anything that finds no room stays in the cache for a later
        /// Tick.
        /// </summary>
        private static void Refund()
        {
            if (cache.GetAllItems().Count == 0 || InventoryTweaksPlugin.IsDragging()) return;
            var inventory = owner.GetInventory();
            var changed = false;
            foreach (var item in cache.GetAllItems().ToList())
            {
                var state = InventoryTweaksPlugin.Describe(item);
                var pinned = InventoryTweaksPlugin.HasPins(inventory);
                foreach (var other in inventory.GetAllItems())
                {
                    if (item.m_stack == 0) break;
                    if (!Rules.SameStack(state, InventoryTweaksPlugin.Describe(other))) continue;
                    if (pinned && !InventoryTweaksPlugin.Allows(inventory, item,
                            other.m_gridPos.x, other.m_gridPos.y)) continue;
                    // Fills only the free room in the other stack: 40 cached items going into a
                    // stack of 30 with a maximum of 50 move 20.
                    var move = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
                    if (move <= 0) continue;
                    other.m_stack += move;
                    item.m_stack -= move;
                    changed = true;
                }
                if (item.m_stack > 0)
                {
                    // FindEmpty returns a negative column when no slot fits.
                    var spot = Rules.FindEmpty(InventoryTweaksPlugin.Describe(inventory),
                        pinned ? InventoryTweaksPlugin.Pins : new List<SlotPin>(),
                        inventory.GetWidth(), inventory.GetHeight(), true, state);
                    if (spot.Item1 >= 0)
                    {
                        // The whole remainder moves as one clone, and the cached copy is zeroed so
                        // it is removed below.
                        var moved = item.Clone();
                        moved.m_gridPos = new Vector2i(spot.Item1, spot.Item2);
                        inventory.GetAllItems().Add(moved);
                        item.m_stack = 0;
                        changed = true;
                    }
                }
                if (item.m_stack == 0) cache.GetAllItems().Remove(item);
            }
            // Signals and saves only when something moved.
            if (changed)
            {
                InventoryTweaksPlugin.Signal(inventory);
                Changed();
                Flush();
            }
        }
        /// <summary>
        /// Called before the tombstone is created. It marks the request in flight and every parked
        /// request so that any items arriving later go to death delivery instead of the cache. It
        /// also puts the current escrow into the player's inventory so it ends up in the grave.
        /// </summary>
        internal static void OnDeath()
        {
            Ensure();
            if (!owner || failed) return;
            if (pending != null)
                EscrowDeath.Mark(owner, "withdraw",
                    pending.sequence);
            foreach (var item in owner.m_customData.Where(k =>
                    k.Key.StartsWith(SuspendedPrefix, StringComparison.Ordinal))
                                     .ToList())
                EscrowDeath.Mark(owner, "withdraw",
                    ChestTransactionCodec.Decode<CraftRequest>(item.Value).sequence);
            EscrowDeath.IncludeInGrave(owner, cache.GetAllItems());
            cache.GetAllItems().Clear();
            // Saves the now-empty cache.
            Changed();
            completed = null;
        }
        private static void Log(Exception ex)
        {
            InventoryTweaksPlugin.Instance.LogWarning(
                "Crafting withdrawal: " + ex);
        }
    }
    /// <summary>
    /// Binds the withdrawal RPCs on every container as it wakes.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class CraftWithdrawalAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            CraftWithdrawal.Register(__instance);
        }
    }
}
