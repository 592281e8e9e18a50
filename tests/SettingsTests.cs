/*
 * Covers the compatibility notice across separate host processes and config file edits that are
 * applied and kept per character. It also checks that a Russian game language gives Russian button
 * labels and messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace InventoryTweaks.Tests;

public class SettingsTests
{
    /// <summary>
    /// m_customData key holding the character's copy of the settings as JSON.
    /// </summary>
    const string Key = "com.obdeza.InventoryTweaks.pins.v1";

    // The notice is once per launch (per process), so each launch here is the host run as its own process, as README says.
    static string Launch(string data, params string[] lines)
    {
        // Runs the host assembly through dotnet with its own data folder, feeding the command
        // lines through standard input.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = AppContext.BaseDirectory };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--data", data }) info.ArgumentList.Add(arg);
        using var host = Process.Start(info)!;
        host.StandardInput.Write(string.Join("\n", lines) + "\n");
        // Closing standard input ends the command list. Reading all output before WaitForExit
        // keeps a full output pipe from blocking the host.
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    [Fact]
    public void NoticeShowsOncePerLaunchUntilDontShowAgain()
    {
        var data = Path.Combine(Path.GetTempPath(), "inventorytweaks-test-" + Guid.NewGuid().ToString("N"));
        var first = Launch(data, "menu", "wait 1", "show ui", "click buttonCenter", "start", "menu", "wait 1", "show ui");
        // Two parts after splitting means exactly one popup. The second menu visit in the same
        // launch shows none.
        Assert.Equal(2, first.Split("popup header \"Attention!\"").Length);
        Assert.Contains("popup button buttonCenter \"Got it\"", first);
        var config = Path.Combine(data, "BepInEx", "config", "com.obdeza.InventoryTweaks.cfg");
        Assert.Contains("ShowCompatibilityNotice = true", File.ReadAllText(config));
        // A new launch shows the notice again. Ticking the toggle and dismissing stores false in
        // the config file.
        var second = Launch(data, "menu", "wait 1", "show ui", "click InventoryTweaks_DontShowAgain", "show ui", "click buttonCenter", "wait 1", "show ui");
        Assert.Contains("toggle InventoryTweaks_DontShowAgain [x] \"Don't show again\"", second);
        // Three parts means the header was printed twice, before and after ticking the toggle.
        Assert.Equal(3, second.Split("popup header").Length);
        Assert.Contains("ShowCompatibilityNotice = false", File.ReadAllText(config));
        Assert.DoesNotContain("popup", Launch(data, "menu", "wait 2", "show ui"));
    }

    [Fact]
    public void FileEditAppliesAndCharacterSettingsComeBack()
    {
        var game = new Session();
        game.Run("start", "give Wood 10 0 0", "inventory", "middle 0 0");
        // Editing the file is picked up and reloaded. The border disappears and the value is
        // written into the character's data.
        var edited = game.Run("config Interface ShowPinnedSlotBorder false", "wait 1", "show ui");
        Assert.Contains("[Info   :Inventory Tweaks] Configuration reloaded", edited);
        Assert.Contains("slot 0,0 lock tip:", edited);
        Assert.Contains("\"showPinnedSlotBorder\":false", Player.m_localPlayer.m_customData[Key]);
        Assert.Contains("slot 0,0 lock tip:", game.Run("relog", "inventory", "show ui"));

        // A new Session reuses the same data folder.
        var again = new Session(game.Data);
        Assert.Contains("Configuration reloaded", again.Run("config Interface ShowPinnedSlotBorder true", "wait 1"));
        // The file is set to true before start, but the character's stored false is applied on
        // start and written back to the file.
        Assert.Contains("slot 0,0 lock tip:", again.Run("start", "inventory", "show ui"));
        Assert.Contains("ShowPinnedSlotBorder = false", File.ReadAllText(again.ConfigFile));
        // The out-of-range 5 ends up as 0.8 both in the file and in the character's data.
        again.Run("config Interface GhostOpacity 5", "wait 1");
        Assert.Contains("GhostOpacity = 0.8", File.ReadAllText(again.ConfigFile));
        Assert.Contains("\"ghostOpacity\":0.8", Player.m_localPlayer.m_customData[Key]);
    }

    [Fact]
    public void RussianGameGivesRussianTexts()
    {
        var game = new Session();
        // The game language is set before start, so the inventory buttons are created with Russian
        // labels.
        var ui = game.Run("language Russian", "start", "inventory", "show ui");
        foreach (var label in new[] { "InventoryTweaks_Combine \"Объединить\"", "InventoryTweaks_Mode \"Строго\"", "InventoryTweaks_Reset \"Сброс\"" })
            Assert.Contains("button " + label, ui);
        Assert.Contains("message: Нет стопок для объединения или доступных перемещений.", game.Run("click InventoryTweaks_Combine"));
    }
}
