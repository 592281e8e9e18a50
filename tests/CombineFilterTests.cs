/*
 * Drives the Combine button, the automatic combine toggle and the Ctrl+middle-click pickup filter
 * through a Session, then checks the pure rules underneath: Rules.Consolidate,
 * PinLayoutPlanner.Plan and PickupFilterRules.TryDropAndAdd. The Session tests compare printed
 * text from "show inventory" and "show ui". Each assertion therefore depends on the commands run
 * before it in the same game. The rule tests build ItemState rows with the local Item helper and
 * compare the per-item counts or target cells that come back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace InventoryTweaks.Tests;

public class CombineFilterTests
{
    [Fact]
    public void CombineMergesStacksMovesPinnedItemsHomeAndCanRunByItself()
    {
        var game = new Session();
        game.Run("start", "give Wood 20 0 0", "give Wood 20 3 1", "inventory");
        // Two Wood stacks of 20 sit at 0,0 and 3,1. Combine folds the second into the first, which
        // frees one slot and moves nothing.
        Assert.Contains("message: Slots freed: 1. Items moved: 0", game.Run("click InventoryTweaks_Combine"));
        Assert.Contains("0,0 Wood x40", game.Run("show inventory"));
        // With a single 40 stack there is nothing left to do, so a second click reports the empty
        // case instead of zero counts.
        Assert.Contains("message: No stacks to combine or available item moves.", game.Run("click InventoryTweaks_Combine"));
        // Pinning 0,0 and dragging the Wood to 5,2 leaves the pinned cell empty. The next Combine
        // moves the stack home without freeing a slot.
        game.Run("middle 0 0", "drag 0 0 5 2");
        Assert.Contains("message: Slots freed: 0. Items moved: 1", game.Run("click InventoryTweaks_Combine"));
        Assert.Contains("0,0 Wood x40", game.Run("show inventory"));

        // The button label shows the current mode. One click gives "M", and under it picked-up
        // Stone is only added onto the 1,1 stack, so 1,1 holds 15 and 2,1 holds 10.
        Assert.Contains("button InventoryTweaks_AutomaticCombine \"M\"", game.Run("click InventoryTweaks_AutomaticCombine", "show ui"));
        // X and Z must be given together, so a single coordinate is a usage error.
        Assert.Contains("error: usage: ground PREFAB COUNT [X Z]", game.Run("ground Stone 5 3"));
        game.Run("give Stone 10 1 1", "give Stone 10 2 1", "ground Stone 5", "wait 1");
        var shown = game.Run("show inventory");
        Assert.Contains("1,1 Stone x15", shown);
        Assert.Contains("2,1 Stone x10", shown);
        // A second click gives "A". The next pickup of 5 then also merges the stacks: 15 + 10 + 5
        // = 30 at 1,1, and 2,1 is emptied.
        Assert.Contains("button InventoryTweaks_AutomaticCombine \"A\"", game.Run("click InventoryTweaks_AutomaticCombine", "show ui"));
        game.Run("ground Stone 5", "wait 1");
        shown = game.Run("show inventory");
        Assert.Contains("1,1 Stone x30", shown);
        Assert.DoesNotContain("2,1", shown);
    }

    [Fact]
    public void CtrlMiddleClickFiltersAnItemUntilItsIconIsClicked()
    {
        var game = new Session();
        game.Run("start", "give Wood 10", "give Stone 5", "inventory");
        var hints = "text InventoryTweaks_ControlHints";
        Assert.Contains(hints, game.Run("show ui"));
        // Ctrl+middle-click on the Stone at 1,0 filters Stone. The stack leaves the inventory and
        // lies on the ground as a drop of 5.
        game.Run("ctrl-middle 1 0", "wait 1");
        var shown = game.Run("show inventory");
        Assert.Contains("filter Stone", shown);
        Assert.DoesNotContain("Stone x", shown);
        // The d && check uses Unity's bool conversion, so destroyed drops left in s_instances are
        // skipped.
        Assert.Contains(ItemDrop.s_instances, d => d && d.m_itemData.m_dropPrefab.name == "Stone" && d.m_itemData.m_stack == 5);
        var ui = game.Run("show ui");
        Assert.Contains("button Filtered_Stone", ui);
        // While any filter is listed, the control hints text is not shown.
        Assert.DoesNotContain(hints, ui);

        // The visibility button only hides the Filtered_ icons and relabels itself. The filter
        // stays in effect, so the Stone is still not picked up.
        ui = game.Run("click InventoryTweaks_FilterVisibility", "wait 1", "show ui");
        Assert.DoesNotContain("Filtered_Stone", ui);
        Assert.Contains("\"Show filter\"", ui);
        Assert.DoesNotContain("Stone x", game.Run("show inventory"));
        Assert.Contains("button Filtered_Stone", game.Run("click InventoryTweaks_FilterVisibility", "show ui"));

        // Clicking the icon removes the filter. The Stone lying nearby is then picked up again
        // into its old cell 1,0.
        game.Run("click Filtered_Stone", "wait 1");
        shown = game.Run("show inventory");
        Assert.Contains("1,0 Stone x5", shown);
        Assert.DoesNotContain("filter", shown);
        Assert.Contains(hints, game.Run("show ui"));
        // Ctrl+middle-click on the empty cell 7,3 leaves the inventory text unchanged.
        game.Run("ctrl-middle 7 3");
        Assert.Equal(shown, game.Run("show inventory"));
    }

    /// <summary>
    /// Items built here all lie in row 0, with quality 1 and a default max stack of 50.
    /// </summary>
    static ItemState Item(string prefab, int x, int count, int max = 50) =>
        new ItemState { Prefab = prefab, X = x, Count = count, Max = max, Quality = 1 };

    [Fact]
    public void ConsolidateFillsPinnedThenEquippedAmmoFirst()
    {
        var pins = new List<SlotPin> { new SlotPin { x = 3, y = 0, prefab = "Wood" } };
        // The pinned Wood at 3,0 is filled to 50 first. Its 40 missing units come from all 30 at
        // x=1 and 10 of the 40 at x=0, giving 30, 0, 50.
        Assert.Equal(new[] { 30, 0, 50 }, Rules.Consolidate(new[] { Item("Wood", 0, 40), Item("Wood", 1, 30), Item("Wood", 3, 10) }, pins));
        var arrows = new[] { Item("ArrowWood", 0, 60, 100), Item("ArrowWood", 5, 60, 100) };
        foreach (var a in arrows) a.IsAmmo = true;
        arrows[1].Equipped = true;
        // Two arrow stacks of 60 with max 100. The equipped one is filled to 100 and the other
        // keeps 20.
        Assert.Equal(new[] { 20, 100 }, Rules.Consolidate(arrows, new List<SlotPin>()));
    }

    [Theory]
    [InlineData("crafter")]
    [InlineData("name")]
    [InlineData("quality")]
    [InlineData("variant")]
    [InlineData("data")]
    public void ConsolidateNeverMergesDifferentStacks(string differs)
    {
        // Each row changes exactly one property of the second stack. Consolidate must then leave
        // both stacks at 10.
        var items = new[] { Item("Wood", 0, 10), Item("Wood", 1, 10) };
        var other = items[1];
        if (differs == "crafter") other.CrafterId = 5;
        if (differs == "name") other.CrafterName = "Tester";
        if (differs == "quality") other.Quality = 2;
        if (differs == "variant") other.Variant = 1;
        if (differs == "data") other.Data["key"] = "value";
        Assert.Equal(new[] { 10, 10 }, Rules.Consolidate(items, new List<SlotPin>()));
    }

    [Fact]
    public void PlannerMovesPinnedItemsHomeAndOccupantsToFreeCells()
    {
        var pins = new List<SlotPin> { new SlotPin { x = 0, y = 0, prefab = "Wood" }, new SlotPin { x = 1, y = 0, prefab = "Coal" } };
        var items = new[] { Item("Stone", 0, 5), Item("Wood", 3, 5) };
        // Pins are Wood at 0,0 and Coal at 1,0 in a 4x1 grid. The Stone blocking Wood's cell goes
        // to 2,0, skipping the empty but Coal-pinned 1,0, and the Wood at 3,0 goes home to 0,0.
        Assert.Equal(new[] { Tuple.Create(2, 0), Tuple.Create(0, 0) }, PinLayoutPlanner.Plan(items, new[] { 5, 5 }, pins, 4, 1));
        Assert.Equal(new[] { Tuple.Create(0, 0), Tuple.Create(0, 0) }, PinLayoutPlanner.Plan(new[] { Item("Stone", 0, 5), Item("Wood", 0, 5) }, new[] { 5, 5 }, pins, 4, 1));
    }

    [Theory]
    [InlineData(true, true, 1)]
    [InlineData(false, false, 0)]
    public void FilterEntryIsTakenOutWhenTheDropFails(bool drops, bool result, int entries)
    {
        var filters = new List<PickupFilterEntry>();
        // The entry is added and the drop callback is run. When the callback returns false, the
        // entry is taken out again and the call returns false.
        Assert.Equal(result, PickupFilterRules.TryDropAndAdd(filters, new PickupFilterEntry { prefab = "Stone" }, () => drops));
        Assert.Equal(entries, filters.Count);
        filters.Add(new PickupFilterEntry { prefab = "Wood" });
        // A failed drop only takes out its own entry, so the Wood entry that was already listed
        // survives.
        PickupFilterRules.TryDropAndAdd(filters, new PickupFilterEntry { prefab = "Wood" }, () => false);
        Assert.Contains(filters, f => f.prefab == "Wood");
        // An exception from the callback propagates, and the Coal entry it added is not left
        // behind.
        Assert.Throws<InvalidOperationException>(() => PickupFilterRules.TryDropAndAdd(filters, new PickupFilterEntry { prefab = "Coal" }, () => throw new InvalidOperationException()));
        Assert.DoesNotContain(filters, f => f.prefab == "Coal");
    }
}
