using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;
using static PCL.ModDependencyInspector;

namespace PCL.Tests;

public class ModDependencyAutoFillTests
{
    /// <summary>Sends the platform hosts' requests, below ModNet's redirect handler, to the loopback stand-in of the running test.</summary>
    private sealed class Router(HttpMessageHandler Inner) : DelegatingHandler(Inner)
    {
        public static string? Target;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token)
        {
            if (Target != null && Request.RequestUri!.Host is "api.modrinth.com" or "api.curseforge.com")
                Request.RequestUri = new Uri(Target + Request.RequestUri.PathAndQuery);
            return base.SendAsync(Request, Token);
        }
    }

    [ModuleInitializer]
    internal static void RouteModNet() => ModNet.Transport = new Router(ModNet.Transport);

    /// <summary>A loopback stand-in for Modrinth, CurseForge and the file host, answering by path; it counts the requests.</summary>
    private sealed class Platform : IDisposable
    {
        public readonly Dictionary<string, (int Status, byte[] Body)> Answers = [];
        public readonly List<string> Asked = [];
        private readonly HttpListener Listener = new();
        public readonly string Base;

        public Platform()
        {
            var Probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            Base = $"http://127.0.0.1:{((IPEndPoint)Probe.LocalEndpoint).Port}";
            Probe.Stop();
            Listener.Prefixes.Add(Base + "/");
            Listener.Start();
            Router.Target = Base;
            Task.Run(async () =>
            {
                while (Listener.IsListening)
                {
                    var Context = await Listener.GetContextAsync();
                    var Path = Context.Request.Url!.AbsolutePath;
                    lock (Asked) Asked.Add(Path);
                    var (Status, Body) = Answers.TryGetValue(Path, out var Found) ? Found : (404, []);
                    Context.Response.StatusCode = Status;
                    if (Status == 429) Context.Response.AddHeader("Retry-After", "5");
                    await Context.Response.OutputStream.WriteAsync(Body);
                    Context.Response.Close();
                }
            });
        }

        public void Json(string Path, JToken Value) => Answers[Path] = (200, Encoding.UTF8.GetBytes(Value.ToString()));

        public void Dispose() => Listener.Close();
    }

    private static byte[] Fabric(string Id, string Version, string Depends = "{}")
    {
        using var Buffer = new MemoryStream();
        using (var Zip = new ZipArchive(Buffer, ZipArchiveMode.Create))
        using (var Stream = Zip.CreateEntry("fabric.mod.json").Open())
            Stream.Write(Encoding.UTF8.GetBytes($$"""{"id":"{{Id}}","version":"{{Version}}","depends":{{Depends}}}"""));
        return Buffer.ToArray();
    }

    private static string Sha1(byte[] Data) => Convert.ToHexStringLower(SHA1.HashData(Data));

    private static JObject Version(string Id, string Game, string Loader, string Date, string Type = "release", string Url = "http://127.0.0.1:1/x.jar", string Hash = "") => new()
    {
        ["id"] = Id, ["project_id"] = "P", ["name"] = Id, ["version_type"] = Type, ["date_published"] = Date,
        ["game_versions"] = new JArray(Game), ["loaders"] = new JArray(Loader),
        ["files"] = new JArray(new JObject { ["primary"] = true, ["filename"] = Id + ".jar", ["url"] = Url, ["hashes"] = new JObject { ["sha1"] = Hash } })
    };

    /// <summary>A game folder whose mods folder holds a.jar, which needs the given mods.</summary>
    private static (string Mods, InspectionReport Report) Instance(string Depends)
    {
        var Mods = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "mods")).FullName;
        File.WriteAllBytes(Path.Combine(Mods, "a.jar"), Fabric("a", "1.0", Depends));
        return (Mods, Report(Mods));
    }

    private static InspectionReport Report(string Mods) =>
        Inspect(Mods, new InspectionContext { VanillaName = "1.20.1", LoaderVersions = { ["Fabric"] = "0.15.7" }, IgnoreJavaRequirements = true });

    [Fact]
    public void BuildPlanPicksTheNewestFileForTheGameVersionAndLoader()
    {
        using var Server = new Platform();
        var (Mods, Report) = Instance("""{"pick":"*"}""");
        Server.Json("/v2/project/pick/version", new JArray(
            Version("old", "1.20.1", "fabric", "2024-01-01T00:00:00Z"), Version("new", "1.20.1", "fabric", "2024-03-01T00:00:00Z"),
            Version("beta", "1.20.1", "fabric", "2024-04-01T00:00:00Z", "beta"), Version("forge", "1.20.1", "forge", "2024-05-01T00:00:00Z"),
            Version("other-game", "1.21", "fabric", "2024-06-01T00:00:00Z")));

        var Plan = ModDependencyAutoFill.BuildPlan(Mods, Report, default);

        var Item = Assert.Single(Plan.Items);
        Assert.Equal(("pick", "new"), (Item.DependencyId, Item.Version!.Id));
        Assert.Equal(["old", "beta"], Item.Alternatives.Select(Other => Other.Version!.Id));
        Assert.Empty(Plan.Unresolved);
    }

    [Fact]
    public void InstallAddsTheFileAndEnablesDisabledOnesInOneTransaction()
    {
        using var Server = new Platform();
        var (Mods, _) = Instance("""{"fill":"*","off":"*"}""");
        File.WriteAllBytes(Path.Combine(Mods, "off.jar.disabled"), Fabric("off", "1.0"));
        var Jar = Fabric("fill", "2.0");
        Server.Answers["/fill-2.jar"] = (200, Jar);
        Server.Json("/v2/project/fill/version", new JArray(Version("fill-2", "1.20.1", "fabric", "2024-01-01T00:00:00Z", Url: Server.Base + "/fill-2.jar", Hash: Sha1(Jar))));

        var Plan = ModDependencyAutoFill.BuildPlan(Mods, Report(Mods), default);
        Assert.Equal(2, ModDependencyAutoFill.Install(Plan, default, (Files, Token) => Files.ForEach(File => File.Download(Token))));

        Assert.Equal(["a.jar", "fill-2.jar", "off.jar"], Directory.GetFileSystemEntries(Mods).Select(Path.GetFileName).Order());
        Assert.Equal(Jar, File.ReadAllBytes(Path.Combine(Mods, "fill-2.jar")));
        Assert.DoesNotContain(Report(Mods).Issues, Issue => Issue.Kind == IssueKind.MissingRequired);
    }

    [Fact]
    public void AWrongHashOrAFileThatIsNotTheDependencyLeavesTheFolderAsItWas()
    {
        using var Server = new Platform();
        var (Mods, Report) = Instance("""{"bad":"*","other":"*"}""");
        Server.Json("/v2/project/bad/version", new JArray(Version("bad-1", "1.20.1", "fabric", "2024-01-01T00:00:00Z", Hash: Sha1([1]))));
        Server.Json("/v2/project/other/version", new JArray(Version("other-1", "1.20.1", "fabric", "2024-01-01T00:00:00Z")));
        var Plan = ModDependencyAutoFill.BuildPlan(Mods, Report, default);
        void Write(List<ModNet.NetFile> Files, CancellationToken Token) => Files.ForEach(File => System.IO.File.WriteAllBytes(File.LocalPath, Fabric("unrelated", "1")));

        Assert.Throws<InvalidDataException>(() => ModDependencyAutoFill.Install(Plan, default, Write));
        Plan.Items.RemoveAt(0);
        Assert.Equal(0, Assert.ThrowsAny<DependencyCandidateMismatchException>(() => ModDependencyAutoFill.Install(Plan, default, Write)).Index);
        Assert.Equal(["a.jar"], Directory.GetFileSystemEntries(Mods).Select(Path.GetFileName));
    }

    [Fact]
    public void EnrichLinksFilesToProjectsAndAnErrorStatusBecomesAnHttpFailure()
    {
        using var Server = new Platform();
        var (Mods, _) = Instance("{}");
        File.WriteAllBytes(Path.Combine(Mods, "lib.jar"), Fabric("lib", "1.0"));
        var Inspected = Report(Mods);
        var Print = new LocalResourceFile(Path.Combine(Mods, "lib.jar")).CurseForgeHash;
        Server.Json("/v2/version_files", new JObject { [Sha1(File.ReadAllBytes(Path.Combine(Mods, "a.jar")))] = new JObject
            { ["project_id"] = "PA", ["dependencies"] = new JArray(new JObject { ["project_id"] = "PB", ["dependency_type"] = "required" }) } });
        Server.Json("/v1/fingerprints/432", JObject.Parse($$$"""{"data":{"exactMatches":[{"id":7,"file":{"fileFingerprint":{{{Print}}},"modId":7,"dependencies":[{"modId":8,"relationType":5}]}}]}}"""));
        Server.Json("/v2/projects", JArray.Parse("""[{"id":"PA","title":"Mod A"}]"""));
        Server.Json("/v1/mods", JObject.Parse("""{"data":[{"id":7,"name":"Lib"}]}"""));

        var Files = ModDependencyOnline.Enrich(Inspected, Mods, default, new() { Cache = new() }).OnlineFiles.OrderBy(File => File.FullPath).ToList();

        Assert.Equal([("Modrinth", "PA", "Mod A"), ("CurseForge", "7", "Lib")], Files.Select(File => (File.Project!.Platform, File.Project.Id, File.Project.Name)));
        Assert.Equal([("PB", ModDependencyKind.Required), ("8", ModDependencyKind.Incompatible)], Files.Select(File => (File.Dependencies.Single().ProjectId, File.Dependencies.Single().Kind)));
        Server.Answers["/v2/version_files"] = (429, []);
        var Failure = Assert.ThrowsAny<ModDependencyHttpFailure>(() => ModDependencyOnline.Enrich(Inspected, Mods, default, new() { Cache = new() }));
        Assert.Equal((429, 5), (Failure.Code, Failure.RetrySeconds));
    }

    [Theory]
    [InlineData("https://api.modrinth.com/v2/project/x", true)]
    [InlineData("https://api.curseforge.com/v1/mods", true)]
    [InlineData("http://api.modrinth.com/v2/project/x", false)]
    [InlineData("https://api.modrinth.com.example.org/v2", false)]
    [InlineData("https://example.org/v2/project/x", false)]
    public void TheAllowListKeepsRequestsOnThePlatforms(string Url, bool Allowed)
    {
        using var Server = new Platform();
        Assert.Equal(Allowed, ModDependencyOnline.IsAllowedApi(Url));
        if (Allowed) return;
        Assert.Throws<UnauthorizedAccessException>(() => ModDependencyOnline.DefaultRequest(Url, HttpMethod.Get, null, default));
        Assert.Empty(Server.Asked);
    }

    [Fact]
    public void ResetsDropTheCachedAnswers()
    {
        using var Server = new Platform();
        var (Mods, Report) = Instance("""{"cached":"*"}""");
        Server.Json("/v2/project/cached/version", new JArray(Version("one", "1.20.1", "fabric", "2024-01-01T00:00:00Z")));
        Server.Json("/v2/version_files", new JObject());
        Server.Json("/v1/fingerprints/432", JObject.Parse("""{"data":{"exactMatches":[]}}"""));
        ModDependencyOnline.ResetIndexLookups();
        Assert.Equal("one", ModDependencyAutoFill.BuildPlan(Mods, Report, default).Items.Single().Version!.Id);
        Server.Json("/v2/project/cached/version", new JArray(Version("two", "1.20.1", "fabric", "2024-01-01T00:00:00Z")));
        Assert.Equal("one", ModDependencyAutoFill.BuildPlan(Mods, Report, default).Items.Single().Version!.Id);
        Assert.Single(Server.Asked, "/v2/version_files");

        ModDependencyAutoFill.ResetIndexLookups();
        ModDependencyOnline.ResetIndexLookups();
        Assert.Equal("two", ModDependencyAutoFill.BuildPlan(Mods, Report, default).Items.Single().Version!.Id);
        Assert.Equal(2, Server.Asked.Count(Path => Path == "/v2/version_files"));
    }
}
