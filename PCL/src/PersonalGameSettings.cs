/*
 * Wraps personal Minecraft options for the launcher: one profile kept in local game data is
 * previewed, applied, edited and synced per instance. Each McInstance is wrapped by Adapt and
 * handed to Management for one-off operations, and to Flow for the launch session returned by
 * Prepare, then given to Track and Finish. Both share LocalGameData.Service and Gate, and both
 * take Selected as the filter that decides which option keys are synced, based on an exclusion
 * list and category switches in Settings. Methods that change the profile or the sync state raise
 * Changed after they finish.
 */
using MeloongCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCLCS;
using System.Diagnostics;
using System.IO;
using static PCL.ModMinecraft;

namespace PCL;

internal class PersonalOptionsSession : PersonalOptionsSessionData;

internal static class PersonalGameSettings
{
    internal static event Action Changed;
    private static HashSet<string> excluded = new(StringComparer.Ordinal);
    private static string excludedRaw;
    /// <summary>
    /// The exclusion list is stored as a JSON array string and parsed again only when that string
    /// differs from the last one parsed. The caller gets a copy, so changing it leaves the cache
    /// untouched. excludedRaw starts as null, so a null setting returns the empty set without
    /// parsing. An invalid string makes JArray.Parse throw, and Selected catches that.
    /// </summary>
    internal static HashSet<string> Excluded()
    {
        lock (LocalGameData.Gate)
        {
            var raw = Settings.Get<string>("LaunchPersonalOptionsExcluded");
            if (raw != excludedRaw)
            {
                excluded = new HashSet<string>(JArray.Parse(raw).Values<string>(), StringComparer.Ordinal);
                excludedRaw = raw;
            }
            return new HashSet<string>(excluded, StringComparer.Ordinal);
        }
    }
    internal static void SetExcluded(IEnumerable<string> keys)
        => Settings.Set("LaunchPersonalOptionsExcluded", new JArray(keys.OrderBy(key => key, StringComparer.Ordinal)).ToString(Formatting.None));
    internal static PersonalOptionsPreview Preview(McInstance instance) => Management.Preview(Adapt(instance));
    internal static int ApplyNow(McInstance instance, PersonalOptionsPreview preview)
    {
        if (McInstanceLock.IsLocked(instance)) throw new IOException("请等待版本文件任务结束，再应用个人设置。");
        return Management.Apply(Adapt(instance), preview);
    }
    /// <summary>
    /// Continues a sync that was paused for this instance. The per-instance value must still be 1
    /// (the value set by Flow's callback); it is checked, used for Transfer and reset to 0 under
    /// Gate, so two calls cannot both transfer. Changed is raised after the lock is released.
    /// </summary>
    internal static void ResumeSync(McInstance instance, PersonalOptionsPreview preview, bool writeBack)
    {
        if (instance is null || McInstanceLock.IsLocked(instance) || ModWatcher.HasRunningMinecraft)
            throw new IOException("请先关闭游戏并等待实例文件任务完成。");
        lock (LocalGameData.Gate)
        {
            if (Settings.Get<int>("VersionPersonalOptionsSync", instance) != 1)
                throw new IOException("此版本的同步策略已变化，请刷新后重试。");
            Management.Transfer(Adapt(instance), preview, writeBack);
            Settings.Set("VersionPersonalOptionsSync", 0, instance);
        }
        Changed?.Invoke();
    }
    internal static void EditInstance(McInstance instance, IEnumerable<PersonalOptionEdit> edits)
    {
        if (instance is null) throw new IOException("请先打开版本设置。");
        if (McInstanceLock.IsLocked(instance)) throw new IOException("请等待版本文件任务结束，再修改设置。");
        Management.EditInstanceValues(Adapt(instance), edits);
    }
    /// <summary>
    /// For each catalog key beginning with "key_": a key with no profile value gets (null, false);
    /// otherwise it gets the display form of the normalized binding and whether it would be
    /// applied, meaning sync is enabled for this instance and the key is selected. A profile
    /// without a "values" object leaves every entry as (null, false).
    /// </summary>
    internal static IReadOnlyDictionary<string, KeybindingPersonalState> BindingAnnotations(McInstance instance)
    {
        var values = new Dictionary<string, KeybindingPersonalState>(StringComparer.Ordinal);
        var profile = Management.Profile()["values"] as JObject;
        foreach (var item in PersonalOptionsCatalog.Items.Where(Item => Item.Key.StartsWith("key_", StringComparison.Ordinal)))
        {
            var binding = (string)profile?[item.Key];
            values[item.Key] = binding is null
                ? new KeybindingPersonalState(null, false)
                : new KeybindingPersonalState(InstanceKeybindingView.DisplayKey(PersonalOptionsRules.NormalizeBinding(binding)), Enabled(instance) && Selected(item.Key));
        }
        return values;
    }

