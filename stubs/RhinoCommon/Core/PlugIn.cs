// Stand-in for RhinoCommon's Rhino.PlugIns: the plug-in base class and its settings, kept in a file by the host.
using Newtonsoft.Json;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        Disabled,
        AtStartup,
        WhenNeeded
    }

    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog
    }

    public abstract class PlugIn
    {
        private PersistentSettings _settings;

        protected PlugIn()
        {
        }

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        public System.Reflection.Assembly Assembly => GetType().Assembly;

        public PersistentSettings Settings => _settings ??= PersistentSettings.ForPlugIn(GetType().FullName);

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino
{
    /// <summary>String and bool settings of one plug-in, written through to a JSON file on every change.</summary>
    public class PersistentSettings
    {
        private static readonly object FileLock = new object();

        /// <summary>The settings file; the host points it at its data folder.</summary>
        internal static string FilePath { get; set; }

        private readonly string _section;

        private PersistentSettings(string section)
        {
            _section = section;
        }

        internal static PersistentSettings ForPlugIn(string section) => new PersistentSettings(section);

        public string GetString(string key, string defaultValue)
        {
            return Read().TryGetValue(key, out var v) ? v : defaultValue;
        }

        /// <summary>
        /// Rhino keeps plug-in settings in memory and saves them when it closes, while this stub
        /// rewrites the whole JSON file on every set, or keeps all sections in a static dictionary
        /// when FilePath is empty.
        /// </summary>
        public void SetString(string key, string value)
        {
            lock (FileLock)
            {
                var all = ReadAll();
                if (!all.TryGetValue(_section, out var values))
                    all[_section] = values = new Dictionary<string, string>();
                values[key] = value;
                if (!string.IsNullOrEmpty(FilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented));
                }
                else
                {
                    Memory = all;
                }
            }
        }

        public bool GetBool(string key, bool defaultValue)
        {
            return bool.TryParse(GetString(key, null), out bool b) ? b : defaultValue;
        }

        public void SetBool(string key, bool value) => SetString(key, value ? "true" : "false");

        private static Dictionary<string, Dictionary<string, string>> Memory = new();

        private Dictionary<string, string> Read()
        {
            lock (FileLock)
            {
                return ReadAll().TryGetValue(_section, out var values) ? values : new Dictionary<string, string>();
            }
        }

        private static Dictionary<string, Dictionary<string, string>> ReadAll()
        {
            if (string.IsNullOrEmpty(FilePath)) return Memory;
            if (!File.Exists(FilePath)) return new Dictionary<string, Dictionary<string, string>>();
            return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath))
                   ?? new Dictionary<string, Dictionary<string, string>>();
        }
    }
}
