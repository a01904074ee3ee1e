/*
 * Hooks the game's encounter menu display method so that, each time the menu is shown, the party
 * portraits are found, arranged from the current layout and, unless the menu is view only, made
 * draggable. Install resolves the method and its parameter positions by name once. The postfix
 * reads the arguments by those positions and hands them to OnShown. OnShown drops the previous
 * menu's dragger and poll, bumps a generation counter and tries setup, retrying once later if the
 * portraits are not there yet. Relayed layouts only set a dirty flag, which a poll on the menu's
 * own scheduler then applies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine.UIElements;

namespace BattleTactics
{
    internal static class EncounterMenuPatch
    {
        /// <summary>
        /// Delay before the single retry of setup, for when the ally holders have not appeared yet.
        /// </summary>
        private const long RetryDelayMilliseconds = 150;

        /// <summary>Cheap test for relayed layouts, so the overlay moves without rebuilding.</summary>
        private const long RefreshPollMilliseconds = 100;

        /// <summary>
        /// Portraits of the menu shown most recently, cleared together with the dragger in
        /// DetachActiveDragger.
        /// </summary>
        private static PartyPortraits activePortraits;
        /// <summary>
        /// Stays null for a view-only menu, since AttachDragger runs only when the menu is
        /// editable.
        /// </summary>
        private static PortraitDragger activeDragger;
        /// <summary>
        /// Counts menu shows, so a retry scheduled for an earlier show can see that it is stale and
        /// do nothing.
        /// </summary>
        private static int menuGeneration;
        /// <summary>
        /// Written by OnLayoutChanged, possibly from another thread, and read and cleared by the
        /// poll; volatile so the poll sees the write.
        /// </summary>
        private static volatile bool isLayoutDirty;
        /// <summary>
        /// The repeating poll of the current menu, paused before a new menu takes over.
        /// </summary>
        private static IVisualElementScheduledItem refreshPoll;
        /// <summary>
        /// Positions of Show's arguments, found by name in Install, so Postfix can read them from
        /// __args even if the parameter order changes.
        /// </summary>
        private static int containerIndex;
        private static int alliesIndex;
        private static int viewOnlyIndex;

        internal static void Install(Harmony harmony)
        {
            // The type and method are looked up by name, so a missing name yields null and the
            // patch is skipped with an error instead of throwing.
            Type helperType = AccessTools.TypeByName("EncounterMenuViewHelper2");
            MethodInfo method = helperType == null
                ? null
                : AccessTools.Method(helperType, "Show");
            if (method == null)
            {
                Plugin.Log.LogError("Encounter menu method not found, the game may have been updated. Portrait editing is inactive.");
                return;
            }

            // ParameterIndex gives -1 for a missing name, and any -1 disables the patch, since
            // Postfix would index __args with it.
            containerIndex = ParameterIndex(method, "pTemplateContainer");
            alliesIndex = ParameterIndex(method, "pAllies");
            viewOnlyIndex = ParameterIndex(method, "pIsViewOnly");
            if (containerIndex < 0 || alliesIndex < 0 || viewOnlyIndex < 0)
            {
                Plugin.Log.LogError("Encounter menu parameters changed, the game may have been updated. Portrait editing is inactive.");
                return;
            }

            // The prefix runs first, so the call is logged even where another
            // mod's prefix cancels the method. The postfix goes last.
            HarmonyMethod prefix = new HarmonyMethod(typeof(EncounterMenuPatch), nameof(NoteCalled))
            {
                priority = Priority.First
            };
            HarmonyMethod postfix = new HarmonyMethod(typeof(EncounterMenuPatch), nameof(Postfix))
            {
                priority = Priority.Last
            };
            harmony.Patch(method, prefix: prefix, postfix: postfix);
            Plugin.Note("Encounter menu patch installed on " + method.DeclaringType.FullName + "."
                + method + ", postfixes: " + Harmony.GetPatchInfo(method)?.Postfixes.Count);
            // Subscribed only once the patch is in place, so relayed layouts are not tracked for a
            // menu that is never hooked.
            LayoutSource.Changed += OnLayoutChanged;
        }

        private static void NoteCalled()
        {
            Plugin.Note("Encounter menu: Show was called");
        }

        private static int ParameterIndex(MethodInfo method, string name)
        {
            // Returns -1 when no parameter has that name.
            return Array.FindIndex(method.GetParameters(), parameter => parameter.Name == name);
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failure here never stops the game's own menu from
        /// showing.
        /// </summary>
        private static void Postfix(object[] __args)
        {
            try
            {
                OnShown(
                    (VisualElement)__args[containerIndex],
                    __args[alliesIndex] as IEnumerable,
                    (bool)__args[viewOnlyIndex]);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
            }
        }

        private static void OnShown(VisualElement menu, IEnumerable allyEntries, bool isViewOnly)
        {
            // The previous menu's poll and dragger are stopped first, so only one menu is ever
            // live.
            DetachActiveDragger();
            // Incremented before any retry is scheduled, so retries from earlier shows see a
            // different number.
            menuGeneration++;
            List<Entity> allies = EntitiesOf(allyEntries);
            Plugin.Note("Encounter menu shown: " + allies.Count + " allies, viewOnly=" + isViewOnly
                + ", online=" + OnlineSession.IsActive);
            // A disabled plugin or no allies leaves nothing attached, since the previous menu was
            // already detached above.
            if (!Plugin.Enabled.Value || allies.Count == 0) return;

            if (TrySetUp(menu, allies, isViewOnly)) return;
            // The ally holders arrive on a later frame, so the first attempt
            // can find none.
            int generation = menuGeneration;
            // Only one retry: if the second TrySetUp also fails, the menu stays without portraits
            // until the next show.
            menu.schedule.Execute(() => RetryIfCurrent(generation, menu, allies, isViewOnly))
                .ExecuteLater(RetryDelayMilliseconds);
        }

        private static List<Entity> EntitiesOf(IEnumerable allyEntries)
        {
            if (allyEntries == null)
            {
                return new List<Entity>();
            }
            // Each entry's Item1 field is read by reflection, and entries whose Item1 is not an
            // Entity are dropped.
            return allyEntries.Cast<object>()
                .Select(entry => entry.GetType().GetField("Item1").GetValue(entry) as Entity)
                .Where(entity => entity != null)
                .ToList();
        }

        private static void RetryIfCurrent(
            int generation, VisualElement menu, List<Entity> allies, bool isViewOnly)
        {
            if (generation == menuGeneration) TrySetUp(menu, allies, isViewOnly);
        }

        private static bool TrySetUp(VisualElement menu, List<Entity> allies, bool isViewOnly)
        {
            try
            {
                PartyPortraits portraits = PartyPortraits.Create(menu, allies);
                if (portraits == null) return false;
                // Arranges only when a layout exists; with an empty one the game's own order
                // stays.
                if (LayoutSource.ForDisplay().Count > 0) portraits.Arrange();
                if (!isViewOnly) AttachDragger(portraits);
                activePortraits = portraits;
                // A layout that arrived before setup is already reflected by the arrangement
                // above, so the first poll need not redo it.
                isLayoutDirty = false;
                // Cheap test on a timer, so a relayed layout is noticed even where the
                // game is quiet and nothing else repositions the slots.
                refreshPoll = menu.schedule.Execute(ApplyLayoutIfDirty)
                    .Every(RefreshPollMilliseconds);
                Plugin.Note(isViewOnly
                    ? "Portraits shown, view only"
                    : "Portrait dragging attached");
                return true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
                // False makes OnShown schedule its retry; on the retry itself, it leaves the menu
                // without portraits.
                return false;
            }
        }

        private static void AttachDragger(PartyPortraits portraits)
        {
            activeDragger = new PortraitDragger(portraits);
            activeDragger.Attach();
        }

        /// <summary>
        /// Arrival can come on any thread, so this only marks the layout dirty.
        /// The game is never asked to reposition the slots here, since doing so
        /// mid-pass stops the real layout from updating.
        /// </summary>
        private static void OnLayoutChanged()
        {
            isLayoutDirty = true;
        }

        private static void ApplyLayoutIfDirty()
        {
            // The flag is cleared before the work, so a layout arriving during it marks the layout
            // dirty again and is picked up on the next tick.
            if (!isLayoutDirty) return;
            isLayoutDirty = false;
            try
            {
                // A menu no longer attached is skipped; the next menu reads the newest layout when
                // it is set up.
                if (activePortraits == null || !activePortraits.IsAttached) return;
                // With a dragger, the dragger decides how to show the new order; view-only menus
                // just refresh the portraits.
                if (activeDragger != null) activeDragger.OnLayoutChanged();
                else activePortraits.Refresh();
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
            }
        }

        private static void DetachActiveDragger()
        {
            // Pausing stops the old menu's timer, so it no longer fires.
            refreshPoll?.Pause();
            refreshPoll = null;
            activeDragger?.Detach();
            activeDragger = null;
            activePortraits = null;
        }
    }
}
