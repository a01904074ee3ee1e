/*
 * The host's part for the tests: a fresh game folder with the plug-in loaded as the loader does,
 * hand edits of its config file, a party and a battle grid, an encounter menu on a panel that is
 * ticked and sent pointer events, and online play in a room of the game's stand-in. The plug-in
 * keeps static state, so the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BattleTactics;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BattleTactics.Tests
{
    internal static class Host
    {
        internal const string PluginGuid = "com.example.ftk2.battletactics";
        internal const string MessageKey = "ftk2f";
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", PluginGuid + ".cfg");

        /// <summary>Loads the plug-in offline in a new game folder, with the config file's text if given.</summary>
        internal static StringWriter Start(string config = null)
        {
            new Harmony(PluginGuid).UnpatchAll(PluginGuid);
            RouterHelper.Env = null;
            string folder = Path.Combine(Path.GetTempPath(), "battle-tactics-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            Directory.SetCurrentDirectory(folder);
            if (config != null) File.WriteAllText(ConfigPath, config);
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            BaseUnityPlugin.Load<Plugin>();
            return log;
        }

        /// <summary>Edits one entry of the config file by hand.</summary>
        internal static void Edit(string key, string value)
        {
            File.WriteAllLines(ConfigPath, File.ReadAllLines(ConfigPath)
                .Select(line => line.StartsWith(key + " =") ? key + " = " + value : line));
        }

        internal static string Entry(string key) =>
            File.ReadAllLines(ConfigPath).Single(line => line.StartsWith(key + " =")).Substring(key.Length + 2).Trim();

        internal static Entity Unit(string name, int group = 0, bool isLarge = false)
        {
            Entity unit = new Entity().With(new CharacterComponent { DisplayName = name, GroupIndex = group, IsLarge = isLarge });
            return group == 0 ? unit.With(new PlayerComponent()) : unit;
        }

        internal static List<Entity> Party(params string[] names) => names.Select(name => Unit(name)).ToList();

        internal static Entity Tile(int group, eTileRowPositions row, int lane) => new Entity()
            .With(new VenueTileComponent { GroupIndex = group, RowPositionsType = row })
            .With(new VenueComponent { TilePosition = (group * 2 + (row == eTileRowPositions.BACK ? 0 : 1), lane) });

        /// <summary>A group's two rows of four, in slot order: the back row by lane, then the front row.</summary>
        internal static List<Entity> Grid(int group) =>
            new[] { eTileRowPositions.BACK, eTileRowPositions.FRONT }
                .SelectMany(row => Enumerable.Range(0, 4).Select(lane => Tile(group, row, lane))).ToList();

        /// <summary>Loads a fight with the Update rule on the party's grid and an enemy grid; gives each party unit's slot.</summary>
        internal static int[] Fight(List<Entity> party, List<Entity> grid = null, params Entity[] obstacles)
        {
            grid ??= Grid(0);
            List<Entity> enemies = new List<Entity> { Unit("Wolf", 1), Unit("Wolf", 1) };
            List<Entity> enemyGrid = Grid(1);
            VenueViewHelper.LoadVenueGrid(grid.Concat(enemyGrid).ToList(), party.Concat(enemies), eLoadVenueGridRules.Update, obstacles);
            Assert.Equal(new[] { 0, 1 }, enemies.Select(enemy => SlotOf(enemy, enemyGrid)));
            return party.Select(unit => SlotOf(unit, grid)).ToArray();
        }

        private static int SlotOf(Entity unit, List<Entity> grid) => unit.TryGet(out VenueComponent venue)
            ? grid.FindIndex(tile => tile.Get<VenueComponent>().TilePosition == venue.TilePosition)
            : -1;

        /// <summary>Puts this process online in a new room; the game registers its connection as it does on connecting.</summary>
        internal static NetworkData GoOnline(bool isHost, string room)
        {
            RoomConnection connection = new RoomConnection();
            connection.JoinRoom(room, "me");
            NetworkData network = new NetworkData
            {
                PlayingOnlineMultiplayer = true,
                IsHost = isHost,
                Connection = connection,
                CurrentReloadId = 7,
            };
            RouterHelper.Env = new RouterEnv { NetworkData = network };
            NetworkHelper.RegisterOnMessageReceived(connection);
            return network;
        }
    }

    /// <summary>Another player in the room: what it receives under the layout key, and what it sends.</summary>
    internal sealed class OtherPlayer
    {
        private readonly RoomConnection connection = new RoomConnection();

        internal OtherPlayer(string room)
        {
            connection.OnMessageReceived += (sender, args) =>
            {
                if (args.Message.TryGetValue(Host.MessageKey, out object text)) Received.Add(text as string);
            };
            connection.JoinRoom(room, "other");
        }

        internal List<string> Received { get; } = new List<string>();

        internal void Send(object layoutText) =>
            connection.SendMessage(new Dictionary<string, object> { { Host.MessageKey, layoutText } }, true);

        internal void SendOrderedAction(int index) => connection.SendMessage(new Dictionary<string, object>
        {
            { NetworkHelper.ORDERED_GAME_ACTION_KEY, "move" },
            { NetworkHelper.ORDERED_GAME_ACTION_INDEX_KEY, index },
        }, true);
    }

    /// <summary>An encounter menu shown in a template of its own, on a panel that is ticked and sent pointer events.</summary>
    public sealed class Menu
    {
        private readonly Panel panel;
        private readonly VisualElement template = new VisualElement { stylesheetSize = new Vector2(800, 600) };

        /// <summary>Shows the menu in a new template, on a panel of its own or below another menu's.</summary>
        internal Menu(List<Entity> party, bool isViewOnly = false, Menu beside = null)
        {
            panel = beside?.panel ?? new Panel();
            panel.visualTree.Add(template);
            EncounterMenuViewHelper2.Show(template, party.Select(unit => (unit, true)).ToList(), isViewOnly);
            Wait();
        }

        internal VisualElement Container => template.Q("left-portraits-container");

        /// <summary>The portraits in the container's order, a dash for a preview.</summary>
        internal string Order => string.Join(",", Container.Children()
            .Select(portrait => (portrait.userData as Entity)?.Get<CharacterComponent>().DisplayName ?? "-"));

        /// <summary>Ten frames, enough for the menu's retry and poll.</summary>
        internal void Wait()
        {
            for (int frame = 0; frame < 10; frame++) panel.Tick(16);
        }

        internal Vector2 Center(int slot)
        {
            Rect bound = Container.Children().ElementAt(slot).worldBound;
            return new Vector2(bound.x + bound.width / 2, bound.y + bound.height / 2);
        }

        internal void Press(Vector2 position, int button = 0) =>
            panel.SendEvent(new PointerDownEvent { position = position, button = button });

        internal void MoveTo(Vector2 position) => panel.SendEvent(new PointerMoveEvent { position = position });

        internal void Release(Vector2 position) => panel.SendEvent(new PointerUpEvent { position = position });

        /// <summary>Presses on a slot, moves halfway and on, and releases on the target slot.</summary>
        internal void Drag(int fromSlot, int toSlot)
        {
            Vector2 from = Center(fromSlot);
            Vector2 to = Center(toSlot);
            Press(from);
            MoveTo(new Vector2((from.x + to.x) / 2, (from.y + to.y) / 2));
            MoveTo(to);
            Release(to);
            Wait();
        }
    }
}
