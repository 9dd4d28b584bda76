/*
 * Tests world backups in a temporary folder. Each test writes worlds into the game folder's saves
 * with a hand-built gzip NBT level.dat. WorldBackups.TestRoot redirects backup storage into the
 * same folder, which Dispose deletes. Covers metadata reading, capture, restore and journal
 * recovery, retention, the workflow host, moving storage and legacy recycle cleanup. Tests that
 * need a running game add the current process to ModWatcher.McWatcherList and always remove it in
 * finally.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;
using static PCL.ModMinecraft;
using static PCL.WorldBackups;
using static System.Buffers.Binary.BinaryPrimitives;

namespace PCL.Tests;

/// <summary>World metadata, backups, backup storage and legacy cleanup through their hosts.</summary>
/// <remarks>In the Foundation collection: one test puts a running game in ModWatcher.McWatcherList, which backup storage reads.</remarks>
[Collection("Foundation")]
public class WorldBackupTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance under xUnit, so each gets a fresh temporary root.
    /// </summary>
    private readonly string Root = Directory.CreateTempSubdirectory("worldbackup").FullName;
    private string Game => Path.Combine(Root, "game");

    public WorldBackupTests() => WorldBackups.TestRoot = Path.Combine(Root, "backups");

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>
    /// Shorthand for a compound's children as (name, value) pairs.
    /// </summary>
    private static (string, object)[] C(params (string, object)[] Items) => Items;

    /// <summary>
    /// Writes one big-endian NBT tag. BinaryWriter writes little-endian, so ReverseEndianness flips
    /// ints, longs and string lengths. A named tag starts with its type byte: 1 byte, 3 int, 4
    /// long, 8 string, 10 compound.
    /// </summary>
    private static void Tag(BinaryWriter W, string Name, object Value, bool Named = true)
    {
        // The name is written as an unnamed string payload: a two-byte length, then UTF-8 bytes.
        if (Named) { W.Write((byte)(Value switch { byte => 1, int => 3, long => 4, string => 8, _ => 10 })); Tag(W, null, Name, false); }
        switch (Value)
        {
            case byte B: W.Write(B); break;
            case int I: W.Write(ReverseEndianness(I)); break;
            case long L: W.Write(ReverseEndianness(L)); break;
            case string S: W.Write(ReverseEndianness((short)Encoding.UTF8.GetByteCount(S))); W.Write(Encoding.UTF8.GetBytes(S)); break;
            // A compound writes its children as named tags, then an end byte of 0.
            case (string, object)[] Children: foreach (var (N, V) in Children) Tag(W, N, V); W.Write((byte)0); break;
        }
    }

    /// <summary>
    /// Creates saves/&lt;Folder&gt; with a region file holding Region, so tests can tell which copy
    /// of the world is on disk. It also writes a gzipped level.dat whose unnamed root compound
    /// holds Data.
    /// </summary>
    private string World(string Folder, string Name, string Region = "r1")
    {
        var Dir = Path.Combine(Game, "saves", Folder);
        Directory.CreateDirectory(Path.Combine(Dir, "region"));
        File.WriteAllText(Path.Combine(Dir, "region", "r.0.0.mca"), Region);
        using var W = new BinaryWriter(new GZipStream(File.Create(Path.Combine(Dir, "level.dat")), CompressionLevel.Fastest));
        Tag(W, "", C(("Data", C(("LevelName", Name), ("LastPlayed", 1700000000000L), ("GameType", 1), ("Difficulty", (byte)2), ("hardcore", (byte)0),
            ("DataVersion", 3465), ("Version", C(("Name", "1.20.1"))), ("WorldGenSettings", C(("seed", -42L))), ("SpawnX", 8)))));
        return Dir;
    }

    private string Region(string Folder) => File.ReadAllText(Path.Combine(Game, "saves", Folder, "region", "r.0.0.mca"));
    private IEnumerable<string> Ids() => Points(Game).Select(P => (string)P["id"]);

    [Fact]
    public void MetadataReadsLevelDatAndUnreadableGivesNull()
    {
        var Folder = World("W", "我的世界");
        var Info = WorldMetadata.ReadDetails(Folder);
        // Values come back from the Data compound: GameType 1, Difficulty 2, the seed inside
        // WorldGenSettings, hardcore byte 0 as false.
        Assert.Equal(("我的世界", "1.20.1", 1, 2, -42L, 8, false, 3465), (Info.Name, Info.VersionName, Info.GameMode, Info.Difficulty, Info.Seed, Info.SpawnX, Info.Hardcore, Info.DataVersion));
        // LastPlayed is milliseconds since the Unix epoch, read as UTC.
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), Info.LastPlayedUtc);
        // The lighter Read leaves GameMode null; only ReadDetails fills it.
        Assert.Null(WorldMetadata.Read(Folder).GameMode);
        File.WriteAllText(Path.Combine(Folder, "level.dat"), "not gzip");
        // A level.dat that is not gzip yields null rather than an exception.
        Assert.Null(WorldMetadata.ReadDetails(Folder));
    }

    [Fact]
    public void CapturesAllOrOneListsLabelsRefusesWhileGameRuns()
    {
        World("A", "Alpha"); World("B", "Beta");
        // A folder without level.dat is not a world, so capturing the whole folder makes two
        // points.
        Directory.CreateDirectory(Path.Combine(Game, "saves", "NotAWorld"));
        Assert.Equal(2, CaptureFolder(Game, "手动备份", 10, default).Count);
        var One = CaptureWorld(Game, "B", "手动备份", 10, default);
        // Points are listed newest first.
        Assert.Equal(One, Ids().First());
        // Labels are world names; Beta appears twice because B was captured twice.
        Assert.Equal(new[] { "Alpha", "Beta", "Beta" }, Points(Game).Select(P => (string)P["label"]).Order());
        // A world name of ".." is refused with DirectoryNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => CaptureWorld(Game, "..", "手动备份", 10, default));

        var Watcher = new ModWatcher.Watcher { GameProcess = Process.GetCurrentProcess(), Instance = new McInstance(Game) };
        Settings.Set("VersionArgumentIndieV2", true, Watcher.Instance);
        lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Add(Watcher);
        try
        {
            Assert.True(HasActiveGame(Game));
            // With the game listed, capture refuses with IOException. Passing the running process
            // as the fourth argument lets the same capture proceed.
            Assert.Throws<IOException>(() => CaptureFolder(Game, "手动备份", 10, default));
            Assert.Equal(2, CaptureFolder(Game, "手动备份", 10, default, Watcher.GameProcess).Count);
        }
        finally { lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Remove(Watcher); }
    }

    [Fact]
    public void RestoreReplacesTheWorldAndAnInterruptedRestoreIsRecovered()
    {
        World("A", "Alpha", "old");
        var Id = CaptureWorld(Game, "A", "手动备份", 10, default);
        World("A", "Alpha", "changed");
        File.WriteAllText(Path.Combine(Game, "saves", "A", "extra.txt"), "x");
        var Journal = Path.Combine(Store(Game), "restore.journal");
        string Saved = null;
        // The callback runs mid-restore and copies the journal, which the test later replays.
        // Restore returns the world's name.
        Assert.Equal("Alpha", Restore(Game, Id, 10, default, _ => Saved = File.ReadAllText(Journal)));
        Assert.Equal("old", Region("A"));
        Assert.False(File.Exists(Path.Combine(Game, "saves", "A", "extra.txt")));
        Assert.False(HasPendingRecovery(Game));

        // A crash between the two moves: the world moved aside, the extracted copy waiting.
        File.WriteAllText(Journal, Saved);
        // The journal records the old and staging paths. The test rebuilds that state: backup
        // extracted to staging, world moved to old.
        var State = JObject.Parse(Saved);
        string Old = (string)State["old"], Staging = (string)State["staging"];
        ZipFile.ExtractToDirectory(Path.Combine(Store(Game), Id + ".zip"), Staging);
        Directory.Move(Path.Combine(Game, "saves", "A"), Old);
        Assert.True(HasPendingRecovery(Game));
        // Recovery puts the staged copy in place and removes both temporary folders and the
        // pending state.
        RecoverPending(Game, default);
        Assert.Equal("old", Region("A"));
        Assert.False(Directory.Exists(Old) || Directory.Exists(Staging) || HasPendingRecovery(Game));
    }

    [Fact]
    public void RetentionDropsOldestAutomaticPointsOfTheSameWorld()
    {
        World("A", "Alpha"); World("B", "Beta");
        var Manual = CaptureWorld(Game, "A", "手动备份", 10, default);
        var B = CaptureWorld(Game, "B", "自动备份", 1, default);
        // A retention of 2 keeps only A's two newest automatic points. Retention counts per world
        // and only automatic points, so B's point and A's manual point survive.
        var Auto = Enumerable.Range(0, 3).Select(_ => CaptureWorld(Game, "A", "自动备份", 2, default)).ToList();
        Assert.Equal(new[] { Auto[2], Auto[1], B, Manual }, Ids());
    }

    [Fact]
    public void AutoBackupOnNormalExitAndWorkflowFlows()
    {
        var Instance = new McInstance(Game);
        Settings.Set("VersionArgumentIndieV2", true, Instance);
        Settings.Set("LaunchWorldBackupAuto", true);
        World("A", "Alpha", "old");
        // A stop flagged false makes no point; a stop flagged true, with automatic backup on,
        // makes one automatic point.
        OnProcessStopped(Instance, Process.GetCurrentProcess(), false);
        Assert.Empty(Ids());
        OnProcessStopped(Instance, Process.GetCurrentProcess(), true);
        Assert.False(IsManualPoint(Assert.Single(Points(Game))));
        bool Busy = false, Free = true; int Answer = 1; var Hints = new List<string>();
        // StartWork runs the work inline and reports it stopped, or returns false without running
        // when Free is false.
        var Flow = new WorldBackupWorkflow<McInstance>(WorldBackups.Service, new WorldBackupWorkflowHost<McInstance>
        {
            GameFolder = _ => Game, InstanceName = I => I.Name, Retention = _ => 10, LauncherBusy = () => Busy,
            Confirm = (_, _, _) => Answer, Hint = (Text, _) => Hints.Add(Text),
            StartWork = (_, Work) => { if (!Free) return false; Work.Execute(default, Hints.Add); Work.Stopped(); return true; }
        });
        Flow.Start(Instance, null, null, null);
        var Id = Ids().First();
        World("A", "Alpha", "changed");
        // Answer 2 declines the restore, so the changed region stays; Answer 1 below confirms it.
        Answer = 2; Flow.Start(Instance, Id, null, null);
        Assert.Equal("changed", Region("A"));
        Answer = 1; Flow.Start(Instance, Id, null, null);
        Assert.Equal("old", Region("A"));
        // Busy refuses the deletion. With Free false the work is never started, so three points
        // still exist.
        Busy = true; Flow.Start(Instance, null, new[] { Id }, null);
        Busy = false; Free = false; Flow.Start(Instance, null, new[] { Id }, null);
        Assert.Equal(3, Ids().Count());
        Free = true; Flow.Start(Instance, null, new[] { Id }, null);
        Assert.DoesNotContain(Id, Ids());
        // No flow is left marked busy, and five hints were shown in all.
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
            // The old root sits under the redirected profile.
            var Old = BackupStorage.Root;
            string Zip = Path.Combine("world-backups", "g", "1.zip"), Target = Path.Combine(Root, "target");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Old, Zip)));
            File.WriteAllText(Path.Combine(Old, Zip), "zip");
            File.WriteAllText(Path.Combine(Old, "history.json"), "{}");
            // A destination inside the current root is refused.
            Assert.Throws<IOException>(() => BackupStorage.Location.ValidateDestination(Path.Combine(Old, "inner")));
            var Result = BackupStorage.MoveTo(Target, default);
            // MoveTo copies everything and switches Root to Target. It reports the old root, which
            // is then deleted.
            Assert.Equal((true, Target, Old), (Result.CleanupComplete, BackupStorage.Root, Result.PreviousRoot));
            Assert.Equal("zip", File.ReadAllText(Path.Combine(Target, Zip)));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(Target, "history.json")));
            Assert.False(Directory.Exists(Old));
        }
        finally { LocalGameData.TestRoot = Saved; }
    }

    [Fact]
    public void LegacyRecycleFoldersAreRemoved()
    {
        // Sets up legacy folders in a version folder's PCL and the game folder's PCL, a cache
        // folder named with the legacy name and a suffix, and an unrelated "Keep".
        string Name = PermanentResourceDeletion.LegacyFolderName, Legacy = Path.Combine(Game, "versions", "V", "PCL", Name), Cache = Path.Combine(Root, "cache");
        foreach (var Dir in new[] { Legacy, Path.Combine(Game, "PCL", Name, "mods"), Path.Combine(Cache, Name + "-1"), Path.Combine(Cache, "Keep") }) Directory.CreateDirectory(Dir);
        // With only blank roots there is nothing to schedule, and the result is null.
        Assert.Null(LegacyResourceRecycleCleanup.Schedule(new[] { " ", "" }));
        // Returns a thread; Join waits for the cleanup to finish.
        LegacyResourceRecycleCleanup.Schedule(new[] { Game }, new[] { Cache }).Join();
        Assert.False(Directory.Exists(Legacy) || Directory.Exists(Path.Combine(Game, "PCL", Name)));
        // Only the cache folder carrying the legacy name is removed; "Keep" stays.
        Assert.Equal(new[] { "Keep" }, Directory.GetDirectories(Cache).Select(Path.GetFileName));
    }
}
