/*
 * Replaces the chest "stack all" action with a deposit into several nearby chests. The two Harmony
 * prefixes at the end send both the GUI button and Container.StackAll to TryStart; when it returns
 * true, the prefix returns false and the native method is skipped. In Nearby mode TryStart builds
 * a Job holding the eligible chests sorted nearest first. Tick then works through at most four of
 * them per call: it deposits directly into chests this client owns and hands others to
 * SharedChestTransfer, waiting on RemoteWait until that finishes. The only shared state is the
 * static job, which is dropped when the queue empties, on a setting or player change, on an
 * exception, or by Stop. In Open mode only a remotely owned chest that is in use gets special
 * handling, via SharedChestTransfer with a fixed 50 m radius.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace InventoryTweaks;

internal static class NearbyStorage
{
    /// <summary>
    /// Reflection handles to private game members: the GUI's open container, a container's network
    /// view, and its access check and load methods.
    /// </summary>
    private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly FieldInfo ContainerView = AccessTools.Field(typeof(Container), "m_nview");
    private static readonly MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
    private static readonly MethodInfo Load = AccessTools.Method(typeof(Container), "Load", System.Type.EmptyTypes);
    /// <summary>
    /// These stay null until Bind runs, so Bind must be called before TryStart or Tick read them.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<NearbyStorageMode> Mode = null!;
    internal static ConfigEntry<float> Radius = null!;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("NearbyStorage", "Enabled", true,
            "Enable nearby-chest deposits and show their settings. False restores native deposits and hides only nearby-storage controls. Applies live. / Включить перенос в сундуки рядом и показать его настройки. False возвращает обычный перенос и скрывает только настройки переноса рядом. Применяется без перезапуска.");
        Mode = config.Bind("NearbyStorage", "Mode", NearbyStorageMode.Open,
            "Open (Here): native transfer into the open chest. Nearby: top up stacks, then use empty cells in loaded nearby chests that already contain the item prefab. Default Open. Saved per character. / Open (Сюда): обычный перенос в открытый сундук. Nearby: дозаполнение стопок и свободных ячеек загруженных сундуков рядом, где уже есть этот тип предмета. По умолчанию Open (Сюда). Сохраняется для персонажа.");
        // The 1–1000 range only limits the config value; every use still passes through
        // StorageTransferRules.NormalizeRadius.
        Radius = config.Bind("NearbyStorage", "Radius", 50f, new ConfigDescription(
            "Search distance from the player in metres. Default 50. Saved per character; applies live. / Радиус поиска от игрока в метрах. По умолчанию 50. Сохраняется для персонажа; применяется без перезапуска.",
            new AcceptableValueRange<float>(1f, 1000f)));
    }

    /// <summary>
    /// Returns null when there is no GUI or the open container fails IsChest. TryStart(null) then
    /// returns false, so the native stack-all runs.
    /// </summary>
    internal static Container? OpenChest(InventoryGui gui) =>
        gui && CurrentContainer.GetValue(gui) is Container container && IsChest(container) ? container : null;

    /// <summary>
    /// A null or destroyed container fails the first check. Wagon containers and anything under a
    /// Ship, Vagon or TombStone are excluded. The rest qualify if they carry a Piece or have
    /// "chest" anywhere in the object name, ignoring case.
    /// </summary>
    internal static bool IsChest(Container container) => container && container.GetInventory() != null
        && !container.m_wagon && !container.GetComponentInParent<Ship>()
        && !container.GetComponentInParent<Vagon>() && !container.GetComponentInParent<TombStone>()
        && (container.GetComponent<Piece>() || container.name.IndexOf("chest", System.StringComparison.OrdinalIgnoreCase) >= 0);

    private static ZNetView? View(Container container) => container ? ContainerView.GetValue(container) as ZNetView : null;

    /// <summary>
    /// The cheap checks run first: chest shape, active state and straight-line distance. Then come
    /// a valid network view, ward access when the chest requires a guard-stone check (with no
    /// flash), and finally the container's own access check for the player id.
    /// </summary>
    private static bool Eligible(Container chest, Player player, float radius)
    {
        if (!IsChest(chest) || !chest.isActiveAndEnabled || Vector3.Distance(chest.transform.position, player.transform.position) > radius) return false;
        var view = View(chest);
        if (!view || !view!.IsValid()) return false;
        if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, flash: false, wardCheck: false)) return false;
        return (bool)CheckAccess.Invoke(chest, new object[] { player.GetPlayerID() });
    }

    /// <summary>
    /// Returning true means the action was taken over and native stacking is suppressed. That also
    /// holds in the early-out cases where nothing is moved, such as a dead player or a job already
    /// running.
    /// </summary>
    internal static bool TryStart(Container origin)
    {
        if (!Enabled.Value || !IsChest(origin)) return false;
        if (Mode.Value != NearbyStorageMode.Nearby)
        {
            var view = View(origin);
            // Falls back to native behaviour unless the view is valid, owned by another client,
            // and in use either locally or by the ZDO's in-use flag.
            if (!view || !view!.IsValid() || view.IsOwner() || (!origin.IsInUse() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0)) return false;
            // Still returns true here, so the native transfer is skipped even though nothing is
            // started.
            if (!Player.m_localPlayer || TransferGuard.PlayerBusy()) return true;
            // The result notice reports one chest whenever at least one item moved, and zero
            // chests otherwise.
            if (Eligible(origin, Player.m_localPlayer, 50f))
                SharedChestTransfer.Begin(origin, 50f, count => InventoryTweaksPlugin.Notify(ModText.NearbyResult(count, count > 0 ? 1 : 0)));
            return true;
        }
        var player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.IsTeleporting() || InventoryTweaksPlugin.LoadDepth > 0) return true;
        // Only one job runs at a time, so a second press while one is active is swallowed.
        if (job != null) return true;
        if (TransferGuard.PlayerBusy()) { InventoryTweaksPlugin.Notify(ModText.TransferBusy); return true; }
        if (InventoryTweaksPlugin.IsDragging()) { InventoryTweaksPlugin.Notify(ModText.PutDownItem); return true; }
        if (!InventoryTweaksPlugin.EnsurePins()) return true;
        float radius = StorageTransferRules.NormalizeRadius(Radius.Value);
        // Squared distance gives the same order as distance without a square root. Ties are broken
        // by instance id, which keeps the order deterministic.
        var targets = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(c => Eligible(c, player, radius))
            .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude)
            .ThenBy(c => c.GetInstanceID()).ToArray();
        // The job keeps its own radius; Tick cancels it if the configured radius later differs by
        // more than 0.0001.
        job = new Job { Player = player, Radius = radius, Targets = new System.Collections.Generic.Queue<Container>(targets) };
        // The first batch runs at once, and the rest proceed on later Tick calls.
        Tick();
        return true;
    }

    /// <summary>
    /// The job lives across calls, so Tick must be called repeatedly until the queue is exhausted.
    /// </summary>
    internal static void Tick()
    {
        if (job == null) return;
        // Any change of mode, radius or player, or the player dying or teleporting, discards the
        // job without a result notice.
        if (!Enabled.Value || Mode.Value != NearbyStorageMode.Nearby || System.Math.Abs(job.Radius - StorageTransferRules.NormalizeRadius(Radius.Value)) > .0001f
            || !job.Player || job.Player != Player.m_localPlayer || job.Player.IsDead() || job.Player.IsTeleporting()) { job = null; return; }
        // These conditions only pause the job: it stays in place and resumes on a later call.
        if (InventoryTweaksPlugin.IsDragging() || InventoryTweaksPlugin.Busy || job.RemoteWait || TransferGuard.PlayerBusy()) return;
        try
        {
            // The limit is decremented in the loop condition, so skipped chests count toward the
            // four as well.
            int limit = 4;
            while (job != null && limit-- > 0)
            {
                if (job.Targets.Count == 0)
                {
                    InventoryTweaksPlugin.Notify(ModText.NearbyResult(job.Items, job.Chests));
                    job = null;
                    return;
                }
                var container = job.Targets.Dequeue();
                // Each chest is re-validated when dequeued, since it may have gone out of range
                // since sorting. A chest with MultiUserChest reservations is dropped for this run,
                // not retried.
                if (!Eligible(container, job.Player, job.Radius) || TransferGuard.MultiUserPending(container.GetInventory())) continue;
                // The view is non-null here because Eligible just required it to be valid.
                if (View(container)!.IsOwner()) Deposit(container);
                else
                {
                    // RemoteWait halts further ticks until the callback runs. The callback writes
                    // to the captured activeJob, so a cleared or replaced job is never touched.
                    job.RemoteWait = true;
                    var activeJob = job;
                    // If Begin accepts the chest, the tick ends and waits. If it refuses, the wait
                    // flag is cleared and the loop moves on to the next chest.
                    if (SharedChestTransfer.Begin(container, job.Radius, count =>
                    {
                        activeJob.RemoteWait = false;
                        if (count > 0) { activeJob.Items += count; activeJob.Chests++; }
                    })) return;
                    activeJob.RemoteWait = false;
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any exception abandons the whole job, not just the current chest.
            job = null;
            InventoryTweaksPlugin.Instance.LogWarning("Nearby storage stopped: " + ex);
            InventoryTweaksPlugin.Notify(ModText.NearbyFailed);
        }
    }

    /// <summary>
    /// Ownership and eligibility are checked again, and the container is loaded via reflection
    /// before its inventory is read. The player's items are then snapshotted, a plan is built from
    /// that snapshot, and each move is re-validated against the live inventories before it is
    /// applied.
    /// </summary>
    private static void Deposit(Container chest)
    {
        var view = View(chest);
        if (!view || !view!.IsOwner() || !Eligible(chest, job!.Player, job.Radius)) return;
        Load.Invoke(chest, null);
        var inventory = job.Player.GetInventory();
        var target = chest.GetInventory();
        var sourceItems = inventory.GetAllItems().ToList();
        // With no pins, an empty list means no item is protected by pins during planning.
        var pins = InventoryTweaksPlugin.HasPins(inventory) ? InventoryTweaksPlugin.Pins : new System.Collections.Generic.List<SlotPin>();
        var moves = StorageTransferRules.Plan(sourceItems.Select(InventoryTweaksPlugin.Describe).ToList(),
            InventoryTweaksPlugin.Describe(target), pins, target.GetWidth(), target.GetHeight());
        int moved = 0;
        foreach (var move in moves)
        {
            // SourceIndex refers to the snapshot list. An item that has since left the inventory,
            // been equipped or become protected is skipped.
            var item = sourceItems[move.SourceIndex];
            if (!inventory.ContainsItem(item) || item.m_stack <= 0 || item.m_shared.m_questItem || job.Player.IsItemEquiped(item)
                || (InventoryTweaksPlugin.HasPins(inventory) && Rules.ProtectsFromBulkTransfer(InventoryTweaksPlugin.Pins, InventoryTweaksPlugin.Describe(item)))) continue;
            var existing = target.GetItemAt(move.X, move.Y);
            // Moves outside the chest grid are ignored.
            if (move.X < 0 || move.Y < 0 || move.X >= target.GetWidth() || move.Y >= target.GetHeight()) continue;
            if (existing != null && !Rules.SameStack(InventoryTweaksPlugin.Describe(item), InventoryTweaksPlugin.Describe(existing))) continue;
            // An empty cell is only used if the chest's current contents already include this
            // prefab, matching the rule Plan applied.
            if (existing == null && !target.GetAllItems().Any(existing => InventoryTweaksPlugin.Prefab(existing) == InventoryTweaksPlugin.Prefab(item))) continue;
            int room = existing == null ? item.m_shared.m_maxStackSize : existing.m_shared.m_maxStackSize - existing.m_stack;
            // Example: the plan asks for 30, the source stack holds 20, and the cell holds 45 of a
            // max 50. Room is 5, so 5 are moved.
            int amount = System.Math.Min(move.Amount, System.Math.Min(item.m_stack, room));
            if (amount <= 0 || !view.IsOwner()) continue;
            int before = item.m_stack;
            target.MoveItemToThis(inventory, item, amount, move.X, move.Y);
            // Counts the actual drop in the source stack rather than the requested amount.
            moved += System.Math.Max(0, before - item.m_stack);
        }
        // A chest adds to the chest count only if something actually moved into it.
        if (moved > 0) { job.Items += moved; job.Chests++; }
    }

    /// <summary>
    /// A remote transfer in flight still calls back into its captured job, but that job is no
    /// longer referenced.
    /// </summary>
    internal static void Stop() => job = null;

    private sealed class Job
    {
        internal Player Player = null!;
        internal System.Collections.Generic.Queue<Container> Targets = null!;
        internal bool RemoteWait;
        internal float Radius;
        /// <summary>
        /// Items totals moved units; Chests counts chests that received at least one.
        /// </summary>
        internal int Items, Chests;
    }
    /// <summary>
    /// Null whenever no nearby deposit is running.
    /// </summary>
    private static Job? job;
}

[HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
internal static class NearbyButtonPatch
{
    /// <summary>
    /// A null open chest leads TryStart to return false, so the native OnStackAll runs.
    /// </summary>
    private static bool Prefix(InventoryGui __instance) => !NearbyStorage.TryStart(NearbyStorage.OpenChest(__instance)!);
}

[HarmonyPatch(typeof(Container), "StackAll")]
internal static class NearbyHoldPatch
{
    /// <summary>
    /// The same routing for Container.StackAll; a false result from TryStart keeps the native
    /// method.
    /// </summary>
    private static bool Prefix(Container __instance) => !NearbyStorage.TryStart(__instance);
}
