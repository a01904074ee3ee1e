/*
 * Hooks the game's per-character tile placement with a Harmony prefix that puts each party unit on
 * the tile its saved layout assigns. The prefix acts only on Update-rule loads while the mod is
 * enabled. A batch is identified by the reference of the characters list; a new list clears the
 * cached plans and reloads the placement layout. Plans are built once per character group and
 * reused while all their tiles remain on the grid. When there is no plan, no entry for the unit,
 * or no vacant tile, or when anything throws, the original method runs unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BattleTactics
{
    internal static class PlacementPatch
    {
        internal static void Install(Harmony harmony)
        {
            System.Reflection.MethodInfo target = AccessTools.Method(typeof(VenueViewHelper), "_setTilePositionOfCharacter");

            if (target == null)
            {
                Plugin.Log.LogError("Placement method not found, the game may have been updated. Mod is inactive.");
                return;
            }

            // Priority.Last makes this prefix run after other prefixes on the same method.
            HarmonyMethod prefix = new HarmonyMethod(typeof(PlacementPatch), nameof(Prefix)) { priority = Priority.Last };
            harmony.Patch(target, prefix: prefix);
            Plugin.Note("Placement patch installed");
        }

        /// <summary>
        /// Held weakly so that the cache does not keep a finished fight's character list alive; a
        /// collected list simply counts as a new batch.
        /// </summary>
        static readonly WeakReference<List<Entity>> currentBatch = new WeakReference<List<Entity>>(null);
        static Dictionary<string, int> batchLayout = LayoutCodec.Empty();
        static readonly Dictionary<int, Dictionary<string, Entity>> planByGroup = new Dictionary<int, Dictionary<string, Entity>>();

        // Return false to skip the vanilla placement call, or true to run it after our changes.
        static bool Prefix(Entity pEntity, List<Entity> pAllTiles, eLoadVenueGridRules pLoadRule,
            List<Entity> pVacantTiles, List<Entity> pAllCharacters)
        {
            if (pLoadRule != eLoadVenueGridRules.Update)
                return true;

            try
            {
                StartBatchIfNew(pAllCharacters);
                // Read after the batch has reloaded the config file, so a hand edit applies to the
                // whole fight.
                if (!Plugin.Enabled.Value)
                    return true;

                Dictionary<string, Entity> plan = PlanFor(pEntity, pAllTiles, pVacantTiles, pAllCharacters);
                // The tile is checked for vacancy again because the prefix runs once per unit, and
                // earlier units may already have taken tiles.
                if (plan is not null && plan.TryGetValue(pEntity.Guid, out Entity tile) && pVacantTiles.Contains(tile))
                {
                    VenueHelper.SetTilePosition(pEntity, tile.Get<VenueComponent>().TilePosition);
                    // Removed so that later units, whether placed here or by the game, see this
                    // tile as taken.
                    pVacantTiles.Remove(tile);
                    return false;
                }
            }
            catch (Exception exception)
            {
                // A placement bug must never kill a battle load, fall through to vanilla.
                Plugin.Log.LogError(exception);
            }

            return true;
        }

        // A fight begins when the characters collection is new, so a reference
        // change restages the layout and clears the plans.
        static void StartBatchIfNew(List<Entity> allCharacters)
        {
            if (currentBatch.TryGetTarget(out List<Entity> current) && current == allCharacters)
                return;

            currentBatch.SetTarget(allCharacters);
            planByGroup.Clear();
            batchLayout = LayoutSource.ForPlacement();
        }

        static Dictionary<string, Entity> PlanFor(Entity unit, List<Entity> allTiles, List<Entity> vacantTiles, List<Entity> allCharacters)
        {
            int group = unit.Get<CharacterComponent>().GroupIndex;

            if (planByGroup.TryGetValue(group, out Dictionary<string, Entity> cached) && IsCurrent(cached, allTiles))
                return cached;

            Dictionary<string, Entity> plan = PlacementPlanner.Plan(group, allTiles, vacantTiles, allCharacters, batchLayout);
            planByGroup[group] = plan;
            return plan;
        }

        // A plan is only honoured while every tile in it is still on the grid.
        static bool IsCurrent(Dictionary<string, Entity> plan, List<Entity> allTiles)
        {
            // A null plan counts as current, so a declined group stays declined for the rest of
            // the batch instead of being planned again for every unit.
            return plan == null || plan.Values.All(allTiles.Contains);
        }
    }
}
