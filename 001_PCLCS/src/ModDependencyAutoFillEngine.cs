using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// One candidate file that fills a missing dependency.
/// </summary>
internal class ModDependencyAutoFillItemData<TVersion, TItem>
{
    public string DependencyId = "";
    public string Display = "";
    public TVersion? Version;
    public List<TItem> Alternatives = new();
}

/// <summary>
/// What auto-fill will do for a mods folder: files to download and disabled files to enable.
/// </summary>
internal class ModDependencyAutoFillPlanData<TReport, TItem, TActivation>
{
    public string Root = "";
    public TReport? Report;
    public List<TItem> Items = new();
    public List<TActivation> Activations = new();
    public List<string> Unresolved = new();
}

/// <summary>
/// A disabled local mod whose enabling provides a missing dependency.
/// </summary>
internal class DependencyActivationItemData<TMod>
{
    public string FullPath = "";
    public TMod? Mod;
    public List<string> Provides = new();
}

internal class DependencyCandidateMismatchException : Exception
{
    public int Index { get; }
    public DependencyCandidateMismatchException(int Index, string Message) : base(Message) => this.Index = Index;
}

internal sealed class ModDependencyDownloadStep<TNetFile>
{
    public string Name = "";
    public TNetFile File;
    public bool Block;
    public double ProgressWeight = 1;
}

internal sealed class ModDependencyDownloadBatch<TNetFile>
{
    public string Name = "";
    public List<ModDependencyDownloadStep<TNetFile>> Steps = new();
}

internal class ModDependencyAutoFillHost<TReport, TVersion, TNetFile, TPlan, TOptions>
{
    public Func<string, string, List<Tuple<string, string, string>>, CancellationToken, string> ApplyTransaction { get; set; }
    public Func<JObject, TVersion> ParseVersion { get; set; }
    public Func<TVersion, ResourceTypes> ResourceType { get; set; }
    public Func<TVersion, bool> DownloadAvailable { get; set; }
    public Func<TVersion, long> Size { get; set; }
    public Func<TVersion, List<string>> GameVersions { get; set; }
    public Func<TVersion, List<ModLoaders>> ModLoaders { get; set; }
    public Action<TVersion, List<ModLoaders>> SetModLoaders { get; set; }
    public Func<TVersion, string> Id { get; set; }
    public Func<TVersion, string> FileName { get; set; }
    public Func<TVersion, string> Hash { get; set; }
    public Func<TVersion, string> Display { get; set; }
    public Func<TVersion, List<string>> DownloadUrls { get; set; }
    public Action<TVersion, List<string>> SetDownloadUrls { get; set; }
    public Func<TVersion, int> ReleaseType { get; set; }
    public Func<TVersion, DateTime> ReleaseDate { get; set; }
    public Func<TVersion, string, string, ModLoaders, TNetFile> ToNetFile { get; set; }
    public Func<TReport, string, CancellationToken, TOptions?, TReport> Enrich { get; set; }
    public Func<string, HttpMethod, string?, CancellationToken, JToken> DefaultRequest { get; set; }
    public Func<string, string> SafeName { get; set; }
    public Action<string, string> EnsureWithin { get; set; }
    public Action<string, string> DeleteStage { get; set; }
    public Func<string, bool, string> FileHash { get; set; }
    public Action<TPlan, List<TNetFile>, CancellationToken> Download { get; set; }
    public Action<string> Info { get; set; }
    public Action<Exception, string> Warn { get; set; }
    public Action RefreshOptions { get; set; }
    public Func<int, string, Exception> CandidateMismatch { get; set; }
}

/// <summary>
/// Finds, downloads and enables the dependencies a mods folder is missing, and remembers the issue
/// sets the user accepted at launch.
/// </summary>
internal sealed class ModDependencyAutoFillEngine<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile, TVersion, TNetFile, TItem, TPlan, TActivation, TOptions, TCache>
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
    where TItem : ModDependencyAutoFillItemData<TVersion, TItem>, new()
    where TPlan : ModDependencyAutoFillPlanData<TReport, TItem, TActivation>, new()
    where TActivation : DependencyActivationItemData<TMod>, new()
    where TOptions : ModDependencyLookupOptions<TCache>
    where TCache : ModDependencyLookupCache
{
    private readonly ModDependencyAutoFillHost<TReport, TVersion, TNetFile, TPlan, TOptions> Host;

    public ModDependencyAutoFillEngine(ModDependencyAutoFillHost<TReport, TVersion, TNetFile, TPlan, TOptions> Host) => this.Host = Host;

    public TPlan BuildPlan(string Root, TReport Report, CancellationToken Token, TOptions? Options) => throw new NotImplementedException();

    public int Install(TPlan Plan, CancellationToken Token, Action<List<TNetFile>, CancellationToken>? Download) => throw new NotImplementedException();

    public ModDependencyDownloadBatch<TNetFile> CreateDownloadTask(TPlan Plan, List<TNetFile> Files) => throw new NotImplementedException();

    public void ResetIndexLookups() => throw new NotImplementedException();

    // The launch-check memory and the activation plan live with the inspection (issue 10).
    public void SettingsChanged() => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.SettingsChanged();

    public string Fingerprint(TReport Report) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Fingerprint(Report);

    public bool WasAccepted(string Folder, TReport Report) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.WasAccepted(Folder, Report);

    public void Accept(string Folder, TReport Report) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Accept(Folder, Report);

    public string IssueKey(TIssue Issue) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.IssueKey(Issue);

    public TPlan Prepare(string Root, TReport Report, CancellationToken Token) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Prepare<TPlan, TItem, TActivation>(Root, Report, Token);
}
