// Stand-in for the BepInEx mod loader: plug-in attributes, the plug-in base class, its cfg file and its log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here, while BepInEx loads the plug-in only in that process.
        /// </summary>
        public BepInProcess(string processName)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Both arguments are ignored here, while BepInEx uses them to require plug-ins and to
        /// order their loading.
        /// </summary>
        public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
        }
    }

    /// <summary>
    /// Sets up the plug-in's log and its cfg file, BepInEx/config/GUID.cfg under the game folder (the
    /// working directory), from its [BepInPlugin] when the plug-in is created.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes only to the console, while BepInEx hands each message to its log listeners, which
        /// include the disk log.
        /// </summary>
        private void Write(string level, object data)
        {
            Console.WriteLine("[{0,-7}:{1}] {2}", level, SourceName, data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A cfg file: read when it is opened, written again with every bound key, its description and
    /// its value each time a key is bound.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _fileValues[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, description, defaultValue);
            string text;
            if (_fileValues.TryGetValue(section + "." + key, out text))
            {
                try
                {
                    entry.Value = (T)ConfigEntryBase.Parse(typeof(T), text);
                }
                catch (ArgumentException)
                {
                    // A value that does not parse leaves the default.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            // Only keys bound so far are written, so entries read from the file but not yet bound
            // are dropped; BepInEx keeps such entries when it saves.
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine("## " + entry.Description);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                    text.AppendLine(entry.Key + " = " + ConfigEntryBase.Format(entry.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description, object defaultValue)
        {
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        /// <summary>
        /// Enums by name, bools as true or false, shortcuts as "C + LeftAlt".
        /// </summary>
        internal static object Parse(Type type, string text)
        {
            if (type == typeof(bool))
            {
                bool value;
                if (!bool.TryParse(text, out value))
                {
                    throw new ArgumentException("not a bool: " + text);
                }
                return value;
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            // Any type other than bool, a shortcut or an enum ends here and throws
            // ArgumentException, so Bind keeps the default; BepInEx also converts numbers and
            // strings.
            return Enum.Parse(type, text, true);
        }

        internal static string Format(object value)
        {
            return value is bool ? value.ToString().ToLowerInvariant() : value.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, string description, T defaultValue)
            : base(section, key, description, defaultValue)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value here neither saves the file nor raises a change event, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue => Value;
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>
        /// Reads "C + LeftAlt" or "F8"; an empty value or None turns the shortcut off.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true))
                .ToArray();
            if (keys.Length == 0)
            {
                return new KeyboardShortcut(KeyCode.None);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }
    }
}
