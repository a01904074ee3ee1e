/*
 * BepInEx entry point. Awake records the instance and the logger, binds the config entries that
 * other classes read through static properties, and reloads the stored formation. It then installs
 * each Harmony patch inside its own try, so one failure leaves the other patches in place. Note is
 * the shared logging gate, controlled by the LogPlacement setting.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace BattleTactics
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        private const string PluginGuid = "com.example.ftk2.battletactics";
        private const string PluginName = "Battle Tactics";
        private const string PluginVersion = "0.6.9";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static ConfigEntry<bool> Enabled { get; private set; }
        internal static ConfigEntry<bool> LogPlacement { get; private set; }
        internal static ConfigEntry<string> Layout { get; private set; }
        internal static ConfigEntry<string> HostedLayout { get; private set; }

        internal static void Note(string message)
        {
            // A null LogPlacement counts as enabled, so messages sent before BindConfig runs are
            // still logged.
            if (LogPlacement == null || LogPlacement.Value)
                Log.LogInfo("[" + PluginName + "] " + message);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Binding comes before the patches are installed, because Note and the patches read
            // these static entries.
            BindConfig();
            FormationStore.Reload();

            Harmony harmony = new Harmony(PluginGuid);

            // An install failure downgrades one feature rather than the mod.
            Install(() => PlacementPatch.Install(harmony));
            Install(() => EncounterMenuPatch.Install(harmony));
            Install(() => OnlineLink.Install(harmony));
        }

        private static void Install(Action installPatch)
        {
            try { installPatch(); }
            catch (Exception exception) { Log.LogError(exception); }
        }

        // Everything here is tuning, not state: the layout is edited on the
        // screen, and a plain-text line in the cfg is how it survives a restart.
        private void BindConfig()
        {
            Enabled = Config.Bind("General", "Enabled", true,
                "When false, the base game places units and the portrait grid is left alone.");
            LogPlacement = Config.Bind("General", "LogPlacement", true,
                "Log each fight's applied layout to the BepInEx log.");
            Layout = Config.Bind("General", "Layout", "",
                "Used offline and in local co-op. Online sessions share a live layout instead and leave this alone. Written by the drag and swap screen, and can be edited by hand. Name=Slot pairs separated by semicolons, for example: Boggart=0;Sif=4. Slots 0-3 and 4-7 are the two portrait rows, each from left to right.");
            HostedLayout = Config.Bind("General", "HostedLayout", "",
                "The last online layout seen while hosting. It is offered to the room again when you host a new session.");
        }
    }
}
