/*
 * Compares an instance's current files with those recorded in a restore point of
 * EnvironmentHistoryEngine and reports relative paths as added, modified or removed. Build picks
 * the baseline point for the game root and asks the history for current files with the coverage
 * that point was taken with. It then compares contents by digest and sorts the changes ordinally
 * by path. AppendAnalysis turns a non-empty report into text added to a crash analysis.
 */
using Newtonsoft.Json.Linq;

namespace PCLCS;

internal enum RecentEnvironmentChangeKind
{
    Added,
    Modified,
    Removed
}

/// <summary>近期环境变化中的一项差异。</summary>
internal class RecentEnvironmentChangeData
{
    /// <summary>
    /// The relative path key used in the baseline's "files" object.
    /// </summary>
    public string Relative { get; set; }
    public RecentEnvironmentChangeKind Kind { get; set; }
}

/// <summary>实例环境相对基线还原点的变化报告。</summary>
internal class RecentEnvironmentChangesReportData<TChange> where TChange : RecentEnvironmentChangeData
{
    public bool HasBaseline { get; set; }
    public string BaselineId { get; set; }
    public List<TChange> Changes { get; } = [];

    /// <summary>供崩溃分析使用的摘要，最多列出 maximum 项。</summary>
    public string ToAnalysisText(int maximum)
    {
        if (!HasBaseline) return "没有可供比较的环境还原点。";
        if (Changes.Count == 0) return $"自环境还原点 {BaselineId} 以来，Mod、配置与版本文件没有变化。";
        // Any kind other than Added or Modified is printed as removed.
        var lines = Changes.Take(maximum).Select(item => (item.Kind switch
        {
            RecentEnvironmentChangeKind.Added => "新增：",
            RecentEnvironmentChangeKind.Modified => "修改：",
            _ => "删除："
        }) + item.Relative);
        // With 12 changes and maximum 10, ten lines are listed and a closing line gives the total
        // of 12; with 10 or fewer there is no closing line.
        return $"自环境还原点 {BaselineId} 以来有 {Changes.Count} 处环境变化：\n" + string.Join("\n", lines) +
            (Changes.Count > maximum ? $"\n……等共 {Changes.Count} 处" : "");
    }
}

internal sealed class RecentEnvironmentHost<TInstance>
{
    public Func<string, string> NormalizeRoot;
    public Func<string, string> RelativePath;
    public Action<string> EnsureNoLinks;
    public Action<string, string> EnsureWithin;
    public Func<string, string, string> Target;
    public Func<string, CancellationToken, string> Digest;
    public Func<string, string, bool> SamePath;
    public Func<TInstance, string> VersionPath;
    public Func<TInstance, string> GameRootForInstance;
}

/// <summary>
/// 把实例当前的环境与最近的基线还原点比较，生成近期变化报告。
/// </summary>
internal sealed class RecentEnvironmentChangesEngine<TInstance, TChange, TReport>
    where TChange : RecentEnvironmentChangeData
    where TReport : RecentEnvironmentChangesReportData<TChange>
{
    private readonly EnvironmentHistoryEngine<TInstance> History;
    private readonly RecentEnvironmentHost<TInstance> Host;
    private readonly Func<TChange> CreateChange;
    private readonly Func<TReport> CreateReport;

    public RecentEnvironmentChangesEngine(EnvironmentHistoryEngine<TInstance> history, RecentEnvironmentHost<TInstance> host, Func<TChange> createChange, Func<TReport> createReport)
    {
        History = history;
        Host = host;
        CreateChange = createChange;
        CreateReport = createReport;
    }

    public TReport BuildInstance(TInstance instance, CancellationToken token) =>
        Build(Host.VersionPath(instance), Host.GameRootForInstance(instance), token);

    /// <summary>
    /// 基线是最新的健康还原点，没有标记时为最新的还原点。还原点记下的是实际运行的文件夹（开启版本隔离时为版本文件夹），
    /// 这里按它列出当前文件，两边的内容都用 Host.Digest 计算，因此与还原点记录摘要的算法无关。
    /// </summary>
    public TReport Build(string versionFolder, string gameRoot, CancellationToken token)
    {
        var report = CreateReport();
        // Normalised first so SamePath compares it in the same form as the recorded roots.
        gameRoot = Host.NormalizeRoot(gameRoot);
        // A point counts when its recorded gameRoot is the game root or the version folder,
        // covering runs with and without version isolation.
        var points = History.Points(versionFolder).Where(item =>
            Host.SamePath(item.Value<string>("gameRoot"), gameRoot) || Host.SamePath(item.Value<string>("gameRoot"), versionFolder)).ToList();
        // Only an explicit healthy value of true counts; null or false falls back to the first
        // point.
        var baseline = points.Find(item => item.Value<bool?>("healthy") == true) ?? points.FirstOrDefault();
        // With no matching point HasBaseline stays false and Changes stays empty.
        if (baseline == null) return report;
        report.HasBaseline = true;
        report.BaselineId = baseline.Value<string>("id");
        var saved = (JObject)baseline["files"];
        // Current files are listed under the baseline's own gameRoot and coverage version, so
        // paths outside what the point covered are not reported as added.
        var current = History.FilesWithCoverage(versionFolder, baseline.Value<string>("gameRoot"), History.CoverageVersion(baseline));
        void Add(string relative, RecentEnvironmentChangeKind kind)
        {
            var change = CreateChange();
            change.Relative = relative;
            change.Kind = kind;
            report.Changes.Add(change);
        }
        foreach (var (relative, digest) in saved)
        {
            // Cancellation is checked once per recorded file, which is where the hashing cost
            // lies; the Added pass does not check it.
            token.ThrowIfCancellationRequested();
            if (!current.TryGetValue(relative, out var file)) Add(relative, RecentEnvironmentChangeKind.Removed);
            else if (Host.Digest(file, token) != Host.Digest(History.ObjectFile(versionFolder, digest.ToString()), token)) Add(relative, RecentEnvironmentChangeKind.Modified);
        }
        // The indexer yields null for a key the baseline lacks, which marks the file as added.
        foreach (var relative in current.Keys.Where(relative => saved[relative] is null)) Add(relative, RecentEnvironmentChangeKind.Added);
        report.Changes.Sort((left, right) => string.CompareOrdinal(left.Relative, right.Relative));
        return report;
    }

    /// <summary>有变化时把摘要接在分析文本之后。</summary>
    public string AppendAnalysis(string analysis, TReport report) =>
        report is not { HasBaseline: true, Changes.Count: > 0 } ? analysis : (string.IsNullOrEmpty(analysis) ? "" : analysis + "\n\n") + report.ToAnalysisText(10);
}
