/*
 * Handles escrowed items belonging to a player who has died. At death, Mark records the world and
 * position for each withdrawal sequence, and IncludeInGrave appends the escrow below the
 * inventory's normal rows so the tombstone takes it; the Harmony patch restores the height
 * afterwards. Items that arrive later are packed by Route into the recorded entry. Tick then
 * spawns a tombstone holding them once the player is back within 40 units of the death spot in the
 * same world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using HarmonyLib;
using UnityEngine;

namespace InventoryTweaks
{
    /// <summary>
    /// Saved death record: world, position, whether arriving items are dropped instead of
    /// delivered, and the packed items once they arrive.
    /// </summary>
    [DataContract]
    internal sealed class DeathDelivery
    {
        [DataMember] public long world;
        [DataMember] public float x, y, z;
        [DataMember] public bool delete;
        [DataMember] public string payload;
    }
    internal static class EscrowDeath
    {
        private const string Prefix = "InventoryTweaks.deathDelivery.";
        private static float nextTick;
        /// <summary>
        /// One key per kind and sequence, such as the prefix followed by withdraw.42.
        /// </summary>
        private static string Key(string kind, long sequence)
        {
            return Prefix + kind + "." + sequence.ToString();
        }
        /// <summary>
        /// On the first call for a key, records the world and the player's centre point; later
        /// calls keep that first record. delete is set when the world's global keys say deaths
        /// leave no corpse or destroy items.
        /// </summary>
        internal static void Mark(Player player, string kind, long sequence)
        {
            var key = Key(kind, sequence);
            if (player.m_customData.ContainsKey(key)) return;
            var position = player.GetCenterPoint();
            player.m_customData[key] = ChestTransactionCodec.Encode(new DeathDelivery {
                world = ZNet.instance.GetWorldUID(), x = position.x,
                y = position.y, z = position.z,
                delete = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCorpses) ||
                    ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathsDestroy)
            });
        }
        internal static void Forget(Player player, string kind, long sequence)
        {
            player.m_customData.Remove(Key(kind, sequence));
        }
        /// <summary>
        /// Returns false when no death was marked for this sequence, telling the caller to keep the
        /// items. Otherwise the items are handled here. With delete set or an empty list, the
        /// record is removed and nothing is stored. In any other case clones are packed into an
        /// 8-wide grid stored as the payload, so 10 items take 2 rows, with the tenth at (1, 1).
        /// </summary>
        internal static bool Route(Player player, string kind, long sequence,
            List<ItemDrop.ItemData> items)
        {
            var key = Key(kind, sequence);
            string data;
            if (!player.m_customData.TryGetValue(key, out data)) return false;
            var delivery = ChestTransactionCodec.Decode<DeathDelivery>(data);
            if (delivery.delete || items.Count == 0)
            {
                player.m_customData.Remove(key);
                return true;
            }
            var inventory = new Inventory("Death transfer", null, 8, Math.Max(1, (items.Count + 7) / 8));
            foreach (var item in items)
            {
                var copy = item.Clone();
                var index = inventory.GetAllItems().Count;
                copy.m_gridPos = new Vector2i(index % 8, index / 8);
                inventory.GetAllItems().Add(copy);
            }
            delivery.payload = SharedChestTransfer.Pack(inventory);
            player.m_customData[key] = ChestTransactionCodec.Encode(delivery);
            return true;
        }
        /// <summary>
        /// Appends the items after the last existing row and grows the height to hold them. With
        /// width 8 and height 4, three items land at (0,4), (1,4) and (2,4), and the height becomes
        /// 5. The patch finalizer puts the height back.
        /// </summary>
        internal static void IncludeInGrave(Player player, List<ItemDrop.ItemData> items)
        {
            var inventory = player.GetInventory();
            var width = Math.Max(1, inventory.GetWidth());
            var start = inventory.GetHeight() * width;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                item.m_gridPos = new Vector2i((start + i) % width, (start + i) / width);
                inventory.GetAllItems().Add(item);
            }
            if (items.Count > 0)
                inventory.SetHeight((start + items.Count + width - 1) / width);
        }
        /// <summary>
        /// Every 2 seconds, for each record that has a payload, is in this world and lies within 40
        /// units, spawns the player's tombstone prefab at the recorded spot holding the items, sets
        /// it up with the profile name and player ID, and removes the record. Records still waiting
        /// for items are skipped.
        /// </summary>
        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (!player || !ZNet.instance || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 2;
            foreach (var pair in player.m_customData.Where(k => k.Key.StartsWith(Prefix, StringComparison.Ordinal)).ToList())
            {
                var delivery = ChestTransactionCodec.Decode<DeathDelivery>(pair.Value);
                if (string.IsNullOrEmpty(delivery.payload) ||
                    delivery.world != ZNet.instance.GetWorldUID()) continue;
                var position = new Vector3(delivery.x, delivery.y, delivery.z);
                if (Vector3.Distance(player.transform.position, position) > 40) continue;
                var delayed = SharedChestTransfer.Unpack(delivery.payload);
                var index = 0;
                foreach (var item in delayed.GetAllItems())
                {
                    // Re-lays the items onto an 8-wide grid matching the size of the temporary
                    // inventory built below.
                    item.m_gridPos = new Vector2i(index % 8, index / 8);
                    index++;
                }
                var grave = new Inventory("Late death resources", null, 8,
                    Math.Max(1, (index + 7) / 8));
                grave.GetAllItems().AddRange(delayed.GetAllItems());
                var graveObject = UnityEngine.Object.Instantiate(
                    (GameObject)GravePrefab.GetValue(player), position,
                    Quaternion.identity);
                graveObject.GetComponent<Container>().GetInventory()
                    .MoveInventoryToGrave(grave);
                graveObject.GetComponent<TombStone>().Setup(
                    Game.instance.GetPlayerProfile().GetName(),
                    player.GetPlayerID());
                player.m_customData.Remove(pair.Key);
            }
        }
        private static readonly System.Reflection.FieldInfo GravePrefab =
            AccessTools.Field(typeof(Player), "m_tombstone");
    }
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class EscrowDeathPatch
    {
        /// <summary>
        /// For the local player, unless PvP is always on, saves the inventory height and moves
        /// escrowed items into the inventory before the tombstone is made; -1 tells the finalizer
        /// there is nothing to restore.
        /// </summary>
        private static void Prefix(Player __instance, out int __state)
        {
            __state = -1;
            if (__instance != Player.m_localPlayer ||
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.PvPAlwaysOn)) return;
            __state = __instance.GetInventory().GetHeight();
            CraftWithdrawal.OnDeath();
            SharedChestTransfer.OnDeath();
        }
        /// <summary>
        /// Runs even if tombstone creation throws: restores the height saved by the prefix and
        /// passes any exception on unchanged.
        /// </summary>
        private static System.Exception Finalizer(Player __instance, int __state,
            System.Exception __exception)
        {
            if (__state >= 0) __instance.GetInventory().SetHeight(__state);
            return __exception;
        }
    }
}
