using Newtonsoft.Json.Linq;
using PCLCS;

namespace PCL;

/// <summary>A file version of a CurseForge or Modrinth project; loaded lists are kept in ProjectFilesCache.</summary>
internal class ResourceVersion
{
    public ResourceTypes ResourceType;
    public string Id = "", Display = "", Version = "", FileName = "", Hash = "";
    public long Size;
    public bool DownloadAvailable;
    public List<string> DownloadUrls = [], GameVersions = [];
    public List<ModLoaders> ModLoaders = [];
    public DateTime ReleaseDate;

    internal enum ReleaseTypes { Release, Beta, Alpha }

    internal enum DownloadReason { Update, Dependency }

    public ReleaseTypes ReleaseType;

    internal static Dictionary<string, List<ResourceVersion>> ProjectFilesCache = new();

    /// <summary>Modrinth 取主文件；CurseForge 的游戏版本列表中混有加载器名。</summary>
    internal static ResourceVersion FromPlatformJson(JObject Data, ResourceTypes Type)
    {
        static string Text(JToken? Token) => Token?.ToString() ?? "";
        var Modrinth = Data["project_id"] != null;
        var File = Modrinth ? Data["files"]?.OfType<JObject>().OrderByDescending(Item => (bool?)Item["primary"] == true).FirstOrDefault() : Data;
        var Versions = Data[Modrinth ? "game_versions" : "gameVersions"]?.Values<string>().ToList() ?? [];
        var Url = Text(File?[Modrinth ? "url" : "downloadUrl"]);
        return new ResourceVersion
        {
            ResourceType = Type, Id = Text(Data["id"]), Display = Text(Data[Modrinth ? "name" : "displayName"]),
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

    /// <summary>项目的全部文件版本，存入 ProjectFilesCache。</summary>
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

    internal ModNet.NetFile ToNetFile(string FileName, DownloadReason Reason, string GameVersion, ModLoaders Loaders = PCLCS.ModLoaders.None) =>
        new(DownloadUrls, FileName, new MeloongCore.FileChecker { ActualSize = Size > 0 ? Size : -1, Hash = Hash });
}
