using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;
using static PCL.ModMinecraft;

namespace PCL.Tests;

/// <summary>World metadata, backups, restore, retention, backup storage and legacy cleanup through their hosts.</summary>
public class WorldBackupTests : IDisposable
{
    private readonly string Root = Directory.CreateTempSubdirectory("worldbackup").FullName;
    private string Game => Path.Combine(Root, "game");

    public WorldBackupTests() => WorldBackups.TestRoot = Path.Combine(Root, "backups");

    public void Dispose() => Directory.Delete(Root, true);

    private static void Big(BinaryWriter W, byte[] Bytes) { Array.Reverse(Bytes); W.Write(Bytes); }

    private static void Tag(BinaryWriter W, string Name, object Value, bool Named = true)
    {
        if (Named) { W.Write((byte)(Value switch { byte => 1, int => 3, long => 4, string => 8, _ => 10 })); Tag(W, null, Name, false); }
        switch (Value)
        {
            case byte B: W.Write(B); break;
            case int I: Big(W, BitConverter.GetBytes(I)); break;
            case long L: Big(W, BitConverter.GetBytes(L)); break;
            case string S: Big(W, BitConverter.GetBytes((short)Encoding.UTF8.GetByteCount(S))); W.Write(Encoding.UTF8.GetBytes(S)); break;
            case (string, object)[] Children: foreach (var (N, V) in Children) Tag(W, N, V); W.Write((byte)0); break;
        }
    }

    private string World(string Folder, string Name, string Region = "r1")
    {
        var Dir = Path.Combine(Game, "saves", Folder);
        Directory.CreateDirectory(Path.Combine(Dir, "region"));
        File.WriteAllText(Path.Combine(Dir, "region", "r.0.0.mca"), Region);
        using var W = new BinaryWriter(new GZipStream(File.Create(Path.Combine(Dir, "level.dat")), CompressionLevel.Fastest));
        Tag(W, "", new (string, object)[] { ("Data", new (string, object)[] {
            ("LevelName", Name), ("LastPlayed", 1700000000000L), ("GameType", 1), ("Difficulty", (byte)2), ("hardcore", (byte)0), ("DataVersion", 3465),
            ("Version", new (string, object)[] { ("Name", "1.20.1") }), ("WorldGenSettings", new (string, object)[] { ("seed", -42L) }), ("SpawnX", 8) }) });
        return Dir;
    }

    private string Region(string Folder) => File.ReadAllText(Path.Combine(Game, "saves", Folder, "region", "r.0.0.mca"));
    private IEnumerable<string> Ids() => WorldBackups.Points(Game).Select(P => (string)P["id"]);

