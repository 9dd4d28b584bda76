using System.Diagnostics;

namespace PCLCS;

/// <summary>
/// 一次快速游戏启动的会话记录。
/// </summary>
internal class QuickPlaySessionData
{
    public string VersionPath { get; set; } = "";
    public string GameFolder { get; set; } = "";
    public string Identifier { get; set; } = "";
    public bool SaveBatch { get; set; }
    public int ProcessId { get; set; }
    public long StartedUtc { get; set; }
    public string LogPath { get; set; } = "";
}

/// <summary>
/// 最近游玩的一个世界。
/// </summary>
internal class RecentWorldData
{
    public string VersionPath { get; set; } = "";
    public string GameFolder { get; set; } = "";
    /// <summary>saves 下的世界文件夹名。</summary>
    public string Identifier { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime LastPlayed { get; set; }
}

/// <summary>
/// 快速游戏使用的实例视图。
/// </summary>
internal interface IQuickPlayInstance
{
    string VersionPath { get; }
    string GameFolder { get; }
    bool VersionValid { get; }
    int VanillaMajor { get; }
    bool IsSnapshot { get; }
    DateTime ReleaseTime { get; }
    bool HasSavedIsolation { get; }
    bool IsolationEnabled { get; }
}

internal static class QuickPlayWorldRules
{
    /// <summary>世界文件夹为游戏目录下的 saves\标识；越出 saves 的标识由 ensureWithin 拒绝。</summary>
    public static string WorldPath(string gameFolder, string identifier, Action<string, string> ensureWithin)
    {
        var saves = Path.Combine(gameFolder, "saves");
        var path = Path.Combine(saves, identifier);
        ensureWithin(saves, path);
        return path;
    }

    /// <summary>移除每个指定的参数及紧随其后的值。</summary>
    public static void RemoveArguments(List<string> args, IEnumerable<string> names)
    {
        var set = new HashSet<string>(names, StringComparer.Ordinal);
        for (var i = args.Count - 1; i >= 0; i--)
        {
            if (!set.Contains(args[i])) continue;
            var count = i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? 2 : 1;
            args.RemoveRange(i, count);
        }
    }
}

/// <summary>
/// 最近世界记录。
/// </summary>
internal sealed class QuickPlayHistory
{
    private readonly LocalGameDataStore Store;
    private readonly object Gate;
    private readonly Func<bool> Enabled;
    private readonly Action<string, string> EnsureWithin;
    private readonly Func<string, string, bool> SamePath;
    private readonly Func<string, bool> AllowsInstance;
    private readonly Action<Exception, string> Warn;
    private readonly Func<RecentWorldData> Factory;

    public QuickPlayHistory(LocalGameDataStore store, object gate, Func<bool> enabled, Action<string, string> ensureWithin, Func<string, string, bool> samePath,
        Func<string, bool> allowsInstance, Action<Exception, string> warn, Func<RecentWorldData> factory)
    {
        Store = store;
        Gate = gate;
        Enabled = enabled;
        EnsureWithin = ensureWithin;
        SamePath = samePath;
        AllowsInstance = allowsInstance;
        Warn = warn;
        Factory = factory;
    }

    public void ReadSessionLog(QuickPlaySessionData session) => throw new NotImplementedException();

    public void Remember(RecentWorldData world) => throw new NotImplementedException();

    public IEnumerable<RecentWorldData> ReadEntries() => throw new NotImplementedException();

    public IEnumerable<RecentWorldData> Recent() => throw new NotImplementedException();
}

/// <summary>
/// 快速游戏的启动参数与游戏进程会话。
/// </summary>
internal sealed class QuickPlayFlow
{
    private readonly QuickPlayHistory History;
    private readonly LocalGameDataStore Store;
    private readonly object Gate;
    private readonly Func<bool> Enabled;
    private readonly Action<string, string> EnsureWithin;
    private readonly Action<Exception, string> Warn;
    private readonly Func<QuickPlaySessionData> SessionFactory;
    private readonly Func<RecentWorldData> WorldFactory;

    public QuickPlayFlow(QuickPlayHistory history, LocalGameDataStore store, object gate, Func<bool> enabled, Action<string, string> ensureWithin,
        Action<Exception, string> warn, Func<QuickPlaySessionData> sessionFactory, Func<RecentWorldData> worldFactory)
    {
        History = history;
        Store = store;
        Gate = gate;
        Enabled = enabled;
        EnsureWithin = ensureWithin;
        Warn = warn;
        SessionFactory = sessionFactory;
        WorldFactory = worldFactory;
    }

    public bool Supported(IQuickPlayInstance instance) => throw new NotImplementedException();

    public QuickPlaySessionData Prepare(IQuickPlayInstance instance, string identifier, List<string> args, bool saveBatch) => throw new NotImplementedException();

    public void Track(QuickPlaySessionData session, Process game) => throw new NotImplementedException();

    public void Finish(QuickPlaySessionData session) => throw new NotImplementedException();

    public void DiscoverExistingWorlds(IQuickPlayInstance instance) => throw new NotImplementedException();

    public void RecoverExitedSessions() => throw new NotImplementedException();

    public bool HasRunningSessions() => throw new NotImplementedException();
}

/// <summary>
/// 快速游戏回调启动器的入口。
/// </summary>
internal sealed class RecentWorldQuickPlayHost<TInstance>
{
    public Func<TInstance, string> VersionPath { get; init; }
    public Func<TInstance, string> GameFolder { get; init; }
    /// <summary>参数为版本目录。</summary>
    public Func<string, bool> AllowsInstance { get; init; }
    public Action<TInstance> Load { get; init; }
    public Func<TInstance, bool> Supported { get; init; }
    /// <summary>(游戏目录, 世界标识) → 世界文件夹。</summary>
    public Func<string, string, string> WorldPath { get; init; }
    public Func<bool> HasRunningGame { get; init; }
    public Action NavigateLaunch { get; init; }
    public Action<TInstance, string> Launch { get; init; }
    public Action<string> HintError { get; init; }
}

/// <summary>
/// 从最近世界直接启动进入该世界。
/// </summary>
internal sealed class RecentWorldQuickPlay<TInstance>(RecentWorldQuickPlayHost<TInstance> host)
{
    private readonly RecentWorldQuickPlayHost<TInstance> Host = host;

    public bool Start(TInstance instance, string identifier) => throw new NotImplementedException();
}
