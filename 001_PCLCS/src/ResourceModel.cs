using Newtonsoft.Json.Linq;

namespace PCLCS;

public enum ResourceTypes { Mod, Modpack, ResourcePack, Shader, DataPack, World }

public enum ResourcePlatforms { CurseForge, Modrinth }

/// <summary>
/// A project on CurseForge or Modrinth, read from the platform's JSON.
/// </summary>
public class ResourceProjectModelData
{
    public ResourcePlatforms Platform { get; set; }
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string RawName { get; set; } = "";
    public string Description { get; set; } = "";
    public string LogoUrl { get; set; } = "";
    public string Website { get; set; } = "";
    public ResourceTypes Type { get; set; }
    public int DownloadCount { get; set; }
    public DateTime? LastUpdate { get; set; }
    public List<string> GameVersions { get; set; } = new();

    /// <summary>
    /// Reads a Modrinth project (it has a title) or a CurseForge mod, and puts it into the cache.
    /// </summary>
    private protected ResourceProjectModelData(JObject Data, ResourceProjectServices Services)
    {
        if (Data["title"] != null)
        {
            Platform = ResourcePlatforms.Modrinth;
            Id = (Data["id"] ?? Data["project_id"])?.ToString() ?? "";
            RawName = Data["title"]!.ToString();
            Description = Data["description"]?.ToString() ?? "";
            LogoUrl = Data["icon_url"]?.ToString() ?? "";
            Type = Data["project_type"]?.ToString() switch
            {
                "modpack" => ResourceTypes.Modpack, "resourcepack" => ResourceTypes.ResourcePack, "shader" => ResourceTypes.Shader, _ => ResourceTypes.Mod
            };
            DownloadCount = (int)Math.Min((long?)Data["downloads"] ?? 0, int.MaxValue);
            LastUpdate = (DateTime?)(Data["updated"] ?? Data["date_modified"]);
            GameVersions = (Data["game_versions"] ?? Data["versions"])?.Values<string>().ToList() ?? [];
        }
        else
        {
            Platform = ResourcePlatforms.CurseForge;
            Id = Data["id"]?.ToString() ?? "";
            RawName = Data["name"]?.ToString() ?? "";
            Description = Data["summary"]?.ToString() ?? "";
            LogoUrl = Data["logo"]?["url"]?.ToString() ?? "";
            Website = Data["links"]?["websiteUrl"]?.ToString() ?? "";
            Type = (int?)Data["classId"] switch
            {
                4471 => ResourceTypes.Modpack, 12 => ResourceTypes.ResourcePack, 6552 => ResourceTypes.Shader,
                6945 => ResourceTypes.DataPack, 17 => ResourceTypes.World, _ => ResourceTypes.Mod
            };
            DownloadCount = (int)Math.Min((long?)Data["downloadCount"] ?? 0, int.MaxValue);
            LastUpdate = (DateTime?)Data["dateModified"];
            GameVersions = Data["latestFilesIndexes"]?.Select(Item => Item["gameVersion"]?.ToString() ?? "").Distinct().ToList() ?? [];
        }
        Slug = Data["slug"]?.ToString() ?? "";
        if (Platform == ResourcePlatforms.Modrinth)
            Website = $"https://modrinth.com/{Data["project_type"] ?? "mod"}/{(Slug.Length > 0 ? Slug : Id)}";
        Services.StoreCache(this);
    }

    /// <summary>
    /// The same project: same platform and id, or the same slug.
    /// </summary>
    public bool IsLike(ResourceProjectModelData? Project) =>
        Project is not null && (Equals(Project) || Slug.Length > 0 && string.Equals(Slug, Project.Slug, StringComparison.OrdinalIgnoreCase));

    public override bool Equals(object? Obj) =>
        Obj is ResourceProjectModelData Other && Other.Platform == Platform && Other.Id == Id;

    public override int GetHashCode() => HashCode.Combine(Platform, Id);
}

internal static class ResourcePresentation
{
    /// <summary>
    /// Gives the logo address to show and the one to try when it fails.
    /// </summary>
    public static void ApplyLogo(ResourceProjectModelData Project, Action<string> SetSource, Action<string> SetFallback)
    {
        SetSource(Project.LogoUrl);
        SetFallback(null!);
    }
}
