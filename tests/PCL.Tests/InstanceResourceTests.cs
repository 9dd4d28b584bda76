using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PCL.Tests;

public class InstanceResourceTests
{
    private static string Sha1(byte[] Data) => Convert.ToHexStringLower(SHA1.HashData(Data));

    private static void Zip(string FileName, params string[] Entries)
    {
        using var Archive = ZipFile.Open(FileName, ZipArchiveMode.Create);
        for (var i = 0; i < Entries.Length; i += 2)
            using (var Writer = new StreamWriter(Archive.CreateEntry(Entries[i]).Open())) Writer.Write(Entries[i + 1]);
    }

    [Theory]
    [InlineData("sub/x.jar", false, true)]
    [InlineData("../x.jar", false, false)]
    [InlineData("sub/../../x", false, false)]
    [InlineData(".", false, false)]
    [InlineData(".", true, true)]
    public void EnsureWithinRefusesPathsOutsideTheRoot(string Name, bool AllowRoot, bool Allowed)
    {
        var Root = Directory.CreateTempSubdirectory().FullName;
        var Error = Record.Exception(() => InstanceResourceStore.EnsureWithin(Root, Name, AllowRoot));
        Assert.Equal(Allowed, Error is null);
    }

    [Theory]
    [InlineData("a:b?", "a_b_")]
    [InlineData("x/../y", "x_.._y")]
    [InlineData(" name. ", "name")]
    [InlineData("...", "_")]
    public void SafeNameMakesAFileName(string Value, string Expected) =>
        Assert.Equal(Expected, InstanceResourceStore.SafeName(Value));

    [Fact]
    public void ScanListsEnabledAndDisabledModsAndPackDescriptions()
    {
        var Root = Directory.CreateTempSubdirectory().FullName;
        var Mods = Directory.CreateDirectory(Path.Combine(Root, "mods")).FullName;
        File.WriteAllText(Path.Combine(Mods, "b.jar.disabled"), "bb");
        File.WriteAllText(Path.Combine(Mods, "a.jar"), "a");
        File.WriteAllText(Path.Combine(Mods, "notes.txt"), "x");
        Directory.CreateDirectory(Path.Combine(Mods, ".PCLStage-1"));
        var Entries = InstanceResourceStore.Scan(Mods, Mods, InstanceResourceKind.Mod, default);
        Assert.Equal(["a.jar", "b.jar.disabled"], Entries.Select(Entry => Entry.Name));
        Assert.All(Entries, Entry => Assert.Equal((int)InstanceResourceKind.Mod, Entry.Kind));
        Assert.False(Entries[0].Disabled);
        Assert.True(Entries[1].Disabled);
        Assert.Equal("1 B", Entries[0].Detail);
        Assert.Equal("已禁用 · 2 B", Entries[1].Detail);

        var Packs = InstanceResourceStore.Root(Root, InstanceResourceKind.ResourcePack);
        Directory.CreateDirectory(Packs);
        Zip(Path.Combine(Packs, "p.zip"), "pack.mcmeta", """{"pack":{"description":[{"text":"Line\nOne"},{"text":"!"}]}}""");
        var Pack = Assert.Single(InstanceResourceStore.Scan(Packs, Packs, InstanceResourceKind.ResourcePack, default));
        Assert.EndsWith(" · Line One!", Pack.Detail);
        Assert.Throws<UnauthorizedAccessException>(() => InstanceResourceStore.Scan(Mods, Packs, InstanceResourceKind.ResourcePack, default));
    }

    [Fact]
    public void ImportStagesAndAppliesAndABadPackageLeavesTheFolderAsItWas()
    {
        var Root = Directory.CreateTempSubdirectory().FullName;
        var Source = Directory.CreateTempSubdirectory().FullName;
        Zip(Path.Combine(Source, "p.zip"), "pack.mcmeta", "{}");
        Zip(Path.Combine(Source, "bad.zip"), "readme.txt", "");
        var First = InstanceResourceStore.ImportFile(Root, Root, InstanceResourceKind.ResourcePack, Path.Combine(Source, "p.zip"), default);
        var Second = InstanceResourceStore.ImportFile(Root, Root, InstanceResourceKind.ResourcePack, Path.Combine(Source, "p.zip"), default);
        Assert.Equal(["p (2).zip", "p.zip"], Directory.GetFileSystemEntries(Root).Select(Path.GetFileName).Order());
        Assert.Equal(Path.Combine(Root, "p (2).zip"), Second);
        Assert.Throws<InvalidDataException>(() => InstanceResourceStore.ImportFile(Root, Root, InstanceResourceKind.ResourcePack, Path.Combine(Source, "bad.zip"), default));
        Assert.Equal(2, Directory.GetFileSystemEntries(Root).Length);

        // One item outside the root stops the whole delete.
        Directory.CreateDirectory(Path.Combine(Root, "w"));
        var Entries = InstanceResourceStore.Scan(Root, Root, InstanceResourceKind.ResourcePack, default);
        Assert.Throws<UnauthorizedAccessException>(() => InstanceResourceStore.DeleteMany(Root, Entries.Append(new InstanceResourceEntry { FullPath = Source }), default));
        Assert.Equal(3, Directory.GetFileSystemEntries(Root).Length);
        InstanceResourceStore.DeleteMany(Root, Entries.Take(2), default);
        Assert.Equal(["w"], Directory.GetFileSystemEntries(Root).Select(Path.GetFileName));
        Assert.Throws<UnauthorizedAccessException>(() => InstanceResourceStore.DeleteStage(Root, Source));
        Assert.True(Directory.Exists(Source));
    }

