// Stand-in for the Rhino API (RhinoCommon), not Rhino itself: plug-ins and their persistent settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public abstract class PlugIn
    {
        /// <summary>
        /// Folder holding one settings file per plug-in class. The host program or a test may point
        /// it elsewhere before the first Settings access.
        /// </summary>
        public static string SettingsFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoStand-in");

        PersistentSettings _settings;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        /// <summary>
        /// Read from this plug-in's file on first access, so a new instance sees what an earlier one saved.
        /// </summary>
        public PersistentSettings Settings => _settings ?? (_settings =
            new PersistentSettings(Path.Combine(SettingsFolder, GetType().FullName + ".settings.txt")));
    }
}

namespace Rhino
{
    /// <summary>
    /// Key/value settings kept in a text file of escaped "key=value" lines. Every Set rewrites the file.
    /// </summary>
    public class PersistentSettings
    {
        readonly string _path;
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        internal PersistentSettings(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    _values[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
            }
        }

        public string GetString(string key, string defaultValue)
        {
            lock (_values)
                return _values.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public int GetInteger(string key, int defaultValue) =>
            int.TryParse(GetString(key, null), out var i) ? i : defaultValue;

        public void SetInteger(string key, int value) => SetString(key, value.ToString());

        public void SetString(string key, string value)
        {
            lock (_values)
            {
                _values[key] = value ?? "";
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllLines(_path, _values.Select(kv =>
                    Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            }
        }
    }
}
