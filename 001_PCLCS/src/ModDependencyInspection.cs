using System.Threading;
using Newtonsoft.Json.Linq;

namespace PCLCS;

internal enum ModDependencyKind { Required, Optional, Recommended, Suggested, Incompatible, Conflict }

internal enum ModDependencyMatchState { Unknown, Satisfied, Unsatisfied }

internal enum ModDependencyIssueKind { MissingRequired, DuplicateId, VersionMismatch, Incompatible, Recommendation, LoaderMismatch }

/// <summary>
/// How a file stands to a dependency edge: it provides the requirement, may provide it, or neither.
/// </summary>
internal enum ModFileProviderRelation { None, Required, Possible }

/// <summary>
/// A problem that a staged update would bring in; equal when message and flag are equal.
/// </summary>
internal sealed record ModUpdateDependencyFinding(string Message, bool IsError);

/// <summary>
/// Reads what the inspection needs from a launcher instance.
/// </summary>
internal class ModDependencyInstanceHost<TInstance>
{
    public Func<TInstance, bool> Reliable { get; set; }
    public Func<TInstance, string> VanillaName { get; set; }
    public Func<TInstance, IEnumerable<KeyValuePair<string, string>>> ModLoaderVersions { get; set; }
    public Func<TInstance, JObject> JsonObject { get; set; }
    public Func<TInstance, bool> HasOptiFine { get; set; }
    public Func<TInstance, bool> OptiFineAsMod { get; set; }
    public Func<TInstance, string> OptiFine { get; set; }
}

