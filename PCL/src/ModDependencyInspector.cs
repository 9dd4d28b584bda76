/*
 * Adapts a shared generic mod-dependency inspection runtime to PCL. The nested classes close that
 * runtime over PCL's own types, and the InstanceHost accessors let it read a Minecraft instance.
 * Almost every member forwards straight to the runtime with those type arguments. The usual order
 * is to build a context with ContextForInstance, produce a report through Inspect, ScanRaw or
 * ReadSingleArchive, then query or rebuild it. FindNewUpdateProblems is the one method with its
 * own logic: it compares the current report against a projected report in which staged update
 * archives replace their originals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using PCLCS;
using ModMin = PCL.ModMinecraft;

namespace PCL;

/// <summary>
/// Static-only facade over the runtime; the private constructor below keeps it from being
/// instantiated.
/// </summary>
internal sealed class ModDependencyInspector
{
    /// <summary>
    /// Each nested type passes itself and its siblings as type arguments, so the runtime's generic
    /// methods take and return these concrete PCL types.
    /// </summary>
    internal class InspectionContext : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.ContextData;
    internal class ModInfo : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.ModData;
    /// <summary>
    /// Dependency.KindValue converts to and from ModDependencyKind by numeric cast, so these
    /// members must keep the same order as the runtime enum.
    /// </summary>
    internal enum DependencyKind
    {
        Required,
        Optional,
        Recommended,
        Suggested,
        Incompatible,
        Conflict,
    }

    internal class Dependency : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.DependencyData
    {
        /// <summary>
        /// Kind is the stored value; KindValue only reinterprets it for the runtime.
        /// </summary>
        public DependencyKind Kind;

        /// <summary>
        /// Ignored by Json.NET so a serialized dependency carries only Kind and not the same value
        /// twice.
        /// </summary>
        [JsonIgnore]
        public override ModDependencyKind KindValue { get => (ModDependencyKind)Kind; set => Kind = (DependencyKind)value; }
    }

    /// <summary>
    /// Converted to ModDependencyMatchState by numeric cast in StateValue and in MatchVersion, so
    /// the order must match the runtime enum.
    /// </summary>
    internal enum MatchState
    {
        Unknown,
        Satisfied,
        Unsatisfied,
    }

    internal class DependencyEdge : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.EdgeData
    {
        public MatchState State;

        [JsonIgnore]
        public override ModDependencyMatchState StateValue { get => (ModDependencyMatchState)State; set => State = (MatchState)value; }
    }

    /// <summary>
    /// IssueKind is cast to ModDependencyIssueKind in KindValue, and IsBlocking tests the runtime
    /// names, so both enums must keep the same order.
    /// </summary>
    internal enum IssueKind
    {
        MissingRequired,
        DuplicateId,
        VersionMismatch,
        Incompatible,
        Recommendation,
        LoaderMismatch,
    }

    internal class InspectionIssue : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.IssueData
    {
        public IssueKind Kind;

        [JsonIgnore]
        public override ModDependencyIssueKind KindValue { get => (ModDependencyIssueKind)Kind; set => Kind = (IssueKind)value; }
    }

    /// <summary>
    /// This type and the report and online types below add no members of their own; they exist so
    /// the runtime is closed over PCL-owned types.
    /// </summary>
    internal class RemovalImpact : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.ImpactData;

    internal class InspectionReport : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.ReportData;

    internal class OnlineProjectInfo : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.OnlineProjectData;

    internal class OnlineDependency : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.OnlineDependencyData;

    internal class OnlineFileInfo : PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.OnlineFileData;

    // The runtime owns the inspection procedure; PCL supplies the instance data.
    private static readonly PCLCS.ModDependencyInstanceHost<ModMinecraft.McInstance> InstanceHost = new()
    {
        Reliable = Instance => Instance.Version.Reliable,
        VanillaName = Instance => Instance.Version.VanillaName,
        ModLoaderVersions = Instance => Instance.Version.ModLoaderVersions
            .Select(Pair => new KeyValuePair<string, string>(Pair.Key.ToString(), Pair.Value)),
        JsonObject = Instance => Instance.JsonObject,
        HasOptiFine = Instance => Instance.Version.HasOptiFine,
        OptiFineAsMod = Instance => Instance.Version.OptiFineAsMod,
        OptiFine = Instance => Instance.Version.OptiFine,
    };

    /// <summary>
    /// FileProviderRelation casts the runtime's result into this enum by number, so None, Required
    /// and Possible must stay in the runtime's order.
    /// </summary>
    internal enum FileProviderKind
    {
        None,
        Required,
        Possible,
    }

    private ModDependencyInspector() { }

    internal static InspectionContext ContextForInstance(
        ModMin.McInstance Instance, string? JavaVersion = null)
    {
        // The runtime reads the instance only through InstanceHost's accessors, so the instance is
        // not touched directly here.
        var Context = PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency,
            DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.ContextForInstance(Instance, InstanceHost, JavaVersion);
        // Java requirements are not checked; dependency and removal checks remain.
        Context.IgnoreJavaRequirements = true;
        return Context;
    }

    /// <summary>
    /// Paths are compared through this key; FindNewUpdateProblems stores these keys in
    /// case-insensitive sets and maps.
    /// </summary>
    internal static string FilePathKey(string FullPath)
        => PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.FilePathKey(FullPath);

    internal static bool SameFilePath(string First, string Second)
        => PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.SameFilePath(First, Second);

    /// <summary>
    /// A null Context is passed through to the runtime unchanged.
    /// </summary>
    internal static InspectionReport Inspect(string ModsFolder, InspectionContext? Context = null,
        CancellationToken Token = default) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.Inspect(ModsFolder, Context, Token);

    /// <summary>
    /// Replacements maps each original mod file path to the staged archive that will replace it.
    /// The result lists only blocking dependency problems that the update would newly cause.
    /// </summary>
    internal static IReadOnlyList<PCLCS.ModUpdateDependencyFinding> FindNewUpdateProblems(
        string modsFolder,
        InspectionContext context,
        IReadOnlyDictionary<string, string> replacements,
        CancellationToken token)
    {
        // Inspect the installation without its applicable staged updates, then
        // inspect the archives that will replace those updates.  A pair of
        // projected graphs can reveal a new conflict that does not exist only at
        // either endpoint (for example Required A->B, Optional A->C, Conflict B->C).
        InspectionReport currentReport = Inspect(modsFolder, context, token);
        // Keys go through FilePathKey with OrdinalIgnoreCase, so a path that differs only in
        // letter case still counts as replaced.
        var replaced = replacements.Keys.Select(FilePathKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Maps a staged archive's key back to the original file's key, so an issue raised by the
        // new archive can be matched to the same issue raised earlier by the file it replaces.
        var originalByStagedPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The projected report reuses the current context, builtins and metadata flag; its mods
        // are filled in below and its issues come from BuildReport.
        var projected = new InspectionReport
        {
            Context = context,
            Builtins = currentReport.Builtins,
            MetadataIncomplete = currentReport.MetadataIncomplete,
        };
        // Drops every mod whose RootPath key is among the replaced files, so the old copy cannot
        // satisfy or break anything in the projected graph.
        projected.Mods.AddRange(currentReport.Mods
            .Where(mod => !replaced.Contains(FilePathKey(mod.RootPath)))
            // Preserve each existing file's enabled/disabled instance state
            // so that a disabled mod cannot create an active-graph error.
            .Select(mod => mod.CopyWithEnabled(mod.Enabled)));

        // Each pair is deconstructed from the dictionary entry, original path first and staged
        // path second.
        foreach (var (original, staged) in replacements)
        {
            // Cancellation is checked before each archive is read, so a long list of updates can
            // stop between files.
            token.ThrowIfCancellationRequested();
            // Each staged archive is read on its own, with the same context as the installed
            // files.
            InspectionReport replacement = ReadSingleArchive(staged, context, token);
            // Dictionary.Add throws ArgumentException if two staged paths normalize to the same
            // key, which ends the whole check.
            originalByStagedPath.Add(FilePathKey(staged), FilePathKey(original));
            projected.Mods.AddRange(replacement.Mods);
            // The OR keeps the flag set once any current file or staged archive has incomplete
            // metadata.
            projected.MetadataIncomplete |= replacement.MetadataIncomplete;
        }
        // BuildReport works on the combined mod list and fills projected.Issues, which are read
        // next.
        BuildReport(projected, token);
        // Previous identities are built with staged set to false, so they keep the current files'
        // own path keys.
        var previous = currentReport.Issues
            .Where(IsBlocking)
            // Carry launch safety across an update unless this update itself
            // removes the checked provider.  A graph containing one of these
            // errors is not launch-safe, so existing Required->missing stale
            // data cannot be used to permit the user's next update.
            .Select(issue => IdentityFor(issue, false))
            .ToHashSet();
        // A projected issue is new only if no previous issue has the same identity after its
        // staged path is mapped back. Example: a.jar already lacks Required B, and its replacement
        // still lacks B; both map to a.jar's key, owner id, kind and requirement, so nothing is
        // reported.
        return projected.Issues
            .Where(issue => IsBlocking(issue) && !previous.Contains(IdentityFor(issue, true)))
            .Where(issue => issue.IsError || !issue.Owner.IsNested
                && originalByStagedPath.ContainsKey(FilePathKey(issue.Owner.RootPath)))
            .Select(issue => new PCLCS.ModUpdateDependencyFinding(issue.Message, issue.IsError))
            .Distinct()
            .ToList();

        (string Owner, string OwnerId, ModDependencyIssueKind Kind, string Requirement)
            IdentityFor(InspectionIssue issue, bool staged)
        {
            // The staged-to-original mapping is applied only when staged is true, which is used
            // for issues from the projected report.
            string path = FilePathKey(issue.Owner.RootPath);
            if (staged && originalByStagedPath.TryGetValue(path, out string? original))
                path = original;
            // The path is upper-cased because the HashSet uses the tuple's default, case-sensitive
            // comparison. The Requirement null-forgiving operator holds because callers reach this
            // only after IsBlocking, which returns false for a null Requirement.
            return (path.ToUpperInvariant(), issue.Owner.Id, issue.KindValue, issue.Requirement!.Display);
        }
    }

    /// <summary>
    /// True only for a Required dependency that is missing or has a mismatched version; a null
    /// Requirement makes the comparison false, so such issues never block.
    /// </summary>
    internal static bool IsBlocking(InspectionIssue issue) =>
        issue.Requirement?.KindValue == ModDependencyKind.Required
        && issue.KindValue is ModDependencyIssueKind.MissingRequired
            or ModDependencyIssueKind.VersionMismatch;

    internal static Dictionary<string, string> Identities(ModInfo Item) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.Identities(Item);

    internal static bool FileSatisfiesDependency(InspectionReport Report, string FullPath,
        Dependency Requirement) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.FileSatisfiesDependency(Report, FullPath, Requirement);

    /// <summary>
    /// Forwards to the runtime with the given paths and token; the runtime determines what the
    /// returned report contains.
    /// </summary>
    internal static InspectionReport WithEnabledFiles(InspectionReport Report,
        IEnumerable<string> Paths, CancellationToken Token) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.WithEnabledFiles(Report, Paths, Token);

    internal static bool IsRequiredFileProvider(InspectionReport Report, DependencyEdge Edge,
        string FullPath) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.IsRequiredFileProvider(Report, Edge, FullPath);

    /// <summary>
    /// The runtime's result is cast by number into FileProviderKind.
    /// </summary>
    internal static FileProviderKind FileProviderRelation(InspectionReport Report, DependencyEdge Edge,
        string FullPath) =>
        (FileProviderKind)PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency,
            DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.FileProviderRelation(Report, Edge, FullPath);

    /// <summary>
    /// Returns nothing; FindNewUpdateProblems relies on it filling the passed report's Issues in
    /// place.
    /// </summary>
    internal static void BuildReport(InspectionReport Report, CancellationToken Token) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.BuildReport(Report, Token);

    /// <summary>
    /// Removal impacts are computed against an existing report; RemovedPaths are passed through
    /// unchanged.
    /// </summary>
    internal static List<RemovalImpact> GetImpacts(InspectionReport Report,
        IEnumerable<string> RemovedPaths) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.GetImpacts(Report, RemovedPaths);

    internal static string DescribeImpacts(InspectionReport Report, IEnumerable<string> RemovedPaths) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.DescribeImpacts(Report, RemovedPaths);

    internal static bool DependencyMentions(Dependency Requirement, IEnumerable<string> Ids) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.DependencyMentions(Requirement, Ids);

    /// <summary>
    /// Syntax defaults to "fabric" when the caller gives none; the runtime's result is cast by
    /// number into MatchState.
    /// </summary>
    internal static MatchState MatchVersion(string? Actual, string? Requirement, string Syntax = "fabric") =>
        (MatchState)PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency,
            DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.MatchVersion(Actual, Requirement, Syntax);

    internal static InspectionReport RebuildIndex(string ModsFolder,
        InspectionContext? Context = null, CancellationToken Token = default) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.RebuildIndex(ModsFolder, Context, Token);

    /// <summary>
    /// Context is required here, unlike Inspect and RebuildIndex, where it may be null.
    /// </summary>
    internal static InspectionReport InspectForImpact(string ModsFolder, InspectionContext Context,
        CancellationToken Token = default) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.InspectForImpact(ModsFolder, Context, Token);

    /// <summary>
    /// Reads one archive into its own report; FindNewUpdateProblems uses this for each staged
    /// update.
    /// </summary>
    internal static InspectionReport ReadSingleArchive(string FileName, InspectionContext Context,
        CancellationToken Token = default) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.ReadSingleArchive(FileName, Context, Token);

    /// <summary>
    /// ForceFresh defaults to false and is passed through to the runtime unchanged.
    /// </summary>
    internal static InspectionReport ScanRaw(string ModsFolder, InspectionContext Context,
        CancellationToken Token, bool ForceFresh = false) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.ScanRaw(ModsFolder, Context, Token, ForceFresh);

    /// <summary>
    /// Takes the report and a context separately and passes both to the runtime.
    /// </summary>
    internal static void Reevaluate(InspectionReport Report, InspectionContext Context, CancellationToken Token) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.Reevaluate(Report, Context, Token);

    internal static string? LoaderWarningFor(string Folder, string FullPath, InspectionContext Context) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.LoaderWarningFor(Folder, FullPath, Context);

    /// <summary>
    /// Takes only a path, so the check does not depend on any report or context.
    /// </summary>
    internal static bool IsModFile(string FullPath) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency,
            DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport,
            OnlineProjectInfo, OnlineDependency, OnlineFileInfo>.IsModFile(FullPath);

    internal static List<ModInfo> EmbeddedModsForDisplay(InspectionReport Report, string FullPath) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.EmbeddedModsForDisplay(Report, FullPath);

    internal static bool IsLegacyForge(InspectionContext Context) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.IsLegacyForge(Context);

    /// <summary>
    /// Needs the context as well as the id, so the result can differ between instances.
    /// </summary>
    internal static string RuntimeOwnerId(string Id, InspectionContext Context) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.RuntimeOwnerId(Id, Context);

    internal static bool IsInternalLoaderId(string Id) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.IsInternalLoaderId(Id);

    internal static string RuntimeDisplayName(string Id) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.RuntimeDisplayName(Id);

    internal static string RequirementDisplay(Dependency Requirement, InspectionContext Context) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.RequirementDisplay(Requirement, Context);

    /// <summary>
    /// Takes an OnlineDependency rather than a Dependency, together with the owning file's path.
    /// </summary>
    internal static List<ModInfo> RuntimeProvidersForPlatformDependency(InspectionReport Report,
        string OwnerPath, OnlineDependency Requirement) =>
        PCLCS.ModDependencyInspection<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo>.RuntimeProvidersForPlatformDependency(
                Report, OwnerPath, Requirement);
}