    internal static bool Enabled(McInstance Instance) => Flow.Enabled(Adapt(Instance));
    private static string CanonicalKey(string Key) => PersonalOptionsRules.CanonicalKey(Key);

    /// <summary>
    /// The checks run in order: the key must be in the catalog, its canonical form must not be
    /// excluded, and its category switch must be on. A key_ binding must also be a vanilla binding.
    /// An exclusion list that cannot be read makes every key unselected, and keys outside these
    /// categories are never selected. Example: soundCategory_music is selected only if
    /// LaunchPersonalOptionsAudio is true and the key is not excluded.
    /// </summary>
    private static bool Selected(string Key)
    {
        if (!PersonalOptionsCatalog.Contains(Key)) return false;
        try { if (Excluded().Contains(PersonalOptionsRules.CanonicalKey(Key))) return false; }
        catch { return false; }
        if (Key.StartsWith("key_", StringComparison.Ordinal))
            return Settings.Get<bool>("LaunchPersonalOptionsKeys") && PersonalOptionsRules.VanillaBinding(Key);
        if (PersonalOptionsRules.IsMouseKey(Key)) return Settings.Get<bool>("LaunchPersonalOptionsMouse");
        if (PersonalOptionsRules.IsViewKey(Key)) return Settings.Get<bool>("LaunchPersonalOptionsView");
        if (PersonalOptionsRules.IsAccessibilityKey(Key)) return Settings.Get<bool>("LaunchPersonalOptionsAccessibility");
        if (Key.StartsWith("soundCategory_", StringComparison.Ordinal)) return Settings.Get<bool>("LaunchPersonalOptionsAudio");
        return false;
    }
    internal static Dictionary<string, string> Parse(string Text) => PersonalOptionsRules.Parse(Text);
    private static byte[] ReadOptions(string FileName) => PersonalOptionsFiles.Read(FileName);

    private static string Decode(byte[] Bytes) => PersonalOptionsRules.Decode(Bytes);

    internal static bool Modern(McInstance Instance) => PersonalOptionsRules.Modern(Adapt(Instance));

    private static string CanonicalValue(string Key, string Value) => PersonalOptionsRules.CanonicalValue(Key, Value);

    private static string ForVersion(string Key, string Value, bool IsModern)
        => PersonalOptionsRules.ForVersion(Key, Value, IsModern);
    internal static string MergeText(string Text, JObject Values, bool IsModern,
        ISet<string> Keys, bool FovDegrees = true)
        => PersonalOptionsRules.MergeText(Text, Values, IsModern, Keys, Selected, FovDegrees);

    internal static bool HasProfile() => Flow.HasProfile();

    /// <summary>
    /// Management gets Selected as its key filter, a running-game check, and IniClearCache.
    /// </summary>
    internal static readonly PersonalOptionsManagement Management = new(LocalGameData.Service, LocalGameData.Gate, Selected, () => ModWatcher.HasRunningMinecraft, ModBase.IniClearCache);

