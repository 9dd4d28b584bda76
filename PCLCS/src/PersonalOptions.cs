/*
 * Keeps a personal profile of chosen options.txt keys, saved as personal-options.json in a
 * LocalGameDataStore, in step with each game instance's options.txt. PersonalOptionsRules parses
 * and rewrites the file text. It also converts values between the profile's form (key names, field
 * of view in degrees) and the form a given game version expects. PersonalOptionsManagement handles
 * previews, applies and direct edits. PersonalOptionsFlow merges the profile in before launch,
 * records each running game as a session, and copies the game's changes back on exit or during
 * later recovery. Every read-modify-write of the profile, the session file or options.txt runs
 * under the shared Gate lock, and each profile save raises its revision so a capture can tell
 * whether the profile changed meanwhile.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// 一次启动中个人设置同步的会话记录。
/// </summary>
internal class PersonalOptionsSessionData
{
    public string VersionPath { get; set; } = "";
    public string GameFolder { get; set; } = "";
    /// <summary>启动前写入的 options.txt 内容摘要。</summary>
    public string Hash { get; set; } = "";
    /// <summary>
    /// ProcessId and StartedUtc (UTC ticks) are filled in by Track and together identify the game
    /// process; Same also compares GameFolder.
    /// </summary>
    public int ProcessId { get; set; }
    public long StartedUtc { get; set; }
    /// <summary>启动前个人方案的修订号。</summary>
    public long Revision { get; set; }
}

/// <summary>
/// 个人方案与实例 options.txt 之间的一项差异。
/// </summary>
internal sealed class PersonalOptionsPreviewRow
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Null when options.txt lacks the key; otherwise the value in profile form, so it can be
    /// compared directly with ProfileValue.
    /// </summary>
    public string? InstanceValue { get; set; }
    public string? ProfileValue { get; set; }
}

/// <summary>
/// 应用或同步个人方案前的差异预览。
/// </summary>
internal sealed class PersonalOptionsPreview
{
    public List<PersonalOptionsPreviewRow> Rows { get; } = [];
    /// <summary>预览时 options.txt 的摘要，应用时用于检查文件未被改动。</summary>
    public string Hash { get; set; } = "";
}

/// <summary>
/// 对实例 options.txt 中一个键的修改。
/// </summary>
internal sealed class PersonalOptionEdit
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>
/// 个人设置读写的实例视图。
/// </summary>
internal interface IPersonalOptionsInstance
{
    string VersionPath { get; }
    string GameFolder { get; }
    bool SyncEnabled { get; }
    bool VersionValid { get; }
    int VanillaMajor { get; }
    int? WorldVersion { get; }
}

/// <summary>
/// 个人方案可包含的 options.txt 键。
/// </summary>
internal static class PersonalOptionsCatalog
{
    internal sealed class Item
    {
        public string Key { get; init; } = "";
    }

    /// <summary>
    /// Built once from the default keybinding keys, the mouse, view and accessibility lists, and
    /// one soundCategory_ key per sound name, for example soundCategory_master. Only these keys are
    /// imported from options.txt or captured from the key editor.
    /// </summary>
    public static IReadOnlyList<Item> Items { get; } = InstanceKeybindingReader.Defaults.Keys
        .Concat(PersonalOptionsRules.Mouse).Concat(PersonalOptionsRules.View).Concat(PersonalOptionsRules.Accessibility)
        .Concat("master music record weather block hostile neutral player ambient voice".Split(' ').Select(name => "soundCategory_" + name))
        .Select(key => new Item { Key = key }).ToList();

    /// <summary>
    /// Linear scan over Items using ordinal comparison.
    /// </summary>
    public static bool Contains(string key) => Items.Any(item => item.Key == key);
}

/// <summary>
/// options.txt 的解析、合并与按键名转换规则。
/// </summary>
internal static class PersonalOptionsRules
{
    internal static readonly string[] Mouse = ["mouseSensitivity", "invertYMouse", "rawMouseInput", "discrete_mouse_scroll", "mouseWheelSensitivity", "touchscreen"];
    internal static readonly string[] View = ["fov", "fovEffectScale", "bobView", "gamma", "guiScale", "renderDistance", "simulationDistance", "maxFps", "enableVsync", "entityDistanceScaling"];
    internal static readonly string[] Accessibility = ["narrator", "showSubtitles", "toggleCrouch", "toggleSprint", "autoJump", "darkMojangStudiosBackground",
        "hideLightningFlashes", "screenEffectScale", "chatOpacity", "textBackgroundOpacity", "highContrast", "damageTiltStrength"];
    private static readonly Dictionary<int, string> LegacyKeys = CreateLegacyKeys();
    /// <summary>
    /// Reverse of LegacyKeys, used to turn a key name back into a numeric code for older versions.
    /// </summary>
    private static readonly Dictionary<string, int> LegacyCodes = LegacyKeys.ToDictionary(pair => pair.Value, pair => pair.Key);

    public static string CanonicalKey(string key) => key.Trim();

    public static bool VanillaBinding(string key) => InstanceKeybindingReader.Defaults.ContainsKey(key);

    public static bool IsMouseKey(string key) => Mouse.Contains(key);

    public static bool IsViewKey(string key) => View.Contains(key);

    public static bool IsAccessibilityKey(string key) => Accessibility.Contains(key);

    /// <summary>把 options.txt 的每行“键:值”读为字典，后出现的同名键覆盖前者。</summary>
    public static Dictionary<string, string> Parse(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
        {
            // Only the first colon splits the line, so "a:b:c" gives key "a" and value "b:c".
            // Lines with no colon, or starting with one, are skipped, and keys are not trimmed;
            // trimming '\r' from values handles CRLF files.
            var index = line.IndexOf(':');
            if (index > 0) result[line[..index]] = line[(index + 1)..].TrimEnd('\r');
        }
        return result;
    }

    /// <summary>
    /// Strips a leading byte order mark so the first key parses cleanly; an empty array gives an
    /// empty string.
    /// </summary>
    public static string Decode(byte[] bytes) => Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');

    /// <summary>个人方案中按键为新版名称，视野为角度。</summary>
    public static string CanonicalValue(string key, string value) =>
        key.StartsWith("key_", StringComparison.Ordinal) ? NormalizeBinding(value)
        : key == "fov" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fov) ? Number(70 + fov * 40) : value;

    /// <summary>1.13 起按键使用名称而非数字码；快照按世界数据版本判断（17w43a 起为按键名称）。</summary>
    public static bool Modern(IPersonalOptionsInstance instance) => instance.VanillaMajor >= 13 || instance.VanillaMajor == 0 && instance.WorldVersion >= 1444;

    /// <summary>
    /// Inverse of CanonicalValue. Bindings become names or numeric codes depending on isModern, and
    /// degrees go back to the file's scale: 90 gives (90 - 70) / 40 = 0.5, while CanonicalValue
    /// turns 0.5 into 70 + 0.5 * 40 = 90. Non-numeric fov values and all other keys pass through
    /// unchanged.
    /// </summary>
    public static string ForVersion(string key, string value, bool isModern) =>
        key.StartsWith("key_", StringComparison.Ordinal) ? BindingForVersion(value, isModern)
        : key == "fov" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var degrees) ? Number((degrees - 70) / 40) : value;

    /// <summary>
    /// Rounding to six places keeps round trips from writing float noise, and the invariant culture
    /// keeps '.' as the decimal separator whatever the system locale.
    /// </summary>
    private static string Number(double value) => Math.Round(value, 6).ToString(CultureInfo.InvariantCulture);

    /// <summary>只写入被选中的 keys；fovDegrees 为 false 时视野值原样写入。</summary>
    public static string MergeText(string text, JObject values, bool isModern, ISet<string> keys, Func<string, bool> selected, bool fovDegrees)
    {
        var changes = new Dictionary<string, string>(StringComparer.Ordinal);
        // A key must be in both the given set and the Selected filter; a key absent from values,
        // or holding JSON null, is left untouched in the file.
        foreach (var key in keys.Where(selected))
            if (values[key] is { Type: not JTokenType.Null } value)
                changes[key] = key == "fov" && !fovDegrees ? value.ToString() : ForVersion(key, value.ToString(), isModern);
        return SetValues(text, changes);
    }

    /// <summary>没有的键追加到末尾。</summary>
    public static string SetValues(string text, IReadOnlyDictionary<string, string> changes)
    {
        // Keeps the file's own line ending: CRLF if any appears, otherwise LF.
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        // Lines are normalised to LF and trailing empty lines are dropped; empty text yields no
        // lines, so the output holds only the appended keys.
        var lines = text.Length == 0 ? [] : text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        var left = new Dictionary<string, string>(changes, StringComparer.Ordinal);
        for (var i = 0; i < lines.Count; i++)
        {
            var index = lines[i].IndexOf(':');
            // Remove takes each change out once, so only the first line with a given key is
            // rewritten; later duplicates keep their old values.
            if (index > 0 && left.Remove(lines[i][..index], out var value)) lines[i] = lines[i][..index] + ":" + value;
        }
        // Trace: "a:1\r\nb:2\r\n" with {b:3, c:4} gives "a:1\r\nb:3\r\nc:4\r\n", because b is
        // replaced in place and c, still left over, is appended.
        lines.AddRange(left.Select(pair => pair.Key + ":" + pair.Value));
        return string.Join(newline, lines) + newline;
    }

    /// <summary>
    /// Numeric values are read as legacy codes: 30 maps to key.keyboard.a and -100 to
    /// key.mouse.left. A number not in the table becomes key.keyboard.unknown, and anything
    /// non-numeric is taken to be a name already.
    /// </summary>
    public static string NormalizeBinding(string value) =>
        int.TryParse(value, out var code) ? LegacyKeys.GetValueOrDefault(code, "key.keyboard.unknown") : value;

    /// <summary>1.13 起为按键名称，之前为数字按键码。</summary>
    public static string BindingForVersion(string value, bool isModern)
    {
        var name = NormalizeBinding(value);
        // For older versions, a name missing from LegacyCodes yields the default 0, so "0" is
        // written.
        return isModern ? name : LegacyCodes.GetValueOrDefault(name).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>旧版本 options.txt 中的数字按键码 → 按键名（LWJGL 2 键码；鼠标为按键号 - 100）。</summary>
    public static Dictionary<int, string> CreateLegacyKeys()
    {
        var names = new Dictionary<int, string> { [0] = "unknown", [1] = "escape", [11] = "0", [12] = "minus", [13] = "equal", [14] = "backspace", [15] = "tab",
            [26] = "left.bracket", [27] = "right.bracket", [28] = "enter", [29] = "left.control", [39] = "semicolon", [40] = "apostrophe", [41] = "grave.accent",
            [42] = "left.shift", [43] = "backslash", [51] = "comma", [52] = "period", [53] = "slash", [54] = "right.shift", [55] = "keypad.multiply",
            [56] = "left.alt", [57] = "space", [58] = "caps.lock", [69] = "num.lock", [70] = "scroll.lock", [74] = "keypad.subtract", [78] = "keypad.add",
            [82] = "keypad.0", [83] = "keypad.decimal", [87] = "f11", [88] = "f12", [156] = "keypad.enter", [157] = "right.control", [181] = "keypad.divide",
            [183] = "print.screen", [184] = "right.alt", [197] = "pause", [199] = "home", [200] = "up", [201] = "page.up", [203] = "left", [205] = "right",
            [207] = "end", [208] = "down", [209] = "page.down", [210] = "insert", [211] = "delete", [219] = "left.win", [220] = "right.win" };
        // Number row: codes 2 to 10 are keys 1 to 9; key 0 is set above as 11.
        for (var i = 1; i <= 9; i++) names[i + 1] = i.ToString();
        // Codes 59 to 68 are F1 to F10; F11 and F12 are set above as 87 and 88.
        for (var i = 0; i < 10; i++) names[59 + i] = "f" + (i + 1);
        // Letter rows run from a fixed start code, so q is 16, a is 30 and z is 44.
        foreach (var (start, row) in new[] { (16, "qwertyuiop"), (30, "asdfghjkl"), (44, "zxcvbnm") })
            for (var i = 0; i < row.Length; i++) names[start + i] = row[i].ToString();
        // Keypad digits work the same way: 71 to 73 are keypad 7, 8 and 9.
        foreach (var (start, row) in new[] { (71, "789"), (75, "456"), (79, "123") })
            for (var i = 0; i < 3; i++) names[start + i] = "keypad." + row[i];
        var result = names.ToDictionary(pair => pair.Key, pair => "key.keyboard." + pair.Value);
        string[] mouse = ["left", "right", "middle", "4", "5", "6", "7", "8"];
        // Mouse buttons get negative codes: left is -100, right is -99, and so on to -93 for
        // button 8.
        for (var i = 0; i < mouse.Length; i++) result[i - 100] = "key.mouse." + mouse[i];
        return result;
    }
}

internal static class PersonalOptionsFiles
{
    /// <summary>
    /// A missing file reads as empty bytes, so callers treat it as an empty options.txt.
    /// </summary>
    public static byte[] Read(string fileName) => File.Exists(fileName) ? File.ReadAllBytes(fileName) : [];

    public static string Options(IPersonalOptionsInstance instance) => Path.Combine(instance.GameFolder, "options.txt");

    public static void Write(IPersonalOptionsInstance instance, string text, Func<bool> hasRunningGame, Action<string> iniClearCache)
    {
        // Refuses to write while hasRunningGame reports a game; Prepare passes a callback that
        // returns false to skip this check before launch.
        if (hasRunningGame()) throw new IOException("游戏正在运行，请关闭游戏后再修改设置。");
        var fileName = Options(instance);
        // Creates the game folder if needed, so the first write to a fresh instance succeeds.
        Directory.CreateDirectory(instance.GameFolder);
        File.WriteAllText(fileName, text);
        // Clears the cache for this path after writing so that later reads see the new text.
        iniClearCache(fileName);
    }

    internal const string ProfileFile = "personal-options.json";

    public static JObject Profile(LocalGameDataStore store)
    {
        var profile = store.ReadJson(ProfileFile);
        // Ensures "values" is an object, so callers can index and assign into it without checks.
        if (profile["values"] is not JObject) profile["values"] = new JObject();
        return profile;
    }

    public static void SaveProfile(LocalGameDataStore store, JObject profile)
    {
        // Every save raises the revision by one, starting at 1 when it is absent; Prepare records
        // it and Capture compares against it to detect edits made while a game ran.
        profile["revision"] = ((long?)profile["revision"] ?? 0) + 1;
        store.WriteJson(ProfileFile, profile);
    }
}

/// <summary>
/// 个人方案的预览、应用、同步恢复与实例设置修改。
/// </summary>
internal sealed class PersonalOptionsManagement
{
    private readonly LocalGameDataStore Store;
    private readonly object Gate;
    /// <summary>
    /// Decides which profile keys take part in previews and applies.
    /// </summary>
    private readonly Func<string, bool> Selected;
    private readonly Func<bool> HasRunningGame;
    private readonly Action<string> IniClearCache;

    public PersonalOptionsManagement(LocalGameDataStore store, object gate, Func<string, bool> selected, Func<bool> hasRunningGame, Action<string> iniClearCache)
    {
        Store = store;
        Gate = gate;
        Selected = selected;
        HasRunningGame = hasRunningGame;
        IniClearCache = iniClearCache;
    }

    public PersonalOptionsPreview Preview(IPersonalOptionsInstance instance)
    {
        lock (Gate)
        {
            var bytes = PersonalOptionsFiles.Read(PersonalOptionsFiles.Options(instance));
            var current = PersonalOptionsRules.Parse(PersonalOptionsRules.Decode(bytes));
            // The hash covers the raw bytes as read, so Apply can reject the preview if the file
            // has changed since.
            var preview = new PersonalOptionsPreview { Hash = LocalGameDataStore.Hash(bytes) };
            foreach (var property in ((JObject)Profile()["values"]).Properties().Where(p => Selected(p.Name)))
            {
                // Instance values are converted to profile form before comparing, so a legacy code
                // or fov fraction equal to the profile value produces no row; a missing key
                // produces a row with a null InstanceValue.
                var value = current.TryGetValue(property.Name, out var text) ? PersonalOptionsRules.CanonicalValue(property.Name, text) : null;
                if (value != property.Value.ToString())
                    preview.Rows.Add(new PersonalOptionsPreviewRow { Key = property.Name, InstanceValue = value, ProfileValue = property.Value.ToString() });
            }
            return preview;
        }
    }

    /// <summary>预览之后文件被改动时拒绝。</summary>
    public int Apply(IPersonalOptionsInstance instance, PersonalOptionsPreview preview)
    {
        lock (Gate)
        {
            var bytes = PersonalOptionsFiles.Read(PersonalOptionsFiles.Options(instance));
            if (LocalGameDataStore.Hash(bytes) != preview.Hash) throw new IOException("options.txt 已被修改，请重新预览。");
            // Only keys that differed at preview time are written.
            var keys = preview.Rows.Select(row => row.Key).ToHashSet(StringComparer.Ordinal);
            var text = PersonalOptionsRules.MergeText(PersonalOptionsRules.Decode(bytes), (JObject)Profile()["values"], PersonalOptionsRules.Modern(instance), keys, Selected, true);
            PersonalOptionsFiles.Write(instance, text, HasRunningGame, IniClearCache);
            // Counts preview rows, including any that Selected now filters out.
            return keys.Count;
        }
    }

    /// <summary>writeBack 为 true 时把实例的值写回个人方案，否则把个人方案应用到实例。</summary>
    public void Transfer(IPersonalOptionsInstance instance, PersonalOptionsPreview preview, bool writeBack)
    {
        lock (Gate)
        {
            if (!writeBack)
            {
                // Apply takes Gate again; the lock is re-entrant for the same thread, so the
                // nested call does not block.
                Apply(instance, preview);
                return;
            }
            // Write-back reads the file afresh without the preview hash check and copies only keys
            // listed in the preview; a row whose key is gone from the file leaves the profile
            // value as it was.
            var current = PersonalOptionsRules.Parse(PersonalOptionsRules.Decode(PersonalOptionsFiles.Read(PersonalOptionsFiles.Options(instance))));
            var profile = Profile();
            foreach (var row in preview.Rows)
                if (current.TryGetValue(row.Key, out var value)) profile["values"][row.Key] = PersonalOptionsRules.CanonicalValue(row.Key, value);
            PersonalOptionsFiles.SaveProfile(Store, profile);
        }
    }

    public void EditInstanceValues(IPersonalOptionsInstance instance, IEnumerable<PersonalOptionEdit> edits)
    {
        lock (Gate)
        {
            var text = PersonalOptionsRules.Decode(PersonalOptionsFiles.Read(PersonalOptionsFiles.Options(instance)));
            // ToDictionary throws on duplicate keys; values are written verbatim, with no binding
            // or fov conversion.
            var changes = edits.ToDictionary(edit => edit.Key, edit => edit.Value, StringComparer.Ordinal);
            PersonalOptionsFiles.Write(instance, PersonalOptionsRules.SetValues(text, changes), HasRunningGame, IniClearCache);
        }
    }

    /// <summary>保存的个人方案，含 "values" 对象；从不返回 null。</summary>
    public JObject Profile()
    {
        // Reads from the store on every call; nothing is cached here.
        lock (Gate) return PersonalOptionsFiles.Profile(Store);
    }
}

/// <summary>
/// 启动前合并个人方案、游戏退出后捕获修改，以及导入与会话恢复。
/// </summary>
internal sealed class PersonalOptionsFlow
{
    private readonly LocalGameDataStore Store;
    private readonly object Gate;
    private readonly Func<bool> HasRunningGame;
    /// <summary>
    /// Maps a stored VersionPath back to an instance so Capture can pause sync for it.
    /// </summary>
    private readonly Func<string, IPersonalOptionsInstance> AdaptVersionPath;
    private readonly Func<string, bool> Selected;
    private readonly Action<string> IniClearCache;
    /// <summary>
    /// Compares game folders in HasActiveSession.
    /// </summary>
    private readonly Func<string, string, bool> SamePath;
    private readonly Action<Exception, string> Warn;
    /// <summary>
    /// Builds each session object, both in Prepare and when reading the session file.
    /// </summary>
    private readonly Func<PersonalOptionsSessionData> SessionFactory;
    /// <summary>
    /// When null, every instance is accepted.
    /// </summary>
    private readonly Func<IPersonalOptionsInstance, bool>? Compatible;
    private readonly bool PreserveFriendPacks;
    private readonly Action<IPersonalOptionsInstance> PauseSync;

    public PersonalOptionsFlow(LocalGameDataStore store, object gate, Func<bool> hasRunningGame, Func<string, IPersonalOptionsInstance> adaptVersionPath,
        Func<string, bool> selected, Action<string> iniClearCache, Func<string, string, bool> samePath, Action<Exception, string> warn,
        Func<PersonalOptionsSessionData> sessionFactory, Func<IPersonalOptionsInstance, bool>? compatible, bool preserveFriendPacks, Action<IPersonalOptionsInstance> pauseSync)
    {
        Store = store;
        Gate = gate;
        HasRunningGame = hasRunningGame;
        AdaptVersionPath = adaptVersionPath;
        Selected = selected;
        IniClearCache = iniClearCache;
        SamePath = samePath;
        Warn = warn;
        SessionFactory = sessionFactory;
        Compatible = compatible;
        PreserveFriendPacks = preserveFriendPacks;
        PauseSync = pauseSync;
    }

    /// <summary>
    /// Lists the games launched with sync, so their sessions can still be finished after the
    /// launcher restarts.
    /// </summary>
    private const string SessionFile = "personal-options-sessions.json";

    /// <summary>
    /// Sync needs an instance that is marked for sync, is valid, is accepted by Compatible, and a
    /// profile with at least one value.
    /// </summary>
    public bool Enabled(IPersonalOptionsInstance instance) =>
        instance is not null && instance.SyncEnabled && instance.VersionValid && (Compatible?.Invoke(instance) ?? true) && HasProfile();

    public bool HasProfile()
    {
        lock (Gate) return ((JObject)PersonalOptionsFiles.Profile(Store)["values"]).Count > 0;
    }

    public void ImportFrom(IPersonalOptionsInstance instance) => ImportFrom(instance, Selected, null);

    public void ImportFrom(IPersonalOptionsInstance instance, Func<string, bool> filter, string? name)
    {
        // A null instance is ignored. Only catalog keys that pass the filter are copied, in
        // profile form; the optional name is stored too, and saving raises the revision.
        if (instance is null) return;
        lock (Gate)
        {
            var profile = PersonalOptionsFiles.Profile(Store);
            var text = PersonalOptionsRules.Decode(PersonalOptionsFiles.Read(PersonalOptionsFiles.Options(instance)));
            foreach (var (key, value) in PersonalOptionsRules.Parse(text))
                if (PersonalOptionsCatalog.Contains(key) && filter(key)) profile["values"][key] = PersonalOptionsRules.CanonicalValue(key, value);
            if (name is not null) profile["name"] = name;
            PersonalOptionsFiles.SaveProfile(Store, profile);
        }
    }

    public PersonalOptionsSessionData Prepare(IPersonalOptionsInstance instance)
    {
        // Returns null when sync is not enabled; Track and Finish ignore a null session.
        if (!Enabled(instance)) return null;
        lock (Gate)
        {
            var modern = PersonalOptionsRules.Modern(instance);
            var profile = PersonalOptionsFiles.Profile(Store);
            var fileName = PersonalOptionsFiles.Options(instance);
            var text = PersonalOptionsRules.Decode(PersonalOptionsFiles.Read(fileName));
            // Offers every catalog key; MergeText then narrows them by Selected.
            var keys = PersonalOptionsCatalog.Items.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            var merged = PersonalOptionsRules.MergeText(text, (JObject)profile["values"], modern, keys, Selected, true);
            // The file is rewritten only when the merge changed it; the running-game check is
            // bypassed because the game has not started yet.
            if (merged != text) PersonalOptionsFiles.Write(instance, merged, () => false, IniClearCache);
            var session = SessionFactory();
            session.VersionPath = instance.VersionPath;
            session.GameFolder = instance.GameFolder;
            // Hash of the merged text encoded as UTF-8, which Capture later compares with the
            // file's bytes to tell whether the game changed anything.
            session.Hash = LocalGameDataStore.Hash(Encoding.UTF8.GetBytes(merged));
            // Revision at launch; Capture treats any later revision as an edit made elsewhere.
            session.Revision = (long?)profile["revision"] ?? 0;
            return session;
        }
    }

    public void Track(PersonalOptionsSessionData session, Process game)
    {
        if (session is null) return;
        // The process id and UTC start ticks are stored together so ProcessMatches can be given
        // both.
        session.ProcessId = game.Id;
        session.StartedUtc = game.StartTime.ToUniversalTime().Ticks;
        // Appended to the persisted list so RecoverExitedSessions can finish it later.
        lock (Gate) WriteSessions(ReadSessions().Append(session));
    }

    public void CaptureEditedBinding(IPersonalOptionsInstance instance, string key, string value)
    {
        // Ignores keys outside the catalog; the value is normalised, so a numeric code is stored
        // as its key name.
        if (!PersonalOptionsCatalog.Contains(key)) return;
        lock (Gate)
        {
            var profile = PersonalOptionsFiles.Profile(Store);
            profile["values"][key] = PersonalOptionsRules.NormalizeBinding(value);
            PersonalOptionsFiles.SaveProfile(Store, profile);
        }
    }

    public void Finish(PersonalOptionsSessionData session)
    {
        if (session is null) return;
        lock (Gate)
        {
            // The session is removed from the file before capturing, so an exception from Capture
            // still leaves it removed.
            WriteSessions(ReadSessions().Where(item => !Same(item, session)));
            Capture(session);
        }
    }

    /// <summary>存回游戏改动的选中项；期间方案已在别处改动时改为暂停同步。</summary>
    public void Capture(PersonalOptionsSessionData session)
    {
        lock (Gate)
        {
            var bytes = PersonalOptionsFiles.Read(Path.Combine(session.GameFolder, "options.txt"));
            // A hash matching the launch hash means the game left options.txt as merged, so
            // nothing is saved.
            if (LocalGameDataStore.Hash(bytes) == session.Hash) return;
            var profile = PersonalOptionsFiles.Profile(Store);
            // A different revision means the profile was saved elsewhere during the session; sync
            // is paused for the instance and the game's changes are not saved.
            if (((long?)profile["revision"] ?? 0) != session.Revision)
            {
                PauseSync(AdaptVersionPath(session.VersionPath));
                return;
            }
            foreach (var (key, value) in PersonalOptionsRules.Parse(PersonalOptionsRules.Decode(bytes)))
                if (Selected(key)) profile["values"][key] = PersonalOptionsRules.CanonicalValue(key, value);
            PersonalOptionsFiles.SaveProfile(Store, profile);
            // The session's hash and revision advance to the saved state, so calling Capture again
            // without new changes does nothing.
            session.Hash = LocalGameDataStore.Hash(bytes);
            session.Revision = (long)profile["revision"];
        }
    }

    public void RecoverExitedSessions()
    {
        lock (Gate)
        {
            // Sessions whose process no longer matches are treated as exited; the list is read
            // once up front, so Finish rewriting the file inside the loop does not disturb it.
            foreach (var session in ReadSessions().Where(item => !LocalGameDataStore.ProcessMatches(item.ProcessId, item.StartedUtc)))
            {
                // Each session is finished on its own; a failure is reported through Warn and the
                // remaining sessions continue.
                try { Finish(session); }
                catch (Exception ex) { Warn(ex, "恢复个人设置同步会话失败"); }
            }
        }
    }

    public bool HasActiveSession(string gameFolder)
    {
        // A folder counts as active only while a recorded session for it still matches a live
        // process.
        lock (Gate) return ReadSessions().Any(item => SamePath(item.GameFolder, gameFolder) && LocalGameDataStore.ProcessMatches(item.ProcessId, item.StartedUtc));
    }

    /// <summary>
    /// Identity uses ordinal GameFolder comparison, whereas HasActiveSession uses SamePath.
    /// </summary>
    private static bool Same(PersonalOptionsSessionData first, PersonalOptionsSessionData second) =>
        first.ProcessId == second.ProcessId && first.StartedUtc == second.StartedUtc && first.GameFolder == second.GameFolder;

    /// <summary>
    /// A missing or non-array "sessions" entry reads as an empty list; each entry is populated into
    /// a fresh SessionFactory object.
    /// </summary>
    private List<PersonalOptionsSessionData> ReadSessions() => (Store.ReadJson(SessionFile)["sessions"] as JArray ?? []).Select(item =>
    {
        var session = SessionFactory();
        JsonConvert.PopulateObject(item.ToString(), session);
        return session;
    }).ToList();

    /// <summary>
    /// Replaces the whole file with the given sessions.
    /// </summary>
    private void WriteSessions(IEnumerable<PersonalOptionsSessionData> sessions) =>
        Store.WriteJson(SessionFile, new JObject { ["sessions"] = JArray.FromObject(sessions.ToList()) });
}
