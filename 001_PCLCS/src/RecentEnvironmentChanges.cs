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
    public string ToAnalysisText(int maximum) => throw new NotImplementedException();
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

    public TReport Build(string versionFolder, string gameRoot, CancellationToken token) => throw new NotImplementedException();
    public string AppendAnalysis(string analysis, TReport report) => throw new NotImplementedException();
}
