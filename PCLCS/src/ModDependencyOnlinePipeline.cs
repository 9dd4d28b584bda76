/*
 * Looks up a folder's mod archives on Modrinth and CurseForge and links what it finds into a local
 * dependency report. Enrich hashes every top-level archive and asks Modrinth by SHA-1 in one
 * batch. It asks CurseForge by fingerprint only for the hashes Modrinth did not match, then
 * fetches the matched projects to fill in their names. Every answer, including "not found", is
 * stored in a lock-guarded cache, so repeated runs only ask for keys they have not seen.
 * MapRelations turns the matches into provided identities and extra dependencies, then rebuilds
 * the report's edges and issues.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// Options of one online lookup; a null Cache means the pipeline's shared cache.
/// </summary>
internal class ModDependencyLookupOptions<TCache> where TCache : ModDependencyLookupCache
{
    public TCache? Cache;
}

/// <summary>
/// Results of earlier platform lookups, keyed by file hash and by project.
/// </summary>
internal class ModDependencyLookupCache
{
    /// <summary>
    /// Keyed by SHA-1 hex or by decimal fingerprint string; a null value records a key the platform
    /// did not answer, so Fetch does not ask for it again.
    /// </summary>
    public readonly Dictionary<string, JToken?> Files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are "Modrinth:" or "CurseForge:" followed by the project id, so ids from the two
    /// platforms never collide.
    /// </summary>
    public readonly Dictionary<string, JToken?> Projects = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Carries the HTTP status and the server's retry delay in seconds, so callers can decide whether
/// and when to retry.
/// </summary>
internal class ModDependencyHttpFailure : Exception
{
    public int Code { get; }
    public int RetrySeconds { get; }
    public ModDependencyHttpFailure(int Code, int RetrySeconds) : base($"HTTP {Code}")
    {
        this.Code = Code;
        this.RetrySeconds = RetrySeconds;
    }
}

/// <summary>
/// The hashes that identify an archive on the mod platforms.
/// </summary>
internal readonly record struct ModDependencyArchiveHashes(string Sha1, uint Fingerprint);

internal static class ModDependencyTransport
{
    /// <summary>
    /// Cancellation is checked only before the file is opened; once hashing starts it runs to the
    /// end. The SHA-1 is lowercase hex over the whole file, and the fingerprint is taken from
    /// LocalResourceFile.CurseForgeHash.
    /// </summary>
    public static ModDependencyArchiveHashes ReadArchive(string FullPath, CancellationToken Token)
    {
        Token.ThrowIfCancellationRequested();
        using (var Input = File.OpenRead(FullPath))
            return new(Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(Input)), new PCL.LocalResourceFile(FullPath).CurseForgeHash);
    }

    /// <summary>
    /// Only absolute https URLs whose host is exactly one of the two platform APIs pass; http,
    /// relative URLs and any other host are rejected.
    /// </summary>
    public static bool IsAllowedApi(string Url) =>
        Uri.TryCreate(Url, UriKind.Absolute, out var Address) && Address.Scheme == Uri.UriSchemeHttps
        && Address.Host is "api.modrinth.com" or "api.curseforge.com";

    /// <summary>
    /// A JSON request to a platform API through the launcher's HttpClient; Sign adds the platform headers, and a failed answer
    /// becomes Failure(status, seconds to wait before retrying).
    /// </summary>
    public static JToken DefaultRequest(string Url, HttpMethod Method, string Body, CancellationToken Token,
        Action<string, HttpRequestMessage> Sign, Func<int, int, Exception> Failure)
    {
        // The URL is checked before any request is built, so nothing is sent to other hosts.
        if (!IsAllowedApi(Url)) throw new UnauthorizedAccessException($"不允许访问的地址：{Url}");
        using var Request = new HttpRequestMessage(Method, Url);
        Request.Headers.TryAddWithoutValidation("User-Agent", PCL.ModNet.UserAgent);
        Request.Headers.TryAddWithoutValidation("Accept", "application/json");
        // A null Body means no content at all, which is how the GET project lookup is sent.
        if (Body != null) Request.Content = new StringContent(Body, System.Text.Encoding.UTF8, "application/json");
        // Sign runs after the default headers are set, so it sees the final URL and can add to
        // those headers.
        Sign(Url, Request);
        using var Timer = CancellationTokenSource.CreateLinkedTokenSource(Token);
        // The linked source cancels on the caller's token or after 30 seconds, whichever comes
        // first.
        Timer.CancelAfter(30000);
        using var Response = PCL.ModNet.Client.SendAsync(Request, Timer.Token).GetAwaiter().GetResult();
        if (!Response.IsSuccessStatusCode)
        {
            var Retry = Response.Headers.RetryAfter;
            // The wait is Delta when the server sends seconds, otherwise the date minus now,
            // otherwise zero. For example, "Retry-After: 120" gives 120, and a date already past
            // gives a negative number.
            throw Failure((int)Response.StatusCode, (int)(Retry?.Delta ?? (Retry?.Date - DateTimeOffset.UtcNow) ?? TimeSpan.Zero).TotalSeconds);
        }
        // The body is read with the caller's token only, not the 30-second timer; a body that is
        // not JSON makes Parse throw.
        return JToken.Parse(Response.Content.ReadAsStringAsync(Token).GetAwaiter().GetResult());
    }
}

/// <summary>
/// Adds the mod platforms' data to dependency reports: which project each file is, and what it depends on.
/// </summary>
internal sealed class ModDependencyOnlinePipeline<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile, TOptions, TCache>
    where TContext : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.ContextData, new()
    where TMod : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.ModData, new()
    where TDep : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.DependencyData, new()
    where TEdge : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.EdgeData, new()
    where TIssue : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.IssueData, new()
    where TImpact : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.ImpactData, new()
    where TReport : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.ReportData, new()
    where TOProject : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.OnlineProjectData, new()
    where TODep : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.OnlineDependencyData, new()
    where TOFile : ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.OnlineFileData, new()
    where TOptions : ModDependencyLookupOptions<TCache>
    where TCache : ModDependencyLookupCache
{
    private readonly TCache SharedCache;
    private readonly Func<string, HttpMethod, string, CancellationToken, JToken> Request;
    private readonly Func<string, CancellationToken, ModDependencyArchiveHashes> ReadArchive;

    public ModDependencyOnlinePipeline(TCache SharedCache, Func<string, HttpMethod, string, CancellationToken, JToken> Request,
        Func<string, CancellationToken, ModDependencyArchiveHashes> ReadArchive)
    {
        this.SharedCache = SharedCache;
        this.Request = Request;
        this.ReadArchive = ReadArchive;
    }

    public TReport InspectWithOnline(string Folder, TContext? Context, CancellationToken Token, TOptions? Options) =>
        Enrich(ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Inspect(Folder, Context, Token), Folder, Token, Options);

    /// <summary>
    /// Finds each top-level file of the report on Modrinth (by SHA-1), else on CurseForge (by fingerprint), and lists the
    /// projects and their declared dependencies in Report.OnlineFiles. Answers stay in the options' cache, or the shared one.
    /// </summary>
    public TReport Enrich(TReport Report, string Folder, CancellationToken Token, TOptions? Options)
    {
        // Per-call options can give a private cache; otherwise all calls share one, which is why
        // every access locks it.
        var Cache = Options?.Cache ?? (ModDependencyLookupCache)SharedCache;
        // Nested and builtin mods are skipped, so each archive file is hashed once even if it
        // holds several mods. Paths are deduplicated ignoring case, and files that no longer exist
        // are dropped.
        var Hashes = Report.Mods.Where(Mod => !Mod.IsBuiltin && !Mod.IsNested).Select(Mod => Mod.RootPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(File.Exists).ToDictionary(FullPath => FullPath, FullPath => ReadArchive(FullPath, Token));
        // Modrinth answers with an object keyed by hash. Any other shape becomes an empty object,
        // so every asked hash is recorded as unmatched.
        Fetch(Cache, Cache.Files, Hashes.Values.Select(Hash => Hash.Sha1), Keys => Request(ResourcePlatformLookup.ModrinthApi + "version_files", HttpMethod.Post,
            new JObject { ["hashes"] = new JArray(Keys), ["algorithm"] = "sha1" }.ToString(), Token) as JObject ?? []);
        // Only hashes without a Modrinth match are asked of CurseForge, under their fingerprint
        // keys. DistinctBy keeps the JObject constructor from failing on two matches with the same
        // fingerprint.
        Fetch(Cache, Cache.Files, Hashes.Values.Where(Hash => Cached(Cache, Cache.Files, Hash.Sha1) == null).Select(Hash => Hash.Fingerprint.ToString()), Keys =>
            new JObject((Request(ResourcePlatformLookup.CurseForgeApi + "fingerprints/432", HttpMethod.Post, new JObject { ["fingerprints"] = new JArray(Keys.Select(uint.Parse)) }.ToString(), Token)
                ?["data"]?["exactMatches"] as JArray ?? []).Select(Match => Match["file"]).OfType<JObject>().DistinctBy(File => (string?)File["fileFingerprint"]).Select(File => new JProperty((string)File["fileFingerprint"]!, File))));
        var Files = new List<TOFile>();
        foreach (var (FullPath, Hash) in Hashes)
        {
            // A Modrinth match wins over a CurseForge one. Dependencies with an unknown
            // dependency_type or no project_id are dropped by Dependency returning null.
            if (Cached(Cache, Cache.Files, Hash.Sha1) is JObject Modrinth)
                Files.Add(new TOFile { FullPath = FullPath, Project = new TOProject { Platform = "Modrinth", Id = (string?)Modrinth["project_id"] ?? "" },
                    Dependencies = (Modrinth["dependencies"] as JArray ?? []).Select(Item => Dependency("Modrinth", (string?)Item["project_id"], (string?)Item["version_id"], (string?)Item["dependency_type"] switch
                        { "required" => ModDependencyKind.Required, "optional" => ModDependencyKind.Optional, "incompatible" => ModDependencyKind.Incompatible, _ => null })).OfType<TODep>().ToList() });
            else if (Cached(Cache, Cache.Files, Hash.Fingerprint.ToString()) is JObject Curse)
                Files.Add(new TOFile { FullPath = FullPath, Project = new TOProject { Platform = "CurseForge", Id = (string?)Curse["modId"] ?? "" },
                    Dependencies = (Curse["dependencies"] as JArray ?? []).Select(Item => Dependency("CurseForge", (string?)Item["modId"], null, (int?)Item["relationType"] switch
                        { 3 => ModDependencyKind.Required, 2 or 4 => ModDependencyKind.Optional, 5 => ModDependencyKind.Incompatible, _ => null })).OfType<TODep>().ToList() });
        }
        // Every file built above has a Project, so the null-forgiving access cannot fail here.
        var Projects = Files.Select(File => File.Project!).ToList();
        // Key[9..] strips the "Modrinth:" prefix, so "Modrinth:AABB" is sent as "AABB". The ids go
        // as a compact JSON array in the escaped query string.
        Fetch(Cache, Cache.Projects, Projects.Where(Project => Project.Platform == "Modrinth").Select(Project => "Modrinth:" + Project.Id), Keys =>
            new JObject((Request(ResourcePlatformLookup.ModrinthApi + "projects?ids=" + Uri.EscapeDataString(new JArray(Keys.Select(Key => Key[9..])).ToString(Newtonsoft.Json.Formatting.None)),
                HttpMethod.Get, null!, Token) as JArray ?? []).OfType<JObject>().Select(Project => new JProperty("Modrinth:" + Project["id"], Project))));
        // Key[11..] strips "CurseForge:", and the rest must parse as a long or the lookup throws.
        Fetch(Cache, Cache.Projects, Projects.Where(Project => Project.Platform == "CurseForge").Select(Project => "CurseForge:" + Project.Id), Keys =>
            new JObject((Request(ResourcePlatformLookup.CurseForgeApi + "mods", HttpMethod.Post, new JObject { ["modIds"] = new JArray(Keys.Select(Key => long.Parse(Key[11..]))) }.ToString(), Token)
                ?["data"] as JArray ?? []).OfType<JObject>().Select(Project => new JProperty("CurseForge:" + Project["id"], Project))));
        foreach (var Project in Projects)
            Project.Name = Cached(Cache, Cache.Projects, Project.Platform + ":" + Project.Id) is { } Found ? (string?)(Found["title"] ?? Found["name"]) : null;
        // The list is replaced, not merged, so files no longer found online drop out.
        Report.OnlineFiles = Files;
        return Report;
    }

    private static JToken? Cached(ModDependencyLookupCache Cache, Dictionary<string, JToken?> Store, string Key)
    {
        // The cache object itself is the lock, shared by every pipeline call that uses the same
        // cache.
        lock (Cache) return Store.GetValueOrDefault(Key);
    }

    /// <summary>
    /// Asks Lookup once for the keys not yet in the store and records every answer, null for a key it did not answer.
    /// </summary>
    private static void Fetch(ModDependencyLookupCache Cache, Dictionary<string, JToken?> Store, IEnumerable<string> Keys, Func<List<string>, JObject> Lookup)
    {
        List<string> Missing;
        // The missing keys are captured under the lock, but the request runs outside it. Two
        // concurrent calls may then ask for the same key, and the later write wins.
        lock (Cache) Missing = Keys.Distinct().Where(Key => !Store.ContainsKey(Key)).ToList();
        if (Missing.Count == 0) return;
        // If Lookup throws, nothing is recorded, so the same keys are asked again on the next
        // call.
        var Found = Lookup(Missing);
        lock (Cache)
            foreach (var Key in Missing) Store[Key] = Found[Key] is JObject Value ? Value : null;
    }

    private static TODep? Dependency(string Platform, string? ProjectId, string? VersionId, ModDependencyKind? Kind) =>
        ProjectId == null || Kind == null ? null : new TODep { Platform = Platform, ProjectId = ProjectId, VersionId = VersionId, Kind = Kind.Value };

    public TReport RebuildWithOnline(string Folder, TContext Context, CancellationToken Token, TOptions? Options) =>
        Enrich(ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.RebuildIndex(Folder, Context, Token), Folder, Token, Options);

    public void ResetIndexLookups()
    {
        // Only the shared cache is cleared; caches passed in through options keep their entries.
        lock (SharedCache)
        {
            SharedCache.Files.Clear();
            SharedCache.Projects.Clear();
        }
    }

    /// <summary>
    /// What to search the platforms for: the name (or id) the archive gives its mod, else the file name without version and extension.
    /// </summary>
    public static string SearchQuery(string FullPath)
    {
        // The archive is read with no context and no cancellation, and only its first top-level
        // mod that is not metadata-only is used.
        var Mod = ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.ReadSingleArchive(FullPath, null!, default).Mods.FirstOrDefault(Mod => !Mod.IsNested && !Mod.IsMetadataOnly);
        if (!string.IsNullOrWhiteSpace(Mod?.Name ?? Mod?.Id)) return (Mod.Name ?? Mod.Id).Trim();
        // For example, "Foo_Bar-v1.2.3.jar.disabled" becomes "Foo_Bar-v1.2.3" here.
        var Name = Regex.Replace(Path.GetFileName(FullPath), @"\.(jar|zip|litemod)(\.disabled)?$", "", RegexOptions.IgnoreCase);
        // This cuts from the first separator followed by an optional "v" and a digit, then turns
        // runs of "-" or "_" into spaces. "Foo_Bar-v1.2.3" ends as "Foo Bar".
        return Regex.Replace(Regex.Replace(Name, @"[-_+ ]v?\d.*$", ""), @"[-_]+", " ").Trim();
    }

    /// <summary>
    /// Links the online matches into the local graph: the mods of a matched file answer to "Platform:ProjectId", and its
    /// required or incompatible platform dependencies that no declared dependency covers are added to its first mod; then the
    /// edges and issues are rebuilt.
    /// </summary>
    public static void MapRelations(TReport Report)
    {
        // Only files matched on a platform are linked.
        foreach (var File in Report.OnlineFiles.Where(File => File.Project != null))
        {
            var Mods = Report.Mods.Where(Mod => !Mod.IsNested && ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.SameFilePath(Mod.RootPath, File.FullPath)).ToList();
            // The file may no longer map to any top-level mod in the report, for example after the
            // mod list changed.
            if (Mods.Count == 0) continue;
            foreach (var Mod in Mods)
                Mod.Provides = new(Mod.Provides, StringComparer.OrdinalIgnoreCase) { [File.Project!.Platform + ":" + File.Project.Id] = Mod.Version ?? "" };
            // Optional platform dependencies are never added. A required or incompatible one is
            // skipped when any of its runtime providers has an identity that the first mod already
            // declares.
            var Added = File.Dependencies.Where(Dependency => Dependency.Kind is ModDependencyKind.Required or ModDependencyKind.Incompatible
                && !ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.RuntimeProvidersForPlatformDependency(Report, File.FullPath, Dependency).Any(Provider => Mods[0].Dependencies.Any(Declared => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Identities(Provider).ContainsKey(Declared.Id))))
                .Select(Dependency => new TDep { Id = Dependency.Platform + ":" + Dependency.ProjectId, Display = Dependency.Platform + ":" + Dependency.ProjectId, KindValue = Dependency.Kind });
            // Added dependencies go to the first mod of the file only, after its declared ones.
            Mods[0].Dependencies = Mods[0].Dependencies.Concat(Added).ToList();
        }
        // Edges and issues are rebuilt from the changed mods with no cancellation token.
        ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.BuildReport(Report, default);
    }
}
