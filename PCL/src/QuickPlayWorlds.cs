/*
 * Connects the launcher's instances and settings to quick-play world services. HistoryService
 * keeps the recent-world list, FlowService handles per-launch sessions and world discovery, and
 * LaunchService starts a chosen world. History and flow share LocalGameData's store and gate, and
 * both read the LaunchRecentWorlds switch. FlowService receives HistoryService, and static
 * initializers run in text order, so HistoryService must stay declared above FlowService or the
 * flow would receive null. LaunchService, declared last, reaches the public Supported and
 * WorldPath methods as method groups.
 */
using MeloongCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCLCS;
using System.Diagnostics;
using static PCL.ModMinecraft;
using static PCL.ModModpackMode;

namespace PCL;

internal class QuickPlaySession : QuickPlaySessionData;

internal class RecentWorld : RecentWorldData;

internal static class QuickPlayWorlds
{
    internal static bool Supported(McInstance Instance) => FlowService.Supported(Adapt(Instance));

    /// <summary>
    /// The world path is built from the game folder and identifier, with
    /// InstanceResourceStore.EnsureWithin applied to the root and world.
    /// </summary>
    internal static string WorldPath(string GameFolder, string Identifier)
        => QuickPlayWorldRules.WorldPath(GameFolder, Identifier, (Root, World) => InstanceResourceStore.EnsureWithin(Root, World, false));

    internal static bool Start(McInstance Instance, string Identifier) => LaunchService.Start(Instance, Identifier);

    /// <summary>
    /// The cast holds because FlowService creates its sessions with the () =&gt; new
    /// QuickPlaySession() factory.
    /// </summary>
    internal static QuickPlaySession Prepare(McInstance Instance, string Identifier, List<string> Arguments, bool SaveBatch)
        => (QuickPlaySession)FlowService.Prepare(Adapt(Instance), Identifier, Arguments, SaveBatch);

    private static void RemoveArguments(List<string> Arguments, IEnumerable<string> Names)
        => QuickPlayWorldRules.RemoveArguments(Arguments, Names);

    internal static void Track(QuickPlaySession Session, Process Game) => FlowService.Track(Session, Game);

    internal static void Finish(QuickPlaySession Session) => FlowService.Finish(Session);

    private static void ReadSessionLog(QuickPlaySession Session) => HistoryService.ReadSessionLog(Session);

    internal static void Remember(RecentWorld World) => HistoryService.Remember(World);

    internal static void DiscoverExistingWorlds(McInstance Instance) => FlowService.DiscoverExistingWorlds(Adapt(Instance));

    private static readonly QuickPlayHistory HistoryService = new(LocalGameData.Service, LocalGameData.Gate,
        () => Settings.Get<bool>("LaunchRecentWorlds"), (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName, false),
        (First, Second) => PathUtils.IsSame(First, Second), VersionPath => AllowsInstance(VersionPath), (ErrorValue, Message) => Logger.Warn(ErrorValue, Message), () => new RecentWorld());

    /// <summary>
    /// Cast&lt;RecentWorld&gt; holds because the history builds its entries with the () =&gt; new
    /// RecentWorld() factory it was given.
    /// </summary>
    private static List<RecentWorld> ReadEntries() => HistoryService.ReadEntries().Cast<RecentWorld>().ToList();

    internal static List<RecentWorld> Recent() => HistoryService.Recent().Cast<RecentWorld>().ToList();

    internal static void RecoverExitedSessions() => FlowService.RecoverExitedSessions();

    /// <summary>
    /// The new value is ignored; the handler only refreshes the recent-world list on the UI thread.
    /// </summary>
    internal static void OnEnabledChanged(object Value) => ModBase.RunInUi(FormMain.RefreshRecentWorlds, false);

    internal static bool HasRunningSessions() => FlowService.HasRunningSessions();

    private static IQuickPlayInstance Adapt(McInstance Instance) => Instance is null ? null : new QuickPlayInstance(Instance);

    /// <summary>
    /// Adapter for the flow. HasSavedIsolation reports whether the isolation setting was saved for
    /// this instance, and IsolationEnabled reads its effective value.
    /// </summary>
    private sealed class QuickPlayInstance(McInstance Instance) : IQuickPlayInstance
    {
        private readonly McInstance Owner = Instance;
        public string VersionPath => Owner.PathVersion;
        public string GameFolder => Owner.PathIndie;
        public bool VersionValid => Owner.Version.Valid;
        public int VanillaMajor => Owner.Version.Vanilla.Major;
        public bool IsSnapshot => Owner.Version.IsSnapshot;
        public DateTime ReleaseTime => Owner.ReleaseTime;
        public bool HasSavedIsolation => Settings.HasSaved("VersionArgumentIndieV2", Owner);
        public bool IsolationEnabled => Settings.Get<bool>("VersionArgumentIndieV2", Owner);
    }

    private static readonly QuickPlayFlow FlowService = new(HistoryService, LocalGameData.Service, LocalGameData.Gate,
        () => Settings.Get<bool>("LaunchRecentWorlds"), (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName, false),
        (ErrorValue, Message) => Logger.Warn(ErrorValue, Message), () => new QuickPlaySession(), () => new RecentWorld());

    /// <summary>
    /// The host supplies every launcher action as a delegate. Launch starts the instance with an
    /// empty server address and the world identifier as QuickPlayWorld, and errors appear as red
    /// hints.
    /// </summary>
    private static readonly RecentWorldQuickPlay<McInstance> LaunchService = new(new RecentWorldQuickPlayHost<McInstance>
    {
        VersionPath = Value => Value.PathVersion,
        GameFolder = Value => Value.PathIndie,
        AllowsInstance = Value => AllowsInstance(Value),
        Load = Value => Value.Load(),
        Supported = Supported,
        WorldPath = WorldPath,
        HasRunningGame = () => ModWatcher.HasRunningMinecraft,
        NavigateLaunch = () => ModMain.FrmMain.PageChange(FormMain.PageType.Launch),
        Launch = (Value, Identifier) => ModLaunch.McLaunchStart(new ModLaunch.McLaunchOptions { Instance = Value, ServerIp = "", QuickPlayWorld = Identifier }),
        HintError = Message => ModMain.Hint(Message, ModMain.HintType.Red)
    });
}
