/*
 * Sends layout reads and writes to the config file when offline and to the online timeline during
 * a match. Online, placement takes the newest layout stamped before the current action, while
 * display takes the newest one received. Changed is raised by OnlineLink and watched by the
 * encounter menu.
 */
using System;
using System.Collections.Generic;

namespace BattleTactics
{
    /// <summary>
    /// Chooses where a layout lives: with a player on their own, in the saved
    /// file, and in a match, with the room. A viewer shows the same order as the
    /// host because it receives that layout rather than reading its own file.
    /// </summary>
    internal static class LayoutSource
    {
        /// <summary>Raised when a relayed layout arrives, so the open screen can show it.</summary>
        internal static event Action Changed;

        /// <summary>The layout a fight happens under, honoured only from the round it arrived for.</summary>
        internal static Dictionary<string, int> ForPlacement()
        {
            // Offline, the file is reread for every placement, so edits made outside the game
            // apply at the next fight.
            if (!OnlineSession.IsActive)
            {
                FormationStore.Reload();
                return FormationStore.Layout;
            }
            // Attaching here covers a connection that registration never reported, before the
            // timeline is read.
            OnlineLink.EnsureAttached();
            return OnlineLink.Timeline.EffectiveFor(OnlineLink.CurrentActionIndex());
        }

        /// <summary>The newest layout, for the screen that opens now.</summary>
        internal static Dictionary<string, int> ForDisplay()
        {
            // Offline, the menu rereads the file as a fight does, so hand edits show and a drag
            // builds on them.
            if (!OnlineSession.IsActive) return ForPlacement();
            OnlineLink.EnsureAttached();
            return OnlineLink.Timeline.Latest();
        }

        /// <summary>
        /// Keeps a finished drag. False means it went to the room instead, and the
        /// on-screen order must wait for the relayed layout.
        /// </summary>
        internal static bool Commit(Dictionary<string, int> layout)
        {
            if (OnlineSession.IsActive)
            {
                bool sent = OnlineLink.Send(layout);
                Plugin.Note("Layout sent to room: " + sent);
                // False even when the send succeeds; the caller shows the new order only once a
                // relayed layout raises Changed.
                return false;
            }
            FormationStore.Save(layout);
            return true;
        }

        internal static void RaiseChanged()
        {
            Changed?.Invoke();
        }
    }
}
