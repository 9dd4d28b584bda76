using System.Net.Http;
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
    public readonly Dictionary<string, JToken?> Files = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, JToken?> Projects = new(StringComparer.OrdinalIgnoreCase);
}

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
    public static ModDependencyArchiveHashes ReadArchive(string FullPath, CancellationToken Token) => throw new NotImplementedException();

    public static bool IsAllowedApi(string Url) =>
        Uri.TryCreate(Url, UriKind.Absolute, out var Address) && Address.Scheme == Uri.UriSchemeHttps
        && Address.Host is "api.modrinth.com" or "api.curseforge.com";

    public static JToken DefaultRequest(string Url, HttpMethod Method, string Body, CancellationToken Token,
        Action<string, HttpRequestMessage> Sign, Func<int, int, Exception> Failure) => throw new NotImplementedException();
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

    public TReport Enrich(TReport Report, string Folder, CancellationToken Token, TOptions? Options) => throw new NotImplementedException();

    public TReport RebuildWithOnline(string Folder, TContext Context, CancellationToken Token, TOptions? Options) =>
        Enrich(ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.RebuildIndex(Folder, Context, Token), Folder, Token, Options);

    public void ResetIndexLookups()
    {
        lock (SharedCache)
        {
            SharedCache.Files.Clear();
            SharedCache.Projects.Clear();
        }
    }

    public static string SearchQuery(string FullPath) => throw new NotImplementedException();

    public static void MapRelations(TReport Report) => throw new NotImplementedException();
}
