// Stand-in for the BepInEx loader: BaseUnityPlugin with Config and Logger, ConfigFile.Bind over a plain .cfg file under Paths.ConfigPath, ManualLogSource printing "[Info   :<name>] text", and Chainloader.Load that loads a plug-in as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config; set BEPINEX_CONFIG to place it.</summary>
        public static string ConfigPath = Environment.GetEnvironmentVariable("BEPINEX_CONFIG") ?? Path.Combine(Path.GetTempPath(), "standin-bepinex", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>The loader: makes a GameObject with the plug-in component, as BepInEx's chainloader does.</summary>
    public static class Chainloader
    {
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var meta = typeof(T).GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"[Message:   BepInEx] Loading [{meta.Name} {meta.Version}]");
            // Each Load makes its own manager object, whereas BepInEx adds every plug-in to one
            // shared manager object.
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static Action<string> Sink = Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        private void Write(string level, object data) => Sink($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object d) => Write("Info", d);
        public void LogWarning(object d) => Write("Warning", d);
        public void LogError(object d) => Write("Error", d);
        public void LogDebug(object d) => Write("Debug", d);
        public void LogMessage(object d) => Write("Message", d);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription { public string Description { get; } public ConfigDescription(string d) { Description = d; } }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description; public object Default;
        internal ConfigFile File;
        public abstract string Text { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            // Saves on every change and ignores SaveOnConfigSet, unlike BepInEx, which saves only
            // while SaveOnConfigSet is true.
            set { if (Equals(_value, value)) return; _value = value; File.Save(); SettingChanged?.Invoke(this, EventArgs.Empty); }
        }
        public override string Text
        {
            get => ConfigFile.Format(_value);
            set
            {
                var t = typeof(T);
                _value = t.IsEnum ? (T)Enum.Parse(t, value.Trim(), true) : (T)Convert.ChangeType(value.Trim(), t, CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>A .cfg file: "[Section]" headers, "# description" lines and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        /// <summary>
        /// saveOnInit is ignored in this stub, so no file is written until the first Bind; BepInEx
        /// saves a new file here when none exists and saveOnInit is true.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path; SaveOnConfigSet = true;
            Reload();
        }

        public void Reload()
        {
            _read.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { section = l[1..^1]; continue; }
                var eq = l.IndexOf('=');
                if (eq > 0) _read[(section, l[..eq].Trim())] = l[(eq + 1)..].Trim();
            }
            foreach (var e in _entries) if (_read.TryGetValue((e.Section, e.Key), out var v)) Set(e, v);
        }

        /// <summary>
        /// A value that cannot be parsed is dropped silently in this stub, whereas BepInEx logs a
        /// warning and keeps the old value.
        /// </summary>
        private static void Set(ConfigEntryBase e, string v) { try { e.Text = v; } catch (Exception) { } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            // A key already bound with another type gets a second entry here, unlike BepInEx,
            // which throws.
            var old = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(x => x.Section == section && x.Key == key);
            if (old != null) return old;
            var e = new ConfigEntry<T> { Section = section, Key = key, Default = defaultValue, Description = description?.Description, File = this };
            e.Text = ConfigFile.Format(defaultValue);
            if (_read.TryGetValue((section, key), out var v)) Set(e, v);
            _entries.Add(e);
            Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var w = new List<string>();
            foreach (var g in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.Add($"[{g.Key}]"); w.Add("");
                foreach (var e in g)
                {
                    if (!string.IsNullOrEmpty(e.Description)) w.Add("## " + e.Description.Replace("\n", "\n## "));
                    w.Add($"# Setting type: {e.Default?.GetType().Name}");
                    w.Add($"# Default value: {Format(e.Default)}");
                    w.Add($"{e.Key} = {e.Text}"); w.Add("");
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, w);
        }

        internal static string Format(object o) => o is bool b ? (b ? "true" : "false") : o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? "";
    }
}
