/*
 * Keeps per-character slot pins, pickup filters and interface settings for the local player, and
 * merges and rearranges that player's inventory stacks. Awake binds the config entries and applies
 * the Harmony patches. Each LateUpdate ticks the other modules, lazily loads pins through
 * EnsurePins, and runs any combine queued after a pickup. Settings flow both ways: loading a
 * character pushes its stored settings into the config entries, while setting changes and
 * config-file reloads write them back through SavePins. The applyingCharacterSettings flag stops
 * that loop from saving during bulk applies. Thread-static depth counters, raised by the patches
 * at the end, tell the placement checks whether they run inside auto pickup, crafting or loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace InventoryTweaks;

/// <summary>
/// All state is static so the patches and UI code can reach it without an instance; Instance is
/// only used for Logger and Config.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class InventoryTweaksPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.obdeza.InventoryTweaks";
    public const string PluginName = "Inventory Tweaks";
    public const string PluginVersion = "2.2.1";
    /// <summary>
    /// Key in Player.m_customData that holds the serialized pin document; the same JSON is also
    /// mirrored to disk by pinStore.
    /// </summary>
    internal const string SaveKey = "com.obdeza.InventoryTweaks.pins.v1";
    internal static InventoryTweaksPlugin Instance;
    internal static BepInEx.Configuration.ConfigEntry<Vector2> ButtonOffset;
    internal static BepInEx.Configuration.ConfigEntry<float> GhostOpacity;
    internal static BepInEx.Configuration.ConfigEntry<bool> UseCraftedItemQualityForPinning;
    internal static BepInEx.Configuration.ConfigEntry<bool> AllowManualPlacementIntoOtherPinnedSlots;
    internal static BepInEx.Configuration.ConfigEntry<bool> StrictAutoPickup;
    internal static BepInEx.Configuration.ConfigEntry<bool> AutoCombineOnPickup;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowPickupFilter;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowPinnedSlotBorder;
    internal static BepInEx.Configuration.ConfigEntry<bool> ShowControlHints;
    /// <summary>
    /// EnsurePins replaces this list with a new object on every character change, so a reference
    /// held across a change goes stale.
    /// </summary>
    internal static List<SlotPin> Pins = new();
    internal static List<PickupFilterEntry> PickupFilters = new();
    /// <summary>
    /// Set by QueuePickupCombine and consumed in LateUpdate, which delays the combine until the
    /// inventory is idle.
    /// </summary>
    private static Player pendingPickupOwner;
    /// <summary>
    /// Incremented whenever the filter list is replaced, cleared or edited, including on destroy.
    /// </summary>
    internal static int FilterRevision;
    internal static Player Owner;
    /// <summary>
    /// Last JSON known to be in the owner's custom data; EnsurePins reloads when the stored string
    /// differs from it.
    /// </summary>
    private static string loadedJson;
    private static long ownerId;
    private static PinFileStore pinStore;
    /// <summary>
    /// True while the config is reloaded or character settings are pushed into the config;
    /// EnsurePins then returns false and SavePins does nothing.
    /// </summary>
    private static bool applyingCharacterSettings;
    /// <summary>
    /// Set when the stored pins cannot be parsed; it blocks every save so the unreadable data is
    /// not overwritten, and HasPins reports no pins.
    /// </summary>
    private static bool invalidSave;
    private Harmony harmony;
    /// <summary>
    /// Write time of the config file as last seen or written by this plugin; ReloadConfiguration
    /// compares against it.
    /// </summary>
    private DateTime configWriteTime;
    private float nextConfigCheck;
    [ThreadStatic] internal static ItemDrop.ItemData Incoming;
    /// <summary>
    /// Depths are counters rather than flags, so nested calls work; each patch finalizer restores
    /// the value it saw on entry.
    /// </summary>
    [ThreadStatic] internal static int LoadDepth;
    [ThreadStatic] internal static int ManualDepth;
    [ThreadStatic] internal static int CraftDepth;
    [ThreadStatic] internal static int AutoPickupDepth;
    /// <summary>
    /// Guards Combine against re-entry, including any nested call triggered by its own Changed
    /// signal.
    /// </summary>
    internal static bool Busy;
    /// <summary>
    /// Private Inventory.Changed(bool, bool), called through Signal after in-place edits to items.
    /// </summary>
    internal static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
    internal static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");

    private void Awake()
    {
        Instance = this;
        // Pin files live under the BepInEx config folder in InventoryTweaks/pins.
        pinStore = new PinFileStore(System.IO.Path.Combine(Paths.ConfigPath, "InventoryTweaks", "pins"));
        NearbyStorage.Bind(Config);
        CraftingSettings.Bind(Config);
        AutoFeed.Bind(Config);
        StartupNotice.Bind(Config);
        ShowControlHints = Config.Bind("Interface", "ShowControlHints", true, "Show control hints below the buttons when the pickup filter is empty. Default true; saved per character; applies live. / Показывать подсказки под кнопками, когда фильтр автоподбора пуст. По умолчанию включено; сохраняется для персонажа; применяется без перезапуска.");
        ShowPickupFilter = Config.Bind("Interface", "ShowPickupFilter", true, "Show pickup-filter icons below the buttons. Hiding the icons keeps the filter active. Saved per character; applies live. / Показывать иконки фильтра под кнопками. При скрытии фильтр продолжает работать. Сохраняется для персонажа; применяется без перезапуска.");
        ShowPinnedSlotBorder = Config.Bind("Interface", "ShowPinnedSlotBorder", true, "Show the yellow border around pinned inventory slots. The lock icon stays visible when disabled. Default true; saved per character; applies live. / Показывать жёлтую обводку закреплённых ячеек. При отключении значок закрепления остаётся. По умолчанию включено; сохраняется для персонажа; применяется без перезапуска.");
        ButtonOffset = Config.Bind("Interface", "CombineButtonOffset", new Vector2(-5f, -10f), "Button and filter offset from the inventory panel's bottom-left edge. Default X=-5, Y=-10. / Смещение кнопок и фильтра от нижнего левого края инвентаря. По умолчанию X=-5, Y=-10.");
        GhostOpacity = Config.Bind("Interface", "GhostOpacity", 0.35f, new BepInEx.Configuration.ConfigDescription("Empty pinned slot icon opacity. / Прозрачность иконки пустой закреплённой ячейки.", new BepInEx.Configuration.AcceptableValueRange<float>(0.05f, 0.8f)));
        UseCraftedItemQualityForPinning = Config.Bind("Pinning", "UseCraftedItemQualityForPinning", false, "Match crafted item quality as well as prefab and creator. Durability is always ignored. Changes apply live. / Учитывать качество созданного предмета при закреплении. Прочность всегда игнорируется. Применяется без перезапуска.");
        AllowManualPlacementIntoOtherPinnedSlots = Config.Bind("Pinning", "AllowManualPlacementIntoOtherPinnedSlots", true, "Allow manual placement of a different item into a pinned slot, retaining its binding. Automatic pickup still respects pins. Changes apply live. / Разрешить вручную положить другой предмет в закреплённую ячейку, сохранив закрепление. Автоподбор соблюдает закрепления. Применяется без перезапуска.");
        StrictAutoPickup = Config.Bind("Pinning", "StrictAutoPickup", true, "True: automatic placement reserves pinned cells for matching items. False: other pickups can use them. Toggled by the Strict/Free button. / Строго: автоподбор соблюдает закрепления. Свободно: другие предметы тоже могут занимать эти ячейки. Переключается кнопкой в инвентаре.");
        AutoCombineOnPickup = Config.Bind("Combining", "AutoCombineOnPickup", true, "A: combine after picking up items. M: combine only by clicking Combine. Default A. Changes apply live. / A: объединять после подбора предметов. M: объединять только кнопкой. По умолчанию A. Применяется без перезапуска.");
        // Rules is synced before the patches go live, so the first placement check already sees
        // the configured modes.
        Rules.MatchCraftedQuality = UseCraftedItemQualityForPinning.Value;
        Rules.StrictAutomaticPlacement = StrictAutoPickup.Value;
        Config.SettingChanged += OnSettingChanged;
        // Captured after all Bind calls, so only a later external edit makes ReloadConfiguration
        // reload.
        configWriteTime = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        harmony = new Harmony(PluginGuid);
        // Applies every [HarmonyPatch] class in this assembly, including the context patches at
        // the end of this file.
        harmony.PatchAll(typeof(InventoryTweaksPlugin).Assembly);
        Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
    }

    private void LateUpdate()
    {
        ReloadConfiguration();
        SharedChestTransfer.Tick();
        AutoFeed.Tick();
        CraftWithdrawal.Tick();
        EscrowDeath.Tick();
        CraftResources.Tick();
        CraftingUi.Tick();
        // Module ticks above run every frame; pin work below needs a local player, no load in
        // progress and usable pins.
        if (!Player.m_localPlayer || LoadDepth > 0) return;
        if (!EnsurePins()) return;
        NearbyStorage.Tick();
        // A queued combine is dropped when auto combine is off or the queued player is no longer
        // the local one.
        if (!AutoCombineOnPickup.Value || (pendingPickupOwner && pendingPickupOwner != Player.m_localPlayer))
            pendingPickupOwner = null;
        // The combine waits for no transfer, no running combine, no drag and no teleport;
        // otherwise it stays queued and retries next frame.
        if (pendingPickupOwner && !TransferGuard.PlayerBusy() && !Busy && !IsDragging() && !Player.m_localPlayer.IsTeleporting())
        {
            pendingPickupOwner = null;
            // Silent and without pin arrangement: only stack merging after a pickup.
            Combine(false, false);
        }
    }

    private void OnDestroy()
    {
        // Unhooks and unpatches before clearing state, so no patched call sees a half-reset
        // plugin.
        Config.SettingChanged -= OnSettingChanged;
        StartupNotice.Restore();
        if (harmony != null) harmony.UnpatchSelf();
        InventoryUi.Cleanup();
        CraftingUi.Cleanup();
        NearbyStorage.Stop();
        Pins.Clear();
        PickupFilters.Clear();
        FilterRevision++;
        Owner = null;
        ownerId = 0;
        loadedJson = null;
        pendingPickupOwner = null;
        Instance = null;
    }

    /// <summary>
    /// Runs once for each changed entry; the Rules mirror stays current even while bulk applies
    /// suppress the save.
    /// </summary>
    private void OnSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs args)
    {
        Rules.MatchCraftedQuality = UseCraftedItemQualityForPinning.Value;
        Rules.StrictAutomaticPlacement = StrictAutoPickup.Value;
        if (!AutoCombineOnPickup.Value) pendingPickupOwner = null;
        if (!applyingCharacterSettings && Owner) SavePins();
    }

    private void ReloadConfiguration()
    {
        // Polls the file at most every 0.75 s of unscaled time, so checks continue while the game
        // is paused.
        if (Time.unscaledTime < nextConfigCheck) return;
        nextConfigCheck = Time.unscaledTime + 0.75f;
        try
        {
            var current = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            if (current == configWriteTime || !System.IO.File.Exists(Config.ConfigFilePath)) return;
            configWriteTime = current;
            // Reload fires SettingChanged for each entry; the flag stops each of those from
            // saving, and one SavePins follows instead.
            applyingCharacterSettings = true;
            try { Config.Reload(); }
            finally { applyingCharacterSettings = false; }
            Rules.MatchCraftedQuality = UseCraftedItemQualityForPinning.Value;
            Rules.StrictAutomaticPlacement = StrictAutoPickup.Value;
            if (Owner) SavePins();
            // Re-read after reloading, so the next poll compares against the post-reload state.
            configWriteTime = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            Logger.LogInfo("Configuration reloaded");
        }
        catch (Exception error) { Logger.LogWarning("Cannot reload configuration: " + error.Message); }
    }
    internal static bool IsDragging() { return InventoryGui.instance && DragItem.GetValue(InventoryGui.instance) != null; }
    /// <summary>
    /// False during loads, so placement and pin checks stay out of the way while the inventory is
    /// being rebuilt.
    /// </summary>
    internal static bool IsLocal(Inventory inventory) { return LoadDepth == 0 && Player.m_localPlayer && Player.m_localPlayer.GetInventory() == inventory; }
    /// <summary>
    /// Also triggers the lazy pin load through EnsurePins.
    /// </summary>
    internal static bool HasPins(Inventory inventory) { if (!IsLocal(inventory)) return false; if (!EnsurePins()) return false; return !invalidSave && Pins.Count != 0; }
    /// <summary>
    /// True means pins are usable or a load failure has been flagged; false means no player, a load
    /// or settings apply in progress, or no player id yet. A reload happens only when the player
    /// object, its id or its stored JSON differs from the last seen.
    /// </summary>
    internal static bool EnsurePins()
    {
        var player = Player.m_localPlayer;
        if (!player || LoadDepth > 0 || applyingCharacterSettings) return false;
        var id = player.GetPlayerID();
        if (id == 0) return false;
        player.m_customData.TryGetValue(SaveKey, out string json);
        if (Owner == player && ownerId == id && json == loadedJson) return true;
        Owner = player;
        ownerId = id;
        loadedJson = json;
        Pins = new List<SlotPin>();
        PickupFilters = new List<PickupFilterEntry>();
        FilterRevision++;
        invalidSave = false;
        try
        {
            var document = pinStore.Load(id, json);
            // Stores the normalized serialization rather than the raw string, so the next
            // comparison matches what SavePins writes.
            loadedJson = PinCodec.Serialize(document);
            Pins = document.pins;
            PickupFilters = document.filters;
            // Saved settings win; a character with no stored JSON gets defaults; an older save
            // without settings adopts the current config values.
            ApplyCharacterSettings(document.settings ?? (string.IsNullOrEmpty(json) ? new CharacterSettings() : CaptureSettings()));
            // Writes the normalized document back to custom data and disk.
            SavePins();
            Instance.Logger.LogInfo("Restored " + Pins.Count + " slot bindings for character " + id);
            return true;
        }
        catch (Exception error)
        {
            // Still returns true: loadedJson keeps the raw string, so the load is not retried
            // every frame, and combining keeps working with empty pins.
            invalidSave = true;
            Instance.Logger.LogWarning("Cannot read saved pins; original data has been preserved. Stack combining remains available. " + error);
            return true;
        }
    }

    private static CharacterSettings CaptureSettings()
    {
        return new CharacterSettings
        {
            useCraftedQuality = UseCraftedItemQualityForPinning.Value,
            allowManualPlacement = AllowManualPlacementIntoOtherPinnedSlots.Value,
            strictAutoPickup = StrictAutoPickup.Value,
            autoCombineOnPickup = AutoCombineOnPickup.Value,
            showPickupFilter = ShowPickupFilter.Value,
            showPinnedSlotBorder = ShowPinnedSlotBorder.Value,
            showControlHints = ShowControlHints.Value,
            nearbyStorageMode = (int)NearbyStorage.Mode.Value,
            nearbyStorageRadius = StorageTransferRules.NormalizeRadius(NearbyStorage.Radius.Value),
            buttonOffsetX = ButtonOffset.Value.x,
            buttonOffsetY = ButtonOffset.Value.y,
            ghostOpacity = GhostOpacity.Value
        };
    }

    private static void ApplyCharacterSettings(CharacterSettings settings)
    {
        // Layout migration: an unversioned save with the old default offset (8, -6) moves to the
        // new default (-5, -10); any custom offset is kept.
        if (settings.buttonLayoutVersion < 1)
        {
            if (Mathf.Approximately(settings.buttonOffsetX, 8f) && Mathf.Approximately(settings.buttonOffsetY, -6f))
            {
                settings.buttonOffsetX = -5f;
                settings.buttonOffsetY = -10f;
            }
            settings.buttonLayoutVersion = 1;
        }
        var oldSave = Instance.Config.SaveOnConfigSet;
        applyingCharacterSettings = true;
        // Disabling per-entry saves avoids one file write per setting; a single Save follows.
        Instance.Config.SaveOnConfigSet = false;
        try
        {
            UseCraftedItemQualityForPinning.Value = settings.useCraftedQuality;
            AllowManualPlacementIntoOtherPinnedSlots.Value = settings.allowManualPlacement;
            StrictAutoPickup.Value = settings.strictAutoPickup;
            AutoCombineOnPickup.Value = settings.autoCombineOnPickup;
            ShowPickupFilter.Value = settings.showPickupFilter;
            ShowPinnedSlotBorder.Value = settings.showPinnedSlotBorder;
            ShowControlHints.Value = settings.showControlHints;
            // Mode 1 maps to Nearby; any other stored value, including unknown ones, maps to Open.
            NearbyStorage.Mode.Value = settings.nearbyStorageMode == 1 ? NearbyStorageMode.Nearby : NearbyStorageMode.Open;
            NearbyStorage.Radius.Value = StorageTransferRules.NormalizeRadius(settings.nearbyStorageRadius);
            ButtonOffset.Value = new Vector2(settings.buttonOffsetX, settings.buttonOffsetY);
            GhostOpacity.Value = settings.ghostOpacity;
        }
        finally
        {
            Instance.Config.SaveOnConfigSet = oldSave;
            applyingCharacterSettings = false;
        }
        Rules.MatchCraftedQuality = UseCraftedItemQualityForPinning.Value;
        Rules.StrictAutomaticPlacement = StrictAutoPickup.Value;
        Instance.Config.Save();
        // Recording this plugin's own write keeps ReloadConfiguration from treating it as an
        // external edit.
        Instance.configWriteTime = System.IO.File.GetLastWriteTimeUtc(Instance.Config.ConfigFilePath);
    }

    internal static void SavePins()
    {
        // Saves only for the current local character with a valid load and matching id, and never
        // during a settings apply.
        if (!Owner || Owner != Player.m_localPlayer || invalidSave || ownerId == 0 || ownerId != Owner.GetPlayerID() || applyingCharacterSettings) return;
        long priorTimestamp = 0;
        if (!string.IsNullOrEmpty(loadedJson))
        {
            // An unparsable previous document leaves the prior timestamp at 0.
            try { priorTimestamp = PinCodec.Deserialize(loadedJson).updatedUtcTicks; }
            catch { }
        }
        var document = new PinDocument { pins = Pins, settings = CaptureSettings(), filters = PickupFilters, updatedUtcTicks = priorTimestamp };
        // Serializing with the old timestamp shows whether anything changed; if not, only custom
        // data is refreshed and the disk is skipped.
        if (PinCodec.Serialize(document) == loadedJson)
        {
            Owner.m_customData[SaveKey] = loadedJson;
            return;
        }
        // The new timestamp is strictly greater than the prior one, even if the clock is behind:
        // prior T with now T-5 gives T+1. The check avoids overflow at long.MaxValue.
        document.updatedUtcTicks = Math.Max(DateTime.UtcNow.Ticks, priorTimestamp < long.MaxValue ? priorTimestamp + 1 : priorTimestamp);
        loadedJson = PinCodec.Serialize(document);
        Owner.m_customData[SaveKey] = loadedJson;
        // Custom data is already updated, so a disk failure only costs the file copy; the player
        // is notified.
        try { pinStore.Save(ownerId, loadedJson); }
        catch (Exception error) { Instance.Logger.LogError("Cannot persist character bindings to disk: " + error.Message); Notify(ModText.SaveFailed); }
    }
    internal static string Prefab(ItemDrop.ItemData item) { return item == null || !item.m_dropPrefab ? null : item.m_dropPrefab.name; }
    internal static ItemState Describe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        // Null stacks pass through as null. Both ammo types count as ammo, and missing custom data
        // becomes an empty dictionary.
        return new ItemState { X = item.m_gridPos.x, Y = item.m_gridPos.y, Count = item.m_stack, Max = item.m_shared.m_maxStackSize, Prefab = Prefab(item), CrafterId = item.m_crafterID, CrafterName = item.m_crafterName, Quality = item.m_quality, Variant = item.m_variant, WorldLevel = item.m_worldLevel, UsesDurability = item.m_shared.m_useDurability, Durability = item.m_durability, Equipped = item.m_equipped, Cheated = item.m_cheated, QuestItem = item.m_shared.m_questItem, IsAmmo = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable, Data = item.m_customData ?? new Dictionary<string, string>() };
    }
    internal static List<ItemState> Describe(Inventory inventory) { return inventory.GetAllItems().Select(Describe).ToList(); }
    /// <summary>
    /// The craft-upgrade item may always stay in its own cell. Manual moves use the manual rules;
    /// automatic placement is refused only in strict mode when pins exist and Rules rejects the
    /// cell.
    /// </summary>
    internal static bool Allows(Inventory inventory, ItemDrop.ItemData item, int x, int y)
    { var upgrade = CurrentUpgrade(); if (upgrade != null && IsLocal(inventory) && Prefab(upgrade) == Prefab(item) && upgrade.m_gridPos.x == x && upgrade.m_gridPos.y == y) return true; if (ManualDepth > 0) return AllowsManual(inventory, item, x, y); return !StrictAutoPickup.Value || !HasPins(inventory) || Rules.Allows(Pins, x, y, Describe(item)); }
    internal static bool AllowsManual(Inventory inventory, ItemDrop.ItemData item, int x, int y) { return !HasPins(inventory) || Rules.AllowsManual(Pins, x, y, Describe(item), AllowManualPlacementIntoOtherPinnedSlots.Value); }
    /// <summary>
    /// Non-null only inside the crafting patches, where CraftDepth is raised.
    /// </summary>
    internal static ItemDrop.ItemData CurrentUpgrade() { if (CraftDepth <= 0 || !InventoryGui.instance) return null; return (ItemDrop.ItemData)AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem").GetValue(InventoryGui.instance); }
    /// <summary>
    /// Changing the entry fires OnSettingChanged, which also stores the new value in the
    /// character's pin document.
    /// </summary>
    internal static void ToggleMode() { StrictAutoPickup.Value = !StrictAutoPickup.Value; Instance.Config.Save(); }
    internal static void ToggleAutomaticCombine() { AutoCombineOnPickup.Value = !AutoCombineOnPickup.Value; Instance.Config.Save(); }
    internal static void TogglePickupFilterVisibility() { ShowPickupFilter.Value = !ShowPickupFilter.Value; Instance.Config.Save(); if (InventoryGui.instance) InventoryUi.EnsureButton(InventoryGui.instance); }
    internal static void TogglePinnedSlotBorder() { ShowPinnedSlotBorder.Value = !ShowPinnedSlotBorder.Value; Instance.Config.Save(); if (InventoryGui.instance) InventoryUi.EnsureButton(InventoryGui.instance); }
    internal static void ToggleNearbyStorageMode() { NearbyStorage.Mode.Value = NearbyStorage.Mode.Value == NearbyStorageMode.Nearby ? NearbyStorageMode.Open : NearbyStorageMode.Nearby; Instance.Config.Save(); if (InventoryGui.instance) NearbyStorageUi.Update(InventoryGui.instance); }
    internal static void QueuePickupCombine() { if (AutoCombineOnPickup.Value && Player.m_localPlayer && LoadDepth == 0) pendingPickupOwner = Player.m_localPlayer; }
    /// <summary>
    /// Clearing invalidSave lets the following SavePins replace unreadable stored data with an
    /// empty document.
    /// </summary>
    internal static void ResetPins() { if (!Player.m_localPlayer || LoadDepth > 0 || !EnsurePins()) return; invalidSave = false; Pins.Clear(); PickupFilters.Clear(); FilterRevision++; SavePins(); Notify(ModText.PinsReset); }
    /// <summary>
    /// Applies only within the local player's AutoPickup, the only place where AutoPickupDepth is
    /// raised.
    /// </summary>
    internal static bool IsPickupFiltered(ItemDrop.ItemData item) { return AutoPickupDepth > 0 && EnsurePins() && Rules.BlocksPickup(PickupFilters, Prefab(item), true); }
    internal static void DropAndFilter(int x, int y)
    {
        if (TransferGuard.PlayerBusy()) { Notify(ModText.TransferBusy); return; }
        if (!Player.m_localPlayer || LoadDepth > 0 || IsDragging() || Player.m_localPlayer.IsTeleporting() || !EnsurePins()) return;
        if (invalidSave) { Notify(ModText.InvalidPins); return; }
        var inventory = Owner.GetInventory();
        var item = inventory.GetItemAt(x, y);
        var prefab = Prefab(item);
        if (string.IsNullOrEmpty(prefab)) return;
        var filter = new PickupFilterEntry { prefab = prefab, variant = item.m_variant, displayName = item.m_shared.m_name };
        bool added = false;
        // The revision is bumped whatever happens, but the document is saved only when
        // TryDropAndAdd reports an addition.
        try { added = PickupFilterRules.TryDropAndAdd(PickupFilters, filter, () => Owner.DropItem(inventory, item, item.m_stack)); }
        finally { FilterRevision++; if (added) SavePins(); }
    }
    internal static void RemovePickupFilter(string prefab)
    {
        if (!EnsurePins() || invalidSave) return;
        // Removes every entry with that prefab using an ordinal match; nothing is saved if none
        // matched.
        if (PickupFilters.RemoveAll(entry => string.Equals(entry.prefab, prefab, StringComparison.Ordinal)) == 0) return;
        FilterRevision++; SavePins();
    }
    internal static void TogglePin(int x, int y)
    { if (!Player.m_localPlayer || IsDragging() || Player.m_localPlayer.IsTeleporting()) return; if (!EnsurePins()) return; if (invalidSave) { Notify(ModText.InvalidPins); return; } var pin = Rules.PinAt(Pins, x, y); if (pin != null) { Pins.Remove(pin); SavePins(); return; } var item = Owner.GetInventory().GetItemAt(x, y); var prefab = Prefab(item); if (string.IsNullOrEmpty(prefab)) return; Pins.Add(new SlotPin { x = x, y = y, prefab = prefab, matchCreator = item.m_crafterID != 0 || !string.IsNullOrEmpty(item.m_crafterName) || (ObjectDB.instance && ObjectDB.instance.GetRecipe(item) != null), crafterId = item.m_crafterID, crafterName = item.m_crafterName, variant = item.m_variant, quality = item.m_quality, displayName = item.m_shared.m_name }); SavePins(); }
    internal static void Notify(string message) { if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message, 0, null, false, true); }
    internal void LogWarning(string message) { Logger.LogWarning(message); }
    /// <summary>
    /// Passes false for both flags of the private Changed method.
    /// </summary>
    internal static void Signal(Inventory inventory) { Changed.Invoke(inventory, new object[] { false, false }); }

    /// <summary>
    /// Manual entry point: reports the result and also moves items to their pinned cells.
    /// </summary>
    internal static void Combine() { Combine(true, true); }

    private static void Combine(bool showMessage, bool arrangePins)
    {
        if (!Player.m_localPlayer || Busy || LoadDepth > 0 || Player.m_localPlayer.IsTeleporting()) return;
        if (TransferGuard.PlayerBusy()) { if (showMessage) Notify(ModText.TransferBusy); return; }
        if (IsDragging()) { if (showMessage) Notify(ModText.PutDownItem); return; }
        if (!EnsurePins()) return;
        var inventory = Owner.GetInventory();
        // A copy is iterated because removals below edit the live list; stacks and layout are
        // indexed in the same order as this copy.
        var items = inventory.GetAllItems().ToList();
        var states = items.Select(Describe).ToList();
        // Returns the target stack size for each item; 0 means the item was merged into another
        // stack and is removed.
        var stacks = Rules.Consolidate(states, Pins);
        var layout = arrangePins ? PinLayoutPlanner.Plan(states, stacks, Pins, inventory.GetWidth(), inventory.GetHeight()) : null;
        int removed = 0;
        int moved = 0;
        bool changed = false;
        // Set before the edits, so the combine cannot start again until the finally block clears
        // it.
        Busy = true;
        try
        {
            for (int index = 0; index < items.Count; index++)
            {
                var item = items[index];
                if (stacks[index] == 0)
                {
                    inventory.GetAllItems().Remove(item);
                    removed++;
                    changed = true;
                    continue;
                }
                if (item.m_stack != stacks[index])
                {
                    item.m_stack = stacks[index];
                    changed = true;
                }
                if (layout != null && (item.m_gridPos.x != layout[index].Item1 || item.m_gridPos.y != layout[index].Item2))
                {
                    item.m_gridPos = new Vector2i(layout[index].Item1, layout[index].Item2);
                    moved++;
                    changed = true;
                }
            }
            // A single Changed signal after all edits, rather than one per item.
            if (changed) Signal(inventory);
        }
        finally { Busy = false; }
        if (showMessage) Notify(changed ? ModText.Combined(removed, moved) : ModText.NothingToCombine);
    }
}

/// <summary>
/// Marks the local player's auto pickup so IsPickupFiltered and the pin checks know the placement
/// is automatic.
/// </summary>
[HarmonyPatch(typeof(Player), "AutoPickup")]
internal static class AutoPickupContextPatch
{
    /// <summary>
    /// The entry depth is saved even for other players, whose calls leave the counter unchanged.
    /// </summary>
    private static void Prefix(Player __instance, out int __state)
    {
        __state = InventoryTweaksPlugin.AutoPickupDepth;
        if (__instance == Player.m_localPlayer) InventoryTweaksPlugin.AutoPickupDepth++;
    }

    /// <summary>
    /// Restores the saved depth even when AutoPickup throws, then returns the exception so it is
    /// rethrown unchanged.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception, int __state)
    {
        InventoryTweaksPlugin.AutoPickupDepth = __state;
        return __exception;
    }
}

/// <summary>
/// Raises CraftDepth during both crafting entry points, which enables CurrentUpgrade and the
/// capacity check below.
/// </summary>
[HarmonyPatch]
internal static class CraftingContextPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");
        yield return AccessTools.Method(typeof(InventoryGui), "DoCrafting");
    }
    private static void Prefix(out int __state) { __state = InventoryTweaksPlugin.CraftDepth; InventoryTweaksPlugin.CraftDepth++; }
    private static System.Exception Finalizer(System.Exception __exception, int __state) { InventoryTweaksPlugin.CraftDepth = __state; return __exception; }
}

/// <summary>
/// While crafting with pins, replaces the prefab-based capacity check with one on an item built
/// like the crafted result, so pin rules see the creator, quality 1 and chosen variant.
/// </summary>
[HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(GameObject), typeof(int) })]
internal static class CraftingCapacityPatch
{
    private static bool Prefix(Inventory __instance, GameObject prefab, int stack, ref bool __result)
    {
        if (!InventoryTweaksPlugin.HasPins(__instance) || InventoryTweaksPlugin.CraftDepth == 0) return true;
        var component = prefab ? prefab.GetComponent<ItemDrop>() : null;
        // A prefab without an ItemDrop is reported as not addable instead of falling back to the
        // original check.
        if (!component) { __result = false; return false; }
        var item = component.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_crafterID = Player.m_localPlayer.GetPlayerID();
        item.m_crafterName = Player.m_localPlayer.GetPlayerName();
        item.m_quality = 1;
        item.m_durability = item.GetMaxDurability();
        item.m_worldLevel = Game.m_worldLevel;
        if (InventoryGui.instance) item.m_variant = (int)AccessTools.Field(typeof(InventoryGui), "m_craftVariant").GetValue(InventoryGui.instance);
        // Calls the ItemData overload, which goes through the pin-aware placement checks rather
        // than this patch.
        __result = __instance.CanAddItem(item, stack);
        return false;
    }
}

/// <summary>
/// Raises LoadDepth in every Load overload of Inventory and Player and in
/// PlayerProfile.LoadPlayerData; while it is above zero, IsLocal and EnsurePins report false.
/// </summary>
[HarmonyPatch]
internal static class LoadingPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        return AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m => m.Name == "Load")
            .Concat(AccessTools.GetDeclaredMethods(typeof(Player)).Where(m => m.Name == "Load"))
            .Concat(AccessTools.GetDeclaredMethods(typeof(PlayerProfile)).Where(m => m.Name == "LoadPlayerData"));
    }
    private static void Prefix(out int __state) { __state = InventoryTweaksPlugin.LoadDepth; InventoryTweaksPlugin.LoadDepth++; }
    private static System.Exception Finalizer(System.Exception __exception, int __state) { InventoryTweaksPlugin.LoadDepth = __state; return __exception; }
}
