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

    /// <summary>Reads a Modrinth project (it has a title) or a CurseForge mod, and puts it into the cache.</summary>
    private protected ResourceProjectModelData(JObject Data, ResourceProjectServices Services)
    {
        static string Text(JToken? Token) => Token?.ToString() ?? "";
        var Modrinth = Data["title"] != null;
        Platform = Modrinth ? ResourcePlatforms.Modrinth : ResourcePlatforms.CurseForge;
        Id = Text(Data["id"] ?? Data["project_id"]);
        Slug = Text(Data["slug"]);
        RawName = Text(Data[Modrinth ? "title" : "name"]);
        Description = Text(Data[Modrinth ? "description" : "summary"]);
        LogoUrl = Text(Modrinth ? Data["icon_url"] : Data["logo"]?["url"]);
        Website = Modrinth ? $"https://modrinth.com/{Data["project_type"] ?? "mod"}/{(Slug.Length > 0 ? Slug : Id)}" : Text(Data["links"]?["websiteUrl"]);
        Type = Text(Data[Modrinth ? "project_type" : "classId"]) switch
        {
            "modpack" or "4471" => ResourceTypes.Modpack, "resourcepack" or "12" => ResourceTypes.ResourcePack, "shader" or "6552" => ResourceTypes.Shader,
            "6945" => ResourceTypes.DataPack, "17" => ResourceTypes.World, _ => ResourceTypes.Mod
        };
        DownloadCount = (int)Math.Min((long?)Data[Modrinth ? "downloads" : "downloadCount"] ?? 0, int.MaxValue);
        LastUpdate = (DateTime?)(Modrinth ? Data["updated"] ?? Data["date_modified"] : Data["dateModified"]);
        GameVersions = (Modrinth ? (Data["game_versions"] ?? Data["versions"])?.Values<string>() : Data["latestFilesIndexes"]?.Select(Item => Text(Item["gameVersion"])))
            ?.Distinct().ToList() ?? [];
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
