/*
 * Decides when inventory transfers must wait. MultiUserPending asks the MultiUserChest plugin, via
 * reflection, whether any slot of an inventory is reserved. PlayerBusy combines that with this
 * mod's own busy flags and an optional external hook. The patch blocks native StackAll out of the
 * local player's inventory while either side is busy.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;

namespace InventoryTweaks;

internal static class TransferGuard
{
    /// <summary>
    /// Looked up on first use and then cached.
    /// </summary>
    private static MethodInfo? getBlock, anyBlocked;
    private static bool warned;
    internal static Func<bool>? AdditionalBusy;

    internal static bool MultiUserPending(Inventory? inventory)
    {
        // Without the plugin, or with no inventory, nothing counts as reserved.
        if (inventory == null || !Chainloader.PluginInfos.ContainsKey("com.maxsch.valheim.MultiUserChest")) return false;
        // Any reflection failure is treated as reserved, pausing transfers; the warning is logged
        // only once.
        try
        {
            if (getBlock == null)
            {
                var type = Chainloader.PluginInfos["com.maxsch.valheim.MultiUserChest"].Instance!.GetType().Assembly.GetType("MultiUserChest.InventoryBlock", true)!;
                getBlock = type.GetMethod("Get", new[] { typeof(Inventory) })!;
                anyBlocked = type.GetMethod("IsAnySlotBlocked", Type.EmptyTypes)!;
            }
            return (bool)anyBlocked!.Invoke(getBlock!.Invoke(null, new object[] { inventory }), null)!;
        }
        catch (Exception ex) { if (!warned) { warned = true; InventoryTweaksPlugin.Instance.LogWarning("Cannot read MultiUserChest reservations; transfers paused: " + ex.Message); } return true; }
    }

    /// <summary>
    /// AdditionalBusy is consulted only when some code has assigned it.
    /// </summary>
    internal static bool PlayerBusy() => (AdditionalBusy != null && AdditionalBusy())
        || SharedChestTransfer.Active || CraftWithdrawal.Busy
        || (Player.m_localPlayer != null && MultiUserPending(Player.m_localPlayer.GetInventory()));
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll), new[] { typeof(Inventory), typeof(bool) })]
internal static class TransferBusyPatch
{
    // Runs ahead of other prefixes so a blocked transfer stops before them.
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Inventory __instance, Inventory fromInventory, ref int __result)
    {
        // Only transfers from a local inventory are checked. Both the player side and the
        // receiving inventory's reservations count, and a blocked call reports 0 items moved.
        if (!InventoryTweaksPlugin.IsLocal(fromInventory) || (!TransferGuard.PlayerBusy() && !TransferGuard.MultiUserPending(__instance))) return true;
        __result = 0;
        InventoryTweaksPlugin.Notify(ModText.TransferBusy);
        return false;
    }
}
