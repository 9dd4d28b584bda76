/*
 * Lists, imports, exports, renames, deletes and updates the files in an instance's resource
 * folders, one folder per kind number from 0 to 5. Scans build entries through factories and icon
 * loaders that the caller passes in, and reuse cached entries while a file's size and write time
 * match. Every change first checks that its path lies under the root. Writes go through a hidden
 * stage folder under the root, and all of a transaction's moves are undone together if one fails.
 * Online checks hash each file, ask Modrinth first and CurseForge for the rest, and install
 * updates by downloading into a stage and verifying hashes before the swap.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>One file or folder of an instance's resource folder.</summary>
internal class InstanceResourceEntryData
{
    /// <summary>
    /// Detail is the line built by ScanCached: an optional "已禁用 · " prefix, the size for files,
    /// then a pack description when one is found.
    /// </summary>
    public string FullPath = "", Name = "", Detail = "";
    public bool IsFolder, Disabled;
    /// <summary>
    /// Index into the arrays of InstanceResourceKindRules, so it must lie in 0..5.
    /// </summary>
    public int Kind;
}

/// <summary>Earlier scans of a folder, reused while a file's size and time are unchanged.</summary>
internal class InstanceResourceScanCache<TEntry>
{
    /// <summary>
    /// Keyed by full path, ignoring case. A folder is stored with size 0, so for folders only the
    /// write time decides reuse.
    /// </summary>
    public readonly Dictionary<string, (long Size, DateTime LastWriteTime, TEntry Entry)> Entries = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Kinds are numbered as InstanceResourceKind.</summary>
internal static class InstanceResourceKindRules
{
    /// <summary>
    /// Parallel arrays: index i of Titles belongs to the folder at index i of Folders; a kind
    /// outside 0..5 throws IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] Titles = ["模组", "世界", "资源包", "光影包", "投影原理图", "截图"],
        Folders = ["mods", "saves", "resourcepacks", "shaderpacks", "schematics", "screenshots"];

    public static string Title(int Kind) => Titles[Kind];

    public static string FolderName(int Kind) => Folders[Kind];
}

internal static class InstanceResourcePaths
{
    /// <summary>
    /// The prefix is removed before GetFullPath resolves "." and "..", and the trailing separator
    /// is trimmed, so "C:\g\mods\" and "C:\g\mods" compare equal.
    /// </summary>
    public static string Normalize(string Value, Func<string, string> RemovePrefix) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(RemovePrefix(Value)));

    /// <summary>Throws when the file is not inside the root (or is the root itself, unless allowed).</summary>
    public static void EnsureWithin(string Root, string FileName, bool AllowRoot, Func<string, string> RemovePrefix)
    {
        var Parent = Normalize(Root, RemovePrefix);
        // Path.Combine returns FileName unchanged when it is rooted, so absolute paths are checked
        // the same way as relative ones.
        var Child = Normalize(Path.Combine(Parent, FileName), RemovePrefix);
        // The appended separator stops a sibling passing as a child: with root "C:\g\mods",
        // "C:\g\mods2\a.jar" fails, while "C:\g\mods\a.jar" passes.
        if (string.Equals(Parent, Child, StringComparison.OrdinalIgnoreCase) ? !AllowRoot
            : !Child.StartsWith(Parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException($"路径不在允许的文件夹内：{FileName}");
    }
}

internal static class InstanceResourceNameRules
{
    public static string SafeName(string Value)
    {
        // Adds the Windows-reserved characters to the platform's list, so a name is cleaned the
        // same way whatever set the platform reports.
        var Invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToHashSet();
        // Each bad or control character becomes '_', then outer whitespace and trailing dots are
        // cut: " a:b. " gives "a_b".
        var Name = new string(Value.Select(Ch => Invalid.Contains(Ch) || char.IsControl(Ch) ? '_' : Ch).ToArray()).Trim().TrimEnd('.');
        // A name that cleans down to nothing, such as "...", becomes "_", so callers never get an
        // empty file name.
        return Name.Length == 0 ? "_" : Name;
    }
}

internal static class InstanceResourcePackageRules
{
    /// <summary>Throws unless the file fits the kind; worlds and packs are archives holding their marker.</summary>
    public static void ValidatePackage(string FileName, int Kind)
    {
        var Name = Path.GetFileName(FileName);
        // Kind 1 skips the extension test, because AcceptFile accepts no file name for worlds.
        if (Kind != 1 && !InstanceResourceFileRules.AcceptFile(Kind, Name)) throw new InvalidDataException($"不支持的文件类型：{Name}");
        // Screenshots and schematics are checked by extension only; kinds 0 to 3 must also open as
        // a zip.
        if (Kind > 3) return;
        using var Zip = ZipFile.OpenRead(FileName);
        // For kind 0 the marker is empty, which every entry name contains, so a mod only needs to
        // open as a zip with at least one entry.
        var Marker = Kind switch { 1 => "/level.dat", 2 => "/pack.mcmeta", 3 => "/shaders/", _ => "" };
        // Prefixing "/" lets a root entry match: "level.dat" and "w/level.dat" both contain
        // "/level.dat", and "/shaders/" matches anything under a shaders folder.
        if (!Zip.Entries.Any(Item => ("/" + Item.FullName.Replace('\\', '/')).Contains(Marker, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException($"文件中没有 {Marker.Trim('/')}：{Name}");
    }
}

internal static class InstanceResourceFileRules
{
    public static bool AcceptFile(int Kind, string FileName)
    {
        var Name = FileName.ToLowerInvariant();
        // ".disabled" is 9 characters long, so "a.jar.disabled" is tested as "a.jar"; only mods
        // may carry the suffix.
        if (Kind == 0 && Name.EndsWith(".disabled")) Name = Name[..^9];
        // Worlds fall to the empty list, so no file is ever accepted as a world.
        string[] Extensions = Kind switch
        {
            0 => [".jar", ".zip", ".litemod"], 2 or 3 => [".zip"], 4 => [".litematic", ".schem", ".schematic", ".nbt"],
            5 => [".png", ".jpg", ".jpeg"], _ => []
        };
        return Extensions.Any(Name.EndsWith);
    }
}

internal static class InstanceResourceDetailsRules
{
    /// <summary>
    /// Each step divides by 1024 more: 1536 gives "1.5 KB", 1023 gives "1023 B", and 3221225472
    /// gives "3 GB". Interpolation uses the current culture's decimal separator.
    /// </summary>
    public static string FormatSize(long Size) =>
        Size < 1024 ? $"{Size} B" : Size < 1024 * 1024 ? $"{Size / 1024.0:0.#} KB"
        : Size < 1024L * 1024 * 1024 ? $"{Size / 1024.0 / 1024:0.#} MB" : $"{Size / 1024.0 / 1024 / 1024:0.##} GB";
}

internal static class InstanceResourceImages
{
    /// <summary>Decodes an image (WebP too) to the width, frozen so it may cross threads.</summary>
    public static BitmapSource? Decode(Stream Input, int Width)
    {
        // The whole input is buffered so that its header can be inspected and the same bytes
        // decoded from the start.
        var Data = new MemoryStream();
        Input.CopyTo(Data);
        var Bytes = Data.ToArray();
        BitmapSource Result;
        // A WebP file is a RIFF container whose bytes 8 to 11 hold "WEBP"; everything else goes to
        // WPF's own decoders.
        if (Bytes.Length > 12 && Encoding.ASCII.GetString(Bytes, 8, 4) == "WEBP")
        {
            Result = new Imazen.WebP.SimpleDecoder().DecodeFromBytes(Bytes, Bytes.Length);
            // The image is only scaled down: a 512 px wide image with Width 64 gives a scale of
            // 0.125, while a narrower image, or Width 0, keeps its size.
            var Scale = (double)Width / Result.PixelWidth;
            if (Scale is > 0 and < 1) Result = new TransformedBitmap(Result, new System.Windows.Media.ScaleTransform(Scale, Scale));
        }
        else
        {
            var Image = new BitmapImage();
            Image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image does not depend on Data
            // afterwards.
            Image.CacheOption = BitmapCacheOption.OnLoad;
            Image.DecodePixelWidth = Width;
            // CopyTo left the position at the end, so it is rewound before decoding.
            Data.Position = 0;
            Image.StreamSource = Data;
            Image.EndInit();
            Result = Image;
        }
        Result.Freeze();
        return Result;
    }
}

internal static class InstanceResourceEntryValidator
{
    /// <summary>
    /// Only the path is checked; the delegate decides whether the root itself counts as inside.
    /// </summary>
    public static void ValidateEntry(string Root, InstanceResourceEntryData Entry, Action<string, string> EnsureWithin) =>
        EnsureWithin(Root, Entry.FullPath);
}

internal static class InstanceResourceCatalog
{
    /// <summary>Skips hidden names (stages) and the world download folder.</summary>
    public static List<TEntry> ScanCached<TEntry>(string Root, string Folder, int Kind, CancellationToken Token,
        string WorldDownloadFolderName, Func<TEntry> Create, Action<TEntry, string, int> IconFromFile,
        Action<TEntry, Stream, int> IconFromStream, Func<string, string> OneLine, Func<string, string> RemovePrefix,
        InstanceResourceScanCache<TEntry>? Cache) where TEntry : InstanceResourceEntryData
    {
        // The scanned folder may be the root itself, unlike the targets of transactions.
        InstanceResourcePaths.EnsureWithin(Root, Folder, true, RemovePrefix);
        var Result = new List<TEntry>();
        // A missing folder yields an empty list rather than an error.
        if (!Directory.Exists(Folder)) return Result;
        foreach (var Item in new DirectoryInfo(Folder).EnumerateFileSystemInfos())
        {
            Token.ThrowIfCancellationRequested();
            var IsFolder = Item is DirectoryInfo;
            // Names starting with a dot are skipped, which hides stage folders. Folders are listed
            // only for worlds and packs; files for every kind except worlds, and only with an
            // accepted extension.
            if (Item.Name.StartsWith('.') || Item.Name == WorldDownloadFolderName ||
                (IsFolder ? Kind is not (1 or 2 or 3) : Kind == 1 || !InstanceResourceFileRules.AcceptFile(Kind, Item.Name))) continue;
            var Size = Item is FileInfo File ? File.Length : 0;
            var Time = Item.LastWriteTimeUtc;
            // A hit returns the same entry object as before, so anything set on it earlier, such
            // as a renamed path, carries over.
            if (Cache != null && Cache.Entries.TryGetValue(Item.FullName, out var Old) && Old.Size == Size && Old.LastWriteTime == Time)
            {
                Result.Add(Old.Entry);
                continue;
            }
            // Create lets the caller supply a subclass of the entry.
            var Entry = Create();
            (Entry.FullPath, Entry.Name, Entry.IsFolder, Entry.Kind) = (Item.FullName, Item.Name, IsFolder, Kind);
            Entry.Disabled = Kind == 0 && Item.Name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
            // A disabled 1536-byte mod gives "已禁用 · 1.5 KB"; a folder starts with "", so its
            // description is added without a separator.
            var Detail = (Entry.Disabled ? "已禁用 · " : "") + (IsFolder ? "" : InstanceResourceDetailsRules.FormatSize(Size));
            try
            {
                // Any failure while reading pack data or an icon is swallowed, so one broken file
                // still gets listed with the detail it had so far. World icons come from icon.png
                // inside the folder, and screenshots use the file itself.
                if (Kind is 2 or 3) ReadPackInfo(Entry, ref Detail, IconFromFile, IconFromStream, OneLine);
                else if (Kind is 1 or 5) IconFromFile(Entry, IsFolder ? Path.Combine(Item.FullName, "icon.png") : Item.FullName, 64);
            }
            catch (Exception) { }
            Entry.Detail = Detail;
            // The cache is updated only for entries built freshly, after Detail is final.
            if (Cache != null) Cache.Entries[Item.FullName] = (Size, Time, Entry);
            Result.Add(Entry);
        }
        // The result is sorted by name, ignoring case, whether or not its entries came from the
        // cache.
        return Result.OrderBy(Item => Item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Adds pack.mcmeta's description to the detail; pack.png is the icon.</summary>
    public static void ReadPackInfo<TEntry>(TEntry Entry, ref string Detail, Action<TEntry, string, int> IconFromFile,
        Action<TEntry, Stream, int> IconFromStream, Func<string, string> OneLine) where TEntry : InstanceResourceEntryData
    {
        string? Meta = null;
        if (Entry.IsFolder)
        {
            var MetaFile = Path.Combine(Entry.FullPath, "pack.mcmeta");
            if (File.Exists(MetaFile)) Meta = File.ReadAllText(MetaFile);
            // A missing icon file is not checked here; any failure goes up to the caller.
            IconFromFile(Entry, Path.Combine(Entry.FullPath, "pack.png"), 64);
        }
        else
        {
            using var Zip = ZipFile.OpenRead(Entry.FullPath);
            // Only entries at the archive root are found; GetEntry gives null when the name is
            // absent.
            using (var Input = Zip.GetEntry("pack.mcmeta")?.Open())
                if (Input != null) Meta = new StreamReader(Input).ReadToEnd();
            using var Icon = Zip.GetEntry("pack.png")?.Open();
            // Like LoadImage for a folder's icon: an icon that fails to decode is left out, the description stays.
            if (Icon != null) try { IconFromStream(Entry, Icon, 64); } catch (Exception) { }
        }
        if (Meta == null) return;
        // A malformed pack.mcmeta throws here, and ScanCached swallows that, leaving Detail as it
        // was.
        var Description = JObject.Parse(Meta)["pack"]?["description"];
        // A plain string is taken as is. A text component is flattened by joining every nested
        // "text": [{"text":"A"},{"text":"B"}] gives "AB".
        var Text = Description is JValue ? Description.ToString() : string.Concat(Description?.SelectTokens("$..text") ?? []);
        // " · " is added only when Detail already holds text.
        if (Text.Length > 0) Detail += (Detail.Length == 0 ? "" : " · ") + OneLine(Text);
    }

    public static T LoadImage<T>(string FileName, int Width, Func<Stream, int, T> Decode)
    {
        try
        {
            // A missing file or any decoding failure gives default, which is null for reference
            // types.
            if (!File.Exists(FileName)) return default!;
            using var Input = File.OpenRead(FileName);
            return Decode(Input, Width);
        }
        catch (Exception) { return default!; }
    }
}

/// <summary>Rename, import, export and delete in resource folders. New items are built in a stage (a hidden folder).</summary>
internal sealed class InstanceResourceTransactions(Func<string, string> RemovePrefix)
{
    /// <summary>
    /// Unlike the scan, transactions never accept the root itself as a target.
    /// </summary>
    private void Within(string Root, string FileName) => InstanceResourcePaths.EnsureWithin(Root, FileName, false, RemovePrefix);

    public void DeleteStage(string Root, string Stage)
    {
        // Checking first keeps the recursive delete inside the root.
        Within(Root, Stage);
        if (Directory.Exists(Stage)) Directory.Delete(Stage, true);
    }

    public void InStage(string Root, Func<string, IEnumerable<(string Staged, string Target, string? Replaced)>> Prepare)
    {
        // The name is ".PCLStage-" plus 8 hex characters of a new GUID. Its leading dot keeps it
        // out of scans, and it sits under the same root as the targets.
        var Stage = Directory.CreateDirectory(Path.Combine(Root, ".PCLStage-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        // The stage is always deleted, together with anything put aside in it. After a success the
        // replaced items are therefore gone; after a failure Apply has already moved them back.
        try { Apply(Root, Stage, Prepare(Stage)); }
        finally { DeleteStage(Root, Stage); }
    }

    /// <summary>Moves each staged item to its target (the one it replaces is put aside); a failure undoes all moves.</summary>
    public void Apply(string Root, string Stage, IEnumerable<(string Staged, string Target, string? Replaced)> Moves)
    {
        // Each move pushes its inverse, so the undo runs in reverse order.
        var Undo = new Stack<Action>();
        try
        {
            // Moves are enumerated lazily, so a lazy sequence runs its own checks between moves.
            foreach (var (Staged, Target, Replaced) in Moves)
            {
                Within(Root, Target);
                if (Replaced != null && Path.Exists(Replaced))
                {
                    Within(Root, Replaced);
                    // Undo.Count grows with every push, so each item put aside gets its own name.
                    var Aside = Path.Combine(Stage, ".old-" + Undo.Count);
                    Move(Replaced, Aside);
                    Undo.Push(() => Move(Aside, Replaced));
                }
                Move(Staged, Target);
                // Undoing moves the new item back into the stage, freeing the target before the
                // replaced item is restored to it.
                Undo.Push(() => Move(Target, Staged));
            }
        }
        catch
        {
            while (Undo.Count > 0)
                try { Undo.Pop()(); } catch (Exception) { }
            throw;
        }
    }

    private static void Move(string Source, string Target)
    {
        if (Directory.Exists(Source)) Directory.Move(Source, Target);
        else File.Move(Source, Target);
    }

    /// <summary>The name when it is free in the folder, else "name (2).ext", "name (3).ext"...</summary>
    private static string FreeName(string Folder, string Name)
    {
        var Result = Path.Combine(Folder, Name);
        // If "a.zip" is taken, this tries "a (2).zip", then "a (3).zip"; "README" becomes "README
        // (2)".
        for (var i = 2; Path.Exists(Result); i++)
            Result = Path.Combine(Folder, $"{Path.GetFileNameWithoutExtension(Name)} ({i}){Path.GetExtension(Name)}");
        return Result;
    }

    private string Place(string Root, string Folder, string Name, Action<string> Prepare)
    {
        InstanceResourcePaths.EnsureWithin(Root, Folder, true, RemovePrefix);
        var Target = "";
        // The free name is chosen inside the stage callback, after Prepare has built the item, and
        // the captured Target is returned.
        InStage(Root, Stage =>
        {
            var Staged = Path.Combine(Stage, "item");
            Prepare(Staged);
            // The name is cleaned and then made unique, so placing never overwrites an existing
            // item.
            Target = FreeName(Folder, InstanceResourceNameRules.SafeName(Name));
            return [(Staged, Target, null)];
        });
        return Target;
    }

    private static void CopyFolder(string Source, string Target, CancellationToken Token)
    {
        // Only files are enumerated; each file's parent folders are created before it is copied.
        foreach (var Item in Directory.EnumerateFiles(Source, "*", SearchOption.AllDirectories))
        {
            Token.ThrowIfCancellationRequested();
            var Destination = Path.Combine(Target, Path.GetRelativePath(Source, Item));
            Directory.CreateDirectory(Path.GetDirectoryName(Destination)!);
            File.Copy(Item, Destination);
        }
        // Creates Target even when Source holds no files.
        Directory.CreateDirectory(Target);
    }

    public string Rename(string Root, InstanceResourceEntryData Entry, string NewName)
    {
        Within(Root, Entry.FullPath);
        // SafeName removes separators, so the new name stays in the entry's own folder; the check
        // below still applies.
        var Target = Path.Combine(Path.GetDirectoryName(Entry.FullPath)!, InstanceResourceNameRules.SafeName(NewName));
        Within(Root, Target);
        // An existing item is never overwritten.
        if (Path.Exists(Target)) throw new IOException($"已存在同名文件：{Path.GetFileName(Target)}");
        Move(Entry.FullPath, Target);
        (Entry.FullPath, Entry.Name) = (Target, Path.GetFileName(Target));
        return Target;
    }

    public string ImportFile(string Root, string Folder, int Kind, string Source, CancellationToken Token)
    {
        // The source is checked before anything is copied into the stage.
        InstanceResourcePackageRules.ValidatePackage(Source, Kind);
        return Place(Root, Folder, Path.GetFileName(Source), Staged => File.Copy(Source, Staged));
    }

    /// <summary>From an archive or a folder; the folder that holds level.dat becomes the world.</summary>
    public string ImportWorld(string Root, string Source, string Name, CancellationToken Token) =>
        Place(Root, Root, Name, Staged =>
        {
            // The unpacked copy sits beside the staged path inside the stage, so it is deleted
            // with the stage.
            var Unpacked = Staged + "-unpacked";
            if (Directory.Exists(Source)) CopyFolder(Source, Unpacked, Token);
            else
            {
                InstanceResourcePackageRules.ValidatePackage(Source, 1);
                ZipFile.ExtractToDirectory(Source, Unpacked);
            }
            // The shortest path is the shallowest match: given "w/level.dat" and
            // "w/backup/level.dat", the world is "w". MinBy gives null when nothing matches, which
            // raises the error.
            var Level = Directory.EnumerateFiles(Unpacked, "level.dat", SearchOption.AllDirectories).MinBy(Item => Item.Length)
                ?? throw new InvalidDataException("没有找到存档的 level.dat");
            // Only the world folder becomes the staged item; the rest of the archive stays behind
            // and is deleted with the stage.
            Directory.Move(Path.GetDirectoryName(Level)!, Staged);
        });

    public string ImportFolder(string Root, string Folder, int Kind, string Source, string Name, CancellationToken Token) =>
        Place(Root, Folder, Name, Staged => CopyFolder(Source, Staged, Token));

    public void Export(string Root, InstanceResourceEntryData Entry, string Destination, CancellationToken Token)
    {
        Within(Root, Entry.FullPath);
        Token.ThrowIfCancellationRequested();
        // Neither File.Copy without overwrite nor CreateFromDirectory accepts an existing
        // destination, so it is removed first; deleting a missing file does nothing.
        File.Delete(Destination);
        if (Entry.IsFolder) ZipFile.CreateFromDirectory(Entry.FullPath, Destination);
        else File.Copy(Entry.FullPath, Destination);
    }

    public void ExportMany(string Root, IEnumerable<InstanceResourceEntryData> Items, string Folder, CancellationToken Token)
    {
        Directory.CreateDirectory(Folder);
        // Folders are exported as zips, so ".zip" is appended before a free name is picked.
        foreach (var Item in Items) Export(Root, Item, FreeName(Folder, Item.Name + (Item.IsFolder ? ".zip" : "")), Token);
    }

    /// <summary>Moves all items into a stage, then deletes it: a failure leaves every item where it was.</summary>
    public void DeleteMany(string Root, IEnumerable<InstanceResourceEntryData> Items, CancellationToken Token) =>
        InStage(Root, Stage =>
        {
            // ToList runs every path check before any move. The item indexes give unique names
            // inside the stage, and the moved items are deleted with the stage afterwards.
            var Moves = Items.Select((Item, Index) =>
            {
                Within(Root, Item.FullPath);
                return (Item.FullPath, Path.Combine(Stage, Index.ToString()), (string?)null);
            }).ToList();
            Token.ThrowIfCancellationRequested();
            return Moves;
        });
}

/// <summary>A project on one platform, as favourites and update matches identify it.</summary>
internal readonly record struct ResourceFavoriteIdentity(ResourcePlatforms Platform, string Id)
{
    public static bool TryCreate(ResourcePlatforms Platform, string? Id, out ResourceFavoriteIdentity Identity)
    {
        // A blank id gives default and false; otherwise the id is stored trimmed.
        Identity = string.IsNullOrWhiteSpace(Id) ? default : new(Platform, Id.Trim());
        return !string.IsNullOrWhiteSpace(Id);
    }
}

internal class InstanceResourceOnlineInfoData<TEntry, TVersion>
{
    public TEntry Entry;
    public JObject? ProjectMetadata;
    public ResourcePlatforms ProjectPlatform;
    public string? ProjectId;
    public TVersion? CurrentVersion, LatestVersion;
    /// <summary>
    /// Starts as true, so every update found is chosen until it is unticked.
    /// </summary>
    public bool Selected = true;
}

internal class InstanceResourceOnlineHost<TVersion, TNetFile>
{
    /// <summary>
    /// These delegates cover everything that depends on the caller's version and download types;
    /// ParseVersion receives the raw JSON and the kind.
    /// </summary>
    public Func<JObject, int, TVersion> ParseVersion;
    public Func<TVersion, bool> DownloadAvailable;
    public Func<TVersion, long> Size;
    public Func<TVersion, int> ReleaseType;
    public Func<TVersion, string> Hash, FileName, Version, Display;
    public Func<TVersion, List<string>> DownloadUrls;
    public Func<TVersion, DateTime> ReleaseDate;
    public Func<TVersion, string, string, TNetFile> ToNetFile;
    /// <summary>
    /// Takes a URL, a method and a body (null for GET); the lookups treat a reply of the wrong JSON
    /// shape as no match.
    /// </summary>
    public Func<string, HttpMethod, string?, JToken?> Request;
    public Func<string, uint> Fingerprint;
    public Action<List<TNetFile>, CancellationToken> Download;
    public Action<Exception, string> Warn;
}

/// <summary>Looks up an instance's resource files on the mod platforms and installs their updates.</summary>
internal sealed class InstanceResourceOnlineFiles<TEntry, TVersion, TNetFile, TInfo>(Func<string, string> RemovePrefix,
    InstanceResourceOnlineHost<TVersion, TNetFile> Host, Func<TInfo> CreateInfo)
    where TEntry : InstanceResourceEntryData
    where TInfo : InstanceResourceOnlineInfoData<TEntry, TVersion>
{
    /// <summary>Mods and resource packs can be matched online.</summary>
    public static bool Supported(int Kind) => Kind is 0 or 2;

    public static string FileHash(string FileName, bool Md5)
    {
        using var Input = File.OpenRead(FileName);
        // True selects MD5 (32 hex characters) and false SHA-1 (40); Install tells them apart by
        // length.
        return Convert.ToHexStringLower(Md5 ? MD5.HashData(Input) : SHA1.HashData(Input));
    }

    /// <summary>Every file gets an info; a match on Modrinth (SHA-1) or else CurseForge (fingerprint) fills it.</summary>
    public List<TInfo> Check(string Root, IEnumerable<TEntry> Items, int Kind, string GameVersion, CancellationToken Token,
        Func<string, HttpMethod, string?, JToken?>? Request, Func<string, uint>? Fingerprint)
    {
        // Null arguments fall back to the host's delegates, which lets callers pass their own.
        Request ??= Host.Request;
        var Hashes = new Dictionary<TEntry, string>();
        // Folders are skipped, so they get no info at all.
        foreach (var Item in Items.Where(Item => !Item.IsFolder))
        {
            Token.ThrowIfCancellationRequested();
            InstanceResourcePaths.EnsureWithin(Root, Item.FullPath, false, RemovePrefix);
            // Identical files give the same hash; Distinct sends it only once.
            Hashes[Item] = FileHash(Item.FullPath, false);
        }
        // Resource packs are looked up with the "minecraft" loader; for mods the loaders come from
        // the versions found.
        var Found = ResourcePlatformLookup.Modrinth(Hashes.Values.Distinct().ToList(), Kind == 2 ? ["minecraft"] : null, GameVersion, Request);
        // Only files that Modrinth did not find are fingerprinted for CurseForge.
        var Prints = Hashes.Where(Pair => !Found.ContainsKey(Pair.Value)).ToDictionary(Pair => Pair.Key, Pair => (Fingerprint ?? Host.Fingerprint)(Pair.Key.FullPath));
        Token.ThrowIfCancellationRequested();
        var FoundCurse = ResourcePlatformLookup.CurseForge(Prints.Values.Distinct().ToList(), GameVersion, Request);
        var Result = new List<TInfo>();
        foreach (var Item in Hashes.Keys)
        {
            var Info = CreateInfo();
            Info.Entry = Item;
            Result.Add(Info);
            var IsModrinth = Found.TryGetValue(Hashes[Item], out var Match);
            // A file found on neither platform keeps an empty info.
            if (!IsModrinth && !(Prints.TryGetValue(Item, out var Print) && FoundCurse.TryGetValue(Print, out Match))) continue;
            try
            {
                Info.ProjectPlatform = IsModrinth ? ResourcePlatforms.Modrinth : ResourcePlatforms.CurseForge;
                Info.ProjectId = Match.Current[IsModrinth ? "project_id" : "modId"]?.ToString();
                Info.ProjectMetadata = Match.Project;
                var Current = Info.CurrentVersion = Host.ParseVersion(Match.Current, Kind);
                var Latest = Match.Latest == null ? default : Host.ParseVersion(Match.Latest, Kind);
                // An update is offered only when it is downloadable, has a different hash and a
                // later release date; a re-upload of the same file is not.
                if (Latest != null && Host.DownloadAvailable(Latest) && Host.Hash(Latest) != Host.Hash(Current) && Host.ReleaseDate(Latest) > Host.ReleaseDate(Current))
                    Info.LatestVersion = Latest;
            }
            catch (Exception ex) { Host.Warn(ex, $"读取资源的在线信息失败：{Item.Name}"); }
        }
        return Result;
    }

    /// <summary>Downloads into a stage, checks hashes, then swaps all files at once; a failure keeps the old files.</summary>
    public void Install(string Root, IEnumerable<TInfo> Infos, int Kind, string GameVersion, CancellationToken Token,
        Action<List<TNetFile>, CancellationToken>? Download)
    {
        var Chosen = Infos.Where(Info => Info.Selected && Info.LatestVersion != null).ToList();
        if (Chosen.Count == 0) return;
        new InstanceResourceTransactions(RemovePrefix).InStage(Root, Stage =>
        {
            var Moves = new List<(string Staged, string Target, string? Replaced)>();
            var Files = new List<TNetFile>();
            foreach (var Info in Chosen)
            {
                // Keeps ".disabled", so a disabled mod stays disabled after its update.
                var Name = InstanceResourceNameRules.SafeName(Host.FileName(Info.LatestVersion!)) + (Info.Entry.Disabled ? ".disabled" : "");
                // Each download gets its own numbered folder, so two updates with the same file
                // name cannot collide.
                var Staged = Path.Combine(Directory.CreateDirectory(Path.Combine(Stage, Moves.Count.ToString())).FullName, Name);
                Files.Add(Host.ToNetFile(Info.LatestVersion!, Staged, GameVersion));
                // The new file goes beside the old one, and the old file is passed as Replaced so
                // it can be restored if a later step fails.
                Moves.Add((Staged, Path.Combine(Path.GetDirectoryName(Info.Entry.FullPath)!, Name), Info.Entry.FullPath));
            }
            (Download ?? Host.Download)(Files, Token);
            Token.ThrowIfCancellationRequested();
            // Chosen and Moves share one order, so index i pairs a version with its staged file.
            for (var i = 0; i < Chosen.Count; i++)
            {
                var Hash = Host.Hash(Chosen[i].LatestVersion!);
                // An empty hash skips the check. Otherwise a 32-character hash is compared as MD5
                // and any other length as SHA-1, ignoring case.
                if (!string.IsNullOrEmpty(Hash) && !Hash.Equals(FileHash(Moves[i].Staged, Hash.Length == 32), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"下载的文件校验失败：{Path.GetFileName(Moves[i].Staged)}");
            }
            // The moves go to Apply only after every file has passed.
            return Moves;
        });
    }
}

/// <summary>Finds files on the platforms: each match gives its version, the newest one, and the project.</summary>
internal static class ResourcePlatformLookup
{
    public const string ModrinthApi = "https://api.modrinth.com/v2/", CurseForgeApi = "https://api.curseforge.com/v1/";

    /// <summary>By SHA-1. With no loaders given, those of the found versions.</summary>
    public static Dictionary<string, (JObject Current, JObject? Latest, JObject? Project)> Modrinth(ICollection<string> Hashes,
        IEnumerable<string>? Loaders, string GameVersion, Func<string, HttpMethod, string?, JToken?> Request)
    {
        var Body = new JObject { ["hashes"] = new JArray(Hashes), ["algorithm"] = "sha1" };
        // With no hashes, no request is made; a reply that is not an object means nothing was
        // found.
        if (Hashes.Count == 0 || Request(ModrinthApi + "version_files", HttpMethod.Post, Body.ToString()) is not JObject Current) return [];
        // The reply maps each hash to its version; values that are not objects are dropped.
        var Versions = Current.Properties().Where(Item => Item.Value is JObject).ToDictionary(Item => Item.Name, Item => (JObject)Item.Value);
        // The same body, now with loaders and the game version, asks for the newest version of
        // each hash.
        Body["loaders"] = new JArray((Loaders ?? Versions.Values.SelectMany(Item => Item["loaders"]?.Values<string>() ?? [])).Distinct());
        Body["game_versions"] = new JArray(GameVersion);
        var Latest = Request(ModrinthApi + "version_files/update", HttpMethod.Post, Body.ToString()) as JObject ?? [];
        // The project ids go in as a compact JSON array, escaped for the query string.
        var Ids = new JArray(Versions.Values.Select(Item => Item["project_id"]?.ToString()).Distinct()).ToString(Newtonsoft.Json.Formatting.None);
        var Projects = (Request(ModrinthApi + "projects?ids=" + Uri.EscapeDataString(Ids), HttpMethod.Get, null) as JArray ?? [])
            .OfType<JObject>().ToDictionary(Item => Item["id"]?.ToString() ?? "");
        // Keys are the input hashes, so Check can look entries up by their own SHA-1.
        return Versions.ToDictionary(Pair => Pair.Key,
            Pair => (Pair.Value, Latest[Pair.Key] as JObject, Projects.GetValueOrDefault(Pair.Value["project_id"]?.ToString() ?? "")));
    }

    /// <summary>By fingerprint; the newest is the latest file listed for the game version.</summary>
    public static Dictionary<uint, (JObject Current, JObject? Latest, JObject? Project)> CurseForge(ICollection<uint> Prints,
        string GameVersion, Func<string, HttpMethod, string?, JToken?> Request)
    {
        var Result = new Dictionary<uint, (JObject, JObject?, JObject?)>();
        // With no fingerprints, no request is made; only exact matches carrying a file object are
        // kept.
        var Matches = (Prints.Count == 0 ? null : Request(CurseForgeApi + "fingerprints/432", HttpMethod.Post, new JObject { ["fingerprints"] = new JArray(Prints) }.ToString()))?
            ["data"]?["exactMatches"]?.OfType<JObject>().Where(Item => Item["file"] is JObject).ToList() ?? [];
        if (Matches.Count == 0) return Result;
        // Every matched project is fetched in one request and keyed by its id.
        var Projects = (Request(CurseForgeApi + "mods", HttpMethod.Post, new JObject { ["modIds"] = new JArray(Matches.Select(Item => Item["id"])) }.ToString())?["data"] as JArray ?? [])
            .OfType<JObject>().ToDictionary(Item => Item["id"]?.ToString() ?? "");
        foreach (var Item in Matches)
        {
            // The newest file is the one listed for exactly this game version with the latest
            // fileDate, or null when none is listed for it.
            var Latest = Item["latestFiles"]?.OfType<JObject>().Where(File => File["gameVersions"]?.Values<string>().Contains(GameVersion) == true)
                .MaxBy(File => (DateTime?)File["fileDate"]);
            // Keyed by the matched file's fingerprint, which is the value Check computed.
            Result[(uint)Item["file"]!["fileFingerprint"]!] = ((JObject)Item["file"]!, Latest, Projects.GetValueOrDefault(Item["id"]!.ToString()));
        }
        return Result;
    }
}
