/*
 * Tests download and settings behaviour through ModNet and the settings store. Dependency
 * auto-fill asks the platforms only about the project that is actually missing, and CurseForge
 * lookups made while reading a pack send the API key taken from the environment. A custom download
 * event names its file from the unescaped URL tail. A resource pack keeps its description when its
 * icon cannot be decoded, and debug mode and the cache folder follow the system settings.
 * Platforms swaps ModNet.Transport when it is built and puts it back on Dispose, so every test
 * that uses it holds it in a using declaration.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static PCL.ModDependencyInspector;

namespace PCL.Tests;

// In the Java collection (not in parallel): the stand-in platforms sit in ModNet's transport.
[Collection("Java")]
public class DownloadSettingsSlipTests
{
    // Sends the platform APIs to a loopback stand-in that answers by path and notes each request's API key.
    private sealed class Platforms : DelegatingHandler, IDisposable
    {
        /// <summary>
        /// Canned response bodies keyed by the request's absolute path, without the query string;
        /// the tests fill this before any request is made.
        /// </summary>
        public readonly Dictionary<string, string> Answers = [];
        /// <summary>
        /// One entry per request that reaches the loopback server, in arrival order, holding its
        /// path and its x-api-key header (null when the header is absent).
        /// </summary>
        public readonly List<(string Path, string? Key)> Asked = [];
        /// <summary>
        /// Read by the field initializer before the constructor body replaces ModNet.Transport, so
        /// this holds the transport that was in place earlier; it is both the inner handler and the
        /// value restored on Dispose.
        /// </summary>
        private readonly HttpMessageHandler Old = ModNet.Transport;
        private readonly Loopback Server;

        public Platforms()
        {
            Server = new(Context =>
            {
                // Requests are recorded under a lock on the list itself, because this callback
                // runs on the server's side while the test reads the list afterwards.
                lock (Asked) Asked.Add((Context.Request.Url!.AbsolutePath, Context.Request.Headers["x-api-key"]));
                // A path with no entry in Answers is replied to with a null body.
                Loopback.Reply(Context.Response, Answers.TryGetValue(Context.Request.Url.AbsolutePath, out var Body) ? Encoding.UTF8.GetBytes(Body) : null);
            });
            // Every request, rerouted or not, still goes through the earlier transport, so only
            // the target address changes.
            InnerHandler = Old;
            // From here on, every ModNet request passes through SendAsync below until Dispose
            // runs.
            ModNet.Transport = this;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token)
        {
            // Only the two platform API hosts are rerouted. Other hosts, such as file download
            // addresses, pass through unchanged. PathAndQuery keeps the query string, and trimming
            // its leading slash keeps a single slash after Root.
            if (Request.RequestUri!.Host is "api.modrinth.com" or "api.curseforge.com")
                Request.RequestUri = new Uri(Server.Root + Request.RequestUri.PathAndQuery.TrimStart('/'));
            return base.SendAsync(Request, Token);
        }

        /// <summary>
        /// Hides the inherited Dispose, so it runs when it is called through a Platforms-typed
        /// variable such as the using declarations below. The transport is restored before the
        /// server stops.
        /// </summary>
        public new void Dispose() { ModNet.Transport = Old; Server.Dispose(); }
    }

    [Fact]
    public void AutoFillFallsBackOnlyToTheMissingProject()
    {
        using var Server = new Platforms();
        var Mods = Directory.CreateDirectory(Path.Combine(TestFiles.Temp(), "mods")).FullName;
        // Mod "a" declares architectury as a dependency in its own metadata.
        File.WriteAllBytes(Path.Combine(Mods, "a.jar"), TestFiles.Fabric("a", Depends: """{"architectury":"*"}"""));
        // The version_files answer is keyed by the jar's lowercase SHA-1 hex, which is how the
        // lookup by file hash finds mod "a".
        var Sha1 = Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(Path.Combine(Mods, "a.jar"))));
        // The platform reports a different required dependency (SlipFabricApi) for the mod, not
        // architectury.
        Server.Answers["/v2/version_files"] = $$$"""{"{{{Sha1}}}":{"project_id":"SlipOwner","dependencies":[{"project_id":"SlipFabricApi","dependency_type":"required"}]}}""";
        Server.Answers["/v2/project/SlipFabricApi/version"] = """[{"id":"f","project_id":"SlipFabricApi","version_type":"release","date_published":"2024-01-01T00:00:00Z","game_versions":["1.20.1"],"loaders":["fabric"],"files":[{"primary":true,"filename":"fabric-api-0.92.0+1.20.1.jar","url":"http://127.0.0.1/f","hashes":{}}]}]""";
        Server.Answers["/v2/projects"] = "[]";
        // Report for Fabric 0.15.7 on 1.20.1, with Java requirements ignored so that only the mod
        // dependencies matter.
        var Report = Inspect(Mods, new InspectionContext { VanillaName = "1.20.1", LoaderVersions = { ["Fabric"] = "0.15.7" }, IgnoreJavaRequirements = true });

        var Plan = ModDependencyAutoFill.BuildPlan(Mods, Report, default, new() { Cache = new() });

        // No item is planned, not even the SlipFabricApi release the platform offers, so the
        // fallback did not pull in dependencies beyond the missing project.
        Assert.Empty(Plan.Items.Select(Item => Item.Version!.FileName));
        // The missing project is left unresolved because no platform answer provides it.
        Assert.Equal(["architectury"], Plan.Unresolved);
    }

    [Fact]
    public void CurseForgeLookupsOfAPackCarryTheApiKey()
    {
        using var Server = new Platforms();
        Server.Answers["/v1/mods/files"] = "{data:[{id:1001,modId:10,fileName:'b.jar'}]}";
        Server.Answers["/v1/mods"] = "{data:[{id:10,classId:6}]}";
        // The pack's manifest lists one file, project 10 file 1001, so reading it needs both a
        // files lookup and a mods lookup.
        var Pack = TestFiles.Zip(Path.Combine(TestFiles.Temp(), "cf.zip"), ("manifest.json", "{minecraft:{version:'1.20.1',modLoaders:[]},files:[{projectID:10,fileID:1001}]}"));
        // The key is set only around ReadPackage and is cleared in finally, so no later test sees
        // it.
        Environment.SetEnvironmentVariable("PCL_CURSEFORGE_API_KEY", "slip-key");
        try { ModpackUpdate.ReadPackage(Pack, TestFiles.Temp(), default); }
        finally { Environment.SetEnvironmentVariable("PCL_CURSEFORGE_API_KEY", null); }
        // Both lookups carried the key, files before mods.
        Assert.Equal([("/v1/mods/files", "slip-key"), ("/v1/mods", "slip-key")], Server.Asked);
    }

    /// <summary>
    /// The member's name selects the download action, since events map by name.
    /// </summary>
    private enum SlipEvent { 下载文件 }

    [Fact]
    public void CustomDownloadNamesTheFileUnescaped()
    {
        var Saved = new List<string>();
        // ErrorAlert rethrows, so an error inside the controller fails the test instead of being
        // swallowed.
        new PCLCS.CustomEventController<SlipEvent, Pg, Sub, string, int>(new() { Info = _ => { }, Download = (_, Name) => Saved.Add(Name), ErrorAlert = (Ex, _) => throw Ex })
            .Raise(SlipEvent.下载文件, "https://example.org/maps/Castle%20Map.zip");
        // The saved name is the URL's last segment with %20 decoded to a space.
        Assert.Equal(["Castle Map.zip"], Saved);
    }

    [Fact]
    public void PackKeepsItsDescriptionWhenItsIconFailsToDecode()
    {
        var Root = TestFiles.Temp();
        // pack.png holds three bytes that are not a valid image.
        TestFiles.Zip(Path.Combine(Root, "p.zip"), ("pack.mcmeta", """{"pack":{"description":"Castle"}}"""), ("pack.png", new byte[] { 1, 2, 3 }));
        // Detail still ends with the description read from pack.mcmeta, even though decoding the
        // icon failed.
        Assert.EndsWith(" · Castle", InstanceResourceStore.Scan(Root, Root, InstanceResourceKind.ResourcePack, default).Single().Detail);
    }

    [Fact]
    public void DebugModeAndCacheFolderFollowTheSystemPage()
    {
        var Cache = TestFiles.Temp();
        Settings.Set("SystemDebugMode", true);
        Settings.Set("SystemSystemCache", Cache);
        // The task temp folder lies three levels below the configured cache folder. Both settings
        // are reset in finally so that other tests see the defaults again.
        try { Assert.Equal((true, Cache), (ModBase.ModeDebug, Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(ModMain.RequestTaskTempFolder()))))); }
        finally { Settings.Reset("SystemDebugMode"); Settings.Reset("SystemSystemCache"); }
    }
}
