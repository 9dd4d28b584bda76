/*
 * Tests a mix of launcher pieces: the modpack mode controller driven through delegates; platform
 * project lookups and merged search against answers from the Platforms handler; export isolation
 * read back from an archive; world installation from a zip; and the toolbox download session's
 * backup of an existing file. Platforms takes ModNet's transport when built and returns it on
 * dispose, so tests using it must dispose it. The other tests work only on temp folders.
 */
using System.Collections.Specialized;
using System.IO.Compression;
using System.Net;
using System.Web;
using Newtonsoft.Json.Linq;
using PCLCS;
using static PCLCS.ResourcePlatforms;
using Isolation = PCL.ExportedVersionIsolation;
using Xunit;
using static PCL.Tests.TestFiles;

namespace PCL.Tests;

// In the Java collection (not in parallel): two tests put their platforms in ModNet's transport.
[Collection("Java")]
public class ModpackModeAndResourcesTests
{
    // Put in ModNet's transport until disposed: answers the platform hosts from test data, passes others on.
    private sealed class Platforms : HttpMessageHandler
    {
        /// <summary>
        /// Read at initialisation, before the constructor installs this handler, so it is the
        /// transport to forward to and to restore.
        /// </summary>
        readonly HttpMessageHandler Inner = ModNet.Transport;
        /// <summary>
        /// Keyed by host plus path without the query; an answer function that returns null turns
        /// the request into a 404.
        /// </summary>
        readonly Dictionary<string, Func<NameValueCollection, string?>> Answers = [];

        public Platforms() => ModNet.Transport = this;

        public void Answer(string HostAndPath, Func<NameValueCollection, string?> Answer)
        {
            // Guarded by the same lock as the read in SendAsync, since a test may swap an answer
            // between requests.
            lock (Answers) Answers[HostAndPath] = Answer;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token)
        {
            var U = Request.RequestUri!;
            // Other hosts go to the saved transport. The invoker is told not to dispose it,
            // because it is put back into ModNet later.
            if (U.Host is not ("api.modrinth.com" or "api.curseforge.com")) return new HttpMessageInvoker(Inner, false).SendAsync(Request, Token);
            string? Body;
            // The query string is parsed into name-value pairs so that answers can read search
            // terms and paging values.
            lock (Answers) Body = Answers.GetValueOrDefault(U.Host + U.AbsolutePath)?.Invoke(HttpUtility.ParseQueryString(U.Query));
            return Task.FromResult(Body is null ? new HttpResponseMessage(HttpStatusCode.NotFound) : new(HttpStatusCode.OK) { Content = new StringContent(Body) });
        }

        protected override void Dispose(bool Disposing)
        {
            ModNet.Transport = Inner;
            base.Dispose(Disposing);
        }
    }

    // ModModpackMode's controller is typed over WPF: it runs here with a host like its own.
    [Fact]
    public void ModpackModeSelectsThePackAndHidesPages()
    {
        var Base = Temp();
        string Pack = Path.Combine(Base, ".minecraft"), Selected = "";
        bool Setting = false;
        Action No = () => { };
        // Settings live in the local Setting, and only under the LivingModpackMode key. Instances
        // lists Broken, which reports an error, before Other and Pack. RunInNewThread and RunInUi
        // call the work directly, so Toggle finishes before the asserts run.
        var Mode = new ModpackModeController<object, string, string>(new()
        {
            Routes = new() { Download = 1, SetupLaunch = 6, SetupPage = 7, SetupSystem = 8, InstanceOverall = 10, InstanceExport = 13 },
            Setting = Key => Key == "LivingModpackMode" && Setting, SetSetting = (_, V) => Setting = V,
            BaseFolder = () => Base, PackFolder = F => Path.Combine(F, ".minecraft") + "/",
            IsPackVersion = (F, I) => Path.GetDirectoryName(I.TrimEnd('/')) == Path.Combine(F, ".minecraft", "versions"),
            ReadSelectedName = _ => "Pack", Instances = () => ["Broken", "Other", "Pack"], InstanceName = N => N, InstanceError = N => N == "Broken",
            RunInstanceList = F => Selected = F, SelectInstance = N => Selected += N, Message = _ => 1,
            ForceInstanceRefresh = No, StartFolderList = No, WaitFolderList = No, RefreshSelect = No, ChangeToSystemPage = No,
            RunInNewThread = (W, _) => W(), RunInUi = W => W(), MainWindow = () => null
        });
        // Three probes: whether Download is blocked, where SetupPage goes and where InstanceExport
        // goes.
        int[] Pages() => [Mode.BlocksPage(1) ? 1 : 0, Mode.NormalizeSetupPage(7), Mode.NormalizeInstancePage(13)];
        Assert.False(Mode.CanEnable); // no pack folder beside the launcher yet
        Directory.CreateDirectory(Path.Combine(Pack, "versions", "Pack"));
        // With the mode off, nothing is blocked and both pages stay as asked.
        Assert.Equal([0, 7, 13], Pages());

        Mode.Toggle(() => true, _ => { }, true);
        // Selected is the pack folder passed to RunInstanceList followed by Pack from
        // SelectInstance, giving Pack + "/Pack".
        Assert.Equal((true, true, Pack + "/Pack"), (Setting, Mode.Enabled, Selected)); // pack listed, its recorded instance chosen
        // Now Download is blocked, SetupPage 7 moves to SetupSystem 8, and InstanceExport 13 moves
        // to InstanceOverall 10.
        Assert.Equal([1, 8, 10], Pages());
        Assert.True(Mode.AllowsInstance(Path.Combine(Pack, "versions", "Pack") + "/"));
        // Only instances under the pack's versions folder are allowed.
        Assert.False(Mode.AllowsInstance(Path.Combine(Base, "x", "versions", "Pack")));
    }

