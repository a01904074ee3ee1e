/*
 * Turns the party's portraits into drag handles. Attach saves each portrait's picking mode, forces
 * Position and registers trickle-down pointer callbacks; Detach cancels any drag, unregisters the
 * callbacks and restores the modes. A press on an owned portrait captures the pointer. Movement
 * past the threshold lifts the portrait out of the flow and leaves a placeholder, and release
 * looks up the slot under the pointer from rects taken at grab time. Drop always restores the
 * portrait's styles, then moves it or re-arranges, and only afterwards runs any Refresh that
 * arrived during the drag. Every handler routes exceptions to Fail, which cancels the drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace BattleTactics
{
    // Drag one of your portraits onto another slot to trade places; releasing
    // anywhere that is not a slot snaps back. While it is picked up, the
    // portrait floats above its row and a placeholder keeps its space.
    internal sealed class PortraitDragger
    {
        /// <summary>
        /// Distance in pixels the pointer must travel before a press becomes a drag; a shorter
        /// movement ends as a plain click.
        /// </summary>
        const float DragThreshold = 8f;

        readonly PartyPortraits party;
        /// <summary>
        /// The original picking modes, kept so Detach can put back whatever the menu had set.
        /// </summary>
        readonly Dictionary<VisualElement, PickingMode> pickingModeByPortrait = new Dictionary<VisualElement, PickingMode>();

        VisualElement grabbed;
        VisualElement placeholder;
        /// <summary>
        /// Measured once at grab time, before Lift adds a placeholder and floats the portrait, so
        /// hit tests use the resting grid.
        /// </summary>
        List<Rect> slotRects;
        Vector2 pointerStart;
        Vector2 grabbedStart;
        int pointerId;
        bool isDragging;
        bool isRefreshPending;

        internal PortraitDragger(PartyPortraits party)
        {
            this.party = party;
        }

        // The menu redraws its shelf on a round change. Mid-drag the portraits
        // under the pointer must not move, so the redraw waits for the drop.
        internal void OnLayoutChanged()
        {
            if (isDragging)
                isRefreshPending = true;
            else
                party.Refresh();
        }

        internal void Attach()
        {
            foreach (VisualElement portrait in party.Portraits)
            {
                pickingModeByPortrait[portrait] = portrait.pickingMode;
                // Position mode makes the portrait itself receive pointer events even if the menu
                // had set it to ignore them.
                portrait.pickingMode = PickingMode.Position;

                // TrickleDown callbacks run on the way down the tree, before handlers on the
                // portrait's children.
                portrait.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
                portrait.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
                portrait.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
                portrait.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut, TrickleDown.TrickleDown);
            }
        }

        internal void Detach()
        {
            Cancel();

            foreach (VisualElement portrait in party.Portraits)
            {
                portrait.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
                portrait.UnregisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
                portrait.UnregisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
                portrait.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut, TrickleDown.TrickleDown);

                if (pickingModeByPortrait.TryGetValue(portrait, out PickingMode pickingMode))
                    portrait.pickingMode = pickingMode;
            }

            pickingModeByPortrait.Clear();
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            try { Grab((VisualElement)evt.currentTarget, evt); }
            catch (Exception exception) { Fail(exception); }
        }

        void OnPointerMove(PointerMoveEvent evt)
        {
            try { Drag(evt); }
            catch (Exception exception) { Fail(exception); }
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            try { Release(evt); }
            catch (Exception exception) { Fail(exception); }
        }

        // Losing the pointer (alt-tab, a second touch) abandons the drag rather
        // than leaving a portrait hanging mid-air.
        void OnCaptureOut(PointerCaptureOutEvent evt)
        {
            if (grabbed != null)
                Cancel();
        }

        // Only the party's own portraits can be picked up; the preview's stay put.
        void Grab(VisualElement portrait, PointerDownEvent evt)
        {
            // Ignores any button other than the left, a second press during a drag, and preview
            // portraits.
            if (evt.button != (int)MouseButton.LeftMouse || grabbed != null || !party.IsOccupied(portrait))
                return;

            Plugin.Note("Portrait grabbed");
            grabbed = portrait;
            pointerId = evt.pointerId;
            pointerStart = evt.position;
            slotRects = party.SlotRects();
            // Capture keeps move and up events coming to this portrait after the pointer leaves
            // it.
            portrait.CapturePointer(pointerId);
        }

        void Drag(PointerMoveEvent evt)
        {
            if (grabbed == null || evt.pointerId != pointerId)
                return;

            // Example: a press at (100, 50) moved to (105, 54) gives an offset of about 6.4
            // pixels, under 8, so nothing moves; at (106, 56) the offset is about 8.5 and the
            // portrait lifts.
            Vector2 offset = (Vector2)evt.position - pointerStart;
            if (!isDragging && offset.magnitude < DragThreshold)
                return;

            if (!isDragging)
                Lift();

            // The resting layout position plus the pointer offset keeps the same grab point under
            // the pointer.
            grabbed.style.left = grabbedStart.x + offset.x;
            grabbed.style.top = grabbedStart.y + offset.y;
        }

        void Release(PointerUpEvent evt)
        {
            if (grabbed == null || evt.pointerId != pointerId)
                return;

            VisualElement portrait = grabbed;
            // Cleared before ReleasePointer, so a capture-out event raised by the release finds no
            // grab to cancel.
            grabbed = null;
            portrait.ReleasePointer(pointerId);

            if (!isDragging)
                return; // A plain click, not a drag

            Drop(portrait, SlotAt(evt.position));
            // Stopped so that elements further along the path do not also handle the release that
            // ended the drag.
            evt.StopPropagation();
        }

        void Fail(Exception exception)
        {
            Plugin.Log.LogError(exception);

            // Give a portrait stranded mid-air back its seat.
            try { Cancel(); }
            catch (Exception again) { Plugin.Log.LogError(again); }
        }

        // Leaving the editor mid-drag must not strand a portrait on the page.
        void Cancel()
        {
            VisualElement portrait = grabbed;
            grabbed = null;
            // Cleared first, as in Release, so the capture-out event this raises finds no grab.
            portrait?.ReleasePointer(pointerId);

            // A portrait that was grabbed but never lifted did not leave its row, so only the grab
            // and capture are dropped. A lifted one goes through Drop with -1, which re-arranges
            // without moving it.
            if (portrait != null && isDragging)
                Drop(portrait, -1);
        }

        // Pull the portrait off its shelf. Its slot keeps the space with an
        // empty placeholder.
        void Lift()
        {
            isDragging = true;

            // layout is relative to the parent, the same frame that absolute left and top use.
            Rect bound = grabbed.layout;
            grabbedStart = bound.position;

            placeholder = new VisualElement();
            placeholder.style.width = bound.width;
            placeholder.style.height = bound.height;
            placeholder.style.flexShrink = 0f;

            int slot = party.Container.IndexOf(grabbed);
            // Inserting the placeholder at the portrait's index pushes the portrait one place on,
            // so the placeholder holds the slot's space once the portrait turns absolute.
            party.Container.Insert(slot, placeholder);

            grabbed.style.position = Position.Absolute;
            grabbed.style.left = grabbedStart.x;
            grabbed.style.top = grabbedStart.y;
            grabbed.style.width = bound.width;
            grabbed.style.height = bound.height;
            // Moving the portrait to the last child draws it above its siblings.
            grabbed.BringToFront();
        }

        void Drop(VisualElement portrait, int targetSlot)
        {
            isDragging = false;
            ReturnToGrid(portrait);
            Plugin.Note("Portrait dropped on slot " + targetSlot);

            if (targetSlot >= 0)
                party.MoveTo(portrait, targetSlot);
            else
                party.Arrange();

            // The deferred Refresh runs after the move, so it re-resolves from the layout the move
            // has just committed.
            if (!isRefreshPending)
                return;

            isRefreshPending = false;
            party.Refresh();
        }

        void ReturnToGrid(VisualElement portrait)
        {
            placeholder?.RemoveFromHierarchy();
            placeholder = null;

            // StyleKeyword.Null removes the inline values that Lift and Drag set, so the
            // stylesheet's sizing and flow apply again.
            portrait.style.position = StyleKeyword.Null;
            portrait.style.left = StyleKeyword.Null;
            portrait.style.top = StyleKeyword.Null;
            portrait.style.width = StyleKeyword.Null;
            portrait.style.height = StyleKeyword.Null;
        }

        // -1 for anywhere that is not one of the eight slots.
        int SlotAt(Vector2 position)
        {
            // FindIndex returns -1 when no rect contains the point, and Drop treats -1 as a snap
            // back.
            return slotRects.FindIndex(rect => rect.Contains(position));
        }
    }
}