/// <summary>
/// Mod dependency inspection: reads the mods of a folder, links their dependencies and reports the issues.
/// </summary>
internal static class ModDependencyInspection<TContext, TMod, TDep, TEdge, TIssue, TImpact, TReport, TOProject, TODep, TOFile>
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
{
    public class ContextData
    {
        public string VanillaName = "";
        public bool Reliable = true;
        public Dictionary<string, string> LoaderVersions = new(StringComparer.OrdinalIgnoreCase);
        public bool HasOptiFine;
        public bool OptiFineAsMod;
        public string? OptiFine;
        public string? JavaVersion;
        public bool IgnoreJavaRequirements;
    }

    public class ModData
    {
        public string Id = "";
        public string? Name;
        public string? Version;
        public string RootPath = "";
        public string? Loader;
        public bool Enabled = true;
        public bool IsNested;
        public bool IsBuiltin;
        public bool IsMetadataOnly;
        public Dictionary<string, string> Provides = new(StringComparer.OrdinalIgnoreCase);
        public List<TDep> Dependencies = new();

        /// <summary>
        /// A shallow copy with another enabled state.
        /// </summary>
        public TMod CopyWithEnabled(bool Enabled)
        {
            var Copy = (TMod)MemberwiseClone();
            Copy.Enabled = Enabled;
            return Copy;
        }
    }

    public class DependencyData
    {
        public string Id = "";
        public string? VersionRange;
        public string Syntax = "fabric";
        public string Display = "";
        public virtual ModDependencyKind KindValue { get; set; }
    }

    public class EdgeData
    {
        public TMod? Owner;
        public TDep? Requirement;
        public List<TMod> Providers = new();
        public virtual ModDependencyMatchState StateValue { get; set; }
    }

    public class IssueData
    {
        public TMod Owner;
        public TDep? Requirement;
        public string Message = "";
        public bool IsError;
        public virtual ModDependencyIssueKind KindValue { get; set; }
    }

    public class ImpactData
    {
        public TMod Owner;
        public TDep Requirement;
        public string RemovedPath = "";
    }

    public class ReportData
    {
        public string RootPath = "";
        public TContext? Context;
        public List<TMod> Mods = new();
        public List<TMod> Builtins = new();
        public List<TEdge> Edges = new();
        public List<TIssue> Issues = new();
        public bool MetadataIncomplete;
        public List<TOFile> OnlineFiles = new();
    }

    public class OnlineProjectData
    {
        public string Platform = "";
        public string Id = "";
        public string? Name;
    }

    public class OnlineDependencyData
    {
        public string Platform = "";
        public string ProjectId = "";
        public string? VersionId;
        public ModDependencyKind Kind;
    }

    public class OnlineFileData
    {
        public string FullPath = "";
        public TOProject? Project;
        public List<TODep> Dependencies = new();
    }

    public static TContext ContextForInstance<TInstance>(TInstance Instance, ModDependencyInstanceHost<TInstance> Host, string? JavaVersion)
    {
        var Context = new TContext
        {
            Reliable = Host.Reliable(Instance),
            VanillaName = Host.VanillaName(Instance),
            HasOptiFine = Host.HasOptiFine(Instance),
            OptiFineAsMod = Host.OptiFineAsMod(Instance),
            OptiFine = Host.OptiFine(Instance),
            JavaVersion = JavaVersion,
        };
        foreach (var Pair in Host.ModLoaderVersions(Instance))
            Context.LoaderVersions[Pair.Key] = Pair.Value;
        return Context;
    }

    public static string FilePathKey(string FullPath)
    {
        var Value = FullPath.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + FullPath[8..]
            : FullPath.StartsWith(@"\\?\", StringComparison.Ordinal) ? FullPath[4..] : FullPath;
        return Path.GetFullPath(Value);
    }

    public static bool SameFilePath(string First, string Second) =>
        string.Equals(FilePathKey(First), FilePathKey(Second), StringComparison.OrdinalIgnoreCase);

    public static TReport Inspect(string ModsFolder, TContext? Context, CancellationToken Token) => throw new NotImplementedException();

    public static Dictionary<string, string> Identities(TMod Item)
    {
        var Result = new Dictionary<string, string>(Item.Provides, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(Item.Id)) Result[Item.Id] = Item.Version ?? "";
        return Result;
    }

    public static bool FileSatisfiesDependency(TReport Report, string FullPath, TDep Requirement) => throw new NotImplementedException();

    public static TReport WithEnabledFiles(TReport Report, IEnumerable<string> Paths, CancellationToken Token) => throw new NotImplementedException();

    public static bool IsRequiredFileProvider(TReport Report, TEdge Edge, string FullPath) =>
        FileProviderRelation(Report, Edge, FullPath) == ModFileProviderRelation.Required;

    public static ModFileProviderRelation FileProviderRelation(TReport Report, TEdge Edge, string FullPath) => throw new NotImplementedException();

    public static void BuildReport(TReport Report, CancellationToken Token) => throw new NotImplementedException();

    public static List<TImpact> GetImpacts(TReport Report, IEnumerable<string> RemovedPaths) => throw new NotImplementedException();

    public static string DescribeImpacts(TReport Report, IEnumerable<string> RemovedPaths) => throw new NotImplementedException();

    public static bool DependencyMentions(TDep Requirement, IEnumerable<string> Ids) =>
        Ids.Contains(Requirement.Id, StringComparer.OrdinalIgnoreCase);

    public static ModDependencyMatchState MatchVersion(string? Actual, string? Requirement, string Syntax) => throw new NotImplementedException();

    public static TReport RebuildIndex(string ModsFolder, TContext? Context, CancellationToken Token) => throw new NotImplementedException();

    public static TReport InspectForImpact(string ModsFolder, TContext Context, CancellationToken Token) => throw new NotImplementedException();

    public static TReport ReadSingleArchive(string FileName, TContext Context, CancellationToken Token) => throw new NotImplementedException();

    public static TReport ScanRaw(string ModsFolder, TContext Context, CancellationToken Token, bool ForceFresh) => throw new NotImplementedException();

    public static void Reevaluate(TReport Report, TContext Context, CancellationToken Token)
    {
        Report.Context = Context;
        BuildReport(Report, Token);
    }

    public static string? LoaderWarningFor(string Folder, string FullPath, TContext Context) => throw new NotImplementedException();

    public static bool IsModFile(string FullPath) =>
        FullPath.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || FullPath.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase)
        || FullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || FullPath.EndsWith(".litemod", StringComparison.OrdinalIgnoreCase);

    public static List<TMod> EmbeddedModsForDisplay(TReport Report, string FullPath) =>
        Report.Mods.Where(Mod => Mod.IsNested && SameFilePath(Mod.RootPath, FullPath)).ToList();

    /// <summary>
    /// Forge before Minecraft 1.13, whose mods describe themselves in mcmod.info.
    /// </summary>
    public static bool IsLegacyForge(TContext Context)
    {
        var Match = System.Text.RegularExpressions.Regex.Match(Context.VanillaName, @"^1\.(\d+)");
        return Context.LoaderVersions.ContainsKey("Forge") && Match.Success && int.Parse(Match.Groups[1].Value) < 13;
    }

    public static string RuntimeOwnerId(string Id, TContext Context) => throw new NotImplementedException();

    public static bool IsInternalLoaderId(string Id) => throw new NotImplementedException();

    public static string RuntimeDisplayName(string Id) => throw new NotImplementedException();

    public static string RequirementDisplay(TDep Requirement, TContext Context) => throw new NotImplementedException();

    public static List<TMod> RuntimeProvidersForPlatformDependency(TReport Report, string OwnerPath, TODep Requirement) => throw new NotImplementedException();
}
