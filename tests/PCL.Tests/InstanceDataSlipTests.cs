/*
 * Tests how instance data carries across isolation settings, clones, world backups, personal game
 * settings, per-instance display types and modpack update progress, all on a temporary game folder
 * built by Instance. Tests write the global LaunchArgumentIndieV2 setting or the static TestRoot
 * fields of WorldBackups and LocalGameData. Dispose therefore resets the setting and puts both
 * roots back after each test.
 */
using System.Reflection;
using MeloongCore;
using PCLCS;
using Xunit;
using static PCL.ModLoader;
using static PCL.ModMinecraft;
using static PCL.Tests.TestFiles;

namespace PCL.Tests;

/// <summary>Slips in instance data; runs alone: it sets the global isolation mode.</summary>
[Collection("LocalGameData")]
public class InstanceDataSlipTests : IDisposable
{
    /// <summary>
    /// Root is a fresh temporary game folder for each test, since xUnit creates one object per
    /// test. The old backup and data roots are read here, before any test replaces them, so Dispose
    /// can restore them.
    /// </summary>
    private readonly string Root = Temp(), OldBackups = WorldBackups.TestRoot, OldData = LocalGameData.TestRoot;

    public void Dispose()
    {
        Settings.Reset("LaunchArgumentIndieV2");
        WorldBackups.TestRoot = OldBackups;
        LocalGameData.TestRoot = OldData;
    }

    /// <summary>
    /// Creates versions/Name holding a minimal JSON with the given id. It also writes a level.dat
    /// under Root/Folder whose text is Name, so reading that file later shows which world was
    /// copied or restored. The default saves/W is the shared saves folder, while a
    /// versions/Name/... folder puts the world inside the version itself.
    /// </summary>
    private McInstance Instance(string Name, string Id = "1.21", string Folder = "saves/W")
    {
        var Version = Path.Combine(Root, "versions", Name);
        Directory.CreateDirectory(Version);
        File.WriteAllText(Path.Combine(Version, Name + ".json"), $"{{\"id\":\"{Id}\",\"type\":\"release\"}}");
        Directory.CreateDirectory(Path.Combine(Root, Folder));
        File.WriteAllText(Path.Combine(Root, Folder, "level.dat"), Name);
        return new McInstance(Version);
    }

    [Fact]
    public void IsolationFollowsTheInstanceSettingThenTheModeByKindForInstancesAndClones()
    {
        Settings.Set("LaunchArgumentIndieV2", 1);
        var Vanilla = Instance("Vanilla");
        // Under mode 1, Vanilla's isolated path is the shared .minecraft path. A clone with
        // CopySaves still carries the world, so the copy's level.dat reads Vanilla.
        var Copy = new McInstance(InstanceCloner.CloneInstance(Vanilla, "VanillaCopy", new() { CopySaves = true }, default).VersionFolder);
        Assert.Equal((Vanilla.PathMinecraft, "Vanilla"), (Vanilla.PathIndie, File.ReadAllText(Path.Combine(Copy.PathIndie, "saves/W/level.dat"))));

        Settings.Set("LaunchArgumentIndieV2", 0);
        var Own = Instance("Own", Folder: "versions/Own/saves/V");
        // Mode 0 alone would not isolate Own, but this per-instance setting does. Own's world
        // therefore lives in its version folder, and Clone (by path and root) must copy it into
        // the clone's isolated folder.
        Settings.Set("VersionArgumentIndieV2", true, Own);
        var OwnCopy = new McInstance(InstanceCloner.Clone(Own.PathVersion, Root, "OwnCopy", new() { CopySaves = true }, default).VersionFolder);
        Assert.Equal("Own", File.ReadAllText(Path.Combine(OwnCopy.PathIndie, "saves/V/level.dat")));
    }

