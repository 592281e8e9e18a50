/*
 * Runs a line-based script of player actions against the simulated game world. The constructor
 * boots the world in the given data folder, copies the InventoryTweaks plug-in into the plugin
 * folder and starts the chainloader on it. Execute strips '#' comments, splits the line into words
 * and passes them to Run, which switches on the first word. Run and its helpers report bad input
 * by throwing HostError, which Execute prints so that the script goes on. Chests and stations are
 * kept in name maps that start and relog empty, and most commands end by advancing the world a
 * frame or more.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Only this exception type is caught by Execute; any other exception escapes Execute.
/// </summary>
public sealed class HostError : Exception { public HostError(string message) : base(message) { } }

public sealed class Host
{
    /// <summary>
    /// Keys are case-sensitive script names; a value can refer to a destroyed object, so lookups
    /// also test it with Unity's bool check.
    /// </summary>
    readonly Dictionary<string, Container> chests = new(StringComparer.Ordinal);
    readonly Dictionary<string, GameObject> stations = new(StringComparer.Ordinal);

    /// <summary>
    /// World.Boot runs first. The DLL next to the host then overwrites any copy left in the plugin
    /// folder by an earlier run, and the chainloader is started on that folder.
    /// </summary>
    public Host(string data)
    {
        World.Boot(data);
        var plugins = Directory.CreateDirectory(Paths.PluginPath).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "InventoryTweaks.dll"), Path.Combine(plugins, "InventoryTweaks.dll"), true);
        BepInEx.Bootstrap.Chainloader.Start(plugins);
    }

    public void Execute(string line)
    {
        // Everything from the first '#' on is dropped, so "give Wood 5 # note" runs as give, Wood,
        // 5, and a line with only a comment does nothing.
        var hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        // A null separator array makes Split break on any whitespace, so runs of spaces or tabs
        // count as one gap.
        var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count == 0) return;
        try { Run(words); }
        catch (HostError error) { Console.WriteLine("error: " + error.Message); }
    }

    /// <summary>
    /// Invariant culture means "1.5" reads as 1.5 on every machine locale, while "1,5" is rejected.
    /// </summary>
    static float Number(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new HostError("not a number: " + text);
    static int Whole(string text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : throw new HostError("not a whole number: " + text);
    /// <summary>
    /// Unity's bool test also treats a destroyed player as absent; Run reads it into a discard ("_
    /// = Me") only as a guard.
    /// </summary>
    static Player Me => Player.m_localPlayer ? Player.m_localPlayer : throw new HostError("not in the world: type start first");
    /// <summary>
    /// Counts only the arguments after the command word: "move 3 4" has two and passes Need(words,
    /// 2, 2, ...).
    /// </summary>
    static void Need(List<string> words, int least, int most, string usage) { if (words.Count - 1 < least || words.Count - 1 > most) throw new HostError("usage: " + usage); }

    static long PeerOf(List<string> words)
    {
        var at = words.FindIndex(w => w.StartsWith("@"));
        if (at < 0) return ZNet.LocalPeer;
        var name = words[at].Substring(1);
        words.RemoveAt(at);
        return World.Peer(name) ?? throw new HostError("no such peer: " + name);
    }

    static GameObject Prefab(string name)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab ? prefab : throw new HostError("no such item: " + name);
    }

    /// <summary>
    /// A live named chest wins. Otherwise "graveN" picks the Nth grave, counting from 1, so
    /// "grave2" reads index 1. "grave", "grave0" and any other name give -1, for which
    /// ElementAtOrDefault returns null and the lookup fails.
    /// </summary>
    Container Chest(string name) => chests.TryGetValue(name, out var chest) && chest ? chest
        : World.Graves().ElementAtOrDefault(name.StartsWith("grave") && int.TryParse(name.Substring(5), out var n) ? n - 1 : -1) ?? throw new HostError("no such chest: " + name);

    GameObject Station(string name) => stations.TryGetValue(name, out var station) && station ? station : throw new HostError("no such station: " + name);

    void Run(List<string> words)
    {
        switch (words[0])
        {
            case "language": Need(words, 1, 1, "language English|Russian"); if (words[1] != "English" && words[1] != "Russian") throw new HostError("unknown language: " + words[1]); World.Language = words[1]; break;
            case "menu": World.ShowMenu(); break;
            // The default player name is Tester. Emptying both maps means names from the earlier
            // session no longer resolve.
            case "start": Need(words, 0, 1, "start [NAME]"); World.Start(words.Count > 1 ? words[1] : "Tester"); chests.Clear(); stations.Clear(); break;
            case "relog": _ = Me; World.Relog(); chests.Clear(); stations.Clear(); break;
            case "peer": Need(words, 1, 1, "peer NAME"); _ = Me; World.AddPeer(words[1]); break;
            case "wait": Need(words, 1, 1, "wait SECONDS"); World.Wait(Number(words[1])); break;
            // Height is always set to 0; only X and Z come from the script.
            case "move": Need(words, 2, 2, "move X Z"); Me.transform.position = new Vector3(Number(words[1]), 0, Number(words[2])); World.Frame(); break;
            case "die": Me.OnDeath(); World.Frame(); break;
            case "give": Give(words); break;
            case "ground":
                // Need allows two to four arguments, but three means a lone coordinate, so only
                // COUNT or COUNT X Z pass.
                Need(words, 2, 4, "ground PREFAB COUNT [X Z]"); if (words.Count == 4) throw new HostError("usage: ground PREFAB COUNT [X Z]");
                var at = words.Count == 5 ? new Vector3(Number(words[3]), 0, Number(words[4])) : Me.transform.position;
                ItemDrop.SpawnOnGround(Prefab(words[1]), Whole(words[2]), at); World.Frame(); break;
            // The chest is spawned as the chosen peer. A later chest with the same name replaces
            // the earlier one in the map.
            case "chest":
                { var peer = PeerOf(words); Need(words, 3, 3, "chest NAME X Z [@PEER]"); _ = Me; var chest = WorldPrefabs.Spawn(WorldPrefabs.Chest, new Vector3(Number(words[2]), 0, Number(words[3])), peer); chest.name = words[1]; chests[words[1]] = chest.GetComponent<Container>(); World.Frame(); break; }
            // The stacks are added while acting as the peer that owns the chest's ZDO. If it fills
            // up, the stacks already added stay and only an error line is printed.
            case "put":
                { Need(words, 3, 3, "put CHEST PREFAB COUNT"); var chest = Chest(words[1]); var peer = chest.GetComponent<ZNetView>().GetZDO().GetOwner(); var prefab = Prefab(words[2]); var count = Whole(words[3]); ZNet.RunAs(peer, () => { if (!AddStacks(chest.GetInventory(), prefab, count, null)) Console.WriteLine("error: chest " + words[1] + " is full"); }); World.Frame(); break; }
            case "ward":
                { var peer = PeerOf(words); Need(words, 3, 3, "ward X Z RADIUS [@PEER]"); _ = Me; WorldPrefabs.Spawn(WorldPrefabs.Ward, new Vector3(Number(words[1]), 0, Number(words[2])), peer).GetComponent<PrivateArea>().m_radius = Number(words[3]); World.Frame(); break; }
            case "station":
                {
                    var peer = PeerOf(words); Need(words, 4, 4, "station workbench|smelter|cooking NAME X Z [@PEER]"); _ = Me;
                    if (words[1] != "workbench" && words[1] != "smelter" && words[1] != "cooking") throw new HostError("unknown station: " + words[1]);
                    var station = WorldPrefabs.Spawn(words[1] == "workbench" ? WorldPrefabs.Workbench : words[1] == "smelter" ? WorldPrefabs.Smelter : WorldPrefabs.CookingStation, new Vector3(Number(words[3]), 0, Number(words[4])), peer); station.name = words[2]; stations[words[2]] = station; World.Frame(); break;
                }
            case "inventory": _ = Me; InventoryGui.instance.Show(null); World.Frame(); break;
            // Interact runs as the chosen peer, and the world then advances 0.3 seconds instead of
            // one frame.
            case "open": { var peer = PeerOf(words); Need(words, 1, 1, "open CHEST [@PEER]"); _ = Me; var chest = Chest(words[1]); ZNet.RunAs(peer, () => chest.Interact(Player.m_localPlayer, false, false)); World.Wait(0.3f); break; }
            case "close": InventoryGui.instance.Hide(); World.Frame(); break;
            case "click": Need(words, 1, 1, "click OBJECT"); UiHost.Click(Ui(words[1])); World.Frame(); break;
            case "middle": case "ctrl-middle":
                Need(words, 2, 2, words[0] + " X Y"); _ = Me;
                // LeftControl is held only for this one click, and the finally block releases it
                // even when the slot does not exist.
                Visible(); if (words[0] == "ctrl-middle") ZInput.HeldKeys.Add(KeyCode.LeftControl);
                try { if (!UiHost.ClickSlot(Whole(words[1]), Whole(words[2]), PointerEventData.InputButton.Middle)) throw new HostError("no such slot"); }
                finally { ZInput.HeldKeys.Remove(KeyCode.LeftControl); }
                World.Frame(); break;
            case "drag": Need(words, 4, 4, "drag X Y X2 Y2"); _ = Me; Drag(Whole(words[1]), Whole(words[2]), Whole(words[3]), Whole(words[4])); World.Frame(); break;
            case "type":
                {
                    // Every word after the object name is joined with single spaces, so extra
                    // spacing in the text is lost. onEndEdit is then fired as if the user had
                    // finished typing.
                    if (words.Count < 3) throw new HostError("usage: type OBJECT TEXT");
                    var field = Ui(words[1]).GetComponentInChildren<TMP_InputField>(true) ?? throw new HostError(words[1] + " is not an input field");
                    field.text = string.Join(" ", words.Skip(2)); field.onEndEdit.Invoke(field.text); World.Frame(); break;
                }
            case "stackall": _ = Me; if (!InventoryGui.instance.IsContainerOpen()) throw new HostError("no chest is open"); UiHost.Click(InventoryGui.instance.m_stackAllButton.gameObject); World.Frame(); break;
            case "hold": Need(words, 1, 1, "hold CHEST"); _ = Me; Hold(Chest(words[1])); break;
            case "use": Need(words, 1, 2, "use STATION [fuel]"); _ = Me; if (words.Count == 3 && words[2] != "fuel") throw new HostError("usage: use STATION [fuel]"); Use(Station(words[1]), words.Count == 3); World.Frame(); break;
            // After the recipe is selected, a frame passes before the Craft button is clicked, and
            // then 0.3 seconds pass.
            case "craft": Need(words, 1, 1, "craft ITEM"); _ = Me; Visible(); if (!InventoryGui.instance.SelectRecipe(words[1])) throw new HostError("no recipe " + words[1] + " here"); World.Frame(); UiHost.Click(Ui("Craft")); World.Wait(0.3f); break;
            case "hammer": _ = Me; Me.SetPlaceMode(WorldPrefabs.BuildPieces.ToList()); World.Frame(); break;
            case "build": Need(words, 3, 3, "build PIECE X Z"); _ = Me; Build(words[1], new Vector3(Number(words[2]), 0, Number(words[3]))); break;
            case "config": Config(words); break;
            case "show": Show(words); break;
            default: throw new HostError("unknown command: " + words[0]);
        }
    }

    static GameObject Ui(string name) => UiHost.Find(name) ?? throw new HostError("no active UI object named " + name);
    static void Visible() { if (!InventoryGui.IsVisible()) throw new HostError("the inventory is not open"); }

    /// <summary>
    /// COUNT is split into stacks by AddStacks; the optional X Y target a grid slot, and a single
    /// coordinate is rejected.
    /// </summary>
    static void Give(List<string> words)
    {
        Need(words, 2, 4, "give PREFAB COUNT [X Y]");
        if (words.Count == 4) throw new HostError("usage: give PREFAB COUNT [X Y]");
        var prefab = Prefab(words[1]);
        var count = Whole(words[2]);
        if (!AddStacks(Me.GetInventory(), prefab, count, words.Count == 5 ? new Vector2i(Whole(words[3]), Whole(words[4])) : null))
            Console.WriteLine("error: no room for all of the " + words[1]);
        World.Frame();
    }

    /// <summary>
    /// Splits count into stacks of at most the prefab's max stack size: 120 with a max of 50 adds
    /// 50, 50 and 20. With a slot given, every stack is aimed at that slot. It returns false at the
    /// first stack that does not fit, and earlier stacks stay. A count of 0 or less adds nothing
    /// and returns true.
    /// </summary>
    static bool AddStacks(Inventory inventory, GameObject prefab, int count, Vector2i? slot)
    {
        var max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        for (; count > 0; count -= max)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(max, count);
            if (!(slot is Vector2i at ? inventory.AddItem(item, at) : inventory.AddItem(item))) return false;
        }
        return true;
    }

    /// <summary>
    /// The first slot click picks the item up and the second drops it. Clearing the drag item
    /// afterwards leaves nothing on the cursor.
    /// </summary>
    static void Drag(int x, int y, int x2, int y2)
    {
        Visible();
        if (Me.GetInventory().GetItemAt(x, y) == null) throw new HostError($"slot {x},{y} is empty");
        if (!UiHost.ClickSlot(x, y) || !UiHost.ClickSlot(x2, y2)) throw new HostError("no such slot");
        InventoryGui.instance.SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// A plain interact records the hold start; the ten hold calls follow one frame apart.
    /// Container.Interact acts on a hold only once 0.5 seconds have passed since that start, and
    /// only once per press.
    /// </summary>
    static void Hold(Container chest)
    {
        chest.Interact(Me, false, false);
        World.Frame();
        for (var frame = 0; frame < 10; frame++) { chest.Interact(Me, true, false); World.Frame(); }
    }

    /// <summary>
    /// The station type is found from its component, and null items let the station pick from the
    /// player's inventory. Only the cooking station and smelter accept "fuel". An object with none
    /// of the three components is left alone.
    /// </summary>
    static void Use(GameObject station, bool fuel)
    {
        if (station.GetComponent<CraftingStation>() is CraftingStation bench && bench) { if (fuel) throw new HostError("a workbench takes no fuel"); bench.Interact(Me, false, false); }
        else if (station.GetComponent<Smelter>() is Smelter smelter && smelter) { if (fuel) smelter.OnAddFuel(null, Me, null); else smelter.OnAddOre(null, Me, null); }
        else if (station.GetComponent<CookingStation>() is CookingStation cooking && cooking) { if (fuel) cooking.OnAddFuelSwitch(null, Me, null); else cooking.OnInteract(Me); }
    }

    /// <summary>
    /// The piece is looked up by prefab name among the hammer's pieces. The placement point and a
    /// place-press time of now are set on the player, and then one second of game time passes.
    /// </summary>
    static void Build(string name, Vector3 position)
    {
        if (!Me.InPlaceMode()) throw new HostError("equip the hammer first");
        var piece = WorldPrefabs.BuildPieces.FirstOrDefault(p => p.name == name) ?? throw new HostError("no such piece: " + name);
        Me.SetSelectedPiece(piece);
        Me.m_placementPoint = position;
        Me.m_placePressedTime = Time.time;
        World.Wait(1);
    }

    /// <summary>
    /// A "[...]" line starts tracking a section only if it is exactly [SECTION]. The first KEY line
    /// inside it is rewritten as "KEY = VALUE", losing its indentation, with the value words joined
    /// by single spaces. The file's write time is then set one second ahead of now.
    /// </summary>
    static void Config(List<string> words)
    {
        if (words.Count < 4) throw new HostError("usage: config SECTION KEY VALUE");
        var path = Path.Combine(Paths.ConfigPath, "com.obdeza.InventoryTweaks.cfg");
        if (!File.Exists(path)) throw new HostError("no config file");
        var lines = File.ReadAllLines(path).ToList();
        var section = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            var text = lines[i].Trim();
            if (text.StartsWith("[")) section = text == "[" + words[1] + "]" ? i : -1;
            else if (section >= 0 && text.Split('=')[0].Trim() == words[2])
            {
                lines[i] = words[2] + " = " + string.Join(" ", words.Skip(3));
                File.WriteAllLines(path, lines);
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(1));
                return;
            }
        }
        throw new HostError("no setting " + words[2] + " in [" + words[1] + "]");
    }

    /// <summary>
    /// Example: "3,0 Wood x50", followed by " quality 2" or " crafter NAME" only when those apply.
    /// </summary>
    static string Describe(ItemDrop.ItemData item)
    {
        var text = $"{item.m_gridPos.x},{item.m_gridPos.y} {(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name)} x{item.m_stack}";
        if (item.m_quality > 1) text += " quality " + item.m_quality;
        if (!string.IsNullOrEmpty(item.m_crafterName)) text += " crafter " + item.m_crafterName;
        return text;
    }

    /// <summary>
    /// The inventory and chest listings run row by row and left to right within each row.
    /// </summary>
    void Show(List<string> words)
    {
        Need(words, 1, 2, "show inventory|chest NAME|station NAME|ui");
        switch (words[1])
        {
            case "inventory":
                foreach (var item in Me.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)) Console.WriteLine(Describe(item));
                ShowPins();
                break;
            case "chest":
                Need(words, 2, 2, "show chest NAME");
                var chest = Chest(words[2]);
                foreach (var item in chest.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)) Console.WriteLine(Describe(item));
                if (chest.GetInventory().GetAllItems().Count == 0) Console.WriteLine("(empty)");
                break;
            case "station": Need(words, 2, 2, "show station NAME"); ShowStation(Station(words[2])); break;
            case "ui": foreach (var text in UiHost.Describe()) Console.WriteLine(text); break;
            default: throw new HostError("usage: show inventory|chest NAME|station NAME|ui");
        }
    }

    /// <summary>
    /// Reads the plug-in's pin data from the player's custom data and prints nothing if it is
    /// absent.
    /// </summary>
    static void ShowPins()
    {
        if (!Me.m_customData.TryGetValue("com.obdeza.InventoryTweaks.pins.v1", out var json)) return;
        using var document = System.Text.Json.JsonDocument.Parse(json);
        foreach (var pin in document.RootElement.GetProperty("pins").EnumerateArray())
            Console.WriteLine($"pin {pin.GetProperty("x")},{pin.GetProperty("y")} {pin.GetProperty("prefab").GetString()}");
        foreach (var filter in document.RootElement.GetProperty("filters").EnumerateArray())
            Console.WriteLine("filter " + filter.GetProperty("prefab").GetString());
    }

    /// <summary>
    /// Any station with neither a Smelter nor a CookingStation is reported as a workbench. A
    /// cooking slot holding the empty string prints as "(empty)".
    /// </summary>
    static void ShowStation(GameObject station)
    {
        if (station.GetComponent<Smelter>() is Smelter smelter && smelter)
        {
            for (var i = 0; i < smelter.GetQueueSize(); i++) Console.WriteLine("queued " + smelter.GetQueuedOre(i));
            Console.WriteLine("fuel " + smelter.GetFuel().ToString(CultureInfo.InvariantCulture));
        }
        else if (station.GetComponent<CookingStation>() is CookingStation cooking && cooking)
        {
            for (var i = 0; i < cooking.m_slots.Length; i++) Console.WriteLine($"slot {i} " + (cooking.GetSlot(i) is { Length: > 0 } item ? item : "(empty)"));
            if (cooking.m_useFuel) Console.WriteLine("fuel " + cooking.GetFuel().ToString(CultureInfo.InvariantCulture));
        }
        else Console.WriteLine("a workbench");
    }
}
