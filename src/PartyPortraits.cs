/*
 * Wraps the menu's eight-portrait container so that the party's portraits can be reordered by
 * slot. Create checks that the container holds exactly eight portraits as its direct children and
 * resolves a slot for every party member from the display layout; it returns null if either check
 * fails. The i-th party unit is tied to the i-th portrait found. slotByUnit, keyed by unit Guid,
 * is the one piece of state Arrange reads to reorder the container's children. MoveTo swaps slots
 * through Commit, which adopts the new map only after LayoutSource accepts it, and then redraws;
 * Refresh re-resolves the map from the layout and redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace BattleTactics
{
    // The two-by-four portrait grid the menu shows for an encounter. Some of the
    // portraits are the player's party, and the rest are the preview the menu is
    // displaying. An encounter that does not fit the shape is declined whole,
    // which leaves the base game's native rows exactly as it drew them.
    internal sealed class PartyPortraits
    {
        const string ContainerName = "left-portraits-container";
        const string PortraitName = "mini-portrait";
        /// <summary>
        /// Two rows of four; Create rejects any other count, so every slot index used below lies
        /// between 0 and 7.
        /// </summary>
        const int GridSize = 8;

        readonly List<Entity> party;
        readonly List<VisualElement> portraits;
        readonly Dictionary<VisualElement, Entity> unitByPortrait;

        /// <summary>
        /// Maps unit Guid to a slot from 0 to 7; it is replaced whole by Refresh or by a successful
        /// Commit and is never edited in place.
        /// </summary>
        Dictionary<string, int> slotByUnit;

        PartyPortraits(
            VisualElement container,
            List<VisualElement> portraits,
            List<Entity> party,
            Dictionary<string, int> slotByUnit)
        {
            Container = container;
            this.portraits = portraits;
            this.party = party;
            this.slotByUnit = slotByUnit;

            // Pairs party members with portraits by position: the first unit owns the first
            // portrait found, and so on. Portraits beyond the party's count stay unowned and
            // belong to the preview.
            unitByPortrait = party
                .Select((unit, index) => (unit, index))
                .ToDictionary(pair => portraits[pair.index], pair => pair.unit);
        }

        internal VisualElement Container { get; }

        /// <summary>
        /// An element that has been taken out of the visual tree has no panel, so this turns false
        /// once the menu drops the container.
        /// </summary>
        internal bool IsAttached => Container.panel != null;

        internal IEnumerable<VisualElement> Portraits => portraits;

        internal static PartyPortraits Create(VisualElement menu, List<Entity> party)
        {
            VisualElement container = menu.Q(ContainerName);
            if (container == null)
            {
                Plugin.Note("Portraits: '" + ContainerName + "' was not found in the menu");
                return null;
            }

            List<VisualElement> portraits = FindPortraits(container);
            // Both counts must match, eight portraits found and no other children, because Arrange
            // treats the container's child indexes as slots.
            if (portraits.Count != GridSize || container.childCount != portraits.Count)
            {
                Plugin.Note("Portraits: expected " + GridSize + " portraits directly in the container, " +
                    "found " + portraits.Count + " portraits and " + container.childCount + " children");
                return null;
            }

            // A null map means the layout could not give every unit a slot, so the whole grid is
            // declined.
            Dictionary<string, int> slotByUnit = SlotResolver.Resolve(party, LayoutSource.ForDisplay());
            return slotByUnit == null ? null : new PartyPortraits(container, portraits, party, slotByUnit);
        }

        internal bool IsOccupied(VisualElement portrait) => unitByPortrait.ContainsKey(portrait);

        // Where each slot is on screen right now, in order.
        internal List<Rect> SlotRects() => Container.Children().Select(portrait => portrait.worldBound).ToList();

        // Rebuild the order from its own layout. Idempotent, and the first thing
        // to call when a round renders again.
        internal void Refresh()
        {
            Dictionary<string, int> slotByUnit = SlotResolver.Resolve(party, LayoutSource.ForDisplay());
            if (slotByUnit == null)
                return; // Keep the shelf we have

            this.slotByUnit = slotByUnit;
            Arrange();
        }

        // Lay the eight portraits out by their current slots. A slot no party
        // member holds takes the next of the remaining portraits, in their
        // original order.
        internal void Arrange()
        {
            // Slot to owned portrait; each unit must hold a distinct slot, as SwappedSlots keeps
            // it, or ToDictionary throws on the repeated key.
            Dictionary<int, VisualElement> bySlot = unitByPortrait
                .ToDictionary(pair => slotByUnit[pair.Value.Guid], pair => pair.Key);

            Queue<VisualElement> extras = new Queue<VisualElement>(
                portraits.Where(portrait => !IsOccupied(portrait)));

            // Inserting an element that is already a child moves it, so filling slots 0 to 7 in
            // turn leaves the children in slot order. Example: with units in slots 5, 0 and 2,
            // slots 1, 3, 4, 6 and 7 take the five unowned portraits in their found order.
            for (int slot = 0; slot < GridSize; slot++)
                Container.Insert(slot, bySlot.TryGetValue(slot, out VisualElement owned) ? owned : extras.Dequeue());
        }

        internal void MoveTo(VisualElement portrait, int targetSlot)
        {
            Entity mover = unitByPortrait[portrait];
            int origin = slotByUnit[mover.Guid];

            // Dropping a portrait on its own slot commits nothing, but Arrange still runs to put
            // the portrait back in its row.
            if (origin != targetSlot)
                Commit(SwappedSlots(mover, origin, targetSlot));

            Arrange();
        }

        // Try mini-portrait as an element name first; if the query finds none,
        // retry it as a class name, and finally accept an exact eight-child
        // container wholesale.
        static List<VisualElement> FindPortraits(VisualElement container)
        {
            List<VisualElement> found = container.Query(PortraitName).ToList();
            if (found.Count == 0)
                found = container.Query(name: null, className: PortraitName).ToList();
            // The plain-children fallback applies only when neither query found exactly eight.
            if (found.Count != GridSize && container.childCount == GridSize)
                found = container.Children().ToList();
            return found;
        }

        // The slot map after the mover takes the target slot, with that slot's
        // party occupant, if any, trading back into the origin.
        Dictionary<string, int> SwappedSlots(Entity mover, int originSlot, int targetSlot)
        {
            Dictionary<string, int> proposed = new Dictionary<string, int>(slotByUnit);
            // The occupant is looked up in the current map, not the proposed one. A target slot
            // held only by a preview portrait has no party occupant, so only the mover changes
            // slot. Example: mover in slot 1 dropped on slot 6, which unit B holds, gives mover 6
            // and B 1.
            Entity occupant = party.FirstOrDefault(unit => unit != mover && slotByUnit[unit.Guid] == targetSlot);

            proposed[mover.Guid] = targetSlot;
            if (occupant != null)
                proposed[occupant.Guid] = originSlot;

            return proposed;
        }

        void Commit(Dictionary<string, int> proposedSlots)
        {
            Dictionary<string, int> layout = ToLayout(proposedSlots);
            Plugin.Note("Layout proposed for " + party.Count + " units: " + LayoutCodec.Format(layout));

            // A rejected commit keeps the old map, so the Arrange that follows in MoveTo snaps the
            // portrait back.
            if (LayoutSource.Commit(layout))
                slotByUnit = proposedSlots;
        }

        // The slot map keyed by each unit's layout key; units without a key are
        // left out.
        Dictionary<string, int> ToLayout(Dictionary<string, int> slots)
        {
            Dictionary<string, int> layout = LayoutCodec.Empty();

            foreach (Entity unit in party)
            {
                string key = UnitKeys.Of(unit, party);
                if (key != null)
                    layout[key] = slots[unit.Guid];
            }

            return layout;
        }
    }
}
