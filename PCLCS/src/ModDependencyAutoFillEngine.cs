/*
 * Plans and carries out the filling of a mods folder's missing required dependencies. Every
 * platform-specific job goes through the Host delegates: parsing versions, HTTP requests, hashing,
 * staging files and applying the final moves. BuildPlan first asks the inspection's Prepare for
 * disabled local files to enable. It then searches the mod platforms only for the ids still
 * unresolved, and Candidates caches each platform answer in IndexLookups until ResetIndexLookups.
 * Install downloads the chosen files into a stage folder, checks each one, and then applies the
 * downloads and activations as one transaction. CreateDownloadTask builds a progress batch in the
 * same item order. The accept and fingerprint members only forward to the inspection's static
 * launch-check state.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// One candidate file that fills a missing dependency.
/// </summary>
internal class ModDependencyAutoFillItemData<TVersion, TItem>
{
    /// <summary>
    /// The requirement id this file is meant to provide; Install rejects the download unless a mod
    /// in the archive answers to it.
    /// </summary>
    public string DependencyId = "";
    public string Display = "";
    /// <summary>
    /// Install and CreateDownloadTask skip items whose Version is null.
    /// </summary>
    public TVersion? Version;
    /// <summary>
    /// BuildPlan fills this only on the chosen item: it holds the other fitting files in the same
    /// order, after the first.
    /// </summary>
    public List<TItem> Alternatives = new();
}

/// <summary>
/// What auto-fill will do for a mods folder: files to download and disabled files to enable.
/// </summary>
internal class ModDependencyAutoFillPlanData<TReport, TItem, TActivation>
{
    public string Root = "";
    /// <summary>
    /// The report the plan was built from; Install takes the instance context from it.
    /// </summary>
    public TReport? Report;
    public List<TItem> Items = new();
    /// <summary>
    /// Disabled files that Install renames to their name without ".disabled".
    /// </summary>
    public List<TActivation> Activations = new();
    /// <summary>
    /// Ids with no disabled local provider; BuildPlan removes an id from here once it finds a file
    /// for it online.
    /// </summary>
    public List<string> Unresolved = new();
}

/// <summary>
/// A disabled local mod whose enabling provides a missing dependency.
/// </summary>
internal class DependencyActivationItemData<TMod>
{
    /// <summary>
    /// The path of the disabled archive, including its ".disabled" suffix.
    /// </summary>
    public string FullPath = "";
    public TMod? Mod;
    /// <summary>
    /// Each required id this file meets. There is one activation per file, and Prepare adds each id
    /// only once.
    /// </summary>
    public List<string> Provides = new();
}

/// <summary>
/// Carries a position in the plan's item list along with the message.
/// </summary>
internal class DependencyCandidateMismatchException : Exception
{
    public int Index { get; }
    public DependencyCandidateMismatchException(int Index, string Message) : base(Message) => this.Index = Index;
}

/// <summary>
/// One file of a download batch, set up by CreateDownloadTask with Block false so the steps can run
/// side by side.
/// </summary>
internal sealed class ModDependencyDownloadStep<TNetFile>
{
    public string Name = "";
    public TNetFile File;
    public bool Block;
    /// <summary>
    /// Relative share of the batch's progress; CreateDownloadTask sets it to the file size in MiB,
    /// never below 1.
    /// </summary>
    public double ProgressWeight = 1;
}

internal sealed class ModDependencyDownloadBatch<TNetFile>
{
    public string Name = "";
    public List<ModDependencyDownloadStep<TNetFile>> Steps = new();
}

/// <summary>
/// Delegates the engine needs from the launcher: one per platform field, request, file operation
/// and log call.
/// </summary>
internal class ModDependencyAutoFillHost<TReport, TVersion, TNetFile, TPlan, TOptions>
{
    /// <summary>
    /// Install passes the game root twice, a list of (path relative to the game root, source path,
    /// null) tuples, and the token.
    /// </summary>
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
    /// <summary>
    /// Install passes the version, the staged target path, the game version and one accepted
    /// loader.
    /// </summary>
    public Func<TVersion, string, string, ModLoaders, TNetFile> ToNetFile { get; set; }
    public Func<TReport, string, CancellationToken, TOptions?, TReport> Enrich { get; set; }
    public Func<string, HttpMethod, string?, CancellationToken, JToken> DefaultRequest { get; set; }
    public Func<string, string> SafeName { get; set; }
    public Action<string, string> EnsureWithin { get; set; }
    public Action<string, string> DeleteStage { get; set; }
    /// <summary>
    /// Install passes the staged file path, and true when the expected hash has 32 characters.
    /// </summary>
    public Func<string, bool, string> FileHash { get; set; }
    public Action<TPlan, List<TNetFile>, CancellationToken> Download { get; set; }
    public Action<string> Info { get; set; }
    public Action<Exception, string> Warn { get; set; }
    public Action RefreshOptions { get; set; }
    /// <summary>
    /// Install throws whatever this returns, given the index of the item in Plan.Items.
    /// </summary>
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

    private readonly Dictionary<string, JToken?> IndexLookups = new();

    /// <summary>
    /// The disabled files to enable (as Prepare finds them) and, for each missing required dependency none of them provides,
    /// the fitting files on the platforms, newest first; the dependencies with none stay unresolved.
    /// </summary>
    public TPlan BuildPlan(string Root, TReport Report, CancellationToken Token, TOptions? Options)
    {
        // A failed online lookup is logged and the unenriched report is kept. Candidates then has
        // no online files to follow, so it tries only the Modrinth project named like the id.
        try { Report = Host.Enrich(Report, Root, Token, Options); }
        catch (Exception Ex) when (Ex is not OperationCanceledException) { Host.Warn(Ex, "获取模组的在线信息失败"); }
        // Local files go first: an id that Prepare settles by enabling a disabled file never
        // leaves Unresolved, so it is not searched online.
        var Plan = Prepare(Root, Report, Token);
        // Only missing required dependencies are searched. A VersionMismatch id that Prepare
        // leaves unresolved stays unresolved.
        foreach (var Issue in Report.Issues.Where(Issue => Issue.KindValue == ModDependencyIssueKind.MissingRequired && Issue.Requirement?.KindValue == ModDependencyKind.Required))
        {
            var Id = Issue.Requirement!.Id;
            // Skips ids already settled, including a second issue for an id found earlier in this
            // loop. Also skips runtime ids such as minecraft or java, which are not downloadable
            // mods.
            if (!Plan.Unresolved.Contains(Id) || ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.IsInternalLoaderId(Id)) continue;
            try
            {
                // The candidates come newest-first within release type, so the first becomes the
                // pick and the rest its alternatives.
                var Found = Candidates(Report, Issue, Token).Select(Version => new TItem { DependencyId = Id, Display = Host.Display(Version), Version = Version }).ToList();
                if (Found.Count == 0) continue;
                Found[0].Alternatives.AddRange(Found.Skip(1));
                Plan.Items.Add(Found[0]);
                Plan.Unresolved.Remove(Id);
                // The log names the file chosen for this id.
                Host.Info($"[Mod] 前置 {Id} 可由 {Host.FileName(Found[0].Version!)} 补全");
            }
            catch (Exception Ex) when (Ex is not OperationCanceledException) { Host.Warn(Ex, $"查找前置 {Id} 失败"); }
        }
        // A lookup failure for one id is only logged, so that id stays in Unresolved while the
        // others still get their files.
        return Plan;
    }

    /// <summary>
    /// The files for the game version and the instance's loaders, releases before betas and alphas, newest first: from the
    /// Modrinth project named like the dependency, else from the project the owner's file requires online that is this dependency
    /// ("Platform:ProjectId") and no local file is.
    /// </summary>
    private List<TVersion> Candidates(TReport Report, TIssue Issue, CancellationToken Token)
    {
        // An unreliable or absent context gives an empty game version. That turns off the
        // game-version filter and the gameVersion query.
        string Game = Report.Context?.Reliable == true ? Report.Context.VanillaName : "";
        // Versions are checked against these loaders; when none is known, no loader filter
        // applies.
        var Loaders = Accepted(Report.Context);
        // The dependency id is tried first as a Modrinth project name.
        var Sources = new List<(string Platform, string Project)> { ("Modrinth", Issue.Requirement!.Id) };
        // Adds the projects that the owner's own online file lists as required, whose
        // "Platform:ProjectId" equals the requirement id. A project is left out when an enabled
        // local mod outside the owner's archive was already matched to it.
        Sources.AddRange(Report.OnlineFiles.Where(File => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.SameFilePath(File.FullPath, Issue.Owner.RootPath)).SelectMany(File => File.Dependencies
            .Where(Dependency => Dependency.Kind == ModDependencyKind.Required && string.Equals(Dependency.Platform + ":" + Dependency.ProjectId, Issue.Requirement.Id, StringComparison.OrdinalIgnoreCase) && ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.RuntimeProvidersForPlatformDependency(Report, File.FullPath, Dependency).Count == 0)
            .Select(Dependency => (Dependency.Platform, Dependency.ProjectId))));
        // Sources are tried in order, and the first one with any fitting version wins. Distinct
        // drops a project listed twice.
        foreach (var (Platform, Project) in Sources.Distinct())
        {
            // Modrinth is asked for the project's versions. CurseForge is asked for the mod's
            // files, filtered by game version when one is known.
            var Answer = Lookup(Platform == "Modrinth" ? $"{ResourcePlatformLookup.ModrinthApi}project/{Uri.EscapeDataString(Project)}/version"
                : $"{ResourcePlatformLookup.CurseForgeApi}mods/{Uri.EscapeDataString(Project)}/files" + (Game == "" ? "" : "?gameVersion=" + Uri.EscapeDataString(Game)), Token);
            // Modrinth answers with a bare array and CurseForge wraps it in "data"; a null answer
            // (404) gives no versions.
            var Versions = (Answer as JArray ?? Answer?["data"] as JArray ?? []).OfType<JObject>().Select(Host.ParseVersion)
                .Where(Version => Host.DownloadAvailable(Version) && (Game == "" || Host.GameVersions(Version).Contains(Game))
                    && (Loaders.Count == 0 || Host.ModLoaders(Version).Count == 0 || Host.ModLoaders(Version).Any(Loaders.Contains)))
                .OrderBy(Host.ReleaseType).ThenByDescending(Host.ReleaseDate).ToList();
            if (Versions.Count > 0) return Versions;
        }
        // Empty when no source has a fitting version; BuildPlan then leaves the id unresolved.
        return [];
    }

    /// <summary>
    /// A platform answer, kept until ResetIndexLookups; null when the platform has no such project.
    /// </summary>
    private JToken? Lookup(string Url, CancellationToken Token)
    {
        // The lock covers only the dictionary, so the request below runs unlocked. Two lookups
        // that miss at the same time both fetch, and the later store wins.
        lock (IndexLookups)
            if (IndexLookups.TryGetValue(Url, out var Cached)) return Cached;
        JToken? Answer;
        try { Answer = Host.DefaultRequest(Url, HttpMethod.Get, null, Token); }
        catch (ModDependencyHttpFailure Failure) when (Failure.Code == 404) { Answer = null; }
        lock (IndexLookups) IndexLookups[Url] = Answer;
        return Answer;
    }

    /// <summary>
    /// The instance's mod loaders, its own first, then those whose mods it also runs (Quilt runs Fabric mods, NeoForge Forge
    /// mods); empty when none is known.
    /// </summary>
    private static List<ModLoaders> Accepted(TContext? Context)
    {
        // Loader keys are parsed case-insensitively into ModLoaders. A key that fails to parse, or
        // any loader other than the four, is dropped.
        var Result = (Context?.LoaderVersions.Keys.AsEnumerable() ?? []).Select(Key => Enum.TryParse<ModLoaders>(Key, true, out var Loader) ? Loader : ModLoaders.None)
            .Where(Loader => Loader is ModLoaders.Forge or ModLoaders.NeoForge or ModLoaders.Fabric or ModLoaders.Quilt).ToList();
        // For example, {Quilt} gives [Quilt, Fabric] and {NeoForge} gives [NeoForge, Forge]. The
        // instance's own loaders stay ahead of those added here.
        if (Result.Contains(ModLoaders.Quilt)) Result.Add(ModLoaders.Fabric);
        if (Result.Contains(ModLoaders.NeoForge)) Result.Add(ModLoaders.Forge);
        return Result;
    }

    /// <summary>
    /// Downloads the plan's files into a stage in the mods folder, checks each one's hash and that it provides its dependency,
    /// then in one transaction adds them and enables the plan's disabled files, and refreshes the launch options. A failure
    /// leaves the folder as it was. Returns the number of files added or enabled.
    /// </summary>
    public int Install(TPlan Plan, CancellationToken Token, Action<List<TNetFile>, CancellationToken>? Download)
    {
        var Context = Plan.Report?.Context;
        // The root is normalised without a trailing separator, so its parent is the game root. For
        // example, "D:\Game\mods\" gives "D:\Game\mods" and the game root "D:\Game".
        var Root = ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.FilePathKey(Plan.Root).TrimEnd(Path.DirectorySeparatorChar);
        var GameRoot = Path.GetDirectoryName(Root)!;
        // Staged[i] and Files[i] line up with this filtered list and not with Plan.Items, which is
        // why the mismatch error looks up the index with IndexOf.
        var Items = Plan.Items.Where(Item => Item.Version != null).ToList();
        var Operations = new List<Tuple<string, string, string>>();
        // The stage is a fresh folder inside the mods folder, named with 8 hex characters of a new
        // GUID, and it is deleted in the finally block whatever happens.
        var Stage = Path.Combine(Root, ".PCLStage-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            var Files = new List<TNetFile>();
            var Staged = new List<string>();
            foreach (var Item in Items)
            {
                // The name passes through SafeName and EnsureWithin before any path is built from
                // it.
                var Name = Host.SafeName(Host.FileName(Item.Version!));
                Host.EnsureWithin(Root, Name);
                // Each item gets its own numbered subfolder, so two candidates with the same file
                // name don't overwrite each other in the stage.
                Staged.Add(Path.Combine(Directory.CreateDirectory(Path.Combine(Stage, Staged.Count.ToString())).FullName, Name));
                // Without a known loader, FirstOrDefault yields the enum's default value.
                Files.Add(Host.ToNetFile(Item.Version!, Staged[^1], Context?.VanillaName ?? "", Accepted(Context).FirstOrDefault()));
                // The move targets the file's final path in the mods folder, relative to the game
                // root, and takes the staged file as its source.
                Operations.Add(Tuple.Create(Path.GetRelativePath(GameRoot, Path.Combine(Root, Name)), Staged[^1], (string)null!));
            }
            // A caller-supplied Download delegate replaces the host's default download.
            if (Files.Count > 0) (Download ?? ((List, Cancel) => Host.Download(Plan, List, Cancel)))(Files, Token);
            // Cancellation during the download stops the install here, before anything is checked
            // or moved.
            Token.ThrowIfCancellationRequested();
            for (int i = 0; i < Items.Count; i++)
            {
                var Hash = Host.Hash(Items[i].Version!);
                // An empty expected hash skips the check. Otherwise the comparison ignores case,
                // and a 32-character hash makes FileHash get true.
                if (!string.IsNullOrEmpty(Hash) && !Hash.Equals(Host.FileHash(Staged[i], Hash.Length == 32), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"下载的文件校验失败：{Path.GetFileName(Staged[i])}");
                // The archive is read from its staged path. It must hold a mod with real metadata
                // whose id or provided ids include the dependency, or the whole install fails.
                if (!ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.ReadSingleArchive(Staged[i], Context!, Token).Mods.Any(Mod => !Mod.IsMetadataOnly && ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Identities(Mod).ContainsKey(Items[i].DependencyId)))
                    throw Host.CandidateMismatch(Plan.Items.IndexOf(Items[i]), $"{Path.GetFileName(Staged[i])} 不是前置 {Items[i].DependencyId}");
            }
            // Each activation adds two entries: a move from "x.jar.disabled" to "x.jar", then an
            // entry for the disabled path whose source is null.
            foreach (var Activation in Plan.Activations)
            {
                Operations.Add(Tuple.Create(Path.GetRelativePath(GameRoot, Regex.Replace(Activation.FullPath, @"\.disabled$", "", RegexOptions.IgnoreCase)), Activation.FullPath, (string)null!));
                Operations.Add(Tuple.Create(Path.GetRelativePath(GameRoot, Activation.FullPath), (string)null!, (string)null!));
            }
            // All moves go into one call, and they run only after every download passed its
            // checks.
            if (Operations.Count > 0) Host.ApplyTransaction(GameRoot, GameRoot, Operations, Token);
        }
        finally { Host.DeleteStage(Root, Stage); }
        // The log counts the downloaded and the enabled files.
        Host.Info($"[Mod] 已补全前置：下载 {Items.Count} 个，启用 {Plan.Activations.Count} 个");
        // The files are in place by now, so a refresh that fails is only logged.
        try { Host.RefreshOptions(); }
        catch (Exception Ex) { Host.Warn(Ex, "刷新启动选项失败"); }
        // The count includes enabled files as well as downloads.
        return Items.Count + Plan.Activations.Count;
    }

    /// <summary>
    /// One download step per file, in the order of the plan's items, run side by side and weighted by size.
    /// </summary>
    public ModDependencyDownloadBatch<TNetFile> CreateDownloadTask(TPlan Plan, List<TNetFile> Files)
    {
        // The same filter as Install, so Files[i] belongs to Items[i] when the list comes from
        // Install.
        var Items = Plan.Items.Where(Item => Item.Version != null).ToList();
        var Batch = new ModDependencyDownloadBatch<TNetFile> { Name = "下载必需前置" };
        // Any file past the items is named after the batch and gets weight 1.
        for (int i = 0; i < Files.Count; i++)
            Batch.Steps.Add(new() { Name = i < Items.Count ? "下载 " + Items[i].Display : Batch.Name, File = Files[i], Block = false,
                ProgressWeight = i < Items.Count ? Math.Max(1, Host.Size(Items[i].Version!) / 1048576.0) : 1 });
        return Batch;
    }

    public void ResetIndexLookups()
    {
        // Clears the cache, so the next BuildPlan asks the platforms again, including for projects
        // cached as missing.
        lock (IndexLookups) IndexLookups.Clear();
    }

    // The launch-check memory and the activation plan live with the inspection.
    public void SettingsChanged() => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.SettingsChanged();

    public string Fingerprint(TReport Report) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Fingerprint(Report);

    public bool WasAccepted(string Folder, TReport Report) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.WasAccepted(Folder, Report);

    public void Accept(string Folder, TReport Report) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Accept(Folder, Report);

    public string IssueKey(TIssue Issue) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.IssueKey(Issue);

    public TPlan Prepare(string Root, TReport Report, CancellationToken Token) => ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>.Prepare<TPlan, TItem, TActivation>(Root, Report, Token);
}
