/*
 * Checks, through scripted sessions, that using a smelter or cooking station feeds it from the
 * player's inventory first and then from nearby chests, once the matching workbench toggle is on.
 * A chest owned by another peer keeps the item as a pending delivery on its ZDO and sends it to
 * the station by RPC. A refused delivery goes back to the chest, and a replayed one is applied
 * once.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace InventoryTweaks.Tests;

public class AutoFeedTests
{
    /// <summary>
    /// Builds a workbench, a smelter, a cooking station and a peer named Bob; the caller's commands
    /// run before the Ingredients and Food toggles are switched on.
    /// </summary>
    static Session Setup(params string[] more)
    {
        var game = new Session();
        game.Run("start", "peer Bob", "station workbench wb 1 0", "station smelter s 2 0", "station cooking c 4 0");
        game.Run(more);
        game.Run("use wb", "click Ingredients", "click Food", "close");
        return game;
    }

    static GameObject Named(string name) => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).First(v => v.name == name).gameObject;
    /// <summary>
    /// The implicit bool check also rejects a Unity object that compares equal to null; otherwise
    /// the CookingStation is returned.
    /// </summary>
    static Component Station(string name) => Named(name).GetComponent<Smelter>() is { } s && s ? s : Named(name).GetComponent<CookingStation>();

    [Fact]
    public void FeedsASmelterAndACookingStationFromANearbyChest()
    {
        var game = new Session();
        game.Run("start", "station workbench wb 1 0", "station smelter s 2 0", "chest a 3 0", "put a CopperOre 5", "put a Coal 5");
        Assert.Contains("nothing that can be processed", game.Run("use s"));
        Assert.Equal("fuel 0\n", game.Run("show station s"));
        Assert.Contains("toggle Ingredients [x]", game.Run("use wb", "click Ingredients", "show ui"));
        game.Run("close", "use s");
        Assert.Equal("queued CopperOre\nfuel 0\n", game.Run("show station s"));
        game.Run("use s fuel");
        Assert.Equal("queued CopperOre\nfuel 1\n", game.Run("show station s"));
        Assert.Equal("0,0 CopperOre x4\n1,0 Coal x4\n", game.Run("show chest a"));
        // Inventory ore is used first: 2 becomes 1, and the chest keeps 4.
        game.Run("give CopperOre 2", "use s");
        Assert.Equal("0,0 CopperOre x1\n", game.Run("show inventory"));
        Assert.Equal("0,0 CopperOre x4\n1,0 Coal x4\n", game.Run("show chest a"));
        game.Run("station cooking c 4 0", "put a RawMeat 3", "use wb", "click Food", "close", "use c");
        Assert.Equal("slot 0 RawMeat\nslot 1 (empty)\n", game.Run("show station c"));
        Assert.Contains("2,0 RawMeat x2", game.Run("show chest a"));
    }

    [Fact]
    public void FeedsThroughAnotherPeersChest()
    {
        var game = Setup("chest bobs 5 0 @Bob", "put bobs CopperOre 3");
        game.Run("use s", "wait 1");
        Assert.Equal("queued CopperOre\nfuel 0\n", game.Run("show station s"));
        Assert.Equal("0,0 CopperOre x2\n", game.Run("show chest bobs"));
    }

    [Fact]
    public void ADeliveryTheStationRefusesReturnsTheItemToTheChest()
    {
        var game = Setup("chest bobs 5 0 @Bob", "put bobs CopperOre 3");
        game.Run("use s");
        Assert.Equal("0,0 CopperOre x2\n", game.Run("show chest bobs"));
        // After the player moves 100 units away, the station refuses the delivery, so the station
        // stays empty and Bob's chest goes back from 2 to 3.
        game.Run("move 100 0", "wait 1");
        Assert.Equal("fuel 0\n", game.Run("show station s"));
        Assert.Equal("0,0 CopperOre x3\n", game.Run("show chest bobs"));
    }

    [Fact]
    public void AReplayedDeliveryIsAppliedOnce()
    {
        var game = Setup("chest bobs 5 0 @Bob", "put bobs CopperOre 3");
        game.Run("use s");
        var chest = Named("bobs").GetComponent<ZNetView>();
        var delivery = chest.GetZDO().GetString("IT_DirectFeed_v1_pending");
        Assert.NotEqual("", delivery);
        var packet = new ZPackage();
        packet.Write(delivery);
        // The same delivery is sent twice as Bob, yet the station holds one ore, the chest holds
        // 2, and the pending key is emptied.
        ZNet.RunAs(World.Peer("Bob")!.Value, () => Named("s").GetComponent<ZNetView>().InvokeRPC("IT_DirectFeed_v1_delivery", packet));
        game.Run("wait 1");
        ZNet.RunAs(World.Peer("Bob")!.Value, () => Named("s").GetComponent<ZNetView>().InvokeRPC("IT_DirectFeed_v1_delivery", packet));
        game.Run("wait 1");
        Assert.Equal("queued CopperOre\nfuel 0\n", game.Run("show station s"));
        Assert.Equal("0,0 CopperOre x2\n", game.Run("show chest bobs"));
        Assert.Equal("", chest.GetZDO().GetString("IT_DirectFeed_v1_pending"));
    }

    [Fact]
    public void SpaceOfAFullSmelterAndACookingStationWithOneFreeSlot()
    {
        var game = Setup("chest a 3 0", "put a CopperOre 5", "put a RawMeat 5", "give CopperOre 10", "give RawMeat 1");
        game.Run(Enumerable.Repeat("use s", 10).Append("use c").ToArray());
        Assert.Equal((0, 20), (AutoFeed.Space(Station("s"), false), AutoFeed.Space(Station("s"), true)));
        Assert.Equal(1, AutoFeed.Space(Station("c"), false));
        // The ten earlier uses took the inventory ore, and the smelter is now full. Only the
        // cooking station's last slot takes one RawMeat from the chest, so 5 becomes 4.
        game.Run("use s", "use c");
        Assert.Equal(0, AutoFeed.Space(Station("c"), false));
        Assert.Equal("0,0 CopperOre x5\n1,0 RawMeat x4\n", game.Run("show chest a"));
    }
}
