// Stand-in helpers for the host: finds and clicks UI objects of the game's canvases and lists the plug-in's UI for `show ui`.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class UiHost
{
    public static IEnumerable<GameObject> Roots() => new Component[] { InventoryGui.instance, Hud.instance, UnifiedPopup.instance, FejdStartup.instance }
        .Where(c => c).Select(c => c.gameObject);

    static IEnumerable<Transform> Walk(Transform t)
    {
        yield return t;
        for (int i = 0; i < t.childCount; i++) foreach (var d in Walk(t.GetChild(i))) yield return d;
    }

    public static GameObject Find(string name) => Roots().SelectMany(r => Walk(r.transform)).Select(t => t.gameObject).FirstOrDefault(g => g.activeInHierarchy && g.name == name);

    public static void Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        var c = new Vector3[4];
        ((RectTransform)go.transform).GetWorldCorners(c);
        var e = new PointerEventData { button = button, pointerPress = go, position = (Vector2)((c[0] + c[2]) / 2) };
        foreach (var h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(e);
    }

    public static bool ClickSlot(int x, int y, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        var e = InventoryGui.IsVisible() ? InventoryGui.instance.m_playerGrid.GetElement(x, y) : null;
        if (!e) return false;
        Click(e.gameObject, button);
        return true;
    }

    static string Label(GameObject g, Graphic skip = null) => string.Join(" ", g.GetComponentsInChildren<TMP_Text>().Where(t => t != skip && !t.GetComponentInParent<TMP_InputField>()).Select(t => t.text.Replace("\n", " | ")).Where(t => t.Length > 0));

    public static List<string> Describe()
    {
        var lines = new List<string>();
        foreach (var t in Roots().SelectMany(r => Walk(r.transform)))
        {
            var g = t.gameObject;
            if (!g.activeInHierarchy || !Walk2Up(t).Any(p => p.name.StartsWith("InventoryTweaks_"))) continue;
            string off = g.GetComponent<Selectable>() is Selectable s && !s.interactable ? " (disabled)" : "";
            var tip = g.GetComponent<UITooltip>();
            string topic = tip && !string.IsNullOrEmpty(tip.m_topic) ? " tip: " + UiBuild.L(tip.m_topic) : "";
            if (g.GetComponent<TMP_InputField>() is TMP_InputField input && input) lines.Add($"input {g.name} = {input.text}{off}");
            else if (g.GetComponent<Toggle>() is Toggle toggle && toggle) lines.Add($"toggle {g.name} [{(toggle.isOn ? "x" : " ")}] \"{Label(g, toggle.graphic)}\"{off}");
            else if (g.GetComponent<Button>() is Button b && b) lines.Add($"button {g.name} \"{Label(g)}\"{off}{topic}");
            else if (g.name.StartsWith("InventoryTweaks_") && g.GetComponent<TMP_Text>() is TMP_Text text && text) lines.Add($"text {g.name} \"{text.text.Replace("\n", " | ")}\"");
        }
        var gui = InventoryGui.instance;
        if (InventoryGui.IsVisible())
        {
            var inv = gui.m_playerGrid.GetInventory();
            foreach (var e in gui.m_playerGrid.m_elements)
            {
                var flags = new List<string>();
                foreach (var (child, word) in new[] { ("InventoryTweaks_Lock", "lock"), ("InventoryTweaks_PinnedFrame", "border"), ("InventoryTweaks_PinMismatch", "mismatch") })
                    if (e.transform.Find(child) is Transform c && c && c.gameObject.activeSelf) flags.Add(word);
                if (inv != null && inv.GetItemAt(e.Position.x, e.Position.y) == null && e.m_icon.enabled && e.m_icon.sprite) flags.Add("ghost");
                if (flags.Count > 0) lines.Add($"slot {e.Position.x},{e.Position.y} {string.Join(" ", flags)} tip: {UiBuild.L(e.m_tooltip.m_topic)} / {UiBuild.L(e.m_tooltip.m_text).Replace("\n", " | ")}");
            }
            if (gui.m_crafting.gameObject.activeInHierarchy)
            {
                foreach (var p in gui.m_availableRecipes)
                    lines.Add($"recipe {p.Recipe.m_item.name} {(p.CanCraft ? "craftable" : "not craftable")}{(p.Recipe == gui.m_selectedRecipe.Recipe ? " (selected)" : "")}");
                Requirements(lines, "requirement", gui.m_recipeRequirementList);
            }
        }
        if (Hud.IsPieceSelectionVisible())
        {
            foreach (var b in Hud.instance.m_buildUi.m_buttons)
                lines.Add($"piece {b.Piece.name} {(b.m_available ? "available" : "not available")}{(Player.m_localPlayer && Player.m_localPlayer.GetSelectedPiece() == b.Piece ? " (selected)" : "")}");
            if (Hud.instance.m_pieceInfo.gameObject.activeSelf) Requirements(lines, "piece requirement", Hud.instance.m_requirementItems);
        }
        if (UnifiedPopup.IsVisible())
        {
            var p = UnifiedPopup.instance;
            lines.Add($"popup header \"{p.headerText.text}\"");
            lines.Add($"popup text \"{p.bodyText.text.Replace("\n", " | ")}\"");
            lines.Add($"popup button {p.buttonCenter.name} \"{p.buttonCenter.GetComponentInChildren<TMP_Text>(true).text}\"");
        }
        return lines;
    }

    static IEnumerable<Transform> Walk2Up(Transform t) { for (; t; t = t.parent) yield return t; }

    static void Requirements(List<string> lines, string word, GameObject[] items)
    {
        foreach (var r in items.Where(r => r.activeSelf))
            lines.Add($"{word} {r.transform.Find("res_name").GetComponent<TMP_Text>().text} {r.transform.Find("res_amount").GetComponent<TMP_Text>().text}");
    }
}
