using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;

namespace PCL.Tests;

public class ModpackModeAndResourcesTests
{
    // Under ModNet's one client: answers the two platform hosts from the tests' data, passes other hosts on.
    private sealed class Platforms(HttpMessageHandler Inner) : HttpMessageHandler
    {
        static readonly Dictionary<string, Func<string, string?>> Answers = [];
        public static int Requests;
        readonly HttpMessageInvoker Next = new(Inner, false);

        public static void Answer(string HostAndPath, Func<string, string?> Answer)
        {
            lock (Answers)
            {
                Answers[HostAndPath] = Answer;
                if (ModNet.Transport is Platforms) return;
                ModNet.Transport = new Platforms(ModNet.Transport);
                typeof(ModNet).GetField("_Client", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token)
        {
            var U = Request.RequestUri!;
            if (U.Host is not ("api.modrinth.com" or "api.curseforge.com")) return await Next.SendAsync(Request, Token);
            Interlocked.Increment(ref Requests);
            Func<string, string?>? A;
            lock (Answers) Answers.TryGetValue(U.Host + U.AbsolutePath, out A);
            var Body = A?.Invoke(U.Query);
            return Body is null ? new(HttpStatusCode.NotFound) : new(HttpStatusCode.OK) { Content = new StringContent(Body) };
        }
    }

    static string Query(string Q, string Key) => Uri.UnescapeDataString(Q.TrimStart('?').Split('&').Select(P => P.Split('=', 2)).First(P => P[0] == Key)[1]);
    static string Temp() => Directory.CreateTempSubdirectory().FullName;

    // ModModpackMode builds its controller over WPF types, so here the controller gets a host like ModModpackMode's.
    [Fact]
    public void ModpackModeFollowsItsSettingSelectsThePackInstanceAndHidesItsPages()
    {
        var Base = Temp();
        string Pack = Path.Combine(Base, ".minecraft"), Selected = null, Loaded = null;
        bool Setting = true, Confirm = true, Box = false;
        var Mode = new ModpackModeController<object, string, string>(new()
        {
            Routes = new() { Download = 1, SetupLaunch = 6, SetupPage = 7, SetupSystem = 8, InstanceOverall = 10, InstanceExport = 13 },
            Setting = Key => Key == "LivingModpackMode" && Setting, SetSetting = (_, V) => Setting = V,
            BaseFolder = () => Base, PackFolder = F => Path.Combine(F, ".minecraft") + "/",
            IsPackVersion = (F, I) => Path.GetDirectoryName(I.TrimEnd('/')) == Path.Combine(F, ".minecraft", "versions"),
            ReadSelectedName = _ => "Pack", Instances = () => ["Broken", "Other", "Pack"], InstanceName = N => N, InstanceError = N => N == "Broken",
            RunInstanceList = F => Loaded = F, SelectInstance = N => Selected = N, Message = _ => Confirm ? 1 : 2,
            ForceInstanceRefresh = () => { }, StartFolderList = () => { }, WaitFolderList = () => { }, RefreshSelect = () => { }, ChangeToSystemPage = () => { },
            RunInNewThread = (W, _) => W(), RunInUi = W => W(), MainWindow = () => null
        });
        int[] Pages() => [Mode.BlocksPage(1) ? 1 : 0, Mode.NormalizeSetupPage(7), Mode.NormalizeInstancePage(13)];
        Assert.False(Mode.Enabled); // no pack folder beside the launcher yet
        Directory.CreateDirectory(Path.Combine(Pack, "versions", "Pack"));
        Assert.True(Mode.Enabled);
        Setting = false;
        Assert.Equal([0, 7, 13], Pages());

        Mode.Toggle(() => true, _ => { }, true);
        Assert.Equal((true, Pack + "/", "Pack"), (Setting, Loaded, Selected));
        Assert.Equal([1, 8, 10], Pages());
        Assert.True(Mode.AllowsInstance(Path.Combine(Pack, "versions", "Pack") + "/"));
        Assert.False(Mode.AllowsInstance(Path.Combine(Base, "x", "versions", "Pack")));

        Confirm = false;
        Mode.Toggle(() => false, V => Box = V, true);
        Assert.True(Setting && Box); // declined: the mode stays on and the check box is set back
    }

    [Fact]
    public void ProjectsFromBothPlatformsAreParsedCachedAndDeadOnesSkipped()
    {
        string Mr = "mr" + Guid.NewGuid().ToString("N"), Cf = Random.Shared.Next(100000000, int.MaxValue).ToString();
        Platforms.Answer("api.modrinth.com/v2/project/" + Mr, _ => new JObject { ["id"] = Mr, ["title"] = "Sodium", ["icon_url"] = "i", ["downloads"] = 5 }.ToString());
        Platforms.Answer("api.curseforge.com/v1/mods/" + Cf, _ => new JObject { ["data"] = new JObject { ["id"] = long.Parse(Cf), ["name"] = "JEI", ["classId"] = 12, ["logo"] = new JObject { ["url"] = "j" } } }.ToString());
        Platforms.Answer("api.modrinth.com/v2/projects", Q => new JArray(JArray.Parse(Query(Q, "ids")).Where(Id => !Id.ToString().StartsWith("dead")).Select(Id => new JObject { ["id"] = Id, ["title"] = "T" })).ToString());

        var M = ResourceProject.FromProjectId(Mr, ResourcePlatforms.Modrinth);
        Assert.Equal((ResourcePlatforms.Modrinth, Mr, "Sodium", "i", 5), (M.Platform, M.Id, M.RawName, M.LogoUrl, M.DownloadCount));
        var C = ResourceProject.FromProjectId(Cf, ResourcePlatforms.CurseForge);
        Assert.Equal((ResourcePlatforms.CurseForge, Cf, "JEI", "j", ResourceTypes.ResourcePack), (C.Platform, C.Id, C.RawName, C.LogoUrl, C.Type));

        var Before = Platforms.Requests;
        Assert.Same(M, ResourceProject.FromProjectId(Mr, ResourcePlatforms.Modrinth));
        Assert.Equal([C], ResourceProject.FromProjectIds([Cf, Cf], ResourcePlatforms.CurseForge));
        Assert.Equal(Before, Platforms.Requests);
        Assert.ThrowsAny<Exception>(() => ResourceProject.FromProjectId("no" + Mr, ResourcePlatforms.Modrinth));
        Assert.Equal(["b" + Mr], ResourceProject.FromProjectIds(["b" + Mr, "dead" + Mr], ResourcePlatforms.Modrinth).Select(P => P.Id));
    }

    [Fact]
    public void SearchMergesBothPlatformsWithoutDuplicatesOnePageAtATime()
    {
        var Keyword = "kw" + Guid.NewGuid().ToString("N");
        // Modrinth has m0..m29, CurseForge c0..c24, and c0 is m0 (same slug).
        JArray Items(string Q, string Offset, string Limit, int Total, Func<int, JObject> Item) =>
            new(Enumerable.Range(int.Parse(Query(Q, Offset)), int.Parse(Query(Q, Limit))).Where(I => I < Total).Select(Item));
        Platforms.Answer("api.modrinth.com/v2/search", Q => Query(Q, "query") != Keyword ? null :
            new JObject { ["hits"] = Items(Q, "offset", "limit", 30, I => new() { ["project_id"] = "m" + I, ["slug"] = "m" + I, ["title"] = "M" }), ["total_hits"] = 30 }.ToString());
        Platforms.Answer("api.curseforge.com/v1/mods/search", Q => Query(Q, "searchFilter") != Keyword ? null :
            new JObject { ["data"] = Items(Q, "index", "pageSize", 25, I => new() { ["id"] = 900000 + I, ["slug"] = I == 0 ? "m0" : "c" + I }), ["pagination"] = new JObject { ["totalCount"] = 25 } }.ToString());

        var S = new ResourceSearcher.SearchResult();
        var Loader = ResourceSearcher.GetLoader(() => null!);
        foreach (var Target in new[] { 20, 60 })
        {
            Loader.Start(new ResourceSearcher.SearchRequest(ResourceTypes.Mod, S, Target) { Keyword = Keyword });
            Loader.WaitForExit();
            if (Target == 20) Assert.Equal((39, "m0 m1 c1"), (S.Results.Count, string.Join(" ", S.Results.Take(3).Select(P => P.Slug))));
        }
        Assert.Equal((54, 54, -1, -1), (S.Results.Count, S.Results.Select(P => P.Slug).Distinct().Count(), S.ModrinthOffset, S.CurseForgeOffset));
    }

    [Fact]
    public void ExportedIsolationChoiceTravelsInTheArchiveAndDecidesWhereOverridesGo()
    {
        string Root = Temp(), Over = Path.Combine(Root, "o"), Mc = Path.Combine(Root, "mc"), Ver = Path.Combine(Mc, "versions", "P"), Extra = Path.Combine(Mc, "versions", "E");
        ExportedVersionIsolation.ConfigureExport(Over, true, [Path.Combine(Root, "versions", "E")]);
        Directory.CreateDirectory(Path.Combine(Over, "versions", "E"));
        File.WriteAllText(Path.Combine(Over, "a.txt"), "a");
        File.WriteAllText(Path.Combine(Over, "versions", "E", "E.json"), "{}");
        using var Zip = new ZipArchive(new MemoryStream(), ZipArchiveMode.Update);
        foreach (var F in Directory.EnumerateFiles(Over, "*", SearchOption.AllDirectories)) Zip.CreateEntryFromFile(F, "Pack/overrides/" + Path.GetRelativePath(Over, F));

        var Choice = ExportedVersionIsolation.ReadArchiveChoice(Zip, "Pack/");
        Assert.Equal((true, "E"), (Choice.Enabled, Choice.ExtraVersionFolders.Single()));
        ExportedVersionIsolation.ConfigureTarget(Ver, Choice);
        Assert.Equal(Ver + Path.DirectorySeparatorChar, new ModMinecraft.McInstance(Ver).PathIndie);
        Assert.Equal(Extra + Path.DirectorySeparatorChar, new ModMinecraft.McInstance(Extra).PathIndie);

        ExportedVersionIsolation.CopyOverrides(Over, Ver, ExportedVersionIsolation.GameFolder(Ver, Mc, Choice), Choice);
        Assert.True(File.Exists(Path.Combine(Ver, "a.txt")) && File.Exists(Path.Combine(Extra, "E.json")) && !File.Exists(Path.Combine(Ver, "PCL.ini")));
        Assert.Null(ExportedVersionIsolation.OverrideTarget("../evil.txt", Ver, Ver, Choice));
        Assert.Equal(Mc, ExportedVersionIsolation.GameFolder(Ver, Mc, new(false)));
        Assert.Null(ExportedVersionIsolation.ReadArchiveChoice(Zip, ""));
    }

    static string WorldZip(string Folder, string Name, params string[] Entries)
    {
        using var Zip = ZipFile.Open(Path.Combine(Folder, Name), ZipArchiveMode.Create);
        foreach (var E in Entries)
            using (var W = new StreamWriter(Zip.CreateEntry(E).Open())) W.Write(E);
        return Path.Combine(Folder, Name);
    }

    [Fact]
    public void WorldArchiveIsInstalledIntoSavesUnderAFreeName()
    {
        var Saves = Temp();
        var Dl = Directory.CreateDirectory(MapDownloadInstaller.GetDownloadFolder(Saves)).FullName;
        var Archive = WorldZip(Dl, "w.zip", "Sky/level.dat", "Sky/region/r.mca");
        Assert.Equal(Path.Combine(Saves, "Sky"), MapDownloadInstaller.Install(Archive, Saves, default));
        var Second = MapDownloadInstaller.Install(Archive, Saves, default);
        Assert.Equal(Path.Combine(Saves, "Sky (1)"), Second);
        Assert.Equal("Sky/region/r.mca", File.ReadAllText(Path.Combine(Second, "region", "r.mca")));

        Assert.Equal(Path.Combine(Saves, "Flat"), MapDownloadInstaller.Install(WorldZip(Dl, "Flat.zip", "level.dat"), Saves, default));
        Assert.Throws<InvalidDataException>(() => MapDownloadInstaller.Install(WorldZip(Dl, "none.zip", "readme.txt"), Saves, default));
        Assert.Throws<InvalidDataException>(() => MapDownloadInstaller.Install(WorldZip(Dl, "slip.zip", "W/level.dat", "W/../../evil.txt"), Saves, default));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Saves)!, "evil.txt")));
    }

    [Fact]
    public void ToolboxSessionMovesTheOldFileAsideRestoresItOnFailureAndDropsItOnSuccess()
    {
        var Folder = Temp();
        var Target = Path.Combine(Folder, "a.zip");
        File.WriteAllText(Target, "old");
        var Failing = ToolboxDownloadSession.Create(Folder, "a.zip");
        Failing.Commit(true, () => false);
        Assert.Equal((false, "old"), (File.Exists(Target), File.ReadAllText(Failing.RecoveryPath)));
        File.WriteAllText(Target, "partial");
        Failing.Complete(false);
        Assert.Equal(("old", null), (File.ReadAllText(Target), Failing.UnrevertedPath));

        var Succeeding = ToolboxDownloadSession.Create(Folder, "a.zip");
        Succeeding.Commit(true, () => false);
        File.WriteAllText(Target, "new");
        Succeeding.Complete(true);
        Assert.Equal((1, "new"), (Directory.GetFiles(Folder).Length, File.ReadAllText(Target)));

        Assert.Throws<IOException>(() => ToolboxDownloadSession.Create(Folder, "a.zip").Commit(false, () => false));
        Assert.Throws<ArgumentException>(() => ToolboxDownloadSession.Create(Folder, "../a.zip"));
        Assert.Equal(["a b.zip", ""], new[] { "http://h/d/a%20b.zip?x=1", "ftp://h/a.zip" }.Select(ToolboxDownloadSession.SuggestName));
    }
}
