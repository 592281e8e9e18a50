/*
 * Pickups by the local player are counted before and after the call. A rise in the item count
 * queues a combine pass, and during auto pickup filtered items are refused outright. Pins are
 * saved before the player is saved, local inventory grids get their display updated after each
 * refresh, and a GUI button is created on Awake and UpdateInventory while its visibility is
 * updated on Show, UpdateContainer and CloseContainer.
 */
using HarmonyLib;
using UnityEngine;

namespace InventoryTweaks
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup), new[] {typeof(GameObject), typeof(bool), typeof(bool)})]
    internal static class PickupPatch
    {
        private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result, out int __state)
        {
            // A value of -1 marks a humanoid other than the local player, and Postfix ignores that
            // case.
            __state = __instance == Player.m_localPlayer ? __instance.GetInventory().NrOfItemsIncludingStacks() : -1;
            // Filtering applies only while AutoPickupDepth is positive, so other pickups by the
            // local player always go through.
            if (__state >= 0 && InventoryTweaksPlugin.AutoPickupDepth > 0)
            {
                var item = go ? go.GetComponent<ItemDrop>() : null;
                if (item && InventoryTweaksPlugin.IsPickupFiltered(item.m_itemData))
                {
                    __result = false;
                    return false;
                }
            }
            return true;
        }

        private static void Postfix(Humanoid __instance, int __state)
        {
            // The counts include stacks, so picking up 5 arrows that merge into an existing stack
            // still raises the total and queues a combine.
            if (__state >= 0 && __instance == Player.m_localPlayer && __instance.GetInventory().NrOfItemsIncludingStacks() > __state)
                InventoryTweaksPlugin.QueuePickupCombine();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    internal static class CharacterSavePatch
    {
        private static void Prefix(Player __instance)
        {
            // Pins are written only when EnsurePins returns true.
            if (__instance == Player.m_localPlayer && InventoryTweaksPlugin.EnsurePins())
                InventoryTweaksPlugin.SavePins();
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
    internal static class GridPatch
    {
        private static void Postfix(InventoryGrid __instance, Inventory inventory,
            System.Collections.Generic.List<InventoryElement> ___m_elements)
        {
            // Grids that show other inventories, such as containers, are left unchanged.
            if (InventoryTweaksPlugin.IsLocal(inventory)) InventoryUi.UpdateGrid(__instance, ___m_elements);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class GuiAwakePatch
    {
        private static void Postfix(InventoryGui __instance) => InventoryUi.EnsureButton(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
    internal static class GuiUpdatePatch
    {
        private static void Postfix(InventoryGui __instance) => InventoryUi.EnsureButton(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class GuiShowVisibilityPatch
    {
        private static void Postfix(InventoryGui __instance) => InventoryUi.UpdateVisibility(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    internal static class GuiContainerVisibilityPatch
    {
        private static void Postfix(InventoryGui __instance) => InventoryUi.UpdateVisibility(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
    internal static class GuiCloseContainerVisibilityPatch
    {
        private static void Postfix(InventoryGui __instance) => InventoryUi.UpdateVisibility(__instance);
    }
}