    [Fact]
    public void RestoringTheOldestAutomaticPointThatRetentionKeepsRestoresAndKeepsIt()
    {
        // Backups go under Root/backups, so the test never writes to the shared backup store.
        WorldBackups.TestRoot = Path.Combine(Root, "backups");
        var Level = Path.Combine(Root, "saves/W/level.dat");
        Instance("Old");
        // Oldest is the id of the first capture, which holds the Old world. With retention 2, both
        // captures are kept.
        var Oldest = WorldBackups.CaptureWorld(Root, "W", "自动备份", 2, default);
        File.WriteAllText(Level, "New");
        WorldBackups.CaptureWorld(Root, "W", "自动备份", 2, default);
        // Restoring must write the old level.dat back, and retention (2) must not drop the
        // restored point, so its id is still listed afterwards.
        WorldBackups.Restore(Root, Oldest, 2, default);
        Assert.Equal("Old", File.ReadAllText(Level));
        Assert.Contains(Oldest, WorldBackups.Points(Root).Select(Point => (string)Point["id"]));
    }

    [Fact]
    public void AWeeklySnapshotFromWorldVersion1444GetsKeyNamesFromApplyingAndTheKeybindingPage()
    {
        // A fresh data root keeps imported personal settings from leaking between tests.
        LocalGameData.TestRoot = Temp();
        var Snapshot = Instance("Snap", "23w14a");
        // The jar's version.json supplies the world_version for a snapshot id. The assertions
        // below require this snapshot to be treated as using modern key names.
        Zip(Path.Combine(Snapshot.PathVersion, "Snap.jar"), ("version.json", "{\"world_version\":3329}"));
        var Options = Path.Combine(Snapshot.PathIndie, "options.txt");
        File.WriteAllText(Options, "key_key.jump:key.keyboard.g\n");
        // Import captures the g binding, and options.txt is then changed to space so ApplyNow's
        // effect can be seen. It must write g back, and BindingForVersion must leave a modern key
        // name unchanged.
        PersonalGameSettings.ImportFrom(Snapshot);
        File.WriteAllText(Options, "key_key.jump:key.keyboard.space\n");
        PersonalGameSettings.ApplyNow(Snapshot, PersonalGameSettings.Preview(Snapshot));
        Assert.Equal("key_key.jump:key.keyboard.g\n", File.ReadAllText(Options));
        Assert.Equal("key.keyboard.g", PersonalGameSettings.BindingForVersion("key.keyboard.g", PersonalGameSettings.Modern(Snapshot)));
    }

    [Fact]
    public void ADisplayTypeIsKeptPerInstance()
    {
        McInstance Hidden = Instance("Hidden"), Other = Instance("Other");
        // The setting is stored only for Hidden, and Other falls back to OriginalLike, which shows
        // the value is kept per instance.
        Settings.Set("VersionDisplayType", (int)McInstanceCardType.Hidden, Hidden);
        Assert.Equal((McInstanceCardType.Hidden, McInstanceCardType.OriginalLike), (Hidden.DisplayType, Other.DisplayType));
    }

    [Fact]
    public void AModpackUpdateStageReportsItsOwnProgressWhileTheTaskReportsItsShare()
    {
        // ModpackUpdateFlow keeps its engine, and the engine its host, in non-public fields.
        // Reflection reaches the host's CreateStep, SetStage and Progress delegates so the test
        // can drive a stage the way the flow does.
        var Engine = typeof(ModpackUpdateFlow).GetField("Engine", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var Host = Engine.GetType().GetField("Host", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Engine)!;
        T Member<T>(string Name) => (T)Host.GetType().GetField(Name)!.GetValue(Host)!;
        var Task = Member<Func<string, Action<LoaderTask<string, string>>, LoaderTask<string, string>>>("CreateStep")("Update", _ => { });
        Member<Action<LoaderTask<string, string>, PackUpdateStage, PackUpdateStageState, string>>("SetStage")(Task, PackUpdateStage.Download, PackUpdateStageState.Running, null);
        // Progress(Task, 0.2, 0.6) maps the stage's own 0 to 1 onto part of the task. Setting 0.5
        // reports 0.5 for the Download stage, while the task reads 0.2 + 0.5 × (0.6 − 0.2) = 0.4.
        Member<Func<LoaderTask<string, string>, double, double, ProgressProvider>>("Progress")(Task, 0.2, 0.6).Set(0.5);
        Assert.Equal(0.5, ModpackUpdateFlow.GetStageSnapshot([Task]).Single(Stage => Stage.Stage == PackUpdateStage.Download).Progress, 9);
        Assert.Equal(0.4, Task.Progress, 9);
    }
}