    [Fact]
    public void MetadataReadsLevelDatAndUnreadableGivesNull()
    {
        var Folder = World("W", "我的世界");
        var Info = WorldMetadata.ReadDetails(Folder);
        Assert.Equal(("我的世界", "1.20.1", 1, 2, -42L, 8, false, 3465), (Info.Name, Info.VersionName, Info.GameMode, Info.Difficulty, Info.Seed, Info.SpawnX, Info.Hardcore, Info.DataVersion));
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), Info.LastPlayedUtc);
        Assert.Null(WorldMetadata.Read(Folder).GameMode);
        File.WriteAllText(Path.Combine(Folder, "level.dat"), "not gzip");
        Assert.Null(WorldMetadata.ReadDetails(Folder));
    }

    [Fact]
    public void CapturesAllWorldsOrOneListsLabelsAndRefusesWhileTheGameRuns()
    {
        World("A", "Alpha"); World("B", "Beta");
        Directory.CreateDirectory(Path.Combine(Game, "saves", "NotAWorld"));
        Assert.Equal(2, WorldBackups.CaptureFolder(Game, "手动备份", 10, default).Count);
        var One = WorldBackups.CaptureWorld(Game, "B", "手动备份", 10, default);
        Assert.Equal(One, Ids().First());
        Assert.Equal(new[] { "Alpha", "Beta", "Beta" }, WorldBackups.Points(Game).Select(P => (string)P["label"]).Order());
        Assert.Throws<DirectoryNotFoundException>(() => WorldBackups.CaptureWorld(Game, "..", "手动备份", 10, default));

        // A watched game on this folder blocks captures, unless it is the process that just exited.
        var Watcher = new ModWatcher.Watcher { GameProcess = Process.GetCurrentProcess(), Instance = new McInstance(Game) };
        Settings.Set("VersionArgumentIndieV2", true, Watcher.Instance);
        lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Add(Watcher);
        try
        {
            Assert.True(WorldBackups.HasActiveGame(Game));
            Assert.Throws<IOException>(() => WorldBackups.CaptureFolder(Game, "手动备份", 10, default));
            Assert.Equal(2, WorldBackups.CaptureFolder(Game, "手动备份", 10, default, Watcher.GameProcess).Count);
        }
        finally { lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Remove(Watcher); }
    }

    [Fact]
    public void RestoreReplacesTheWorldAndAnInterruptedRestoreIsRecovered()
    {
        World("A", "Alpha", "old");
        var Id = WorldBackups.CaptureWorld(Game, "A", "手动备份", 10, default);
        World("A", "Alpha", "changed");
        File.WriteAllText(Path.Combine(Game, "saves", "A", "extra.txt"), "x");
        var Journal = Path.Combine(WorldBackups.Store(Game), "restore.journal");
        string Saved = null;
        Assert.Equal("Alpha", WorldBackups.Restore(Game, Id, 10, default, _ => Saved = File.ReadAllText(Journal)));
        Assert.Equal("old", Region("A"));
        Assert.False(File.Exists(Path.Combine(Game, "saves", "A", "extra.txt")));
        Assert.Contains(WorldBackups.Points(Game), P => (string)P["reason"] == "恢复前自动备份");
        Assert.False(WorldBackups.HasPendingRecovery(Game));

        // The state a crash leaves between the two moves: the world moved aside, the extracted copy waiting.
        File.WriteAllText(Journal, Saved);
        var State = JObject.Parse(Saved);
        ZipFile.ExtractToDirectory(Path.Combine(WorldBackups.Store(Game), Id + ".zip"), (string)State["staging"]);
        Directory.Move(Path.Combine(Game, "saves", "A"), (string)State["old"]);
        Assert.True(WorldBackups.HasPendingRecovery(Game));
        WorldBackups.RecoverPending(Game, default);
        Assert.Equal("old", Region("A"));
        Assert.False(Directory.Exists((string)State["old"]) || Directory.Exists((string)State["staging"]) || WorldBackups.HasPendingRecovery(Game));
    }

    [Fact]
    public void RetentionDropsOldestAutomaticPointsAndDeleteRemovesPoints()
    {
        World("A", "Alpha"); World("B", "Beta");
        var Manual = WorldBackups.CaptureWorld(Game, "A", "手动备份", 10, default);
        var B = WorldBackups.CaptureWorld(Game, "B", "自动备份", 1, default);
        var Auto = Enumerable.Range(0, 3).Select(_ => WorldBackups.CaptureWorld(Game, "A", "自动备份", 2, default)).ToList();
        Assert.Equal(new[] { Auto[2], Auto[1], B, Manual }, Ids());
        WorldBackups.DeletePoints(Game, new[] { Manual, Auto[1] });
        Assert.Equal(new[] { Auto[2], B }, Ids());
    }

    [Fact]
    public void AutomaticBackupAfterNormalExitAndWorkflowBacksUpRestoresDeletes()
    {
        var Instance = new McInstance(Game);
        Settings.Set("VersionArgumentIndieV2", true, Instance);
        Settings.Set("LaunchWorldBackupAuto", true);
        World("A", "Alpha", "old");
        WorldBackups.OnProcessStopped(Instance, Process.GetCurrentProcess(), false);
        Assert.Empty(Ids());
        WorldBackups.OnProcessStopped(Instance, Process.GetCurrentProcess(), true);
        Assert.False(WorldBackups.IsManualPoint(Assert.Single(WorldBackups.Points(Game))));
        bool Busy = false, Free = true; int Answer = 1; var Hints = new List<string>();
        var Flow = new WorldBackupWorkflow<McInstance>(WorldBackups.Service, new WorldBackupWorkflowHost<McInstance>
        {
            GameFolder = _ => Game, InstanceName = I => I.Name, Retention = _ => 10, LauncherBusy = () => Busy,
            Confirm = (_, _, _) => Answer, Hint = (Text, _) => Hints.Add(Text),
            StartWork = (_, Work) => { if (!Free) return false; Work.Execute(default, Hints.Add); Work.Stopped(); return true; }
        });
        Flow.Start(Instance, null, null, null);
        var Id = Ids().First();
        Assert.True(WorldBackups.IsManualPoint(WorldBackups.Points(Game)[0]));
        World("A", "Alpha", "changed");
        Answer = 2; Flow.Start(Instance, Id, null, null);
        Assert.Equal("changed", Region("A"));
        Answer = 1; Flow.Start(Instance, Id, null, null);
        Assert.Equal("old", Region("A"));
        Busy = true; Flow.Start(Instance, null, new[] { Id }, null);
        Busy = false; Free = false; Flow.Start(Instance, null, new[] { Id }, null);
        Assert.Equal(3, Ids().Count());
        Free = true; Flow.Start(Instance, null, new[] { Id }, null);
        Assert.DoesNotContain(Id, Ids());
        Assert.Equal(0, Flow.BusyCount);
        Assert.Equal(5, Hints.Count);
    }

    [Fact]
    public void MoveToCopiesVerifiesSwitchesAndCleansTheOldRoot()
    {
        var Saved = LocalGameData.TestRoot;
        LocalGameData.TestRoot = Path.Combine(Root, "profile");
        try
        {
            var Old = BackupStorage.Root;
            Directory.CreateDirectory(Path.Combine(Old, "world-backups", "g"));
            File.WriteAllText(Path.Combine(Old, "world-backups", "g", "1.zip"), "zip");
            File.WriteAllText(Path.Combine(Old, "history.json"), "{}");
            var Target = Path.Combine(Root, "target");
            Assert.Throws<IOException>(() => BackupStorage.Location.ValidateDestination(Path.Combine(Old, "inner")));
            var Result = BackupStorage.MoveTo(Target, default);
            Assert.Equal((true, Target, Old), (Result.CleanupComplete, BackupStorage.Root, Result.PreviousRoot));
            Assert.Equal("zip", File.ReadAllText(Path.Combine(Target, "world-backups", "g", "1.zip")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(Target, "history.json")));
            Assert.False(Directory.Exists(Old));
        }
        finally { LocalGameData.TestRoot = Saved; }
    }

    [Fact]
    public void LegacyRecycleFoldersAreRemoved()
    {
        string Name = PermanentResourceDeletion.LegacyFolderName, Legacy = Path.Combine(Game, "versions", "V", "PCL", Name), Cache = Path.Combine(Root, "cache");
        foreach (var Dir in new[] { Legacy, Path.Combine(Game, "PCL", Name, "mods"), Path.Combine(Cache, Name + "-1"), Path.Combine(Cache, "Keep") }) Directory.CreateDirectory(Dir);
        Assert.Null(LegacyResourceRecycleCleanup.Schedule(new[] { " ", "" }));
        LegacyResourceRecycleCleanup.Schedule(new[] { Game, Game.ToUpperInvariant() }, new[] { Cache }).Join();
        Assert.False(Directory.Exists(Legacy) || Directory.Exists(Path.Combine(Game, "PCL", Name)));
        Assert.Equal(new[] { "Keep" }, Directory.GetDirectories(Cache).Select(Path.GetFileName));
    }
}
