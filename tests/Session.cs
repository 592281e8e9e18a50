using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InventoryTweaks.Tests;

// Runs host commands against a fresh game (the plug-in loaded as BepInEx loads it) and keeps what they print.
public sealed class Session
{
    readonly StringWriter output = new();
    public readonly string Data;
    public readonly Host Host;

    /// <summary>
    /// The data folder defaults to a fresh temp folder. Passing an existing one reuses its config
    /// and character data.
    /// </summary>
    public Session(string? data = null)
    {
        Data = data ?? Path.Combine(Path.GetTempPath(), "inventorytweaks-test-" + Guid.NewGuid().ToString("N"));
        // Console output is redirected process-wide, which is why tests run one at a time.
        Console.SetOut(output);
        Host = new Host(Data);
    }

    public string Run(params string[] lines)
    {
        // Only what these lines printed is returned.
        var start = output.GetStringBuilder().Length;
        foreach (var line in lines) Host.Execute(line);
        return output.ToString().Substring(start);
    }

    public string Output => output.ToString();
    public string ConfigFile => Path.Combine(Data, "BepInEx", "config", "com.obdeza.InventoryTweaks.cfg");
}
