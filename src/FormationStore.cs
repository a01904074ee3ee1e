/*
 * Keeps the single-player layout in memory and mirrors it to the plugin's config entries, with a
 * separate entry for the layout last seen while hosting. Reload rereads the config file from disk
 * before parsing, so hand edits are honoured. Save replaces the in-memory copy and writes it back.
 */
using System.Collections.Generic;

namespace BattleTactics
{
    /// <summary>
    /// Reads and writes the saved team formation.
    /// </summary>
    internal static class FormationStore
    {
        /// <summary>
        /// Starts empty with case-insensitive keys, so nothing is arranged before the first Reload.
        /// </summary>
        internal static Dictionary<string, int> Layout { get; private set; } = LayoutCodec.Empty();

        /// <summary>Picks up edits made to the config file on disk since last seen.</summary>
        internal static void Reload()
        {
            ReloadConfigFile();
            // If the reload failed, this parses the config value already held.
            Layout = LayoutCodec.Parse(Plugin.Layout.Value);
        }

        /// <summary>Saves after a drag.</summary>
        internal static void Save(Dictionary<string, int> layout)
        {
            // Copied so that later changes by the caller do not alter the stored layout; the
            // comparer keeps lookups case-insensitive, like Parse.
            Layout = new Dictionary<string, int>(layout, System.StringComparer.OrdinalIgnoreCase);
            Plugin.Layout.Value = LayoutCodec.Format(Layout);
        }

        private static void ReloadConfigFile()
        {
            try
            {
                Plugin.Instance.Config.Reload();
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning("Config reload failed, keeping the current layout: " + error.Message);
            }
        }

        /// <summary>
        /// The hosted layout, kept apart from the personal one. Used only when
        /// hosting a match, to bring an online party back to the same place.
        /// </summary>
        internal static Dictionary<string, int> LoadHosted()
        {
            return LayoutCodec.Parse(Plugin.HostedLayout.Value);
        }

        internal static void SaveHosted(Dictionary<string, int> layout)
        {
            string text = LayoutCodec.Format(layout);
            // Assigned only when the text differs, so an unchanged layout leaves the entry
            // untouched.
            if (Plugin.HostedLayout.Value != text) Plugin.HostedLayout.Value = text;
        }
    }
}
