/*
 * Moves the local player's items into a chest that another peer owns, using a two-phase escrow
 * over chest RPCs. Holding interact on an occupied chest calls NearbyStorage.TryStart, and Begin
 * opens a phase 0 request that Tick resends every two seconds. The chest owner checks access in
 * Receive, and a phase 0 reply makes Reserve move the planned items out of the inventory into a
 * persisted escrow record at phase 1. The owner then applies the payload and stores a receipt per
 * character, and Reply marks the record phase 2 so Refund can return what was not accepted. The
 * shared statics (pending, player, completed, timers) belong to one transaction at a time.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Reflection; using UnityEngine; using HarmonyLib; namespace InventoryTweaks {
[HarmonyPatch(typeof(Container), "Awake")]
internal static class SharedChestAwakePatch { private static void Postfix(Container __instance) { SharedChestTransfer.Register(__instance); } }
[HarmonyPatch(typeof(Container), "Interact")]
internal static class OccupiedChestHoldPatch {
    /// <summary>
    /// The chest under the current press, with the unscaled time of the press and whether this hold
    /// has already started a transfer.
    /// </summary>
    private static Container candidate;
    private static float pressedAt;
    private static bool fired;
    private static void Prefix(Container __instance, Humanoid character, bool hold) {
        if (!Player.m_localPlayer || character != Player.m_localPlayer || !NearbyStorage.Enabled.Value) return;
        // A fresh press or a different chest restarts the timer, so only an unbroken hold on one
        // chest counts.
        if (!hold || candidate != __instance) {
            candidate = __instance; pressedAt = Time.unscaledTime; fired = false; return;
        }
        // The transfer starts once per hold, after half a second. It needs a chest owned by
        // another peer whose ZDO in-use flag is set, meaning someone else has it open.
        if (fired || Time.unscaledTime - pressedAt < 0.5f || !NearbyStorage.IsChest(__instance)) return;
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || view.IsOwner() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0) return;
        fired = true; NearbyStorage.TryStart(__instance);
    }
}
internal static class SharedChestTransfer {
    /// <summary>
    /// Key of the active record in the player's custom data. The sequence and suspended keys are
    /// built from it.
    /// </summary>
    internal const string PendingKey = "com.obdeza.InventoryTweaks.deposit.v1";
    private const string SequenceKey = PendingKey + ".sequence";
    private const string RequestRpc = "IT_DepositRequest_v1", ReplyRpc = "IT_DepositReply_v1";
    private static readonly FieldInfo ViewField = AccessTools.Field(typeof(Container), "m_nview");
    private static readonly MethodInfo SaveChest = AccessTools.Method(typeof(Container), "Save");
    private static readonly MethodInfo LoadChest = AccessTools.Method(typeof(Container), "Load");
    private static readonly MethodInfo Access = AccessTools.Method(typeof(Container), "CheckAccess");
    private static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
    private static readonly MethodInfo WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside");
    private static readonly MethodInfo WardPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
    /// <summary>
    /// Owner peer IDs the current request was sent to. Reply ignores senders outside this set.
    /// </summary>
    private static readonly HashSet<long> contacted = new HashSet<long>();
    private static ChestTransaction pending;
    private static Player player;
    private static Action<int> completed;
    /// <summary>
    /// Unscaled-time marks: next permitted send, start of the current phase wait, and next scan of
    /// suspended records.
    /// </summary>
    private static float nextSend, started, nextRecovery;
    private const string SuspendedPrefix = PendingKey + ".suspended.";
    /// <summary>
    /// warned limits the pending notice to one per transaction. durable says whether the current
    /// record has been written to the present player's custom data.
    /// </summary>
    private static bool warned, durable;
    /// <summary>
    /// A saved record alone counts as active, so a restart or relog cannot begin a second deposit
    /// over an unfinished one.
    /// </summary>
    internal static bool Active { get { return pending != null || (Player.m_localPlayer && Player.m_localPlayer.m_customData.ContainsKey(PendingKey)); } }
    private static ZNetView View(Container chest) { return chest ? ViewField.GetValue(chest) as ZNetView : null; }
    internal static void Register(Container chest) {
        ZNetView view = View(chest); if (!view || !view.IsValid()) return;
        // Any earlier handlers under these names are dropped first, so a chest registered twice
        // keeps one handler per RPC.
        view.Unregister(RequestRpc); view.Unregister(ReplyRpc);
        view.Register<ZPackage>(RequestRpc, (sender, packet) => Receive(chest, sender, packet));
        view.Register<ZPackage>(ReplyRpc, (sender, packet) => Reply(chest, sender, packet));
    }
    internal static string Pack(Inventory inventory) { ZPackage package = new ZPackage(); inventory.Save(package); return Convert.ToBase64String(package.GetArray()); }
    /// <summary>
    /// Rebuilds an escrow inventory from Pack output and throws rather than return a partial
    /// result, which leaves the record in place for a later retry.
    /// </summary>
    internal static Inventory Unpack(string payload) {
        Inventory result = new Inventory("InventoryTweaks escrow", null, 512, 1);
        byte[] bytes = Convert.FromBase64String(payload); ZPackage package = new ZPackage(bytes);
        int format = package.ReadInt();
        // The newest format the running game writes is read from a freshly saved one-slot
        // inventory. A payload newer than that, or older than 108, is refused.
        ZPackage probe = new ZPackage(); new Inventory("InventoryTweaks format probe", null, 1, 1).Save(probe);
        int maximum = new ZPackage(probe.GetArray()).ReadInt();
        if (format < 108 || format > maximum) throw new InvalidOperationException("Unsupported escrow item format " + format + "; game writes " + maximum);
        int count = package.ReadUShort();
        if (count > 512) throw new InvalidOperationException("Too many escrow items");
        result.Load(new ZPackage(bytes));
        // Load skips entries it cannot rebuild, so a shorter list than the header count means
        // items would be lost.
        if (result.GetAllItems().Count != count) throw new InvalidOperationException("Escrow prefab missing; transfer retained");
        return result;
    }
    /// <summary>
    /// SHA-256 of the decoded payload bytes, Base64 encoded. The owner recomputes it to reject
    /// altered or truncated payloads.
    /// </summary>
    private static string Hash(string payload) { using (var hash = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(Convert.FromBase64String(payload))); }
    /// <summary>
    /// Resolves the chest from the stored ZDOID. It returns null while that chest is not loaded in
    /// the scene.
    /// </summary>
    private static Container Find(ChestTransaction request) { if (!ZNetScene.instance) return null; GameObject found = ZNetScene.instance.FindInstance(new ZDOID(request.chestUser, request.chestId)); return found ? found.GetComponent<Container>() : null; }
    private static void WritePending() { player.m_customData[PendingKey] = ChestTransactionCodec.Encode(pending); }
    /// <summary>
    /// True only when the stored player is still the local player, so a write counts as durable
    /// only if it reached the live character.
    /// </summary>
    private static bool StateReady() { return player && player == Player.m_localPlayer; }
    internal static bool Begin(Container chest, float radius, Action<int> done) {
        // Refused while another deposit is active or the inventory has a multi-user transfer
        // pending. The chest must be networked and owned by another peer.
        if (Active || !Player.m_localPlayer || TransferGuard.MultiUserPending(Player.m_localPlayer.GetInventory())) return false;
        ZNetView view = View(chest); if (!view || !view.IsValid() || view.IsOwner()) return false;
        player = Player.m_localPlayer;
        // A suspended record for the same chest in this world blocks a new deposit until
        // RestoreSuspended brings that record back.
        if (player.m_customData.Where(k => k.Key.StartsWith(SuspendedPrefix, StringComparison.Ordinal)).Any(k => { var t = ChestTransactionCodec.Decode<ChestTransaction>(k.Value); return t.world == ZNet.instance.GetWorldUID() && t.chestUser == view.GetZDO().m_uid.UserID && t.chestId == view.GetZDO().m_uid.ID; })) return false;
        long previous; string text; player.m_customData.TryGetValue(SequenceKey, out text); long.TryParse(text, out previous);
        // The sequence is the current UTC ticks, but at least one above the last stored sequence,
        // so it keeps rising even if the clock goes back. For example, with a previous value of
        // 900 and ticks of 850, the sequence is 901. Phase 0 is kept only in memory.
        pending = new ChestTransaction { character = player.GetPlayerID(), sequence = Math.Max(DateTime.UtcNow.Ticks, previous + 1), world = ZNet.instance.GetWorldUID(), chestUser = view.GetZDO().m_uid.UserID, chestId = view.GetZDO().m_uid.ID, radius = radius, nearby = NearbyStorage.Mode.Value == NearbyStorageMode.Nearby, phase = 0 };
        completed = done; nextSend = 0; started = Time.unscaledTime; warned = false; durable = false; contacted.Clear(); Tick(); return true;
    }
    internal static void Tick() {
        // With no local player, or while LoadDepth is above zero, in-memory state is dropped.
        // Saved records are untouched and are picked up again later.
        if (!Player.m_localPlayer || InventoryTweaksPlugin.LoadDepth > 0) { pending = null; player = null; completed = null; return; }
        if (player != Player.m_localPlayer) { pending = null; completed = null; player = Player.m_localPlayer; contacted.Clear(); }
        try {
            // With nothing in memory, a saved record (or a restored suspended one) is loaded. Only
            // phases 1 and 2 are valid on disk, and a loaded record counts as durable.
            if (pending == null) { string text; if (!player.m_customData.TryGetValue(PendingKey, out text)) { RestoreSuspended(); if (!player.m_customData.TryGetValue(PendingKey, out text)) return; } pending = ChestTransactionCodec.Decode<ChestTransaction>(text); if (pending.version != 1 || pending.character != player.GetPlayerID() || pending.phase < 1 || pending.phase > 2) throw new InvalidOperationException("Invalid saved deposit; record retained"); durable = true; nextSend = 0; started = Time.unscaledTime; warned = false; }
            if (pending.version != 1 || pending.character != player.GetPlayerID() || pending.phase < 0 || pending.phase > 2) throw new InvalidOperationException("Invalid deposit state; record retained");
            // A phase 1 or 2 record from another world, or a phase 1 wait longer than 15 seconds,
            // is parked under a suspended key. This frees the main slot without losing the escrow.
            if (pending.phase > 0 && (pending.world != ZNet.instance.GetWorldUID() || (pending.phase == 1 && Time.unscaledTime - started > 15f))) { Suspend(); return; }
            if (Time.unscaledTime < nextSend) return; nextSend = Time.unscaledTime + 2;
            if (pending.phase == 2) { Refund(); return; }
            // An unreserved request is abandoned after 5 seconds, or if the feature or mode
            // changed, or the player died or is teleporting. Nothing has left the inventory yet.
            if (pending.phase == 0 && (Time.unscaledTime - started > 5 || !NearbyStorage.Enabled.Value || (NearbyStorage.Mode.Value == NearbyStorageMode.Nearby) != pending.nearby || player.IsDead() || player.IsTeleporting())) { Finish(0); return; }
            // Phase 1 is not sent until its record is saved, so the chest never receives items the
            // player could lose on a crash.
            if (pending.phase == 1 && !durable) { WritePending(); durable = StateReady(); if (!durable) { Warn(); return; } }
            if (pending.world != ZNet.instance.GetWorldUID()) { Warn(); return; }
            // The chest owner is noted before sending, so its reply passes the contacted check in
            // Reply.
            ZNetView view = View(Find(pending)); if (!view || !view.IsValid()) { Warn(); return; } contacted.Add(view.GetZDO().GetOwner());
            ZPackage package = new ZPackage(); package.Write(ChestTransactionCodec.Encode(pending)); view.InvokeRPC(RequestRpc, package);
            // After 10 seconds in phase 1 the player gets one pending notice, and suspension
            // follows at 15.
            if (pending != null && pending.phase == 1 && Time.unscaledTime - started > 10) Warn();
        } catch (Exception ex) { Log(ex); Warn(); }
    }
    /// <summary>
    /// Suspend keys the record by sequence, so several parked deposits can coexist. Recovery waits
    /// 5 seconds, and Finish reports zero to the caller.
    /// </summary>
    private static void Suspend() { player.m_customData[SuspendedPrefix + pending.sequence] = ChestTransactionCodec.Encode(pending); player.m_customData.Remove(PendingKey); nextRecovery = Time.unscaledTime + 5; Finish(0); }
    /// <summary>
    /// Every 5 seconds at most, the first parked record whose chest is loaded in this world is
    /// moved back to the main key. One record is restored per scan.
    /// </summary>
    private static void RestoreSuspended() { if (Time.unscaledTime < nextRecovery) return; nextRecovery = Time.unscaledTime + 5; foreach (var item in player.m_customData.Where(k => k.Key.StartsWith(SuspendedPrefix, StringComparison.Ordinal)).ToList()) { var t = ChestTransactionCodec.Decode<ChestTransaction>(item.Value); if (t.world == ZNet.instance.GetWorldUID() && Find(t)) { player.m_customData[PendingKey] = item.Value; player.m_customData.Remove(item.Key); return; } } }
    private static void Warn() { if (warned || pending == null || pending.phase == 0) return; warned = true; InventoryTweaksPlugin.Notify(ModText.DepositPending); }
    private static void Finish(int count) { var done = completed; pending = null; completed = null; contacted.Clear(); if (done != null) done(count); }
    /// <summary>
    /// Runs on the owner's phase 0 reply. It takes items out of the inventory only after every
    /// check and the encoding have passed.
    /// </summary>
    private static void Reserve(Container chest) {
        if (!player || player.IsDead() || player.IsTeleporting() || InventoryTweaksPlugin.IsDragging() || TransferGuard.MultiUserPending(player.GetInventory()) || !NearbyStorage.Enabled.Value || (NearbyStorage.Mode.Value == NearbyStorageMode.Nearby) != pending.nearby || !InventoryTweaksPlugin.EnsurePins()) { Finish(0); return; }
        Inventory from = player.GetInventory(); var items = from.GetAllItems().ToList(); if (items.Any(item => item.m_stack <= 0 || item.m_stack > item.m_shared.m_maxStackSize)) { Finish(0); return; }
        // The plan uses the player's pins and the chest grid, and returns moves indexed into
        // items.
        var moves = StorageTransferRules.Plan(items.Select(InventoryTweaksPlugin.Describe).ToList(), InventoryTweaksPlugin.Describe(chest.GetInventory()), InventoryTweaksPlugin.Pins, chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight());
        // A source split across several chest cells is summed. For example, moves of 20 and 10
        // from index 3 give an amount of 30.
        Inventory escrow = new Inventory("InventoryTweaks escrow", null, 512, 1); Dictionary<int, int> amounts = moves.GroupBy(move => move.SourceIndex).ToDictionary(group => group.Key, group => group.Sum(move => move.Amount));
        // Equipped and quest items are skipped. The copies sit in consecutive columns of the
        // one-row escrow, which has 512 columns.
        foreach (var amount in amounts) { ItemDrop.ItemData item = items[amount.Key]; if (player.IsItemEquiped(item) || item.m_shared.m_questItem) continue; ItemDrop.ItemData copy = item.Clone(); copy.m_stack = amount.Value; copy.m_gridPos = new Vector2i(escrow.GetAllItems().Count, 0); escrow.GetAllItems().Add(copy); }
        if (escrow.GetAllItems().Count == 0 || escrow.GetAllItems().Count > 512) { Finish(0); return; }
        // An encoded record over 1,900,000 characters is abandoned before any stack is changed.
        pending.payload = Pack(escrow); pending.hash = Hash(pending.payload); pending.phase = 1; string text = ChestTransactionCodec.Encode(pending); if (text.Length > 1900000) { Finish(0); return; }
        // Stacks are reduced with the same skip rules used to build the escrow. A stack that
        // reaches zero is removed from the inventory.
        foreach (var amount in amounts) { ItemDrop.ItemData item = items[amount.Key]; if (player.IsItemEquiped(item) || item.m_shared.m_questItem) continue; item.m_stack -= amount.Value; if (item.m_stack == 0) from.GetAllItems().Remove(item); }
        // The record and the new sequence are saved with the inventory change, and nextSend is
        // reset so phase 1 goes out on the next Tick.
        player.m_customData[PendingKey] = text; player.m_customData[SequenceKey] = pending.sequence.ToString(CultureInfo.InvariantCulture); InventoryTweaksPlugin.Signal(from); durable = StateReady(); nextSend = 0;
    }
    private static void Reply(Container chest, long sender, ZPackage packet) {
        try {
            // Replies are taken only for the live transaction, from an owner this client
            // contacted, and only when identity fields match exactly.
            if (pending == null || player != Player.m_localPlayer || !contacted.Contains(sender)) return;
            ChestTransaction reply = ChestTransactionCodec.Decode<ChestTransaction>(packet.ReadString());
            if (reply.sequence != pending.sequence || reply.character != pending.character || reply.world != pending.world || reply.chestUser != pending.chestUser || reply.chestId != pending.chestId) return;
            if (pending.phase == 0 && reply.phase == 0) { Reserve(chest); return; }
            if (pending.phase != 1 || reply.phase != 1 || reply.hash != pending.hash || reply.accepted == null) return;
            // The accepted counts are checked by ValidCounts against the escrow stacks in payload
            // order before anything is subtracted.
            Inventory escrow = Unpack(pending.payload); var items = escrow.GetAllItems().ToList(); if (!ChestTransactionCodec.ValidCounts(items.Select(i => i.m_stack).ToArray(), reply.accepted)) return;
            int accepted = reply.accepted.Sum(); Action<int> done;
            // For example, escrow stacks [5, 3] with accepted counts [5, 0] leave [0, 3]. The
            // empty entry is removed, the payload keeps the 3, and the callback receives 5.
            for (int i = 0; i < items.Count; i++) items[i].m_stack -= reply.accepted[i];
            // Phase 2 is saved before the callback runs. The callback is cleared first, so it
            // fires once even if later steps retry.
            escrow.GetAllItems().RemoveAll(item => item.m_stack <= 0); pending.payload = Pack(escrow); pending.phase = 2; pending.accepted = null; WritePending(); durable = StateReady(); done = completed; completed = null; if (done != null) done(accepted); nextSend = 0;
        } catch (Exception ex) { Log(ex); }
    }
    private static void Refund() {
        // A phase 2 record that is not yet durable is written first. Returning items before that
        // could duplicate them after a reload.
        if (!durable) { WritePending(); durable = StateReady(); if (!durable) return; }
        if (player.IsDead() || player.IsTeleporting() || InventoryTweaksPlugin.IsDragging() || TransferGuard.MultiUserPending(player.GetInventory())) return;
        Inventory escrow = Unpack(pending.payload), inventory = player.GetInventory();
        // If EscrowDeath takes the items, the record is dropped here and nothing returns to the
        // inventory.
        if (EscrowDeath.Route(player, "deposit", pending.sequence, escrow.GetAllItems())) { player.m_customData.Remove(PendingKey); Finish(0); return; }
        foreach (ItemDrop.ItemData item in escrow.GetAllItems().ToList()) {
            // Each leftover item first tops up matching stacks up to their maximum. For example,
            // 30 left with a 40/50 target moves 10 and leaves 20.
            foreach (ItemDrop.ItemData target in inventory.GetAllItems().ToList()) { if (item.m_stack <= 0) break; if (Rules.SameStack(InventoryTweaksPlugin.Describe(item), InventoryTweaksPlugin.Describe(target))) { int amount = Math.Min(item.m_stack, target.m_shared.m_maxStackSize - target.m_stack); if (amount > 0) { target.m_stack += amount; item.m_stack -= amount; } } }
            // Whatever remains is placed whole into the first empty cell.
            for (int y = 0; y < inventory.GetHeight() && item.m_stack > 0; y++) { for (int x = 0; x < inventory.GetWidth() && item.m_stack > 0; x++) { if (inventory.GetItemAt(x, y) == null) { ItemDrop.ItemData copy = item.Clone(); copy.m_gridPos = new Vector2i(x, y); inventory.GetAllItems().Add(copy); item.m_stack = 0; } } }
        }
        escrow.GetAllItems().RemoveAll(item => item.m_stack <= 0); InventoryTweaksPlugin.Signal(inventory);
        // When everything is returned the record is removed. If the player changed meanwhile, the
        // emptied payload is written back and marked not durable, so a later Refund retries.
        if (escrow.GetAllItems().Count == 0) { player.m_customData.Remove(PendingKey); if (StateReady()) Finish(0); else { pending.payload = Pack(escrow); WritePending(); durable = false; } return; }
        // Items that found no room stay in escrow and are saved, with a notice, and are retried
        // every two seconds.
        pending.payload = Pack(escrow); WritePending(); durable = StateReady(); Warn();
    }
    /// <summary>
    /// On death, every escrow sequence (active or suspended) is marked with EscrowDeath. A phase 2
    /// remainder goes straight into the grave, and its record is cleared.
    /// </summary>
    internal static void OnDeath() {
        if (!Player.m_localPlayer) return; player = Player.m_localPlayer; string saved;
        if (pending == null && player.m_customData.TryGetValue(PendingKey, out saved)) pending = ChestTransactionCodec.Decode<ChestTransaction>(saved);
        if (pending != null && pending.phase > 0) EscrowDeath.Mark(player, "deposit", pending.sequence);
        foreach (var suspended in player.m_customData.Where(k => k.Key.StartsWith(SuspendedPrefix, StringComparison.Ordinal)).ToList()) EscrowDeath.Mark(player, "deposit", ChestTransactionCodec.Decode<ChestTransaction>(suspended.Value).sequence);
        if (pending != null && pending.phase == 2) { var items = Unpack(pending.payload).GetAllItems(); EscrowDeath.IncludeInGrave(player, items); EscrowDeath.Forget(player, "deposit", pending.sequence); player.m_customData.Remove(PendingKey); Finish(0); }
    }
    /// <summary>
    /// Checks on the owner's side whether the requester may use the chest. The requester must be
    /// alive and controlled by the sending peer, within the normalized radius, and pass the chest's
    /// own access check.
    /// </summary>
    internal static bool RemoteAccess(Container chest, Player requester, long sender, float radius) {
        if (!requester || requester.IsDead() || !NearbyStorage.IsChest(chest)) return false;
        ZNetView view = requester.GetComponent<ZNetView>(); if (!view || !view.IsValid() || view.GetZDO().GetOwner() != sender) return false;
        if (Vector3.Distance(chest.transform.position, requester.transform.position) > StorageTransferRules.NormalizeRadius(radius)) return false;
        if (!(bool)Access.Invoke(chest, new object[] { requester.GetPlayerID() })) return false;
        // With guard-stone checks on, any enabled ward covering the chest that the requester
        // created or is permitted on grants access. Other enabled covering wards block it, and
        // with no covering ward access is allowed.
        if (!chest.m_checkGuardStone) return true; bool blocked = false;
        foreach (PrivateArea ward in UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
            if ((bool)WardEnabled.Invoke(ward, null) && (bool)WardInside.Invoke(ward, new object[] { chest.transform.position, 0f })) {
                Piece piece = ward.GetComponent<Piece>();
                if ((piece && piece.GetCreator() == requester.GetPlayerID()) || (bool)WardPermitted.Invoke(ward, new object[] { requester.GetPlayerID() })) return true;
                blocked = true;
            }
        return !blocked;
    }
    private static void Receive(Container chest, long sender, ZPackage packet) {
        try {
            // Only the current owner of the chest acts, so a request reaching other peers is
            // ignored.
            ZNetView view = View(chest); if (!view || !view.IsValid() || !view.IsOwner()) return;
            ChestTransaction request = ChestTransactionCodec.Decode<ChestTransaction>(packet.ReadString());
            if (request.version != 1 || request.sequence <= 0 || request.world != ZNet.instance.GetWorldUID() || request.chestUser != view.GetZDO().m_uid.UserID || request.chestId != view.GetZDO().m_uid.ID) return;
            Player requester = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == request.character); if (!requester) return;
            ZNetView reactor = requester.GetComponent<ZNetView>(); if (!reactor || !reactor.IsValid() || reactor.GetZDO().GetOwner() != sender) return;
            // Phase 0 only probes access. The owner echoes the request back without touching the
            // chest.
            if (request.phase == 0) { if (NearbyStorage.Enabled.Value && RemoteAccess(chest, requester, sender, request.radius)) SendReply(view, sender, request); return; }
            if (request.phase != 1 || string.IsNullOrEmpty(request.payload) || Hash(request.payload) != request.hash) return;
            // One receipt per character is kept in the chest's ZDO. A negative match drops the
            // request, and a positive one resends the stored acceptance, so a repeated phase 1 is
            // never applied twice.
            string key = PendingKey + ".receipt." + request.character; string previous = view.GetZDO().GetString(key, ""); ChestReceipt receipt = string.IsNullOrEmpty(previous) ? null : ChestTransactionCodec.Decode<ChestReceipt>(previous);
            int match = ChestTransactionCodec.ReceiptMatch(receipt, request.sequence, request.hash); if (match < 0) return;
            if (match > 0) { request.accepted = receipt.accepted; SendReply(view, sender, request); return; }
            if (TransferGuard.MultiUserPending(chest.GetInventory())) return;
            var items = Unpack(request.payload).GetAllItems().ToList(); if (items.Count > 512 || items.Any(i => i.m_stack <= 0 || i.m_stack > i.m_shared.m_maxStackSize)) return;
            // The chest is reloaded from its ZDO before the snapshot is cloned, so a rollback
            // restores the stored contents.
            int[] accepted = new int[items.Count]; Inventory inventory = chest.GetInventory(); LoadChest.Invoke(chest, null); var snapshot = inventory.GetAllItems().Select(i => i.Clone()).ToList();
            try {
                // If access has been lost, accepted stays all zeros. That result is still recorded
                // and sent, so the client refunds everything.
                if (NearbyStorage.Enabled.Value && RemoteAccess(chest, requester, sender, request.radius)) {
                    var moves = StorageTransferRules.Plan(items.Select(InventoryTweaksPlugin.Describe).ToList(), InventoryTweaksPlugin.Describe(inventory), new List<SlotPin>(), inventory.GetWidth(), inventory.GetHeight());
                    // An empty target cell gets a zero-stack clone of the source first. Accepted
                    // counts are totalled per source index, in payload order.
                    foreach (var move in moves) { ItemDrop.ItemData source = items[move.SourceIndex], destination = inventory.GetItemAt(move.X, move.Y); if (destination == null) { destination = source.Clone(); destination.m_stack = 0; destination.m_gridPos = new Vector2i(move.X, move.Y); inventory.GetAllItems().Add(destination); } destination.m_stack += move.Amount; accepted[move.SourceIndex] += move.Amount; }
                }
                receipt = new ChestReceipt { sequence = request.sequence, hash = request.hash, accepted = accepted }; view.GetZDO().Set(key, ChestTransactionCodec.Encode(receipt)); InventoryTweaksPlugin.Signal(inventory); SaveChest.Invoke(chest, null);
            } catch { inventory.GetAllItems().Clear(); inventory.GetAllItems().AddRange(snapshot); view.GetZDO().Set(key, previous); SaveChest.Invoke(chest, null); InventoryTweaksPlugin.Signal(inventory); throw; }
            request.accepted = accepted; SendReply(view, sender, request);
        } catch (Exception ex) { Log(ex); }
    }
    /// <summary>
    /// The payload is cleared before replying, so the answer carries only identity, phase, hash and
    /// accepted counts.
    /// </summary>
    private static void SendReply(ZNetView view, long sender, ChestTransaction request) { request.payload = null; ZPackage package = new ZPackage(); package.Write(ChestTransactionCodec.Encode(request)); view.InvokeRPC(sender, ReplyRpc, package); }
    private static void Log(Exception ex) { InventoryTweaksPlugin.Instance.LogWarning("Shared chest transfer: " + ex); }
}}
