/*
 * Builds and runs a small resource-source bar for the crafting panel and the build menu, holding a
 * mode button, a radius field and two auto-feed checkboxes. Tick is the entry point: it decides
 * whether each bar should show, creates it through Create when it is missing or its root was
 * destroyed, then lets Update resync labels, toggles and tooltips from CraftingSettings and
 * AutoFeed. Tick also recomputes the craftability of recipe rows through reflection and re-queries
 * build piece requirements, caching the last mode and radius in static fields so this work reruns
 * only on change or on a timer. Each call to PositionBuild moves the build bar under the build
 * window, which FindBuildWindow locates from image bounds. Cleanup destroys both roots and clears
 * the panels, so the next Tick builds fresh ones.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace InventoryTweaks;

// Inventory/Chests selector rendered as one fixed pair in the craft and build panels.
internal static class CraftingUi
{
    // Available-recipe rows are a private non-serializable class.
    private static readonly FieldInfo RecipeRows = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    /// <summary>
    /// Element type of the recipe-row list, taken from the field's first generic argument; if the
    /// field were not generic, indexing [0] would throw while the class initializes.
    /// </summary>
    private static readonly Type RecipeRowType = RecipeRows.FieldType.GetGenericArguments()[0];
    private static readonly PropertyInfo RowRecipe = RecipeRowType.GetProperty("Recipe");
    private static readonly PropertyInfo RowItem = RecipeRowType.GetProperty("ItemData");
    private static readonly PropertyInfo RowElement = RecipeRowType.GetProperty("InterfaceElement");
    /// <summary>
    /// Only the setter of this property is used, fetched with nonPublic allowed in
    /// RefreshRecipeIcons.
    /// </summary>
    private static readonly PropertyInfo RowAvailable = RecipeRowType.GetProperty("CanCraft");
    /// <summary>
    /// Scratch buffer for GetWorldCorners, shared by every BoundsIn call; each call overwrites it,
    /// so corners must be read before the next call.
    /// </summary>
    private static readonly Vector3[] buildCorners = new Vector3[4];
    /// <summary>
    /// The three build menu containers below are merged by BuildContentBounds into one content
    /// rectangle.
    /// </summary>
    private static readonly FieldInfo BuildTabs = AccessTools.Field(typeof(BuildUi), "m_tabContainer");
    private static readonly FieldInfo BuildView = AccessTools.Field(typeof(BuildUi), "m_pieceView");
    private static readonly FieldInfo BuildTags = AccessTools.Field(typeof(BuildUi), "m_tagListContainer");

    /// <summary>
    /// One instance per context, craft or build, holding the created controls plus a snapshot of
    /// Key and Player that listeners compare against before writing settings.
    /// </summary>
    private sealed class Panel
    {
        internal GameObject Root;
        internal TMP_Text Label;
        internal TMP_InputField Input;
        internal UITooltip ModeTip;
        internal UITooltip RadiusTip;
        internal bool Build;
        /// <summary>
        /// Value of CraftingSettings.Key(Build) at the last sync; while it differs from the current
        /// key, the radius and checkbox listeners refuse to write.
        /// </summary>
        internal string Key;
        internal Player Player;
        /// <summary>
        /// Background rectangle of the build window; null when none was found, in which case
        /// PositionBuild retries or falls back to the content bounds.
        /// </summary>
        internal RectTransform Anchor;
        internal Toggle Ingredients, Food;
        internal TMP_Text IngredientsLabel, FoodLabel;
        internal UITooltip IngredientsTip, FoodTip;
        /// <summary>
        /// False after a hide, so the next shown Update resyncs the AutoFeed radius.
        /// </summary>
        internal bool Visible;
    }
    private static Panel craft, build;
    /// <summary>
    /// Last build mode and radius for which piece requirements were refreshed;
    /// buildRequirementsReady false forces one refresh.
    /// </summary>
    private static bool buildRequirementsReady, lastBuildChests;
    /// <summary>
    /// nextRecipeRefresh is an unscaled-time deadline; recipeChests and recipeRadius hold the
    /// values used by the last recipe pass.
    /// </summary>
    private static float lastBuildRadius, nextRecipeRefresh, recipeRadius;
    private static bool recipeChests, recipeRefreshReady;
    /// <summary>
    /// Each call hides, creates, resyncs and refreshes in that order; panels are created lazily and
    /// kept across calls.
    /// </summary>
    internal static void Tick()
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        // Without the GUI or a local player both panels are only deactivated, not destroyed.
        if (!gui || !player)
        {
            Hide(craft);
            Hide(build);
            return;
        }

        // The craft bar needs the feature enabled, the inventory open, a current crafting station
        // and the crafting panel active in the hierarchy.
        bool showCraft = CraftingSettings.Enabled.Value && InventoryGui.IsVisible()
                         && player.GetCurrentCraftingStation()
                         && gui.m_crafting.gameObject.activeInHierarchy;
        bool showBuild = CraftingSettings.Enabled.Value && Hud.instance
                         && Hud.IsPieceSelectionVisible() && player.InPlaceMode();
        // A destroyed Unity object compares false, so a panel whose root was destroyed elsewhere
        // is rebuilt here.
        if (showCraft && (craft is null || !craft.Root)) craft = Create(gui, gui.m_crafting, false);
        if (showBuild && (build is null || !build.Root))
        {
            // The build bar is parented to the root canvas, or to the build UI's parent without
            // one, so it sits outside the build UI's own hierarchy; PositionBuild measures the
            // window in this parent's space.
            var root = (RectTransform)Hud.instance.m_buildUi.transform;
            var rootCanvas = root.GetComponentInParent<Canvas>();
            var canvasRoot = rootCanvas
                ? (RectTransform)rootCanvas.rootCanvas.transform
                : (RectTransform)root.parent;
            build = Create(gui, canvasRoot, true);
            // May be null if the menu has no laid-out content yet; PositionBuild tries again.
            build.Anchor = FindBuildWindow(Hud.instance.m_buildUi);
        }
        Update(craft, showCraft);
        Update(build, showBuild);
        // Runs regardless of showCraft; the method gates itself on inventory visibility.
        RefreshRecipeIcons(gui, player);
        // This check does not read the Enabled setting, so requirements are still refreshed when
        // the bar is hidden by it.
        if (Hud.instance && Hud.IsPieceSelectionVisible() && player.InPlaceMode())
        {
            bool chests = CraftingSettings.Chests(true);
            float radius = CraftingSettings.Radius(true);
            // Example: changing the build radius from 50 to 60 triggers one refresh; later calls
            // with 60 skip it until the mode or radius changes again.
            if (!buildRequirementsReady || chests != lastBuildChests || radius != lastBuildRadius)
            {
                // Invalidated before the buttons re-query, so the refresh below does not see
                // resource counts from before the change.
                CraftResources.Invalidate();
                foreach (var item in Hud.instance.m_buildUi.GetComponentsInChildren<BuildUiPieceButton>())
                    if (item.Piece) item.UpdateRequirements();
                buildRequirementsReady = true;
                lastBuildChests = chests;
                lastBuildRadius = radius;
            }
        }
        else buildRequirementsReady = false;
    }
    /// <summary>
    /// Throttled to one pass per 0.5 s of unscaled time, or immediately when chests mode or radius
    /// changes; each pass rewrites CanCraft and the row colors.
    /// </summary>
    private static void RefreshRecipeIcons(InventoryGui gui, Player player)
    {
        if (!InventoryGui.IsVisible())
        {
            // Closing the inventory resets the flag, so the first call after reopening refreshes
            // at once.
            recipeRefreshReady = false;
            return;
        }
        bool chests = CraftingSettings.Chests(false);
        float radius = CraftingSettings.Radius(false);
        if (recipeRefreshReady && chests == recipeChests && radius == recipeRadius
            && Time.unscaledTime < nextRecipeRefresh)
            return;
        // Captured before being overwritten so that the first pass after switching Chests off
        // still rewrites the rows.
        bool hadChests = recipeChests;
        recipeRefreshReady = true;
        recipeChests = chests;
        recipeRadius = radius;
        // Unscaled time keeps the timer running when the game's time scale is zero.
        nextRecipeRefresh = Time.unscaledTime + 0.5f;
        // In plain inventory mode, with no earlier chest mode, the rows are left exactly as the
        // game filled them.
        if (!chests && !hadChests) return;
        var rows = RecipeRows.GetValue(gui) as System.Collections.IList;
        if (rows is null) return;
        var station = player.GetCurrentCraftingStation();
        // With the no-workbench global key set, every row counts as available.
        bool noWorkbench = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        // The finally block guarantees EndPreview runs even if a reflection call throws mid-loop.
        CraftResources.BeginPreview();
        try
        {
            for (int i = 0; i < rows.Count; i++)
            {
                object row = rows[i];
                var recipe = RowRecipe.GetValue(row) as Recipe;
                var item = RowItem.GetValue(row) as ItemDrop.ItemData;
                var element = RowElement.GetValue(row) as GameObject;
                if (recipe && element)
                {
                    // A new item is checked at quality 1; an existing item at its next level, e.g.
                    // quality 2 is checked for 3.
                    int quality = item is null ? 1 : item.m_quality + 1;
                    // Example: an item at quality 4 with max quality 4, at a station whose
                    // m_upgrader is false, is unavailable even with every material present.
                    bool available = (item is null || item.m_quality < item.m_shared.m_maxQuality
                            || (station && station.m_upgrader) || noWorkbench)
                        && (player.HaveRequirements(recipe, false, quality) || noWorkbench);
                    // Invoked on the boxed row through the non-public setter.
                    RowAvailable.GetSetMethod(true).Invoke(row, new object[] { available });
                    // If the row type is a value type, rows[i] returned a boxed copy, and this
                    // assignment stores the changed copy back; for a class it just reassigns the
                    // same reference.
                    rows[i] = row;
                    var icon = element.transform.Find("icon");
                    var name = element.transform.Find("name");
                    // The unavailable colour has alpha zero, so the icon is not visibly drawn.
                    if (icon)
                        icon.GetComponent<Image>().color = available
                            ? Color.white : new Color(1, 0, 1, 0);
                    if (name)
                        name.GetComponent<TMP_Text>().color = available
                            ? Color.white : new Color(0.66f, 0.66f, 0.66f);
                }
            }
        }
        finally
        {
            CraftResources.EndPreview();
        }
    }
    /// <summary>
    /// Deactivates without destroying, so Create is not needed again on the next show.
    /// </summary>
    private static void Hide(Panel panel)
    {
        if (panel is not null && panel.Root)
        {
            panel.Root.SetActive(false);
            panel.Visible = false;
        }
    }
    private static void Update(Panel panel, bool show)
    {
        // Nothing to sync before Tick has created this panel.
        if (panel is null || !panel.Root) return;
        panel.Root.SetActive(show);
        if (!show)
        {
            panel.Visible = false;
            return;
        }
        // Repositioned on every call because the build window can be dragged.
        if (panel.Build) PositionBuild(panel);
        string key = CraftingSettings.Key(panel.Build);
        bool controlsScopeChange = panel.Key != key;
        // On first show or a scope or player change, AutoFeed's radius is reset to this scope's
        // radius, but only when either auto-feed option is selected.
        if (!panel.Visible || controlsScopeChange || panel.Player != Player.m_localPlayer)
        {
            bool ingredients = AutoFeed.Selected(false);
            bool food = AutoFeed.Selected(true);
            if (ingredients || food)
                AutoFeed.SetRadius(CraftingSettings.Radius(panel.Build));
        }
        panel.Visible = true;
        // Deactivating before Key is updated means that if ending the edit raises onEndEdit, the
        // listener still sees the old key and discards the text.
        if (controlsScopeChange || panel.Player != Player.m_localPlayer)
        {
            panel.Input.DeactivateInputField();
            panel.Key = key;
            panel.Player = Player.m_localPlayer;
        }
        panel.Label.text = CraftingSettings.Chests(panel.Build)
            ? CraftingSettings.Text("Сундуки", "Chests")
            : CraftingSettings.Text("Инвентарь", "Inventory");
        panel.ModeTip.m_topic = CraftingSettings.Text("Источник ресурсов", "Resource source");
        panel.ModeTip.m_text = CraftingSettings.Text(
            "Инвентарь — обычная механика игры.\nСундуки — ресурсы из инвентаря и доступных сундуков в радиусе.\nВыбор сохраняется для этого персонажа\nотдельно для каждой станции и строительства.",
            "Inventory: vanilla resources.\nChests: inventory plus accessible chests within range.\nSaved per character, separately for each station and building.");
        panel.RadiusTip.m_topic = CraftingSettings.Text("Радиус поиска, м", "Search radius, m");
        panel.RadiusTip.m_text = CraftingSettings.Text(
            "Расстояние от игрока до доступных загруженных сундуков.\nПо умолчанию 50 м. Нужна обновлённая версия мода\nу всех игроков и на сервере.",
            "Distance from the player to accessible loaded chests.\nDefault 50 m. The updated mod is required\non all clients and the server.");
        // Skipped while focused so typing is not overwritten; invariant culture with "0.##" turns
        // 50 into "50" and 12.5 into "12.5".
        if (!panel.Input.isFocused)
            panel.Input.SetTextWithoutNotify(CraftingSettings.Radius(panel.Build)
                .ToString("0.##", CultureInfo.InvariantCulture));
        panel.Ingredients.gameObject.SetActive(AutoFeed.Enabled.Value);
        panel.Food.gameObject.SetActive(AutoFeed.Enabled.Value);
        ((RectTransform)panel.Root.transform).sizeDelta = new Vector2(AutoFeed.Enabled.Value ? 570f : 244f, 32f);
        panel.Ingredients.SetIsOnWithoutNotify(AutoFeed.Selected(false));
        panel.Food.SetIsOnWithoutNotify(AutoFeed.Selected(true));
        panel.IngredientsLabel.text = CraftingSettings.Text("Ингредиенты", "Ingredients");
        panel.FoodLabel.text = CraftingSettings.Text("Еда", "Food");
        // AutoFeed.Radius is formatted with the current culture, unlike the radius field's
        // invariant format.
        string area = CraftingSettings.Text(
            "\nТолько при ручном взаимодействии со станцией.\nРадиус поиска сундуков: ",
            "\nOnly when you interact with the station.\nChest search radius: ") +
            AutoFeed.Radius.ToString("0.##") +
            CraftingSettings.Text(" м.\nИзменяется соседним полем радиуса.",
                " m.\nChange it with the adjacent radius field.");
        panel.IngredientsTip.m_text = CraftingSettings.Text(
            "Брать подходящее сырьё и топливо\nиз сундуков при нажатии кнопки взаимодействия.",
            "Use compatible materials and fuel\nfrom chests when interacting with processors.") + area;
        panel.FoodTip.m_text = CraftingSettings.Text(
            "Брать продукты и топливо из сундуков при взаимодействии.\nГотовую еду нужно снимать вручную.",
            "Use chest food and fuel when interacting.\nCollect cooked food manually.") + area;
    }
    /// <summary>
    /// Root is anchored to the parent's bottom-left with a top-left pivot, so the craft bar hangs 8
    /// units below the parent's bottom edge; the build bar is moved later by PositionBuild.
    /// </summary>
    private static Panel Create(InventoryGui gui, RectTransform parent, bool building)
    {
        var panel = new Panel { Build = building, Key = CraftingSettings.Key(building),
            Player = Player.m_localPlayer };
        panel.Root = new GameObject("InventoryTweaks_CraftSources", typeof(RectTransform));
        var root = (RectTransform)panel.Root.transform;
        root.SetParent(parent, false);
        root.anchorMin = root.anchorMax = Vector2.zero;
        root.pivot = new Vector2(0, 1);
        root.anchoredPosition = new Vector2(0, -8);
        root.sizeDelta = new Vector2(244, 32);

        // The craft button supplies the sprite, colors and text style copied onto every new
        // control.
        var template = gui.m_craftButton;
        // Fixed-size button with an Inventory/Chests label.
        var modeObject = new GameObject("Mode", typeof(RectTransform), typeof(Image), typeof(CraftModeButton));
        modeObject.transform.SetParent(root, false);
        Place((RectTransform)modeObject.transform, 0, 150);
        var image = modeObject.GetComponent<Image>();
        CopyImage(template.targetGraphic as Image, image);
        var mode = modeObject.GetComponent<CraftModeButton>();
        mode.Building = building;
        mode.targetGraphic = image;
        mode.colors = template.colors;
        mode.spriteState = template.spriteState;
        // The new object has no Animator, so an Animation transition is swapped for a color tint.
        mode.transition = template.transition == Selectable.Transition.Animation
            ? Selectable.Transition.ColorTint : template.transition;
        // Navigation None keeps keyboard or gamepad navigation from moving focus onto these
        // controls.
        var navigation = mode.navigation;
        navigation.mode = Navigation.Mode.None;
        mode.navigation = navigation;
        var templateText = template.GetComponentInChildren<TMP_Text>(true);
        panel.Label = Label(templateText, modeObject.transform);
        panel.ModeTip = modeObject.AddComponent<UITooltip>();
        InventoryUi.ConfigureTooltip(panel.ModeTip, gui, template);
        modeObject.AddComponent<CraftTooltipAnchor>().Controls = root;

        var fieldObject = new GameObject("Radius", typeof(RectTransform), typeof(Image));
        // Kept inactive until every input-field reference is assigned, then activated again after
        // the tooltip setup.
        fieldObject.SetActive(false); // TMP initializes in OnEnable.
        fieldObject.transform.SetParent(root, false);
        // Starts 8 units after the 150-unit mode button.
        Place((RectTransform)fieldObject.transform, 158, 86);
        var fieldImage = fieldObject.GetComponent<Image>();
        CopyImage(template.targetGraphic as Image, fieldImage);
        panel.Input = fieldObject.AddComponent<TMP_InputField>();
        panel.Input.targetGraphic = fieldImage;
        panel.Input.navigation = navigation;
        panel.Input.colors = template.colors;
        var viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
        viewportObject.transform.SetParent(fieldObject.transform, false);
        // The viewport is inset 6 units at the sides and 2 at top and bottom; RectMask2D clips
        // text overflowing it.
        Stretch((RectTransform)viewportObject.transform, 6);
        var inputText = Label(templateText, viewportObject.transform);
        inputText.color = Color.white;
        panel.Input.textViewport = (RectTransform)viewportObject.transform;
        panel.Input.textComponent = inputText;
        panel.Input.lineType = TMP_InputField.LineType.SingleLine;
        panel.Input.characterLimit = 7;
        panel.Input.customCaretColor = true;
        panel.Input.caretColor = Color.white;
        // The stored radius is written back into the field in every case, so rejected or
        // unparseable input reverts to the saved value.
        panel.Input.onEndEdit.AddListener(text =>
        {
            if (CraftingSettings.Enabled.Value && panel.Player == Player.m_localPlayer
                && panel.Key == CraftingSettings.Key(building)
                && StorageTransferRules.TryReadRadius(text, out float radius))
            {
                // Keeps the current Chests/Inventory mode and changes only the radius, and mirrors
                // it into AutoFeed.
                CraftingSettings.Set(building, CraftingSettings.Chests(building), radius);
                AutoFeed.SetRadius(radius);
            }
            panel.Input.SetTextWithoutNotify(CraftingSettings.Radius(building)
                .ToString("0.##", CultureInfo.InvariantCulture));
        });
        panel.RadiusTip = fieldObject.AddComponent<UITooltip>();
        InventoryUi.ConfigureTooltip(panel.RadiusTip, gui, template);
        fieldObject.AddComponent<CraftTooltipAnchor>().Controls = root;
        fieldObject.SetActive(true);
        panel.Ingredients = Checkbox(gui, template, templateText, panel, false, 256f, 202f,
            out panel.IngredientsLabel, out panel.IngredientsTip);
        panel.Food = Checkbox(gui, template, templateText, panel, true, 464f, 106f,
            out panel.FoodLabel, out panel.FoodTip);
        return panel;
    }
    /// <summary>
    /// A transparent holder carries the Toggle; a 32-unit box copies the template sprite, a yellow
    /// × is the toggle's on-graphic and the label starts 38 units in.
    /// </summary>
    private static Toggle Checkbox(InventoryGui gui, Button template, TMP_Text text, Panel panel,
        bool food, float x, float width, out TMP_Text label, out UITooltip tip)
    {
        var holder = new GameObject(food ? "Food" : "Ingredients",
            typeof(RectTransform), typeof(Image), typeof(Toggle));
        holder.transform.SetParent(panel.Root.transform, false);
        Place((RectTransform)holder.transform, x, width);
        // A clear colour still lets the image receive raycasts, so clicks on the label area also
        // hit the toggle.
        holder.GetComponent<Image>().color = Color.clear;
        var boxObject = new GameObject("Box", typeof(RectTransform), typeof(Image));
        boxObject.transform.SetParent(holder.transform, false);
        Place((RectTransform)boxObject.transform, 0, 32);
        CopyImage(template.targetGraphic as Image, boxObject.GetComponent<Image>());
        var markLabel = Label(text, boxObject.transform);
        markLabel.text = "×";
        markLabel.color = Color.yellow;
        label = Label(text, holder.transform);
        label.alignment = TextAlignmentOptions.Left;
        ((RectTransform)label.transform).offsetMin = new Vector2(38, 2);
        var toggle = holder.GetComponent<Toggle>();
        toggle.targetGraphic = boxObject.GetComponent<Image>();
        toggle.graphic = markLabel;
        toggle.colors = template.colors;
        var selector = toggle.navigation;
        selector.mode = Navigation.Mode.None;
        toggle.navigation = selector;
        // Initial state is set without firing the listener, so creation never writes AutoFeed
        // settings.
        toggle.SetIsOnWithoutNotify(AutoFeed.Selected(food));
        toggle.onValueChanged.AddListener(value =>
        {
            // Ignored while the player or settings scope has changed and Update has not yet
            // resynced Key.
            if (panel.Player == Player.m_localPlayer && panel.Key == CraftingSettings.Key(panel.Build))
                AutoFeed.Set(food, value, CraftingSettings.Radius(panel.Build));
        });
        tip = holder.AddComponent<UITooltip>();
        InventoryUi.ConfigureTooltip(tip, gui, template);
        holder.AddComponent<CraftTooltipAnchor>().Controls = (RectTransform)panel.Root.transform;
        return toggle;
    }
    // Build's menu frame is draggable, so its root rectangle does not cover every tab/item pixel.
    private static Rect BoundsIn(RectTransform target, RectTransform relativeTo)
    {
        target.GetWorldCorners(buildCorners);
        var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        foreach (var corner in buildCorners)
        {
            Vector2 point = relativeTo.InverseTransformPoint(corner);
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
    /// <summary>
    /// Unites the rectangles of the active, non-empty containers; returns false with a default
    /// rectangle when none qualifies.
    /// </summary>
    private static bool BuildContentBounds(BuildUi menu, RectTransform relativeTo, out Rect bounds)
    {
        bounds = default;
        bool found = false;
        var content = new[]
        {
            BuildTabs.GetValue(menu) as RectTransform,
            BuildView.GetValue(menu) as RectTransform,
            BuildTags.GetValue(menu) as RectTransform,
        };
        foreach (RectTransform item in content)
        {
            if (!item || !item.gameObject.activeInHierarchy || item.rect.width <= 0 || item.rect.height <= 0) continue;
            Rect next = BoundsIn(item, relativeTo);
            bounds = found
                ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, next.xMin), Mathf.Min(bounds.yMin, next.yMin),
                    Mathf.Max(bounds.xMax, next.xMax), Mathf.Max(bounds.yMax, next.yMax))
                : next;
            found = true;
        }
        return found;
    }
    /// <summary>
    /// Picks the smallest visible sprite image that encloses the content bounds within 1 unit yet
    /// covers under 95% of the frame area, which excludes a full-frame image.
    /// </summary>
    private static RectTransform FindBuildWindow(BuildUi menu)
    {
        var frame = (RectTransform)menu.transform;
        if (!BuildContentBounds(menu, frame, out Rect bounds)) return null;
        RectTransform background = null;
        float backgroundArea = float.PositiveInfinity;
        foreach (var image in menu.GetComponentsInChildren<Image>())
        {
            if (!image.enabled || !image.sprite || image.color.a <= 0f) continue;
            var candidate = (RectTransform)image.transform;
            Rect candidateBounds = BoundsIn(candidate, frame);
            if (candidateBounds.xMin > bounds.xMin + 1f || candidateBounds.yMin > bounds.yMin + 1f
                || candidateBounds.xMax < bounds.xMax - 1f || candidateBounds.yMax < bounds.yMax - 1f) continue;
            float area = candidateBounds.width * candidateBounds.height;
            // Example: a 1000 by 800 frame gives a limit of 760000, so a 780000 image is skipped
            // and a 700000 one is kept unless a smaller enclosing one appears.
            if (area < frame.rect.width * frame.rect.height * 0.95f && area < backgroundArea)
            {
                backgroundArea = area;
                background = candidate;
            }
        }
        return background;
    }
    /// <summary>
    /// Puts the bar 4 units in from the window's left edge and 4 below its bottom, clamped to stay
    /// 8 units inside the parent.
    /// </summary>
    private static void PositionBuild(Panel panel)
    {
        var root = (RectTransform)panel.Root.transform;
        var parent = (RectTransform)root.parent;
        if (!panel.Anchor) panel.Anchor = FindBuildWindow(Hud.instance.m_buildUi);
        Rect bounds;
        if (panel.Anchor) bounds = BoundsIn(panel.Anchor, parent);
        else if (!BuildContentBounds(Hud.instance.m_buildUi, parent, out bounds)) return;
        else bounds = Rect.MinMaxRect(bounds.xMin - 12f, bounds.yMin - 12f,
            bounds.xMax + 12f, bounds.yMax + 12f);
        float x = Mathf.Clamp(bounds.xMin + 4f,
            parent.rect.xMin + 8f, parent.rect.xMax - root.rect.width - 8f);
        // The pivot is (0, 1), so the anchored position refers to the top corner.
        float y = Mathf.Clamp(bounds.yMin - 4f,
            parent.rect.yMin + root.rect.height + 8f, parent.rect.yMax - 8f);
        // Anchors are at the parent's bottom-left, so parent-space coordinates are shifted by rect
        // min; e.g. min (-960, -540) and point (-500, -200) give (460, 340).
        root.anchoredPosition = new Vector2(x - parent.rect.xMin, y - parent.rect.yMin);
        // Drawn after every sibling so it stays above the build menu.
        root.SetAsLastSibling();
    }
    /// <summary>
    /// Clones the template text, stretched with a 3-unit side margin, centered, auto-sized between
    /// 10 and the template's size and ignoring raycasts.
    /// </summary>
    private static TMP_Text Label(TMP_Text template, Transform parent)
    {
        var label = UnityEngine.Object.Instantiate(template, parent, false);
        Stretch((RectTransform)label.transform, 3);
        label.raycastTarget = false;
        label.alignment = TextAlignmentOptions.Center;
        label.enableAutoSizing = true;
        label.fontSizeMin = 10f;
        label.fontSizeMax = template.fontSize;
        return label;
    }
    private static void Stretch(RectTransform rect, float margin)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(margin, 2);
        rect.offsetMax = new Vector2(-margin, -2);
    }
    /// <summary>
    /// Top-left anchored slot x units from the left edge, at the given width and a fixed height of
    /// 32.
    /// </summary>
    private static void Place(RectTransform rect, float x, float width)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, 0);
        rect.sizeDelta = new Vector2(width, 32);
    }
    private static void CopyImage(Image source, Image target)
    {
        // Without a source image the target keeps its default look.
        if (!source) return;
        target.sprite = source.sprite;
        target.type = source.type;
        target.color = source.color;
        target.material = source.material;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }
    /// <summary>
    /// Destroys both roots and clears the panels, so the next Tick recreates them.
    /// </summary>
    internal static void Cleanup()
    {
        if (craft is not null && craft.Root) UnityEngine.Object.Destroy(craft.Root);
        if (build is not null && build.Root) UnityEngine.Object.Destroy(build.Root);
        build = null;
        craft = null;
    }
}
