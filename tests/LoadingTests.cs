/*
 * Starts a Session and checks the loader's log line and that the config file has each listed
 * section. Opening the menu must show the startup notice popup.
 */
using System.IO;
using Xunit;

namespace InventoryTweaks.Tests;

public class LoadingTests
{
    [Fact]
    public void LoaderWritesConfigAppliesPatchesAndLogs()
    {
        var game = new Session();
        Assert.Contains("[Info   :Inventory Tweaks] Inventory Tweaks 2.2.1 loaded", game.Output);
        var config = File.ReadAllText(game.ConfigFile);
        foreach (var section in new[] { "Interface", "Pinning", "Combining", "NearbyStorage", "CraftFromChests", "AutoFeed", "Startup" })
            Assert.Contains("[" + section + "]", config);
        // FejdStartup.Update is patched: the plug-in's startup notice appears in the main menu.
        game.Run("menu", "wait 1");
        Assert.True(UnifiedPopup.IsVisible());
        Assert.Contains("popup header \"Attention!\"", game.Run("show ui"));
    }
}
