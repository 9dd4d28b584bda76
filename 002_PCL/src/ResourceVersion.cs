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
    /// 通过平台返回的 JSON 解析文件版本。Modrinth 的版本带 project_id，取其主文件；CurseForge 的游戏版本列表中混有加载器名。
    /// </summary>
    internal static ResourceVersion FromPlatformJson(JObject Data, ResourceTypes Type)
    {
        static string Text(JToken? Token) => Token?.ToString() ?? "";
        var Modrinth = Data["project_id"] != null;
        var File = Modrinth ? Data["files"]?.OfType<JObject>().OrderByDescending(Item => (bool?)Item["primary"] == true).FirstOrDefault() : Data;
        var Versions = Data[Modrinth ? "game_versions" : "gameVersions"]?.Values<string>().ToList() ?? [];
        var Url = Text(File?[Modrinth ? "url" : "downloadUrl"]);
        return new ResourceVersion
        {
            Platform = Modrinth ? ResourcePlatforms.Modrinth : ResourcePlatforms.CurseForge, ResourceType = Type, Id = Text(Data["id"]),
            ProjectId = Text(Data[Modrinth ? "project_id" : "modId"]), Display = Text(Data[Modrinth ? "name" : "displayName"]),
            Version = Text(Data[Modrinth ? "version_number" : "displayName"]),
            ReleaseType = Text(Data[Modrinth ? "version_type" : "releaseType"]) switch { "beta" or "2" => ReleaseTypes.Beta, "alpha" or "3" => ReleaseTypes.Alpha, _ => ReleaseTypes.Release },
            ReleaseDate = (DateTime?)Data[Modrinth ? "date_published" : "fileDate"] ?? default,
            GameVersions = Modrinth ? Versions : Versions.Where(Name => Name.StartsWith("1.")).ToList(),
            ModLoaders = (Modrinth ? Data["loaders"]?.Values<string>() ?? [] : Versions)
                .Select(Name => Enum.TryParse<ModLoaders>(Name, true, out var Loader) ? Loader : PCLCS.ModLoaders.None).Where(Loader => Loader != PCLCS.ModLoaders.None).ToList(),
            FileName = Text(File?[Modrinth ? "filename" : "fileName"]),
            Hash = Text(Modrinth ? File?["hashes"]?["sha1"] : Data["hashes"]?.FirstOrDefault(Item => (int?)Item["algo"] == 1)?["value"]),
            Size = (long?)File?[Modrinth ? "size" : "fileLength"] ?? 0,
            DownloadUrls = Url.Length > 0 ? [Url] : [],
            DownloadAvailable = Url.Length > 0
        };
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
