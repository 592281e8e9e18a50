/*
 * During a StackAll that moves items from a local inventory into a different inventory, the source
 * and target are recorded in a thread-static context. While that context is set, AddItem on the
 * target refuses any item still held by the source when the pins protect it from bulk transfer.
 */
using System;
using HarmonyLib;

namespace InventoryTweaks
{
    internal sealed class BulkTransferContext
    {
        internal Inventory Source;
        internal Inventory Target;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll), new[] {typeof(Inventory), typeof(bool)})]
    internal static class BulkTransferContextPatch
    {
        [ThreadStatic]
        internal static BulkTransferContext Current;

        internal static void Prefix(Inventory __instance, Inventory fromInventory, out BulkTransferContext __state)
        {
            // The previous context is kept in __state and put back by Finalizer, even on an
            // exception, so a nested StackAll cannot leave a stale context behind.
            __state = Current;
            Current = InventoryTweaksPlugin.IsLocal(fromInventory) && __instance != fromInventory
                ? new BulkTransferContext {Source = fromInventory, Target = __instance} : null;
        }

        internal static Exception Finalizer(Exception __exception, BulkTransferContext __state)
        {
            Current = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] {typeof(ItemDrop.ItemData)})]
    internal static class PinnedBulkTransferPatch
    {
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            var context = BulkTransferContextPatch.Current;
            if (context == null || item == null || __instance != context.Target || !context.Source.ContainsItem(item) ||
                !InventoryTweaksPlugin.HasPins(context.Source) ||
                !Rules.ProtectsFromBulkTransfer(InventoryTweaksPlugin.Pins, InventoryTweaksPlugin.Describe(item)))
                return true;
            // Reporting failure and skipping the original leaves the pinned item in the source
            // while StackAll carries on with the rest.
            __result = false;
            return false;
        }
    }
}
