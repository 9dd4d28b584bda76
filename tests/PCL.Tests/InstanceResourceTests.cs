/*
 * Tests the instance resource store, update checks, the local mod list loader, logo cache paths
 * and LocalGameData's file helpers, each against temporary folders. Path guards (EnsureWithin,
 * SafeName, Address, DeleteStage) must refuse escapes from the root. Import, delete and install
 * must leave the folder unchanged when a step fails. Network calls go to a Loopback server through
 * Platform, which rewrites the API hosts and answers by request path.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static PCL.Tests.TestFiles;
using Kind = PCL.InstanceResourceKind;
using Store = PCL.InstanceResourceStore;
using Updates = PCL.InstanceResourceUpdates;

namespace PCL.Tests;

// In the LocalGameData collection: one test sets LocalGameData.TestRoot, which backup storage reads.
[Collection("LocalGameData")]
public class InstanceResourceTests
{
    /// <summary>
    /// Returns the entry names of a folder in sorted order, so assertions don't depend on the order
    /// the file system lists them.
    /// </summary>
    static string[] Names(string Folder) => Directory.GetFileSystemEntries(Folder).Select(Path.GetFileName).Order().ToArray()!;
    static byte[] Utf8(string Text) => Encoding.UTF8.GetBytes(Text);

    /// <summary>
    /// EnsureWithin throws for a name that leaves the root. The root itself (.) passes only with
    /// AllowRoot, while a nested path passes either way.
    /// </summary>
    [Theory]
    [InlineData("sub/x.jar", false, true)]
    [InlineData("../x.jar", false, false)]
    [InlineData(".", false, false)]
    [InlineData(".", true, true)]
    public void EnsureWithinRefusesPathsOutsideTheRoot(string Name, bool AllowRoot, bool Allowed) =>
        Assert.Equal(Allowed, Record.Exception(() => Store.EnsureWithin(Temp(), Name, AllowRoot)) is null);

    /// <summary>
    /// Worked case: trimming gives a:b?/../y. and the trailing dot is dropped. The colon, question
    /// mark and slashes then become underscores, giving a_b__.._y. A name made only of dots becomes
    /// a single underscore.
    /// </summary>
    [Theory]
    [InlineData(" a:b?/../y. ", "a_b__.._y")]
    [InlineData("...", "_")]
    public void SafeNameMakesAFileName(string Value, string Expected) => Assert.Equal(Expected, Store.SafeName(Value));

    [Fact]
    public void ScanListsEnabledAndDisabledMods()
    {
        // Only .jar and .jar.disabled files are listed, in name order. notes.txt and the
        // .PCLStage-1 working folder are left out. Detail shows the size, with a prefix for a
        // disabled file.
        var Mods = Directory.CreateDirectory(Store.Root(Temp(), Kind.Mod)).FullName;
        foreach (var (Name, Text) in new[] { ("b.jar.disabled", "bb"), ("a.jar", "a"), ("notes.txt", "x") }) File.WriteAllText(Path.Combine(Mods, Name), Text);
        Directory.CreateDirectory(Path.Combine(Mods, ".PCLStage-1"));
        var Entries = Store.Scan(Mods, Mods, Kind.Mod, default);
        Assert.Equal([("a.jar", false, "1 B", 0), ("b.jar.disabled", true, "已禁用 · 2 B", 0)], Entries.Select(Entry => (Entry.Name, Entry.Disabled, Entry.Detail, Entry.Kind)));
    }

    [Fact]
    public void ImportAndDeleteGoThroughAStage()
    {
        string Root = Temp(), Source = Temp();
        Zip(Path.Combine(Source, "p.zip"), ("pack.mcmeta", """{"pack":{"description":[{"text":"Line\nOne"},{"text":"!"}]}}"""));
        Zip(Path.Combine(Source, "bad.zip"), ("readme.txt", ""));
        // Importing the same name again picks p (2).zip rather than overwriting. A zip without
        // pack.mcmeta is rejected with InvalidDataException and leaves no file behind.
        string Import(string Name) => Store.ImportFile(Root, Root, Kind.ResourcePack, Path.Combine(Source, Name), default);
        Import("p.zip");
        Assert.Equal(Path.Combine(Root, "p (2).zip"), Import("p.zip"));
        Assert.Throws<InvalidDataException>(() => Import("bad.zip"));
        Assert.Equal(["p (2).zip", "p.zip"], Names(Root));

        Directory.CreateDirectory(Path.Combine(Root, "w"));
        var Entries = Store.Scan(Root, Root, Kind.ResourcePack, default);
        // The text parts of the pack description are joined, with its line break turned into a
        // space, to form the end of the detail.
        Assert.EndsWith(" · Line One!", Entries[0].Detail);
        // Deleting the first two scanned entries removes both packs and leaves only the folder w.
        Store.DeleteMany(Root, Entries.Take(2), default);
        Assert.Equal(["w"], Names(Root));
        // A stage folder outside Root is refused with UnauthorizedAccessException, and that folder
        // survives.
        Assert.Throws<UnauthorizedAccessException>(() => Store.DeleteStage(Root, Source));
        Assert.True(Directory.Exists(Source));
    }

    // Loopback stand-in for the platforms and the file host.
    sealed class Platform : IDisposable
    {
        /// <summary>
        /// Holds a response body for each request path. The server's handler reads it on every
        /// request, so tests can fill it after construction.
        /// </summary>
        public readonly Dictionary<string, byte[]> Answers = [];
        readonly Loopback Server;
        public readonly string Base;

        public Platform()
        {
            Server = new(Context => Loopback.Reply(Context.Response, Answers.GetValueOrDefault(Context.Request.Url!.AbsolutePath)));
            Base = Server.Root.TrimEnd('/');
        }

        /// <summary>
        /// Passed to Check as its request function. It rewrites the real API hosts to the loopback
        /// base, then sends through ModDownload.DlModRequest so its parsing runs unchanged.
        /// </summary>
        public JToken? Request(string Url, HttpMethod Method, string? Body) => ModDownload.DlModRequest(
            Url.Replace("https://api.modrinth.com", Base).Replace("https://api.curseforge.com", Base), Method, Body, "application/json");

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// Builds a version_files answer keyed by the file hash. It has one primary file with its name,
    /// URL, size and the sha1 of Data, which Install checks the download against.
    /// </summary>
    static byte[] Version(string Hash, string Id, string Date, string FileName, string Url, byte[] Data) => Utf8($$$"""
        {"{{{Hash}}}":{"id":"{{{Id}}}","project_id":"P","version_number":"{{{Id}}}","date_published":"{{{Date}}}",
         "files":[{"primary":true,"filename":"{{{FileName}}}","url":"{{{Url}}}","size":{{{Data.Length}}},"hashes":{"sha1":"{{{Convert.ToHexStringLower(SHA1.HashData(Data))}}}"}}]}}
        """);

    [Fact]
    public void CheckFindsUpdatesAndInstallSwapsInTheCheckedFile()
    {
        using var Server = new Platform();
        var Mods = Temp();
        byte[] Old = Utf8("old a"), New = Utf8("new a!");
        File.WriteAllBytes(Path.Combine(Mods, "a.jar"), Old);
        File.WriteAllText(Path.Combine(Mods, "b.jar"), "unknown");
        // The hash of a.jar keys the answers. The fingerprint answer has no exact matches, so
        // b.jar gets no current version.
        var Hash = Updates.FileHash(Path.Combine(Mods, "a.jar"));
        Server.Answers["/v2/version_files"] = Version(Hash, "1.0", "2024-01-01", "a.jar", "", Old);
        Server.Answers["/v2/version_files/update"] = Version(Hash, "2.0", "2024-06-01", "a-2.jar", Server.Base + "/a-2.jar", New);
        Server.Answers["/v2/projects"] = Utf8("""[{"id":"P","title":"A Mod","project_type":"mod"}]""");
        Server.Answers["/v1/fingerprints/432"] = Utf8("""{"data":{"exactMatches":[]}}""");
        Server.Answers["/a-2.jar"] = New;

        // Check sends the hashes of the scanned jars and fills CurrentVersion, LatestVersion and
        // Project from the answers, in scan order.
        var Infos = Updates.Check(Mods, Store.Scan(Mods, Mods, Kind.Mod, default), Kind.Mod, "1.20.1", default, Server.Request);
        Assert.Equal(("1.0", "a-2.jar", "A Mod"), (Infos[0].CurrentVersion!.Version, Infos[0].LatestVersion!.FileName, Infos[0].Project!.RawName));
        Assert.Null(Infos[1].CurrentVersion);

        // A wrong hash, or a failed move (target taken), keeps the old file.
        void Install(Action<List<ModNet.NetFile>, CancellationToken>? Download = null) => Updates.Install(Mods, Infos, Kind.Mod, "1.20.1", default, Download);
        Assert.Throws<InvalidDataException>(() => Install((Files, _) => Files.ForEach(File => System.IO.File.WriteAllText(File.LocalPath, "broken"))));
        Directory.CreateDirectory(Path.Combine(Mods, "a-2.jar"));
        Assert.ThrowsAny<IOException>(() => Install());
        // After both failures, only the blocking directory has been added, and a.jar and b.jar are
        // untouched.
        Assert.Equal(["a-2.jar", "a.jar", "b.jar"], Names(Mods));
        Assert.Equal(Old, File.ReadAllBytes(Path.Combine(Mods, "a.jar")));
        Directory.Delete(Path.Combine(Mods, "a-2.jar"));
        // With the target name free, the verified a-2.jar is moved in and a.jar, whose name
        // differs, is removed.
        Install();
        Assert.Equal(["a-2.jar", "b.jar"], Names(Mods));
        Assert.Equal(New, File.ReadAllBytes(Path.Combine(Mods, "a-2.jar")));
    }

    [Fact]
    public void TheLocalModListIsReadAgainOnlyForTheChangedJar()
    {
        // The program's host touches the WPF mod page: the engine gets a host of the same shape.
        var Mods = Temp();
        // c.txt is not a mod file, so only the two jars are listed. ReadIds supplies mod ids only
        // for a.jar.
        foreach (var Name in new[] { "a.jar", "b.jar.disabled", "c.txt" }) File.WriteAllText(Path.Combine(Mods, Name), Name);
        var Online = new List<JObject>();
        // These host delegates take the place of the WPF page. TempPath points the cache at Mods,
        // and CacheVersion gives 22, which shows up in each cache passed to StartOnline, where the
        // test records it.
        var Engine = new PCLCS.LocalResourceLoaderEngine<LocalResourceFile, ResourceProject, ResourceVersion>(new()
        {
            ReadCompatibility = () => new() { Folder = Mods, ReadIds = (_, _) => new() { [Path.Combine(Mods, "a.jar")] = ["a"] } },
            CreateLocal = Name => new LocalResourceFile(Name), TempPath = () => Mods, CacheVersion = () => 22, DebugMode = () => false,
            CurrentVersion = () => null, IsUpdatingFolder = _ => false, SetShowProgress = _ => { }, SetLoadText = _ => { }, ReloadFolder = () => { },
            StartOnline = (_, Cache, _) => Online.Add(Cache)
        });
        List<LocalResourceFile> Output = [];
        List<LocalResourceFile> Load()
        {
            // LoadFiles hands its result to SetOutput, and Load returns what was handed over.
            Engine.LoadFiles(new() { CreateCancellationToken = () => default, Input = () => Mods, IsCanceled = () => false, SetOutput = Value => Output = Value });
            return Output;
        }
        var First = Load();
        Assert.Equal(["a.jar", "b.jar.disabled"], First.Select(Mod => Path.GetFileName(Mod.Path)));
        Assert.Equal(["a"], First[0].ModIds);
        // Only a.jar changes, so the second load builds a new entry for it while reusing the
        // b.jar.disabled object. The second online start sees cache version 22.
        File.WriteAllText(Path.Combine(Mods, "a.jar"), "changed");
        var Second = Load();
        Assert.Equal((false, true, 22), (First[0] == Second[0], First[1] == Second[1], (int)Online[1]["version"]!));
    }

    [Fact]
    public void TheLogoCachePathIsStableAndOnlyForWebAddresses()
    {
        // CachedPath gives a fixed file in the temp MyImage folder that stays the same for the
        // same web address, and null for an ftp address.
        static string? Cached(string Logo) => ResourceThumbnails.CachedPath(new(new JObject { ["id"] = Logo, ["title"] = "X", ["icon_url"] = Logo }));
        Assert.Equal(Path.Combine(ModBase.PathTemp, "MyImage", "1623655728.png"), Cached("https://cdn.example.org/a.png"));
        Assert.Null(Cached("ftp://cdn.example.org/a.png"));
    }

    [Fact]
    public void LocalGameDataRoundTripsJsonAndGuardsAtomicWrites()
    {
        // Root replaces the data root only inside try, and finally restores it even when an
        // assertion fails.
        var (Root, Previous) = (Temp(), LocalGameData.TestRoot);
        LocalGameData.TestRoot = Root;
        try
        {
            LocalGameData.WriteJson("x.json", new JObject { ["a"] = 1 });
            // A missing file reads as an empty object, and Address refuses a path that leaves the
            // root.
            Assert.Equal((1, 0), ((int)LocalGameData.ReadJson("x.json")["a"]!, LocalGameData.ReadJson("missing.json").Count));
            Assert.Throws<UnauthorizedAccessException>(() => LocalGameData.Address("../y.json"));
        }
        finally { LocalGameData.TestRoot = Previous; }

        var FileName = Path.Combine(Root, "data.bin");
        // With the check flag false, the first write just creates the file. With the check on, a
        // write proceeds only if the current file hashes to the given value. Hash([9]) does not
        // match, so it throws and [1] stays; Hash([1]) matches, so [2] is written and [1] is kept
        // in data.bin.bak.
        LocalGameData.AtomicWrite(FileName, [1], "", false);
        Assert.Throws<IOException>(() => LocalGameData.AtomicWrite(FileName, [2], LocalGameData.Hash([9]), true));
        Assert.Equal([1], File.ReadAllBytes(FileName));
        LocalGameData.AtomicWrite(FileName, [2], LocalGameData.Hash([1]), true);
        Assert.Equal([2, 1], [.. File.ReadAllBytes(FileName), .. File.ReadAllBytes(FileName + ".bak")]);
        // No temporary file is left beside the data file after the writes.
        Assert.Equal(["data.bin", "data.bin.bak", "x.json"], Names(Root));
    }
}
