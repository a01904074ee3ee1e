/*
 * Stand-in for the mod loader, which cannot be had here: only what the plug-in calls, plus Load,
 * with which the host's part creates a plug-in and calls its private Awake as the loader does.
 * Each plug-in gets a config file BepInEx/config/<GUID>.cfg under the current folder (the game's
 * folder), read and written through ini-parser, and a log source that prints to standard output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;

namespace BepInEx
{
    /// <summary>Names a plug-in class for the loader.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>The base of a plug-in: its config file and its log source, set up on creation.</summary>
    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        /// <summary>Creates the plug-in and calls its Awake, as the loader does at the game's start.</summary>
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            T plugin = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?.Invoke(plugin, null);
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One plug-in's settings file. Bound entries take the stored value, or write their default
    /// with its description; setting a value saves the file at once, and Reload rereads it.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly FileIniDataParser parser = new FileIniDataParser();
        private readonly List<Func<bool>> reloaders = new List<Func<bool>>();
        private IniData data;

        public ConfigFile(string path)
        {
            this.path = path;
            // Layout values hold ';' and '=', so only '#' starts a comment.
            parser.Parser.Configuration.CommentString = "#";
            data = File.Exists(path) ? parser.ReadFile(path) : new IniData { Configuration = parser.Parser.Configuration };
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue);
            // Takes the stored value, if the file holds one.
            Func<bool> reload = () =>
            {
                KeyData stored = data.Sections.ContainsSection(section) ? data[section].GetKeyData(key) : null;
                if (stored != null)
                    entry.SetQuietly((T)Convert.ChangeType(stored.Value, typeof(T), CultureInfo.InvariantCulture));
                return stored != null;
            };
            reloaders.Add(reload);
            if (!reload())
            {
                Write(section, key, defaultValue);
                data[section].GetKeyData(key).Comments.Add(" " + description);
                Save();
            }
            return entry;
        }

        /// <summary>Rereads the file and updates every bound entry that it holds.</summary>
        public void Reload()
        {
            data = parser.ReadFile(path);
            foreach (Func<bool> reload in reloaders) reload();
        }

        internal void Write(string section, string key, object value)
        {
            data[section][key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            parser.WriteFile(path, data);
        }
    }

    /// <summary>A bound setting; setting Value writes the file.</summary>
    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private readonly string section;
        private readonly string key;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                file.Write(section, key, value);
                file.Save();
            }
        }

        internal void SetQuietly(T stored)
        {
            value = stored;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each message on a line of its own, with its level and source.</summary>
    public sealed class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name)
        {
            this.name = name;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + name + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + name + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + name + "] " + data);
    }
}