    [Fact]
    public void ProjectsAreParsedCachedAndDeadOnesSkipped()
    {
        using var Server = new Platforms();
        // Fresh ids on each run keep earlier cached projects from answering for these.
        string Mr = "mr" + Guid.NewGuid().ToString("N"), Cf = Random.Shared.Next(100000000, int.MaxValue).ToString();
        Server.Answer("api.modrinth.com/v2/project/" + Mr, _ => new JObject { ["id"] = Mr, ["title"] = "S" }.ToString());
        Server.Answer("api.curseforge.com/v1/mods/" + Cf, _ => new JObject { ["data"] = new JObject { ["id"] = long.Parse(Cf), ["name"] = "JEI", ["classId"] = 12 } }.ToString());
        Server.Answer("api.modrinth.com/v2/projects", Q => new JArray(JArray.Parse(Q["ids"]).Where(Id => Id.ToString() != "dead").Select(Id => new JObject { ["id"] = Id, ["title"] = "T" })).ToString());

        var M = ResourceProject.FromProjectId(Mr, Modrinth);
        Assert.Equal((Modrinth, Mr, "S"), (M.Platform, M.Id, M.RawName));
        var C = ResourceProject.FromProjectId(Cf, CurseForge);
        // The test expects CurseForge classId 12 to map to ResourcePack.
        Assert.Equal((CurseForge, Cf, "JEI", ResourceTypes.ResourcePack), (C.Platform, C.Id, C.RawName, C.Type));

        Server.Answer("api.modrinth.com/v2/project/" + Mr, _ => null); // the next read uses the cache
        Assert.Same(M, ResourceProject.FromProjectId(Mr, Modrinth));
        // b plus the id was never fetched alone, so it comes from the batch endpoint. That
        // endpoint leaves out dead, and the dead id is skipped instead of failing the batch.
        Assert.Equal(["b" + Mr], ResourceProject.FromProjectIds(["b" + Mr, "dead"], Modrinth).Select(P => P.Id));
    }

    [Fact]
    public void SearchMergesBothPlatformsOnePageAtATime()
    {
        using var Server = new Platforms();
        var Keyword = Guid.NewGuid().ToString();
        // Modrinth has m0..m29, CurseForge c0..c24; c0 is m0 (same slug).
        IEnumerable<int> Page(string Offset, string Limit, int Total) => Enumerable.Range(int.Parse(Offset), int.Parse(Limit)).Where(I => I < Total);
        Server.Answer("api.modrinth.com/v2/search", Q => Q["query"] != Keyword ? null : new JObject { ["total_hits"] = 30,
            ["hits"] = new JArray(Page(Q["offset"]!, Q["limit"]!, 30).Select(I => new JObject { ["project_id"] = "m" + I, ["slug"] = "m" + I, ["title"] = "M" })) }.ToString());
        Server.Answer("api.curseforge.com/v1/mods/search", Q => Q["searchFilter"] != Keyword ? null : new JObject { ["pagination"] = new JObject { ["totalCount"] = 25 },
            ["data"] = new JArray(Page(Q["index"]!, Q["pageSize"]!, 25).Select(I => new JObject { ["id"] = 900000 + I, ["slug"] = I == 0 ? "m0" : "c" + I })) }.ToString());

        var S = new ResourceSearcher.SearchResult();
        // The same SearchResult is reused, so the second round, with target 60, carries on from
        // the offsets the first round left.
        var Loader = ResourceSearcher.GetLoader(() => null!);
        foreach (var Target in new[] { 20, 60 })
        {
            Loader.Start(new ResourceSearcher.SearchRequest(ResourceTypes.Mod, S, Target) { Keyword = Keyword });
            Loader.WaitForExit();
            // After the first round, results start m0 m1 c1. This matches interleaving m0 c0 m1
            // c1, with c0 merged into m0 by its slug.
            if (Target == 20) Assert.Equal((39, "m0 m1 c1"), (S.Results.Count, string.Join(" ", S.Results.Take(3).Select(P => P.Slug))));
        }
        // All 54 = 30 + 25 - 1 distinct projects are read, and the -1 offsets mark both platforms
        // as having nothing left.
        Assert.Equal((54, 54, -1, -1), (S.Results.Count, S.Results.Select(P => P.Slug).Distinct().Count(), S.ModrinthOffset, S.CurseForgeOffset));
    }

