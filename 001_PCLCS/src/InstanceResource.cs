using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// One file or folder of an instance's resource folder.
/// </summary>
internal class InstanceResourceEntryData
{
    public string FullPath = "";
    public string Name = "";
    public string Detail = "";
    public bool IsFolder;
    public long Size;
    public DateTime LastWriteTime;
}

/// <summary>
/// Earlier scans of a folder, reused while a file's size and time are unchanged.
/// </summary>
internal class InstanceResourceScanCache<TEntry>
{
    public readonly Dictionary<string, (long Size, DateTime LastWriteTime, TEntry Entry)> Entries = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Kinds are numbered as InstanceResourceKind: Mod, World, ResourcePack, ShaderPack, Schematic, Screenshot.
/// </summary>
internal static class InstanceResourceKindRules
{
    public static string Title(int Kind) => Kind switch
    {
        0 => "模组", 1 => "世界", 2 => "资源包", 3 => "光影包", 4 => "投影原理图", 5 => "截图",
        _ => throw new ArgumentOutOfRangeException(nameof(Kind))
    };

    public static string FolderName(int Kind) => Kind switch
    {
        0 => "mods", 1 => "saves", 2 => "resourcepacks", 3 => "shaderpacks", 4 => "schematics", 5 => "screenshots",
        _ => throw new ArgumentOutOfRangeException(nameof(Kind))
    };
}

internal static class InstanceResourcePaths
{
    public static string Normalize(string Value, Func<string, string> RemovePrefix) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(RemovePrefix(Value)));

