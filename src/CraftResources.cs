/*
 * Extends the local player's crafting and building requirement checks to count items in nearby
 * eligible containers and in a withdrawal cache. It then gates crafting and piece placement so
 * that missing materials are pulled from chests before the game's own action runs. Harmony
 * prefixes raise thread-static counters around requirement queries and consumption, and inventory
 * postfixes read those counters to add external counts or to redirect removals into the cache.
 * Each prefix saves the previous counter value as its state and its finalizer restores it, so
 * nesting and exceptions leave the counters balanced. When materials are short, Prepare creates
 * one Job, and repeated Tick calls advance it chest by chest until the needs are met, then invoke
 * its stored resume action.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace InventoryTweaks
{
    /// <summary>
    /// All members are static, so the counters, the chest scan cache, the preview table and the
    /// single pending job are shared by every caller.
    /// </summary>
    internal static class CraftResources
    {
        // CountItems and GetItem are also used for container I/O. The
        // query counter scopes this search to craft requirement evaluation.
        [ThreadStatic] internal static int Query;
        /// <summary>
        /// Non-zero marks the current requirement query as a building context rather than a
        /// crafting one, which selects the build variants of the chest and radius settings.
        /// </summary>
        [ThreadStatic] internal static int Building;
        /// <summary>
        /// Non-zero while a craft or a ConsumeResources call runs; removals then draw shortfalls
        /// from the cache, and External stops adding live chest contents.
        /// </summary>
        [ThreadStatic] internal static int Executing;

        /// <summary>
        /// Private Container.CheckAccess, invoked by reflection in Eligible with the local player's
        /// ID.
        /// </summary>
        private static readonly MethodInfo Access = AccessTools.Method(typeof(Container), "CheckAccess");
        /// <summary>
        /// Unscaled time after which Chests rescans the scene; Invalidate sets it to zero to force
        /// a rescan on the next call.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Radius and player of the last scan; a change in either also forces a rescan, so a cached
        /// list is never reused under other settings.
        /// </summary>
        private static float scannedRadius;
        private static Player scannedPlayer;
        /// <summary>
        /// Result of the last scan, nearest first; starts empty so callers never see null.
        /// </summary>
        private static Container[] nearby = new Container[0];

        /// <summary>
        /// One pending withdrawal. Key and Radius record the settings at start so Tick can cancel
        /// if they change, Valid re-checks that the UI or placement state is unchanged, and Resume
        /// reruns the action that Prepare interrupted.
        /// </summary>
        private sealed class Job
        {
            internal Player Player;
            internal List<CraftNeed> Needs;
            /// <summary>
            /// Snapshot of eligible chests, nearest first; Tick dequeues them and never refills the
            /// queue.
            /// </summary>
            internal Queue<Container> Chests;
            internal bool Build;
            internal string Key;
            internal float Radius;
            /// <summary>
            /// Unscaled start time used by Tick's 15-second timeout.
            /// </summary>
            internal float Started;
            internal Func<bool> Valid;
            internal Action Resume;
        }

        /// <summary>
        /// At most one job exists; Prepare refuses a new one while this is non-null.
        /// </summary>
        private static Job job;
        internal static bool JobActive => job != null;

        /// <summary>
        /// True inside a building query, or when the local player is in place mode and not at a
        /// crafting station.
        /// </summary>
        internal static bool ContextBuilding =>
               Building > 0
            || (Player.m_localPlayer && !Player.m_localPlayer.GetCurrentCraftingStation()
                && Player.m_localPlayer.InPlaceMode());

        internal static bool Active =>
            Player.m_localPlayer && CraftingSettings.Chests(ContextBuilding);

        /// <summary>
        /// A null name or a negative quality acts as a wildcard; with world true the item's world
        /// level must be at least the game's current world level. For example, name null, quality
        /// -1 and world false match any non-null item.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData item, string name, int quality, bool world)
        {
            if (item == null || name != null && item.m_shared.m_name != name || quality >= 0 && item.m_quality != quality)
            {
                return false;
            }

            return !world || item.m_worldLevel >= Game.m_worldLevel;
        }

        /// <summary>
        /// Sums stack sizes of matching items; stacks of 20 and 7 give 27, and no matches give 0.
        /// </summary>
        internal static int Count(IEnumerable<ItemDrop.ItemData> items, string name, int quality = -1, bool world = true) =>
            items.Where(i => Matches(i, name, quality, world)).Sum(i => i.m_stack);

        /// <summary>
        /// Counts the player's own inventory plus the withdrawal cache, without chest contents; it
        /// returns 0 when there is no local player.
        /// </summary>
        internal static int Owned(string name, int quality = -1, bool world = true)
        {
            var player = Player.m_localPlayer;
            return player ? Count(player.GetInventory().GetAllItems(), name, quality, world) + Count(CraftWithdrawal.Cache.GetAllItems(), name, quality, world)
                : 0;
        }

        internal static void Invalidate() { nextScan = 0; }

        /// <summary>
        /// Cheap checks run first: a chest that passes IsChest, is active, has a valid view and
        /// lies within the radius of the player's position. Only then does the ward and access
        /// logic run.
        /// </summary>
        internal static bool Eligible(Container chest, float radius)
        {
            var player = Player.m_localPlayer;
            var view = CraftWithdrawal.View(chest);
            if (!player || !NearbyStorage.IsChest(chest) || !chest.isActiveAndEnabled
                || !view || !view.IsValid()
                || Vector3.Distance(chest.transform.position, player.transform.position) > radius)
            {
                return false;
            }

            // The short-circuiting && means the reflective CheckAccess call runs only after the
            // guard-stone test passes, and a chest whose inventory has a multi-user transfer
            // pending is excluded.
            return (!chest.m_checkGuardStone
                || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
                && (bool)Access.Invoke(chest, new object[] { player.GetPlayerID() })
                && !TransferGuard.MultiUserPending(chest.GetInventory());
        }

        /// <summary>
        /// Rescans at most every 0.5 seconds of unscaled time, unless the radius or the player
        /// changes.
        /// </summary>
        internal static Container[] Chests(bool build)
        {
            float radius = CraftingSettings.Radius(build);
            Player player = Player.m_localPlayer;
            if (Time.unscaledTime >= nextScan || scannedRadius != radius || scannedPlayer != player)
            {
                // Sorting by squared distance and then by instance ID gives a stable order for
                // chests at equal distance, so repeated scans queue them identically.
                nearby = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .Where(c => Eligible(c, radius))
                    .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude)
                    .ThenBy(c => c.GetInstanceID())
                    .ToArray();
                nextScan = Time.unscaledTime + 0.5f;
                scannedRadius = radius;
                scannedPlayer = player;
            }
            // Containers destroyed since the scan compare false through Unity's bool conversion
            // and are dropped; a fresh array is returned each call.
            return nearby.Where(c => c).ToArray();
        }

        /// <summary>
        /// Cache items are always included; live chests are added only outside execution, skipping
        /// quest items and equipped items, and the radius follows ContextBuilding.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> External()
        {
            // Reservations remain visible while complete targets force
            // external containers to be closed during final execution.
            IEnumerable<ItemDrop.ItemData> result = CraftWithdrawal.Cache.GetAllItems();
            if (Executing == 0)
            {
                result = result.Concat(Chests(ContextBuilding)
                    .SelectMany(c => c.GetInventory().GetAllItems()).Where(i => !i.m_shared.m_questItem && !i.m_equipped));
            }
            return result;
        }

        /// <summary>
        /// Keyed by (name, quality, world), including null-name and -1-quality wildcard keys, so
        /// every Matches-style query becomes one lookup.
        /// </summary>
        private static Dictionary<Tuple<string, int, bool>, int> previewCounts;
        /// <summary>
        /// Precomputes totals so that repeated counting during one preview pass avoids rescanning
        /// chests. Each external item adds its stack to up to eight keys: its name or null, its
        /// quality or -1, and world false or true. For example, a stack of 5 at quality 2 adds 5 to
        /// (name, 2, false), (name, -1, false), (null, 2, false), (null, -1, false), and to the
        /// world-true variants only if its world level qualifies.
        /// </summary>
        internal static void BeginPreview()
        {
            var counts = new Dictionary<Tuple<string, int, bool>, int>();
            foreach (var item in External())
            {
                foreach (string name in new[] { item.m_shared.m_name, null })
                {
                    foreach (int quality in new[] { item.m_quality, -1 })
                    {
                        foreach (bool world in new[] { false, true })
                        {
                            // Mirrors the world rule in Matches, so lookups agree with a live
                            // Count.
                            if (!world || item.m_worldLevel >= Game.m_worldLevel)
                            {
                                // For a new key TryGetValue leaves stored at 0, so the first item
                                // sets the total to its own stack.
                                counts.TryGetValue(Tuple.Create(name, quality, world), out int stored);
                                counts[Tuple.Create(name, quality, world)] = stored + item.m_stack;
                            }
                        }
                    }
                }
            }
            previewCounts = counts;
        }

        internal static void EndPreview() { previewCounts = null; }

        /// <summary>
        /// Counts live during execution or when no preview is active; otherwise it reads the table
        /// filled at BeginPreview, and a missing key means 0.
        /// </summary>
        internal static int ExternalCount(string name, int quality, bool world) =>
            previewCounts == null || Executing > 0
                ? Count(External(), name, quality, world)
                : previewCounts.TryGetValue(Tuple.Create(name, quality, world), out int count) ? count : 0;

        /// <summary>
        /// With a station, only requirements whose upgrader flag equals the station's m_upgrader
        /// are kept; without one, only non-upgrader requirements. Each amount is the per-quality
        /// amount times the multiplier, non-positive amounts are dropped, and entries with the same
        /// name merge. For example, requirements of 3 and 2 for one item with multiplier 2 become
        /// one need of 10.
        /// </summary>
        internal static List<CraftNeed> Needs(Piece.Requirement[] requirements, int quality, int multiplier)
        {
            var station = Player.m_localPlayer.GetCurrentCraftingStation();
            return requirements.Where(r =>
                r.m_resItem && (station ? station.m_upgrader == r.m_upgraderResource : !r.m_upgraderResource))
                .Select(r => new CraftNeed { name = r.m_resItem.m_itemData.m_shared.m_name, amount = r.GetAmount(quality) * multiplier })
                .Where(n => n.amount > 0)
                .GroupBy(n => n.name)
                .Select(g => new CraftNeed { name = g.Key, amount = g.Sum(n => n.amount) })
                .ToList();
        }

        /// <summary>
        /// Every need must be covered by Owned, so chest contents do not count here; an empty list
        /// is ready.
        /// </summary>
        internal static bool Ready(List<CraftNeed> needs) =>
            needs.All(n => Owned(n.name, n.quality) >= n.amount);

        /// <summary>
        /// Returns true only when the needs are already met. False tells the caller to abort,
        /// either because a transfer or job is busy or because a job has just started and will call
        /// resume later.
        /// </summary>
        internal static bool Prepare(List<CraftNeed> needs, bool build, Func<bool> valid, Action resume)
        {
            if (CraftWithdrawal.Busy || job != null || TransferGuard.PlayerBusy())
            {
                return false;
            }
            if (Ready(needs))
            {
                return true;
            }
            // Forces a fresh scan so the job's queue reflects the chests as they are now.
            Invalidate();
            job = new Job
            {
                Player = Player.m_localPlayer,
                Needs = needs,
                Build = build,
                Key = CraftingSettings.Key(build),
                Radius = CraftingSettings.Radius(build),
                Started = Time.unscaledTime,
                Chests = new Queue<Container>(Chests(build)),
                Valid = valid,
                Resume = resume
            };
            InventoryTweaksPlugin.Notify(CraftingSettings.Text(
                "Получение ресурсов из сундуков…", "Retrieving resources from chests…"));
            return false;
        }

        /// <summary>
        /// Each call checks in order: cancel on any change, wait while a transfer runs, finish if
        /// ready, otherwise start a withdrawal from the next chest that can supply something.
        /// </summary>
        internal static void Tick()
        {
            if (job == null)
            {
                return;
            }
            // The job is dropped if the player changed, died or is teleporting, if the settings or
            // radius changed, after 15 seconds of unscaled time, or when Valid reports that the
            // original action's state moved.
            if (!job.Player || job.Player != Player.m_localPlayer || job.Player.IsDead() || job.Player.IsTeleporting()
                || !CraftingSettings.Chests(job.Build) || CraftingSettings.Key(job.Build) != job.Key
                || CraftingSettings.Radius(job.Build) != job.Radius || Time.unscaledTime - job.Started > 15f || !job.Valid())
            {
                job = null;
                return;
            }
            // Returning here keeps the job, so a later call resumes once the transfer or the
            // multi-user operation finishes.
            if (CraftWithdrawal.Busy || SharedChestTransfer.Active || TransferGuard.MultiUserPending(job.Player.GetInventory()))
            {
                return;
            }
            if (Ready(job.Needs))
            {
                // The job is cleared before resuming because the resumed action reaches Prepare
                // again, which would refuse while a job exists; there it now finds Ready true.
                var resume = job.Resume;
                job = null;
                resume();
                return;
            }
            // Chests that have become ineligible are skipped; the first chest that can supply a
            // missing item starts a withdrawal, and the method returns to wait for it.
            while (job.Chests.Count > 0)
            {
                var chest = job.Chests.Dequeue();
                if (!Eligible(chest, job.Radius))
                {
                    continue;
                }
                // Each request is the shortfall after what is owned; a need of 10 with 4 owned
                // requests 6, and needs this chest holds none of are left out.
                var items = job.Needs.Select(n => new CraftNeed
                {
                    name = n.name,
                    quality = n.quality,
                    amount = Math.Max(0, n.amount - Owned(n.name, n.quality))
                }).Where(n => n.amount > 0 && Count(chest.GetInventory().GetAllItems(), n.name, n.quality) > 0).ToList();
                // If Begin refuses this chest, the loop moves on to the next one.
                if (items.Count > 0 && CraftWithdrawal.Begin(chest, items, job.Radius, null))
                {
                    return;
                }
            }
            // The queue ran out with needs unmet, so the job ends with a notice.
            job = null;
            InventoryTweaksPlugin.Notify(CraftingSettings.Text("Недостаточно доступных ресурсов", "Not enough available resources"));
        }

        /// <summary>
        /// Runs just before the game removes items during execution. It takes only the part the
        /// player's own inventory cannot cover from the cache and lowers amount so that the game
        /// removes the rest. For example, amount 10 with 4 owned takes 6 from the cache, and the
        /// game then removes 4.
        /// </summary>
        internal static void Consume(string name, ref int amount, int quality, bool world)
        {
            var inventory = Player.m_localPlayer.GetInventory().GetAllItems();
            int own = Count(inventory, name, quality, world), need = Math.Max(0, amount - own);
            if (need == 0)
            {
                return;
            }
            var reserve = CraftWithdrawal.Cache;
            // The check happens before any change, so a shortfall throws without touching the
            // cache, and the ConsumeResources finalizer still restores Executing and flushes.
            if (Count(reserve.GetAllItems(), name, quality, world) < need)
            {
                throw new InvalidOperationException("Crafting resources changed before consumption");
            }
            amount -= need;
            // ToList snapshots the matches so that emptied items can be removed from the cache
            // list inside the loop.
            foreach (var item in reserve.GetAllItems().Where(i => Matches(i, name, quality, world)).ToList())
            {
                int take = Math.Min(need, item.m_stack);
                item.m_stack -= take;
                need -= take;
                if (item.m_stack == 0)
                {
                    reserve.GetAllItems().Remove(item);
                }
                if (need == 0)
                {
                    break;
                }
            }
            // Called once after all stack changes to the cache.
            CraftWithdrawal.Changed();
        }
    }

    /// <summary>
    /// Marks the four requirement queries as chest-aware by raising Query, and Building when the
    /// query is about construction.
    /// </summary>
    [HarmonyPatch]
    internal static class CraftQueryPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements),
                new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
            yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements),
                new[] { typeof(Piece), typeof(Player.RequirementMode) });
            yield return AccessTools.Method(typeof(Player), nameof(Player.GetFirstRequiredItem));
            yield return AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
        }

        /// <summary>
        /// State is saved before any early return so the Finalizer always restores the exact prior
        /// values, even on exceptions or nested calls. Queries for players other than the local one
        /// are left unscoped.
        /// </summary>
        private static void Prefix(MethodBase __originalMethod, object[] __args, object __instance, out int[] __state)
        {
            __state = new[] { CraftResources.Query, CraftResources.Building };
            if (__instance is Player && __instance != Player.m_localPlayer)
            {
                return;
            }
            // Hover and furnace UI use a context flag: total cost with
            // nearby external containers, without consuming anything.
            bool building = CraftResources.Building > 0 || __args[0] is Piece
                || __originalMethod.Name == "SetupRequirement" && !(bool)__args[3];
            // A Recipe query with its second argument true, or a Piece query in IsKnown mode,
            // stays unscoped and sees only the player's own items.
            if (__args[0] is Recipe && (bool)__args[1] || __args[0] is Piece && (Player.RequirementMode)__args[1] == Player.RequirementMode.IsKnown)
            {
                return;
            }
            if (!CraftingSettings.Chests(building))
            {
                return;
            }
            // Counters are raised only when chests are enabled for this context, so the inventory
            // postfixes do nothing otherwise.
            CraftResources.Query++;
            if (building)
            {
                CraftResources.Building++;
            }
        }

        /// <summary>
        /// Restores the saved values and returns the exception unchanged, so the original's
        /// behaviour on failure is kept.
        /// </summary>
        private static Exception Finalizer(Exception __exception, int[] __state)
        {
            CraftResources.Query = __state[0];
            CraftResources.Building = __state[1];
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    internal static class CraftCountPatch
    {
        /// <summary>
        /// Inside a scoped query, counts on the local player's inventory gain the external total; 3
        /// owned plus 7 in chests reports 10.
        /// </summary>
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (CraftResources.Query > 0 && Player.m_localPlayer && __instance == Player.m_localPlayer.GetInventory())
            {
                __result += CraftResources.ExternalCount(name, quality, matchWorldLevel);
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
    internal static class CraftHavePatch
    {
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // Only a false result is overridden; any external item with that name, at any quality,
            // makes it true.
            if (!__result && CraftResources.Query > 0 && Player.m_localPlayer && __instance == Player.m_localPlayer.GetInventory())
            {
                __result = CraftResources.ExternalCount(name, -1, matchWorldLevel) > 0;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), "GetItem", new[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class CraftItemPatch
    {
        // Only when the game finds nothing by display name inside a scoped query, it returns the
        // first external item that matches the name, quality and world level. That item belongs to
        // the cache or to a chest, not to the player's inventory.
        private static void Postfix(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
        {
            if (__result != null || isPrefabName || CraftResources.Query == 0 || !Player.m_localPlayer
                || __instance != Player.m_localPlayer.GetInventory())
            {
                return;
            }
            foreach (var item in CraftResources.External())
            {
                if (CraftResources.Matches(item, name, quality, true))
                {
                    __result = item;
                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    internal static class ChestCraftGatePatch
    {
        /// <summary>
        /// Private crafting state read to rebuild the craft and compared again in the Valid
        /// closure.
        /// </summary>
        internal static readonly FieldInfo RecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        internal static readonly FieldInfo Upgrade = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        internal static readonly FieldInfo Multi = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
        internal static readonly FieldInfo Amount = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");
        internal static readonly FieldInfo Variant = AccessTools.Field(typeof(InventoryGui), "m_craftVariant");
        private static readonly MethodInfo Craft = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting));

        private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// Accessors on the selected-recipe field's type; SelectionMatches compares both by
        /// reference.
        /// </summary>
        private static readonly PropertyInfo SelectedRecipe = Selected.FieldType.GetProperty("Recipe");
        private static readonly PropertyInfo SelectedItem = Selected.FieldType.GetProperty("ItemData");

        private static bool SelectionMatches(InventoryGui gui, Recipe recipe, ItemDrop.ItemData upgrade)
        {
            object selection = Selected.GetValue(gui);
            return SelectedRecipe.GetValue(selection, null) == recipe
                && SelectedItem.GetValue(selection, null) == upgrade;
        }

        /// <summary>
        /// Returning false blocks the craft. For non-local players or with chests disabled, the
        /// original runs and Executing stays unchanged. While a job or transfer is busy, the craft
        /// is blocked. When costs apply, HaveRequirements here is itself scoped by CraftQueryPatch,
        /// so it already counts chest contents before needs are built.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, Player player, out int __state)
        {
            __state = CraftResources.Executing;
            if (player != Player.m_localPlayer || !CraftingSettings.Chests(false))
            {
                return true;
            }
            if (CraftResources.JobActive || CraftWithdrawal.Busy || TransferGuard.PlayerBusy())
            {
                return false;
            }
            var recipe = RecipeField.GetValue(__instance) as Recipe;
            if (!recipe)
            {
                return true;
            }
            var upgrade = Upgrade.GetValue(__instance) as ItemDrop.ItemData;
            // A new item is quality 1; upgrading a quality 2 item targets quality 3.
            int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
            bool multi = (bool)Multi.GetValue(__instance);
            int amount = multi ? (int)Amount.GetValue(__instance) : 1;
            int variant = (int)Variant.GetValue(__instance);
            if (!player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            {
                if (!player.HaveRequirements(recipe, false, quality, amount))
                {
                    return false;
                }
                var needs = CraftResources.Needs(recipe.m_resources, quality, amount);
                // For recipes that need only one ingredient, the single item the game picks
                // replaces the full need list, keeping its exact quality.
                if (recipe.m_requireOnlyOneIngredient)
                {
                    var chosen = player.GetFirstRequiredItem(player.GetInventory(), recipe, quality, out int count, out _, amount);
                    if (chosen == null)
                    {
                        return false;
                    }
                    needs = new List<CraftNeed> { new CraftNeed { name = chosen.m_shared.m_name, quality = chosen.m_quality, amount = count } };
                }
                var gui = __instance;
                var station = player.GetCurrentCraftingStation();
                // Valid keeps the job alive only while the GUI is visible, the station is the same
                // and the selection, upgrade, multi-craft amount and variant are unchanged. Resume
                // invokes DoCrafting again with the same player, which re-enters this prefix.
                if (!CraftResources.Prepare(needs, false, () =>
                    gui && InventoryGui.IsVisible() && player.GetCurrentCraftingStation() == station
                    && SelectionMatches(gui, recipe, upgrade) && RecipeField.GetValue(gui) == recipe
                    && (ItemDrop.ItemData)Upgrade.GetValue(gui) == upgrade && (bool)Multi.GetValue(gui) == multi
                    && (!multi || (int)Amount.GetValue(gui) == amount) && (int)Variant.GetValue(gui) == variant,
                    () => Craft.Invoke(gui, new object[] { player })))
                {
                    return false;
                }
            }
            // Reached when the needs are met or costs are skipped; with Executing raised, External
            // ignores live chests, so the original's checks see inventory plus cache only.
            CraftResources.Executing++;
            return true;
        }

        /// <summary>
        /// Runs on every exit, including blocked crafts, restoring Executing and flushing the
        /// withdrawal state.
        /// </summary>
        private static Exception Finalizer(Exception __exception, int __state)
        {
            CraftResources.Executing = __state;
            CraftWithdrawal.Flush();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class ChestBuildGatePatch
    {
        private static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo Pressed = AccessTools.Field(typeof(Player), "m_placePressedTime");
        private static readonly FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo UpdateGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");

        /// <summary>
        /// Falls through to the original for non-local players, disabled chests, the no-cost cheat
        /// or a free-build key. __result defaults to false, and without a ghost the placement is
        /// refused.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !CraftingSettings.Chests(true) || __instance.NoCostCheat()
                || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                return true;
            }
            __result = false;
            var player = __instance;
            var ghost = Ghost.GetValue(player) as GameObject;
            if (!ghost)
            {
                return false;
            }
            // Refreshes the placement status first; invalid placement or unmet requirements let
            // the original run and report them itself.
            UpdateGhost.Invoke(player, new object[] { true });
            if ((Player.PlacementStatus)Status.GetValue(player) != Player.PlacementStatus.Valid)
            {
                return true;
            }
            if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                return true;
            }
            // Captured pose for Valid: the job cancels if the ghost moves 0.05 units or more, or
            // turns by 1 degree or more.
            Vector3 p = ghost.transform.position;
            Quaternion r = ghost.transform.rotation;
            // Returns true to place at once when already supplied; otherwise false while the job
            // runs. Resume writes the current time into m_placePressedTime.
            return CraftResources.Prepare(CraftResources.Needs(piece.m_resources, 0, 1), true, () =>
                player.InPlaceMode() && player.GetSelectedPiece() == piece && ghost
                && Ghost.GetValue(player) == ghost && Vector3.Distance(p, ghost.transform.position) < 0.05f
                && Quaternion.Angle(r, ghost.transform.rotation) < 1f,
                () => Pressed.SetValue(player, Time.time));
        }
    }

    // Normal consumption code keeps independent use accounting at each
    // requirement, so atomic execution is represented by one outer scope:
    // no second added/removed inventory notifications for one gameplay
    // action and no partial spending when a race is detected.
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    internal static class CraftConsumeScopePatch
    {
        /// <summary>
        /// Nested inside the craft gate, Executing rises from 1 to 2; restoring the saved value
        /// unwinds each level correctly.
        /// </summary>
        private static void Prefix(Player __instance, out int __state)
        {
            __state = CraftResources.Executing;
            if (__instance == Player.m_localPlayer && CraftResources.Active)
            {
                CraftResources.Executing++;
            }
        }

        /// <summary>
        /// Flushes after the whole consumption, including when Consume threw.
        /// </summary>
        private static Exception Finalizer(Exception __exception, int __state)
        {
            CraftResources.Executing = __state;
            CraftWithdrawal.Flush();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
        new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class CraftRemovePatch
    {
        // Consume lowers amount before the original runs, so the game removes only the part the
        // player's own inventory holds.
        private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (CraftResources.Executing > 0 && Player.m_localPlayer && __instance == Player.m_localPlayer.GetInventory())
            {
                CraftResources.Consume(name, ref amount, itemQuality, worldLevelBased);
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.ItemCheated),
        new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) })]
    internal static class CraftCheatedPatch
    {
        // Also reports cheated items when any cached item flagged as cheated matches a
        // requirement's name at the given quality; it stops at the first hit.
        private static void Postfix(Inventory __instance, Piece.Requirement[] resources, int quality, bool matchWorldLevel, ref bool __result)
        {
            if (__result || !CraftResources.Active || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory())
            {
                return;
            }
            foreach (var item in CraftWithdrawal.Cache.GetAllItems())
            {
                foreach (var r in resources)
                {
                    if (r.m_resItem && item.m_cheated
                        && CraftResources.Matches(item, r.m_resItem.m_itemData.m_shared.m_name, quality, matchWorldLevel))
                    {
                        __result = true;
                        return;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class CraftAmountUiPatch
    {
        /// <summary>
        /// Rewrites the amount label as owned plus chest total over required, for example 2 owned
        /// and 5 in chests with 4 required shows "7/4". Chests are counted directly here at any
        /// quality with the world-level rule, skipping equipped and quest items, whatever Executing
        /// or the preview state.
        /// </summary>
        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
            bool building = CraftResources.Building > 0 || !craft;
            if (!__result || !req.m_resItem || player != Player.m_localPlayer || !CraftingSettings.Chests(building))
            {
                return;
            }
            int required = req.GetAmount(quality) * craftMultiplier;
            if (required <= 0)
            {
                return;
            }
            string itemName = req.m_resItem.m_itemData.m_shared.m_name;
            int own = CraftResources.Owned(itemName);
            int external = 0;
            foreach (var chest in CraftResources.Chests(building))
            {
                external += CraftResources.Count(chest.GetInventory().GetAllItems()
                    .FindAll(i => !i.m_equipped && !i.m_shared.m_questItem), itemName);
            }
            // Expects a child named res_amount holding a TMP_Text component under the requirement
            // element.
            var text = elementRoot.Find("res_amount").GetComponent<TMPro.TMP_Text>();
            text.text = (own + external) + "/" + required;
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    internal static class BuildRequirementContextPatch
    {
        /// <summary>
        /// Every HUD piece-info setup counts as a building context, so nested requirement queries
        /// use the build settings.
        /// </summary>
        private static void Prefix(out int __state)
        {
            __state = CraftResources.Building;
            CraftResources.Building++;
        }

        private static Exception Finalizer(Exception __exception, int __state)
        {
            CraftResources.Building = __state;
            return __exception;
        }
    }

    /// <summary>
    /// Attached to a tooltip owner; Controls is the rect the tooltip is aligned beneath.
    /// </summary>
    public sealed class CraftTooltipAnchor : MonoBehaviour
    {
        internal RectTransform Controls;
    }

    // Places the tooltip's top-left corner 12px below the anchored controls.
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.LateUpdate))]
    internal static class CraftTooltipPositionPatch
    {
        /// <summary>
        /// Reused buffer; GetWorldCorners fills it bottom-left, top-left, top-right, bottom-right,
        /// so index 1 is the frame's top-left corner.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Acts only for the tooltip currently shown, with a RectTransform first child and an
        /// anchor with controls. The whole tooltip moves by the offset that brings the frame's
        /// top-left corner onto the target, is clamped to the screen and drawn last.
        /// </summary>
        private static void Postfix(UITooltip __instance, UITooltip ___m_current, GameObject ___m_tooltip)
        {
            if (__instance != ___m_current || !___m_tooltip || ___m_tooltip.transform.childCount == 0)
            {
                return;
            }
            var anchor = __instance.GetComponent<CraftTooltipAnchor>();
            if (!anchor || !anchor.Controls || !(___m_tooltip.transform.GetChild(0) is RectTransform frame))
            {
                return;
            }
            frame.GetWorldCorners(corners);
            // yMin is the bottom edge in the controls' local space; TransformPoint converts that
            // point to world space to match the corner buffer.
            Vector3 left = anchor.Controls.TransformPoint(new Vector3(
                anchor.Controls.rect.xMin, anchor.Controls.rect.yMin - 12f, 0f));
            ___m_tooltip.transform.position += left - corners[1];
            Utils.ClampUIToScreen(frame);
            ___m_tooltip.transform.SetAsLastSibling();
        }
    }

    /// Mouse-only toggle; keyboard submit is ignored.
    public sealed class CraftModeButton : UnityEngine.UI.Button
    {
        /// <summary>
        /// Selects whether the button toggles the building or the crafting chest setting.
        /// </summary>
        internal bool Building;
        public override void OnSubmit(UnityEngine.EventSystems.BaseEventData data)
        {
        }

        /// <summary>
        /// Toggles only for a left click that was pressed and released on this button within its
        /// rect. The radius is written back unchanged, and Use marks the event as consumed.
        /// </summary>
        public override void OnPointerClick(UnityEngine.EventSystems.PointerEventData data)
        {
            if (IsActive() && IsInteractable() && data != null
                && data.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left
                && data.pointerPress == gameObject
                && RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)transform, data.position, data.pressEventCamera))
            {
                CraftingSettings.Set(Building, !CraftingSettings.Chests(Building),
                    CraftingSettings.Radius(Building));
                data.Use();
            }
        }
    }

}
