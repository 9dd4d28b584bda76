using System.Net.Http;
using System.Text;
using MeloongCore;
using Xunit;
using static PCL.ModMinecraft;

namespace PCL.Tests;

/// <summary>Launches through ModLaunch.McLaunchStart; the stand-in game (stubs/GameStandIn) is the instances' pinned Java.</summary>
/// <remarks>
/// In the LocalGameData collection: own personal-options, quick-play and backup data. Work posted to the UI thread is dropped
/// (WPF does not load here); the crash result dialog (MyMsgBox) fails here, so the analysis is followed up to it through the log.
/// </remarks>
[Collection("LocalGameData")]
public class LaunchTests : IDisposable
{
    static readonly string StandIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "GameStandIn", "runtime", "java"));
    /// <summary>
    /// Root serves as the game folder (versions, libraries, mods, saves) and as the parent of the
    /// redirected data and backup roots. The old roots are kept for Dispose.
    /// </summary>
    readonly string Root = TestFiles.Temp(), OldData = LocalGameData.TestRoot, OldBackups = WorldBackups.TestRoot;
    readonly (SynchronizationContext?, Thread?) OldUi = (ModBase.UiContext, ModBase.UiThread);
    /// <summary>
    /// The log file is shared across tests, so its length at construction marks where this test's
    /// lines begin.
    /// </summary>
    readonly long LogStart = File.Exists(Logger.LogFile) ? new FileInfo(Logger.LogFile).Length : 0;

    /// <summary>
    /// Swallows every posted callback, so UI work queued during a launch never runs.
    /// </summary>
    sealed class DropPosts : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    /// <summary>
    /// Decodes only the bytes appended since construction, so a check cannot match an earlier
    /// test's lines.
    /// </summary>
    string Log() => Encoding.UTF8.GetString(File.ReadAllBytes(Logger.LogFile)[(int)LogStart..]);

    public LaunchTests()
    {
        (LocalGameData.TestRoot, WorldBackups.TestRoot) = (Path.Combine(Root, "data"), Path.Combine(Root, "backups"));
        (ModBase.UiContext, ModBase.UiThread) = (new DropPosts(), new(() => { }));
        // This name is what ${auth_player_name} becomes, as the expected --username Steve shows.
        Settings.Set("LoginLegacyName", "Steve");
    }

    public void Dispose()
    {
        (LocalGameData.TestRoot, WorldBackups.TestRoot) = (OldData, OldBackups);
        (ModBase.UiContext, ModBase.UiThread) = OldUi;
        // Environment variables are process-wide and would change the next launch if left set.
        foreach (var Name in new[] { "STANDIN_OPTIONS", "STANDIN_CRASH", "STANDIN_EXIT" }) Environment.SetEnvironmentVariable(Name, null);
    }

    McInstance Instance(string Id, string Json)
    {
        // Uses the full path, because the command line is compared against absolute paths built
        // from Root.
        var Folder = Directory.CreateDirectory(Path.Combine(Root, "versions", Id)).FullName;
        File.WriteAllText(Path.Combine(Folder, Id + ".json"), Json);
        var Result = new McInstance(Folder);
        Settings.Set("VersionArgumentJavaSelect", StandIn, Result);
        return Result;
    }

    /// <summary>
    /// The json uses single quotes and bare keys. The --demo entry has an empty rules list and must
    /// not reach the command line, since the expected line has no --demo.
    /// </summary>
    McInstance Vanilla() => Instance("1.20.1", "{id:'1.20.1',mainClass:'net.minecraft.client.main.Main',assetIndex:{id:'5'},libraries:[{name:'com.mojang:brigadier:1.1.8'}]," +
        "arguments:{game:['--username','${auth_player_name}','--gameDir','${game_directory}','--assetIndex','${assets_index_name}',{rules:[],value:'--demo'}]}}");

    /// <summary>
    /// Reads the shared watcher list under its lock and takes the last watcher for the instance,
    /// the one from the latest launch.
    /// </summary>
    static ModWatcher.Watcher Watcher(McInstance Target) { lock (ModWatcher.McWatcherList) return ModWatcher.McWatcherList.Last(Item => Item.Instance == Target); }

    /// <summary>Launches, waits for the loader and then for Done (the last step of the exit that the test looks at); gives the game's command line.</summary>
    string[] Launch(McInstance Target, Func<bool> Done, string? World = null)
    {
        ModLaunch.McLaunchStart(new() { Instance = Target, QuickPlayWorld = World });
        // The loader finishing does not mean the exit was handled, so the wait that follows polls
        // for that.
        ModLaunch.McLaunchLoader.WaitForExit(StartIfNeeded: false);
        // Waits up to 20 seconds for the effect; timing out fails the test.
        Assert.True(SpinWait.SpinUntil(Done, 20000));
        return File.ReadAllLines(Path.Combine(Target.PathIndie, "standin-command.txt"));
    }

    [Fact]
    public void ModdedLaunchCarriesClassPathMainClassGameFolderAndPersonalOptions()
    {
        Vanilla();
        // Inherits from the vanilla instance and adds only its loader library and main class, with
        // no game arguments of its own.
        var Fabric = Instance("fabric", "{id:'fabric',inheritsFrom:'1.20.1',mainClass:'net.fabricmc.loader.impl.launch.knot.KnotClient'," +
            "libraries:[{name:'net.fabricmc:fabric-loader:0.15.7'}],arguments:{game:[]}}");
        var Mods = Directory.CreateDirectory(Path.Combine(Root, "mods")).FullName;
        // a.jar requires b, which is not installed.
        File.WriteAllBytes(Path.Combine(Mods, "a.jar"), TestFiles.Fabric("a", "1.0", """{"b":"*"}"""));
        // The missing b was accepted before, so the dependency check does not ask (its MyMsgBox needs WPF).
        LaunchDependencyCheck.Accept(Mods, ModDependencyInspector.Inspect(Mods, ModDependencyInspector.ContextForInstance(Fabric)));
        Settings.Set("LaunchPersonalOptionsSync", true);
        Settings.Set("LaunchPersonalOptionsKeys", true);
        // The profile's jump is g, so Prepare must write g into options.txt before the game
        // starts.
        PersonalGameSettings.CaptureEditedBinding(Fabric, "key_key.jump", "key.keyboard.g");
        Environment.SetEnvironmentVariable("STANDIN_OPTIONS", "key_key.jump:key.keyboard.k");

        // The game's own change to options.txt is taken back into the profile when it exits.
        var Line = Launch(Fabric, () => (string)PersonalGameSettings.Management.Profile()["values"]["key_key.jump"] == "key.keyboard.k");

        // Builds a Maven-layout path under Root/libraries.
        string Lib(params string[] Parts) => Path.Combine([Root, "libraries", .. Parts]);
        // The loader jar comes first, then the inherited brigadier library, then the base
        // version's jar. Fabric's main class replaces vanilla's, and the game arguments come from
        // the base. --gameDir is Root, the shared game folder.
        Assert.Equal(["-cp", string.Join(Path.PathSeparator, Lib("net", "fabricmc", "fabric-loader", "0.15.7", "fabric-loader-0.15.7.jar"),
            Lib("com", "mojang", "brigadier", "1.1.8", "brigadier-1.1.8.jar"), Path.Combine(Root, "versions", "1.20.1", "1.20.1.jar")),
            "net.fabricmc.loader.impl.launch.knot.KnotClient", "--username", "Steve", "--gameDir", Root, "--assetIndex", "5"], Line);
        // Prepare's g is written at the top of options.txt in Root.
        Assert.StartsWith("key_key.jump:key.keyboard.g\n", File.ReadAllText(Path.Combine(Root, "options.txt")));
        Assert.Equal(ModWatcher.Watcher.MinecraftState.Ended, Watcher(Fabric).State);
        // After a normal exit the watcher reads Ended, and no running game is left.
        Assert.False(ModWatcher.HasRunningMinecraft);
    }

    [Fact]
    public void QuickPlayLaunchCarriesTheWorldAndRemembersIt()
    {
        Directory.CreateDirectory(Path.Combine(Root, "saves", "W"));
        Settings.Set("LaunchRecentWorlds", true);
        // Recent() needs ModModpackMode.AllowsInstance (WPF): the history file is read instead.
        var Line = Launch(Vanilla(), () => LocalGameData.ReadJson("recent-worlds.json")?["worlds"]?.Any(World => (string)World["Identifier"] == "W") == true, "W");
        // Takes the quick play pair and the --quickPlayPath flag. The slice stops before the last
        // argument, the log path, which changes from run to run.
        Assert.Equal(["--quickPlaySingleplayer", "W", "--quickPlayPath"], Line[^4..^1]);
    }

    [Fact]
    public void NormalExitTakesTheAutomaticWorldBackup()
    {
        // A world with level.dat gives the automatic backup something to save.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "saves", "W")).FullName, "level.dat"), "");
        var Game = Vanilla();
        Launch(Game, () => WorldBackups.Points(Root).Count > 0);
        // Exactly one point exists, and its reason is the text used for backups taken after the
        // game exits.
        Assert.Equal("游戏退出后自动备份", (string)Assert.Single(WorldBackups.Points(Root))["reason"]);
        Assert.Equal(ModWatcher.Watcher.MinecraftState.Ended, Watcher(Game).State);
    }

    [Fact]
    public void CrashExitRunsTheCrashAnalysis()
    {
        // Exit code 1 makes the watcher record a crash.
        Environment.SetEnvironmentVariable("STANDIN_EXIT", "1");
        // The crash text embeds Root, so this run's collected copy can be told apart from others.
        Environment.SetEnvironmentVariable("STANDIN_CRASH", "java.lang.OutOfMemoryError: " + Root);
        var Game = Vanilla();
        // The analysis ends with its result dialog, which needs WPF: here that last step fails and is logged.
        Launch(Game, () => Log().Contains("at PCL.CrashAnalyzer.Output"));
        Assert.Equal(ModWatcher.Watcher.MinecraftState.Crashed, Watcher(Game).State);
        // Copies from earlier runs may also exist under TaskTemp, so any copy that contains Root
        // passes.
        var Collected = Directory.GetFiles(Path.Combine(ModBase.PathTemp, "TaskTemp"), "crash-standin.txt", SearchOption.AllDirectories);
        Assert.Contains(Collected, Copy => File.ReadAllText(Copy).Contains(Root));
    }

    sealed class NoRuntimes : HttpMessageHandler
    {
        /// <summary>
        /// Every runtime request gets an empty JSON object, so no Java can be downloaded.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token) =>
            Task.FromResult(new HttpResponseMessage { Content = new StringContent("{}") });
    }

    [Fact]
    public void LaunchIsRefusedWhenNoJavaFits()
    {
        // Both are process-wide and are restored in finally, even when an assertion fails.
        var (OldList, OldTransport) = (Configs.JavaList.Value, ModNet.Transport);
        Configs.JavaList.Value = [new Java { JavaExePath = StandIn, Version = new(21, 0), Architecture = "x86_64" }];
        ModNet.Transport = new NoRuntimes();
        try
        {
            var Forge = Instance("forge", "{id:'1.12.2',releaseTime:'2017-09-18T00:00:00+00:00',libraries:[{name:'net.minecraftforge:forge:1.12.2-14.23.5'}]}");
            // Clears the pinned Java so that selection is automatic, and the log shows Java 8 is
            // then required.
            Settings.Set("VersionArgumentJavaSelect", "", Forge);
            ModLaunch.McLaunchStart(new() { Instance = Forge });
            // The refusal ends the loader as cancelled.
            Assert.Throws<OperationCanceledException>(() => ModLaunch.McLaunchLoader.WaitForExit(StartIfNeeded: false));
            Assert.Contains("未找到满足要求（Java 8）的 Java", Log());
            Assert.False(File.Exists(Path.Combine(Root, "standin-command.txt")));
        }
        finally { (Configs.JavaList.Value, ModNet.Transport) = (OldList, OldTransport); }
    }
}