    /// <summary>
    /// Throws when the file is not inside the root (or is the root itself, unless allowed).
    /// </summary>
    public static void EnsureWithin(string Root, string FileName, bool AllowRoot, Func<string, string> RemovePrefix)
    {
        var Parent = Normalize(Root, RemovePrefix);
        var Child = Normalize(Path.Combine(Parent, FileName), RemovePrefix);
        if (string.Equals(Parent, Child, StringComparison.OrdinalIgnoreCase) ? !AllowRoot
            : !Child.StartsWith(Parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException($"路径不在允许的文件夹内：{FileName}");
    }
}

internal static class InstanceResourceNameRules
{
    public static string SafeName(string Value)
    {
        var Invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        var Name = new string(Value.Select(Ch => Invalid.Contains(Ch) || char.IsControl(Ch) ? '_' : Ch).ToArray()).Trim().TrimEnd('.');
        return Name.Length == 0 ? "_" : Name;
    }
}

internal static class InstanceResourcePackageRules
{
    public static void ValidatePackage(string FileName, int Kind) => throw new NotImplementedException();
}

internal static class InstanceResourceFileRules
{
    public static bool AcceptFile(int Kind, string FileName) => throw new NotImplementedException();
}

internal static class InstanceResourceDetailsRules
{
    public static string FormatSize(long Size) =>
        Size < 1024 ? $"{Size} B" : Size < 1024 * 1024 ? $"{Size / 1024.0:0.#} KB"
        : Size < 1024L * 1024 * 1024 ? $"{Size / 1024.0 / 1024:0.#} MB" : $"{Size / 1024.0 / 1024 / 1024:0.##} GB";
}

internal static class InstanceResourceImages
{
    /// <summary>
    /// Decodes an image to the given width; the result is frozen so it may cross threads.
    /// </summary>
    public static BitmapSource? Decode(Stream Input, int Width) => throw new NotImplementedException();
}

internal static class InstanceResourceEntryValidator
{
    public static void ValidateEntry(string Root, InstanceResourceEntryData Entry, Action<string, string> EnsureWithin) =>
        EnsureWithin(Root, Entry.FullPath);
}

internal static class InstanceResourceCatalog
{
    public static List<TEntry> ScanCached<TEntry>(string Root, string Folder, int Kind, CancellationToken Token,
        string WorldDownloadFolderName, Func<TEntry> Create, Action<TEntry, string, int> IconFromFile,
        Action<TEntry, Stream, int> IconFromStream, Func<string, string> OneLine, Func<string, string> RemovePrefix,
        InstanceResourceScanCache<TEntry>? Cache) where TEntry : InstanceResourceEntryData => throw new NotImplementedException();

    public static void ReadPackInfo<TEntry>(TEntry Entry, ref string Detail, Action<TEntry, string, int> IconFromFile,
        Action<TEntry, Stream, int> IconFromStream, Func<string, string> OneLine) where TEntry : InstanceResourceEntryData =>
        throw new NotImplementedException();

    /// <summary>
    /// A missing or unreadable file gives default instead of an exception.
    /// </summary>
    public static T LoadImage<T>(string FileName, int Width, Func<Stream, int, T> Decode)
    {
        try
        {
            if (!File.Exists(FileName)) return default!;
            using var Input = File.OpenRead(FileName);
            return Decode(Input, Width);
        }
        catch (Exception)
        {
            return default!;
        }
    }
}

/// <summary>
/// Rename, import, export and delete inside an instance's resource folders.
/// </summary>
internal sealed class InstanceResourceTransactions
{
    private readonly Func<string, string> RemovePrefix;

    public InstanceResourceTransactions(Func<string, string> RemovePrefix) => this.RemovePrefix = RemovePrefix;

    public void DeleteStage(string Root, string Stage) => throw new NotImplementedException();

    public string Rename(string Root, InstanceResourceEntryData Entry, string NewName) => throw new NotImplementedException();

    public string ImportFile(string Root, string Folder, int Kind, string Source, CancellationToken Token) => throw new NotImplementedException();

    public string ImportWorld(string Root, string Source, string Name, CancellationToken Token) => throw new NotImplementedException();

    public string ImportFolder(string Root, string Folder, int Kind, string Source, string Name, CancellationToken Token) => throw new NotImplementedException();

    public void Export(string Root, InstanceResourceEntryData Entry, string Destination, CancellationToken Token) => throw new NotImplementedException();

    public void ExportMany(string Root, IEnumerable<InstanceResourceEntryData> Items, string Folder, CancellationToken Token) => throw new NotImplementedException();

    public void DeleteMany(string Root, IEnumerable<InstanceResourceEntryData> Items, CancellationToken Token) => throw new NotImplementedException();
}

/// <summary>
/// A project on one platform, as favourites and update matches identify it.
/// </summary>
internal readonly record struct ResourceFavoriteIdentity(ResourcePlatforms Platform, string Id)
{
    public static bool TryCreate(ResourcePlatforms Platform, string? Id, out ResourceFavoriteIdentity Identity)
    {
        Identity = string.IsNullOrWhiteSpace(Id) ? default : new ResourceFavoriteIdentity(Platform, Id.Trim());
        return !string.IsNullOrWhiteSpace(Id);
    }
}

/// <summary>
/// The online state of one local resource: its project and its current and newest versions.
/// </summary>
internal class InstanceResourceOnlineInfoData<TEntry, TVersion>
{
    public TEntry Entry;
    public JObject? ProjectMetadata;
    public ResourcePlatforms ProjectPlatform;
    public string? ProjectId;
    public TVersion? CurrentVersion;
    public TVersion? LatestVersion;
    public bool Selected = true;
}

internal class InstanceResourceOnlineHost<TVersion, TNetFile>
{
    public Func<JObject, int, TVersion> ParseVersion { get; set; }
    public Func<TVersion, bool> DownloadAvailable { get; set; }
    public Func<TVersion, long> Size { get; set; }
    public Func<TVersion, int> ReleaseType { get; set; }
    public Func<TVersion, string> Hash { get; set; }
    public Func<TVersion, string> FileName { get; set; }
    public Func<TVersion, string> Version { get; set; }
    public Func<TVersion, string> Display { get; set; }
    public Func<TVersion, List<string>> DownloadUrls { get; set; }
    public Func<TVersion, DateTime> ReleaseDate { get; set; }
    public Func<TVersion, string, string, TNetFile> ToNetFile { get; set; }
    public Func<string, HttpMethod, string?, JToken?> Request { get; set; }
    public Func<string, uint> Fingerprint { get; set; }
    public Action<List<TNetFile>, CancellationToken> Download { get; set; }
    public Action<Exception, string> Warn { get; set; }
}

/// <summary>
/// Looks up an instance's resource files on the mod platforms and installs their updates.
/// </summary>
internal sealed class InstanceResourceOnlineFiles<TEntry, TVersion, TNetFile, TInfo>
    where TEntry : InstanceResourceEntryData
    where TInfo : InstanceResourceOnlineInfoData<TEntry, TVersion>
{
    private readonly Func<string, string> RemovePrefix;
    private readonly InstanceResourceOnlineHost<TVersion, TNetFile> Host;
    private readonly Func<TInfo> CreateInfo;

    public InstanceResourceOnlineFiles(Func<string, string> RemovePrefix, InstanceResourceOnlineHost<TVersion, TNetFile> Host, Func<TInfo> CreateInfo)
    {
        this.RemovePrefix = RemovePrefix;
        this.Host = Host;
        this.CreateInfo = CreateInfo;
    }

    /// <summary>
    /// Mods and resource packs can be matched online.
    /// </summary>
    public static bool Supported(int Kind) => Kind is 0 or 2;

    public static string FileHash(string FileName, bool Md5)
    {
        using var Input = File.OpenRead(FileName);
        return Convert.ToHexStringLower(Md5 ? MD5.HashData(Input) : SHA1.HashData(Input));
    }

    public List<TInfo> Check(string Root, IEnumerable<TEntry> Items, int Kind, string GameVersion, CancellationToken Token,
        Func<string, HttpMethod, string?, JToken?>? Request, Func<string, uint>? Fingerprint) => throw new NotImplementedException();

    public void Install(string Root, IEnumerable<TInfo> Infos, int Kind, string GameVersion, CancellationToken Token,
        Action<List<TNetFile>, CancellationToken>? Download) => throw new NotImplementedException();
}
