/*
 * Finds the eight tiles of one group's party grid and returns them in slot order, back row then
 * front row, each row sorted by lane. The result is usable only when both rows hold four tiles
 * whose lanes match pair by pair.
 */
using System.Collections.Generic;
using System.Linq;

namespace BattleTactics
{
    /// <summary>
    /// Reads the player's four-by-two party grid and reports how it is drawn.
    ///
    /// The back row holds lanes zero to three and the front row the same four
    /// lanes, so slots zero to three are the back row in lane order (slot one
    /// is directly behind slot five) and slots four to seven the front row.
    /// </summary>
    internal static class PartyGrid
    {
        internal const int LanesPerRow = 4;
        internal const int SlotCount = 8;

        internal static bool TryGetSlotTiles(int group, List<Entity> allTiles, out Entity[] slotTiles)
        {
            List<Entity> backRow = LaneTiles(group, allTiles, eTileRowPositions.BACK);
            List<Entity> frontRow = LaneTiles(group, allTiles, eTileRowPositions.FRONT);
            // slotTiles is filled even on failure, so callers must check the return value.
            slotTiles = backRow.Concat(frontRow).ToArray();
            // Lanes are only compared, not required to be 0 to 3, so back and front rows both on
            // lanes 1 to 4 also pass.
            return backRow.Count == LanesPerRow
                && frontRow.Count == LanesPerRow
                && LanesAlign(backRow, frontRow);
        }

        private static List<Entity> LaneTiles(
            int group, List<Entity> allTiles, eTileRowPositions row)
        {
            return allTiles
                .Where(tile => IsTileOf(tile, group, row))
                .OrderBy(LaneOf)
                .ToList();
        }

        private static bool IsTileOf(Entity tile, int group, eTileRowPositions row)
        {
            // Tiles without a VenueTileComponent are skipped.
            return tile.TryGet<VenueTileComponent>(out VenueTileComponent component)
                && component.GroupIndex == group
                && component.RowPositionsType == row;
        }

        private static bool LanesAlign(List<Entity> back, List<Entity> front)
        {
            return back.Select(LaneOf).SequenceEqual(front.Select(LaneOf));
        }

        private static int LaneOf(Entity tile)
        {
            // The lane is the second item of the tile's TilePosition.
            return tile.Get<VenueComponent>().TilePosition.Item2;
        }
    }
}
