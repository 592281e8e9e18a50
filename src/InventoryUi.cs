/*
 * Builds and maintains extra controls on the player inventory panel: a row of buttons cloned from
 * the panel's take-all (or craft) button, a control-hint text, a scrollable strip of pickup-filter
 * icons, and pin decorations with gray ghost icons on grid slots. EnsureButton rebuilds every
 * widget when it sees a different InventoryGui or has lost its combine button. It then asks
 * UpdateVisibility whether the plain inventory view is showing, and only then lays out the row and
 * refreshes labels, filter icons and hints. All widgets live in static fields, so one panel owns
 * them at a time, and Cleanup destroys them and resets the fields. The filter strip is rebuilt
 * only when the plugin's FilterRevision changes, and gray icons are cached per source sprite.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace InventoryTweaks;

internal static class InventoryUi
{
    /// <summary>
    /// Panel the current widgets were built for. A different panel in EnsureButton triggers a full
    /// rebuild, and UpdateVisibility returns false for any panel but this one.
    /// </summary>
    private static InventoryGui owner;
    private static Button combineButton, modeButton, automaticButton, pinBorderButton;
    private static Button resetButton, filterVisibilityButton;
    private static Image pinBorderFill;
    private static TMP_Text automaticLabel, resetLabel, filterVisibilityLabel;
    private static TMP_Text modeLabel, combineLabel, inventoryHints;
    private static GameObject filterRoot;
    private static RectTransform filterContent;
    private static Image inventoryBackground;
    /// <summary>
    /// -1 stands for "nothing rendered yet". It is compared with
    /// InventoryTweaksPlugin.FilterRevision and is put back to -1 whenever the strip is destroyed
    /// or recreated, so the icon list is rebuilt.
    /// </summary>
    private static int renderedFilterRevision = -1;
    /// <summary>
    /// One view per pickup filter entry, in PickupFilters order. The list index decides the icon's
    /// column and row in the strip.
    /// </summary>
    private static readonly List<FilterIconView> filterIcons = new();
    /// <summary>
    /// SlotDecoration components added to grid elements, kept so Cleanup can remove them from slots
    /// it did not create.
    /// </summary>
    private static readonly List<SlotDecoration> decorations = new();
    /// <summary>
    /// Maps a source sprite to its grayscale copy. After a failed conversion the source maps to
    /// itself, which is why Cleanup destroys only values that differ from their key.
    /// </summary>
    private static readonly Dictionary<Sprite, Sprite> grayIcons = new();
    /// <summary>
    /// Holds what each layout pass needs for one filter icon: the entry shown, the clickable
    /// button, its tooltip, the cloned cell's icon image (filled lazily), the cloned cell itself
    /// and the two cross bars resized with the cell.
    /// </summary>
    private sealed class FilterIconView
    {
        internal PickupFilterEntry entry;
        internal InventoryActionButton button;
        internal UITooltip tooltip;
        internal Image icon;
        internal RectTransform visual, crossA, crossB;
    }

    /// <summary>
    /// The first half (creation) runs only when the owner changes or the combine button is gone.
    /// The second half (layout and text refresh) runs on every call while the plain inventory view
    /// is showing.
    /// </summary>
    internal static void EnsureButton(InventoryGui gui)
    {
        // Unity objects test false once destroyed, so a torn-down panel also stops here.
        if (!gui || !gui.m_player) return;
        if (owner != gui || !combineButton)
        {
            // The filter strip is not recreated here. It is left null so UpdateFilterIcons builds
            // it lazily, and the revision reset forces its icons to be rebuilt.
            if (combineButton) Object.Destroy(combineButton.gameObject);
            if (filterRoot) Object.Destroy(filterRoot);
            filterRoot = null; filterIcons.Clear(); renderedFilterRevision = -1;
            owner = gui;
            // Looked up while filterRoot is null, so the strip cannot be picked as the panel
            // background.
            inventoryBackground = FindInventoryBackground(gui);
            var takeAll = gui.m_takeAllButton ? gui.m_takeAllButton : gui.m_craftButton;
            // Returning here leaves owner set but combineButton null, so the next call enters this
            // block again and retries.
            if (!takeAll) return;

            var go = new GameObject("InventoryTweaks_Combine", typeof(RectTransform),
                typeof(Image), typeof(InventoryActionButton));
            go.transform.SetParent(gui.m_player, false);
            var image = go.GetComponent<Image>();
            var source = takeAll.targetGraphic as Image;
            // The look is copied only when the template's target graphic is an Image. Otherwise
            // the new Image keeps its defaults.
            if (source)
            {
                image.sprite = source.sprite;
                image.type = source.type;
                image.color = source.color;
                image.material = source.material;
                image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            combineButton = go.GetComponent<Button>();
            combineButton.targetGraphic = image;
            combineButton.colors = takeAll.colors;
            combineButton.spriteState = takeAll.spriteState;
            // The new object has no Animator, so an Animation transition would have nothing to
            // drive. ColorTint takes its place, while other transitions are copied as they are.
            combineButton.transition = takeAll.transition == Selectable.Transition.Animation
                ? Selectable.Transition.ColorTint : takeAll.transition;
            // Navigation is a struct, so it must be copied, changed and assigned back. Mode None
            // keeps keyboard and gamepad focus from moving onto the button.
            var navigation = combineButton.navigation;
            navigation.mode = Navigation.Mode.None;
            combineButton.navigation = navigation;
            ((InventoryActionButton)combineButton).Command = InventoryButtonAction.Combine;
            var textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(go.transform, false);
            var label = textObject.GetComponent<TMP_Text>();
            combineLabel = label;
            // Passing true also searches inactive children, so a hidden label on the template
            // still supplies the font.
            var sourceLabel = takeAll.GetComponentInChildren<TMP_Text>(true);
            if (sourceLabel)
            {
                label.font = sourceLabel.font;
                label.fontSharedMaterial = sourceLabel.fontSharedMaterial;
                label.fontStyle = sourceLabel.fontStyle;
                label.color = sourceLabel.color;
                // Caps the starting size at 18 to match the auto-size range set below.
                label.fontSize = Mathf.Min(18, sourceLabel.fontSize);
            }
            label.text = ModText.Combine;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            // Auto sizing between 12 and 18 lets longer text shrink to fit inside the 7×2 inset
            // set just after.
            label.enableAutoSizing = true;
            label.fontSizeMin = 12; label.fontSizeMax = 18;
            var labelRect = (RectTransform)textObject.transform;
            labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(7, 2); labelRect.offsetMax = new Vector2(-7, -2);
            var tooltip = go.AddComponent<UITooltip>();
            ConfigureTooltip(tooltip, gui, takeAll);
            tooltip.m_topic = ModText.Combine;
            tooltip.m_text = ModText.CombineHint;

            if (modeButton) Object.Destroy(modeButton.gameObject);
            // Instantiating a component clones its whole GameObject, so each extra button inherits
            // the combine button's Image, label, tooltip and colors. The old copy is destroyed
            // first because this block can run again for a new panel.
            modeButton = Object.Instantiate(combineButton, gui.m_player, false);
            modeButton.name = "InventoryTweaks_Mode";
            // A fresh event drops any listeners copied from the combine button, so each clone
            // reacts only through its own Command.
            modeButton.onClick = new Button.ButtonClickedEvent();
            ((InventoryActionButton)modeButton).Command = InventoryButtonAction.TogglePlacement;
            modeLabel = modeButton.GetComponentInChildren<TMP_Text>(true);
            var modeTooltip = modeButton.GetComponent<UITooltip>();
            ConfigureTooltip(modeTooltip, gui, takeAll);
            modeTooltip.m_topic = ModText.ModeTitle;
            modeTooltip.m_text = ModText.ModeHint;

            if (automaticButton) Object.Destroy(automaticButton.gameObject);
            automaticButton = Object.Instantiate(combineButton, gui.m_player, false);
            automaticButton.name = "InventoryTweaks_AutomaticCombine";
            automaticButton.onClick = new Button.ButtonClickedEvent();
            ((InventoryActionButton)automaticButton).Command = InventoryButtonAction.ToggleAutomaticCombine;
            automaticLabel = automaticButton.GetComponentInChildren<TMP_Text>(true);
            // This button is a 30×30 square holding one letter, so auto sizing is turned off and
            // the size is fixed at 18.
            automaticLabel.enableAutoSizing = false;
            automaticLabel.fontSize = 18;
            var automaticTooltip = automaticButton.GetComponent<UITooltip>();
            ConfigureTooltip(automaticTooltip, gui, takeAll);
            automaticTooltip.m_topic = ModText.CombiningModeTitle;
            automaticTooltip.m_text = ModText.CombiningModeHint;

            if (pinBorderButton) Object.Destroy(pinBorderButton.gameObject);
            pinBorderButton = Object.Instantiate(combineButton, gui.m_player, false);
            pinBorderButton.name = "InventoryTweaks_PinBorder";
            pinBorderButton.onClick = new Button.ButtonClickedEvent();
            ((InventoryActionButton)pinBorderButton).Command = InventoryButtonAction.TogglePinnedSlotBorder;
            var borderLabel = pinBorderButton.GetComponentInChildren<TMP_Text>(true);
            // The pin-border button shows no text. Its state is shown by the colored fill added
            // below, inset 5 units on each side.
            if (borderLabel) borderLabel.gameObject.SetActive(false);
            var fillObject = new GameObject("StateColor", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(pinBorderButton.transform, false);
            var fillRect = (RectTransform)fillObject.transform;
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(5, 5); fillRect.offsetMax = new Vector2(-5, -5);
            pinBorderFill = fillObject.GetComponent<Image>();
            pinBorderFill.raycastTarget = false;
            var pinBorderTooltip = pinBorderButton.GetComponent<UITooltip>();
            ConfigureTooltip(pinBorderTooltip, gui, takeAll);
            pinBorderTooltip.m_topic = ModText.PinBorderTitle;
            // Starts from the current config value. The layout half rewrites the hint on every
            // call.
            pinBorderTooltip.m_text = ModText.PinBorderHint(InventoryTweaksPlugin.ShowPinnedSlotBorder.Value);

            if (resetButton) Object.Destroy(resetButton.gameObject);
            resetButton = Object.Instantiate(combineButton, gui.m_player, false);
            resetButton.name = "InventoryTweaks_Reset";
            resetButton.onClick = new Button.ButtonClickedEvent();
            ((InventoryActionButton)resetButton).Command = InventoryButtonAction.ResetPins;
            resetLabel = resetButton.GetComponentInChildren<TMP_Text>(true);
            var resetTooltip = resetButton.GetComponent<UITooltip>();
            ConfigureTooltip(resetTooltip, gui, takeAll);
            resetTooltip.m_topic = ModText.Reset;
            resetTooltip.m_text = ModText.ResetHint;

            if (filterVisibilityButton) Object.Destroy(filterVisibilityButton.gameObject);
            filterVisibilityButton = Object.Instantiate(combineButton, gui.m_player, false);
            filterVisibilityButton.name = "InventoryTweaks_FilterVisibility";
            filterVisibilityButton.onClick = new Button.ButtonClickedEvent();
            ((InventoryActionButton)filterVisibilityButton).Command = InventoryButtonAction.TogglePickupFilterVisibility;
            filterVisibilityLabel = filterVisibilityButton.GetComponentInChildren<TMP_Text>(true);
            var filterVisibilityTooltip = filterVisibilityButton.GetComponent<UITooltip>();
            ConfigureTooltip(filterVisibilityTooltip, gui, takeAll);
            filterVisibilityTooltip.m_topic = ModText.FilterVisibilityTitle;
            filterVisibilityTooltip.m_text = ModText.FilterVisibilityHint;

            if (inventoryHints) Object.Destroy(inventoryHints.gameObject);
            // Cloned from the combine label to reuse its font and material. The clone is a
            // separate object parented to the player panel, not to the button.
            inventoryHints = Object.Instantiate(combineLabel, gui.m_player, false);
            inventoryHints.name = "InventoryTweaks_ControlHints";
            inventoryHints.color = Color.white;
            inventoryHints.alignment = TextAlignmentOptions.TopLeft;
            inventoryHints.enableAutoSizing = false;
            inventoryHints.fontSize = combineLabel.fontSize;
            // No wrapping and no auto size, so each hint line stays on one row at the combine
            // label's size.
            inventoryHints.textWrappingMode = TextWrappingModes.NoWrap;
            inventoryHints.raycastTarget = false;
            inventoryHints.lineSpacing = 4;
            inventoryHints.margin = Vector4.zero;
        }
        // While a container or its panel is open the buttons stay hidden and nothing below runs.
        if (!UpdateVisibility(gui)) return;

        // Every widget is anchored at the panel's bottom-left with a top-left pivot, measured from
        // ButtonOffset. The row runs: automatic at x 0 (30 wide), pin border at 38 (30), combine
        // at 76 (140), mode at 224 (112), reset at 344 (80), filter visibility at 432 (140). Each
        // left edge is the previous edge plus its width plus 8, for example 76 + 140 + 8 = 224.
        var offset = InventoryTweaksPlugin.ButtonOffset.Value;
        var rect = (RectTransform)combineButton.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0, 0);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = offset + new Vector2(76, 0);
        rect.sizeDelta = new Vector2(140, 30);
        // Combine is greyed out while an item is being dragged or when there is no local player.
        combineButton.interactable = Player.m_localPlayer && !InventoryTweaksPlugin.IsDragging();
        var modeRect = (RectTransform)modeButton.transform;
        modeRect.anchorMin = modeRect.anchorMax = new Vector2(0, 0);
        modeRect.pivot = new Vector2(0, 1);
        modeRect.anchoredPosition = offset + new Vector2(224, 0);
        modeRect.sizeDelta = new Vector2(112, 30);
        modeButton.interactable = Player.m_localPlayer;
        // Labels and hints are rewritten on every pass, so changed config values and text show up
        // without a rebuild.
        modeLabel.text = ModText.Mode(InventoryTweaksPlugin.StrictAutoPickup.Value);
        combineLabel.text = ModText.Combine;
        {
        var tooltip = combineButton.GetComponent<UITooltip>();
        // Re-resolves the tooltip prefab if it was missing when the button was built.
        if (!tooltip.m_tooltipPrefab) ConfigureTooltip(tooltip, gui, gui.m_takeAllButton);
        tooltip.m_topic = ModText.Combine; tooltip.m_text = ModText.CombineHint;
        var modeTooltip = modeButton.GetComponent<UITooltip>();
        if (!modeTooltip.m_tooltipPrefab) ConfigureTooltip(modeTooltip, gui, gui.m_takeAllButton);
        modeTooltip.m_topic = ModText.ModeTitle; modeTooltip.m_text = ModText.ModeHint;
        var automaticRect = (RectTransform)automaticButton.transform;
        automaticRect.anchorMin = automaticRect.anchorMax = Vector2.zero;
        automaticRect.pivot = new Vector2(0, 1);
        automaticRect.anchoredPosition = offset;
        automaticRect.sizeDelta = new Vector2(30, 30);
        automaticButton.interactable = Player.m_localPlayer;
        // Shows "A" when AutoCombineOnPickup is on and "M" when it is off.
        automaticLabel.text = InventoryTweaksPlugin.AutoCombineOnPickup.Value ? "A" : "M";
        var automaticTooltip = automaticButton.GetComponent<UITooltip>();
        if (!automaticTooltip.m_tooltipPrefab) ConfigureTooltip(automaticTooltip, gui, gui.m_takeAllButton);
        automaticTooltip.m_topic = ModText.CombiningModeTitle;
        automaticTooltip.m_text = ModText.CombiningModeHint;
        var borderRect = (RectTransform)pinBorderButton.transform;
        borderRect.anchorMin = borderRect.anchorMax = Vector2.zero;
        borderRect.pivot = new Vector2(0, 1);
        borderRect.anchoredPosition = offset + new Vector2(38, 0);
        borderRect.sizeDelta = new Vector2(30, 30);
        pinBorderButton.interactable = Player.m_localPlayer;
        bool borderOn = InventoryTweaksPlugin.ShowPinnedSlotBorder.Value;
        // The fill colour is the only thing that shows whether the pinned-slot border is on.
        pinBorderFill.color = borderOn
            ? new Color(1, .78f, .12f, 1) : new Color(.32f, .2f, .12f, 1);
        var borderTooltip = pinBorderButton.GetComponent<UITooltip>();
        if (!borderTooltip.m_tooltipPrefab) ConfigureTooltip(borderTooltip, gui, gui.m_takeAllButton);
        borderTooltip.m_topic = ModText.PinBorderTitle;
        borderTooltip.m_text = ModText.PinBorderHint(borderOn);
        var resetRect = (RectTransform)resetButton.transform;
        resetRect.anchorMin = resetRect.anchorMax = Vector2.zero;
        resetRect.pivot = new Vector2(0, 1);
        resetRect.anchoredPosition = offset + new Vector2(344, 0);
        resetRect.sizeDelta = new Vector2(80, 30);
        resetButton.interactable = Player.m_localPlayer;
        resetLabel.text = ModText.Reset;
        var resetTooltip = resetButton.GetComponent<UITooltip>();
        if (!resetTooltip.m_tooltipPrefab) ConfigureTooltip(resetTooltip, gui, gui.m_takeAllButton);
        resetTooltip.m_topic = ModText.Reset; resetTooltip.m_text = ModText.ResetHint;
        var filterVisibilityRect = (RectTransform)filterVisibilityButton.transform;
        filterVisibilityRect.anchorMin = filterVisibilityRect.anchorMax = Vector2.zero;
        filterVisibilityRect.pivot = new Vector2(0, 1);
        filterVisibilityRect.anchoredPosition = offset + new Vector2(432, 0);
        filterVisibilityRect.sizeDelta = new Vector2(140, 30);
        filterVisibilityButton.interactable = Player.m_localPlayer;
        filterVisibilityLabel.text = ModText.FilterVisibility(InventoryTweaksPlugin.ShowPickupFilter.Value);
        var filterVisibilityTooltip = filterVisibilityButton.GetComponent<UITooltip>();
        if (!filterVisibilityTooltip.m_tooltipPrefab) ConfigureTooltip(filterVisibilityTooltip, gui, gui.m_takeAllButton);
        filterVisibilityTooltip.m_topic = ModText.FilterVisibilityTitle;
        filterVisibilityTooltip.m_text = ModText.FilterVisibilityHint;
        }
        // Filter icons are laid out before the hints. The two share the same position under the
        // row, and UpdateVisibility shows at most one of them.
        UpdateFilterIcons(gui);
        UpdateHints(gui);
    }

    /// <summary>
    /// Places the hint text 38 units below the row's top edge, which is the 30-high buttons plus an
    /// 8 gap. Its width runs to the panel's right edge, floored at 0. Its height is at least 48, or
    /// three lines of the label size (18 gives 54).
    /// </summary>
    private static void UpdateHints(InventoryGui gui)
    {
        if (!inventoryHints) return;
        var rect = (RectTransform)inventoryHints.transform;
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = InventoryTweaksPlugin.ButtonOffset.Value + new Vector2(0, -38);
        rect.sizeDelta = new Vector2(Mathf.Max(0, gui.m_player.rect.width - InventoryTweaksPlugin.ButtonOffset.Value.x),
            Mathf.Max(48, combineLabel.fontSize * 3));
        inventoryHints.fontSize = combineLabel.fontSize;
        inventoryHints.text = ModText.InventoryHints;
    }

    /// <summary>
    /// NearbyStorageUi is updated first on every call. The plain inventory view counts as showing
    /// only when no container is open and the container panel, if any, is inactive.
    /// </summary>
    internal static bool UpdateVisibility(InventoryGui gui)
    {
        if (!gui || owner != gui) return false;
        NearbyStorageUi.Update(gui);
        bool normalInventory = !gui.IsContainerOpen() && (!gui.m_container || !gui.m_container.gameObject.activeSelf);
        if (combineButton) combineButton.gameObject.SetActive(normalInventory);
        if (automaticButton) automaticButton.gameObject.SetActive(normalInventory);
        if (pinBorderButton) pinBorderButton.gameObject.SetActive(normalInventory);
        if (modeButton) modeButton.gameObject.SetActive(normalInventory);
        if (resetButton) resetButton.gameObject.SetActive(normalInventory);
        if (filterVisibilityButton) filterVisibilityButton.gameObject.SetActive(normalInventory);
        // Hints appear only when there are no pickup filters. The filter strip needs at least one
        // filter and one built icon, so the two never show together in the shared spot.
        if (inventoryHints) inventoryHints.gameObject.SetActive(normalInventory && InventoryTweaksPlugin.ShowControlHints.Value && InventoryTweaksPlugin.PickupFilters.Count == 0);
        if (filterRoot) filterRoot.SetActive(normalInventory && InventoryTweaksPlugin.ShowPickupFilter.Value && filterIcons.Count > 0 && InventoryTweaksPlugin.PickupFilters.Count > 0);
        return normalInventory;
    }

    /// <summary>
    /// Picks the largest sprite Image under the panel that covers at least 70% of the panel's width
    /// and height. For a 600×400 panel it must be at least 420×280. Images inside the filter strip
    /// or the player grid are skipped, ties keep the first one found, and null is returned when
    /// nothing qualifies.
    /// </summary>
    private static Image FindInventoryBackground(InventoryGui gui)
    {
        Image best = null;
        float bestArea = 0;
        foreach (var image in gui.m_player.GetComponentsInChildren<Image>(true))
        {
            if (!image.sprite || (filterRoot && image.transform.IsChildOf(filterRoot.transform)) ||
                (gui.m_playerGrid && image.transform.IsChildOf(gui.m_playerGrid.transform))) continue;
            var rect = image.rectTransform.rect;
            if (rect.width < gui.m_player.rect.width * .7f || rect.height < gui.m_player.rect.height * .7f) continue;
            float area = rect.width * rect.height;
            if (area <= bestArea) continue;
            best = image; bestArea = area;
        }
        return best;
    }

    /// <summary>
    /// Makes the filter strip look like the panel background. Without one it uses a fixed brown at
    /// 96% alpha.
    /// </summary>
    private static void ConfigureFilterBackground(Image background, InventoryGui gui)
    {
        var inventory = inventoryBackground ? inventoryBackground : FindInventoryBackground(gui);
        background.raycastTarget = false;
        if (!inventory) { background.color = new Color(.32f, .2f, .12f, .96f); return; }
        background.sprite = inventory.sprite;
        background.type = inventory.type;
        background.color = inventory.color;
        background.material = inventory.material;
        background.pixelsPerUnitMultiplier = inventory.pixelsPerUnitMultiplier;
        // The renderer-level colour is separate from Image.color, so copying it matches any tint
        // currently applied to the panel background.
        background.canvasRenderer.SetColor(inventory.canvasRenderer.GetColor());
    }

    private static void UpdateFilterIcons(InventoryGui gui)
    {
        if (!InventoryTweaksPlugin.ShowPickupFilter.Value) { if (filterRoot) filterRoot.SetActive(false); return; }
        if (!filterRoot)
        {
            // RectMask2D clips icons to the root, which also acts as the ScrollRect viewport.
            filterRoot = new GameObject("InventoryTweaks_PickupFilter", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            filterRoot.transform.SetParent(gui.m_player, false);
            ConfigureFilterBackground(filterRoot.GetComponent<Image>(), gui);
            // Turned back on after ConfigureFilterBackground disabled it, so the strip receives
            // wheel and drag events for scrolling.
            filterRoot.GetComponent<Image>().raycastTarget = true;
            filterContent = new GameObject("Content", typeof(RectTransform)).transform as RectTransform;
            filterContent.SetParent(filterRoot.transform, false);
            // Content is pinned to the top-left and grows downward as rows are added.
            filterContent.anchorMin = filterContent.anchorMax = filterContent.pivot = new Vector2(0, 1);
            var scrollRect = filterRoot.GetComponent<ScrollRect>();
            scrollRect.viewport = (RectTransform)filterRoot.transform;
            scrollRect.content = filterContent;
            scrollRect.horizontal = false; scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 40;
            var barObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barObject.transform.SetParent(filterRoot.transform, false);
            var barRect = (RectTransform)barObject.transform;
            // A 12-wide bar along the right edge, full height. The root adds 16 to its width to
            // leave room for it.
            barRect.anchorMin = new Vector2(1, 0); barRect.anchorMax = Vector2.one;
            barRect.pivot = new Vector2(1, .5f); barRect.sizeDelta = new Vector2(12, 0);
            barObject.GetComponent<Image>().color = new Color(.1f, .08f, .04f, .8f);
            var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleObject.transform.SetParent(barRect, false);
            var handleRect = (RectTransform)handleObject.transform;
            handleRect.anchorMin = Vector2.zero; handleRect.anchorMax = Vector2.one;
            handleRect.sizeDelta = Vector2.zero;
            handleObject.GetComponent<Image>().color = new Color(.95f, .7f, .1f, 1);
            var bar = barObject.GetComponent<Scrollbar>();
            bar.handleRect = handleRect;
            bar.targetGraphic = handleObject.GetComponent<Image>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            scrollRect.verticalScrollbar = bar;
            // AutoHide hides the bar whenever the content fits in the viewport.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            renderedFilterRevision = -1;
        }
        // Rebuilds all icon buttons only when the filter set has changed since the last build.
        if (renderedFilterRevision != InventoryTweaksPlugin.FilterRevision)
        {
            foreach (var view in filterIcons) if (view.button) Object.Destroy(view.button.gameObject);
            filterIcons.Clear();
            var nativeCell = gui.m_playerGrid && gui.m_playerGrid.m_elementPrefab
                ? gui.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>() : null;
            // Without a grid cell prefab no icons can be built. The revision is not recorded, so
            // the next call tries again, and layout is skipped.
            if (!nativeCell || !nativeCell.m_icon) { return; }
            foreach (var entry in InventoryTweaksPlugin.PickupFilters)
            {
                var iconObject = new GameObject("Filtered_" + entry.prefab, typeof(RectTransform), typeof(Image), typeof(InventoryActionButton));
                iconObject.transform.SetParent(filterContent, false);
                // The outer Image is transparent and serves only as the click target for the
                // button.
                var icon = iconObject.GetComponent<Image>(); icon.color = Color.clear;
                var button = iconObject.GetComponent<InventoryActionButton>();
                button.targetGraphic = icon; button.transition = Selectable.Transition.None;
                var navigation = button.navigation; navigation.mode = Navigation.Mode.None; button.navigation = navigation;
                // Clicking removes the filter for this entry's prefab.
                button.Command = InventoryButtonAction.RemovePickupFilter; button.FilterPrefab = entry.prefab;

                // A clone of a real grid slot gives each filter the native slot look.
                var visual = Object.Instantiate(nativeCell, iconObject.transform, false);
                visual.name = "NativeCellVisual";
                var visualGraphic = visual.m_button ? visual.m_button.targetGraphic : null;
                // Resting tint of grid slots: normalColor times colorMultiplier under ColorTint,
                // for example (.8,.8,.8,1)×1. Otherwise it is white. It is applied after the
                // clone's own button is removed, since nothing else would set it.
                var baseColor = nativeCell.m_button && nativeCell.m_button.transition == Selectable.Transition.ColorTint
                    ? nativeCell.m_button.colors.normalColor * nativeCell.m_button.colors.colorMultiplier : Color.white;
                // The icon stays hidden until the layout pass finds a sprite for this entry.
                var visualIcon = visual.m_icon; visualIcon.sprite = null; visualIcon.enabled = false;
                visualIcon.color = Color.white;
                if (visual.m_selected) visual.m_selected.SetActive(false);
                if (visual.m_durability) visual.m_durability.gameObject.SetActive(false);
                if (visual.m_equiped) visual.m_equiped.enabled = false;
                if (visual.m_queued) visual.m_queued.enabled = false;
                if (visual.m_noteleport) visual.m_noteleport.enabled = false;
                if (visual.m_food) visual.m_food.enabled = false;
                if (visual.m_dropFocus) visual.m_dropFocus.color = Color.clear;
                // Only Images survive, with raycasts off so clicks fall through to the outer
                // button. Every other behaviour (the cell's button, scripts, text) is disabled at
                // once, because Destroy takes effect only later in the frame.
                foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour is Image image) image.raycastTarget = false;
                    else { behaviour.enabled = false; Object.Destroy(behaviour); }
                }
                if (visualGraphic) visualGraphic.canvasRenderer.SetColor(baseColor);
                var visualRect = (RectTransform)visual.transform;
                // Centered in the button. Its size and scale are set in the layout loop.
                visualRect.anchorMin = visualRect.anchorMax = visualRect.pivot = new Vector2(.5f, .5f);
                visualRect.anchoredPosition = Vector2.zero;
                // Two bars rotated +45 and -45 degrees form an X over the slot.
                var crossA = AddFilterCross(iconObject.transform, 45);
                var crossB = AddFilterCross(iconObject.transform, -45);
                var tooltip = iconObject.AddComponent<UITooltip>();
                ConfigureTooltip(tooltip, gui, gui.m_takeAllButton);
                filterIcons.Add(new FilterIconView { entry = entry, button = button, tooltip = tooltip, icon = visualIcon, visual = visualRect, crossA = crossA, crossB = crossB });
            }
            renderedFilterRevision = InventoryTweaksPlugin.FilterRevision;
        }
        var grid = gui.m_playerGrid;
        var cellRect = grid && grid.m_elementPrefab ? grid.m_elementPrefab.transform as RectTransform : null;
        // Slot size comes from the grid prefab, defaulting to 64×64.
        Vector2 cell = cellRect ? cellRect.rect.size : new Vector2(64, 64);
        var gridScale = grid && grid.m_gridRoot ? grid.m_gridRoot.lossyScale : gui.m_player.lossyScale;
        var playerScale = gui.m_player.lossyScale;
        // Ratio of grid scale to panel scale, so icons placed in panel space look as big as real
        // slots. A grid at 0.8 under a panel at 1 turns a 70 cell into 56.
        var scale = new Vector3(Mathf.Abs(gridScale.x / playerScale.x), Mathf.Abs(gridScale.y / playerScale.y), 1);
        var size = new Vector2(cell.x * scale.x, cell.y * scale.y);
        float spacing = grid ? grid.m_elementSpace : cell.x + 6;
        // Step is the icon size plus 4, or the grid's own spacing scaled, whichever is larger.
        // Spacing 74 at 0.8 gives 59.2, below 56 + 4 = 60, so the step is 60.
        var step = new Vector2(Mathf.Max(size.x + 4, spacing * scale.x), Mathf.Max(size.y + 4, spacing * scale.y));
        var offset = InventoryTweaksPlugin.ButtonOffset.Value;
        // Room for icons is the panel width less the positive part of offset.x and 24, but at
        // least one icon wide.
        float availableWidth = Mathf.Max(size.x, gui.m_player.rect.width - Mathf.Max(0, offset.x) - 24);
        // n icons need (n−1)·step + size. With width 556, step 60 and size 56: floor((556 + 60 −
        // 56)/60) = 9 columns, using 8·60 + 56 = 536.
        int columns = Mathf.Max(1, Mathf.FloorToInt((availableWidth + step.x - size.x) / step.x));
        var root = (RectTransform)filterRoot.transform;
        root.anchorMin = root.anchorMax = Vector2.zero;
        root.pivot = new Vector2(0, 1);
        root.anchoredPosition = offset + new Vector2(0, -38);
        int visibleColumns = Mathf.Min(columns, filterIcons.Count);
        // Rows round up: 20 icons in 9 columns give 3 rows. The height drops the trailing gap:
        // 3·60 − 4 = 176.
        int rows = Mathf.CeilToInt(filterIcons.Count / (float)columns);
        float contentHeight = Mathf.Max(0, rows * step.y - (step.y - size.y));
        var canvas = root.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases need a null camera for the conversion below.
        var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        // A point 8 pixels in from the screen's bottom-left corner, in panel-local space, marks
        // how far down the strip may reach.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(gui.m_player, new Vector2(8, 8), camera, out var localPoint);
        // Panel-local y of the strip's top edge, since the anchor sits at the panel's bottom-left
        // and the pivot at the top.
        float bottom = gui.m_player.rect.yMin + root.anchoredPosition.y;
        // When less than one icon height fits above the screen margin, the strip is raised by the
        // shortfall. Top −300, margin −340 and size 56 give 40 < 56, so it rises 16 to −284.
        if (bottom - localPoint.y < size.y)
        {
            root.anchoredPosition += new Vector2(0, size.y - (bottom - localPoint.y));
            bottom = localPoint.y + size.y;
        }
        // The viewport shows all content when it fits, else only the room down to the margin (at
        // least one icon), and the rest scrolls.
        float viewportHeight = Mathf.Min(contentHeight, Mathf.Max(size.y, bottom - localPoint.y));
        // Width covers the visible columns minus the trailing gap, plus 16 for the scrollbar. The
        // content width leaves those 16 out.
        root.sizeDelta = new Vector2(Mathf.Max(0, visibleColumns * step.x - (step.x - size.x)) + 16, viewportHeight);
        filterContent.sizeDelta = new Vector2(root.sizeDelta.x - 16, contentHeight);
        // Keeps the scroll position valid after content shrinks, within 0 to contentHeight −
        // viewportHeight.
        filterContent.anchoredPosition = new Vector2(0, Mathf.Clamp(filterContent.anchoredPosition.y, 0, Mathf.Max(0, contentHeight - viewportHeight)));
        filterRoot.SetActive(filterIcons.Count > 0);
        for (int i = 0; i < filterIcons.Count; ++i)
        {
            var view = filterIcons[i];
            var iconRect = (RectTransform)view.button.transform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0, 1);
            iconRect.pivot = new Vector2(0, 1);
            // Row-major placement: with 9 columns, icon 10 sits at column 1, row 1, so (step.x,
            // −step.y).
            iconRect.anchoredPosition = new Vector2(i % columns * step.x, -(i / columns) * step.y);
            iconRect.sizeDelta = size;
            // The cloned cell keeps its native size and is scaled instead, so its inner layout
            // matches real grid slots.
            view.visual.sizeDelta = cell;
            view.visual.localScale = scale;
            // Each bar is 1.06 times the smaller side long and 4.5% of it thick, at least 2. A 56
            // icon gives 59.36 × 2.52.
            var barSize = new Vector2(Mathf.Min(size.x, size.y) * 1.06f, Mathf.Max(2, Mathf.Min(size.x, size.y) * .045f)); view.crossA.sizeDelta = view.crossB.sizeDelta = barSize;
            view.button.interactable = Player.m_localPlayer;
            // Sprites are loaded lazily, once the item database exists, and only until one is
            // found.
            if (!view.icon.sprite && ObjectDB.instance)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(view.entry.prefab);
                var source = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (source && source.m_itemData.m_shared.m_icons.Length > 0)
                {
                    var icons = source.m_itemData.m_shared.m_icons;
                    // Out-of-range variants are clamped. Variant 5 with 3 icons uses index 2, and
                    // a negative variant uses index 0.
                    view.icon.sprite = icons[Mathf.Clamp(view.entry.variant, 0, icons.Length - 1)];
                    view.icon.enabled = true;
                }
            }
            if (!view.tooltip.m_tooltipPrefab) ConfigureTooltip(view.tooltip, gui, gui.m_takeAllButton);
            // The topic uses the display name or falls back to the prefab name, localized when
            // localization is available.
            string itemName = view.entry.displayName ?? view.entry.prefab;
            view.tooltip.m_topic = Localization.instance != null
                ? Localization.instance.Localize(itemName) : itemName;
            view.tooltip.m_text = ModText.FilterHint;
        }
    }

    /// <summary>
    /// Makes one thin bar, centered and rotated by angle. Its size is set in the layout loop, and
    /// it ignores raycasts so the icon stays clickable.
    /// </summary>
    private static RectTransform AddFilterCross(Transform parent, float angle)
    {
        var go = new GameObject("RedCross", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.pivot = new Vector2(.5f, .5f);
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.anchoredPosition = Vector2.zero;
        rect.localRotation = Quaternion.Euler(0, 0, angle);
        var image = go.GetComponent<Image>(); image.color = new Color(1, .08f, .06f, .9f);
        image.raycastTarget = false;
        return rect;
    }

    /// <summary>
    /// Looks for a tooltip prefab in order: the template button's tooltip, the grid cell prefab's
    /// tooltip, then any other tooltip under the panel, inactive ones included. With none found the
    /// tooltip is disabled rather than left without a prefab.
    /// </summary>
    internal static void ConfigureTooltip(UITooltip tooltip, InventoryGui gui, Button template)
    {
        GameObject prefab = null;
        var sourceTooltip = template ? template.GetComponent<UITooltip>() : null;
        if (sourceTooltip && sourceTooltip.m_tooltipPrefab)
            prefab = sourceTooltip.m_tooltipPrefab;
        if (!prefab && gui.m_playerGrid && gui.m_playerGrid.m_elementPrefab)
        {
            var nativeCell = gui.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>();
            if (nativeCell && nativeCell.m_tooltip && nativeCell.m_tooltip.m_tooltipPrefab)
                prefab = nativeCell.m_tooltip.m_tooltipPrefab;
        }
        if (!prefab)
        {
            foreach (var candidate in gui.GetComponentsInChildren<UITooltip>(true))
                if (candidate != tooltip && candidate.m_tooltipPrefab)
                {
                    prefab = candidate.m_tooltipPrefab; break;
                }
        }
        tooltip.m_tooltipPrefab = prefab;
        tooltip.enabled = prefab != null;
    }

    /// <summary>
    /// Called with a grid's elements. Each slot gets a SlotDecoration once, which is tracked for
    /// Cleanup, and then its pinned and mismatch state is refreshed from
    /// InventoryTweaksPlugin.Pins. EnsurePins runs first so the pin set is ready before it is read.
    /// </summary>
    internal static void UpdateGrid(InventoryGrid grid, List<InventoryElement> elements)
    {
        InventoryTweaksPlugin.EnsurePins();
        foreach (var element in elements)
        {
            var decoration = element.GetComponent<SlotDecoration>();
            if (!decoration)
            {
                decoration = element.gameObject.AddComponent<SlotDecoration>();
                decoration.Initialize(element);
                decorations.Add(decoration);
            }
            var pin = Rules.PinAt(InventoryTweaksPlugin.Pins, element.Position.x, element.Position.y);
            var item = grid.GetInventory().GetItemAt(element.Position.x, element.Position.y);
            decoration.SetPinned(pin != null);
            // A mismatch needs both a pin and an item in the slot. The item, described by the
            // plugin, must fail the pin's Matches test.
            decoration.SetMismatch(pin != null && item != null &&
                !pin.Matches(InventoryTweaksPlugin.Describe(item)));
            // An empty pinned slot shows a gray ghost of the pinned item and a tooltip naming it.
            if (pin != null && item == null)
            {
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(pin.prefab) : null;
                var source = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (source && source.m_itemData.m_shared.m_icons.Length > 0)
                {
                    var icons = source.m_itemData.m_shared.m_icons;
                    var original = icons[Mathf.Clamp(pin.variant, 0, icons.Length - 1)];
                    element.m_icon.sprite = GrayIcon(original);
                    // RGB .8 dims the gray copy, and the alpha comes from the GhostOpacity
                    // setting.
                    element.m_icon.color = new Color(.8f, .8f, .8f, InventoryTweaksPlugin.GhostOpacity.Value);
                    element.m_icon.enabled = true;
                }
                // Without localization the plain prefab name is used, not the display name.
                var name = Localization.instance != null ? Localization.instance.Localize(pin.displayName ?? pin.prefab) : pin.prefab;
                var detail = ModText.PinnedHint;
                if (pin.matchCreator)
                {
                    // Creator lines appear only for creator-matching pins, using the crafter name
                    // or the numeric id when the name is empty. Quality is added only when
                    // Rules.MatchCraftedQuality is also set.
                    detail += "\n" + ModText.Creator + (string.IsNullOrEmpty(pin.crafterName) ? pin.crafterId.ToString() : pin.crafterName);
                    if (Rules.MatchCraftedQuality)
                        detail += "\n" + ModText.Quality + pin.quality;
                }
                element.m_tooltip.Set(name, detail, grid.m_tooltipAnchor, default);
            }
        }
    }

    /// <summary>
    /// Results are cached per source, so each sprite is converted once.
    /// </summary>
    private static Sprite GrayIcon(Sprite source)
    {
        if (!source) return null;
        if (grayIcons.TryGetValue(source, out var existing)) return existing;
        // The active render texture is saved and restored in finally, and the temporary texture is
        // released there too, whether or not the conversion succeeds.
        var previous = RenderTexture.active;
        RenderTexture intermediate = null; Texture2D texture = null;
        try
        {
            var r = source.textureRect;
            intermediate = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // Blitting the whole texture through the GPU gives readable pixels even when the
            // source texture is not CPU-readable.
            Graphics.Blit(source.texture, intermediate);
            RenderTexture.active = intermediate;
            texture = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false, true);
            // Copies only the sprite's rectangle from the active render texture into the new
            // texture at 0,0.
            texture.ReadPixels(r, 0, 0);
            var pixels = texture.GetPixels();
            for (int i = 0; i < pixels.Length; ++i)
            {
                // Color.grayscale gives a weighted luminance. Alpha is kept so the shape's
                // transparency is unchanged.
                float luminance = pixels[i].grayscale;
                pixels[i] = new Color(luminance, luminance, luminance, pixels[i].a);
            }
            // Uploads without mipmaps and drops the CPU copy of the pixels.
            texture.SetPixels(pixels); texture.Apply(false, true);
            // The new sprite covers the whole texture with a centered pivot and the source's
            // pixels per unit.
            var result = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(.5f, .5f), source.pixelsPerUnit);
            grayIcons[source] = result;
            return result;
        }
        catch (System.Exception error)
        {
            // On failure any partial texture is freed and the source is cached as its own result,
            // so later calls return it without retrying.
            if (texture) Object.Destroy(texture);
            grayIcons[source] = source;
            InventoryTweaksPlugin.Instance.LogWarning("Gray icon fallback: " + error.Message);
            return source;
        }
        finally { RenderTexture.active = previous; if (intermediate) RenderTexture.ReleaseTemporary(intermediate); }
    }

    /// <summary>
    /// Tears everything down and nulls every field, so the next EnsureButton call builds from
    /// scratch. Only decoration components are removed, not the grid elements they sit on.
    /// </summary>
    internal static void Cleanup()
    {
        NearbyStorageUi.Cleanup();
        if (combineButton) Object.Destroy(combineButton.gameObject);
        if (modeButton) Object.Destroy(modeButton.gameObject);
        if (automaticButton) Object.Destroy(automaticButton.gameObject);
        if (pinBorderButton) Object.Destroy(pinBorderButton.gameObject);
        if (resetButton) Object.Destroy(resetButton.gameObject);
        if (filterVisibilityButton) Object.Destroy(filterVisibilityButton.gameObject);
        if (inventoryHints) Object.Destroy(inventoryHints.gameObject);
        if (filterRoot) Object.Destroy(filterRoot);
        filterRoot = null; filterIcons.Clear(); renderedFilterRevision = -1;
        foreach (var decoration in decorations) if (decoration) Object.Destroy(decoration);
        decorations.Clear();
        combineButton = null;
        modeButton = null;
        automaticButton = null;
        pinBorderButton = null;
        pinBorderFill = null;
        resetButton = null;
        filterVisibilityButton = null;
        automaticLabel = null;
        resetLabel = null;
        filterVisibilityLabel = null;
        modeLabel = combineLabel = null;
        inventoryHints = null;
        owner = null;
        inventoryBackground = null;
        // Only generated sprites and their textures are destroyed. Fallback entries map to the
        // source sprite, which this code did not create.
        foreach (var pair in grayIcons)
        {
            if (pair.Value && pair.Value != pair.Key)
            {
                Object.Destroy(pair.Value.texture);
                Object.Destroy(pair.Value);
            }
        }
        grayIcons.Clear();
    }
}
