/*
 * Shows a compatibility warning once per launch at the main menu while the config flag is on.
 * While the notice is up, it reshapes the game's shared UnifiedPopup: it relabels the button,
 * forces the background cover on, shrinks the body text and adds a "don't show again" toggle with
 * controller navigation. Decorate stores the original widget values in static fields and Restore
 * puts them back and destroys the added row. Patches call Restore before every popup Show and
 * Hide, so other popups get the unmodified widgets.
 */
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InventoryTweaks;

internal static class StartupNotice
{
    internal static ConfigEntry<bool> ShowNotice = null!;
    /// <summary>
    /// Once set, the notice is not shown again in this process, whatever the config says.
    /// </summary>
    private static bool shown;
    /// <summary>
    /// Mirrors the toggle, and is reset to unticked each time the notice is built.
    /// </summary>
    private static bool dontShow;

    internal static void Bind(ConfigFile config)
    {
        ShowNotice = config.Bind("Startup", "ShowCompatibilityNotice", true,
            "Show the InventoryTweaks compatibility notice once per game launch at the main menu. Untick via Don't show again. Shared by all characters in this profile. / Показывать предупреждение InventoryTweaks в главном меню один раз за запуск игры. Чекбокс «Не показывать больше» отключает его для всех персонажей этого профиля.");
    }

    internal static void Tick(FejdStartup startup)
    {
        // Waits until the main menu is active, the popup system is ready and no other popup is
        // showing. Batch mode never shows it.
        if (Application.isBatchMode || shown || !ShowNotice.Value || !startup.m_mainMenu
            || !startup.m_mainMenu.activeInHierarchy || !UnifiedPopup.IsAvailable() || UnifiedPopup.IsVisible())
        {
            return;
        }
        dontShow = false;
        notice = new WarningPopup(CraftingSettings.Text("Внимание!", "Attention!"),
            CraftingSettings.Text(
                "Вы используете модификацию InventoryTweaks - это комплексная переработка механик инвентаря, включая крафт из сундуков и перемещение предметов в сундуки в радиусе.\nОтключите другие модификации, которые делают подобное, чтобы избежать конфликтов!",
                "You are using InventoryTweaks, a comprehensive overhaul of inventory mechanics, including crafting from chests and moving items into nearby chests.\nDisable other mods that provide similar functionality to avoid conflicts!"),
            Acknowledge, false);
        // Set before pushing so the next frame's Update postfix cannot queue a second copy.
        shown = true;
        UnifiedPopup.Push(notice);
        UnifiedPopup.SetFocus();
    }

    /// <summary>
    /// Decorate compares against this reference to recognise its own popup.
    /// </summary>
    private static WarningPopup notice = null!;
    private static GameObject? row;
    private static TMP_Text? body;
    private static Vector4 margin;
    private static bool autoSize;
    private static float minSize, maxSize, fontSize;
    private static GameObject? cover;
    private static bool coverActive;
    private static Button? acknowledgeButton;
    private static Navigation originalNavigation;
    /// <summary>
    /// The config is written and saved only if the toggle is ticked; otherwise the notice returns
    /// on the next launch.
    /// </summary>
    private static void Acknowledge()
    {
        if (dontShow) { ShowNotice.Value = false; InventoryTweaksPlugin.Instance.Config.Save(); }
        UnifiedPopup.Pop();
        // Cleared so later popups never match it in Decorate.
        notice = null!;
    }

    /// <summary>
    /// Fields are nulled after restoring, so a repeated call does nothing.
    /// </summary>
    internal static void Restore()
    {
        // Deactivating first hides the row at once, because Unity defers Destroy until the end of
        // the frame.
        if (row) { row!.SetActive(false); UnityEngine.Object.Destroy(row); }
        row = null;
        if (body) { body!.margin = margin; body.enableAutoSizing = autoSize; body.fontSizeMin = minSize; body.fontSizeMax = maxSize; body.fontSize = fontSize; }
        body = null;
        if (cover) cover!.SetActive(coverActive);
        cover = null;
        if (acknowledgeButton) acknowledgeButton!.navigation = originalNavigation;
        acknowledgeButton = null;
    }

