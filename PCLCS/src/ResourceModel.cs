using Newtonsoft.Json.Linq;

namespace PCLCS;

public enum ResourceTypes { Mod, Modpack, ResourcePack, Shader, DataPack, World }

public enum ResourcePlatforms { CurseForge, Modrinth }

/// <summary>A project on CurseForge or Modrinth, read from the platform's JSON.</summary>
public class ResourceProjectModelData
{
    public ResourcePlatforms Platform;
    public string Id = "", Slug = "", RawName = "", LogoUrl = "";
    public ResourceTypes Type;

    /// <summary>Reads a Modrinth project (it has a title) or a CurseForge mod, and puts it into the cache.</summary>
    private protected ResourceProjectModelData(JObject Data, ResourceProjectServices Services)
    {
        static string Text(JToken? Token) => Token?.ToString() ?? "";
        var Modrinth = Data["title"] != null;
        Platform = Modrinth ? ResourcePlatforms.Modrinth : ResourcePlatforms.CurseForge;
        Id = Text(Data["id"] ?? Data["project_id"]);
        Slug = Text(Data["slug"]);
        RawName = Text(Data[Modrinth ? "title" : "name"]);
        LogoUrl = Text(Modrinth ? Data["icon_url"] : Data["logo"]?["url"]);
        Type = Text(Data[Modrinth ? "project_type" : "classId"]) switch
        {
            "modpack" or "4471" => ResourceTypes.Modpack, "resourcepack" or "12" => ResourceTypes.ResourcePack, "shader" or "6552" => ResourceTypes.Shader,
            "6945" => ResourceTypes.DataPack, "17" => ResourceTypes.World, _ => ResourceTypes.Mod
        };
        Services.StoreCache(this);
    }

    public bool IsLike(ResourceProjectModelData? Project) =>
        Project is not null && (Equals(Project) || Slug.Length > 0 && string.Equals(Slug, Project.Slug, StringComparison.OrdinalIgnoreCase));

    public override bool Equals(object? Obj) =>
        Obj is ResourceProjectModelData Other && Other.Platform == Platform && Other.Id == Id;

    public override int GetHashCode() => HashCode.Combine(Platform, Id);
}

internal static class ResourcePresentation
{
    /// <summary>Gives the logo address to show and the one to try when it fails.</summary>
    public static void ApplyLogo(ResourceProjectModelData Project, Action<string> SetSource, Action<string> SetFallback)
    {
        SetSource(Project.LogoUrl);
        SetFallback(null!);
    }
}
