using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>模组中文名对照表中的一项。</summary>
public sealed class WikiEntry
{
    public static readonly Lazy<IEnumerable<WikiEntry>> All = new(() => throw new NotImplementedException());
}

/// <summary>一次社区资源搜索的条件。相等的请求不触发重新加载。</summary>
public class ResourceSearchRequestData<TProject, TResult> where TResult : ResourceSearchResultData<TProject>
{
    public ResourceSearchRequestData(ResourceTypes type, TResult storage, int targetResultCount)
    {
        Type = type;
        Storage = storage;
        TargetResultCount = targetResultCount;
    }

    public ResourceTypes Type { get; }
    /// <summary>跨分页保存结果的容器。</summary>
    public TResult Storage { get; }
    public int TargetResultCount { get; }
    /// <summary>大于 0 时，每凑满一页就先行展示。</summary>
    public int PresentationPageSize { get; set; }

    public override bool Equals(object? obj) =>
        obj is ResourceSearchRequestData<TProject, TResult> other && Type == other.Type && TargetResultCount == other.TargetResultCount;

    public override int GetHashCode() => HashCode.Combine(Type, TargetResultCount);
}

/// <summary>搜索结果与分页状态。</summary>
public class ResourceSearchResultData<TProject>
{
}

internal sealed class ResourceSearchHost<TProject>
{
    public Func<JObject, TProject> CreateProject;
    public Func<string, JToken> Request;
    public Action<Action, string> StartThread;
    public Func<string, string> SimplifyChinese;
    public Func<IEnumerable<WikiEntry>> WikiEntries;
    public Action<string> Info;
    public Action<string> Warning;
    public Action<Exception, string> Warn;
}

/// <summary>搜索任务的取消与进度。</summary>
internal sealed class ResourceSearchProgress
{
    public Func<bool> IsCanceled;
    public Func<double> Progress;
    public Action<double> SetProgress;
}

/// <summary>
/// 在 CurseForge 与 Modrinth 上搜索社区资源，把结果合并到请求的 Storage 中。
/// </summary>
internal sealed class ResourceSearchEngine<TProject, TResult> where TResult : ResourceSearchResultData<TProject>
{
    private readonly ResourceSearchHost<TProject> Host;

    public ResourceSearchEngine(ResourceSearchHost<TProject> host) => Host = host;

    public void Run(ResourceSearchRequestData<TProject, TResult> input, ResourceSearchProgress progress, Action<IReadOnlyList<TProject>> showAvailable) =>
        throw new NotImplementedException();
}
