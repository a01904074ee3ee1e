/*
 * Builds the string a layout uses to find a unit: its trimmed display name, or its trimmed config
 * name when the display name is blank, with extra qualification when the name is shared.
 */
using System.Collections.Generic;
using System.Linq;

namespace BattleTactics
{
    /// <summary>
    /// Stable identity of a unit across battles and across players.
    /// </summary>
    internal static class UnitKeys
    {
        internal static string NameOf(Entity unit)
        {
            var character = unit.Get<CharacterComponent>();
            string display = (character.DisplayName ?? string.Empty).Trim();
            return display.Length > 0 ? display : (character.ConfigName ?? string.Empty).Trim();
        }

        /// <summary>
        /// The identifier a layout token uses for this unit, or null when placement must decline.
        ///
        /// A unique name is used as it stands. Online, units sharing a name get the name plus
        /// their order among those units; offline they fall back to the unit's guid.
        /// </summary>
        internal static string Of(Entity unit, List<Entity> party)
        {
            string name = NameOf(unit);
            // Online, an unstorable name yields null, which Resolve treats as unpinned; offline it
            // yields the guid.
            if (!LayoutCodec.IsStorable(name)) return OnlineSession.IsActive ? null : unit.Guid;

            // Matching ignores case and includes the unit itself, so "Knight" and "knight" count
            // as a pair.
            List<Entity> sameName = party.Where(other => string.Equals(NameOf(other), name, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (sameName.Count == 1) return name;

            // The suffix is one-based party order, so two Knights online become "Knight#1" and
            // "Knight#2".
            return OnlineSession.IsActive
                 ? name + "#" + (sameName.IndexOf(unit) + 1)
                 : unit.Guid;
        }
    }
}