    [Fact]
    public void ExportIsolationTravelsInTheArchive()
    {
        string Root = Temp(), Over = Path.Combine(Root, "o"), Mc = Path.Combine(Root, "mc"), Ver = Path.Combine(Mc, "versions", "P");
        // Writes the isolation choice into the overrides folder: enabled, with E as an extra
        // version folder.
        Isolation.ConfigureExport(Over, true, [Path.Combine(Root, "E")]);
        File.WriteAllText(Path.Combine(Over, "a"), "");
        using var Zip = new ZipArchive(new MemoryStream(), ZipArchiveMode.Update);
        // Stores the overrides under the archive's own root folder, here Pack/.
        foreach (var F in Directory.EnumerateFiles(Over, "*", SearchOption.AllDirectories)) Zip.CreateEntryFromFile(F, "Pack/overrides/" + Path.GetRelativePath(Over, F));

        var Choice = Isolation.ReadArchiveChoice(Zip, "Pack/");
        // Only the folder name E travels in the archive, not the path it had under Root.
        Assert.Equal((true, "E"), (Choice.Enabled, Choice.ExtraVersionFolders.Single()));
        Isolation.ConfigureTarget(Ver, Choice);
        // After ConfigureTarget, the instance's own folder is its isolated game folder.
        Assert.Equal(Ver + "/", new ModMinecraft.McInstance(Ver).PathIndie);

        Isolation.CopyOverrides(Over, Ver, Isolation.GameFolder(Ver, Mc, Choice), Choice);
        // Override files are copied into the version folder, and no PCL.ini is expected there.
        Assert.True(File.Exists(Path.Combine(Ver, "a")) && !File.Exists(Path.Combine(Ver, "PCL.ini")));
        // Without isolation, the game folder stays the shared Mc folder.
        Assert.Equal(Mc, Isolation.GameFolder(Ver, Mc, new(false)));
        // With the wrong root prefix no choice is found, so null comes back.
        Assert.Null(Isolation.ReadArchiveChoice(Zip, ""));
    }

    /// <summary>
    /// Each entry holds its own name as content.
    /// </summary>
    static string WorldZip(string Folder, string Name, params string[] Entries) => Zip(Path.Combine(Folder, Name), Entries.Select(E => (E, (object)E)));

    [Fact]
    public void WorldIsInstalledUnderAFreeName()
    {
        string Saves = Temp(), Dl = Directory.CreateDirectory(MapDownloadInstaller.GetDownloadFolder(Saves)).FullName;
        var Archive = WorldZip(Dl, "w.zip", "Sky/level.dat", "Sky/region/r.mca");
        // The world folder is named after the archive's top folder, Sky.
        Assert.Equal(Path.Combine(Saves, "Sky"), MapDownloadInstaller.Install(Archive, Saves, default));
        // Sky is taken now, so the second install gets the next free name, Sky (1).
        Assert.Equal(Path.Combine(Saves, "Sky (1)"), MapDownloadInstaller.Install(Archive, Saves, default));
        Assert.True(File.Exists(Path.Combine(Saves, "Sky (1)", "region", "r.mca")));

        // An entry that climbs out with .. is refused, and the partly installed world W is not
        // left behind.
        Assert.Throws<InvalidDataException>(() => MapDownloadInstaller.Install(WorldZip(Dl, "slip.zip", "W/level.dat", "W/../../evil.txt"), Saves, default));
        Assert.False(Directory.Exists(Path.Combine(Saves, "W")));
    }

    [Fact]
    public void ToolboxSessionRestoresOrDropsTheOldFile()
    {
        string Folder = Temp(), Target = Path.Combine(Folder, "a.zip");
        File.WriteAllText(Target, "old");
        var Old = ToolboxDownloadSession.Create(Folder, "a.zip");
        // Committing with true moves the existing a.zip aside to RecoveryPath, freeing the target
        // for the download.
        Old.Commit(true, () => false);
        Assert.Equal((false, "old"), (File.Exists(Target), File.ReadAllText(Old.RecoveryPath)));
        File.WriteAllText(Target, "partial");
        // A failed Complete puts the old file back over the partial one and leaves no unreverted
        // copy.
        Old.Complete(false);
        Assert.Equal(("old", null), (File.ReadAllText(Target), Old.UnrevertedPath));

        var New = ToolboxDownloadSession.Create(Folder, "a.zip");
        New.Commit(true, () => false);
        File.WriteAllText(Target, "new");
        // A successful Complete keeps the new file and deletes the backup, leaving a single file.
        New.Complete(true);
        Assert.Equal((1, "new"), (Directory.GetFiles(Folder).Length, File.ReadAllText(Target)));

        // Committing with false while a.zip exists throws IOException instead of moving it aside.
        Assert.Throws<IOException>(() => ToolboxDownloadSession.Create(Folder, "a.zip").Commit(false, () => false));
    }
}
