/*
 * Tests environment restore points. Make builds a game folder and points
 * EnvironmentHistory.TestRoot at a fresh temp folder, so every test has a store of its own. Change
 * then alters the covered files and the world. The tests capture, restore, delete and prune points
 * and build recent-change reports from the latest point. They also check that the UI and the
 * workflow refuse to run, or run a restore, depending on the instance locks and the host's
 * answers. Per the asserts, the mods, the config and the version json are covered, while saves are
 * not.
 */
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;
using static PCL.ModMinecraft;

namespace PCL.Tests;

public class EnvironmentHistoryTests
{
    // A game folder with an instance (versions/Pack), two mods, a config and a world; the store in its own temp folder.
    private static (string Root, string Version) Make()
    {
        var Root = Directory.CreateTempSubdirectory().FullName;
        // TestRoot is static, so each call of Make redirects the store of all later
        // EnvironmentHistory calls to a new empty folder.
        EnvironmentHistory.TestRoot = Directory.CreateTempSubdirectory().FullName;
        // The instance folder is versions/Pack and ends with a directory separator.
        var Version = Path.Combine(Root, "versions", "Pack") + Path.DirectorySeparatorChar;
        // A minimal version json; Change later rewrites it so that a version file differs too.
        Write(Version, "Pack.json", "{\"id\":\"Pack\",\"libraries\":[]}");
        Write(Root, "mods/a.jar", "a1");
        Write(Root, "mods/b.jar", "b1");
        Write(Root, "config/c.cfg", "c1");
        // The world file lies outside the covered set; the tests use it to show that capture and
        // restore leave it alone.
        Write(Root, "saves/w/level.dat", "w1");
        return (Root, Version);
    }

    private static void Write(string Root, string Relative, string Text)
    {
        var FileName = Path.Combine(Root, Relative);
        // Parent folders are created first, so nested relative paths such as saves/w/level.dat can
        // be written into a fresh folder.
        Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
        File.WriteAllText(FileName, Text);
    }

    private static string Read(string Root, string Relative) => File.ReadAllText(Path.Combine(Root, Relative));

    // Changes a mod and the json, removes and adds a mod, touches the world (not covered).
    private static void Change(string Root, string Version)
    {
        Write(Root, "mods/a.jar", "a2");
        File.Delete(Path.Combine(Root, "mods/b.jar"));
        Write(Root, "mods/new.jar", "n");
        Write(Version, "Pack.json", "{\"id\":\"Pack\",\"libraries\":[],\"changed\":true}");
        Write(Root, "saves/w/level.dat", "w2");
    }

    [Fact]
    public void CaptureListsPointWithCoveredFilesOnly()
    {
        var (Root, Version) = Make();
        // Capture returns the id of the new point, which Points and Restore accept later.
        var Id = EnvironmentHistory.Capture(Version, Root, "测试", default);

        var Point = Assert.Single(EnvironmentHistory.Points(Version));
        Assert.Equal(Id, Point.Value<string>("id"));
        Assert.Equal("测试", Point.Value<string>("label"));
        // File keys may use backslashes, so they are normalised to '/' and sorted before
        // comparing.
        var Files = ((JObject)Point["files"]!).Properties().Select(P => P.Name.Replace('\\', '/')).Order().ToList();
        // Exactly the four covered files are recorded, and the world under saves is not.
        Assert.Equal(["config/c.cfg", "mods/a.jar", "mods/b.jar", "versions/Pack/Pack.json"], Files);
        // IsGameFile decides coverage from a relative path alone; the file does not need to exist.
        Assert.True(EnvironmentHistory.IsGameFile("mods/x.jar"));
        Assert.False(EnvironmentHistory.IsGameFile("saves/w/level.dat"));
    }

    [Fact]
    public void RestorePutsFolderBackAndCapturesBefore()
    {
        var (Root, Version) = Make();
        var Id = EnvironmentHistory.Capture(Version, Root, "基线", default);
        Change(Root, Version);

        var Applied = -1;
        // The progress callback receives the number of files applied. The last delegate captures
        // the current state before anything is overwritten, and Restore returns that point's id.
        var Before = EnvironmentHistory.Restore(Version, Root, Root, Id, default, Count => Applied = Count,
            () => EnvironmentHistory.Capture(Version, Root, "还原前", default));

        Assert.Equal("a1", Read(Root, "mods/a.jar"));
        Assert.Equal("b1", Read(Root, "mods/b.jar"));
        Assert.False(File.Exists(Path.Combine(Root, "mods/new.jar")));
        Assert.DoesNotContain("changed", Read(Version, "Pack.json"));
        // The world was changed after the baseline but is not covered, so it keeps its newer
        // content.
        Assert.Equal("w2", Read(Root, "saves/w/level.dat"));
        // Four changes are applied: a.jar rewritten, b.jar brought back, new.jar removed and
        // Pack.json rewritten.
        Assert.Equal(4, Applied);
        // The point taken before holds the changed state.
        Assert.NotEqual(Id, Before);
        // Restoring the before-point undoes the first restore, which shows that it recorded the
        // changed state.
        EnvironmentHistory.Restore(Version, Root, Root, Before, default);
        Assert.Equal("a2", Read(Root, "mods/a.jar"));
        Assert.True(File.Exists(Path.Combine(Root, "mods/new.jar")));
        // An unknown point id throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => EnvironmentHistory.Restore(Version, Root, Root, "missing", default));
    }

