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

    private protected ResourceProjectModelData(JObject Data, ResourceProjectServices Services) => throw new NotImplementedException();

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
    public static void ApplyLogo(ResourceProjectModelData Project, Action<string> SetSource, Action<string> SetFallback) =>
        throw new NotImplementedException();
}