    /// <summary>
    /// A loopback stand-in for Modrinth and CurseForge: answers by path, counting the requests.
    /// </summary>
    private sealed class Platform : IDisposable
    {
        public readonly Dictionary<string, byte[]> Answers = [];
        public readonly HttpListener Listener = new();
        public readonly string Base;

        public Platform()
        {
            var Probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            Base = $"http://127.0.0.1:{((IPEndPoint)Probe.LocalEndpoint).Port}";
            Probe.Stop();
            Listener.Prefixes.Add(Base + "/");
            Listener.Start();
            Task.Run(async () =>
            {
                while (Listener.IsListening)
                {
                    var Context = await Listener.GetContextAsync();
                    var Found = Answers.TryGetValue(Context.Request.Url!.AbsolutePath, out var Body);
                    Context.Response.StatusCode = Found ? 200 : 404;
                    if (Found) await Context.Response.OutputStream.WriteAsync(Body);
                    Context.Response.Close();
                }
            });
        }

        public JToken? Request(string Url, HttpMethod Method, string? Body) => ModDownload.DlModRequest(
            Url.Replace("https://api.modrinth.com", Base).Replace("https://api.curseforge.com", Base), Method, Body, "application/json");

        public void Dispose() => Listener.Close();
    }

    private static JObject Version(string Id, string Date, string FileName, string Url, byte[] Data) => new()
    {
        ["id"] = Id, ["project_id"] = "P", ["version_number"] = Id, ["date_published"] = Date, ["loaders"] = new JArray("fabric"),
        ["files"] = new JArray(new JObject { ["primary"] = true, ["filename"] = FileName, ["url"] = Url, ["size"] = Data.Length, ["hashes"] = new JObject { ["sha1"] = Sha1(Data) } })
    };

    [Fact]
    public void CheckFindsUpdatesOnThePlatformAndInstallReplacesTheFileAfterItsHash()
    {
        using var Server = new Platform();
        var Mods = Directory.CreateTempSubdirectory().FullName;
        byte[] Old = Encoding.UTF8.GetBytes("old a"), New = Encoding.UTF8.GetBytes("new a!");
        File.WriteAllBytes(Path.Combine(Mods, "a.jar"), Old);
        File.WriteAllText(Path.Combine(Mods, "b.jar"), "unknown");
        var Hash = Sha1(Old);
        Server.Answers["/v2/version_files"] = Encoding.UTF8.GetBytes(new JObject { [Hash] = Version("1.0", "2024-01-01T00:00:00Z", "a.jar", "", Old) }.ToString());
        Server.Answers["/v2/version_files/update"] = Encoding.UTF8.GetBytes(new JObject { [Hash] = Version("2.0", "2024-06-01T00:00:00Z", "a-2.jar", Server.Base + "/files/a-2.jar", New) }.ToString());
        Server.Answers["/v2/projects"] = Encoding.UTF8.GetBytes("""[{"id":"P","title":"A Mod","slug":"a-mod","project_type":"mod"}]""");
        Server.Answers["/v1/fingerprints/432"] = Encoding.UTF8.GetBytes("""{"data":{"exactMatches":[]}}""");
        Server.Answers["/files/a-2.jar"] = New;

        var Infos = InstanceResourceUpdates.Check(Mods, InstanceResourceStore.Scan(Mods, Mods, InstanceResourceKind.Mod, default),
            InstanceResourceKind.Mod, "1.20.1", default, Server.Request);
        Assert.Equal(2, Infos.Count);
        var A = Infos.Single(Info => Info.Entry.Name == "a.jar");
        Assert.Equal("1.0", A.CurrentVersion!.Version);
        Assert.Equal("a-2.jar", A.LatestVersion!.FileName);
        Assert.Equal("A Mod", A.Project!.RawName);
        Assert.Null(Infos.Single(Info => Info.Entry.Name == "b.jar").CurrentVersion);

        // A download whose hash is wrong, or a move that fails, leaves the old file in place.
        Assert.Throws<InvalidDataException>(() => InstanceResourceUpdates.Install(Mods, Infos, InstanceResourceKind.Mod, "1.20.1", default,
            (Files, _) => Files.ForEach(File => System.IO.File.WriteAllText(File.LocalPath, "broken"))));
        Directory.CreateDirectory(Path.Combine(Mods, "a-2.jar"));
        Assert.ThrowsAny<IOException>(() => InstanceResourceUpdates.Install(Mods, Infos, InstanceResourceKind.Mod, "1.20.1", default));
        Assert.Equal(["a-2.jar", "a.jar", "b.jar"], Directory.GetFileSystemEntries(Mods).Select(Path.GetFileName).Order());
        Assert.Equal(Old, File.ReadAllBytes(Path.Combine(Mods, "a.jar")));

        Directory.Delete(Path.Combine(Mods, "a-2.jar"));
        InstanceResourceUpdates.Install(Mods, Infos, InstanceResourceKind.Mod, "1.20.1", default);
        Assert.Equal(["a-2.jar", "b.jar"], Directory.GetFileSystemEntries(Mods).Select(Path.GetFileName).Order());
        Assert.Equal(New, File.ReadAllBytes(Path.Combine(Mods, "a-2.jar")));
    }

