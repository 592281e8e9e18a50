/*
 * Covers crafting and building with resources from chests near the player. The Mode button
 * switches between "Inventory" and "Chests". CraftResources totals requirements and consumes from
 * CraftWithdrawal.Cache. Settings keys are stored per character, per station and for building, and
 * a withdrawal RPC is replayed against a chest owned by another peer. World builds the shared
 * scene: a peer, a workbench, chest "a" with 20 Wood (owned by the peer when at is "@Bob") and the
 * opened bench.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace InventoryTweaks.Tests;

public class CraftingTests
{
    /// <summary>
    /// Prefix of the m_customData keys that hold crafting settings. The settings test appends the
    /// world UID, the local peer and a station part to it.
    /// </summary>
    const string Settings = "com.obdeza.InventoryTweaks.craftSettings.v1.";

    static Session World(string at = "")
    {
        var game = new Session();
        game.Run("start", "peer Bob", "station workbench wb 1 0", "chest a 3 0 " + at, "put a Wood 20", "use wb");
        return game;
    }

    static ItemDrop.ItemData Wood(int stack)
    {
        // The prefab's item data is cloned so that setting the stack does not change the prefab
        // itself.
        var item = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    [Fact]
    public void CraftsAClubWithTheWoodOfANearbyChest()
    {
        var game = World();
        Assert.Contains("button Mode \"Inventory\"", game.Run("show ui"));
        var ui = game.Run("click Mode", "show ui");
        Assert.Contains("button Mode \"Chests\"", ui);
        Assert.Contains("recipe Club craftable", ui);
        // The chest's 20 Wood is shown against the 6 the Club needs.
        Assert.Contains("requirement Wood 20/6", ui);
        Assert.Contains("message: Retrieving resources from chests", game.Run("craft Club", "wait 2"));
        // The 6 Wood is drawn from the chest, leaving 14, and only the crafted Club ends up in the
        // inventory.
        Assert.Equal("0,0 Club x1 crafter Tester\n", game.Run("show inventory"));
        Assert.Equal("0,0 Wood x14\n", game.Run("show chest a"));
    }

    [Fact]
    public void PlacesAWallWithTheWoodOfAChest()
    {
        var game = World();
        // In chests mode the wall's Wood comes out of chest a, 20 to 18, and the empty inventory
        // is left untouched.
        game.Run("close", "hammer", "click Mode", "build wood_wall 2 2");
        Assert.Single(UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), p => p.name.StartsWith("wood_wall"));
        Assert.Equal("0,0 Wood x18\n", game.Run("show chest a"));
        Assert.Equal("", game.Run("show inventory"));
    }

    [Fact]
    public void TooFewResourcesForAPieceLeaveTheChestAlone()
    {
        // The chest's 3 Wood plus the inventory's 2 are not enough for the piece. Neither place
        // may lose any Wood.
        var output = new Session().Run("start", "chest a 3 0", "put a Wood 3", "give Wood 2", "hammer", "click Mode", "build piece_chest_wood 2 2", "wait 2", "show chest a", "show inventory");
        Assert.Contains("message: Missing requirements", output);
        // Chest a is printed before the inventory; carriage returns are dropped so the check also
        // holds with Windows line endings.
        Assert.Contains("0,0 Wood x3\n0,0 Wood x2\n", output.Replace("\r", ""));
    }

    [Theory]
    [InlineData(false, "$item_wood", 10)]
    [InlineData(true, "$item_stone", 2)]
    public void NeedsGroupsByItemAndTakesUpgraderResourcesOnlyAtAnUpgrader(bool upgrader, string name, int amount)
    {
        World();
        var station = Player.m_localPlayer.GetCurrentCraftingStation();
        station.m_upgrader = upgrader;
        Piece.Requirement Need(string prefab, int amount, bool upgrade = false) =>
            new() { m_resItem = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>(), m_amount = amount, m_upgraderResource = upgrade };
        // Wood 2 + 3 = 5 and Stone 1 are grouped by item. The zero-amount Stone and the empty
        // requirement drop out. With the trailing arguments 1 and 2, the totals come out doubled:
        // Wood 10 away from an upgrader, and only the upgrader Stone 2 at one.
        var needs = CraftResources.Needs(new[] { Need("Wood", 2), Need("Wood", 3), Need("Stone", 1, true), Need("Stone", 0, true), new Piece.Requirement() }, 1, 2);
        Assert.Equal(new[] { (name, amount) }, needs.Select(n => (n.name, n.amount)));
    }

    [Fact]
    public void ConsumeTakesTheShortfallFromTheCacheAndRefusesWhenTheCacheChanged()
    {
        World();
        Player.m_localPlayer.GetInventory().AddItem(Wood(2));
        var cache = CraftWithdrawal.Cache.GetAllItems();
        cache.Add(Wood(10));
        var amount = 6;
        // The inventory holds 2 Wood and the cache 10. Of the 6 needed, 4 come from the cache (10
        // to 6), and amount returns as 2 for the inventory's share.
        CraftResources.Consume("$item_wood", ref amount, -1, true);
        Assert.Equal(2, amount);
        Assert.Equal(6, cache.Single().m_stack);
        cache.Single().m_stack = 1;
        amount = 6;
        // Once the cache no longer matches, Consume throws, and both amount and the cache stack
        // are left as they were.
        Assert.Throws<InvalidOperationException>(() => CraftResources.Consume("$item_wood", ref amount, -1, true));
        Assert.Equal((6, 1), (amount, cache.Single().m_stack));
    }

    [Fact]
    public void SettingsAreKeptPerCharacterPerStationAndForBuilding()
    {
        var game = World();
        var data = Player.m_localPlayer.m_customData;
        // Per-station keys start with the prefix, the world UID and the local peer.
        var bench = Settings + ZNet.instance.GetWorldUID() + "." + ZNet.LocalPeer + ".";
        // The invalid "abc" is ignored, so the stored value stays "1|7".
        game.Run("click Mode", "type Radius 7", "type Radius abc");
        var key = Assert.Single(data.Keys, k => k.StartsWith(bench));
        Assert.Equal("1|7", data[key]);
        Assert.Equal(key, CraftingSettings.Key(false));
        // A second workbench has its own key and still starts in Inventory mode, while reopening
        // the first brings back radius 7.
        Assert.Contains("button Mode \"Inventory\"", game.Run("close", "station workbench wb2 -1 0", "use wb2", "show ui"));
        Assert.Contains("input Radius = 7", game.Run("close", "use wb", "show ui"));
        game.Run("close", "hammer", "click Mode", "type Radius 12");
        Assert.Equal("1|12", data[Settings + "building"]);
        Assert.Equal(Settings + "building", CraftingSettings.Key(true));
        // Another character starts with chests mode off both for stations and for building.
        game.Run("start Other", "station workbench wb 1 0", "use wb");
        Assert.False(CraftingSettings.Chests(false));
        Assert.False(CraftingSettings.Chests(true));
    }

    [Fact]
    public void ARepeatedWithdrawalFromAnotherPeersChestGetsTheReceiptNotMoreWood()
    {
        var game = World("@Bob");
        var chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name == "a");
        var view = chest.GetComponent<ZNetView>();
        game.Run("click Mode", "craft Club");
        // The pending request is read from the player's data before the wait lets it complete.
        var request = Player.m_localPlayer.m_customData["com.obdeza.InventoryTweaks.withdraw.v1.pending"];
        game.Run("wait 2");
        var receipt = view.GetZDO().GetString("com.obdeza.InventoryTweaks.withdraw.v1.receipt." + Player.m_localPlayer.GetPlayerID());
        var again = new ZPackage();
        again.Write(request);
        // Replaying the same request must not pay out again. The receipt stays as it was and the
        // chest stays at 14.
        view.InvokeRPC("IT_Withdraw_v1", again);
        game.Run("wait 2");
        Assert.Equal(receipt, view.GetZDO().GetString("com.obdeza.InventoryTweaks.withdraw.v1.receipt." + Player.m_localPlayer.GetPlayerID()));
        Assert.Equal("0,0 Wood x14\n", game.Run("show chest a"));
        Assert.Equal("0,0 Club x1 crafter Tester\n", game.Run("show inventory"));
    }
}
