using Newtonsoft.Json.Linq;
using PCLCS;

namespace PCL;

/// <summary>
/// A file version of a CurseForge or Modrinth project. Loaded lists are kept in ProjectFilesCache,
/// keyed by platform and project ID.
/// </summary>
internal class ResourceVersion
{
    public ResourcePlatforms Platform { get; set; }
    public ResourceTypes ResourceType { get; set; }
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Display { get; set; } = "";
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Hash { get; set; } = "";
    public long Size { get; set; }
    public bool DownloadAvailable { get; set; }
    public List<string> DownloadUrls { get; set; } = new();
    public List<string> GameVersions { get; set; } = new();
    public List<ModLoaders> ModLoaders { get; set; } = new();
    public DateTime ReleaseDate { get; set; }

    internal enum ReleaseTypes { Release, Beta, Alpha }

    internal enum DownloadReason { Update, Dependency }

    public ReleaseTypes ReleaseType { get; set; }

    internal static Dictionary<string, List<ResourceVersion>> ProjectFilesCache = new();

    /// <summary>
    /// 通过平台返回的 JSON 解析文件版本。
    /// </summary>
    internal static ResourceVersion FromPlatformJson(JObject Data, ResourceTypes Type)
    {
        var Result = new ResourceVersion { ResourceType = Type, Id = Data["id"]?.ToString() ?? "" };
        if (Data["project_id"] != null)
        {
            // Modrinth：一个版本可有多个文件，取主文件
            var File = Data["files"]?.OfType<JObject>().OrderByDescending(Item => (bool?)Item["primary"] == true).FirstOrDefault();
            Result.Platform = ResourcePlatforms.Modrinth;
            Result.ProjectId = Data["project_id"].ToString();
            Result.Display = Data["name"]?.ToString() ?? "";
            Result.Version = Data["version_number"]?.ToString() ?? "";
            Result.ReleaseType = Data["version_type"]?.ToString() switch { "beta" => ReleaseTypes.Beta, "alpha" => ReleaseTypes.Alpha, _ => ReleaseTypes.Release };
            Result.ReleaseDate = (DateTime?)Data["date_published"] ?? default;
            Result.GameVersions = Data["game_versions"]?.Values<string>().ToList() ?? [];
            Result.ModLoaders = (Data["loaders"]?.Values<string>() ?? []).Select(Name => Enum.TryParse<ModLoaders>(Name, true, out var Loader) ? Loader : PCLCS.ModLoaders.None).Where(Loader => Loader != PCLCS.ModLoaders.None).ToList();
            Result.FileName = File?["filename"]?.ToString() ?? "";
            Result.Hash = File?["hashes"]?["sha1"]?.ToString() ?? "";
            Result.Size = (long?)File?["size"] ?? 0;
            Result.DownloadUrls = File?["url"] is { } Url ? [Url.ToString()] : [];
        }
        else
        {
            // CurseForge：游戏版本列表中混有加载器名
            var Versions = Data["gameVersions"]?.Values<string>().ToList() ?? [];
            Result.Platform = ResourcePlatforms.CurseForge;
            Result.ProjectId = Data["modId"]?.ToString() ?? "";
            Result.Display = Result.Version = Data["displayName"]?.ToString() ?? "";
            Result.ReleaseType = (int?)Data["releaseType"] switch { 2 => ReleaseTypes.Beta, 3 => ReleaseTypes.Alpha, _ => ReleaseTypes.Release };
            Result.ReleaseDate = (DateTime?)Data["fileDate"] ?? default;
            Result.GameVersions = Versions.Where(Name => Name.StartsWith("1.")).ToList();
            Result.ModLoaders = Versions.Select(Name => Enum.TryParse<ModLoaders>(Name, true, out var Loader) ? Loader : PCLCS.ModLoaders.None).Where(Loader => Loader != PCLCS.ModLoaders.None).ToList();
            Result.FileName = Data["fileName"]?.ToString() ?? "";
            Result.Hash = Data["hashes"]?.OfType<JObject>().FirstOrDefault(Item => (int?)Item["algo"] == 1)?["value"]?.ToString() ?? "";
            Result.Size = (long?)Data["fileLength"] ?? 0;
            Result.DownloadUrls = Data["downloadUrl"] is JValue { Type: JTokenType.String } Url ? [Url.ToString()] : [];
        }
        Result.DownloadAvailable = Result.DownloadUrls.Count > 0;
        return Result;
    }

    /// <summary>
    /// 获取项目的全部文件版本，结果存入 ProjectFilesCache。
    /// </summary>
    internal static List<ResourceVersion> FromProjectId(string ProjectId, ResourcePlatforms Platform)
    {
        var Key = ResourceProjectKey.Get(Platform, ProjectId);
        lock (ProjectFilesCache)
            if (ProjectFilesCache.TryGetValue(Key, out var Cached)) return Cached;
        var Type = ResourceProject.Cache.GetValueOrDefault(Key)?.Type ?? ResourceTypes.Mod;
        var Data = Platform == ResourcePlatforms.Modrinth
            ? ModDownload.DlModRequest($"{ResourcePlatformLookup.ModrinthApi}project/{ProjectId}/version")
            : ModDownload.DlModRequest($"{ResourcePlatformLookup.CurseForgeApi}mods/{ProjectId}/files?pageSize=10000")["data"];
        var Result = Data.OfType<JObject>().Select(Item => FromPlatformJson(Item, Type)).ToList();
        lock (ProjectFilesCache) ProjectFilesCache[Key] = Result;
        return Result;
    }

    /// <summary>
    /// The download of this version to FileName; the game version and loaders name the file when needed.
    /// </summary>
    internal ModNet.NetFile ToNetFile(string FileName, DownloadReason Reason, string GameVersion, ModLoaders Loaders = PCLCS.ModLoaders.None) =>
        new(DownloadUrls, FileName, new MeloongCore.FileChecker { ActualSize = Size > 0 ? Size : -1, Hash = Hash });
}