    internal static void Decorate(UnifiedPopup popup, PopupBase current)
    {
        // Other popups shown through UnifiedPopup are left untouched.
        if (!ReferenceEquals(current, notice)) return;
        body = (TMP_Text)AccessTools.Field(typeof(UnifiedPopup), "bodyText").GetValue(popup);
        var button = (Button)AccessTools.Field(typeof(UnifiedPopup), "buttonCenter").GetValue(popup);
        cover = (GameObject)AccessTools.Field(typeof(UnifiedPopup), "fullScreenBackgroundCover").GetValue(popup);
        // The cover's prior state is remembered so Restore can put it back.
        if (cover) { coverActive = cover!.activeSelf; cover.SetActive(true); }
        button.GetComponentInChildren<TMP_Text>(true).text = CraftingSettings.Text("Понял", "Got it");

        margin = body!.margin;
        autoSize = body.enableAutoSizing;
        minSize = body.fontSizeMin;
        maxSize = body.fontSizeMax;
        fontSize = body.fontSize;
        // 44 extra units of bottom margin leave room for the 32-unit row placed 4 units above the
        // bottom.
        body.margin = new Vector4(margin.x, margin.y, margin.z, margin.w + 44f);
        body.enableAutoSizing = true;
        body.fontSizeMin = 14f;
        // Autosizing between 14 and the larger of 18 and the original size lets the longer text
        // fit the smaller area.
        body.fontSizeMax = Mathf.Max(18f, fontSize);

        // The row stretches along the bottom edge of the body text, with a transparent Image so it
        // receives clicks.
        row = new GameObject("InventoryTweaks_DontShowAgain", typeof(RectTransform), typeof(Image), typeof(Toggle));
        var rowRect = (RectTransform)row.transform;
        rowRect.SetParent(body.transform, false);
        rowRect.anchorMin = Vector2.zero;
        rowRect.anchorMax = new Vector2(1f, 0f);
        rowRect.pivot = new Vector2(.5f, 0f);
        rowRect.anchoredPosition = new Vector2(0f, 4f);
        rowRect.sizeDelta = new Vector2(0f, 32f);
        row.GetComponent<Image>().color = Color.clear;

        var checkbox = new GameObject("Checkbox", typeof(RectTransform), typeof(Image));
        checkbox.transform.SetParent(rowRect, false);
        var checkboxRect = (RectTransform)checkbox.transform;
        checkboxRect.anchorMax = checkboxRect.anchorMin = new Vector2(0f, .5f);
        checkboxRect.pivot = new Vector2(0f, .5f);
        checkboxRect.anchoredPosition = new Vector2(8f, 0f);
        checkboxRect.sizeDelta = new Vector2(26f, 26f);
        var boxImage = checkbox.GetComponent<Image>();
        var source = button.targetGraphic as Image;
        // The box borrows the button's sprite when the button's graphic is an Image.
        if (source) { boxImage.sprite = source!.sprite; boxImage.type = source.type; boxImage.color = source.color; }
        // Cloning the button label keeps the popup's font. The × acts as the toggle's "on"
        // graphic.
        var mark = Object.Instantiate(button.GetComponentInChildren<TMP_Text>(true), checkbox.transform, false);
        var markRect = (RectTransform)mark.transform;
        markRect.anchorMin = Vector2.zero;
        markRect.anchorMax = Vector2.one;
        markRect.offsetMin = markRect.offsetMax = Vector2.zero;
        mark.text = "×"; mark.fontSize = 24f; mark.alignment = TextAlignmentOptions.Center; mark.raycastTarget = false;

        // The 44-unit left offset clears the checkbox, which sits at x 8 with width 26.
        var label = Object.Instantiate(button.GetComponentInChildren<TMP_Text>(true), rowRect, false);
        var labelRect = (RectTransform)label.transform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(44f, 0f);
        labelRect.offsetMax = new Vector2(-4f, 0f);
        label.text = CraftingSettings.Text("Не показывать больше", "Don't show again");
        label.fontSize = 18f; label.enableAutoSizing = true; label.fontSizeMin = 14f; label.fontSizeMax = 18f; label.alignment = TextAlignmentOptions.Left; label.raycastTarget = false;

        var toggle = row.GetComponent<Toggle>();
        toggle.targetGraphic = boxImage;
        toggle.graphic = mark;
        // Setting the state without notifying avoids firing the listener before it is added.
        toggle.SetIsOnWithoutNotify(dontShow);
        toggle.onValueChanged.AddListener(value => dontShow = value);
        // Explicit links let a controller move down from the toggle to the button and up from the
        // button back to it. The button's original navigation is kept for Restore.
        var toggleNavigation = toggle.navigation;
        toggleNavigation.mode = Navigation.Mode.Explicit;
        toggleNavigation.selectOnDown = button;
        toggle.navigation = toggleNavigation;

        acknowledgeButton = button;
        originalNavigation = button.navigation;
        var buttonNavigation = originalNavigation;
        buttonNavigation.mode = Navigation.Mode.Explicit;
        buttonNavigation.selectOnUp = toggle;
        button.navigation = buttonNavigation;
    }
}

/// <summary>
/// Runs after every main-menu frame; Tick's guards make this cheap once the notice has been shown.
/// </summary>
[HarmonyPatch(typeof(FejdStartup), "Update")]
internal static class StartupNoticeMenuPatch
{
    private static void Postfix(FejdStartup __instance) => StartupNotice.Tick(__instance);
}

[HarmonyPatch(typeof(UnifiedPopup), "Show")]
internal static class StartupNoticePopupPatch
{
    /// <summary>
    /// Restore runs before any popup is shown, so an earlier decoration never carries over;
    /// Decorate then runs after it.
    /// </summary>
    private static void Prefix() => StartupNotice.Restore();
    private static void Postfix(UnifiedPopup __instance, PopupBase popup) => StartupNotice.Decorate(__instance, popup);
}

[HarmonyPatch(typeof(UnifiedPopup), "Hide")]
internal static class StartupNoticeHidePatch
{
    /// <summary>
    /// Hiding also restores the widgets.
    /// </summary>
    private static void Prefix() => StartupNotice.Restore();
}
