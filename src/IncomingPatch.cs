/*
 * These patches make the vanilla Inventory placement methods obey the pins of an inventory that
 * has them. Each AddItem overload first publishes the item being added in
 * InventoryTweaksPlugin.Incoming, and the slot searches it triggers read it: FindFreeStackItem
 * picks a stack to top up and FindEmptySlot picks a free cell. Explicit and positioned adds, the
 * capacity checks and the empty-slot counts apply the same rules. A dragged drop in the inventory
 * grid goes through DropGuard, which checks both the target cell and any swap back into the
 * source. Incoming and ManualDepth are shared static state, so every patch that sets one of them
 * saves the old value and restores it in a Finalizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace InventoryTweaks
{
    [HarmonyPatch]
    internal static class IncomingPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // This matches every AddItem overload that takes an ItemData first. It also matches
            // name-based overloads that have a crafterID parameter, at least six parameters and an
            // int third parameter, because Prefix reads their arguments by position.
            return AccessTools.GetDeclaredMethods(typeof(Inventory))
                .Where(m =>
                {
                    ParameterInfo[] parameters = m.GetParameters();
                    return m.Name == "AddItem" &&
                        parameters.Length != 0 &&
                        (parameters[0].ParameterType == typeof(ItemDrop.ItemData) ||
                            (parameters[0].ParameterType == typeof(string) &&
                                parameters.Any(a => a.Name == "crafterID") && parameters.Length >= 6 &&
                                parameters[2].ParameterType == typeof(int)));
                });
        }

        private static void Prefix(Inventory __instance, object[] __args, out ItemDrop.ItemData __state)
        {
            // The outer value is saved so that an AddItem nested inside another one restores its
            // caller's Incoming when it finishes. Clearing it first means inventories without pins
            // never see a leftover item.
            __state = InventoryTweaksPlugin.Incoming;
            InventoryTweaksPlugin.Incoming = null;
            if (!InventoryTweaksPlugin.HasPins(__instance)) return;

            if (__args[0] is ItemDrop.ItemData)
                InventoryTweaksPlugin.Incoming = (ItemDrop.ItemData)__args[0];
            else if (__args[0] is string && ObjectDB.instance)
            {
                // A name-based add has no ItemData yet, so one is built from the prefab. Arguments
                // 1 to 5 are read as stack, quality, variant, crafter id and crafter name, so the
                // pin rules can judge it like any other item.
                var prefab = ObjectDB.instance.GetItemPrefab((string)__args[0]);
                // An unknown name or a prefab without an ItemDrop leaves Incoming null.
                if (!prefab || !prefab.GetComponent<ItemDrop>()) return;
                var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = (int)__args[1];
                data.m_quality = (int)__args[2];
                data.m_variant = (int)__args[3];
                data.m_crafterID = (long)__args[4];
                data.m_crafterName = (string)__args[5];
                data.m_worldLevel = Game.m_worldLevel;
                InventoryTweaksPlugin.Incoming = data;
            }
        }

        private static Exception Finalizer(Exception __exception, ItemDrop.ItemData __state)
        {
            InventoryTweaksPlugin.Incoming = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    internal static class EmptySlotPatch
    {
        private static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            // The item from CurrentUpgrade keeps its own cell when that cell is empty and the
            // incoming item has the same prefab, so it goes back where it was instead of into a
            // searched slot.
            if (!InventoryTweaksPlugin.HasPins(__instance)) return true;
            var current = InventoryTweaksPlugin.CurrentUpgrade();
            if (current != null && __instance.GetItemAt(current.m_gridPos.x, current.m_gridPos.y) == null &&
                InventoryTweaksPlugin.Prefab(current) == InventoryTweaksPlugin.Prefab(InventoryTweaksPlugin.Incoming))
            {
                __result = current.m_gridPos;
                return false;
            }
            // Otherwise Rules.FindEmpty chooses the cell from the inventory layout, the pins, the
            // grid size, the search direction and the incoming item. The original search is always
            // skipped once pins exist.
            var slot = Rules.FindEmpty(InventoryTweaksPlugin.Describe(__instance), InventoryTweaksPlugin.Pins,
                __instance.GetWidth(), __instance.GetHeight(), topFirst, InventoryTweaksPlugin.Describe(InventoryTweaksPlugin.Incoming));
            __result = new Vector2i(slot.Item1, slot.Item2);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
    internal static class FreeStackPatch
    {
        private static bool Prefix(Inventory __instance, ref ItemDrop.ItemData __result)
        {
            // Without a published Incoming item there is nothing to match against, so the vanilla
            // search runs.
            if (!InventoryTweaksPlugin.HasPins(__instance) || InventoryTweaksPlugin.Incoming == null) return true;
            var incoming = InventoryTweaksPlugin.Describe(InventoryTweaksPlugin.Incoming);
            // The candidates are non-full stacks of the same kind that are allowed at their own
            // cell. Cells whose pin matches the item sort first, because the descending order puts
            // true before false, and ties go to the lowest row and then the lowest column.
            __result = __instance.GetAllItems()
                .Where(i => i.m_stack < i.m_shared.m_maxStackSize && Rules.SameStack(InventoryTweaksPlugin.Describe(i), incoming) &&
                    InventoryTweaksPlugin.Allows(__instance, InventoryTweaksPlugin.Incoming, i.m_gridPos.x, i.m_gridPos.y))
                .OrderByDescending(i =>
                {
                    var pin = Rules.PinAt(InventoryTweaksPlugin.Pins, i.m_gridPos.x, i.m_gridPos.y);
                    return pin != null && pin.Matches(incoming);
                })
                .ThenBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .FirstOrDefault();

            // An unpinned stack is dropped when a matching, in-bounds pinned cell is still empty.
            // For example, with a half stack at (3,0) and an empty pin for that item at (0,2), the
            // result is null, so the add does not top up (3,0) while the pinned cell is free.
            if (__result != null && Rules.PinAt(InventoryTweaksPlugin.Pins, __result.m_gridPos.x,
                    __result.m_gridPos.y) == null &&
                InventoryTweaksPlugin.Pins.Any(p => Rules.InBounds(p, __instance.GetWidth(), __instance.GetHeight()) &&
                    p.Matches(incoming) && __instance.GetItemAt(p.x, p.y) == null))
                __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] {typeof(ItemDrop.ItemData), typeof(Vector2i)})]
    internal static class ExplicitSlotPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            // This check runs even when the inventory has no pins, and placement is left to
            // InventoryTweaksPlugin.Allows.
            if (InventoryTweaksPlugin.Allows(__instance, item, pos.x, pos.y)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] {typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)})]
    internal static class PositionedAddPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool __result)
        {
            if (!InventoryTweaksPlugin.HasPins(__instance)) return true;
            var current = __instance.GetItemAt(x, y);
            // The add goes ahead only when the item may sit at (x, y) and that cell is either
            // empty or holds a stack the item can join.
            if (InventoryTweaksPlugin.Allows(__instance, item, x, y) &&
                (current == null || Rules.SameStack(InventoryTweaksPlugin.Describe(current), InventoryTweaksPlugin.Describe(item))))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] {typeof(ItemDrop.ItemData), typeof(int)})]
    internal static class CapacityPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // Pickup filtering applies only to the local inventory and refuses the item before any
            // pin logic runs.
            if (InventoryTweaksPlugin.IsLocal(__instance) && InventoryTweaksPlugin.IsPickupFiltered(item))
            {
                __result = false;
                return false;
            }
            if (!InventoryTweaksPlugin.HasPins(__instance)) return true;
            // A stack of zero or less means the item's own m_stack. For example, with stack 0,
            // m_stack 20 and a Rules.Capacity of 15, the result is false.
            __result = Rules.Capacity(InventoryTweaksPlugin.Describe(__instance), InventoryTweaksPlugin.Pins,
                __instance.GetWidth(), __instance.GetHeight(), InventoryTweaksPlugin.Describe(item)) >= (stack <= 0 ? item.m_stack : stack);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    internal static class EmptyCountPatch
    {
        private static void Postfix(Inventory __instance, ref int __result)
        {
            if (!InventoryTweaksPlugin.HasPins(__instance)) return;
            if (!InventoryTweaksPlugin.StrictAutoPickup.Value) return;
            // Under strict auto pickup, empty in-bounds pinned cells are not counted as free. With
            // 5 empty slots of which 3 are empty pins the result is 2, and the Math.Max keeps 1
            // minus 3 at 0.
            int blocked = InventoryTweaksPlugin.Pins.Count(p => Rules.InBounds(p, __instance.GetWidth(), __instance.GetHeight()) &&
                __instance.GetItemAt(p.x, p.y) == null);
            __result = Math.Max(0, __result - blocked);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    internal static class HaveEmptyPatch
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            // The flag is recomputed from GetEmptySlots, so it follows the reduced count that
            // EmptyCountPatch produces.
            if (InventoryTweaksPlugin.HasPins(__instance)) __result = __instance.GetEmptySlots() > 0;
        }
    }

    internal static class DropGuard
    {
        /// <summary>
        /// This decides whether a drag of amount units of item may land on pos in the grid's
        /// inventory. It returns true for an empty target cell or the dragged item's own cell.
        /// </summary>
        internal static bool Allows(InventoryGrid grid, Inventory source, ItemDrop.ItemData item, int amount, Vector2i pos)
        {
            var inventory = grid.GetInventory();
            if (!InventoryTweaksPlugin.AllowsManual(inventory, item, pos.x, pos.y)) return false;
            var current = inventory.GetItemAt(pos.x, pos.y);
            if (current == null || current == item) return true;
            // When the target holds a different item that cannot take this one as a stack (another
            // name, another quality of a multi-quality item, or a max stack of 1) and the whole
            // stack is moving, the two items swap. The displaced item must then be allowed at the
            // dragged item's old cell in the source.
            if (!(current.m_shared.m_name == item.m_shared.m_name &&
                    !((item.m_shared.m_maxQuality > 1 && current.m_quality != item.m_quality) || current.m_shared.m_maxStackSize == 1)) &&
                item.m_stack == amount) return InventoryTweaksPlugin.AllowsManual(source, current, item.m_gridPos.x, item.m_gridPos.y);
            // A merge or a partial move needs a matching stack only when the target inventory has
            // pins.
            return !InventoryTweaksPlugin.HasPins(inventory) ||
                Rules.SameStack(InventoryTweaksPlugin.Describe(current), InventoryTweaksPlugin.Describe(item));
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class DropPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, Vector2i pos, ref bool __result, out int __state)
        {
            // ManualDepth is raised only while an allowed drop runs and is restored in Finalizer,
            // so nested drops and exceptions cannot leave it raised.
            __state = InventoryTweaksPlugin.ManualDepth;
            if (!DropGuard.Allows(__instance, fromInventory, item, amount, pos))
            {
                __result = false;
                return false;
            }
            InventoryTweaksPlugin.ManualDepth++;
            return true;
        }

        private static Exception Finalizer(Exception __exception, int __state)
        {
            InventoryTweaksPlugin.ManualDepth = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class SelectionPatch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos,
            ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, int ___m_dragAmount)
        {
            // Clicks with no item being dragged pass through. A rejected drop shows a notice and
            // skips the original handler, so the item stays on the cursor.
            if (___m_dragItem == null || DropGuard.Allows(grid, ___m_dragInventory, ___m_dragItem, ___m_dragAmount, pos)) return true;
            InventoryTweaksPlugin.Notify(ModText.CannotPlace);
            return false;
        }
    }

}
