// Stand-in for the mod name table: no table ships with the program, so WikiEntry.All is empty.
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>模组中文名对照表中的一项。</summary>
public sealed class WikiEntry
{
    /// <summary>本程序不附带对照表，因此为空。</summary>
    public static readonly Lazy<IEnumerable<WikiEntry>> All = new(() => []);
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

    /// <summary>
    /// Together with TargetResultCount and Keyword, the only fields Equals compares.
    /// </summary>
    public ResourceTypes Type { get; }
    /// <summary>跨分页保存结果的容器。</summary>
    public TResult Storage { get; }
    public int TargetResultCount { get; }
    /// <summary>大于 0 时，每凑满一页就先行展示。</summary>
    public int PresentationPageSize { get; set; }
    /// <summary>搜索关键词；为空时按热度列出。</summary>
    public string Keyword { get; set; } = "";

    /// <summary>
    /// Storage and PresentationPageSize are ignored, so two requests with the same type, target and
    /// keyword are equal even when they hold different result containers.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is ResourceSearchRequestData<TProject, TResult> other && Type == other.Type && TargetResultCount == other.TargetResultCount && Keyword == other.Keyword;

    public override int GetHashCode() => HashCode.Combine(Type, TargetResultCount, Keyword);
}

/// <summary>搜索结果与分页状态。</summary>
public class ResourceSearchResultData<TProject>
{
    /// <summary>已合并去重的结果，按获取顺序排列。</summary>
    public List<TProject> Results { get; } = [];
    /// <summary>各平台下一页的起始位置；-1 表示该平台已没有更多结果。</summary>
    public int CurseForgeOffset { get; set; }
    /// <summary>
    /// Same rule as CurseForgeOffset; the default 0 starts at the first page.
    /// </summary>
    public int ModrinthOffset { get; set; }
}

internal sealed class ResourceSearchHost<TProject>
{
    public Func<JObject, TProject> CreateProject;
    public Func<string, JToken> Request;
    public Action<Action, string> StartThread;
    /// <summary>
    /// Applied to the keyword when it contains a character in the U+4E00–U+9FFF range.
    /// </summary>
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
    /// <summary>
    /// Run sets a fraction from 0 to 1.
    /// </summary>
    public Action<double> SetProgress;
}

/// <summary>
/// 在 CurseForge 与 Modrinth 上搜索社区资源，把结果合并到请求的 Storage 中。
/// </summary>
internal sealed class ResourceSearchEngine<TProject, TResult> where TResult : ResourceSearchResultData<TProject>
{
    private readonly ResourceSearchHost<TProject> Host;

    public ResourceSearchEngine(ResourceSearchHost<TProject> host) => Host = host;

    /// <summary>
    /// Items requested from each platform per round.
    /// </summary>
    private const int PageSize = 20;

