/*
 * Reads the mod archives of a folder, links every enabled mod's dependencies to the mods and
 * runtime components that can provide them, and reports the problems found. ScanRaw and ReadFile
 * read fabric.mod.json, quilt.mod.json, Forge/NeoForge TOML, mcmod.info and nested jars, with
 * per-file results cached in Index until a file's size or write time changes. BuildReport then
 * adds builtins for the game, loader, OptiFine and Java, grades each requirement with MatchVersion
 * and CompareVersion, and records edges and issues. Other helpers answer questions about a built
 * report: which dependencies removing files would break, which disabled files could be enabled,
 * and how a report looks with files enabled. A static Accepted map keeps, per folder, the error
 * keys the user accepted at launch until SettingsChanged.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// Optional and Suggested dependencies raise an issue only when an installed provider's version
/// does not fit, and then only as a warning.
/// </summary>
internal enum ModDependencyKind { Required, Optional, Recommended, Suggested, Incompatible, Conflict }

/// <summary>
/// Unknown means the provider's version could not be read, for example when it is empty or an
/// unexpanded "${...}" placeholder.
/// </summary>
internal enum ModDependencyMatchState { Unknown, Satisfied, Unsatisfied }

/// <summary>
/// Each kind is raised by one branch of BuildReport.
/// </summary>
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
    /// <summary>
    /// These pairs are copied into ContextData.LoaderVersions, whose keys the code tests as
    /// "Fabric", "Quilt", "Forge" and "NeoForge".
    /// </summary>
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
    // The instance the mods run in; most helpers accept null and then check less.
    public class ContextData
    {
        public string VanillaName = "";
        /// <summary>
        /// When false, the minecraft builtin has no version, so game-version requirements grade
        /// Unknown and auto-fill does not filter by game version.
        /// </summary>
        public bool Reliable = true;
        /// <summary>
        /// Loader name to version, looked up case-insensitively.
        /// </summary>
        public Dictionary<string, string> LoaderVersions = new(StringComparer.OrdinalIgnoreCase);
        public bool HasOptiFine;
        public bool OptiFineAsMod;
        public string? OptiFine;
        public string? JavaVersion;
        /// <summary>
        /// When true, java dependencies are skipped and no java builtin is added.
        /// </summary>
        public bool IgnoreJavaRequirements;
    }

    // One mod found in an archive, or a builtin runtime component.
    public class ModData
    {
        public string Id = "";
        public string? Name;
        public string? Version;
        /// <summary>
        /// The top-level archive path, kept for nested mods as well.
        /// </summary>
        public string RootPath = "";
        public string? Loader;
        public bool Enabled = true;
        public bool IsNested;
        public bool IsBuiltin;
        /// <summary>
        /// A placeholder for an archive without readable metadata. It never provides anything or
        /// owns dependencies.
        /// </summary>
        public bool IsMetadataOnly;
        /// <summary>
        /// Alias ids this mod answers to, mapped to the version they report.
        /// </summary>
        public Dictionary<string, string> Provides = new(StringComparer.OrdinalIgnoreCase);
        public List<TDep> Dependencies = new();

        /// <summary>
        /// A shallow copy with another enabled state.
        /// </summary>
        public TMod CopyWithEnabled(bool Enabled)
        {
            // The copy shares Provides and Dependencies with the original; only Enabled differs.
            // ReadFile relies on this to hand out cached mods without changing the cache.
            var Copy = (TMod)MemberwiseClone();
            Copy.Enabled = Enabled;
            return Copy;
        }
    }

    public class DependencyData
    {
        public string Id = "";
        /// <summary>
        /// Null or "*" accepts any version.
        /// </summary>
        public string? VersionRange;
        /// <summary>
        /// Picks the range grammar in MatchVersion: "fabric" or "maven".
        /// </summary>
        public string Syntax = "fabric";
        /// <summary>
        /// The id and range joined by a space, as NewDependency builds it.
        /// </summary>
        public string Display = "";
        public virtual ModDependencyKind KindValue { get; set; }
    }

    // One requirement of an enabled mod, with every provider found for it.
    public class EdgeData
    {
        public TMod? Owner;
        public TDep? Requirement;
        /// <summary>
        /// May include builtins, and never includes the owner itself.
        /// </summary>
        public List<TMod> Providers = new();
        public virtual ModDependencyMatchState StateValue { get; set; }
    }

    public class IssueData
    {
        public TMod Owner;
        /// <summary>
        /// Null for DuplicateId and LoaderMismatch issues.
        /// </summary>
        public TDep? Requirement;
        public string Message = "";
        public bool IsError;
        public virtual ModDependencyIssueKind KindValue { get; set; }
    }

    public class ImpactData
    {
        public TMod Owner;
        public TDep Requirement;
        /// <summary>
        /// The first fitting provider among the removed files.
        /// </summary>
        public string RemovedPath = "";
    }

    public class ReportData
    {
        public string RootPath = "";
        public TContext? Context;
        public List<TMod> Mods = new();
        /// <summary>
        /// Rebuilt from the context by every BuildReport.
        /// </summary>
        public List<TMod> Builtins = new();
        public List<TEdge> Edges = new();
        public List<TIssue> Issues = new();
        /// <summary>
        /// True when some archive yielded no metadata.
        /// </summary>
        public bool MetadataIncomplete;
        /// <summary>
        /// Online matches of local files; this code only reads them.
        /// </summary>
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

    // JavaVersion comes from the caller. Loader pairs are copied in order, so a repeated key keeps
    // its last value.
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

    // Strips the long-path prefixes before GetFullPath. For example, "\\?\UNC\host\share\a.jar"
    // becomes "\\host\share\a.jar" and "\\?\C:\m\a.jar" becomes "C:\m\a.jar".
    public static string FilePathKey(string FullPath)
    {
        var Value = FullPath.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + FullPath[8..]
            : FullPath.StartsWith(@"\\?\", StringComparison.Ordinal) ? FullPath[4..] : FullPath;
        return Path.GetFullPath(Value);
    }

    // Paths are compared case-insensitively after FilePathKey.
    public static bool SameFilePath(string First, string Second) =>
        string.Equals(FilePathKey(First), FilePathKey(Second), StringComparison.OrdinalIgnoreCase);

    // Uses cached archive reads and then builds edges and issues.
    public static TReport Inspect(string ModsFolder, TContext? Context, CancellationToken Token)
    {
        var Report = ScanRaw(ModsFolder, Context!, Token, false);
        BuildReport(Report, Token);
        return Report;
    }

    // The mod's own id overrides an alias of the same name; an empty id is left out.
    public static Dictionary<string, string> Identities(TMod Item)
    {
        var Result = new Dictionary<string, string>(Item.Provides, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(Item.Id)) Result[Item.Id] = Item.Version ?? "";
        return Result;
    }

    /// <summary>
    /// Whether a mod in that archive (itself or a nested one) answers to the dependency at a version that does not refuse it.
    /// </summary>
    public static bool FileSatisfiesDependency(TReport Report, string FullPath, TDep Requirement) =>
        Report.Mods.Any(Mod => !Mod.IsMetadataOnly && SameFilePath(Mod.RootPath, FullPath) && Identities(Mod).TryGetValue(Requirement.Id, out var Version)
            && MatchVersion(Version, Requirement.VersionRange, Requirement.Syntax) != ModDependencyMatchState.Unsatisfied);

    /// <summary>
    /// A copy of the report in which the given files are enabled, with its edges and issues rebuilt.
    /// </summary>
    public static TReport WithEnabledFiles(TReport Report, IEnumerable<string> Paths, CancellationToken Token)
    {
        // Paths are normalised the same way as mod paths so they can be matched.
        var Keys = Paths.Select(FilePathKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // OnlineFiles is the same list object as the original's, not a copy.
        var Copy = new TReport { RootPath = Report.RootPath, Context = Report.Context, MetadataIncomplete = Report.MetadataIncomplete, OnlineFiles = Report.OnlineFiles };
        // Files are only ever turned on here; a mod enabled already stays enabled.
        Copy.Mods.AddRange(Report.Mods.Select(Mod => Mod.CopyWithEnabled(Mod.Enabled || Keys.Contains(FilePathKey(Mod.RootPath)))));
        BuildReport(Copy, Token);
        return Copy;
    }

    // True only when the file meets a required edge at a fitting version.
    public static bool IsRequiredFileProvider(TReport Report, TEdge Edge, string FullPath) =>
        FileProviderRelation(Report, Edge, FullPath) == ModFileProviderRelation.Required;

    /// <summary>
    /// Required: the file meets a required dependency of the edge; Possible: it answers to the id otherwise.
    /// </summary>
    public static ModFileProviderRelation FileProviderRelation(TReport Report, TEdge Edge, string FullPath)
    {
        var Requirement = Edge.Requirement;
        // Incompatible and Conflict edges are never provided. A file with no mod answering to the
        // id is not a provider either.
        if (Requirement == null || Requirement.KindValue is ModDependencyKind.Incompatible or ModDependencyKind.Conflict
            || !Report.Mods.Any(Mod => SameFilePath(Mod.RootPath, FullPath) && Identities(Mod).ContainsKey(Requirement.Id)))
            return ModFileProviderRelation.None;
        // For example, an optional edge, or a required one whose version does not fit, gives
        // Possible.
        return Requirement.KindValue == ModDependencyKind.Required && FileSatisfiesDependency(Report, FullPath, Requirement)
            ? ModFileProviderRelation.Required : ModFileProviderRelation.Possible;
    }

    /// <summary>
    /// Recomputes the builtins, edges and issues from the report's mods and context.
    /// </summary>
    public static void BuildReport(TReport Report, CancellationToken Token)
    {
        var Context = Report.Context;
        // Builtins come first because they join the provider list below.
        Report.Builtins = BuiltinsFor(Context);
        Report.Edges.Clear();
        Report.Issues.Clear();
        // Disabled mods, placeholders and mods for another loader neither own edges nor provide
        // anything.
        var Active = Report.Mods.Where(Mod => Mod.Enabled && !Mod.IsMetadataOnly && LoaderFits(Mod.Loader, Context)).ToList();
        var Providers = Active.Concat(Report.Builtins).ToList();
        foreach (var Owner in Active)
        {
            Token.ThrowIfCancellationRequested();
            foreach (var Requirement in Owner.Dependencies)
            {
                // Java requirements are skipped when no context is given or Java checks are off.
                // Without a context, runtime ids are skipped as well, because there are no
                // builtins to provide them.
                if (Requirement.Id.Equals("java", StringComparison.OrdinalIgnoreCase) && Context?.IgnoreJavaRequirements != false
                    || Context == null && IsInternalLoaderId(Requirement.Id))
                    continue;
                // The owner never provides its own requirement, though another mod in the same
                // archive can.
                var Found = Providers.Where(Mod => Mod != Owner && Identities(Mod).ContainsKey(Requirement.Id)).ToList();
                var States = Found.Select(Mod => MatchVersion(Identities(Mod)[Requirement.Id], Requirement.VersionRange, Requirement.Syntax)).ToList();
                // One satisfying provider is enough; otherwise any Unknown gives Unknown. With no
                // providers the state is Unsatisfied. For example, providers at 1.0 and 2.0
                // against ">=1.5" give Satisfied.
                var State = States.Contains(ModDependencyMatchState.Satisfied) ? ModDependencyMatchState.Satisfied
                    : States.Contains(ModDependencyMatchState.Unknown) ? ModDependencyMatchState.Unknown : ModDependencyMatchState.Unsatisfied;
                Report.Edges.Add(new TEdge { Owner = Owner, Requirement = Requirement, Providers = Found, StateValue = State });
                string OwnerName = Owner.Name ?? Owner.Id, Need = RequirementDisplay(Requirement, Context!);
                // The installed versions, without duplicates or empty strings, used in the
                // mismatch message.
                string Have = string.Join("、", Found.Select(Mod => Identities(Mod)[Requirement.Id]).Where(Version => Version != "").Distinct());
                switch (Requirement.KindValue)
                {
                    // A required dependency with no provider at any version is an error.
                    case ModDependencyKind.Required when Found.Count == 0:
                        AddIssue(Report, Owner, Requirement, ModDependencyIssueKind.MissingRequired, true, $"{OwnerName} 需要前置 {Need}，但它未被安装");
                        break;
                    // A missing recommended dependency is only a warning.
                    case ModDependencyKind.Recommended when Found.Count == 0:
                        AddIssue(Report, Owner, Requirement, ModDependencyIssueKind.Recommendation, false, $"{OwnerName} 推荐安装 {Need}");
                        break;
                    // Raised only when a provider matches the range. Incompatible is an error,
                    // while Conflict is a warning.
                    case ModDependencyKind.Incompatible or ModDependencyKind.Conflict when State == ModDependencyMatchState.Satisfied:
                        AddIssue(Report, Owner, Requirement, ModDependencyIssueKind.Incompatible, Requirement.KindValue == ModDependencyKind.Incompatible,
                            $"{OwnerName} 与 {Need} 不兼容");
                        break;
                    // A version mismatch is an error only for Required dependencies.
                    case not (ModDependencyKind.Incompatible or ModDependencyKind.Conflict) when Found.Count > 0 && State == ModDependencyMatchState.Unsatisfied:
                        AddIssue(Report, Owner, Requirement, ModDependencyIssueKind.VersionMismatch, Requirement.KindValue == ModDependencyKind.Required,
                            $"{OwnerName} 需要 {Need}，但已安装的版本为 {Have}");
                        break;
                }
            }
        }
        // The same mod installed from several files; nested copies are the loader's to choose between.
        foreach (var Group in Active.Where(Mod => !Mod.IsNested && Mod.Id != "").GroupBy(Mod => Mod.Id, StringComparer.OrdinalIgnoreCase))
            if (Group.Select(Mod => FilePathKey(Mod.RootPath)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                AddIssue(Report, Group.First(), null, ModDependencyIssueKind.DuplicateId, true,
                    $"{Group.First().Name ?? Group.Key} 被重复安装：{string.Join("、", Group.Select(Mod => Path.GetFileName(Mod.RootPath)))}");
        // Enabled top-level mods are grouped per file. The file is warned about when none of its
        // mods fits the instance's loader.
        foreach (var File in Report.Mods.Where(Mod => Mod.Enabled && !Mod.IsNested && !Mod.IsMetadataOnly).GroupBy(Mod => FilePathKey(Mod.RootPath), StringComparer.OrdinalIgnoreCase))
            if (LoaderWarning(File.First().RootPath, File.Select(Mod => Mod.Loader), Context) is { } Warning)
                AddIssue(Report, File.First(), null, ModDependencyIssueKind.LoaderMismatch, false, Warning);
    }

    // Issues are appended in the order BuildReport finds them.
    private static void AddIssue(TReport Report, TMod Owner, TDep? Requirement, ModDependencyIssueKind Kind, bool IsError, string Message) =>
        Report.Issues.Add(new TIssue { Owner = Owner, Requirement = Requirement, KindValue = Kind, IsError = IsError, Message = Message });

    /// <summary>
    /// Dependencies that hold now and would no longer hold once the given files are gone.
    /// </summary>
    public static List<TImpact> GetImpacts(TReport Report, IEnumerable<string> RemovedPaths)
    {
        // Removed paths are normalised the same way as mod paths.
        var Removed = RemovedPaths.Select(FilePathKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Builtins are never removed, whatever paths are given.
        bool IsRemoved(TMod Mod) => !Mod.IsBuiltin && Removed.Contains(FilePathKey(Mod.RootPath));
        var Result = new List<TImpact>();
        // Only required edges whose owner stays in place are checked.
        foreach (var Edge in Report.Edges.Where(Edge => Edge.Requirement?.KindValue == ModDependencyKind.Required && !IsRemoved(Edge.Owner!)))
        {
            // Providers graded Unknown count as fitting, just as Satisfied ones do.
            var Fitting = Edge.Providers.Where(Mod => MatchVersion(Identities(Mod)[Edge.Requirement!.Id], Edge.Requirement.VersionRange, Edge.Requirement.Syntax)
                != ModDependencyMatchState.Unsatisfied).ToList();
            // An edge with no fitting provider is already broken and yields no impact. One fitting
            // provider that survives also prevents it.
            if (Fitting.Count > 0 && Fitting.All(IsRemoved))
                Result.Add(new TImpact { Owner = Edge.Owner!, Requirement = Edge.Requirement!, RemovedPath = Fitting[0].RootPath });
        }
        return Result;
    }

    // Identical lines are merged, for example when one owner needs the same id twice.
    public static string DescribeImpacts(TReport Report, IEnumerable<string> RemovedPaths) =>
        string.Join("\n", GetImpacts(Report, RemovedPaths).Select(Impact =>
            $"{Impact.Owner.Name ?? Impact.Owner.Id} 需要 {RequirementDisplay(Impact.Requirement, Report.Context!)}（{Path.GetFileName(Impact.RemovedPath)}）").Distinct());

    // Ids are compared case-insensitively.
    public static bool DependencyMentions(TDep Requirement, IEnumerable<string> Ids) =>
        Ids.Contains(Requirement.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Syntax "fabric": predicates such as >=1.2 &lt;2, ~1.2, ^1.2, 1.20.x or *, joined by spaces (and) or || (or).
    /// Syntax "maven": ranges such as [1.0,2.0) or (,3], joined by commas (or); a bare version accepts any.
    /// </summary>
    public static ModDependencyMatchState MatchVersion(string? Actual, string? Requirement, string Syntax)
    {
        // An empty version, or one starting with "${" (an unexpanded placeholder), cannot be
        // graded.
        if (string.IsNullOrWhiteSpace(Actual) || Actual.StartsWith("${")) return ModDependencyMatchState.Unknown;
        // An empty requirement or a lone "*" accepts any version.
        if (string.IsNullOrWhiteSpace(Requirement) || Requirement.Trim() == "*") return ModDependencyMatchState.Satisfied;
        bool Result;
        if (Syntax == "maven")
        {
            // Each bracket group is one range; a comma-joined list matches when any range does.
            var Ranges = Regex.Matches(Requirement, @"([\[\(])([^\]\)]*)([\]\)])");
            // Without brackets the requirement is a bare version and accepts anything.
            Result = Ranges.Count == 0 || Ranges.Any(Range =>
            {
                var Bounds = Range.Groups[2].Value.Split(',').Select(Bound => Bound.Trim()).ToArray();
                // "[1.2]" requires exactly 1.2.
                if (Bounds.Length == 1) return CompareVersion(Actual, Bounds[0]) == 0;
                // An empty low bound counts as below any version and an empty high bound as above
                // it. For example, "[1.0,2.0)" accepts 1.5 (Low 1, High -1) but rejects 2.0 (High
                // 0).
                int Low = Bounds[0] == "" ? 1 : CompareVersion(Actual, Bounds[0]), High = Bounds[1] == "" ? -1 : CompareVersion(Actual, Bounds[1]);
                return (Range.Groups[1].Value == "[" ? Low >= 0 : Low > 0) && (Range.Groups[3].Value == "]" ? High <= 0 : High < 0);
            });
        }
        else
        {
            // Alternatives split on "||", and within each the space-separated predicates must all
            // hold.
            Result = Requirement.Split("||").Any(Any => Any.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(Predicate =>
            {
                // An optional operator, then an optional leading "v" before the version.
                var Parts = Regex.Match(Predicate, @"^(>=|<=|>|<|=|~|\^)?v?(.*)$");
                string Operator = Parts.Groups[1].Value, Target = Parts.Groups[2].Value;
                // The dotted core of the target, with any pre-release or build part removed.
                var Core = Target.Split('-', '+')[0].Split('.');
                int Wild = Array.FindIndex(Core, Part => Part is "x" or "X" or "*");
                // A wildcard with no operator or "=" compares only the parts before it. For
                // example, "1.20.x" accepts 1.20.4, and "x" alone accepts anything.
                if (Wild >= 0 && Operator is "" or "=") return Wild == 0 || CompareVersion(Actual, string.Join('.', Core[..Wild]), Wild) == 0;
                // With other operators the wildcards become zero, so ">=1.x" reads as ">=1.0".
                Target = Target.Replace('x', '0').Replace('X', '0').Replace('*', '0');
                int Compared = CompareVersion(Actual, Target);
                return Operator switch
                {
                    ">=" => Compared >= 0,
                    "<=" => Compared <= 0,
                    ">" => Compared > 0,
                    "<" => Compared < 0,
                    "~" => Compared >= 0 && CompareVersion(Actual, Target, Math.Min(2, Core.Length)) == 0,
                    "^" => Compared >= 0 && CompareVersion(Actual, Target, 1) == 0,
                    _ => Compared == 0,
                };
            }));
        }
        return Result ? ModDependencyMatchState.Satisfied : ModDependencyMatchState.Unsatisfied;
    }

    /// <summary>
    /// Compares the dotted cores part by part (numbers as numbers, missing parts as 0; only the first Parts parts when
    /// given), then a pre-release after "-" sorts before the release. Build metadata after "+" is ignored.
    /// </summary>
    private static int CompareVersion(string Left, string Right, int Parts = int.MaxValue)
    {
        // Build metadata after "+" is dropped, and the pre-release is split off at the first "-".
        string[] Split(string Value) => Value.Split('+')[0].Split('-', 2);
        string[] A = Split(Left), B = Split(Right);
        string[] CoreA = A[0].Split('.'), CoreB = B[0].Split('.');
        for (int i = 0; i < Math.Min(Parts, Math.Max(CoreA.Length, CoreB.Length)); i++)
        {
            string PartA = i < CoreA.Length ? CoreA[i] : "0", PartB = i < CoreB.Length ? CoreB[i] : "0";
            // Parts that are both numbers compare as numbers, so "10" > "9". Other parts compare
            // ordinally, so "1a" < "1b".
            int Compared = long.TryParse(PartA, out var NumberA) && long.TryParse(PartB, out var NumberB)
                ? NumberA.CompareTo(NumberB) : string.CompareOrdinal(PartA, PartB);
            if (Compared != 0) return Math.Sign(Compared);
        }
        // A prefix comparison (Parts given) ignores pre-releases, and so do equal cores whose
        // pre-releases are equal or both absent.
        if (Parts != int.MaxValue || A.Length == B.Length && (A.Length == 1 || A[1] == B[1])) return 0;
        // A release sorts after its pre-release, so "1.0" > "1.0-beta". Two pre-releases compare
        // ordinally, so "alpha" < "beta".
        return A.Length == 1 ? 1 : B.Length == 1 ? -1 : Math.Sign(string.CompareOrdinal(A[1], B[1]));
    }

    /// <summary>
    /// The archives read so far, keyed by path and stamped with size and time, so an unchanged file is not read again.
    /// </summary>
    private static readonly Dictionary<string, (long Length, DateTime Time, List<TMod> Mods, bool Incomplete)> Index = new(StringComparer.OrdinalIgnoreCase);

    public static TReport RebuildIndex(string ModsFolder, TContext? Context, CancellationToken Token)
    {
        // The trailing separator keeps a folder such as "mods2" from matching the prefix "mods".
        string Prefix = FilePathKey(ModsFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        lock (Index)
            foreach (var Key in Index.Keys.Where(Key => Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                Index.Remove(Key);
        // Every archive under the folder is read afresh and then stored in the cache again.
        return Inspect(ModsFolder, Context, Token);
    }

    // The same as Inspect.
    public static TReport InspectForImpact(string ModsFolder, TContext Context, CancellationToken Token) => Inspect(ModsFolder, Context, Token);

    public static TReport ReadSingleArchive(string FileName, TContext Context, CancellationToken Token)
    {
        Token.ThrowIfCancellationRequested();
        // The report holds only this archive's mods, with no builtins, edges or issues.
        var Report = new TReport { RootPath = FilePathKey(FileName), Context = Context };
        Report.MetadataIncomplete = ReadFile(Report.RootPath, false, Report.Mods);
        return Report;
    }

    /// <summary>
    /// The mods of every mod file in the folder (top level), with no builtins, edges or issues.
    /// </summary>
    public static TReport ScanRaw(string ModsFolder, TContext Context, CancellationToken Token, bool ForceFresh)
    {
        // A missing folder gives an empty report.
        var Report = new TReport { RootPath = ModsFolder, Context = Context };
        if (!Directory.Exists(ModsFolder)) return Report;
        // Only top-level files with a mod extension are read, in case-insensitive name order.
        foreach (var File in Directory.EnumerateFiles(ModsFolder).Where(IsModFile).Order(StringComparer.OrdinalIgnoreCase))
        {
            Token.ThrowIfCancellationRequested();
            // One incomplete archive marks the whole report incomplete.
            Report.MetadataIncomplete |= ReadFile(FilePathKey(File), ForceFresh, Report.Mods);
        }
        return Report;
    }

    /// <summary>
    /// Adds the archive's mods (through the index) and returns whether its metadata was incomplete.
    /// </summary>
    private static bool ReadFile(string FullPath, bool ForceFresh, List<TMod> Result)
    {
        var Info = new FileInfo(FullPath);
        (long Length, DateTime Time, List<TMod> Mods, bool Incomplete) Entry;
        // The cache entry counts only while size and last write time match; ForceFresh discards it
        // either way.
        lock (Index)
            if (ForceFresh || !Index.TryGetValue(FullPath, out Entry) || Entry.Length != Info.Length || Entry.Time != Info.LastWriteTimeUtc)
                Entry = default;
        // A discarded or absent entry leaves Mods null.
        if (Entry.Mods == null)
        {
            var Mods = new List<TMod>();
            // The enabled state comes from the path, so a renamed file is a different cache key.
            bool Enabled = !FullPath.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase), Incomplete;
            try
            {
                // A read failure of an existing file counts as missing metadata; for a file that
                // does not exist, the exception propagates.
                using var Zip = ZipFile.OpenRead(FullPath);
                Incomplete = !ReadArchive(Zip, FullPath, Enabled, false, Mods);
            }
            catch (Exception) when (Info.Exists)
            {
                // Without metadata a placeholder is added, named after the file up to its first
                // dot. For example, "example-1.2.jar" becomes "example-1".
                Incomplete = true;
            }
            // An archive without readable metadata still shows up, under its file name.
            if (Incomplete)
                Mods.Add(new TMod { Id = Path.GetFileName(FullPath).Split('.')[0], RootPath = FullPath, Enabled = Enabled, IsMetadataOnly = true });
            // The entry is stamped with the size and time read before the archive was opened.
            Entry = (Info.Length, Info.LastWriteTimeUtc, Mods, Incomplete);
            lock (Index) Index[FullPath] = Entry;
        }
        // Callers get copies, so setting Enabled on them leaves the cache alone.
        Result.AddRange(Entry.Mods.Select(Mod => Mod.CopyWithEnabled(Mod.Enabled)));
        return Entry.Incomplete;
    }

    /// <summary>
    /// Reads fabric.mod.json, quilt.mod.json, META-INF/neoforge.mods.toml, META-INF/mods.toml and mcmod.info, then the jars
    /// nested under META-INF. Returns whether any metadata was found.
    /// </summary>
    private static bool ReadArchive(ZipArchive Zip, string RootPath, bool Enabled, bool Nested, List<TMod> Result)
    {
        // Returns null when the archive has no such entry.
        string? Text(string Name)
        {
            var Entry = Zip.GetEntry(Name);
            if (Entry == null) return null;
            using var Reader = new StreamReader(Entry.Open());
            return Reader.ReadToEnd();
        }
        // Every mod is added to Result as soon as it is created.
        TMod NewMod(string? Id, string? Version, string? Name, string Loader)
        {
            var Mod = new TMod { Id = Id ?? "", Version = Version, Name = Name, Loader = Loader, RootPath = RootPath, Enabled = Enabled, IsNested = Nested };
            Result.Add(Mod);
            return Mod;
        }
        // Used to tell whether this archive level itself added any mod.
        int Count = Result.Count;
        // An archive may carry several formats, and each one found adds its own mod.
        if (Text("fabric.mod.json") is { } Fabric)
        {
            var Json = JObject.Parse(Fabric);
            var Mod = NewMod((string?)Json["id"], (string?)Json["version"], (string?)Json["name"], "fabric");
            // Provided aliases take the mod's own version.
            foreach (var Id in Json["provides"]?.Values<string>() ?? []) Mod.Provides[Id!] = Mod.Version ?? "";
            // Each Fabric key maps to a kind; an array value becomes ranges joined by "||".
            foreach (var (Key, Kind) in new[] { ("depends", ModDependencyKind.Required), ("recommends", ModDependencyKind.Recommended),
                ("suggests", ModDependencyKind.Suggested), ("breaks", ModDependencyKind.Incompatible), ("conflicts", ModDependencyKind.Conflict) })
                foreach (var Pair in (Json[Key] as JObject)?.Properties() ?? [])
                    Mod.Dependencies.Add(NewDependency(Pair.Name, RangeText(Pair.Value), "fabric", Kind));
        }
        if (Text("quilt.mod.json") is { } QuiltText && JObject.Parse(QuiltText)["quilt_loader"] is JObject Quilt)
        {
            var Mod = NewMod((string?)Quilt["id"], (string?)Quilt["version"], (string?)Quilt["metadata"]?["name"], "quilt");
            // A provides entry is either a plain id, which takes the mod's version, or an object
            // with its own id and version.
            foreach (var Provided in Quilt["provides"] ?? new JArray())
                Mod.Provides[(string?)(Provided as JObject)?["id"] ?? (string)Provided!] = (string?)(Provided as JObject)?["version"] ?? Mod.Version ?? "";
            foreach (var (Key, Kind) in new[] { ("depends", ModDependencyKind.Required), ("breaks", ModDependencyKind.Incompatible) })
                foreach (var Item in Quilt[Key] ?? new JArray())
                    Mod.Dependencies.Add(Item is JObject Dependency
                        ? NewDependency((string)Dependency["id"]!, RangeText(Dependency["versions"]), "fabric",
                            Kind == ModDependencyKind.Required && (bool?)Dependency["optional"] == true ? ModDependencyKind.Optional : Kind)
                        : NewDependency((string)Item!, null, "fabric", Kind));
        }
        // NeoForge's file is tried first, and the break below stops after the first TOML found.
        foreach (var (Name, Loader) in new[] { ("META-INF/neoforge.mods.toml", "neoforge"), ("META-INF/mods.toml", "forge") })
        {
            if (Text(Name) is not { } Toml) continue;
            // "${file.jarVersion}" is replaced with the manifest's Implementation-Version, or with
            // an empty string when there is none.
            var JarVersion = Regex.Match(Text("META-INF/MANIFEST.MF") ?? "", @"Implementation-Version:\s*(\S+)").Groups[1].Value;
            var Tables = ReadToml(Toml);
            var Mods = Tables.Where(Table => Table.Name == "mods").Select(Table => NewMod(Table.Values.GetValueOrDefault("modId"),
                Table.Values.GetValueOrDefault("version")?.Replace("${file.jarVersion}", JarVersion), Table.Values.GetValueOrDefault("displayName"), Loader)).ToList();
            // Dependency tables are named "dependencies.<modId>" and are only read when the file
            // declared a mod.
            foreach (var Table in Tables.Where(Table => Table.Name.StartsWith("dependencies.") && Mods.Count > 0))
            {
                // The owner is the mod named after the 13-character "dependencies." prefix,
                // without quotes; otherwise it is the first mod.
                var Owner = Mods.FirstOrDefault(Mod => Mod.Id.Equals(Table.Name[13..].Trim('"'), StringComparison.OrdinalIgnoreCase)) ?? Mods[0];
                // A missing type falls back to the older mandatory flag. "discouraged" becomes
                // Conflict, and any other type becomes Optional.
                var Kind = Table.Values.GetValueOrDefault("type")?.ToLowerInvariant() switch
                {
                    "required" => ModDependencyKind.Required,
                    "incompatible" => ModDependencyKind.Incompatible,
                    "discouraged" => ModDependencyKind.Conflict,
                    null => Table.Values.GetValueOrDefault("mandatory") == "false" ? ModDependencyKind.Optional : ModDependencyKind.Required,
                    _ => ModDependencyKind.Optional,
                };
                // TOML ranges use maven syntax.
                Owner.Dependencies.Add(NewDependency(Table.Values.GetValueOrDefault("modId") ?? "", Table.Values.GetValueOrDefault("versionRange"), "maven", Kind));
            }
            break;
        }
        // mcmod.info is either a bare array or an object holding "modList".
        if (Text("mcmod.info") is { } InfoText && JToken.Parse(InfoText) is var Info)
            foreach (var Item in (Info as JArray ?? Info["modList"] as JArray ?? []).OfType<JObject>())
            {
                var Mod = NewMod((string?)Item["modid"], (string?)Item["version"], (string?)Item["name"], "forge");
                foreach (var Required in Item["requiredMods"]?.Values<string>() ?? [])
                    Mod.Dependencies.Add(NewDependency(Required!.Split('@')[0], Required.Contains('@') ? Required.Split('@', 2)[1] : null, "maven", ModDependencyKind.Required));
            }
        // Taken before the nested jars are read, so metadata that exists only in nested jars still
        // leaves the archive incomplete.
        bool Found = Result.Count > Count;
        // Matches nested jars under META-INF/jars/ and META-INF/jarjar/ alike.
        foreach (var Entry in Zip.Entries.Where(Entry => Entry.FullName.StartsWith("META-INF/jar", StringComparison.OrdinalIgnoreCase)
            && Entry.FullName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)))
        {
            // The entry is copied into memory because ZipArchive needs a seekable stream. Its mods
            // keep the outer file's path and are marked nested.
            using var Buffer = new MemoryStream();
            using (var Stream = Entry.Open()) Stream.CopyTo(Buffer);
            using var Inner = new ZipArchive(Buffer);
            ReadArchive(Inner, RootPath, Enabled, true, Result);
        }
        return Found;
    }

    // An array of ranges becomes one "||" alternative list.
    private static string? RangeText(JToken? Value) =>
        Value is JArray Any ? string.Join(" || ", Any.Values<string>()) : (string?)Value;

    // For example, "fabricloader" with ">=0.15" displays as "fabricloader >=0.15", and with no
    // range as the bare id.
    private static TDep NewDependency(string Id, string? Range, string Syntax, ModDependencyKind Kind) =>
        new() { Id = Id, VersionRange = Range, Syntax = Syntax, KindValue = Kind, Display = $"{Id} {Range}".Trim() };

    /// <summary>
    /// The [[array tables]] of a TOML file with their plain key = value pairs; other tables, arrays and multi-line strings
    /// are skipped, as the mod fields never use them.
    /// </summary>
    private static List<(string Name, Dictionary<string, string> Values)> ReadToml(string Text)
    {
        var Result = new List<(string, Dictionary<string, string>)>();
        Dictionary<string, string>? Current = null;
        // The closing delimiter of a multi-line string being skipped, or null.
        string? Multiline = null;
        foreach (var Line in Text.Split('\n').Select(Line => Line.Trim()))
        {
            if (Multiline != null)
            {
                // Lines up to and including the one holding the closing delimiter are ignored.
                if (Line.Contains(Multiline)) Multiline = null;
                continue;
            }
            // A "[[name]]" header opens a new array table. A "[name]" header sets Current to null,
            // so its keys are dropped.
            var Header = Regex.Match(Line, @"^\[(\[)?\s*([^\]]+?)\s*\]");
            if (Header.Success)
            {
                Current = Header.Groups[1].Success ? new(StringComparer.OrdinalIgnoreCase) : null;
                if (Current != null) Result.Add((Header.Groups[2].Value, Current));
                continue;
            }
            // Key = value, with the value triple-quoted, double-quoted with escapes, single-quoted
            // literal, or bare up to whitespace or "#".
            var Pair = Regex.Match(Line, @"^""?([\w.-]+)""?\s*=\s*(?:(""""""|''')|""((?:[^""\\]|\\.)*)""|'([^']*)'|([^#\s]+))");
            if (!Pair.Success) continue;
            if (Pair.Groups[2].Success)
            {
                // A triple-quoted value is always dropped. Only when it does not close on the same
                // line does the parser wait for the delimiter.
                if (Line.IndexOf(Pair.Groups[2].Value, Pair.Groups[2].Index + 3) < 0) Multiline = Pair.Groups[2].Value;
                continue;
            }
            // Keys outside an array table are dropped, and a double-quoted value is unescaped.
            if (Current != null)
                Current[Pair.Groups[1].Value] = Pair.Groups[3].Success ? Regex.Unescape(Pair.Groups[3].Value) : Pair.Groups[4].Success ? Pair.Groups[4].Value : Pair.Groups[5].Value;
        }
        return Result;
    }

    // Swaps the context and rebuilds builtins, edges and issues.
    public static void Reevaluate(TReport Report, TContext Context, CancellationToken Token)
    {
        Report.Context = Context;
        BuildReport(Report, Token);
    }

    /// <summary>
    /// A message when none of the archive's mods is made for the instance's mod loader.
    /// </summary>
    public static string? LoaderWarningFor(string Folder, string FullPath, TContext Context)
    {
        var Mods = new List<TMod>();
        // The file is read through the cache.
        ReadFile(FilePathKey(Path.Combine(Folder, FullPath)), false, Mods);
        // Only the archive's own top-level mods with real metadata count.
        return LoaderWarning(FullPath, Mods.Where(Mod => !Mod.IsNested && !Mod.IsMetadataOnly).Select(Mod => Mod.Loader), Context);
    }

    // Spelled as the LoaderVersions keys.
    private static readonly string[] KnownLoaders = ["Fabric", "Quilt", "Forge", "NeoForge"];

    private static string? LoaderWarning(string FullPath, IEnumerable<string?> Loaders, TContext? Context)
    {
        var List = Loaders.OfType<string>().Distinct().ToList();
        // No warning when the file declares no loader or one of them fits.
        if (List.Count == 0 || List.Any(Loader => LoaderFits(Loader, Context))) return null;
        return $"{Path.GetFileName(FullPath)} 是 {string.Join("/", List.Select(RuntimeDisplayName))} 模组，不适用于当前实例的 {string.Join("/", KnownLoaders.Where(Context!.LoaderVersions.ContainsKey))}";
    }

    /// <summary>
    /// Whether a mod made for that loader ("fabric", "quilt", "forge", "neoforge") loads in the context; true when either is unknown.
    /// </summary>
    private static bool LoaderFits(string? Loader, TContext? Context)
    {
        // Everything fits when the loader is unknown, there is no context, or the instance has
        // none of the known loaders.
        var Has = Context?.LoaderVersions;
        if (Loader == null || Has == null || !KnownLoaders.Any(Has.ContainsKey)) return true;
        // Fabric mods also fit Quilt and Forge mods also fit NeoForge; any other loader string is
        // tested against NeoForge.
        return Loader switch
        {
            "fabric" => Has.ContainsKey("Fabric") || Has.ContainsKey("Quilt"),
            "quilt" => Has.ContainsKey("Quilt"),
            "forge" => Has.ContainsKey("Forge") || Has.ContainsKey("NeoForge"),
            _ => Has.ContainsKey("NeoForge"),
        };
    }

    /// <summary>
    /// What the game itself provides: Minecraft, the mod loader, OptiFine and (unless ignored) Java.
    /// </summary>
    private static List<TMod> BuiltinsFor(TContext? Context)
    {
        var Result = new List<TMod>();
        // Without a context there are no builtins, and BuildReport skips runtime ids instead.
        if (Context == null) return Result;
        void Add(string Id, string? Version, string? Provides = null)
        {
            var Mod = new TMod { Id = Id, Version = Version, Name = RuntimeDisplayName(Id), IsBuiltin = true };
            if (Provides != null) Mod.Provides[Provides] = "";
            Result.Add(Mod);
        }
        // An unreliable instance gives minecraft no version, so version checks against it grade
        // Unknown.
        Add("minecraft", Context.Reliable ? Context.VanillaName : null);
        if (Context.LoaderVersions.TryGetValue("Fabric", out var Fabric)) Add("fabricloader", Fabric);
        // Quilt Loader also answers to fabricloader with an empty version, so ranges on it grade
        // Unknown.
        if (Context.LoaderVersions.TryGetValue("Quilt", out var Quilt)) Add("quilt_loader", Quilt, "fabricloader");
        if (Context.LoaderVersions.TryGetValue("Forge", out var Forge)) Add("forge", Forge);
        // NeoForge answers to forge with an empty version.
        if (Context.LoaderVersions.TryGetValue("NeoForge", out var NeoForge)) Add("neoforge", NeoForge, "forge");
        if (Context.HasOptiFine) Add("optifine", Context.OptiFine);
        // Without a Java version the builtin exists but grades Unknown.
        if (!Context.IgnoreJavaRequirements) Add("java", Context.JavaVersion);
        return Result;
    }

    // Of the extensions, only ".jar" has a ".disabled" form recognised.
    public static bool IsModFile(string FullPath) =>
        FullPath.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || FullPath.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase)
        || FullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || FullPath.EndsWith(".litemod", StringComparison.OrdinalIgnoreCase);

    // The nested mods of the given archive, for display.
    public static List<TMod> EmbeddedModsForDisplay(TReport Report, string FullPath) =>
        Report.Mods.Where(Mod => Mod.IsNested && SameFilePath(Mod.RootPath, FullPath)).ToList();

    /// <summary>
    /// Forge before Minecraft 1.13, whose mods describe themselves in mcmod.info.
    /// </summary>
    public static bool IsLegacyForge(TContext Context)
    {
        // For example, "1.12.2" gives 12, which is below 13. A name not starting with "1." is
        // never legacy.
        var Match = Regex.Match(Context.VanillaName, @"^1\.(\d+)");
        return Context.LoaderVersions.ContainsKey("Forge") && Match.Success && int.Parse(Match.Groups[1].Value) < 13;
    }

    /// <summary>
    /// The builtin that answers to a runtime id in this context: Quilt Loader stands in for Fabric Loader.
    /// </summary>
    public static string RuntimeOwnerId(string Id, TContext Context) =>
        Id.Equals("fabricloader", StringComparison.OrdinalIgnoreCase) && Context != null && !Context.LoaderVersions.ContainsKey("Fabric")
            && Context.LoaderVersions.ContainsKey("Quilt") ? "quilt_loader" : Id;

    // Ids provided by the runtime rather than by mod files.
    private static readonly string[] InternalIds = ["minecraft", "java", "fabricloader", "quilt_loader", "forge", "neoforge", "optifine"];

    // Ids are compared case-insensitively.
    public static bool IsInternalLoaderId(string Id) => InternalIds.Contains(Id, StringComparer.OrdinalIgnoreCase);

    public static string RuntimeDisplayName(string Id) => Id.ToLowerInvariant() switch
    {
        "minecraft" => "Minecraft",
        "java" => "Java",
        "fabricloader" or "fabric" => "Fabric Loader",
        "quilt_loader" or "quilt" => "Quilt Loader",
        "forge" => "Forge",
        "neoforge" => "NeoForge",
        "optifine" => "OptiFine",
        _ => Id,
    };

    // For example, "fabricloader >=0.15" on a Quilt-only instance displays as "Quilt Loader
    // >=0.15".
    public static string RequirementDisplay(TDep Requirement, TContext Context) =>
        IsInternalLoaderId(Requirement.Id) ? $"{RuntimeDisplayName(RuntimeOwnerId(Requirement.Id, Context))} {Requirement.VersionRange}".Trim() : Requirement.Display;

    /// <summary>
    /// The enabled local mods (outside the owner's archive) whose files were matched online to the dependency's project.
    /// </summary>
    public static List<TMod> RuntimeProvidersForPlatformDependency(TReport Report, string OwnerPath, TODep Requirement) =>
        Report.OnlineFiles.Where(File => File.Project?.Id == Requirement.ProjectId && File.Project.Platform == Requirement.Platform && !SameFilePath(File.FullPath, OwnerPath))
            .SelectMany(File => Report.Mods.Where(Mod => Mod.Enabled && !Mod.IsNested && SameFilePath(Mod.RootPath, File.FullPath))).ToList();

    // Launch check: the accepted issue keys per mods folder, kept until the settings change.
    private static readonly Dictionary<string, HashSet<string>> Accepted = new(StringComparer.OrdinalIgnoreCase);

    public static void SettingsChanged()
    {
        // Forgets every accepted set, so the next launch check prompts again.
        lock (Accepted) Accepted.Clear();
    }

    /// <summary>
    /// Stays the same for the same issue in another scan: kind, owner id and file name, and the requirement.
    /// </summary>
    public static string IssueKey(TIssue Issue) =>
        string.Join("|", Issue.KindValue, Issue.Owner?.Id, Path.GetFileName(Issue.Owner?.RootPath), Issue.Requirement?.KindValue, Issue.Requirement?.Id, Issue.Requirement?.VersionRange);

    // Only errors count, without duplicates, sorted ordinally so the order of issues does not
    // change the result.
    private static IEnumerable<string> ErrorKeys(TReport Report) =>
        Report.Issues.Where(Issue => Issue.IsError).Select(IssueKey).Distinct().Order(StringComparer.Ordinal);

    // The SHA-256 of the sorted error keys joined by newlines, as upper-case hex.
    public static string Fingerprint(TReport Report) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", ErrorKeys(Report)))));

    public static void Accept(string Folder, TReport Report)
    {
        // Replaces any set accepted earlier for the folder.
        lock (Accepted) Accepted[FilePathKey(Folder)] = ErrorKeys(Report).ToHashSet();
    }

    /// <summary>
    /// True when every error of the report was among those accepted for the folder.
    /// </summary>
    public static bool WasAccepted(string Folder, TReport Report)
    {
        // A folder with no accepted entry is never accepted, even when the report has no errors.
        lock (Accepted) return Accepted.TryGetValue(FilePathKey(Folder), out var Keys) && ErrorKeys(Report).All(Keys.Contains);
    }

    /// <summary>
    /// The plan that enables, for each blocking issue, a disabled archive of the folder that meets the requirement; the
    /// requirements no such archive meets are listed as unresolved.
    /// </summary>
    public static TPlan Prepare<TPlan, TItem, TActivation>(string Root, TReport Report, CancellationToken Token)
        where TPlan : ModDependencyAutoFillPlanData<TReport, TItem, TActivation>, new()
        where TActivation : DependencyActivationItemData<TMod>, new()
    {
        // The plan holds only activations here; BuildPlan adds the downloads.
        var Plan = new TPlan { Root = Root, Report = Report };
        // Only disabled top-level archives with metadata made for the instance's loader are
        // offered.
        var Disabled = Report.Mods.Where(Mod => !Mod.Enabled && !Mod.IsNested && !Mod.IsMetadataOnly && LoaderFits(Mod.Loader, Report.Context)).ToList();
        // Covers required dependencies that are missing or have an unfitting version.
        foreach (var Requirement in Report.Issues.Where(Issue => Issue.Requirement?.KindValue == ModDependencyKind.Required
            && Issue.KindValue is ModDependencyIssueKind.MissingRequired or ModDependencyIssueKind.VersionMismatch).Select(Issue => Issue.Requirement!))
        {
            Token.ThrowIfCancellationRequested();
            // The first disabled archive, in scan order, holding a mod that answers at a fitting
            // version (a nested mod counts).
            var Provider = Disabled.FirstOrDefault(Mod => FileSatisfiesDependency(Report, Mod.RootPath, Requirement));
            if (Provider == null)
            {
                // Each id is listed only once.
                if (!Plan.Unresolved.Contains(Requirement.Id)) Plan.Unresolved.Add(Requirement.Id);
                continue;
            }
            // One activation per file, collecting every id the file settles.
            var Item = Plan.Activations.FirstOrDefault(Item => SameFilePath(Item.FullPath, Provider.RootPath));
            if (Item == null) Plan.Activations.Add(Item = new TActivation { FullPath = Provider.RootPath, Mod = Provider });
            if (!Item.Provides.Contains(Requirement.Id)) Item.Provides.Add(Requirement.Id);
        }
        return Plan;
    }
}
