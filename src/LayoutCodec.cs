/*
 * Converts layouts between a dictionary of keys to slot numbers and text of the form
 * key=slot;key=slot, used both for the config entries and for network messages. Parsing is lenient
 * and drops any entry it cannot read. IsStorable lets callers reject keys that would break the
 * format.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BattleTactics
{
    /// <summary>
    /// Turns a party layout into text, for the config file and the room, and
    /// back. A layout is a list of entries, a key to a slot.
    /// </summary>
    internal static class LayoutCodec
    {
        /// <summary>Separates entries.</summary>
        private const char EntrySeparator = ';';

        /// <summary>Separates an entry's key from its slot.</summary>
        private const char KeySlotSeparator = '=';

        /// <summary>
        /// A longer text is a malformed or hostile one, dropped whole before
        /// anything is allocated for it.
        /// </summary>
        private const int MaxTextLength = 4096;

        internal static Dictionary<string, int> Empty()
        {
            // Keys compare case-insensitively, so "A" and "a" are one entry.
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Reads a layout, dropping anything that does not fit.</summary>
        internal static Dictionary<string, int> Parse(string text)
        {
            Dictionary<string, int> layout = Empty();
            // Null, empty or oversized text yields an empty layout, never an error.
            if (string.IsNullOrEmpty(text) || text.Length > MaxTextLength) return layout;
            // Example: "a=1;;b=9;c=2" gives a→1 and c→2, because the empty entry has no "=" and 9
            // is outside slots 0 to 7.
            foreach (string entry in text.Split(EntrySeparator)) AddEntry(layout, entry);
            return layout;
        }

        /// <summary>Writes a layout, in the order given.</summary>
        internal static string Format(Dictionary<string, int> layout)
        {
            return string.Join(
                EntrySeparator.ToString(),
                layout.Select(entry => entry.Key + KeySlotSeparator + entry.Value));
        }

        /// <summary>
        /// True when a key survives the text format unchanged and can therefore
        /// be remembered and relayed.
        /// </summary>
        internal static bool IsStorable(string key)
        {
            return key.Length > 0 && key.IndexOf(EntrySeparator) < 0
                && key.IndexOf(KeySlotSeparator) < 0;
        }

        private static void AddEntry(Dictionary<string, int> layout, string entry)
        {
            string[] parts = entry.Split(KeySlotSeparator);
            int slot;
            // Exactly one "=" is required, so "a=1=2" is dropped.
            if (parts.Length != 2 || !int.TryParse(parts[1], out slot)) return;

            // The key is trimmed here, while int.TryParse already accepts whitespace around the
            // slot.
            string key = parts[0].Trim();
            if (key.Length > 0 && slot >= 0 && slot < PartyGrid.SlotCount)
            {
                // A later duplicate key overwrites the earlier one, so "a=1;a=3" gives a→3.
                layout[key] = slot;
            }
        }
    }
}
