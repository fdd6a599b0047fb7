// Stand-in for BepInEx's configuration: settings bound to a file that is read at the start and written with every
// setting and its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding a key that is already bound adds a second entry here, which is then written to
        /// the file twice. BepInEx instead returns the entry it already has.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out string text))
            {
                if (TryRead(text, typeof(T), out object value)) entry.Value = (T)value;
                else Console.WriteLine($"[Warning:  BepInEx] {_path}: '{text}' is not a value for {section}.{key}; its default is used.");
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var text = new StringBuilder($"## {_owner.Name} {_owner.Version} ({_owner.GUID})\n");
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.Append($"\n[{section.Key}]\n");
                foreach (ConfigEntryBase entry in section)
                    text.Append($"\n## {entry.Description}\n# Default: {Write(entry.DefaultValue)}\n{entry.Key} = {Write(entry.BoxedValue)}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }

        private static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only string, bool, float, int and KeyboardShortcut are read here. Any other type falls
        /// back to its default with a warning, whereas BepInEx converts more types, enums among
        /// them.
        /// </summary>
        private static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(KeyboardShortcut) && KeyboardShortcut.TryParse(text, out KeyboardShortcut k)) value = k;
            return value != null;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description) { Value = defaultValue; }

        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    // A main key and the modifier keys held with it, written as "LeftShift + I".
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

        public static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = default;
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+', StringSplitOptions.TrimEntries))
            {
                if (!Enum.TryParse(part, true, out KeyCode key) || !Enum.IsDefined(key)) return false;
                keys.Add(key);
            }
            shortcut = new KeyboardShortcut(keys[^1], keys.Take(keys.Count - 1).ToArray());
            return true;
        }
    }
}
