/*
 * Checks dependency auto-fill and the online lookup against a loopback HTTP server. Platform
 * starts the server and wraps ModNet's transport in Router, so requests meant for the Modrinth and
 * CurseForge API hosts reach the server by path, and every path asked is logged. Each test builds
 * a mods folder with Instance and inspects it with Report, then drives BuildPlan, Install, Enrich
 * or the reset calls. The transport swap is process-wide, so each Platform must be disposed to put
 * the old handler back before another test uses ModNet.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using PCLCS;
using Xunit;
using static PCL.ModDependencyInspector;

namespace PCL.Tests;

// In the Java collection (not in parallel): it puts its stand-in in ModNet's transport, and takes it out after.
[Collection("Java")]
public class ModDependencyAutoFillTests
{
    // Under ModNet's redirect handler, sends platform requests to the stand-in.
    private sealed class Router(HttpMessageHandler Inner, string Target) : DelegatingHandler(Inner)
    {
        /// <summary>
        /// Only the host is swapped. Path and query are kept, so a request reaches the loopback
        /// server under the same path that Platform.Answers is keyed by; other hosts pass unchanged
        /// to the wrapped handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token)
        {
            if (Request.RequestUri!.Host is "api.modrinth.com" or "api.curseforge.com")
                Request.RequestUri = new Uri(Target + Request.RequestUri.PathAndQuery);
            return base.SendAsync(Request, Token);
        }
    }

    // Loopback platforms and file host, answering by path.
    private sealed class Platform : IDisposable
    {
        /// <summary>
        /// Keyed by absolute path without the query; each value is the status code and body to send
        /// back.
        /// </summary>
        public readonly Dictionary<string, (int, byte[])> Answers = [];
        /// <summary>
        /// Every request path in arrival order, repeats included, so tests can count how often an
        /// endpoint was hit.
        /// </summary>
        public readonly List<string> Asked = [];
        private readonly Loopback Server;
        /// <summary>
        /// Read when the field is initialised, before the constructor replaces ModNet.Transport, so
        /// it holds the handler to wrap and later restore.
        /// </summary>
        private readonly HttpMessageHandler Old = ModNet.Transport;
        public readonly string Base;

        public Platform()
        {
            Server = new(Context =>
            {
                var Path = Context.Request.Url!.AbsolutePath;
                Asked.Add(Path);
                // A path with no answer gets 404 with an empty body.
                var (Status, Body) = Answers.TryGetValue(Path, out var Found) ? Found : (404, []);
                Context.Response.StatusCode = Status;
                // Sent only with 429, so the Enrich test can check that these five seconds come
                // back as RetrySeconds.
                if (Status == 429) Context.Response.AddHeader("Retry-After", "5");
                Context.Response.OutputStream.Write(Body);
            });
            // Trimmed so that Router's Target plus a path starting with a slash gives a single
            // slash.
            Base = Server.Root.TrimEnd('/');
            ModNet.Transport = new Router(Old, Base);
        }

        /// <summary>
        /// ToString on a JObject or JArray gives its JSON text, and on a string gives the string
        /// itself, so raw JSON text can be passed too.
        /// </summary>
        public void Json(string Path, object Value) => Answers[Path] = (200, Encoding.UTF8.GetBytes(Value.ToString()!));

        public void Dispose() { ModNet.Transport = Old; Server.Dispose(); }
    }

    /// <summary>
    /// Lower-case hex SHA-1, used to fill the sha1 hash that a version's file is checked against.
    /// </summary>
    private static string Sha1(byte[] Data) => Convert.ToHexStringLower(SHA1.HashData(Data));

    /// <summary>
    /// Builds one Modrinth-style version entry whose single primary file is named Id + ".jar"; Date
    /// "2024-03" becomes "2024-03-01T00:00:00Z". The defaults (game 1.20.1, fabric, release) match
    /// Report's context, so a test changes only the field it wants to rule out. The default URL and
    /// empty hash serve plans that are built but not downloaded.
    /// </summary>
    private static JObject Version(string Id, string Date, string Game = "1.20.1", string Loader = "fabric", string Type = "release", string Url = "http://127.0.0.1/x", string Hash = "") => new()
    {
        ["id"] = Id, ["project_id"] = "P", ["version_type"] = Type, ["date_published"] = Date + "-01T00:00:00Z",
        ["game_versions"] = new JArray(Game), ["loaders"] = new JArray(Loader),
        ["files"] = new JArray(new JObject { ["primary"] = true, ["filename"] = Id + ".jar", ["url"] = Url, ["hashes"] = new JObject { ["sha1"] = Hash } })
    };

    // A game folder's mods folder, with a.jar needing Depends.
    private static string Instance(string Depends)
    {
        var Mods = Directory.CreateDirectory(Path.Combine(TestFiles.Temp(), "mods")).FullName;
        // Depends becomes a.jar's Fabric depends object, so every key is a mod the folder does not
        // yet hold.
        File.WriteAllBytes(Path.Combine(Mods, "a.jar"), TestFiles.Fabric("a", Depends: Depends));
        return Mods;
    }

    /// <summary>
    /// Inspects anew on each call, so a call made after an install reports the folder as it now is.
    /// </summary>
    private static InspectionReport Report(string Mods) =>
        Inspect(Mods, new InspectionContext { VanillaName = "1.20.1", LoaderVersions = { ["Fabric"] = "0.15.7" }, IgnoreJavaRequirements = true });

    [Fact]
    public void BuildPlanPicksTheNewestFitFile()
    {
        using var Server = new Platform();
        var Mods = Instance("""{"pick":"*"}""");
        // Two of the five do not fit: forge has the wrong loader and mc1.21 the wrong game
        // version. Beta is the newest left but is not a release, so new (2024-03) wins over old
        // (2024-01).
        Server.Json("/v2/project/pick/version", new JArray(
            Version("old", "2024-01"), Version("new", "2024-03"),
            Version("beta", "2024-04", Type: "beta"), Version("forge", "2024-05", Loader: "forge"),
            Version("mc1.21", "2024-06", "1.21")));

        var Item = Assert.Single(ModDependencyAutoFill.BuildPlan(Mods, Report(Mods), default).Items);
        Assert.Equal(("pick", "new"), (Item.DependencyId, Item.Version!.Id));
        // The other fitting files are kept as alternatives, with the release old expected before
        // the newer beta.
        Assert.Equal(["old", "beta"], Item.Alternatives.Select(Other => Other.Version!.Id));
    }

    [Fact]
    public void InstallAddsFilesAndEnablesDisabledOnes()
    {
        using var Server = new Platform();
        // a.jar needs fill, which only the platform has, and off, which is present as a disabled
        // file.
        var Mods = Instance("""{"fill":"*","off":"*"}""");
        File.WriteAllBytes(Path.Combine(Mods, "off.jar.disabled"), TestFiles.Fabric("off"));
        var Jar = TestFiles.Fabric("fill");
        // The served bytes are a real Fabric jar whose hash matches the version entry, so the
        // download passes the check.
        Server.Answers["/fill-2.jar"] = (200, Jar);
        Server.Json("/v2/project/fill/version", new JArray(Version("fill-2", "2024-01", Url: Server.Base + "/fill-2.jar", Hash: Sha1(Jar))));

        var Plan = ModDependencyAutoFill.BuildPlan(Mods, Report(Mods), default);
        // Install is given the download step, which here downloads each file in turn. The count 2
        // is the one download plus the one file enabled.
        Assert.Equal(2, ModDependencyAutoFill.Install(Plan, default, (Files, Token) => Files.ForEach(File => File.Download(Token))));

        // fill-2.jar takes its name from the version's filename, and off.jar has lost its
        // .disabled suffix.
        Assert.Equal(["a.jar", "fill-2.jar", "off.jar"], Directory.GetFileSystemEntries(Mods).Select(Path.GetFileName).Order());
        Assert.DoesNotContain(Report(Mods).Issues, Issue => Issue.Kind == IssueKind.MissingRequired);
    }

    [Fact]
    public void BadDownloadsLeaveTheFolderAsItWas()
    {
        using var Server = new Platform();
        var Mods = Instance("""{"bad":"*","other":"*"}""");
        // bad's entry expects the hash of the single byte 1, which no written jar has, so Install
        // fails with InvalidDataException.
        Server.Json("/v2/project/bad/version", new JArray(Version("bad-1", "2024-01", Hash: Sha1([1]))));
        Server.Json("/v2/project/other/version", new JArray(Version("other-1", "2024-01")));
        var Plan = ModDependencyAutoFill.BuildPlan(Mods, Report(Mods), default);
        // Writes a jar for mod x to every planned path without contacting the server, so only the
        // checks Install makes on the files decide the outcome.
        void Write(List<ModNet.NetFile> Files, CancellationToken _) => Files.ForEach(F => File.WriteAllBytes(F.LocalPath, TestFiles.Fabric("x")));

        Assert.Throws<InvalidDataException>(() => ModDependencyAutoFill.Install(Plan, default, Write));
        // Drops the first item, expected to be bad's, so only other remains. The jar written for
        // it holds mod x, not other, and Install throws DependencyCandidateMismatchException with
        // Index 0, that item's place in the plan.
        Plan.Items.RemoveAt(0);
        Assert.Equal(0, Assert.ThrowsAny<DependencyCandidateMismatchException>(() => ModDependencyAutoFill.Install(Plan, default, Write)).Index);
        // After both failures nothing was added or left behind: only the original a.jar remains.
        Assert.Equal(["a.jar"], Directory.GetFileSystemEntries(Mods).Select(Path.GetFileName));
    }

    [Fact]
    public void EnrichFindsProjectsAndFailsWithTheStatus()
    {
        using var Server = new Platform();
        var Mods = Instance("{}");
        // a.jar is matched on Modrinth by its SHA-1 and lib.jar on CurseForge by its fingerprint,
        // so each platform claims one file.
        File.WriteAllBytes(Path.Combine(Mods, "lib.jar"), TestFiles.Fabric("lib"));
        var Print = new LocalResourceFile(Path.Combine(Mods, "lib.jar")).CurseForgeHash;
        // The $$$ raw string uses triple braces for interpolation, so the single and double braces
        // are plain JSON.
        Server.Json("/v2/version_files", $$$"""{"{{{Sha1(File.ReadAllBytes(Path.Combine(Mods, "a.jar")))}}}":{"project_id":"PA","dependencies":[{"project_id":"PB","dependency_type":"required"}]}}""");
        // Lib's dependency on mod 8 has relationType 5, which the test expects to come back as
        // Incompatible.
        Server.Json("/v1/fingerprints/432", $$$"""{"data":{"exactMatches":[{"id":7,"file":{"fileFingerprint":{{{Print}}},"modId":7,"dependencies":[{"modId":8,"relationType":5}]}}]}}""");
        Server.Json("/v2/projects", """[{"id":"PA","title":"Mod A"}]""");
        Server.Json("/v1/mods", """{"data":[{"id":7,"name":"Lib"}]}""");

        // A new Cache on each call keeps the previous call's results out. Sorting by path puts
        // a.jar's Modrinth result before lib.jar's CurseForge one.
        var Files = ModDependencyOnline.Enrich(Report(Mods), Mods, default, new() { Cache = new() }).OnlineFiles.OrderBy(File => File.FullPath).ToList();

        Assert.Equal([("Modrinth", "PA", "Mod A"), ("CurseForge", "7", "Lib")], Files.Select(File => (File.Project!.Platform, File.Project.Id, File.Project.Name)));
        Assert.Equal([("PB", ModDependencyKind.Required), ("8", ModDependencyKind.Incompatible)], Files.Select(File => (File.Dependencies.Single().ProjectId, File.Dependencies.Single().Kind)));
        // Now the Modrinth lookup answers 429 with Retry-After 5, and Enrich must turn that into a
        // failure carrying both numbers.
        Server.Answers["/v2/version_files"] = (429, []);
        var Fail = Assert.ThrowsAny<ModDependencyHttpFailure>(() => ModDependencyOnline.Enrich(Report(Mods), Mods, default, new() { Cache = new() }));
        Assert.Equal((429, 5), (Fail.Code, Fail.RetrySeconds));
    }

    [Theory]
    [InlineData("https://api.modrinth.com/v2/x", true)]
    [InlineData("http://api.modrinth.com/v2/x", false)]
    [InlineData("https://api.modrinth.com.example.org/v2", false)]
    public void AllowListRefusesOtherHosts(string Url, bool Allowed)
    {
        using var Server = new Platform();
        // Only https on exactly the API host passes. Plain http and a host that merely starts with
        // the API name are refused.
        Assert.Equal(Allowed, ModDependencyOnline.IsAllowedApi(Url));
        if (Allowed) return;
        // A refused URL throws before sending, so the loopback server logs no request.
        Assert.Throws<UnauthorizedAccessException>(() => ModDependencyOnline.DefaultRequest(Url, HttpMethod.Get, null, default));
        Assert.Empty(Server.Asked);
    }

    [Fact]
    public void ResetsDropTheCachedAnswers()
    {
        using var Server = new Platform();
        var Mods = Instance("""{"cached":"*"}""");
        Server.Json("/v2/project/cached/version", new JArray(Version("one", "2024-01")));
        Server.Json("/v2/version_files", "{}");
        Server.Json("/v1/fingerprints/432", """{"data":{"exactMatches":[]}}""");
        // Each call builds a whole plan, which also asks /v2/version_files.
        string Pick() => ModDependencyAutoFill.BuildPlan(Mods, Report(Mods), default).Items.Single().Version!.Id;
        Assert.Equal("one", Pick());
        Server.Json("/v2/project/cached/version", new JArray(Version("two", "2024-01")));
        // The changed answer is not seen and version_files was asked only once, so both answers
        // came from caches.
        Assert.Equal("one", Pick());
        Assert.Single(Server.Asked, "/v2/version_files");

        // After both resets, the new version two is picked and version_files is asked a second
        // time.
        ModDependencyAutoFill.ResetIndexLookups();
        ModDependencyOnline.ResetIndexLookups();
        Assert.Equal("two", Pick());
        Assert.Equal(2, Server.Asked.Count(Path => Path == "/v2/version_files"));
    }
}