    [Fact]
    public void TheLocalModListIsReadAgainOnlyForTheChangedJar()
    {
        // The program's host reaches the mod page (a WPF type), so the engine gets a host with the same shape here.
        var Mods = Directory.CreateTempSubdirectory().FullName;
        foreach (var Name in new[] { "a.jar", "b.jar.disabled", "c.txt" }) File.WriteAllText(Path.Combine(Mods, Name), Name);
        var Online = new List<JObject>();
        var Engine = new PCLCS.LocalResourceLoaderEngine<LocalResourceFile, ResourceProject, ResourceVersion>(new()
        {
            ReadCompatibility = () => new() { Folder = Mods, ReadIds = (_, _) => new() { [Path.Combine(Mods, "a.jar")] = ["a"] } },
            CreateLocal = Name => new LocalResourceFile(Name), TempPath = () => Mods, CacheVersion = () => 22, DebugMode = () => false,
            CurrentVersion = () => null, IsUpdatingFolder = _ => false, SetShowProgress = _ => { }, SetLoadText = _ => { }, ReloadFolder = () => { },
            StartOnline = (_, Cache, _) => Online.Add(Cache)
        });
        List<LocalResourceFile> Load()
        {
            List<LocalResourceFile> Output = [];
            Engine.LoadFiles(new() { CreateCancellationToken = () => default, Input = () => Mods, IsCanceled = () => false, SetOutput = Value => Output = Value });
            return Output;
        }
        var First = Load();
        Assert.Equal(["a.jar", "b.jar.disabled"], First.Select(Mod => Path.GetFileName(Mod.Path)));
        Assert.Equal(["a"], First[0].ModIds);
        File.WriteAllText(Path.Combine(Mods, "a.jar"), "changed");
        var Second = Load();
        Assert.NotSame(First[0], Second[0]);
        Assert.Same(First[1], Second[1]);
        Assert.Equal(22, (int)Online[1]["version"]!);
    }

    [Fact]
    public void TheLogoCachePathIsStableAndOnlyForWebAddresses()
    {
        static ResourceProject Project(string Logo) => new(new JObject { ["id"] = "x" + Logo.Length, ["title"] = "X", ["icon_url"] = Logo });
        var Path1 = ResourceThumbnails.CachedPath(Project("https://cdn.example.org/a.png"));
        Assert.Equal(Path1, ResourceThumbnails.CachedPath(Project("https://cdn.example.org/a.png")));
        Assert.Equal(Path.Combine(ModBase.PathTemp, "MyImage", "1623655728.png"), Path1);
        Assert.NotEqual(Path1, ResourceThumbnails.CachedPath(Project("https://cdn.example.org/b.png")));
        Assert.Null(ResourceThumbnails.CachedPath(Project("ftp://cdn.example.org/a.png")));
    }

    [Fact]
    public void LocalGameDataRoundTripsJsonAndGuardsAtomicWrites()
    {
        var Root = Directory.CreateTempSubdirectory().FullName;
        var Previous = LocalGameData.TestRoot;
        LocalGameData.TestRoot = Root;
        try
        {
            LocalGameData.WriteJson("x.json", new JObject { ["a"] = 1 });
            Assert.Equal(1, (int)LocalGameData.ReadJson("x.json")["a"]!);
            Assert.True(File.Exists(Path.Combine(Root, "x.json")));
            Assert.Empty(LocalGameData.ReadJson("missing.json"));
            Assert.ThrowsAny<UnauthorizedAccessException>(() => LocalGameData.Address("../y.json"));
        }
        finally { LocalGameData.TestRoot = Previous; }

        var FileName = Path.Combine(Root, "data.bin");
        LocalGameData.AtomicWrite(FileName, [1], "", false);
        Assert.Throws<IOException>(() => LocalGameData.AtomicWrite(FileName, [2], LocalGameData.Hash([9]), true));
        Assert.Equal([1], File.ReadAllBytes(FileName));
        LocalGameData.AtomicWrite(FileName, [2], LocalGameData.Hash([1]), true);
        Assert.Equal([2], File.ReadAllBytes(FileName));
        Assert.Equal([1], File.ReadAllBytes(FileName + ".bak"));
        Assert.Equal(["data.bin", "data.bin.bak", "x.json"], Directory.GetFiles(Root).Select(Path.GetFileName).Order());
    }
}
