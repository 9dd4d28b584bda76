/*
 * Reads a version JSON into a McVersion. It finds the vanilla version from the name fields, sets
 * the snapshot and April Fools flags, and records each mod loader and its version by searching
 * library coordinates in the JSON text. ModLoaders is a flag set, so one version can carry several
 * loaders.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PCLCS;

[Flags]
public enum ModLoaders
{
    None = 0,
    Forge = 1,
    NeoForge = 2,
    Fabric = 4,
    Quilt = 8,
    OptiFine = 16,
    LiteLoader = 32,
    LabyMod = 64,
    Cleanroom = 128
}

/// <summary>1.20.1 → 20。</summary>
public sealed record McVanillaVersion(int Major);

public class McVersion
{
    public bool Reliable { get; set; }
    /// <summary>
    /// True once FromJson has recognised a name.
    /// </summary>
    public bool Valid => VanillaName != "Unknown";
    public string VanillaName { get; set; } = "Unknown";
    public McVanillaVersion Vanilla { get; set; } = new(0);
    public bool IsFool { get; set; }
    public bool IsSnapshot { get; set; }
    public ModLoaders ModLoaders { get; set; }
    public Dictionary<ModLoaders, string> ModLoaderVersions { get; set; } = [];
    public bool HasOptiFine => ModLoaders.HasFlag(ModLoaders.OptiFine);
    public bool OptiFineAsMod { get; set; }
    /// <summary>
    /// Null when no OptiFine version was recorded.
    /// </summary>
    public string? OptiFine => ModLoaderVersions.GetValueOrDefault(ModLoaders.OptiFine);

    public static McVersion FromJson(JObject? Json)
    {
        var Result = new McVersion();
        if (Json == null) return Result;
        string Text = Json.ToString(Newtonsoft.Json.Formatting.None);
        // The name is taken from clientVersion first, then inheritsFrom, then id.
        string? Name = (string?)Json["clientVersion"] ?? (string?)Json["inheritsFrom"] ?? (string?)Json["id"];
        var Match = Name == null ? null : Regex.Match(Name, @"^1\.(\d+)(\.\d+)?");
        if (Match is { Success: true })
        {
            // For example, 1.20.1 gives VanillaName 1.20.1 and Major 20, and 1.8 gives 1.8 and 8.
            Result.VanillaName = Match.Value;
            Result.Vanilla = new(int.Parse(Match.Groups[1].Value));
            Result.Reliable = true;
        }
        else if (Name != null && Regex.IsMatch(Name, @"^\d\dw\d\d[a-z]$"))
        {
            // Weekly snapshot names like 23w13a keep the whole name but leave Major at 0.
            Result.VanillaName = Name;
            Result.IsSnapshot = true;
            Result.Reliable = true;
        }
        // OR-ing keeps a flag already set by the snapshot pattern.
        Result.IsSnapshot |= (string?)Json["type"] == "snapshot" || Name?.Contains("-pre") == true || Name?.Contains("-rc") == true;
        Result.IsFool = (string?)Json["type"] == "fool" || Name is "20w14infinite" or "3D Shareware v1.34" or "22w13oneblockatatime" or "23w13a_or_b" or "24w14potato";
        // Each pattern is searched in the whole compact JSON text, so a match anywhere counts and
        // the first match supplies the version.
        foreach (var (Loader, Pattern) in new[]
        {
            (ModLoaders.NeoForge, @"net\.neoforged[:\.]neoforge:([^""\s]+)"),
            (ModLoaders.Forge, @"net\.minecraftforge:(?:forge|fmlloader):[0-9.]+-([0-9.]+)"),
            (ModLoaders.Fabric, @"net\.fabricmc:fabric-loader:([^""\s]+)"),
            (ModLoaders.Quilt, @"org\.quiltmc:quilt-loader:([^""\s]+)"),
            (ModLoaders.OptiFine, @"optifine:OptiFine:[0-9.]+_([^""\s]+)"),
            (ModLoaders.LiteLoader, @"com\.mumfrey:liteloader:([^""\s]+)"),
            (ModLoaders.Cleanroom, @"com\.cleanroommc:cleanroom:([^""\s]+)")
        })
        {
            // For example, net.minecraftforge:forge:1.20.1-47.2.0 records Forge with 47.2.0, and
            // optifine:OptiFine:1.20.1_HD_U_I6 records OptiFine with HD_U_I6.
            var Found = Regex.Match(Text, Pattern);
            if (!Found.Success) continue;
            Result.ModLoaders |= Loader;
            Result.ModLoaderVersions[Loader] = Found.Groups[1].Value;
        }
        return Result;
    }
}