    /// <summary>
    /// 每轮从两个平台各取一页，交替合并并去掉同一项目，直到结果达到目标数量或两个平台都没有更多结果。
    /// </summary>
    public void Run(ResourceSearchRequestData<TProject, TResult> input, ResourceSearchProgress progress, Action<IReadOnlyList<TProject>> showAvailable)
    {
        var storage = input.Storage;
        var keyword = input.Keyword ?? "";
        // Only keywords with a character in the CJK Unified Ideographs block U+4E00–U+9FFF are
        // converted; others are sent as typed.
        if (keyword.Any(c => c >= 0x4E00 && c <= 0x9FFF)) keyword = Host.SimplifyChinese(keyword);
        // World searches use CurseForge alone, since the Modrinth offset is marked finished before
        // the loop.
        if (input.Type == ResourceTypes.World) storage.ModrinthOffset = -1;
        // Offsets live in Storage, so a later call with a larger TargetResultCount continues from
        // where this one stopped.
        while (storage.Results.Count < input.TargetResultCount && (storage.CurseForgeOffset >= 0 || storage.ModrinthOffset >= 0))
        {
            var curseForge = storage.CurseForgeOffset < 0 ? [] : Page(() =>
            {
                var data = Host.Request($"https://api.curseforge.com/v1/mods/search?gameId=432&classId={ClassId(input.Type)}&sortField=2&sortOrder=desc" +
                    $"&searchFilter={Uri.EscapeDataString(keyword)}&index={storage.CurseForgeOffset}&pageSize={PageSize}");
                // A missing total counts as 0, which makes Page mark CurseForge finished after
                // this page.
                var total = (int?)data["pagination"]?["totalCount"] ?? 0;
                return (data["data"], total);
            }, storage.CurseForgeOffset, offset => storage.CurseForgeOffset = offset, "CurseForge");
            // Checked after each platform's request; a cancelled run returns without the final
            // log, keeping results merged so far.
            if (progress.IsCanceled()) return;
            var modrinth = storage.ModrinthOffset < 0 ? [] : Page(() =>
            {
                var facets = Uri.EscapeDataString($"[[\"project_type:{input.Type.ToString().ToLowerInvariant()}\"]]");
                var data = Host.Request($"https://api.modrinth.com/v2/search?query={Uri.EscapeDataString(keyword)}&facets={facets}&offset={storage.ModrinthOffset}&limit={PageSize}");
                return (data["hits"], (int?)data["total_hits"] ?? 0);
            }, storage.ModrinthOffset, offset => storage.ModrinthOffset = offset, "Modrinth");
            if (progress.IsCanceled()) return;
            // Items are interleaved by position with Modrinth first: Modrinth [A, B] and
            // CurseForge [X] give A, X, B. An item that IsLike one already stored is skipped, and
            // items that are not ResourceProjectModelData are never added.
            for (var i = 0; i < Math.Max(curseForge.Count, modrinth.Count); i++)
                foreach (var project in new[] { i < modrinth.Count ? modrinth[i] : default, i < curseForge.Count ? curseForge[i] : default })
                    if (project is ResourceProjectModelData data && !storage.Results.Any(r => data.IsLike(r as ResourceProjectModelData))) storage.Results.Add(project);
            // Math.Max(1, …) keeps the division defined when the target is 0; Math.Min caps the
            // fraction at 1 once the target is passed.
            progress.SetProgress(Math.Min(1, (double)storage.Results.Count / Math.Max(1, input.TargetResultCount)));
            // Receives a copy, so the caller's list does not change as later rounds add results.
            showAvailable?.Invoke(storage.Results.ToList());
        }
        Host.Info($"[Search] 共有 {storage.Results.Count} 个结果");
    }

    /// <summary>取一页并推进位置；失败时记录并停止该平台。</summary>
    private List<TProject> Page(Func<(JToken Items, int Total)> request, int offset, Action<int> setOffset, string platform)
    {
        try
        {
            var (items, total) = request();
            var list = items?.OfType<JObject>().Select(Host.CreateProject).ToList() ?? [];
            // Offset 0 with 20 items and total 45 moves to 20; offset 40 with 5 items reaches 45 ≥
            // 45 and becomes -1; an empty page also ends the platform.
            setOffset(list.Count == 0 || offset + list.Count >= total ? -1 : offset + list.Count);
            return list;
        }
        catch (Exception ex)
        {
            Host.Warn(ex, $"[Search] {platform} 搜索失败");
            // A failed request ends that platform for this storage; the other platform continues.
            setOffset(-1);
            return [];
        }
    }

    /// <summary>
    /// The CurseForge class filter per resource type; any type not listed uses the last value.
    /// </summary>
    private static int ClassId(ResourceTypes type) => type switch
    {
        ResourceTypes.Modpack => 4471, ResourceTypes.ResourcePack => 12, ResourceTypes.Shader => 6552,
        ResourceTypes.DataPack => 6945, ResourceTypes.World => 17, _ => 6
    };
}
