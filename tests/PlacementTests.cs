/*
 * Fight placement: a fight loaded with the Update rule puts the party on the tiles of its saved
 * layout's slots, reread from the config file for each fight, and leaves everything the plan
 * declines to the base game's placement. Then the rules it rests on: the layout text, contested
 * pins, unit keys and the grid's shape.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BattleTactics.Tests
{
    public class PlacementTests
    {
        [Fact]
        public void FightsPlaceThePartyByTheHandEditedLayout()
        {
            Host.Start();
            List<Entity> party = Host.Party("Sif", "Boggart", "Maren");

            // Sif and boggart match their units whatever the case, Ghost names no unit, the empty
            // pieces are skipped, and the unpinned Maren takes the lowest free slot, 1.
            Host.Edit("Layout", "Sif=5;boggart=0;Ghost=9;;");
            Assert.Equal(new[] { 5, 0, 1 }, Host.Fight(party));

            // The config file is read again for this fight, so only Maren is pinned and the others
            // fill slots 0 and 1.
            Host.Edit("Layout", "Maren=7");
            Assert.Equal(new[] { 0, 1, 7 }, Host.Fight(party));
        }

        public static IEnumerable<object[]> Declines()
        {
            // Each case: the party, its grid, an obstacle, and the reason logged.
            List<Entity> misaligned = Host.Grid(0);
            // Index 7 should be the front row's lane 3; a lane-4 tile there breaks the 2x4 shape.
            misaligned[7] = Host.Tile(0, eTileRowPositions.FRONT, 4);
            yield return new object[] { "", Host.Party("Sif", "Boggart"), null, null, "no layout is in use" };
            yield return new object[] { "Sif=4", Host.Party("Sif", "Boggart"), misaligned, null, "the grid is not the standard 2x4" };
            yield return new object[] { "Sif=4", Host.Party("A", "B", "C", "D", "E", "F", "G", "H", "Sif"), null, null, "more than 8 units" };
            yield return new object[] { "Sif=4", new List<Entity> { Host.Unit("Sif"), Host.Unit("Troll", isLarge: true) }, null, null, "oversized unit" };
            // Front row, lane 0 is slot 4 in slot order, the very slot Sif is pinned to.
            yield return new object[] { "Sif=4", Host.Party("Sif", "Boggart"), null, Host.Tile(0, eTileRowPositions.FRONT, 0), "slot 4 is occupied" };
        }

        [Theory]
        [MemberData(nameof(Declines))]
        public void DeclinedPlansLeaveTheBaseGamePlacementAndLogWhy(
            string layout, List<Entity> party, List<Entity> grid, Entity obstacle, string reason)
        {
            var log = Host.Start();
            Host.Edit("Layout", layout);

            int[] slots = obstacle == null ? Host.Fight(party, grid) : Host.Fight(party, grid, obstacle);

            // Each unit keeps its party position as its slot; the ninth of nine has no tile in an
            // eight-slot grid and reads -1.
            Assert.Equal(Enumerable.Range(0, party.Count).Select(slot => slot < 8 ? slot : -1), slots);
            Assert.Contains(reason, log.ToString());
        }

        [Fact]
        public void DisabledOrQuietSettingsAreHonouredFromTheNextFight()
        {
            var log = Host.Start();
            List<Entity> party = Host.Party("Sif", "Boggart");
            Host.Edit("Layout", "Sif=4");
            Host.Edit("LogPlacement", "false");

            // Quiet logging still applies the plan: Sif on 4, Boggart on the lowest free slot, 0.
            Assert.Equal(new[] { 4, 0 }, Host.Fight(party));
            Assert.DoesNotContain("goes to slot", log.ToString());

            Host.Edit("Enabled", "false");
            Assert.Equal(new[] { 0, 1 }, Host.Fight(party));
        }

        [Fact]
        public void LayoutTextIsParsedLenientlyAndCaseInsensitively()
        {
            Dictionary<string, int> layout = LayoutCodec.Parse("a=1;;b=9;c=2; d = 3 ;e=1=2;=4;f=x;A=6");

            // A later A replaces a, b's slot 9 is out of range, spaces are trimmed, and pieces
            // with two equals signs, no key or no number are dropped.
            Assert.Equal("a=6;c=2;d=3", LayoutCodec.Format(layout));
            // A 4095-character key gives an empty layout.
            Assert.Empty(LayoutCodec.Parse(new string('a', 4095) + "=1"));
        }

        [Fact]
        public void ContestedPinsGoToTheEarlierUnitAndTheRestTakeTheLowestFreeSlot()
        {
            Host.Start();
            List<Entity> party = Host.Party("A", "B", "C");
            Dictionary<string, int> layout = LayoutCodec.Empty();
            layout["a"] = 2;
            layout["b"] = 2;
            layout["c"] = 8;

            // a and b both pin slot 2, so a, earlier in the party, keeps it, b takes the lowest
            // free slot 0, and c's slot 8 is out of range, leaving it slot 1.
            Dictionary<string, int> slots = SlotResolver.Resolve(party, layout);

            Assert.Equal(new[] { 2, 0, 1 }, party.Select(unit => slots[unit.Guid]));
        }

        [Fact]
        public void SharedOrUnstorableNamesAreKeyedByGuidOfflineAndByOrderOnline()
        {
            Host.Start();
            List<Entity> party = Host.Party("Knight", "knight", "a=b", "Sif");

            // Knight and knight clash when case is ignored, and a=b could not be stored as layout
            // text, so offline all three are keyed by Guid.
            Assert.Equal(new[] { party[0].Guid, party[1].Guid, party[2].Guid, "Sif" },
                party.Select(unit => UnitKeys.Of(unit, party)));

            Host.GoOnline(isHost: true, "keys");
            // Online the clashing names are numbered by party order, and the unstorable name gets
            // no key.
            Assert.Equal(new[] { "Knight#1", "knight#2", null, "Sif" }, party.Select(unit => UnitKeys.Of(unit, party)));
        }
    }
}
