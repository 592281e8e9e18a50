/*
 * Inventory placement rules that work on plain ItemState snapshots instead of live game objects:
 * slot pins reserve grid cells for one prefab, optionally for one crafter and quality. Pickup
 * filters block automatic pickup, SameStack decides which stacks can merge, and Consolidate,
 * FindEmpty and Capacity build on PinAt and Matches. PinDocument persists pins, filters and
 * per-character settings through data contracts. The static flags MatchCraftedQuality and
 * StrictAutomaticPlacement are shared state read during matching and placement, so they must be
 * set before these methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace InventoryTweaks
{
    [Serializable]
    [DataContract]
    public sealed class SlotPin
    {
        [DataMember] public int x;
        [DataMember] public int y;
        [DataMember] public string prefab;
        [DataMember] public bool matchCreator;
        [DataMember] public long crafterId;
        [DataMember] public string crafterName;
        [DataMember] public int quality = 1;
        [DataMember] public int variant;
        [DataMember] public string displayName;
        /// <summary>
        /// DataContractSerializer skips constructors and field initializers, so without this reset
        /// a document that lacks quality would read it as 0 instead of 1.
        /// </summary>
        [OnDeserializing]
        void BeforeDeserialize(StreamingContext context) { quality = 1; }

        public bool Matches(ItemState item)
        {
            // Prefab names compare ordinally, so differences in case do not match.
            if (item == null || !String.Equals(prefab, item.Prefab, StringComparison.Ordinal)) return false;
            if (!matchCreator) return true;
            if (crafterId != item.CrafterId)
                return false;
            // Names are compared only when both crafter ids are 0, with null treated as empty; a
            // pin named null therefore matches an item named "". Quality is checked only while
            // MatchCraftedQuality is set.
            return (crafterId != 0 || String.Equals(crafterName ?? "", item.CrafterName ?? "", StringComparison.Ordinal)) &&
                (!Rules.MatchCraftedQuality || quality == item.Quality);
        }
    }

    [Serializable]
    [DataContract]
    public sealed class PinDocument
    {
        /// <summary>
        /// Deserialization fails when version is absent from the stored document.
        /// </summary>
        [DataMember(IsRequired = true)] public int version = 1;
        [DataMember] public long updatedUtcTicks;
        [DataMember] public List<SlotPin> pins = new List<SlotPin>();
        [DataMember] public List<PickupFilterEntry> filters = new List<PickupFilterEntry>();
        [DataMember] public CharacterSettings settings;
    }

    [Serializable]
    [DataContract]
    public sealed class PickupFilterEntry
    {
        [DataMember] public string prefab;
        [DataMember] public int variant;
        [DataMember] public string displayName;
    }

    [Serializable]
    [DataContract]
    public sealed class CharacterSettings
    {
        /// <summary>
        /// Restores the initializer defaults that deserialization would skip. buttonLayoutVersion
        /// is reset to 0 rather than 1, so a stored document without that member reads as 0 while a
        /// newly created object holds 1.
        /// </summary>
        [OnDeserializing]
        void BeforeDeserialize(StreamingContext context)
        {
            allowManualPlacement = strictAutoPickup = autoCombineOnPickup = true;
            showPickupFilter = true;
            showPinnedSlotBorder = true;
            showControlHints = true;
            nearbyStorageRadius = 50f;
            buttonOffsetX = -5f;
            buttonLayoutVersion = 0;
            buttonOffsetY = -10f;
            ghostOpacity = 0.35f;
        }
        [DataMember] public bool allowManualPlacement = true;
        [DataMember] public bool strictAutoPickup = true;
        [DataMember] public bool autoCombineOnPickup = true;
        [DataMember] public bool showPickupFilter = true;
        [DataMember] public bool showPinnedSlotBorder = true;
        [DataMember] public bool showControlHints = true;
        [DataMember] public float nearbyStorageRadius = 50f;
        [DataMember] public float buttonOffsetX = -5f;
        [DataMember] public int buttonLayoutVersion = 1;
        [DataMember] public float buttonOffsetY = -10f;
        [DataMember] public float ghostOpacity = 0.35f;
        [DataMember] public bool useCraftedQuality;
        [DataMember] public int nearbyStorageMode;
    }

    public sealed class ItemState
    {
        public int X;
        public int Y;
        public int Count;
        public int Max;
        public int Quality;
        public int Variant;
        public int WorldLevel;
        public string Prefab;
        public string CrafterName;
        public long CrafterId;
        public float Durability;
        public bool UsesDurability;
        public bool Equipped;
        public bool Cheated;
        public bool IsAmmo;
        public bool QuestItem;
        public Dictionary<string, string> Data = new Dictionary<string, string>();
    }

    public static class Rules
    {
        public static bool MatchCraftedQuality;
        public static bool StrictAutomaticPlacement = true;

        public static bool BlocksPickup(IEnumerable<PickupFilterEntry> filters, string prefab, bool automatic)
        {
            // Only automatic pickups are blocked, and an empty or null prefab never is.
            return automatic && !String.IsNullOrEmpty(prefab) && filters.Any(entry =>
                String.Equals(entry.prefab, prefab, StringComparison.Ordinal));
        }

        public static SlotPin PinAt(IEnumerable<SlotPin> pins, int x, int y)
        {
            // When several pins share a cell, the first in sequence wins.
            return pins.FirstOrDefault(p => p.x == x && p.y == y);
        }

        public static bool ProtectsFromBulkTransfer(IEnumerable<SlotPin> pins, ItemState item)
        {
            // An item is protected only by a pin on its own cell that also matches it.
            var pin = item == null ? null : PinAt(pins, item.X, item.Y);
            return pin != null && pin.Matches(item);
        }

        public static bool InBounds(SlotPin pin, int width, int height)
        {
            // Width and height are exclusive upper bounds.
            return pin.x >= 0 && pin.y >= 0 && pin.x < width && pin.y < height;
        }

        public static bool Allows(IEnumerable<SlotPin> pins, int x, int y, ItemState item)
        {
            var pin = PinAt(pins, x, y);
            return pin == null || pin.Matches(item);
        }

        public static bool AllowsManual(IEnumerable<SlotPin> pins, int x, int y, ItemState item, bool allowOtherItems)
        {
            return allowOtherItems || Allows(pins, x, y, item);
        }

        public static bool SameStack(ItemState a, ItemState b)
        {
            // Both stacks must be stackable with the same maximum; equipped non-ammo never merges,
            // and ammo never merges with non-ammo.
            if (a == null || b == null || a.Max <= 1 || b.Max <= 1 || a.Max != b.Max) return false;
            if ((a.Equipped && !a.IsAmmo) || (b.Equipped && !b.IsAmmo) || a.IsAmmo != b.IsAmmo) return false;
            if (a.Prefab == null || b.Prefab == null || a.Prefab != b.Prefab || a.Quality != b.Quality ||
                a.Variant != b.Variant || a.WorldLevel != b.WorldLevel || a.CrafterId != b.CrafterId ||
                a.Cheated != b.Cheated ||
                (a.CrafterId == 0 && (a.CrafterName ?? "") != (b.CrafterName ?? ""))) return false;
            // Durability is compared only when the items use it.
            if (a.UsesDurability != b.UsesDurability || a.UsesDurability && a.Durability != b.Durability) return false;
            // The equal count plus the per-key check below makes the two Data dictionaries equal
            // as sets of key-value pairs.
            if (a.Data.Count != b.Data.Count) return false;
            foreach (var item in a.Data)
            {
                string value;
                if (!b.Data.TryGetValue(item.Key, out value) || value != item.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns new counts parallel to items and leaves the items themselves unchanged; slots
        /// that are emptied get 0.
        /// </summary>
        public static int[] Consolidate(IList<ItemState> items, IList<SlotPin> pins)
        {
            var counts = items.Select(i => i.Count).ToArray();
            var consumed = new bool[items.Count];
            for (int gi = 0; gi < items.Count; gi++)
            {
                if (consumed[gi]) continue;
                var anchor = items[gi];
                // Stacks that are empty, over-full, unstackable or equipped non-ammo never anchor
                // a group.
                if (anchor.Max <= 1 || anchor.Count <= 0 || anchor.Count > anchor.Max ||
                    (anchor.Equipped && !anchor.IsAmmo)) continue;

                var group = new List<int>();
                // Starting at gi includes the anchor itself, and marking members consumed keeps
                // each item in at most one group.
                for (int gj = gi; gj < items.Count; gj++)
                {
                    if (!consumed[gj] && items[gj].Count > 0 && items[gj].Count <= items[gj].Max && SameStack(anchor, items[gj]))
                    {
                        consumed[gj] = true;
                        group.Add(gj);
                    }
                }
                if (group.Count < 2) continue;

                // Fill order: equipped ammo first, then stacks sitting on matching pins, then
                // top-to-bottom and left-to-right.
                group = group.OrderByDescending(j => items[j].Equipped && items[j].IsAmmo)
                    .ThenByDescending(j => { var p = PinAt(pins, items[j].X, items[j].Y); return p != null && p.Matches(items[j]); })
                    .ThenBy(j => items[j].Y).ThenBy(j => items[j].X).ToList();
                // The sum is kept as a long so that large totals cannot overflow int.
                long remaining = group.Sum(j => (long)items[j].Count);
                foreach (int j in group)
                {
                    // Greedy fill: stacks of 30, 40 and 10 with Max 50 in a row total 80 and
                    // become 50, 30 and 0.
                    counts[j] = (int)Math.Min(items[j].Max, remaining);
                    remaining -= counts[j];
                }
            }
            return counts;
        }

        public static Tuple<int, int> FindEmpty(IList<ItemState> items, IList<SlotPin> pins, int width, int height, bool topFirst, ItemState incoming)
        {
            if (incoming != null)
            {
                // Matching pins are tried first, in row order then column order, so an incoming
                // item lands on its reserved cell when it is free and inside the grid.
                var primary = pins.OrderBy(p => p.y).ThenBy(p => p.x);
                foreach (var pin in primary)
                {
                    if (!InBounds(pin, width, height) || !pin.Matches(incoming) ||
                        items.Any(i => i.X == pin.x && i.Y == pin.y)) continue;
                    return Tuple.Create(pin.x, pin.y);
                }
            }
            for (int row = 0; row < height; row++)
            {
                // topFirst scans from row 0 down; otherwise rows are scanned from the bottom up,
                // each left to right.
                int y = topFirst ? row : height - 1 - row;
                for (int x = 0; x < width; x++)
                {
                    // In strict mode every pinned cell is skipped here, since matching pins were
                    // already tried above; (-1, -1) means no free cell was found.
                    if ((!StrictAutomaticPlacement || PinAt(pins, x, y) == null) && !items.Any(i => i.X == x && i.Y == y))
                        return Tuple.Create(x, y);
                }
            }
            return Tuple.Create(-1, -1);
        }

        /// <summary>
        /// Sums how many units of incoming could still fit; incoming must not be null. Example: a
        /// 2×1 grid with a matching stack of 30/50 and one empty cell gives 20 + 50 = 70.
        /// </summary>
        public static long Capacity(IList<ItemState> items, IList<SlotPin> pins, int width, int height, ItemState incoming)
        {
            long capacity = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // In strict mode pinned cells for other items add nothing, while cells pinned
                    // for this item still count.
                    if (StrictAutomaticPlacement && !Allows(pins, x, y, incoming)) continue;
                    var stack = items.FirstOrDefault(i => i.X == x && i.Y == y);
                    if (stack == null) capacity += incoming.Max;
                    else if (SameStack(stack, incoming)) capacity += Math.Max(0, stack.Max - stack.Count);
                }
            return capacity;
        }
    }
}
