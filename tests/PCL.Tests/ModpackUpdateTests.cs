using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;
using static PCL.Tests.TestFiles;

namespace PCL.Tests;

using Preview = ModpackUpdatePreviewController<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, DayOfWeek, object, object>;
using Choice = ModpackVersionSelectController<ResourceVersion, object, object, object>;

// In the Foundation collection: one test puts a running game in ModWatcher.McWatcherList, which other hosts read.
[Collection("Foundation")]
public class ModpackUpdateTests
{
    static string Sha1(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));
    static string Read(string root, string relative) => File.ReadAllText(Path.Combine(root, relative));
    static string Zip(string path, Dictionary<string, string> entries) => TestFiles.Zip(path, entries.Select(entry => (entry.Key, (object)entry.Value)));

    // Remote files: (path, sha1 source, url).
    static string Mrpack(string version, (string Path, string Content, string Url)[] remote, Dictionary<string, string> entries)
    {
        var files = remote.Select(f => $"{{path:'{f.Path}',hashes:{{sha1:'{Sha1(f.Content)}'}},downloads:['{f.Url}'],env:{{client:'{(f.Path.Contains("server") ? "unsupported" : "")}'}}}}");
        entries["modrinth.index.json"] = $"{{name:'Pack',versionId:'{version}',dependencies:{{minecraft:'1.20.{version[0]}','fabric-loader':'0.15.0'}},files:[{string.Join(",", files)}]}}";
        return Zip(Path.Combine(Temp(), version + ".mrpack"), entries);
    }

    static Loopback Server(Dictionary<string, string> answers) => new(context =>
        Loopback.Reply(context.Response, answers.TryGetValue(context.Request.Url!.AbsolutePath, out var answer) ? Encoding.UTF8.GetBytes(answer) : null));

    // Pack 1.0 installed plus the player's files; pack 4.0 to come.
    static (string Root, string Version, PackUpdatePlan Plan, Loopback Server) Scenario()
    {
        var root = Path.Combine(Temp(), ".minecraft");
        var server = Server(new() { ["/a2"] = "a2", ["/n"] = "n" });
        var v1 = ModpackUpdate.ReadPackage(Mrpack("1.0", [("mods/a.jar", "a1", ""), ("mods/b.jar", "b1", "")],
            new() { ["overrides/options.txt"] = "o1", ["overrides/config/c.cfg"] = "c1", ["overrides/config/d.cfg"] = "d1" }), Temp(), default);
        ZipFile.ExtractToDirectory(Zip(Path.Combine(Temp(), "disk.zip"), new() { ["mods/a.jar"] = "a1", ["mods/b.jar"] = "b1", ["mods/own.jar"] = "own",
            ["options.txt"] = "mine", ["config/c.cfg"] = "c1", ["config/d.cfg"] = "edit", ["saves/W/level.dat"] = "world" }), root);
        var v2 = ModpackUpdate.ReadPackage(Mrpack("4.0", [("mods/a.jar", "a2", server.Root + "a2"), ("mods/n.jar", "n", server.Root + "n")],
            new() { ["overrides/options.txt"] = "o2", ["overrides/config/c.cfg"] = "c1", ["overrides/saves/W/level.dat"] = "pack" }), Temp(), default);
        return (root, Path.Combine(root, "versions", "Pack"), ModpackUpdate.Plan(root, ModpackUpdate.Manifest(v1), v2), server);
    }

    static string Kind(PackUpdatePlan plan, int kind) => string.Join(" ", plan.Changes.Where(c => Preview.Classify(c) == kind).Select(c => c.Relative).Order());
    static string Names(PackUpdatePackage package) => string.Join(" ", package.Files.Select(f => f.Relative).Order());

    [Fact]
    public void ReadsModrinthAndCurseForgeArchives()
    {
        var folder = Temp();
        var modrinth = ModpackUpdate.ReadPackage(Mrpack("1.0", [("mods/a.jar", "a", ""), ("mods/server.jar", "s", "")],
            new() { ["overrides/config/x.cfg"] = "all", ["client-overrides/config/x.cfg"] = "client" }), folder + "/m", default);
        Assert.Equal(("1.20.1", "0.15.0", "config/x.cfg mods/a.jar"), (modrinth.Minecraft, modrinth.Loaders[ModLoaders.Fabric], Names(modrinth)));
        Assert.Equal("client", Read(folder + "/m", "config/x.cfg"));

        using var server = Server(new()
        {
            ["/v1/mods/files"] = "{data:[{id:1001,modId:10,fileName:'b.jar'},{id:2002,modId:20,fileName:'r.zip',downloadUrl:'http://127.0.0.1/r'}]}",
            ["/v1/mods"] = "{data:[{id:10,classId:6},{id:20,classId:12}]}"
        });
        var manifest = "{overrides:'overrides',minecraft:{version:'1.20.1',modLoaders:[{id:'forge-47.1.0'}]},files:[{projectID:10,fileID:1001},{projectID:20,fileID:2002}]}";
        var curse = ModpackUpdate.ReadPackage(Zip(Path.Combine(folder, "cf.zip"), new() { ["manifest.json"] = manifest, ["overrides/options.txt"] = "o" }), Temp(), default,
            (url, method, body) => ModDownload.DlModRequest(url.Replace("https://api.curseforge.com/", server.Root), method, body, "application/json"));
        Assert.Equal(("47.1.0", "mods/b.jar options.txt resourcepacks/r.zip"), (curse.Loaders[ModLoaders.Forge], Names(curse)));
        Assert.Equal("https://edge.forgecdn.net/files/1/1/b.jar", curse.Files[0].Urls[0]);
    }

    [Fact]
    public void RecordsTheInstalledPack()
    {
        var version = Path.Combine(Temp(), "versions", "Pack");
        ModpackUpdate.RecordInstalled(Mrpack("1.0", [("mods/a.jar", "a", "")], new()), version, new JObject { ["ProjectId"] = "p1" });
        var record = ModpackUpdate.ReadManifest(version);
        Assert.Equal(("1.0", "p1", Sha1("a")), ((string)record["Version"], (string)record["Source"]["ProjectId"], (string)record["Files"]["mods/a.jar"]["Hash"]));
        Assert.Equal("1.0", (string)ModpackUpdate.Detect(version)["Version"]);
    }

    [Fact]
    public void PlansTheChangesThePreviewCounts()
    {
        var (_, _, plan, server) = Scenario();
        server.Dispose();
        Assert.Equal(("mods/n.jar", "mods/a.jar", "mods/b.jar"), (Kind(plan, 0), Kind(plan, 1), Kind(plan, 2)));
        Assert.Equal("config/d.cfg options.txt saves/W/level.dat", Kind(plan, 3));
        Assert.Equal("Minecraft 1.20.1 → 1.20.4，Fabric 0.14.0 → 0.15.0", Preview.RuntimeSummary(plan.Package, "1.20.1", new() { [ModLoaders.Fabric] = "0.14.0" }));
    }

    [Fact]
    public void DownloadsCheckedFiles()
    {
        var (root, _, plan, server) = Scenario();
        using var _ = server;
        ModpackUpdate.DownloadChanges(plan, plan.Package.Stage, default);
        Assert.Equal(("a2", "n"), (Read(plan.Package.Stage, "mods/a.jar"), Read(plan.Package.Stage, "mods/n.jar")));
        var bad = ModpackUpdate.ReadPackage(Mrpack("3.0", [("mods/x.jar", "x", server.Root + "a2")], new()), Temp(), default);
        Assert.ThrowsAny<Exception>(() => ModpackUpdate.DownloadChanges(ModpackUpdate.Plan(root, null, bad), bad.Stage, default));
    }

    [Fact]
    public void CommitsAndRecoversTransactions()
    {
        var (root, version, plan, server) = Scenario();
        using (server) ModpackUpdate.DownloadChanges(plan, plan.Package.Stage, default);
        ModpackUpdate.Commit(plan, version, default);
        string State() => string.Join(" ", new[] { "mods/a.jar", "mods/n.jar", "options.txt", "config/d.cfg", "mods/own.jar", "saves/W/level.dat", "mods/b.jar", "mods/z.jar" }
            .Select(p => File.Exists(Path.Combine(root, p)) ? Read(root, p) : "-"));
        Assert.Equal("a2 n mine edit own world - -", State());
        Assert.Equal("4.0", (string)ModpackUpdate.ReadManifest(version)["Version"]);

        var source = Path.Combine(Temp(), "z");
        File.WriteAllText(source, "z");
        Assert.ThrowsAny<ArgumentException>(() => ModpackUpdate.ApplyTransaction(root, version, [new("../z", source, null!)], default));
        using var cancel = new CancellationTokenSource();
        Assert.ThrowsAny<OperationCanceledException>(() => ModpackUpdate.ApplyTransactionWithProgress(root, version,
            [new("mods/a.jar", source, Sha1("z")), new("mods/z.jar", source, null!), new("mods/n.jar", null!, null!)], cancel.Token, _ => cancel.Cancel()));
        Assert.Equal(("z", 1), (Read(root, "mods/a.jar"), ModpackUpdate.Pending(version).Count));
        ModpackUpdate.Recover(version, root);
        Assert.Equal(("a2 n mine edit own world - -", 0), (State(), ModpackUpdate.Pending(version).Count));
    }

    [Fact]
    public void FlowRefusesWhileLockedOrAGameRuns()
    {
        var instance = new ModMinecraft.McInstance(Path.Combine(Temp(), "versions", "Pack"));
        string Attempt()
        {
            var before = new FileInfo(MeloongCore.Logger.LogFile) is { Exists: true } log ? log.Length : 0;
            ModpackUpdateFlow.Start(instance, false);
            using var reader = new StreamReader(new FileStream(MeloongCore.Logger.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = before });
            return reader.ReadToEnd();
        }
        var owner = new object();
        ModMinecraft.McInstanceLock.TryAcquire(owner, instance.PathVersion);
        try { Assert.Contains("该实例正被其他任务使用", Attempt()); }
        finally { ModMinecraft.McInstanceLock.Release(owner); }
        var game = new ModWatcher.Watcher { GameProcess = System.Diagnostics.Process.GetCurrentProcess(), Instance = instance };
        lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Add(game);
        try { Assert.Contains("请先关闭正在运行的游戏", Attempt()); }
        finally { lock (ModWatcher.McWatcherList) ModWatcher.McWatcherList.Remove(game); }
        Assert.Equal("测试版", Choice.ChannelName(Choice.ChannelOf(new ResourceVersion { ReleaseType = ResourceVersion.ReleaseTypes.Beta })));
    }
}
