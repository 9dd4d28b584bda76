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
    internal static ResourceVersion FromPlatformJson(JObject Data, ResourceTypes Type) => throw new NotImplementedException();

    /// <summary>
    /// 获取项目的全部文件版本，结果存入 ProjectFilesCache。
    /// </summary>
    internal static List<ResourceVersion> FromProjectId(string ProjectId, ResourcePlatforms Platform) => throw new NotImplementedException();

    /// <summary>
    /// The download of this version to FileName; the game version and loaders name the file when needed.
    /// </summary>
    internal ModNet.NetFile ToNetFile(string FileName, DownloadReason Reason, string GameVersion, ModLoaders Loaders = PCLCS.ModLoaders.None) =>
        throw new NotImplementedException();
}
