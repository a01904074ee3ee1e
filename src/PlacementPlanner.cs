/*
 * For one character group, builds a map from unit Guid to the grid tile that the unit's layout
 * slot names, or returns null so the base game places the group. The plan declines for a group
 * with no player unit, a grid that is not the standard two-by-four, an empty layout, a layout that
 * cannot resolve every unit, or any slot tile already taken; each refusal is logged through
 * Decline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BattleTactics
{
    internal static class PlacementPlanner
    {
        // Where a unit should go on this battlefield, or null to leave placement
        // to the base game. Decline rather than improvise.
        internal static Dictionary<string, Entity> Plan(int group, List<Entity> allTiles, List<Entity> vacantTiles,
            List<Entity> allCharacters, Dictionary<string, int> layout)
        {
            // GroupOf gives -1 to units without a CharacterComponent, so they are left out of any
            // non-negative group.
            List<Entity> units = allCharacters.Where(unit => GroupOf(unit) == group).ToList();
            if (!units.Any(unit => unit.Has<PlayerComponent>()))
                return null; // An enemy group, which takes the base game's path every time

            if (!PartyGrid.TryGetSlotTiles(group, allTiles, out Entity[] slotTiles))
                return Decline("the grid is not the standard 2x4");

            if (layout.Count == 0)
                return Decline("no layout is in use");

            Dictionary<string, int> slotByUnit = SlotResolver.Resolve(units, layout);
            return slotByUnit == null ? null : TilesFor(units, slotByUnit, slotTiles, vacantTiles);
        }

        // All of it or nothing: a unit that cannot take its own slot declines the
        // fight rather than leaving everyone else arranged around a gap.
        static Dictionary<string, Entity> TilesFor(List<Entity> units, Dictionary<string, int> slotByUnit,
            Entity[] slotTiles, List<Entity> vacantTiles)
        {
            Dictionary<string, Entity> plan = new Dictionary<string, Entity>();

            foreach (Entity unit in units)
            {
                int slot = slotByUnit[unit.Guid];
                // slotTiles is indexed by slot number, so slot 3 is the fourth tile that
                // TryGetSlotTiles returned.
                Entity tile = slotTiles[slot];

                // One occupied slot throws away the partial plan and returns null for the whole
                // group.
                if (!vacantTiles.Contains(tile))
                    return Decline("slot " + slot + " is occupied");

                plan[unit.Guid] = tile;
                Plugin.Note(UnitKeys.NameOf(unit) + " goes to slot " + slot);
            }

            return plan;
        }

        static Dictionary<string, Entity> Decline(string reason)
        {
            Plugin.Note("base game placement used: " + reason);
            return null;
        }

        static int GroupOf(Entity unit)
        {
            return unit.TryGet(out CharacterComponent character) ? character.GroupIndex : -1;
        }
    }
}
