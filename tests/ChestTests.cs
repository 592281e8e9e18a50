/*
 * Covers depositing into chests: stacking that leaves pinned slots alone, and Nearby mode, which
 * fills chests within a radius that already hold the prefab. It also covers reaching another
 * peer's chest through a request its owner answers and skipping chests under another player's
 * ward. Pure rules are tested as well: the transfer plan, radius parsing and clamping,
 * accepted-count checks, and receipt matching that keeps a replayed request from storing twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

namespace InventoryTweaks.Tests;

public class ChestTests
{
    /// <summary>
    /// After start and the caller's commands, adds chest a holding Wood and chest b holding Resin,
    /// gives 20 Resin, and opens a with the storage mode switched to Nearby.
    /// </summary>
    static Session Nearby(params string[] before)
    {
        var game = new Session();
        game.Run("start");
        game.Run(before);
        game.Run("chest a 2 0", "put a Wood 1", "chest b 10 0", "put b Resin 1", "give Resin 20", "open a", "click InventoryTweaks_StorageMode");
        return game;
    }

    [Fact]
    public void MoveSimilarKeepsPinnedItem()
    {
        var game = new Session();
        // Slot 0,0 is pinned before stacking, so the 30 Wood stay in the inventory while all 20
        // Stone join the chest's 5.
        var output = game.Run("start", "give Wood 30", "give Stone 20", "inventory", "middle 0 0", "chest a 2 0", "put a Wood 5", "put a Stone 5", "open a", "stackall", "show chest a", "show inventory");
        Assert.Contains("0,0 Wood x5\n1,0 Stone x25\n0,0 Wood x30\npin 0,0 Wood", output.Replace("\r", ""));
    }

    [Fact]
    public void NearbyDepositFillsChestsHoldingThePrefab()
    {
        var game = Nearby("chest far 100 0", "put far Coal 1", "give Coal 10");
        Assert.Contains("button InventoryTweaks_StorageMode \"Nearby\"", game.Run("show ui"));
        // Only chest b is in reach and holds Resin, so all 20 go there. The far chest at 100 units
        // keeps its single Coal until the radius is raised to 150; text that does not parse leaves
        // 150 in place.
        var output = game.Run("stackall", "show chest b", "show chest far");
        Assert.Contains("message: Items deposited: 20. Chests: 1", output);
        Assert.Contains("0,0 Resin x21", output);
        Assert.Contains("0,0 Coal x1", output);
        Assert.Contains("message: Items deposited: 10. Chests: 1", game.Run("type InventoryTweaks_StorageRadius 150", "stackall"));
        Assert.Contains("0,0 Coal x11", game.Run("type InventoryTweaks_StorageRadius abc", "show chest far"));
        Assert.Contains("input InventoryTweaks_StorageRadius = 150", game.Run("show ui"));
        // Holding chest a with the inventory closed also deposits nearby, moving the 3 new Resin
        // to b (21 becomes 24).
        Assert.Contains("message: Items deposited: 3. Chests: 1", game.Run("give Resin 3", "close", "hold a"));
        Assert.Contains("0,0 Resin x24", game.Run("show chest b"));
    }

    [Fact]
    public void DepositReachesAnotherPeersChestThroughItsOwner()
    {
        var game = Nearby("peer Bob", "chest bobs -5 0 @Bob", "put bobs Stone 1", "give Stone 10");
        // The 10 Stone reach Bob's chest through its owner during the wait, so two chests are
        // counted and 30 items in all.
        Assert.Contains("message: Items deposited: 30. Chests: 2", game.Run("stackall", "wait 2"));
        Assert.Contains("0,0 Stone x11", game.Run("show chest bobs"));
        // After the mode is clicked again, holding Bob's chest puts all 5 Stone into that chest
        // alone, and no Stone is listed after its x16.
        var output = game.Run("click InventoryTweaks_StorageMode", "open bobs @Bob", "give Stone 5", "hold bobs", "wait 2", "show chest bobs", "show inventory");
        Assert.Contains("message: Items deposited: 5. Chests: 1", output);
        Assert.Contains("0,0 Stone x16", output);
        Assert.DoesNotContain("Stone", output.Substring(output.IndexOf("x16")));
    }

    [Fact]
    public void UnansweredDepositLetsTheNearbyJobGoOn()
    {
        var game = Nearby("peer Bob", "chest bobs -5 0 @Bob", "put bobs Stone 1", "give Stone 10");
        game.Run("stackall", "wait 0.1");
        Assert.True(Player.m_localPlayer.m_customData.ContainsKey(SharedChestTransfer.PendingKey));
        // Destroying the chest leaves the pending request unanswered. Within 16 seconds the job
        // goes on and reports only chest b's 20 Resin.
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name == "bobs").gameObject);
        Assert.Contains("message: Items deposited: 20. Chests: 1", game.Run("wait 16"));
    }

    [Theory]
    [InlineData("@Bob", "message: Items deposited: 0. Chests: 0", "0,0 Resin x1")]
    [InlineData("", "message: Items deposited: 20. Chests: 1", "0,0 Resin x21")]
    public void ChestInsideAnotherPlayersWardIsSkipped(string owner, string message, string chest)
    {
        // With owner @Bob, the ward at chest b blocks it and nothing is deposited; with no owner
        // given, the deposit goes through as usual.
        var game = Nearby("peer Bob", "ward 10 0 5 " + owner);
        var output = game.Run("stackall", "show chest b");
        Assert.Contains(message, output);
        Assert.Contains(chest, output);
    }

    static ItemState Item(string prefab, int x, int count, bool equipped = false, bool quest = false) =>
        new() { Prefab = prefab, X = x, Count = count, Max = 50, Quality = 1, Equipped = equipped, QuestItem = quest };

    [Fact]
    public void PlanTopsUpStacksThenEmptyCellsOfKnownPrefabsOnly()
    {
        var source = new[] { Item("Stone", 0, 10), Item("Wood", 1, 5), Item("Resin", 2, 5, equipped: true), Item("Coal", 3, 5, quest: true), Item("CopperOre", 4, 5) };
        var target = new[] { Item("Stone", 0, 45), Item("Wood", 1, 1), Item("Resin", 2, 1), Item("Coal", 3, 1) };
        var pins = new List<SlotPin> { new() { x = 1, y = 0, prefab = "Wood" } };
        // Stone tops up the 45 stack by 5 and puts its other 5 in the first free cell, (4,0). The
        // pinned Wood stays, equipped Resin and quest Coal are left alone, and CopperOre has no
        // match in the target.
        var moves = StorageTransferRules.Plan(source, target, pins, 5, 2).Select(m => (m.SourceIndex, m.X, m.Y, m.Amount));
        Assert.Equal(new[] { (0, 0, 0, 5), (0, 4, 0, 5) }, moves);
    }

    [Theory]
    [InlineData("abc", false, 0f)]
    [InlineData("0", false, 0f)]
    [InlineData("1,5", true, 1.5f)]
    [InlineData(" 150 ", true, 150f)]
    public void RadiusText(string text, bool valid, float value)
    {
        // A comma works as the decimal point and surrounding spaces are trimmed; zero and
        // non-numbers are rejected.
        Assert.Equal(valid, StorageTransferRules.TryReadRadius(text, out var read));
        if (valid) Assert.Equal(value, read);
    }

    /// <summary>
    /// Values are clamped to 1 through 1000, and NaN becomes 50.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f)]
    [InlineData(5000f, 1000f)]
    [InlineData(float.NaN, 50f)]
    [InlineData(150f, 150f)]
    public void NormalizeRadiusClamps(float value, float expected) => Assert.Equal(expected, StorageTransferRules.NormalizeRadius(value));

    /// <summary>
    /// Accepted counts must match the original in length, with each count from 0 up to its
    /// original; a null original is invalid.
    /// </summary>
    [Theory]
    [InlineData(new[] { 3, 2 }, new[] { 3, 0 }, true)]
    [InlineData(new[] { 3 }, new[] { 4 }, false)]
    [InlineData(new[] { 3 }, new[] { -1 }, false)]
    [InlineData(new[] { 3, 2 }, new[] { 3 }, false)]
    [InlineData(null, new[] { 1 }, false)]
    public void ValidCounts(int[]? original, int[]? accepted, bool valid) => Assert.Equal(valid, ChestTransactionCodec.ValidCounts(original, accepted));

    [Fact]
    public void ReplayedRequestIsAnsweredFromItsReceiptNotStoredTwice()
    {
        var receipt = new ChestReceipt { sequence = 5, hash = "h", accepted = new[] { 3 } };
        // Gives 1 for the same sequence and hash (a replay), 0 for a newer sequence or no receipt,
        // and -1 for an older sequence or a changed hash.
        Assert.Equal(1, ChestTransactionCodec.ReceiptMatch(receipt, 5, "h"));
        Assert.Equal(0, ChestTransactionCodec.ReceiptMatch(receipt, 6, "h"));
        Assert.Equal(-1, ChestTransactionCodec.ReceiptMatch(receipt, 4, "h"));
        Assert.Equal(-1, ChestTransactionCodec.ReceiptMatch(receipt, 5, "other"));
        Assert.Equal(0, ChestTransactionCodec.ReceiptMatch(null, 1, "h"));

        var game = new Session();
        game.Run("start", "peer Bob", "chest bobs -5 0 @Bob", "put bobs Stone 1");
        var chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name == "bobs");
        var escrow = new Inventory("escrow", null, 512, 1);
        var stone = ObjectDB.instance.GetItemPrefab("Stone");
        var item = stone.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = stone;
        item.m_stack = 3;
        escrow.AddItem(item);
        var view = chest.GetComponent<ZNetView>();
        var payload = SharedChestTransfer.Pack(escrow);
        var request = new ChestTransaction { phase = 1, character = Player.m_localPlayer.GetPlayerID(), sequence = 7, world = ZNet.instance.GetWorldUID(), chestUser = view.GetZDO().m_uid.UserID, chestId = view.GetZDO().m_uid.ID, radius = 50, nearby = true, payload = payload, hash = Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(payload))) };
        for (var i = 0; i < 2; i++)
        {
            var package = new ZPackage();
            package.Write(ChestTransactionCodec.Encode(request));
            view.InvokeRPC("IT_DepositRequest_v1", package);
            game.Run("wait 0.2");
        }
        // The sequence-7 request was sent twice but stored its 3 Stone once: 1 + 3 = 4.
        Assert.Contains("0,0 Stone x4", game.Run("show chest bobs"));
    }
}
