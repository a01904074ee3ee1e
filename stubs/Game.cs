/*
 * Stand-in for the game, which cannot be had here: its entities and components, the battle grid's
 * loading and base placement, and the encounter menu, with only what the plug-in calls plus what
 * the host's part needs to drive them. Like the game's own assembly, it uses the global namespace.
 * The methods the plug-in patches are kept from inlining, so the patches always run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>A game object: a unique Guid and its components, one of each type.</summary>
public sealed class Entity
{
    private readonly Dictionary<Type, object> components = new Dictionary<Type, object>();

    public string Guid { get; } = System.Guid.NewGuid().ToString("N");

    /// <summary>Adds or replaces a component, for the host's part.</summary>
    public Entity With<T>(T component)
    {
        components[typeof(T)] = component;
        return this;
    }

    public T Get<T>()
    {
        if (TryGet(out T component)) return component;
        throw new InvalidOperationException("Entity " + Guid + " has no " + typeof(T).Name);
    }

    public bool TryGet<T>(out T component)
    {
        bool found = components.TryGetValue(typeof(T), out object stored);
        component = found ? (T)stored : default;
        return found;
    }

    public bool Has<T>() => components.ContainsKey(typeof(T));
}

public sealed class CharacterComponent
{
    public string DisplayName { get; set; }
    public string ConfigName { get; set; }
    public int GroupIndex { get; set; }
    public bool IsLarge { get; set; }
}

/// <summary>Marks a unit that the player controls.</summary>
public sealed class PlayerComponent { }

public sealed class VenueTileComponent
{
    public int GroupIndex { get; set; }
    public eTileRowPositions RowPositionsType { get; set; }
}

/// <summary>Where an entity stands on the grid; Item2 is the lane.</summary>
public sealed class VenueComponent
{
    public (int, int) TilePosition { get; set; }
}

public enum eTileRowPositions { FRONT, BACK }

public enum eLoadVenueGridRules { Initial, Update }

public static class CharacterHelper
{
    public static bool ActorIsLarge(Entity pEntity) => pEntity.Get<CharacterComponent>().IsLarge;
}

public static class VenueHelper
{
    public static void SetTilePosition(Entity pEntity, (int, int) pTilePosition)
    {
        if (!pEntity.TryGet(out VenueComponent venue)) pEntity.With(venue = new VenueComponent());
        venue.TilePosition = pTilePosition;
    }
}

public static class VenueViewHelper
{
    /// <summary>
    /// Loads a battle grid: the tiles that no obstacle stands on are vacant, and each character is
    /// placed in turn.
    /// </summary>
    public static void LoadVenueGrid(List<Entity> pAllTiles, IEnumerable<Entity> pCharacters, eLoadVenueGridRules pLoadRule,
        IEnumerable<Entity> pObstacles = null)
    {
        // Each load gathers its characters afresh, as the game does for a new fight.
        List<Entity> allCharacters = pCharacters.ToList();
        List<(int, int)> blocked = (pObstacles ?? Enumerable.Empty<Entity>()).Select(obstacle => obstacle.Get<VenueComponent>().TilePosition).ToList();
        List<Entity> vacantTiles = pAllTiles.Where(tile => !blocked.Contains(tile.Get<VenueComponent>().TilePosition)).ToList();
        foreach (Entity character in allCharacters)
            _setTilePositionOfCharacter(character, pAllTiles, pLoadRule, vacantTiles, allCharacters);
    }

    /// <summary>The base placement: the first vacant tile of the unit's own group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void _setTilePositionOfCharacter(Entity pEntity, List<Entity> pAllTiles, eLoadVenueGridRules pLoadRule,
        List<Entity> pVacantTiles, List<Entity> pAllCharacters)
    {
        int group = pEntity.Get<CharacterComponent>().GroupIndex;
        Entity tile = pVacantTiles.FirstOrDefault(vacant => vacant.Get<VenueTileComponent>().GroupIndex == group);
        if (tile == null) return;
        VenueHelper.SetTilePosition(pEntity, tile.Get<VenueComponent>().TilePosition);
        pVacantTiles.Remove(tile);
    }
}

public static class EncounterMenuViewHelper2
{
    /// <summary>The size the game's style sheet gives a portrait.</summary>
    private static readonly Vector2 PortraitSize = new Vector2(80, 100);

    /// <summary>
    /// Builds the menu in the template, replacing any earlier one. The portraits arrive on the
    /// panel's next tick: the allies in order, then previews up to eight.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Show(VisualElement pTemplateContainer, List<(Entity, bool)> pAllies, bool pIsViewOnly)
    {
        foreach (VisualElement old in pTemplateContainer.Children().ToList()) old.RemoveFromHierarchy();
        VisualElement container = new VisualElement
        {
            name = "left-portraits-container",
            stylesheetSize = new Vector2(PortraitSize.x * 4, PortraitSize.y * 2),
        };
        pTemplateContainer.Add(container);
        container.schedule.Execute(() =>
        {
            for (int index = 0; index < 8; index++)
            {
                container.Add(new VisualElement
                {
                    name = "mini-portrait",
                    stylesheetSize = PortraitSize,
                    userData = index < pAllies.Count ? pAllies[index].Item1 : null,
                });
            }
        });
    }
}
