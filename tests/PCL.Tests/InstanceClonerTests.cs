/*
 * Tests InstanceCloner and its helpers. The clone copies a version folder under a new name,
 * records its origin and honours the copy options, and it refuses bad names and links. The tests
 * also cover reading the origin record, grouping clones under their source, and previewing and
 * applying a migration from the source. Every test gets its own Root under the temp folder, and
 * Dispose resets the setting and deletes Root. The collection turns off parallelisation because
 * the setting and the locks are global.
 */
using MeloongCore;
using PCL;
using Xunit;

namespace PCL.Tests;

[CollectionDefinition("InstanceCloner", DisableParallelization = true)]
public class InstanceClonerCollection { }

/// <summary>Runs alone: it sets the isolation setting and takes an instance lock.</summary>
[Collection("InstanceCloner")]
public class InstanceClonerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh Root.
    /// </summary>
    private readonly string Root = Directory.CreateTempSubdirectory("clone").FullName;

    public InstanceClonerTests() => Settings.Set("LaunchArgumentIndieV2", 4);

    public void Dispose()
    {
        Settings.Reset("LaunchArgumentIndieV2");
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// Ends with a separator, so the tests can append file names directly, as in Target +
    /// "Dst.json".
    /// </summary>
    private string Versions(string Name) => Path.Combine(Root, "versions", Name) + Path.DirectorySeparatorChar;

    private static void Write(string File, string Text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, Text);
    }

    /// <summary>
    /// Builds a version folder with a json and a jar named after the folder, and with a config file
    /// and a world inside the folder itself.
    /// </summary>
    private string MakeVersion(string Name, string Id = "1.20.1")
    {
        Write(Path.Combine(Versions(Name), Name + ".json"), $"{{\"id\":\"{Id}\",\"type\":\"release\"}}");
        Write(Path.Combine(Versions(Name), Name + ".jar"), "jar " + Id);
        Write(Path.Combine(Versions(Name), "config", "a.txt"), "config");
        Write(Path.Combine(Versions(Name), "saves", "W", "level.dat"), "world");
        return Versions(Name);
    }

    private static InstanceCloneOptions Options(bool Saves = false, bool Screenshots = false, bool Servers = false) => new() { CopySaves = Saves, CopyScreenshots = Screenshots, CopyServers = Servers };

    [Fact]
    public void CloneCopiesRenamesRecordsOriginAndHonoursOptions()
    {
        var Source = MakeVersion("Src");
        // Screenshots and servers.dat sit in the game root, not in the version folder.
        Write(Path.Combine(Root, "screenshots", "s.png"), "png");
        Write(Path.Combine(Root, "servers.dat"), "servers");
        var Counts = new List<int>();
        // Saves and servers are included and screenshots are not; the progress callback collects
        // the running file counts.
        var Result = InstanceCloner.Clone(Source, Root, "Dst", Options(true, false, true), default, Counts.Add);
        var Target = Versions("Dst");
        Assert.True(PathUtils.IsSame(Target, Result.VersionFolder));
        // The json and the jar are renamed to the new name, and their content is copied unchanged.
        Assert.Equal(File.ReadAllText(Source + "Src.json"), File.ReadAllText(Target + "Dst.json"));
        Assert.Equal("jar 1.20.1", File.ReadAllText(Target + "Dst.jar"));
        Assert.False(File.Exists(Target + "Src.json"));
        Assert.True(File.Exists(Path.Combine(Target, "config", "a.txt")));
        Assert.True(File.Exists(Path.Combine(Target, "saves", "W", "level.dat")));
        Assert.Equal("servers", File.ReadAllText(Target + "servers.dat"));
        Assert.False(Directory.Exists(Target + "screenshots"));
        // Progress is reported once per file, counting 1 up to FileCount in order.
        Assert.Equal(Enumerable.Range(1, Result.FileCount), Counts);
        // The clone records its origin, so SourceVersionFolder leads back to the source.
        Assert.True(PathUtils.IsSame(Source, InstanceCloner.SourceVersionFolder(Target)));

        // Without the options the instance's own saves stay behind.
        InstanceCloner.Clone(Source, Root, "Bare", Options(), default);
        // With every option off, the saves folder inside the version folder is not copied.
        Assert.False(Directory.Exists(Versions("Bare") + "saves"));
        Assert.True(File.Exists(Versions("Bare") + "Bare.jar"));
    }

    [Theory]
    [InlineData("Dst")]
    [InlineData("a/b")]
    [InlineData("..")]
    [InlineData(" ")]
    public void CloneRefusesUnsafeOrTakenNames(string Name)
    {
        var Source = MakeVersion("Src");
        // Dst already exists, so the first row fails as a taken name; the others are a separator,
        // a parent reference and a blank name.
        Directory.CreateDirectory(Versions("Dst"));
        Assert.ThrowsAny<Exception>(() => InstanceCloner.Clone(Source, Root, Name, Options(), default));
        // Only Src and Dst remain, so a refused clone creates no folder.
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(Root, "versions")).Length);
    }

    [Fact]
    public void CloneRefusesLinksAndLeavesNothing()
    {
        var Source = MakeVersion("Src");
        // The mods folder becomes a symbolic link pointing back at the root.
        Directory.CreateSymbolicLink(Path.Combine(Source, "mods"), Root);
        Assert.Throws<IOException>(() => InstanceCloner.Clone(Source, Root, "Dst", Options(), default));
        // The refusal leaves no partial Dst folder behind.
        Assert.False(Directory.Exists(Versions("Dst")));
        Assert.Throws<IOException>(() => InstanceCloner.EnsureNoLinks(Source));
    }

    [Fact]
    public void SourceOfNonCloneOrBrokenRecordThrows()
    {
        var Plain = MakeVersion("Plain");
        // A folder without an origin record throws.
        Assert.ThrowsAny<Exception>(() => InstanceCloner.SourceVersionFolder(Plain));
        // A record naming the folder itself throws, and so does a relative path leading outside.
        Write(Path.Combine(Plain, "PCL", "CloneOrigin.json"), "{\"Source\":\"Plain\"}");
        Assert.ThrowsAny<Exception>(() => InstanceCloner.SourceVersionFolder(Plain));
        Write(Path.Combine(Plain, "PCL", "CloneOrigin.json"), "{\"Source\":\"../x\"}");
        Assert.ThrowsAny<Exception>(() => InstanceCloner.SourceVersionFolder(Plain));
    }

    [Fact]
    public void GroupsPutClonesUnderTheirSource()
    {
        string A = MakeVersion("A"), B = MakeVersion("B"), C = MakeVersion("C");
        // B records A as its source.
        Write(Path.Combine(B, "PCL", "CloneOrigin.json"), "{\"Source\":\"A\"}");
        // A record naming its own folder must not make a loop.
        Write(Path.Combine(C, "PCL", "CloneOrigin.json"), "{\"Source\":\"C\"}");
        // Two roots result: A with child B, and C on its own, because its self-reference is
        // ignored.
        var Set = InstanceCloneGroups.Build([A, B, C], default);
        Assert.Equal(2, Set.Roots.Count);
        var Group = Set.Roots.Single(Node => Node.Children.Count > 0);
        Assert.Equal(Set.Find(A), Group);
        Assert.Equal(Set.Find(B), Group.Children.Single());
        Assert.Equal(2, InstanceCloneGroups.Flatten(Group).Count);
        // Contains matches a path given without its trailing separator.
        Assert.True(InstanceCloneGroups.Contains(Group, A.TrimEnd(Path.DirectorySeparatorChar)));
        Assert.True(InstanceCloneGroups.Contains(Group, B));
        Assert.False(InstanceCloneGroups.Contains(Group, C));
        // A token cancelled beforehand stops Build with OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => InstanceCloneGroups.Build([A], new CancellationToken(true)));
    }

    [Fact]
    public void MigrationCatchesUpWithTheSourceAfterTheRestorePoint()
    {
        var Source = MakeVersion("Src");
        InstanceCloner.Clone(Source, Root, "Dst", Options(), default);
        var Clone = Versions("Dst");
        // A fresh clone has nothing to migrate.
        Assert.Empty(InstanceCloner.PreviewMigration(Clone, Root, default).Changes);
        Write(Source + "Src.json", "{\"id\":\"1.21\",\"type\":\"release\"}");
        Write(Source + "Src.txt", "new");
        File.Delete(Source + "Src.jar");
        var Plan = InstanceCloner.PreviewMigration(Clone, Root, default);
        // Changes are named with the clone's own file names, so Src.txt becomes Dst.txt, and each
        // change is marked delete, replace or add.
        Assert.Equal(["Dst.jar delete", "Dst.json replace", "Dst.txt add"], Plan.Changes.Select(Change => $"{Change.RelativePath} {Change.Kind}").Order());
        // The old and new Minecraft versions are read from the ids in the two jsons.
        Assert.Equal(("1.20.1", "1.21"), (Plan.OldMinecraft, Plan.NewMinecraft));
        Assert.False(Plan.ReadOnly);
        var Steps = new List<string>();
        // The capture callback runs before any file changes, since it still reads the old json.
        // The version callback then gets the old and new ids, and the capture's id is returned.
        var Point = InstanceCloner.ApplyMigration(Plan, default,
            () => { Steps.Add("capture " + File.ReadAllText(Clone + "Dst.json")); return "P1"; },
            (Old, New) => Steps.Add($"{Old}->{New}"));
        Assert.Equal("P1", Point);
        Assert.Equal(["capture {\"id\":\"1.20.1\",\"type\":\"release\"}", "1.20.1->1.21"], Steps);
        Assert.Equal(File.ReadAllText(Source + "Src.json"), File.ReadAllText(Clone + "Dst.json"));
        Assert.Equal("new", File.ReadAllText(Clone + "Dst.txt"));
        Assert.False(File.Exists(Clone + "Dst.jar"));
        // Applying a migration keeps the origin record.
        Assert.True(PathUtils.IsSame(Source, InstanceCloner.SourceVersionFolder(Clone)));
        // After applying, the clone matches its source again.
        Assert.Empty(InstanceCloner.PreviewMigration(Clone, Root, default).Changes);
    }

    [Fact]
    public void LoaderVersionsAreReadOnly()
    {
        var Source = MakeVersion("Src");
        InstanceCloner.Clone(Source, Root, "Dst", Options(), default);
        // The source becomes a Fabric version that inherits 1.20.1 and lists the loader library.
        Write(Source + "Src.json", "{\"id\":\"fabric\",\"inheritsFrom\":\"1.20.1\",\"libraries\":[{\"name\":\"net.fabricmc:fabric-loader:0.15.0\"}]}");
        var Plan = InstanceCloner.PreviewMigration(Versions("Dst"), Root, default);
        Assert.True(Plan.ReadOnly);
        // A read-only plan cannot be applied: ApplyMigration throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => InstanceCloner.ApplyMigration(Plan, default, () => "P"));
    }

    [Fact]
    public void SharedHelpersDigestRootAndGameRoot()
    {
        string A = MakeVersion("A"), B = MakeVersion("B");
        Write(Path.Combine(B, "config", "a.txt"), "config");
        Assert.Equal(InstanceCloner.Digest(Path.Combine(A, "config"), default), InstanceCloner.Digest(Path.Combine(B, "config"), default));
        Write(Path.Combine(B, "config", "a.txt"), "other");
        Assert.NotEqual(InstanceCloner.Digest(Path.Combine(A, "config"), default), InstanceCloner.Digest(Path.Combine(B, "config"), default));
        // The two jsons differ in name but have equal content, and their digests match, so Digest
        // depends on content.
        Assert.Equal(InstanceCloner.Digest(A + "A.json", default), InstanceCloner.Digest(B + "B.json", default));
        // NormalizeRoot resolves ".." and appends a trailing separator.
        Assert.Equal(Root + Path.DirectorySeparatorChar, InstanceCloner.NormalizeRoot(Path.Combine(Root, "versions", "..")));
        // For an instance under versions, the game root is the folder above versions.
        Assert.Equal(Root + Path.DirectorySeparatorChar, InstanceCloner.GameRootForInstance(new ModMinecraft.McInstance(A)));
        InstanceCloner.EnsureNoLinks(A);
        // A folder without links passes, and so does a missing path.
        InstanceCloner.EnsureNoLinks(Path.Combine(Root, "missing"));
    }

    [Fact]
    public void UiStartRefusesWhileAnInstanceIsLockedAndRoutesMmcInstances()
    {
        var Source = MakeVersion("Src");
        var Owner = new object();
        // The lock is held on the game root itself, so Start refuses to clone.
        Assert.True(ModMinecraft.McInstanceLock.TryAcquire(Owner, Root));
        try { InstanceClonerUi.Start(new ModMinecraft.McInstance(Source), "Dst", Options()); }
        finally { ModMinecraft.McInstanceLock.Release(Owner); }
        Assert.False(InstanceClonerUi.IsBusy);
        Assert.False(Directory.Exists(Versions("Dst")));

        // An instance folder under instances, with an instance.cfg and a .minecraft folder inside.
        var Mmc = Path.Combine(Root, "instances", "M");
        Write(Path.Combine(Mmc, "instance.cfg"), "InstanceType=OneSix\nname=M");
        Write(Path.Combine(Mmc, ".minecraft", "saves", "W", "level.dat"), "world");
        Write(Path.Combine(Mmc, ".minecraft", "options.txt"), "opts");
        InstanceClonerUi.Start(new ModMinecraft.McInstance(Mmc), "N", Options());
        var Target = Path.Combine(Root, "instances", "N");
        var Config = Path.Combine(Target, "instance.cfg");
        // This clone runs in the background, so the test polls for up to 100 × 50 ms until the new
        // config names the instance N.
        for (var i = 0; i < 100 && !(File.Exists(Config) && File.ReadAllText(Config).Contains("name=N")); i++) Thread.Sleep(50);
        Assert.Contains("name=N", File.ReadAllText(Config));
        Assert.True(File.Exists(Path.Combine(Target, ".minecraft", "options.txt")));
        // options.txt is copied and saves are not, since all copy options are off.
        Assert.False(Directory.Exists(Path.Combine(Target, ".minecraft", "saves")));
    }
}
