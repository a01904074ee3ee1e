/*
 * Assigns each party unit an engine slot from 0 to 7, or logs a reason and returns null when the
 * party is too large or holds an oversized unit. Resolve makes two passes that share slotByUnit
 * and takenSlots through Take: first it honours layout pins found through UnitKeys.Of, then it
 * puts each remaining unit into the lowest free slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BattleTactics
{
    /// <summary>
    /// Place-or-decline logic: given the party and a name-keyed layout, produce
    /// unit-guid → engine slot, or nothing when there is no defensible placement.
    /// </summary>
    internal static class SlotResolver
    {
        internal const int MaxProducedPartySize = 8;

        /// <returns>Slot per unit guid, or null when placement should be declined.</returns>
        internal static Dictionary<string, int> Resolve(List<Entity> units, Dictionary<string, int> layout)
        {
            // Capping the party at eight also means LowestFreeSlot always finds a free slot, since
            // at most eight slots can ever be taken.
            if (units.Count > MaxProducedPartySize)
                return Decline("the party has more than " + MaxProducedPartySize + " units");

            if (units.Any(CharacterHelper.ActorIsLarge))
                return Decline("the party has an oversized unit");

            var slotByUnit = new Dictionary<string, int>();
            var takenSlots = new HashSet<int>();

            foreach (var unit in units)
            {
                // Pins are honoured in party order, so a contested slot goes to the earlier unit:
                // with A and B both pinned to 2, A takes 2 and B waits for the second pass. Pins
                // outside 0 to 7 are skipped the same way.
                if (TryGetPinnedSlot(unit, units, layout, out int slot) && IsFreeSlot(slot, takenSlots))
                    Take(unit, slot, slotByUnit, takenSlots);
            }

            // In that example B gets slot 0 if no pin took it.
            foreach (var unit in units.Where(unit => !slotByUnit.ContainsKey(unit.Guid)))
                Take(unit, LowestFreeSlot(takenSlots), slotByUnit, takenSlots);

            return slotByUnit;
        }

        private static Dictionary<string, int> Decline(string reason)
        {
            Plugin.Note("slots not resolved: " + reason);
            return null;
        }

        private static bool TryGetPinnedSlot(Entity unit, List<Entity> units, Dictionary<string, int> layout, out int slot)
        {
            string key = UnitKeys.Of(unit, units);
            slot = -1;
            // A null key or a key absent from the layout leaves the unit unpinned.
            return key != null && layout.TryGetValue(key, out slot);
        }

        private static bool IsFreeSlot(int slot, HashSet<int> takenSlots) =>
            slot >= 0 && slot < PartyGrid.SlotCount && !takenSlots.Contains(slot);

        private static int LowestFreeSlot(HashSet<int> takenSlots) =>
            Enumerable.Range(0, PartyGrid.SlotCount).First(slot => !takenSlots.Contains(slot));

        private static void Take(Entity unit, int slot, Dictionary<string, int> slotByUnit, HashSet<int> takenSlots)
        {
            slotByUnit[unit.Guid] = slot;
            takenSlots.Add(slot);
        }
    }
}
