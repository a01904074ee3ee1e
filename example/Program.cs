/*
 * The host's part, as a player meets the plug-in offline. In a fresh game folder the loader's
 * stand-in creates the plug-in and calls its Awake; the game's stand-in shows a party of three in
 * an editable encounter menu, one portrait is dragged onto another slot with pointer events, and
 * a fight loads with the Update rule. All placement and ordering is done by the plug-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BattleTactics;
using BepInEx;
using UnityEngine;
using UnityEngine.UIElements;

string gameFolder = Path.Combine(Path.GetTempPath(), "battle-tactics-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(gameFolder);
Directory.SetCurrentDirectory(gameFolder);
BaseUnityPlugin.Load<Plugin>();

List<Entity> party = new[] { "Sif", "Boggart", "Maren" }
    .Select(name => new Entity().With(new CharacterComponent { DisplayName = name, GroupIndex = 0 }).With(new PlayerComponent()))
    .ToList();
List<Entity> enemies = new[] { "Wolf", "Wolf" }
    .Select(name => new Entity().With(new CharacterComponent { DisplayName = name, GroupIndex = 1 }))
    .ToList();

Panel panel = new Panel();
VisualElement template = new VisualElement { stylesheetSize = new Vector2(800, 600) };
panel.visualTree.Add(template);
EncounterMenuViewHelper2.Show(template, party.Select(unit => (unit, true)).ToList(), false);
Wait();
VisualElement container = template.Q("left-portraits-container");
PrintOrder("Portraits before the drag");

// Sif's portrait, in slot 0, is dragged onto slot 5: the front row's second place.
Vector2 from = Center(container.Children().ElementAt(0));
Vector2 to = Center(container.Children().ElementAt(5));
panel.SendEvent(new PointerDownEvent { position = from });
panel.SendEvent(new PointerMoveEvent { position = new Vector2((from.x + to.x) / 2, (from.y + to.y) / 2) });
panel.SendEvent(new PointerMoveEvent { position = to });
panel.SendEvent(new PointerUpEvent { position = to });
Wait();
PrintOrder("Portraits after the drag");
Console.WriteLine(File.ReadLines(Path.Combine("BepInEx", "config", "com.example.ftk2.battletactics.cfg"))
    .First(line => line.StartsWith("Layout")));

// Each group has a back row (Item1 even) and a front row, lanes 0 to 3.
List<Entity> tiles = new List<Entity>();
foreach (int group in new[] { 0, 1 })
    foreach (eTileRowPositions row in new[] { eTileRowPositions.BACK, eTileRowPositions.FRONT })
        for (int lane = 0; lane < 4; lane++)
            tiles.Add(new Entity()
                .With(new VenueTileComponent { GroupIndex = group, RowPositionsType = row })
                .With(new VenueComponent { TilePosition = (group * 2 + (row == eTileRowPositions.BACK ? 0 : 1), lane) }));
VenueViewHelper.LoadVenueGrid(tiles, party.Concat(enemies), eLoadVenueGridRules.Update);
foreach (Entity unit in party.Concat(enemies))
{
    (int, int) tile = unit.Get<VenueComponent>().TilePosition;
    bool isBack = tiles.First(t => t.Get<VenueComponent>().TilePosition == tile).Get<VenueTileComponent>().RowPositionsType == eTileRowPositions.BACK;
    Console.WriteLine(unit.Get<CharacterComponent>().DisplayName + " stands on tile " + tile
        + ": " + (isBack ? "back" : "front") + " row, lane " + tile.Item2);
}

// The engine draws about sixty frames a second; ten frames let the menu's retry and poll run.
void Wait()
{
    for (int frame = 0; frame < 10; frame++) panel.Tick(16);
}

void PrintOrder(string title)
{
    Console.WriteLine(title + ": " + string.Join(", ", container.Children()
        .Select(portrait => (portrait.userData as Entity)?.Get<CharacterComponent>().DisplayName ?? "(preview)")));
}

static Vector2 Center(VisualElement element) =>
    new Vector2(element.worldBound.x + element.worldBound.width / 2, element.worldBound.y + element.worldBound.height / 2);
