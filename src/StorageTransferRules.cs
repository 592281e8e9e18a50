/*
 * Holds game-independent transfer rules. Radius helpers keep distances within 1–1000, and Plan
 * decides where a list of source stacks should go in a width-by-height target grid without
 * touching real inventories.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace InventoryTweaks;

public sealed class StorageMove
{
    /// <summary>
    /// SourceIndex indexes the source list given to Plan.
    /// </summary>
    public int SourceIndex, X, Y, Amount;
}

public static class StorageTransferRules
{
    /// <summary>
    /// NaN or infinity gives 50; other values are clamped, so 0.2 becomes 1 and 5000 becomes 1000.
    /// </summary>
    public static float NormalizeRadius(float value) => !float.IsNaN(value) && !float.IsInfinity(value) ? Math.Max(1f, Math.Min(1000f, value)) : 50f;

    /// <summary>
    /// A comma decimal separator is accepted, so "12,5" reads as 12.5. Out-of-range input is
    /// rejected rather than clamped.
    /// </summary>
    public static bool TryReadRadius(string text, out float value) =>
        float.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && !float.IsNaN(value) && !float.IsInfinity(value) && value >= 1f && value <= 1000f;

    /// <summary>
    /// Target slots are registered first. Each eligible source item then tops up partial matching
    /// stacks in list order, and any remainder fills free cells row by row.
    /// </summary>
    public static List<StorageMove> Plan(IList<ItemState> source, IList<ItemState> target, IList<SlotPin> pins, int width, int height)
    {
        var moves = new List<StorageMove>();
        var occupied = new List<Slot>();
        var used = new HashSet<Tuple<int, int>>();
        var receivers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var slot in target)
        {
            if (slot.X < 0 || slot.Y < 0 || slot.X >= width || slot.Y >= height) continue;
            // Two target items in one cell returns the plan while it is still empty.
            if (!used.Add(Tuple.Create(slot.X, slot.Y))) return moves;
            occupied.Add(new Slot { Metadata = slot, X = slot.X, Y = slot.Y, Count = slot.Count });
            // Only prefabs already present with a positive count may receive items, so a source
            // item of any other prefab is never planned.
            if (slot.Count > 0) receivers.Add(slot.Prefab);
        }
        for (var i = 0; i < source.Count; i++)
        {
            var item = source[i];
            if (item.Count <= 0 || item.Max <= 0 || string.IsNullOrEmpty(item.Prefab) || !receivers.Contains(item.Prefab)
                || item.Equipped || item.QuestItem || Rules.ProtectsFromBulkTransfer(pins, item)) continue;
            var remaining = item.Count;
            // Occupied also contains cells filled earlier in this plan, so later source stacks of
            // the same kind top those up too.
            foreach (var slot in occupied)
            {
                if (remaining == 0) break;
                if (slot.Count > 0 && slot.Count < slot.Metadata.Max && Rules.SameStack(item, slot.Metadata))
                {
                    var amount = Math.Min(remaining, slot.Metadata.Max - slot.Count);
                    moves.Add(new StorageMove { SourceIndex = i, X = slot.X, Y = slot.Y, Amount = amount });
                    slot.Count += amount;
                    remaining -= amount;
                }
            }
            // Example: in a width-2 grid with all cells free, 250 items with max 100 go to (0,0)
            // 100, (1,0) 100 and (0,1) 50.
            for (var y = 0; y < height && remaining > 0; y++)
                for (var x = 0; x < width && remaining > 0; x++)
                    if (used.Add(Tuple.Create(x, y)))
                    {
                        var amount = Math.Min(item.Max, remaining);
                        moves.Add(new StorageMove { SourceIndex = i, X = x, Y = y, Amount = amount });
                        occupied.Add(new Slot { Metadata = item, X = x, Y = y, Count = amount });
                        remaining -= amount;
                    }
        }
        return moves;
    }

    private sealed class Slot { internal ItemState Metadata = null!; internal int X, Y, Count; }
}
