/*
 * Adds a pickup filter for an item and runs a drop action, removing that filter again if the drop
 * returns false or throws.
 */
using System;
using System.Collections.Generic;

namespace InventoryTweaks
{
    public static class PickupFilterRules
    {
        /// <summary>
        /// A null entry or empty prefab throws before the list is touched. The entry is added only
        /// when the prefab is not already blocked, and only that addition is undone. Exceptions
        /// from drop still propagate after the rollback.
        /// </summary>
        public static bool TryDropAndAdd(IList<PickupFilterEntry> filters, PickupFilterEntry entry,
            Func<bool> drop)
        {
            if (entry == null || String.IsNullOrEmpty(entry.prefab))
            {
                throw new ArgumentException("Missing item prefab");
            }

            bool changed = !Rules.BlocksPickup(filters, entry.prefab, true);
            if (changed)
            {
                filters.Add(entry);
            }

            bool dropped = false;
            try
            {
                dropped = drop();
                return dropped;
            }
            finally
            {
                if (!dropped && changed)
                {
                    filters.Remove(entry);
                }
            }
        }
    }
}