    [Fact]
    public void DeletePruneAndCleanupRemoveLeftovers()
    {
        var (Root, Version) = Make();
        var First = EnvironmentHistory.Capture(Version, Root, "1", default);
        Write(Root, "mods/a.jar", "a2");
        var Second = EnvironmentHistory.Capture(Version, Root, "2", default);
        // Content objects sit in an objects folder inside the instance's store.
        var Objects = Path.Combine(EnvironmentHistory.Service.Store(Version), "objects");
        // Five objects: a1, b1, c1 and the json from the first point, plus a2 from the second.
        // Unchanged content is stored once and shared between points.
        Assert.Equal(5, Directory.GetFiles(Objects).Length);

        // DeletePoints returns the message text that reports how many points were deleted.
        Assert.Equal("已删除 1 个环境还原点", EnvironmentHistory.DeletePoints(Version, [First]));
        Assert.Equal(Second, Assert.Single(EnvironmentHistory.Points(Version)).Value<string>("id"));
        // Only a1 (used by the first point alone) is gone; the second point still restores.
        Assert.Equal(4, Directory.GetFiles(Objects).Length);
        Write(Root, "mods/a.jar", "a3");
        // The second point restores a2 over a3 even after the first point's objects were removed.
        EnvironmentHistory.Restore(Version, Root, Root, Second, default);
        Assert.Equal("a2", Read(Root, "mods/a.jar"));

        // Retention keeps the newest automatic points.
        var Third = EnvironmentHistory.Capture(Version, Root, "3", default);
        // Separates the two captures in time, so Fourth is strictly the newest point.
        Thread.Sleep(5);
        var Fourth = EnvironmentHistory.Capture(Version, Root, "4", default);
        // The store keeps one automatic point and protects Fourth, so Second and Third are removed
        // and the count 2 is returned.
        Assert.Equal(2, EnvironmentHistory.PruneAutomatic(Version, 1, Fourth, default));
        Assert.Equal([Fourth], EnvironmentHistory.Points(Version).Select(P => P.Value<string>("id")));

        // An unfinished deletion leaves a folder in the recycle area.
        var Leftover = Path.Combine(EnvironmentHistory.TestRoot, "EnvironmentHistory", "deleted", "left");
        Write(Leftover, "x", "x");
        EnvironmentHistory.Service.CleanupDeletedStores(default);
        Assert.False(Directory.Exists(Leftover));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RecentChangesNameExactlyWhatChanged(bool Isolated)
    {
        var (Root, Version) = Make();
        // Isolated: the game runs in the version folder; the report is asked with the game root.
        var RunFolder = Isolated ? Version : Root;
        // In the isolated case the covered files are copied into the version folder, so the run
        // folder has the same starting content.
        if (Isolated) foreach (var Name in new[] { "mods/a.jar", "mods/b.jar", "config/c.cfg" }) Write(Version, Name, Read(Root, Name));
        // Before any capture there is no baseline to compare with.
        var Empty = RecentEnvironmentChanges.Build(Version, Root, default);
        Assert.False(Empty.HasBaseline);
        // Without a baseline, AppendAnalysis returns the text unchanged.
        Assert.Equal("x", RecentEnvironmentChanges.AppendAnalysis("x", Empty));

        var Id = EnvironmentHistory.Capture(Version, RunFolder, "基线", default);
        // Right after the capture, the current files match the baseline, so there are no changes.
        Assert.Empty(RecentEnvironmentChanges.Build(Version, Root, default).Changes);
        // The changes happen in the run folder; Pack.json is always written in the version folder.
        Change(RunFolder, Version);

        // The report is always asked with the game root, even when the game runs in the version
        // folder.
        var Report = RecentEnvironmentChanges.Build(Version, Root, default);
        Assert.True(Report.HasBaseline);
        Assert.Equal(Id, Report.BaselineId);
        // Paths are relative to the folder the game runs in.
        Assert.Equal(
            [("mods/a.jar", RecentEnvironmentChangeKind.Modified), ("mods/b.jar", RecentEnvironmentChangeKind.Removed),
             ("mods/new.jar", RecentEnvironmentChangeKind.Added), (Isolated ? "Pack.json" : "versions/Pack/Pack.json", RecentEnvironmentChangeKind.Modified)],
            Report.Changes.Select(C => (C.Relative.Replace('\\', '/'), C.Kind)).OrderBy(C => C.Item1 == "Pack.json" ? "z" : C.Item1, StringComparer.Ordinal));
        var Text = RecentEnvironmentChanges.AppendAnalysis("分析", Report);
        Assert.StartsWith("分析", Text);
        Assert.Contains(Id, Text);
        Assert.Contains("新增：mods/new.jar", Text);
        Assert.Contains("删除：mods/b.jar", Text);
        // With a limit of 2, the text lists two changes and then states the total of 4.
        Assert.Contains("……等共 4 处", Report.ToAnalysisText(2));
    }

    [Fact]
    public void UiRefusesWhileAnotherWorkHoldsALock()
    {
        var (Root, Version) = Make();
        var Id = EnvironmentHistory.Capture(Version, Root, "基线", default);
        Write(Root, "mods/a.jar", "a2");
        var Owner = new object();
        // The lock is held on another instance's folder, yet it still blocks this restore.
        Assert.True(McInstanceLock.TryAcquire(Owner, Path.Combine(Root, "versions", "Other")));
        try
        {
            // Refused before any dialog (a dialog would need WPF and fail).
            EnvironmentHistoryUi.Start(new McInstance(Version), true, Id);
        }
        finally { McInstanceLock.Release(Owner); }
        // The refusal leaves the UI idle and the file unchanged, so no restore ran.
        Assert.False(EnvironmentHistoryUi.IsBusy);
        Assert.Equal("a2", Read(Root, "mods/a.jar"));
    }

    [Fact]
    public void WorkflowRunsRestoreAsWorkAndCapturesBefore()
    {
        var (Root, Version) = Make();
        var Instance = new McInstance(Version);
        // Isolation is turned off for this instance, so GameFolder (PathIndie) is the game root
        // where mods/a.jar lives.
        Settings.Set("VersionArgumentIndieV2", false, Instance);
        var Id = EnvironmentHistory.Capture(Version, Root, "基线", default);
        Write(Root, "mods/a.jar", "a2");
        EnvironmentHistoryWork? Started = null;
        var Output = "";
        var Notified = false;
        // Flow is declared before it is assigned, so the StartWork delegate can read it.
        EnvironmentHistoryWorkflow<McInstance>? Flow = null;
        // Every busy check answers false, Confirm picks 1, and Dispatch runs the work inline, so
        // Start proceeds straight to StartWork.
        Flow = new EnvironmentHistoryWorkflow<McInstance>(EnvironmentHistory.Service, new EnvironmentHistoryWorkflowHost<McInstance>
        {
            HasRunningGame = () => false, HasRunningSessions = () => false, LaunchLoading = () => false, Updating = () => false,
            AnyLocked = () => false, UpdatingModFolders = () => false, HasPending = _ => false,
            VersionPath = I => I.PathVersion, GameFolder = I => I.PathIndie, Name = I => I.Name,
            Confirm = (_, _, _, _, _) => 1, Dispatch = Work => Work(), NotifyChanged = () => Notified = true,
            ResetSettingsCache = _ => { }, ClearIniCache = _ => { }, CreateLoadedInstance = Folder => new McInstance(Folder),
            PageInstance = () => null!, SelectedInstance = () => null!, RefreshPageName = () => { },
            StartWork = (_, Work) =>
            {
                // StartWork runs the work synchronously. Flow must already report busy inside it,
                // and Stopped must be called after Execute so that the workflow can clear its
                // state.
                Started = Work;
                Assert.True(Flow!.IsBusy);
                Work.Progress = _ => { };
                // The text reported by Execute is kept so it can be compared with the newest
                // point's id.
                Work.Execute(default, Text => Output = Text);
                Work.Stopped();
                return true;
            }
        });
        Flow.Start(Instance, true, Id, null);

        // After Stopped, the work no longer holds its snapshot reservation.
        Assert.False(Started!.SnapshotReservation());
        Assert.Equal("a1", Read(Root, "mods/a.jar"));
        Assert.False(Flow.IsBusy);
        Assert.True(Notified);
        var Points = EnvironmentHistory.Points(Version);
        // Two points now exist: the baseline and the capture taken before the restore.
        Assert.Equal(2, Points.Count);
        // The reported text is the id of Points[0], the point captured before restoring, so Points
        // lists the newest point first.
        Assert.Equal(Output, Points[0].Value<string>("id"));
    }
}
