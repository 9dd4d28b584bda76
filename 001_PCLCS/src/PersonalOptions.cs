using System.Diagnostics;
using System.Text;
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
    public int ProcessId { get; set; }
    public long StartedUtc { get; set; }
}

/// <summary>
/// 个人方案与实例 options.txt 之间的一项差异。
/// </summary>
internal sealed class PersonalOptionsPreviewRow
{
    public string Key { get; set; } = "";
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

    public static IReadOnlyList<Item> Items => throw new NotImplementedException();

    public static bool Contains(string key) => Items.Any(item => item.Key == key);
}

/// <summary>
/// options.txt 的解析、合并与按键名转换规则。
/// </summary>
internal static class PersonalOptionsRules
{
    public static string CanonicalKey(string key) => throw new NotImplementedException();

    public static bool VanillaBinding(string key) => throw new NotImplementedException();

    public static bool IsMouseKey(string key) => throw new NotImplementedException();

    public static bool IsViewKey(string key) => throw new NotImplementedException();

    public static bool IsAccessibilityKey(string key) => throw new NotImplementedException();

    /// <summary>把 options.txt 的每行“键:值”读为字典，后出现的同名键覆盖前者。</summary>
    public static Dictionary<string, string> Parse(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
        {
            var index = line.IndexOf(':');
            if (index > 0) result[line[..index]] = line[(index + 1)..].TrimEnd('\r');
        }
        return result;
    }

    public static string Decode(byte[] bytes) => throw new NotImplementedException();

    public static string CanonicalValue(string key, string value) => throw new NotImplementedException();

    public static string ForVersion(string key, string value, bool isModern) => throw new NotImplementedException();

    public static string MergeText(string text, JObject values, bool isModern, ISet<string> keys, Func<string, bool> selected, bool fovDegrees) => throw new NotImplementedException();

    public static string NormalizeBinding(string value) => throw new NotImplementedException();

    public static string BindingForVersion(string value, bool isModern) => throw new NotImplementedException();

    /// <summary>旧版本 options.txt 中的数字按键码 → 按键名。</summary>
    public static Dictionary<int, string> CreateLegacyKeys() => throw new NotImplementedException();
}

internal static class PersonalOptionsFiles
{
    public static byte[] Read(string fileName) => throw new NotImplementedException();
}

/// <summary>
/// 个人方案的预览、应用、同步恢复与实例设置修改。
/// </summary>
internal sealed class PersonalOptionsManagement
{
    private readonly LocalGameDataStore Store;
    private readonly object Gate;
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

    public PersonalOptionsPreview Preview(IPersonalOptionsInstance instance) => throw new NotImplementedException();

    public int Apply(IPersonalOptionsInstance instance, PersonalOptionsPreview preview) => throw new NotImplementedException();

    public void Transfer(IPersonalOptionsInstance instance, PersonalOptionsPreview preview, bool writeBack) => throw new NotImplementedException();

    public void EditInstanceValues(IPersonalOptionsInstance instance, IEnumerable<PersonalOptionEdit> edits) => throw new NotImplementedException();

    /// <summary>保存的个人方案，含 "values" 对象；从不返回 null。</summary>
    public JObject Profile() => throw new NotImplementedException();
}

/// <summary>
/// 启动前合并个人方案、游戏退出后捕获修改，以及导入与会话恢复。
/// </summary>
internal sealed class PersonalOptionsFlow
{
    private readonly LocalGameDataStore Store;
    private readonly object Gate;
    private readonly Func<bool> HasRunningGame;
    private readonly Func<string, IPersonalOptionsInstance> AdaptVersionPath;
    private readonly Func<string, bool> Selected;
    private readonly Action<string> IniClearCache;
    private readonly Func<string, string, bool> SamePath;
    private readonly Action<Exception, string> Warn;
    private readonly Func<PersonalOptionsSessionData> SessionFactory;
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

    public bool Enabled(IPersonalOptionsInstance instance) => throw new NotImplementedException();

    /// <summary>1.13 起按键使用名称而非数字码。</summary>
    public bool Modern(IPersonalOptionsInstance instance) => instance.VanillaMajor >= 13;

    public bool HasProfile() => throw new NotImplementedException();

    public void ImportFrom(IPersonalOptionsInstance instance) => ImportFrom(instance, Selected, null);

    public void ImportFrom(IPersonalOptionsInstance instance, Func<string, bool> filter, string? name) => throw new NotImplementedException();

    public PersonalOptionsSessionData Prepare(IPersonalOptionsInstance instance, Func<int?> worldVersion) => throw new NotImplementedException();

    public void Track(PersonalOptionsSessionData session, Process game) => throw new NotImplementedException();

    public void CaptureEditedBinding(IPersonalOptionsInstance instance, string key, string value) => throw new NotImplementedException();

    public void Finish(PersonalOptionsSessionData session) => throw new NotImplementedException();

    public void Capture(PersonalOptionsSessionData session) => throw new NotImplementedException();

    public void RecoverExitedSessions() => throw new NotImplementedException();

    public bool HasActiveSession(string gameFolder) => throw new NotImplementedException();
}
