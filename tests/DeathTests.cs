/*
 * Checks what happens to resources held by the crafting cache when the player dies. Items already
 * in the cache go into the grave. A withdrawal delivered after death becomes a grave at the death
 * point, as long as the player comes within 40 metres, and only when DeathsDestroy is unset.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace InventoryTweaks.Tests;

public class DeathTests
{
    [Fact]
    public void ResourcesHeldInTheCraftingCacheLieInTheGrave()
    {
        var game = new Session();
        // The 1600 Stone fills 32 stacks of 50. The Club takes 6 of the chest's 10 Wood into the
        // cache.
        game.Run("start", "give Stone 1600", "station workbench wb 1 0", "chest a 3 0", "put a Wood 10", "use wb", "click Mode", "craft Club", "wait 2");
        Assert.Equal("0,0 Wood x4\n", game.Run("show chest a"));
        Assert.Equal(6, CraftWithdrawal.Cache.GetAllItems().Single().m_stack);
        game.Run("die");
        var grave = game.Run("show chest grave1").Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(32, grave.Count(l => l.EndsWith("Stone x50")));
        Assert.Single(grave, l => l.EndsWith("Wood x6"));
        Assert.Equal("", game.Run("show inventory"));
        // After death both the inventory and the cache are empty, so the 6 Wood exists only in the
        // grave.
        Assert.Empty(CraftWithdrawal.Cache.GetAllItems());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LateDeliveryBecomesAGraveAtTheDeathPointWithin40Metres(bool deathsDestroy)
    {
        var game = new Session();
        game.Run("start", "peer Bob", "move 100 0", "station workbench wb 101 0", "chest bobs 102 0 @Bob", "put bobs Wood 10", "use wb", "click Mode");
        if (deathsDestroy) ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathsDestroy);
        game.Run("craft Club");
        Assert.Equal("0,0 Wood x4\n", game.Run("show chest bobs"));
        // The player dies at 100,0 with the delivery from the peer's chest still pending, then
        // respawns at the origin.
        game.Run("die", "wait 3");
        Assert.Equal(Vector3.zero, Player.m_localPlayer.transform.position);
        // At 55,0 the player is 45 metres from the death point, beyond 40, so no grave appears
        // yet.
        Assert.Contains("error: no such chest: grave1", game.Run("move 55 0", "wait 3", "show chest grave1"));
        var grave = game.Run("move 100 0", "wait 3", "show chest grave1");
        Assert.Equal(deathsDestroy ? "error: no such chest: grave1\n" : "0,0 Wood x6\n", grave);
        if (!deathsDestroy) Assert.Equal(new Vector3(100, 1, 0), World.Graves().Single().transform.position);
        Assert.Equal("", game.Run("show inventory"));
        Assert.Equal("0,0 Wood x4\n", game.Run("show chest bobs"));
    }
}
