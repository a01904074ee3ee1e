/*
 * Holds received room layouts in arrival order, all behind one lock because messages and game code
 * may call in from different threads. Each is stamped with the last ordered action index seen plus
 * a join offset. A fight calls EffectiveFor with its action index and gets the newest layout
 * stamped strictly before it, while the menu calls Latest for the newest of all.
 */
using System.Collections.Generic;

namespace BattleTactics
{
    /// <summary>
    /// The layouts a room has been offered, each stamped with the ordered
    /// message index it arrived after plus the join offset, so a fight honours
    /// only the layouts that came before it.
    /// </summary>
    internal sealed class LayoutTimeline
    {
        /// <summary>
        /// Cap on stored layouts; once it is passed, the oldest half is dropped at once.
        /// </summary>
        private const int MaxEntries = 1024;

        private readonly object gate = new object();
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Stays -1 until an ordered action is seen, so a layout received first is stamped at the
        /// offset minus one.
        /// </summary>
        private int lastOrderedMessageIndex = -1;

        /// <summary>True while no change has been offered this session.</summary>
        internal bool IsEmpty
        {
            get
            {
                lock (gate) return entries.Count == 0;
            }
        }

        /// <summary>Remembers the newest ordered batch the game delivered.</summary>
        internal void NoteOrdered(int messageIndex)
        {
            lock (gate) lastOrderedMessageIndex = messageIndex;
        }

        /// <summary>Records a layout received from the room.</summary>
        internal void Add(Dictionary<string, int> layout, int indexOffset)
        {
            lock (gate)
            {
                // Example: with last ordered index 10 and offset 3 the stamp is 13, so the layout
                // applies from action 14 on.
                entries.Add(new Entry(lastOrderedMessageIndex + indexOffset, layout));
                // At 1025 entries the oldest 512 are removed, leaving 513.
                if (entries.Count > MaxEntries) entries.RemoveRange(0, MaxEntries / 2);
            }
        }

        /// <summary>The newest change made before an action.</summary>
        internal Dictionary<string, int> EffectiveFor(int actionIndex)
        {
            lock (gate)
            {
                int found = entries.FindLastIndex(entry => entry.Stamp < actionIndex);
                // With no layout stamped before this action, a fresh empty layout is returned.
                if (found < 0) return LayoutCodec.Empty();
                // Older offers can never win again, since actions move forward.
                entries.RemoveRange(0, found);
                // After the removal the found entry comes first, and later entries stay for later
                // actions. Example: stamps 5, 8 and 12 with action 10 leave 8 and 12 and return
                // the layout stamped 8.
                return entries[0].Layout;
            }
        }

        internal Dictionary<string, int> Latest()
        {
            // Returns the stored dictionary itself, or a fresh empty one when nothing has been
            // received.
            lock (gate) return entries.Count == 0 ? LayoutCodec.Empty() : entries[entries.Count - 1].Layout;
        }

        internal void Clear()
        {
            lock (gate)
            {
                entries.Clear();
                // Reset to -1 so stamps in a new session do not build on the old session's index.
                lastOrderedMessageIndex = -1;
            }
        }

        private readonly struct Entry
        {
            internal Entry(int stamp, Dictionary<string, int> layout)
            {
                Stamp = stamp;
                Layout = layout;
            }

            internal int Stamp { get; }
            internal Dictionary<string, int> Layout { get; }
        }
    }
}
