// Stand-in for BepInEx 5 (plugin base, config files, logging, chainloader) and HarmonyX's UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public partial class BaseUnityPlugin
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin type " + GetType() + " has no [BepInPlugin] attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }

    public static partial class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        /// <summary>
        /// BepInEx works out these folders from the game's install location, but this stub roots
        /// them at the current directory until SetRoot points them at another data folder. Either
        /// way the config and plugins folders sit inside a BepInEx subfolder of that root.
        /// </summary>
        static Paths() => SetRoot(Directory.GetCurrentDirectory());
        public static void SetRoot(string dataDir)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(dataDir), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// BepInEx's ManualLogSource raises a log event that registered listeners write out. This
        /// stub has no listeners and writes each line straight to the console instead, locking
        /// Console.Out so that lines from different threads don't mix.
        /// </summary>
        public void Log(LogLevel level, object data) { lock (Console.Out) Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}"); }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public static ConfigDescription Empty { get; } = new("");
    }

    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return MaxValue.CompareTo(v) < 0 ? MaxValue : MinValue.CompareTo(v) > 0 ? MinValue : v;
        }
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public partial class SettingChangedEventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty;
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed partial class ConfigEntry<T>
    {
        private T typedValue;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)ClampValue(defaultValue);
        }
        public T Value
        {
            get => typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        internal static readonly ManualLogSource Log = new("BepInEx");
        private readonly object ioLock = new();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var raw))
                {
                    entry.SetSerializedValue(raw);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// Like BepInEx, this reads values back into bound entries and keeps unknown keys as
        /// orphaned raw strings. Unlike BepInEx's ConfigFile, this stub raises no ConfigReloaded
        /// event once the file has been read.
        /// </summary>
        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                var section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    var eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var value = line.Substring(eq + 1).Trim();
                    if (!entries.TryGetValue(def, out var entry)) { OrphanedEntries[def] = value; continue; }
                    entry.SetSerializedValue(value);
                }
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var all = entries.Select(e => (def: e.Key, entry: e.Value, raw: (string)null))
                    .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, raw: o.Value)));
                var sb = new StringWriter { NewLine = "\n" };
                if (OwnerMetadata != null)
                {
                    sb.WriteLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}");
                    sb.WriteLine($"## Plugin GUID: {OwnerMetadata.GUID}");
                    sb.WriteLine();
                }
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.WriteLine("[" + group.Key + "]");
                    foreach (var (def, entry, raw) in group)
                    {
                        sb.WriteLine();
                        entry?.WriteDescription(sb);
                        sb.WriteLine($"{def.Key} = {entry?.GetSerializedValue() ?? raw}");
                    }
                    sb.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            var handlers = SettingChanged;
            if (handlers != null)
            {
                var args = new SettingChangedEventArgs(changedEntry);
                foreach (EventHandler<SettingChangedEventArgs> h in handlers.GetInvocationList())
                {
                    try { h(sender, args); }
                    catch (Exception e) { Log.LogError(e); }
                }
            }
            if (SaveOnConfigSet) Save();
        }
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static bool CanConvert(Type type) => type.IsEnum || type == typeof(string) || type == typeof(UnityEngine.Vector2) || typeof(IConvertible).IsAssignableFrom(type);

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (type == typeof(UnityEngine.Vector2)) { var v = (UnityEngine.Vector2)value; return $"{{\"x\":{Json(v.x)},\"y\":{Json(v.y)}}}"; }
            return Convert.ToString(value, Inv);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(UnityEngine.Vector2))
            {
                if (!value.TrimStart().StartsWith("{")) throw new FormatException("Not a JSON object: " + value);
                return new UnityEngine.Vector2(JsonField(value, "x"), JsonField(value, "y"));
            }
            return Convert.ChangeType(value, type, Inv);
        }

        private static string Json(float f)
        {
            var s = f.ToString("R", Inv);
            return s.Contains('.') || s.Contains('E') || s.Contains('N') || s.Contains('I') ? s : s + ".0";
        }

        private static float JsonField(string json, string name)
        {
            var m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*([-+0-9.eE]+)");
            return m.Success ? float.Parse(m.Groups[1].Value, NumberStyles.Float, Inv) : 0f;
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        private static string Unescape(string s) => Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", var c => c });
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static UnityEngine.GameObject ManagerObject { get; private set; }

        public static void Start(string pluginsDirectory = null)
        {
            var dir = pluginsDirectory ?? Paths.PluginPath;
            var loaded = AppDomain.CurrentDomain.GetAssemblies();
            var assemblies = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(file =>
                {
                    try
                    {
                        var name = AssemblyName.GetAssemblyName(file);
                        var same = loaded.FirstOrDefault(a => a.GetName().Name == name.Name);
                        if (same != null) return same;
                        try { return Assembly.Load(name); } catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
                    }
                    catch (Exception e) { Log.LogWarning($"Skipping {file}: {e.Message}"); return null; }
                }).Where(a => a != null).ToArray()
                : Array.Empty<Assembly>();
            LoadPlugins(assemblies);
        }

        /// <summary>
        /// BepInEx's chainloader sorts plugins by their declared dependencies and skips those with
        /// missing dependencies, incompatibilities or process filters. This stub skips only
        /// duplicate GUIDs and loads plugins in the order the assemblies and their types arrive.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            // BepInEx creates this object once and marks it DontDestroyOnLoad. This stub creates a
            // fresh one on every call and also clears PluginInfos first.
            ManagerObject = new UnityEngine.GameObject("BepInEx_Manager");
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    if (PluginInfos.ContainsKey(meta.GUID)) { Log.LogWarning($"Skipping [{meta.Name} {meta.Version}] because a plugin with a similar GUID ([{meta.GUID}]) has been already loaded."); continue; }
                    var info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
                    catch (Exception e)
                    {
                        PluginInfos.Remove(meta.GUID);
                        Log.LogError($"Error loading [{meta.Name} {meta.Version}] : {(e is TargetInvocationException t ? t.InnerException : e)}");
                    }
                }
            }
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
