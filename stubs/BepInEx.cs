// Stand-in for BepInEx 5, the loader that the game runs its plugins in: only the members that the
// plugin calls. The plugin's constructor does the loader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is taken but dropped, unlike BepInEx, whose BepInPlugin keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
        }

        // Gives the value of the "key = value" line under [section], or the default where it does
        // not parse; a missing key is written there with its description and default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int start = lines.IndexOf("[" + section + "]");
            int end = start + 1;
            for (; start >= 0 && end < lines.Count && !lines[end].StartsWith("["); end++)
            {
                var parts = lines[end].Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0].Trim() == key)
                {
                    try
                    {
                        return new ConfigEntry<T>((T)Convert.ChangeType(parts[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
                    }
                    catch (FormatException)
                    {
                        return new ConfigEntry<T>(defaultValue);
                    }
                }
            }
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                end = lines.Count;
            }
            lines.InsertRange(end, new[] { "", "## " + description, "# Default value: " + defaultValue, key + " = " + defaultValue });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value is read-only here, unlike BepInEx, where setting a ConfigEntry's Value changes the
        /// setting and saves it to the file.
        /// </summary>
        public T Value { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine("[{0,-7}:{1}] {2}", level, sourceName, data);
    }
}
