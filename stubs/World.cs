// Stand-in for the game's start-up: the one entry point that builds the menu and the world and runs frames (host and tests share it).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Resets shared state, then builds either the menu or a world with the local player, destroying
/// any previous world first. Frame runs one engine tick that delivers RPCs and records each
/// tombstone's container. Wait runs one frame per 0.1 seconds, rounded up, with at least one frame.
/// </summary>
public static class World
{
    public static string DataPath = "";
    public static readonly List<Container> GraveList = new();

    public static string Language { get => Localization.instance.GetSelectedLanguage(); set => Localization.instance.SetLanguage(value); }

    public static void Boot(string dataPath)
    {
        EngineLoop.Reset();
        ZInput.HeldKeys.Clear();
        GraveList.Clear();
        DataPath = System.IO.Directory.CreateDirectory(dataPath).FullName;
        BepInEx.Paths.SetRoot(DataPath);
        Localization.Create();
        MessageHud.Create();
    }

    public static void ShowMenu()
    {
        if (Player.m_localPlayer) Leave();
        if (!FejdStartup.instance) FejdStartup.CreateForMenu();
        if (!UnifiedPopup.instance) UnifiedPopup.CreateForMenu();
        FejdStartup.instance.m_mainMenu.SetActive(true);
        Frame();
    }

    public static Player Start(string name)
    {
        if (Player.m_localPlayer) Leave();
        foreach (var menu in new Component[] { FejdStartup.instance, UnifiedPopup.instance }) if (menu) UnityEngine.Object.Destroy(menu.gameObject);
        if (!UnifiedPopup.instance) UnifiedPopup.CreateForMenu();
        if (!ObjectDB.instance) ObjectDB.CreateDatabase();
        ZNet.CreateForWorld(1);
        InventoryGui.CreateForWorld();
        Hud.CreateForWorld();
        var player = Player.Spawn(name, ZNet.LocalPeer);
        Frame();
        return player;
    }

    public static void Relog()
    {
        var name = Player.m_localPlayer.GetPlayerName();
        Start(name);
    }

    static void Leave()
    {
        Player.m_localPlayer.SaveProfile();
        GraveList.Clear();
        foreach (var root in new Component[] { InventoryGui.instance, Hud.instance, ZNet.instance })
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        foreach (var go in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.gameObject).ToList())
            UnityEngine.Object.Destroy(go);
        foreach (var drop in ItemDrop.s_instances.ToList()) if (drop) UnityEngine.Object.Destroy(drop.gameObject);
        Player.m_localPlayer = null;
    }

    public static void Frame()
    {
        EngineLoop.RunFrame(ZNet.DeliverRpcs);
        foreach (var grave in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
        {
            var container = grave.GetComponent<Container>();
            if (!GraveList.Contains(container)) GraveList.Add(container);
        }
    }

    public static void Wait(float seconds)
    {
        for (var frames = Mathf.Max(1, Mathf.CeilToInt(seconds / 0.1f - 0.001f)); frames > 0; frames--) Frame();
    }

    public static long AddPeer(string name)
    {
        var peer = ZNet.instance.AddPeer(name);
        Player.Spawn(name, peer);
        return peer;
    }

    public static long? Peer(string name)
    {
        var peer = ZNet.instance ? ZNet.instance.GetPeer(name) : 0;
        return peer == 0 ? null : peer;
    }

    public static IEnumerable<Container> Graves() => GraveList.Where(g => g);
}