    internal static void ImportFrom(McInstance Instance)
    {
        if (Instance is not null && McInstanceLock.IsLocked(Instance))
            throw new System.IO.IOException("请等待版本文件任务结束，再导入个人设置。");
        Flow.ImportFrom(Adapt(Instance));
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike ImportFrom, this passes the catalog test as the filter in place of Selected, together
    /// with the instance name. A null instance skips the lock check and is passed on as null.
    /// </summary>
    internal static void ImportGlobalFrom(McInstance instance)
    {
        if (instance is not null && McInstanceLock.IsLocked(instance))
            throw new System.IO.IOException("请等待版本文件任务结束，再导入全局设置。");
        Flow.ImportFrom(Adapt(instance), PersonalOptionsCatalog.Contains, instance?.Name);
        Changed?.Invoke();
    }

    /// <summary>
    /// Adapter that exposes McInstance paths and settings. SyncEnabled needs the global switch on
    /// and the per-instance value at 0, so a value of 1 stops sync until ResumeSync resets it.
    /// </summary>
    private sealed class PersonalOptionsInstance(McInstance Instance) : IPersonalOptionsInstance
    {
        internal readonly McInstance Owner = Instance;
        public string VersionPath => Owner.PathVersion;
        public string GameFolder => Owner.PathIndie;
        public bool SyncEnabled => Settings.Get<bool>("LaunchPersonalOptionsSync") &&
                                   Settings.Get<int>("VersionPersonalOptionsSync", Owner) == 0;
        public bool VersionValid => Owner.Version.Valid;
        public int VanillaMajor => Owner.Version.Vanilla.Major;
        /// <summary>
        /// Only an integer world_version counts. Anything else, or a missing field, becomes null.
        /// </summary>
        public int? WorldVersion => Owner.JsonVersion?["world_version"] is { Type: JTokenType.Integer } Value ? (int)Value : null;
    }

    /// <summary>
    /// The last argument sets the per-instance sync value to 1. It casts back to
    /// PersonalOptionsInstance, so it only works with instances that came from Adapt.
    /// </summary>
    private static readonly PersonalOptionsFlow Flow = new(
        LocalGameData.Service, LocalGameData.Gate,
        () => ModWatcher.HasRunningMinecraft,
        VersionPath => Adapt(new McInstance(VersionPath)),
        Selected, ModBase.IniClearCache, (First, Second) => PathUtils.IsSame(First, Second),
        (ErrorValue, Message) => Logger.Warn(ErrorValue, Message), () => new PersonalOptionsSession(),
        compatible: null, preserveFriendPacks: true,
        instance => Settings.Set("VersionPersonalOptionsSync", 1, ((PersonalOptionsInstance)instance).Owner));

    internal static PersonalOptionsSession Prepare(McInstance Instance)
        => (PersonalOptionsSession)Flow.Prepare(Adapt(Instance));

    internal static void Track(PersonalOptionsSession Session, Process Game) => Flow.Track(Session, Game);
    internal static string NormalizeBinding(string Value) => PersonalOptionsRules.NormalizeBinding(Value);
    internal static string BindingForVersion(string Value, bool IsModern) => PersonalOptionsRules.BindingForVersion(Value, IsModern);
    internal static bool VanillaBinding(string Key) => PersonalOptionsRules.VanillaBinding(Key);

    internal static void CaptureEditedBinding(McInstance Instance, string Key, string Value)
    {
        Flow.CaptureEditedBinding(Adapt(Instance), Key, Value);
        Changed?.Invoke();
    }

    internal static void Finish(PersonalOptionsSession Session)
    {
        Flow.Finish(Session);
        Changed?.Invoke();
    }
    private static void Capture(PersonalOptionsSession Session) => Flow.Capture(Session);
    internal static void RecoverExitedSessions() => Flow.RecoverExitedSessions();
    private static bool HasActiveSession(string GameFolder) => Flow.HasActiveSession(GameFolder);

    private static Dictionary<int, string> CreateLegacyKeys() => PersonalOptionsRules.CreateLegacyKeys();
    /// <summary>
    /// A new wrapper is built on every call; a null instance stays null.
    /// </summary>
    private static IPersonalOptionsInstance Adapt(McInstance Instance) => Instance is null ? null : new PersonalOptionsInstance(Instance);
}
