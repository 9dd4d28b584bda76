using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;

namespace PCL.Tests;

public class ModpackUpdateTests
{
    private static string Sha1(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));
    private static string Read(string root, string relative) => File.ReadAllText(Path.Combine(root, relative));
    private static string Temp() => Directory.CreateTempSubdirectory().FullName;

    private static string Zip(string path, Dictionary<string, string> entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries) { using var writer = new StreamWriter(zip.CreateEntry(entry.Key).Open()); writer.Write(entry.Value); }
        return path;
    }

    // A Modrinth pack; remote files are (path, content their hash is made of, url).
    private static string Mrpack(string folder, string version, string minecraft, (string Path, string Content, string Url)[] remote, Dictionary<string, string> entries)
    {
        entries["modrinth.index.json"] = new JObject
        {
            ["name"] = "Pack", ["versionId"] = version, ["dependencies"] = new JObject { ["minecraft"] = minecraft, ["fabric-loader"] = "0.15.0" },
            ["files"] = new JArray(remote.Select(file => new JObject
            {
                ["path"] = file.Path, ["hashes"] = new JObject { ["sha1"] = Sha1(file.Content) }, ["downloads"] = new JArray(file.Url),
                ["env"] = new JObject { ["client"] = file.Path.Contains("server") ? "unsupported" : "required" }
            }))
        }.ToString();
        return Zip(Path.Combine(folder, version + ".mrpack"), entries);
    }

    // Loopback stand-in answering each path from the test's data; keeps the request bodies.
    private sealed class Server : IDisposable
    {
        private readonly HttpListener Listener = new();
        public readonly string Prefix;
        public readonly List<string> Bodies = new();

        public Server(Dictionary<string, string> answers)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Listener.Prefixes.Add(Prefix);
            Listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = Listener.GetContext(); } catch { return; }
                    lock (Bodies) Bodies.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                    if (answers.TryGetValue(context.Request.Url!.AbsolutePath, out var answer)) context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => Listener.Close();
    }

    // Pack 1.0 installed with personal options, a save, a user mod and an edited config; pack 2.0 to update to.
    private static (string Root, string VersionFolder, PackUpdatePlan Plan, Server Server) Scenario()
    {
        var folder = Temp();
        var root = Path.Combine(folder, ".minecraft");
        var server = new Server(new() { ["/a2"] = "a2", ["/n"] = "n" });
        var v1 = ModpackUpdate.ReadPackage(Mrpack(folder, "1.0", "1.20.1", [("mods/a.jar", "a1", ""), ("mods/b.jar", "b1", "")],
            new() { ["overrides/options.txt"] = "o1", ["overrides/config/c.cfg"] = "c1", ["overrides/config/d.cfg"] = "d1" }), Path.Combine(folder, "s1"), default);
        foreach (var (path, text) in new[] { ("mods/a.jar", "a1"), ("mods/b.jar", "b1"), ("options.txt", "mine"), ("config/c.cfg", "c1"), ("config/d.cfg", "edited"), ("mods/own.jar", "own"), ("saves/W/level.dat", "world") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllText(Path.Combine(root, path), text);
        }
        var v2 = ModpackUpdate.ReadPackage(Mrpack(folder, "2.0", "1.20.4", [("mods/a.jar", "a2", server.Prefix + "a2"), ("mods/n.jar", "n", server.Prefix + "n")],
            new() { ["overrides/options.txt"] = "o2", ["overrides/config/c.cfg"] = "c1", ["overrides/saves/W/level.dat"] = "pack" }), Path.Combine(folder, "s2"), default);
        return (root, Path.Combine(root, "versions", "Pack"), ModpackUpdate.Plan(root, ModpackUpdate.Manifest(v1), v2), server);
    }

    private static string Kind(PackUpdatePlan plan, int kind) => string.Join(" ", plan.Changes.Where(change => change.Kind == kind).Select(change => change.Relative).Order());

    [Fact]
    public void ReadsModrinthAndCurseForgeArchives()
    {
        var folder = Temp();
        var modrinth = ModpackUpdate.ReadPackage(Mrpack(folder, "1.0", "1.20.1", [("mods/a.jar", "a", "http://127.0.0.1/a"), ("mods/server.jar", "s", "")],
            new() { ["overrides/config/x.cfg"] = "common", ["client-overrides/config/x.cfg"] = "client" }), Path.Combine(folder, "m"), default);
        Assert.Equal((ResourcePlatforms.Modrinth, "1.20.1", "0.15.0"), (modrinth.Format, modrinth.Minecraft, modrinth.Loaders[ModLoaders.Fabric]));
        Assert.Equal(["config/x.cfg", "mods/a.jar"], modrinth.Files.Select(file => file.Relative).Order());
        Assert.Equal(Sha1("a"), modrinth.Files.Single(file => file.Relative == "mods/a.jar").Hash);
        Assert.Equal("client", Read(Path.Combine(folder, "m"), "config/x.cfg"));

        using var server = new Server(new()
        {
            ["/v1/mods/files"] = $"{{data:[{{id:1001,modId:10,fileName:'b.jar',hashes:[{{algo:1,value:'{Sha1("b")}'}}]}},{{id:2002,modId:20,fileName:'r.zip',downloadUrl:'http://127.0.0.1/r'}}]}}",
            ["/v1/mods"] = "{data:[{id:10,classId:6},{id:20,classId:12}]}"
        });
        var manifest = "{name:'CF',version:'3',overrides:'overrides',minecraft:{version:'1.20.1',modLoaders:[{id:'forge-47.1.0'}]},files:[{projectID:10,fileID:1001},{projectID:20,fileID:2002}]}";
        var curse = ModpackUpdate.ReadPackage(Zip(Path.Combine(folder, "cf.zip"), new() { ["manifest.json"] = manifest, ["overrides/options.txt"] = "o" }), Path.Combine(folder, "c"), default,
            (url, method, body) => ModDownload.DlModRequest(url.Replace("https://api.curseforge.com/", server.Prefix), method, body, "application/json"));
        Assert.Equal((ResourcePlatforms.CurseForge, "47.1.0"), (curse.Format, curse.Loaders[ModLoaders.Forge]));
        Assert.Equal(["mods/b.jar", "options.txt", "resourcepacks/r.zip"], curse.Files.Select(file => file.Relative).Order());
        Assert.Equal("https://edge.forgecdn.net/files/1/1/b.jar", curse.Files.Single(file => file.Relative == "mods/b.jar").Urls.Single());
        Assert.Contains(server.Bodies, body => body.Contains("1001") && body.Contains("2002"));
        Assert.Equal("o", Read(Path.Combine(folder, "c"), "options.txt"));
    }

    [Fact]
    public void RecordsTheInstalledPackAndReadsItBack()
    {
        var folder = Temp();
        var versionFolder = Path.Combine(folder, "versions", "Pack");
        Assert.Null(ModpackUpdate.ReadManifest(versionFolder));
        ModpackUpdate.RecordInstalled(Mrpack(folder, "1.0", "1.20.1", [("mods/a.jar", "a", "")], new()), versionFolder, new JObject { ["ProjectId"] = "p1" });
        var record = ModpackUpdate.ReadManifest(versionFolder);
        Assert.Equal(("Pack", "1.0", "p1"), ((string)record["Name"], (string)record["Version"], (string)record["Source"]["ProjectId"]));
        Assert.Equal(Sha1("a"), (string)record["Files"]["mods/a.jar"]["Hash"]);
        Assert.Equal("1.0", (string)ModpackUpdate.Detect(versionFolder)["Version"]);
    }

    [Fact]
    public void PlansAddedUpdatedRemovedAndPreservedChanges()
    {
        var (_, _, plan, server) = Scenario();
        server.Dispose();
        Assert.Equal(("mods/n.jar", "mods/a.jar", "mods/b.jar"), (Kind(plan, 0), Kind(plan, 1), Kind(plan, 2)));
        Assert.Equal("config/d.cfg options.txt saves/W/level.dat", Kind(plan, 3));
    }

    [Fact]
    public void DownloadsThePlansFilesAndRefusesAWrongHash()
    {
        var (root, _, plan, server) = Scenario();
        using (server)
        {
            ModpackUpdate.DownloadChanges(plan, plan.Package.Stage, default);
            Assert.Equal(("a2", "n"), (Read(plan.Package.Stage, "mods/a.jar"), Read(plan.Package.Stage, "mods/n.jar")));
            var folder = Temp();
            var bad = ModpackUpdate.ReadPackage(Mrpack(folder, "3.0", "1.20.4", [("mods/x.jar", "expected", server.Prefix + "a2")], new()), Path.Combine(folder, "s"), default);
            Assert.ThrowsAny<Exception>(() => ModpackUpdate.DownloadChanges(ModpackUpdate.Plan(root, null, bad), bad.Stage, default));
            Assert.False(File.Exists(Path.Combine(bad.Stage, "mods/x.jar")));
        }
    }

    [Fact]
    public void CommitsAPlanAndRecoversAnInterruptedTransaction()
    {
        var (root, versionFolder, plan, server) = Scenario();
        using (server) ModpackUpdate.DownloadChanges(plan, plan.Package.Stage, default);
        ModpackUpdate.Commit(plan, versionFolder, default);
        Assert.Equal(("a2", "n", "mine", "edited", "own", "world"), (Read(root, "mods/a.jar"), Read(root, "mods/n.jar"), Read(root, "options.txt"),
            Read(root, "config/d.cfg"), Read(root, "mods/own.jar"), Read(root, "saves/W/level.dat")));
        Assert.False(File.Exists(Path.Combine(root, "mods/b.jar")));
        Assert.Equal("2.0", (string)ModpackUpdate.ReadManifest(versionFolder)["Version"]);

        var source = Path.Combine(Temp(), "z");
        File.WriteAllText(source, "z");
        using var cancel = new CancellationTokenSource();
        Assert.ThrowsAny<OperationCanceledException>(() => ModpackUpdate.ApplyTransactionWithProgress(root, versionFolder,
            [new("mods/a.jar", source, Sha1("z")), new("mods/fresh.jar", source, null!), new("mods/n.jar", null!, null!)], cancel.Token, _ => cancel.Cancel()));
        Assert.Single(ModpackUpdate.Pending(versionFolder));
        Assert.Equal("z", Read(root, "mods/a.jar"));
        Assert.Throws<InvalidOperationException>(() => ModpackUpdate.ApplyTransaction(root, versionFolder, [], default));
        ModpackUpdate.Recover(versionFolder, root);
        Assert.Empty(ModpackUpdate.Pending(versionFolder));
        Assert.Equal(("a2", "n"), (Read(root, "mods/a.jar"), Read(root, "mods/n.jar")));
        Assert.False(File.Exists(Path.Combine(root, "mods/fresh.jar")));
    }

    [Theory]
    [InlineData("mods\\a.jar", "mods/a.jar")]
    [InlineData("./config//x.cfg", "config/x.cfg")]
    [InlineData("../escape.txt", null)]
    [InlineData("/etc/passwd", null)]
    [InlineData("C:/x", null)]
    public void RelativePathsAreNormalisedAndEscapesRefused(string value, string? expected)
    {
        if (expected == null) Assert.ThrowsAny<ArgumentException>(() => ModpackUpdate.RelativePath(value));
        else Assert.Equal(expected, ModpackUpdate.RelativePath(value));
    }

    [Fact]
    public void FlowRefusesWhileTheInstanceIsLockedOrAGameRuns()
    {
        var instance = new ModMinecraft.McInstance(Path.Combine(Temp(), "versions", "Pack"));
        string Attempt()
        {
            var before = File.Exists(MeloongCore.Logger.LogFile) ? new FileInfo(MeloongCore.Logger.LogFile).Length : 0;
            ModpackUpdateFlow.Start(instance, false);
            using var log = new FileStream(MeloongCore.Logger.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = before };
            return new StreamReader(log).ReadToEnd();
        }
        var owner = new object();
        Assert.True(ModMinecraft.McInstanceLock.TryAcquire(owner, instance.PathVersion));
        try { Assert.Contains("该实例正被其他任务使用", Attempt()); }
        finally { ModMinecraft.McInstanceLock.Release(owner); }
        var game = new ModWatcher.Watcher { GameProcess = System.Diagnostics.Process.GetCurrentProcess(), Instance = instance };
        lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Add(game);
        try { Assert.Contains("请先关闭正在运行的游戏", Attempt()); }
        finally { lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Remove(game); }
        Assert.False(ModpackUpdateFlow.IsUpdating);
    }

    [Fact]
    public void PreviewAndVersionChoiceGiveWhatTheViewsShow()
    {
        var package = new PackUpdatePackage { Minecraft = "1.20.4", Loaders = { [ModLoaders.Fabric] = "0.15.0" } };
        Assert.Equal("Minecraft 1.20.1 → 1.20.4，Fabric 0.14.0 → 0.15.0", ModpackUpdatePreviewController<PackUpdateFile, PackUpdatePackage, PackUpdateChange,
            PackUpdatePlan, DayOfWeek, object, object>.RuntimeSummary(package, "1.20.1", new() { [ModLoaders.Fabric] = "0.14.0" }));
        var channel = ModpackVersionSelectController<ResourceVersion, object, object, object>.ChannelOf(new ResourceVersion { ReleaseType = ResourceVersion.ReleaseTypes.Beta });
        Assert.Equal((1, "测试版"), (channel, ModpackVersionSelectController<ResourceVersion, object, object, object>.ChannelName(channel)));
    }
}
