/*
 * Launches the game straight into a singleplayer world and keeps a list of recently played worlds.
 * QuickPlayFlow.Prepare rewrites the launch arguments and builds a session. Track then stores that
 * session, with the game's process id and start time, in a JSON file in LocalGameDataStore.
 * Finish, called directly or through RecoverExitedSessions once the process no longer matches,
 * drops the session, remembers the world in QuickPlayHistory and reads the log the game wrote.
 * History and flow both take a caller-supplied lock object for their read-modify-write of the
 * store files. RecentWorldQuickPlay checks an instance through host callbacks before navigating
 * and launching.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// 一次快速游戏启动的会话记录。
/// </summary>
internal class QuickPlaySessionData
{
    public string VersionPath { get; set; } = "";
    public string GameFolder { get; set; } = "";
    public string Identifier { get; set; } = "";
    /// <summary>
    /// When true, Prepare asks the game for no log and Finish records no recent world for this
    /// session.
    /// </summary>
    public bool SaveBatch { get; set; }
    /// <summary>
    /// Filled by Track; Finish removes a stored session only when both ProcessId and StartedUtc
    /// match, so a reused process id with another start time is a different session.
    /// </summary>
    public int ProcessId { get; set; }
    /// <summary>
    /// UTC ticks of Process.StartTime, as written by Track.
    /// </summary>
    public long StartedUtc { get; set; }
    /// <summary>
    /// Stays "" when no log was requested (history disabled or SaveBatch), and ReadSessionLog then
    /// returns at once.
    /// </summary>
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
    /// <summary>
    /// Recent sorts by this value, newest first, independent of the stored order.
    /// </summary>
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
        // Checking the combined path rather than the raw identifier also covers a rooted
        // identifier, for which Path.Combine returns the identifier alone.
        var saves = Path.Combine(gameFolder, "saves");
        var path = Path.Combine(saves, identifier);
        ensureWithin(saves, path);
        return path;
    }

    /// <summary>移除每个指定的参数及紧随其后的值。</summary>
    public static void RemoveArguments(List<string> args, IEnumerable<string> names)
    {
        // Names match ordinally, so "--Server" is not removed by "--server".
        var set = new HashSet<string>(names, StringComparer.Ordinal);
        // Walking from the end keeps the indexes still to be visited valid after RemoveRange
        // shortens the list.
        for (var i = args.Count - 1; i >= 0; i--)
        {
            if (!set.Contains(args[i])) continue;
            // A following item is taken as the value unless it starts with "--":
            // ["--server","x","--port","25565","--demo"] with server and port removed leaves
            // ["--demo"], while ["--quickPlayPath","--demo"] loses only the flag.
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
    /// <summary>
    /// Held around every read-modify-write of the history file; ReadEntries locks it again inside
    /// Add, which works because C# monitors are reentrant.
    /// </summary>
    private readonly object Gate;
    private readonly Func<bool> Enabled;
    private readonly Action<string, string> EnsureWithin;
    private readonly Func<string, string, bool> SamePath;
    private readonly Func<string, bool> AllowsInstance;
    private readonly Action<Exception, string> Warn;
    /// <summary>
    /// Creates every RecentWorldData this class builds or populates from JSON, so the caller
    /// decides the concrete type.
    /// </summary>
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

    private const string HistoryFile = "recent-worlds.json";

    /// <summary>记住游戏日志（--quickPlayPath）中的单人世界，然后删除日志。</summary>
    public void ReadSessionLog(QuickPlaySessionData session)
    {
        // The log exists only if the game wrote it, so a missing file is not an error.
        if (session.LogPath == "" || !File.Exists(session.LogPath)) return;
        try
        {
            // The log must lie inside the game folder before it is read or deleted.
            EnsureWithin(session.GameFolder, session.LogPath);
            // Entries whose quickPlayType is not "singleplayer" or whose id is missing or empty
            // are skipped.
            foreach (var item in JArray.Parse(File.ReadAllText(session.LogPath)).OfType<JObject>()
                .Where(item => (string?)item["quickPlayType"] == "singleplayer" && (string?)item["id"] is { Length: > 0 }))
            {
                var world = Factory();
                (world.VersionPath, world.GameFolder, world.Identifier) = (session.VersionPath, session.GameFolder, (string)item["id"]!);
                world.Name = (string?)item["name"] ?? world.Identifier;
                // A missing lastPlayedTime falls back to the local current time.
                world.LastPlayed = (DateTime?)item["lastPlayedTime"] ?? DateTime.Now;
                Remember(world);
            }
            // Reached only after every entry was remembered; any earlier failure (bad JSON, path
            // check) goes to Warn and leaves the file in place.
            File.Delete(session.LogPath);
        }
        catch (Exception ex)
        {
            Warn(ex, "读取快速游戏日志失败：" + session.LogPath);
        }
    }

    /// <summary>
    /// Replaces any entry for the same world and moves it to the front.
    /// </summary>
    public void Remember(RecentWorldData world) => Add(world, true);

    /// <summary>
    /// Identity is Identifier (ordinal) plus SamePath on the game folder; VersionPath does not
    /// count. With replace false an existing entry is left untouched and the file is not rewritten.
    /// Nothing is stored when Enabled returns false.
    /// </summary>
    internal void Add(RecentWorldData world, bool replace)
    {
        if (!Enabled()) return;
        lock (Gate)
        {
            var entries = ReadEntries().ToList();
            var same = entries.FindIndex(item => item.Identifier == world.Identifier && SamePath(item.GameFolder, world.GameFolder));
            if (same >= 0 && !replace) return;
            if (same >= 0) entries.RemoveAt(same);
            entries.Insert(0, world);
            // Only the first 50 entries in list order are written, so the entry at the end drops
            // off once a 51st world is inserted at the front.
            Store.WriteJson(HistoryFile, new JObject { ["worlds"] = JArray.FromObject(entries.Take(50)) });
        }
    }

    /// <summary>
    /// Returns a materialised list so the lock is released before callers enumerate; a missing
    /// "worlds" array gives an empty list. Enabled is not checked here.
    /// </summary>
    public IEnumerable<RecentWorldData> ReadEntries()
    {
        lock (Gate)
            return (Store.ReadJson(HistoryFile)["worlds"] as JArray ?? []).Select(item =>
            {
                var world = Factory();
                JsonConvert.PopulateObject(item.ToString(), world);
                return world;
            }).ToList();
    }

    /// <summary>
    /// An entry is kept when its version path is allowed and its world folder exists; an identifier
    /// that WorldPath rejects by throwing is skipped with a warning instead of failing the whole
    /// list.
    /// </summary>
    public IEnumerable<RecentWorldData> Recent()
    {
        if (!Enabled()) return [];
        return ReadEntries().Where(world =>
        {
            try { return AllowsInstance(world.VersionPath) && Directory.Exists(QuickPlayWorldRules.WorldPath(world.GameFolder, world.Identifier, EnsureWithin)); }
            catch (Exception ex) { Warn(ex, "跳过无效的最近世界：" + world.Identifier); return false; }
        }).OrderByDescending(world => world.LastPlayed).ToList();
    }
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

    private const string SessionFile = "quick-play-sessions.json";
    /// <summary>快速游戏随 23w14a（1.20 的快照）加入。</summary>
    private static readonly DateTime FirstSnapshot = new(2023, 4, 5);

    /// <summary>
    /// Supported when VanillaMajor is 20 or higher, or for a snapshot whose VanillaMajor is 0 and
    /// whose release time is not before FirstSnapshot; VanillaMajor 19 fails, as does a snapshot
    /// with major 0 released earlier.
    /// </summary>
    public bool Supported(IQuickPlayInstance instance) => instance is not null && instance.VersionValid &&
        (instance.VanillaMajor >= 20 || instance.IsSnapshot && instance.VanillaMajor == 0 && instance.ReleaseTime >= FirstSnapshot);

    /// <summary>换成进入该单人世界的参数；记录开启时让游戏写下日志。</summary>
    public QuickPlaySessionData Prepare(IQuickPlayInstance instance, string identifier, List<string> args, bool saveBatch)
    {
        // Strips any earlier quick-play or server target with its value, so the game receives
        // exactly one singleplayer target.
        QuickPlayWorldRules.RemoveArguments(args, ["--quickPlaySingleplayer", "--quickPlayMultiplayer", "--quickPlayRealms", "--quickPlayPath", "--server", "--port"]);
        args.AddRange(["--quickPlaySingleplayer", identifier]);
        var session = SessionFactory();
        (session.VersionPath, session.GameFolder, session.Identifier, session.SaveBatch) = (instance.VersionPath, instance.GameFolder, identifier, saveBatch);
        // A log is requested only when history is enabled and the launch is not a saved batch; the
        // GUID in "N" form gives each launch its own file under the quickPlay folder.
        if (Enabled() && !saveBatch)
        {
            session.LogPath = Path.Combine(instance.GameFolder, "quickPlay", "log-" + Guid.NewGuid().ToString("N") + ".json");
            EnsureWithin(instance.GameFolder, session.LogPath);
            args.AddRange(["--quickPlayPath", session.LogPath]);
        }
        return session;
    }

    public void Track(QuickPlaySessionData session, Process game)
    {
        session.ProcessId = game.Id;
        session.StartedUtc = game.StartTime.ToUniversalTime().Ticks;
        // The read-append-write runs under Gate so a concurrent Track or Finish cannot drop
        // another session.
        lock (Gate) WriteSessions(ReadSessions().Append(session));
    }

    public void Finish(QuickPlaySessionData session)
    {
        // Removes only the entry matching both process id and start time; other running sessions
        // stay.
        lock (Gate) WriteSessions(ReadSessions().Where(item => item.ProcessId != session.ProcessId || item.StartedUtc != session.StartedUtc));
        if (session.SaveBatch) return;
        var world = WorldFactory();
        (world.VersionPath, world.GameFolder, world.Identifier, world.Name, world.LastPlayed) = (session.VersionPath, session.GameFolder, session.Identifier, session.Identifier, DateTime.Now);
        History.Remember(world);
        History.ReadSessionLog(session);
    }

    /// <summary>
    /// Each subfolder of saves holding a level.dat is added with its folder name and last write
    /// time; replace false keeps entries already recorded, including their names and times.
    /// </summary>
    public void DiscoverExistingWorlds(IQuickPlayInstance instance)
    {
        var saves = Path.Combine(instance.GameFolder, "saves");
        if (!Enabled() || !Directory.Exists(saves)) return;
        foreach (var folder in new DirectoryInfo(saves).GetDirectories().Where(folder => File.Exists(Path.Combine(folder.FullName, "level.dat"))))
        {
            var world = WorldFactory();
            (world.VersionPath, world.GameFolder, world.Identifier, world.Name, world.LastPlayed) = (instance.VersionPath, instance.GameFolder, folder.Name, folder.Name, folder.LastWriteTime);
            History.Add(world, false);
        }
    }

    public void RecoverExitedSessions()
    {
        // Works from a snapshot of the sessions; Finish re-reads the file, and a failure in one
        // session is warned and the loop moves on.
        foreach (var session in ReadSessions().Where(item => !LocalGameDataStore.ProcessMatches(item.ProcessId, item.StartedUtc)))
        {
            try { Finish(session); }
            catch (Exception ex) { Warn(ex, "恢复快速游戏会话失败"); }
        }
    }

    /// <summary>
    /// Running means LocalGameDataStore.ProcessMatches accepts the stored process id and start
    /// time.
    /// </summary>
    public bool HasRunningSessions() => ReadSessions().Any(item => LocalGameDataStore.ProcessMatches(item.ProcessId, item.StartedUtc));

    private List<QuickPlaySessionData> ReadSessions()
    {
        lock (Gate)
            return (Store.ReadJson(SessionFile)["sessions"] as JArray ?? []).Select(item =>
            {
                var session = SessionFactory();
                JsonConvert.PopulateObject(item.ToString(), session);
                return session;
            }).ToList();
    }

    /// <summary>
    /// Takes no lock itself; both callers hold Gate. ToList forces the lazy Append or Where before
    /// serialising.
    /// </summary>
    private void WriteSessions(IEnumerable<QuickPlaySessionData> sessions) =>
        Store.WriteJson(SessionFile, new JObject { ["sessions"] = JArray.FromObject(sessions.ToList()) });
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
    /// <summary>
    /// Checked last in Start, after the instance, version and world checks.
    /// </summary>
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

    /// <summary>
    /// Any failed check throws an IOException whose message goes to HintError, and Start returns
    /// false without navigating. Load runs before Supported and the world check, so those see the
    /// loaded instance. Exceptions from NavigateLaunch or Launch are outside the try and reach the
    /// caller.
    /// </summary>
    public bool Start(TInstance instance, string identifier)
    {
        try
        {
            if (instance is null || !Host.AllowsInstance(Host.VersionPath(instance))) throw new IOException("该实例当前不可用。");
            Host.Load(instance);
            if (!Host.Supported(instance)) throw new IOException("该版本不支持直接进入世界，需要 1.20 或更高版本。");
            if (!Directory.Exists(Host.WorldPath(Host.GameFolder(instance), identifier))) throw new IOException("该世界已不存在。");
            if (Host.HasRunningGame()) throw new IOException("游戏正在运行，请关闭游戏后再试。");
        }
        catch (Exception ex)
        {
            Host.HintError(ex.Message);
            return false;
        }
        Host.NavigateLaunch();
        Host.Launch(instance, identifier);
        return true;
    }
}
