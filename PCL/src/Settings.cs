using System.Globalization;
using static PCL.ModBase;
using static PCL.ModMinecraft;

namespace PCL;

/// <summary>以 Version 开头的键存于实例的 PCL\Setup.ini。</summary>
internal static class Settings
{
    internal sealed class Entry(string Key, object Default)
    {
        public string Key { get; } = Key;
        public object Default { get; } = Default;
        public bool IsInstance => Key.StartsWith("Version", StringComparison.Ordinal);
        public Dictionary<string, object?> ValueCache { get; } = [];
    }

    internal sealed class EntryList
    {
        private readonly Dictionary<string, Entry> Items = [];
        public Entry this[string Key]
        {
            get { lock (Items) return Items.TryGetValue(Key, out var Item) ? Item : Items[Key] = new Entry(Key, Defaults.GetValueOrDefault(Key, "")); }
        }
    }

    /// <summary>未列出的键默认为空字符串。</summary>
    private static readonly Dictionary<string, object> Defaults = new()
    {
        ["LaunchRecentWorlds"] = true,
        ["LaunchPersonalOptionsExcluded"] = "[]",
        ["LaunchPersonalOptionsKeys"] = true,
        ["LaunchPersonalOptionsMouse"] = true,
        ["LaunchPersonalOptionsView"] = true,
        ["LaunchPersonalOptionsAccessibility"] = true,
        ["LaunchPersonalOptionsAudio"] = true,
        ["LaunchEnvironmentHistoryAutoCleanup"] = true,
        ["LaunchWorldBackupAuto"] = true,
        ["LaunchWorldBackupRetention"] = 10,
        ["LaunchEnvironmentHistoryAuto"] = true,
        ["LaunchEnvironmentHistoryRetention"] = 10,
        ["ToolDownloadThread"] = 63,
        ["ToolDownloadSpeed"] = 42,
        ["SystemDebugAnim"] = 9,
        ["ToolLauncherUpdateAutoCheck"] = true,
        ["UiLanguage"] = "zh_CN",
        ["UiMusicVolume"] = 50,
        ["VersionPersonalOptionsSync"] = 0,
        ["VersionArgumentIndieV2"] = false
    };

    internal static readonly EntryList Entries = new();

    internal static string LauncherFile => Path.Combine(PathExe, "PCL", "Setup.ini");
    private static string FileOf(Entry Item, McInstance? Instance) => Item.IsInstance && Instance != null ? Instance.Config : LauncherFile;
    private static string CacheKey(Entry Item, McInstance? Instance) => Item.IsInstance && Instance != null ? Instance.PathVersion : "";

    internal static T Get<T>(string Key, McInstance? Instance = null) => (T)Convert(GetRaw(Key, Instance), typeof(T))!;

    private static object? GetRaw(string Key, McInstance? Instance)
    {
        var Item = Entries[Key];
        string Cache = CacheKey(Item, Instance);
        lock (Item.ValueCache)
        {
            if (Item.ValueCache.TryGetValue(Cache, out var Value)) return Value;
            Value = ReadIni(FileOf(Item, Instance), Key, null) is { } Text ? Convert(Text, Item.Default.GetType()) : Item.Default;
            Item.ValueCache[Cache] = Value;
            return Value;
        }
    }

    internal static void Set(string Key, object? Value, McInstance? Instance = null)
    {
        var Item = Entries[Key];
        Value = Convert(Value ?? Item.Default, Item.Default.GetType());
        lock (Item.ValueCache)
        {
            WriteIni(FileOf(Item, Instance), Key, Value is bool B ? (B ? "True" : "False") : System.Convert.ToString(Value, CultureInfo.InvariantCulture));
            Item.ValueCache[CacheKey(Item, Instance)] = Value;
        }
    }

    internal static void SetSafe(string Key, string Value, McInstance? Instance = null)
    {
        try { Set(Key, Value, Instance); }
        catch (Exception ex) { Logger.Warn(ex, $"无法写入设置 {Key}：{Value}"); }
    }

    internal static bool HasSaved(string Key, McInstance? Instance = null) => ReadIni(FileOf(Entries[Key], Instance), Key, null) != null;

    internal static void Reset(string Key, McInstance? Instance = null)
    {
        var Item = Entries[Key];
        lock (Item.ValueCache)
        {
            WriteIni(FileOf(Item, Instance), Key, null);
            Item.ValueCache.Remove(CacheKey(Item, Instance));
        }
    }

    internal static void ClearInstanceCache(McInstance Instance)
    {
        IniClearCache(Instance.Config);
        foreach (var Key in Defaults.Keys.Where(K => Entries[K].IsInstance))
            lock (Entries[Key].ValueCache) Entries[Key].ValueCache.Remove(Instance.PathVersion);
    }

    private static object? Convert(object? Value, Type Target)
    {
        if (Value == null) return Target.IsValueType ? Activator.CreateInstance(Target) : Target == typeof(string) ? "" : null;
        if (Target.IsInstanceOfType(Value)) return Value;
        var Text = System.Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
        if (Text == "" && Target.IsValueType) return Activator.CreateInstance(Target);
        if (Target.IsEnum) return int.TryParse(Text, out int Number) ? Enum.ToObject(Target, Number) : Enum.Parse(Target, Text, true);
        if (Target == typeof(bool)) return Text.Equals("True", StringComparison.OrdinalIgnoreCase) || Text == "1";
        if (Target == typeof(string)) return Text;
        return System.Convert.ChangeType(Text, Target, CultureInfo.InvariantCulture);
    }
}
