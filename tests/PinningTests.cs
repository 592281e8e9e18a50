/*
 * Tests slot pinning end to end through Session and at the rule level. Pinned starts a game with
 * Wood at 0,0 and Stone at 1,0 and pins 0,0 by middle-click; the scenario tests build on it. The
 * rule tests set the static flags Rules.StrictAutomaticPlacement and Rules.MatchCraftedQuality and
 * restore them in finally, because later tests share them. The PinCodec and PinFileStore tests
 * cover refusing invalid documents and choosing between the saved file, its .bak backup and a
 * document passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace InventoryTweaks.Tests;

public class PinningTests
{
    static Session Pinned()
    {
        var game = new Session();
        game.Run("start", "give Wood 10", "give Stone 5", "inventory", "middle 0 0");
        return game;
    }

    [Fact]
    public void MiddleClickPinsShowsGhostUnpinsAndSurvivesRelog()
    {
        var game = Pinned();
        // The tip gives the pinned prefab, then the slot's current content.
        Assert.Contains("slot 0,0 lock border tip: Wood / Wood x10", game.Run("show ui"));
        Assert.Contains("pin 0,0 Wood", game.Run("show inventory"));
        game.Run("drag 0 0 5 2");
        // With the Wood dragged away, the empty pinned cell shows a ghost of the pinned item.
        Assert.Contains("slot 0,0 lock border ghost tip: Wood", game.Run("show ui"));
        // a gray copy, not the icon itself (the plug-in's fallback)
        Assert.NotSame(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.GetIcon(), InventoryGui.instance.m_playerGrid.GetElement(0, 0).m_icon.sprite);
        // After relog both pins are read back from the JSON file under the pins folder.
        game.Run("middle 1 0", "relog");
        var shown = game.Run("show inventory");
        Assert.Contains("pin 0,0 Wood", shown);
        Assert.Contains("pin 1,0 Stone", shown);
        var file = Directory.GetFiles(Path.Combine(game.Data, "BepInEx", "config", "InventoryTweaks", "pins"), "*.json").Single();
        Assert.Contains("\"prefab\":\"Stone\"", File.ReadAllText(file));
        // Middle-clicking a pinned cell unpins it. Middle-clicking the empty 7,3 pins nothing.
        game.Run("inventory", "middle 0 0", "middle 7 3");
        shown = game.Run("show inventory");
        Assert.DoesNotContain("pin 0,0", shown);
        Assert.DoesNotContain("7,3", shown);
        Assert.Contains("pin 1,0 Stone", shown);
    }

    [Fact]
    public void PinnedSlotsTakeTheirItemsAndStrictOrFreeDecidesForOthers()
    {
        var game = Pinned();
        // The picked-up Wood goes to the pinned 0,0: 10 + 7 = 17. Resin skips the pinned cell and
        // the Stone at 1,0 and lands at 2,0.
        game.Run("drag 0 0 5 2", "give Resin 3", "ground Wood 7", "wait 1");
        var shown = game.Run("show inventory");
        Assert.Contains("0,0 Wood x17", shown);
        Assert.Contains("2,0 Resin x3", shown);
        // Strict: with every other cell full there is no room for Coal
        game.Run("drag 0 0 6 2", "give Stone 1445");
        // In Strict mode the empty pinned cell is closed to Coal, so the give fails.
        Assert.Contains("error: no room for all of the Coal", game.Run("give Coal 3"));
        // Free mode lets the Coal into the pinned cell, and the slot is then marked as a mismatch.
        Assert.Contains("button InventoryTweaks_Mode \"Free\"", game.Run("click InventoryTweaks_Mode", "show ui"));
        game.Run("give Coal 3");
        Assert.Contains("0,0 Coal x3", game.Run("show inventory"));
        Assert.Contains("slot 0,0 lock border mismatch tip: Coal", game.Run("show ui"));

        var crafter = new Session();
        // The first Club lands at 1,0, which is then pinned and emptied by the drag. The second
        // Club goes back into the pinned 1,0, and the first stays at 5,2.
        crafter.Run("start", "give Wood 50", "station workbench bench 1 1", "use bench", "craft Club", "middle 1 0", "drag 1 0 5 2", "craft Club");
        shown = crafter.Run("show inventory");
        Assert.Contains("1,0 Club x1 crafter Tester", shown);
        Assert.Contains("5,2 Club x1 crafter Tester", shown);
    }

    [Theory]
    [InlineData(false, "0,0 Wood x10", "message: These items cannot be stacked, or the slot is pinned")]
    [InlineData(true, "0,0 Stone x5", "pin 0,0 Wood")]
    public void ManualPlacementIntoAnotherPinnedSlotFollowsTheSetting(bool allow, string expected, string printed)
    {
        var game = Pinned();
        game.Run("drag 0 0 5 2", "config Pinning AllowManualPlacementIntoOtherPinnedSlots " + allow.ToString().ToLowerInvariant(), "wait 1");
        // The Stone is dragged onto the empty cell pinned for Wood. When the setting is off it
        // stays at 1,0 with a message; when on, it moves. In both cases the pin is kept.
        var shown = game.Run("drag 1 0 0 0", "show inventory");
        Assert.Contains(allow ? expected : "1,0 Stone x5", shown);
        Assert.Contains(printed, shown);
        Assert.Contains("pin 0,0 Wood", shown);
    }

    [Fact]
    public void ResetClearsPinsAndFilter()
    {
        var game = Pinned();
        // Stone is filtered first so that Reset has both pins and a filter to clear; the relog
        // shows neither comes back.
        game.Run("ctrl-middle 1 0");
        Assert.Contains("filter Stone", game.Run("show inventory"));
        Assert.Contains("message: Slot bindings and the automatic pickup filter for this character have been reset.", game.Run("click InventoryTweaks_Reset"));
        var shown = game.Run("show inventory", "relog", "show inventory");
        Assert.DoesNotContain("pin ", shown);
        Assert.DoesNotContain("filter ", shown);
    }

    [Fact]
    public void BorderButtonHidesBordersAndKeepsLocks()
    {
        var game = Pinned();
        // The first click hides the border but keeps the lock. The second click brings the border
        // back.
        Assert.Contains("slot 0,0 lock tip:", game.Run("click InventoryTweaks_PinBorder", "show ui"));
        Assert.Contains("slot 0,0 lock border tip:", game.Run("click InventoryTweaks_PinBorder", "show ui"));
    }

    /// <summary>
    /// Default count is 10 with max 50, so one Wood item leaves 40 room in its cell.
    /// </summary>
    static ItemState Item(string prefab, int x = 0, int y = 0, int count = 10, int max = 50) =>
        new ItemState { Prefab = prefab, X = x, Y = y, Count = count, Max = max, Quality = 1 };

    [Theory]
    [InlineData(true, 1, 50)]
    [InlineData(false, 0, 100)]
    public void StrictKeepsOtherItemsOutOfPinnedCells(bool strict, int otherX, long otherRoom)
    {
        var pins = new List<SlotPin> { new SlotPin { x = 0, y = 0, prefab = "Wood" } };
        var none = new List<ItemState>();
        Rules.StrictAutomaticPlacement = strict;
        try
        {
            Assert.False(Rules.Allows(pins, 0, 0, Item("Stone")));
            Assert.True(Rules.Allows(pins, 0, 0, Item("Wood")) && Rules.Allows(pins, 1, 0, Item("Stone")));
            // Grid 2x2 with Stone at 0,1 and a Wood pin at 0,0. Wood is placed in its pinned cell.
            Assert.Equal(Tuple.Create(0, 0), Rules.FindEmpty(new[] { Item("Stone", 0, 1) }, pins, 2, 2, false, Item("Wood")));
            // With 0,1 and 1,1 full, Coal gets 1,0 in Strict mode but the pinned 0,0 in Free mode.
            Assert.Equal(Tuple.Create(otherX, 0), Rules.FindEmpty(new[] { Item("Stone", 0, 1), Item("Stone", 1, 1) }, pins, 2, 2, false, Item("Coal")));
            // In a 2x1 grid, Stone fits only in 1,0 (50) when strict, and in both cells (100) when
            // free.
            Assert.Equal(otherRoom, Rules.Capacity(none, pins, 2, 1, Item("Stone")));
            // Wood may use both cells in either mode: 2 x 50 minus the 10 already held = 90.
            Assert.Equal(90, Rules.Capacity(new[] { Item("Wood") }, pins, 2, 1, Item("Wood")));
        }
        finally { Rules.StrictAutomaticPlacement = true; }
    }

    /// <summary>
    /// Creator is compared only when matchCreator is set. Nonzero ids are compared, so 5 vs 9 fails
    /// even with equal names; with ids of 0 the names decide. Quality is compared only when
    /// MatchCraftedQuality is on.
    /// </summary>
    [Theory]
    [InlineData(false, 5, "A", 9, "B", 2, 1, true, true)]
    [InlineData(true, 5, "A", 5, "B", 2, 2, true, true)]
    [InlineData(true, 5, "A", 9, "A", 2, 2, true, false)]
    [InlineData(true, 0, "A", 0, "A", 1, 1, true, true)]
    [InlineData(true, 0, "A", 0, "B", 1, 1, true, false)]
    [InlineData(true, 5, "A", 5, "A", 2, 1, true, false)]
    [InlineData(true, 5, "A", 5, "A", 2, 1, false, true)]
    public void PinMatchesCreatorAndQuality(bool byCreator, long pinId, string pinName, long itemId, string itemName, int pinQuality, int itemQuality, bool matchQuality, bool expected)
    {
        var pin = new SlotPin { prefab = "Club", matchCreator = byCreator, crafterId = pinId, crafterName = pinName, quality = pinQuality };
        var item = new ItemState { Prefab = "Club", CrafterId = itemId, CrafterName = itemName, Quality = itemQuality };
        Rules.MatchCraftedQuality = matchQuality;
        try
        {
            Assert.Equal(expected, pin.Matches(item));
            item.Prefab = "Wood";
            Assert.False(pin.Matches(item));
        }
        finally { Rules.MatchCraftedQuality = false; }
    }

    /// <summary>
    /// Builds a serialized document with the given timestamp and one pin at 1,2.
    /// </summary>
    static string Doc(long ticks, string prefab) => PinCodec.Serialize(new PinDocument { updatedUtcTicks = ticks, pins = { new SlotPin { x = 1, y = 2, prefab = prefab } } });

    /// <summary>
    /// Each row breaks one rule: wrong or missing version, negative cell, two pins in one cell,
    /// duplicate filter, filter without a prefab, or text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":2}")]
    [InlineData("{\"pins\":[]}")]
    [InlineData("{\"version\":1,\"pins\":[{\"x\":-1,\"y\":0,\"prefab\":\"Wood\"}]}")]
    [InlineData("{\"version\":1,\"pins\":[{\"x\":0,\"y\":0,\"prefab\":\"Wood\"},{\"x\":0,\"y\":0,\"prefab\":\"Stone\"}]}")]
    [InlineData("{\"version\":1,\"filters\":[{\"prefab\":\"Wood\"},{\"prefab\":\"Wood\"}]}")]
    [InlineData("{\"version\":1,\"filters\":[{\"variant\":1}]}")]
    [InlineData("not json")]
    public void InvalidDocumentsAreRefused(string json)
    {
        Assert.ThrowsAny<Exception>(() => PinCodec.Deserialize(json));
        var store = new PinFileStore(Path.Combine(Path.GetTempPath(), "pins-" + Guid.NewGuid().ToString("N")));
        // Save refuses the same documents and writes no file.
        Assert.ThrowsAny<Exception>(() => store.Save(7, json));
        Assert.False(File.Exists(store.FilePath(7)));
    }

    [Fact]
    public void FileStoreTakesTheNewerDocumentAndFallsBackToTheBackup()
    {
        var store = new PinFileStore(Path.Combine(Path.GetTempPath(), "pins-" + Guid.NewGuid().ToString("N")));
        // With no file and no document passed in, Load returns an empty pin list.
        Assert.Empty(store.Load(7, null).pins);
        store.Save(7, Doc(10, "Wood"));
        // The passed document wins when its ticks (20) are newer than the file's (10), and loses
        // at 5.
        Assert.Equal("Stone", store.Load(7, Doc(20, "Stone")).pins[0].prefab);
        Assert.Equal("Wood", store.Load(7, Doc(5, "Stone")).pins[0].prefab);
        store.Save(7, Doc(30, "Coal"));
        Assert.Equal("Coal", store.Load(7, null).pins[0].prefab);
        // After the second save the main file is broken. Load then restores the Wood document, pin
        // at 1,2, from the backup.
        File.WriteAllText(store.FilePath(7), "{broken");
        var restored = store.Load(7, null);
        Assert.Equal("Wood", restored.pins[0].prefab);
        Assert.Equal(Tuple.Create(1, 2), Tuple.Create(restored.pins[0].x, restored.pins[0].y));
        File.WriteAllText(store.FilePath(7) + ".bak", "{broken");
        // When the backup is broken too, Load throws rather than returning an empty list.
        Assert.Throws<InvalidDataException>(() => store.Load(7, null));
    }
}
