/*
 * Stores each character's choice to craft from nearby chests in the local player's custom data,
 * keyed by world and current crafting station, with one shared key for building. Bind must run
 * first, because Chests and Radius read the Enabled and DefaultRadius entries it creates. Set
 * writes a flag-plus-radius string, Chests and Radius read it back, and Radius falls back to the
 * configured default when nothing usable is saved.
 */
using BepInEx.Configuration;
using System;

namespace InventoryTweaks
{
    internal static class CraftingSettings
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> DefaultRadius;
        const string Prefix = "com.obdeza.InventoryTweaks.craftSettings.v1.";

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("CraftFromChests", "Enabled", true,
                "Enable crafting and building from nearby chests and their controls only. Applies live. / Включить только крафт и строительство из сундуков и их настройки. Применяется без перезапуска; не отключает остальные функции.");
            DefaultRadius = config.Bind("CraftFromChests", "DefaultRadius", 50f,
                new ConfigDescription("Default search radius in metres. Mode and radius overrides are saved per character and station; building has its own settings. / Радиус по умолчанию в метрах. Режим и выбранный радиус сохраняются отдельно у персонажа для каждой станции и для строительства.",
                    new AcceptableValueRange<float>(1f, 1000f)));
        }

        /// <summary>
        /// Returns null when there is no local player, current station, valid network view or ZNet
        /// instance, which makes Chests false and Radius use the default; a station key joins the
        /// world UID with both parts of the station's ZDO id.
        /// </summary>
        internal static string Key(bool building)
        {
            if (building) return Prefix + "building";
            var player = Player.m_localPlayer;
            var station = player ? player.GetCurrentCraftingStation() : null;
            var net = station ? station.GetComponent<ZNetView>() : null;
            if (!net || !net.IsValid() || !ZNet.instance) return null;
            var id = net.GetZDO().m_uid;
            return Prefix + ZNet.instance.GetWorldUID() + "." + id.UserID + "." + id.ID;
        }

        /// <summary>
        /// Needs the global Enabled switch as well as a saved value starting with "1|", so turning
        /// the switch off hides saved choices without erasing them.
        /// </summary>
        internal static bool Chests(bool building)
        {
            var key = Key(building);
            string value;
            return Enabled.Value && Player.m_localPlayer && key != null &&
                Player.m_localPlayer.m_customData.TryGetValue(key, out value) && value.StartsWith("1|", StringComparison.Ordinal);
        }

        internal static float Radius(bool building)
        {
            var key = Key(building);
            string value;
            float radius;
            // The length check keeps Substring(2) from producing an empty radius; Enabled is not
            // consulted here.
            if (Player.m_localPlayer && key != null && Player.m_localPlayer.m_customData.TryGetValue(key, out value) &&
                value.Length > 2 && StorageTransferRules.TryReadRadius(value.Substring(2), out radius)) return radius;
            return StorageTransferRules.NormalizeRadius(DefaultRadius.Value);
        }

        internal static void Set(bool building, bool chests, float radius)
        {
            var player = Player.m_localPlayer;
            var key = Key(building);
            if (!player || key == null) return;
            // Stored as flag and radius, e.g. chests on with a normalized radius of 12.5 gives
            // "1|12.5"; the invariant culture keeps the decimal separator independent of the
            // player's locale.
            player.m_customData[key] = (chests ? "1|" : "0|") +
                StorageTransferRules.NormalizeRadius(radius).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            CraftResources.Invalidate();
        }

        internal static string Text(string ru, string en) => Localization.instance != null &&
            Localization.instance.GetSelectedLanguage() == "Russian" ? ru : en;
    }
}
