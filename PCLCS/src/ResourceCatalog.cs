/*
 * Loads project data from CurseForge and Modrinth by project ID, looking first in a shared cache
 * keyed by platform and ID. ResourceProjectKey builds those keys and removes a project's entries.
 * ResourceCatalogPipeline makes single or batch requests through Host.Request and turns each
 * returned object into a project with Host.CreateProject. The two service classes are delegate
 * bundles that the resource models are given.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>资源版本模型用到的下载源、调试开关与图片目录。</summary>
public sealed class ResourceVersionServices
{
    /// <summary>把接口或 CDN 地址换成按下载源排列的地址列表。</summary>
    public Func<string, List<string>> MirrorUrl;
    public Func<bool> DebugMode;
    public Func<string> ImageRoot;
}

/// <summary>资源项目模型用到的版本解析、缓存、下载源与日志。</summary>
public sealed class ResourceProjectServices
{
    public Func<JObject, ResourceTypes, object> ReadVersion;
    public Action<ResourceProjectModelData> StoreCache;
    public Func<string, List<string>> MirrorUrl;
    /// <summary>Minecraft 各大版本（drop）的列表。</summary>
    public Func<IEnumerable<int>> AllDrops;
    public Func<string> ImageRoot;
    public Action<string> Info;
}

/// <summary>项目缓存的键：平台与项目 ID。</summary>
internal static class ResourceProjectKey
{
    /// <summary>
    /// The enum name joined with the ID, e.g. "CurseForge:123".
    /// </summary>
    public static string Get(ResourcePlatforms platform, string id) => platform + ":" + id;

    /// <summary>删除缓存中属于该项目的所有条目。</summary>
    public static void Invalidate<T>(Dictionary<string, T> cache, string id)
    {
        // Locks the dictionary itself, as Cached does, and removes the key for every platform
        // because only the ID is known.
        lock (cache)
            foreach (var platform in Enum.GetValues<ResourcePlatforms>()) cache.Remove(Get(platform, id));
    }
}

internal sealed class ResourceCatalogHost<TProject, TVersion>
{
    public Func<Dictionary<string, TProject>> ProjectCache;
    public Func<Dictionary<string, List<TVersion>>> VersionCache;
    public Func<JObject, TProject> CreateProject;
    public Func<TVersion> CreateVersion;
    public Func<string, HttpMethod, string, string, JToken> Request;
    public Action<string> Info;
    public Action<string> Warn;
}

/// <summary>
/// 按 ID 从 CurseForge 或 Modrinth 获取项目，先查缓存，批量请求时跳过已失效的项目。
/// </summary>
internal sealed class ResourceCatalogPipeline<TProject, TVersion> where TProject : ResourceProjectModelData
{
    private readonly ResourceCatalogHost<TProject, TVersion> Host;

    public ResourceCatalogPipeline(ResourceCatalogHost<TProject, TVersion> host) => Host = host;

    private TProject Cached(string id, ResourcePlatforms platform)
    {
        var cache = Host.ProjectCache();
        // Locks the dictionary itself, matching Invalidate; a missing key returns null.
        lock (cache) return cache.GetValueOrDefault(ResourceProjectKey.Get(platform, id));
    }

    public TProject FromProjectId(string id, ResourcePlatforms platform)
    {
        // A cache hit returns without a request; this method does not store what it fetches.
        if (Cached(id, platform) is { } cached) return cached;
        Host.Info($"[Resource] 获取项目 {platform} {id}");
        // CurseForge wraps the project in "data" while Modrinth returns it directly; a null
        // response or a non-object result ends in the exception below.
        var data = platform == ResourcePlatforms.CurseForge
            ? Host.Request($"https://api.curseforge.com/v1/mods/{id}", HttpMethod.Get, null, null)?["data"]
            : Host.Request($"https://api.modrinth.com/v2/project/{Uri.EscapeDataString(id)}", HttpMethod.Get, null, null);
        return data is JObject project ? Host.CreateProject(project) : throw new Exception($"未找到 {platform} 项目 {id}");
    }

    public IEnumerable<TProject> FromProjectIds(IEnumerable<string> ids, ResourcePlatforms platform)
    {
        // Duplicate IDs are requested and returned once; only IDs absent from the cache are
        // fetched.
        var all = ids.Distinct().ToList();
        var missing = all.Where(id => Cached(id, platform) is null).ToList();
        var created = new List<TProject>();
        if (missing.Count > 0)
        {
            Host.Info($"[Resource] 批量获取 {missing.Count} 个 {platform} 项目");
            var data = platform == ResourcePlatforms.CurseForge
                ? Host.Request("https://api.curseforge.com/v1/mods", HttpMethod.Post, new JObject { ["modIds"] = new JArray(missing.Select(long.Parse)) }.ToString(), "application/json")?["data"]
                : Host.Request("https://api.modrinth.com/v2/projects?ids=" + Uri.EscapeDataString(new JArray(missing).ToString(Newtonsoft.Json.Formatting.None)), HttpMethod.Get, null, null);
            foreach (var project in data?.OfType<JObject>() ?? []) created.Add(Host.CreateProject(project));
        }
        // Results follow the requested order: a cached project first, otherwise a project fetched
        // in this call whose Slug equals the ID; IDs matched by neither are dropped and counted in
        // the warning.
        var result = all.Select(id => Cached(id, platform) ?? created.FirstOrDefault(p => p.Slug == id)).Where(project => project is not null).ToList();
        if (result.Count < all.Count) Host.Warn($"[Resource] {all.Count - result.Count} 个 {platform} 项目已失效");
        return result;
    }
}
