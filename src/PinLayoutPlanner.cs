/*
 * Computes grid positions so that items end up on slot pins they match. Plan copies item
 * coordinates into working arrays and an occupancy map. Arrange then repeats ArrangePass until a
 * pass changes nothing or the attempt limit is hit. Each pass pulls matching items onto unfilled
 * pins and moves mismatched items off pinned cells. TryAssign moves one item, pushes any displaced
 * occupant away through Relocate, and restores all state if that chain fails. Items with a count
 * of zero or less stay out of the map and keep their coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InventoryTweaks
{
    public sealed class PinLayoutPlanner
    {
        private readonly IList<ItemState> items;
        private readonly IList<SlotPin> pins;
        private readonly int width;
        private readonly int height;
        private int[] xs;
        private int[] ys;
        private readonly bool[] active;
        /// <summary>
        /// Maps a cell to the index of the active item in it. Inactive items are never entered.
        /// </summary>
        private Dictionary<Tuple<int, int>, int> occupied =
            new Dictionary<Tuple<int, int>, int>();

        private PinLayoutPlanner(IList<ItemState> items, int[] counts, IList<SlotPin> pins,
            int width, int height)
        {
            this.items = items;
            this.pins = pins;
            this.width = width;
            this.height = height;
            // xs, ys and occupied are not readonly because TryAssign swaps in saved copies on
            // rollback.
            xs = items.Select(i => i.X).ToArray();
            ys = items.Select(i => i.Y).ToArray();
            active = counts.Select(c => c > 0).ToArray();
        }

        public static Tuple<int, int>[] Plan(IList<ItemState> items, int[] counts,
            IList<SlotPin> pins, int width, int height)
        {
            if (counts.Length != items.Count)
            {
                throw new ArgumentException("Item/count mismatch");
            }

            PinLayoutPlanner planner = new PinLayoutPlanner(items, counts, pins, width, height);
            for (int i = 0; i < items.Count; i++)
            {
                if (!planner.active[i])
                {
                    continue;
                }
                Tuple<int, int> slot = Tuple.Create(planner.xs[i], planner.ys[i]);
                // If two active items share a cell, the input is treated as inconsistent and the
                // original coordinates are returned unchanged. For example, two items at (0,0)
                // cause no rearranging.
                if (planner.occupied.ContainsKey(slot))
                {
                    return items.Select(item => Tuple.Create(item.X, item.Y)).ToArray();
                }
                planner.occupied.Add(slot, i);
            }

            planner.Arrange();
            return Enumerable.Range(0, items.Count).Select(i =>
                Tuple.Create(planner.xs[i], planner.ys[i])).ToArray();
        }

        private bool Inside(int x, int y)
        {
            return x >= 0 && y >= 0 && x < width && y < height;
        }

        private bool Correct(int index)
        {
            SlotPin pin = Rules.PinAt(pins, xs[index], ys[index]);
            return pin != null && pin.Matches(items[index]);
        }

        private void Arrange()
        {
            // At most 2n+1 passes for n items, which ends oscillating layouts. The loop stops
            // early once a pass moves nothing.
            for (int attempt = 0; attempt <= items.Count * 2; attempt++)
            {
                int[] previousX = (int[])xs.Clone();
                int[] previousY = (int[])ys.Clone();
                ArrangePass();
                if (previousX.SequenceEqual(xs) && previousY.SequenceEqual(ys))
                {
                    break;
                }
            }
        }

        private void ArrangePass()
        {
            // Pins are visited row by row from the top, left to right, and pins outside the grid
            // are skipped. Candidates are snapshotted with ToArray because TryAssign changes the
            // xs and ys used to order them. The first successful assignment fills the pin.
            foreach (SlotPin pin in pins.Where(p => Rules.InBounds(p, width, height))
                .OrderBy(p => p.y).ThenBy(p => p.x))
            {
                int current;
                if (occupied.TryGetValue(Tuple.Create(pin.x, pin.y), out current) &&
                    pin.Matches(items[current]))
                {
                    continue;
                }
                foreach (int index in Enumerable.Range(0, items.Count)
                    .Where(i => active[i] && Inside(xs[i], ys[i]) && !Correct(i) &&
                        pin.Matches(items[i])).OrderBy(i => ys[i]).ThenBy(i => xs[i]).ToArray())
                {
                    if (TryAssign(index, pin.x, pin.y, new HashSet<int>()))
                    {
                        break;
                    }
                }
            }

            // Any active item still sitting on a pin it does not match is moved elsewhere.
            for (int i = 0; i < items.Count; i++)
            {
                if (active[i] && Inside(xs[i], ys[i]) &&
                    Rules.PinAt(pins, xs[i], ys[i]) != null && !Correct(i))
                {
                    Relocate(i, new HashSet<int>());
                }
            }
        }

        /// <summary>
        /// First tries matching pins that are empty or held by an item outside the chain that does
        /// not match the pin. Then it falls back to the first free unpinned cell in row-major
        /// order. Only that cell is tried, and its result is returned. A full grid gives false.
        /// </summary>
        private bool Relocate(int index, HashSet<int> chain)
        {
            foreach (SlotPin pin in pins.Where(p =>
                    Rules.InBounds(p, width, height) && p.Matches(items[index])).OrderBy(p => p.y).ThenBy(p => p.x))
            {
                int occupant;
                if ((!occupied.TryGetValue(Tuple.Create(pin.x, pin.y), out occupant) ||
                        (!chain.Contains(occupant) && !pin.Matches(items[occupant]))) &&
                    TryAssign(index, pin.x, pin.y, chain))
                {
                    return true;
                }
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (Rules.PinAt(pins, x, y) == null && !occupied.ContainsKey(Tuple.Create(x, y)))
                    {
                        return TryAssign(index, x, y, chain);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// chain holds the items being moved in the current recursion. Adding an index twice
        /// returns false, which stops cycles.
        /// </summary>
        private bool TryAssign(int index, int x, int y, HashSet<int> chain)
        {
            if (!chain.Add(index))
            {
                return false;
            }

            int[] oldXs = (int[])xs.Clone();
            int[] oldYs = (int[])ys.Clone();
            Dictionary<Tuple<int, int>, int> oldOccupied =
                new Dictionary<Tuple<int, int>, int>(occupied);
            bool complete = false;
            try
            {
                Tuple<int, int> target = Tuple.Create(x, y);
                int occupant;
                bool hasOccupant = occupied.TryGetValue(target, out occupant);
                // Refuses to displace the item itself, an item earlier in the chain, or an item
                // that already matches this pin.
                if (hasOccupant && (occupant == index || chain.Contains(occupant)))
                {
                    return false;
                }
                SlotPin pin = Rules.PinAt(pins, x, y);
                if (hasOccupant && pin != null && pin.Matches(items[occupant]))
                {
                    return false;
                }

                Tuple<int, int> old = Tuple.Create(xs[index], ys[index]);
                int current;
                // The old cell is cleared only if it still maps to this index.
                if (occupied.TryGetValue(old, out current) && current == index)
                {
                    occupied.Remove(old);
                }
                occupied[target] = index;
                xs[index] = x;
                ys[index] = y;
                // The displaced occupant must find a new place. Otherwise complete stays false,
                // and finally restores the saved arrays and map.
                complete = !hasOccupant || Relocate(occupant, chain);
                return complete;
            }
            finally
            {
                if (!complete)
                {
                    xs = oldXs;
                    ys = oldYs;
                    occupied = oldOccupied;
                }
                // The index leaves the chain so sibling attempts can move it again.
                chain.Remove(index);
            }
        }
    }
}
