/*
 * Updates an installed modpack in place from a Modrinth or CurseForge archive. ReadPackage turns
 * an archive into a package: a file list with hashes and URLs, with the override files extracted
 * into a stage folder. Plan compares the package with the installed origin record and with the
 * disk, producing changes of kind 0 add, 1 update, 2 delete or 3 keep. DownloadChanges and
 * PreserveModCollisions prepare the stage. Commit then applies the selected changes and a new
 * origin record through ApplyTransactionWithProgress. That method backs up every target and writes
 * an Applying journal before touching files, so Pending and Recover can undo an interrupted run.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// 整合包更新引擎的宿主：由调用方提供数据类型的工厂、文件写入、网络与下载。
/// </summary>
internal sealed class PackUpdateHost<TFile, TPackage, TChange, TPlan, TNetFile>
{
    /// <summary>
    /// Factories let the engine fill caller-defined subclasses of the data types.
    /// </summary>
    public Func<TFile> CreateFile;
    public Func<TPackage> CreatePackage;
    public Func<TChange> CreateChange;
    public Func<TPlan> CreatePlan;
    /// <summary>
    /// Called by Target with the root and the resolved path. The engine relies on it to reject
    /// anything outside the root.
    /// </summary>
    public Action<string, string> EnsureWithin;
    /// <summary>
    /// Used for journals and origin records.
    /// </summary>
    public Action<string, byte[]> AtomicWrite;
    public Func<string, HttpMethod, string, JToken> Request;
    public Func<JObject, ResourceTypes, object> ParseVersion;
    /// <summary>
    /// Receives the URLs, the destination path and the expected hash.
    /// </summary>
    public Func<string[], string, string, TNetFile> CreateDownload;
    public Action<List<TNetFile>, CancellationToken> Download;
    public Func<string> TempFolder;
    public Func<string, string> InstanceGameRoot;
    public Action<Exception, string> Warn;
}

/// <summary>
/// 整合包更新：读取压缩包、制定计划、下载、以日志事务应用、崩溃恢复。
/// </summary>
internal sealed class PackUpdateEngine<TFile, TPackage, TChange, TPlan, TNetFile>
    where TFile : PackUpdateFileData
    where TPackage : PackUpdatePackageData<TFile>
    where TChange : PackUpdateChangeData<TFile>
    where TPlan : PackUpdatePlanData<TPackage, TChange>
{
    private readonly PackUpdateHost<TFile, TPackage, TChange, TPlan, TNetFile> Host;

    public PackUpdateEngine(PackUpdateHost<TFile, TPackage, TChange, TPlan, TNetFile> host) => Host = host;

    /// <summary>
    /// Matched against the lowercased first path segment only.
    /// </summary>
    private static readonly string[] PrivateFolders = ["pcl", "versions", "libraries", "assets", "natives"];
    /// <summary>
    /// Personal files count only at the game root; the personal folders cover every path beneath
    /// them.
    /// </summary>
    private static readonly string[] PersonalFiles = ["options.txt", "optionsof.txt", "optionsshaders.txt", "servers.dat", "servers.dat_old"];
    private static readonly string[] PersonalFolders = ["saves", "screenshots", "logs", "crash-reports", "schematics", "backups"];

    /// <summary>规范的相对路径：以 / 分隔，拒绝根路径、盘符与 ..。</summary>
    public static string RelativePath(string value)
    {
        // Null becomes an empty string, which is then rejected below.
        var text = (value ?? "").Trim().Replace('\\', '/');
        // Refuses a leading slash, rooted paths and any colon, which rules out drive-relative
        // forms such as C:a.
        if (text.StartsWith('/') || Path.IsPathRooted(text) || text.Contains(':')) throw new ArgumentException($"不是相对路径：{value}");
        // Empty segments and . are dropped, so a//b/./c becomes a/b/c. A path that leaves no
        // parts, or contains .. anywhere (even a/../b), throws.
        var parts = text.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(part => part != ".").ToList();
        if (parts.Count == 0 || parts.Contains("..")) throw new ArgumentException($"无效的相对路径：{value}");
        return string.Join('/', parts);
    }

    /// <summary>文件的小写十六进制摘要；algorithm 为 sha1、sha256、sha512 或 md5。</summary>
    public static string Digest(string file, string algorithm, CancellationToken token)
    {
        // The algorithm name is uppercased to match names such as SHA1 and MD5. An unknown name
        // fails when the hash is created.
        using var hash = IncrementalHash.CreateHash(new HashAlgorithmName(algorithm.ToUpperInvariant()));
        using var stream = File.OpenRead(file);
        // Reads in 1 MiB blocks and checks for cancellation after every read.
        var buffer = new byte[1 << 20];
        int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, count);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// The algorithm is guessed from the hex length: 32 means md5, 40 sha1, 64 sha256, and any
    /// other length sha512.
    /// </summary>
    private static string AlgorithmOf(string hash) => hash.Length switch { 32 => "md5", 40 => "sha1", 64 => "sha256", _ => "sha512" };

    /// <summary>文件存在且摘要等于 expected；算法由摘要长度决定。</summary>
    public static bool Matches(string file, string expected, CancellationToken token) =>
        File.Exists(file) && expected != null && Digest(file, AlgorithmOf(expected.Trim()), token) == expected.Trim().ToLowerInvariant();

    /// <summary>长度与算法相符的十六进制摘要（小写），否则为 null。</summary>
    public static string ValidHash(string algorithm, string value)
    {
        var hash = value?.Trim().ToLowerInvariant();
        // Example: a 40-digit sha1 in any case comes back lowercased. A 39-digit value, a non-hex
        // character or an unknown algorithm returns null.
        return hash != null && hash.Length == algorithm switch { "md5" => 32, "sha1" => 40, "sha256" => 64, "sha512" => 128, _ => -1 } && hash.All(Uri.IsHexDigit) ? hash : null;
    }

    /// <summary>启动器与游戏本体的文件夹，整合包更新从不改动。</summary>
    public static bool IsPrivate(string relative) => PrivateFolders.Contains(RelativePath(relative).Split('/')[0].ToLowerInvariant());

    /// <summary>玩家自己的文件（选项、存档、截图等），更新时保留。</summary>
    public static bool IsPersonal(string relative)
    {
        // RelativePath validates first, so an invalid path throws rather than returning false.
        var parts = RelativePath(relative).ToLowerInvariant().Split('/');
        // Example: options.txt at the root is personal, but config/options.txt is not.
        // saves/World/level.dat is personal, because only the first segment is checked.
        return parts.Length == 1 ? PersonalFiles.Contains(parts[0]) : PersonalFolders.Contains(parts[0]);
    }

    public static JObject JsonEntry(ZipArchiveEntry entry)
    {
        // Reads the whole entry into memory; malformed JSON throws.
        using var reader = new StreamReader(entry.Open());
        return JObject.Parse(reader.ReadToEnd());
    }

    /// <summary>整合包来源记录：名称、版本、运行环境、来源与每个文件的摘要。</summary>
    public static JObject Manifest(TPackage package, JObject source) => new()
    {
        ["Name"] = package.Name,
        ["Version"] = package.Version,
        ["Minecraft"] = package.Minecraft,
        ["Format"] = package.Format.ToString(),
        ["Loaders"] = new JObject(package.Loaders.Select(pair => new JProperty(pair.Key.ToString(), pair.Value))),
        ["Source"] = source ?? package.Source,
        ["Files"] = new JObject(package.Files.Select(file => new JProperty(file.Relative, new JObject
        {
            ["Hash"] = file.Hash, ["Algorithm"] = file.HashAlgorithm, ["Override"] = file.Override, ["ProjectId"] = file.ProjectId, ["FileId"] = file.FileId
        })))
    };

    /// <summary>模组文件元数据中声明的模组 ID，由依赖检查的读取器读出；不含内嵌的模组。</summary>
    public static HashSet<string> ModIds(string file) =>
        PCL.ModDependencyInspector.ReadSingleArchive(file, null!).Mods.Where(mod => !mod.IsNested && !mod.IsMetadataOnly && mod.Id != "")
            .Select(mod => mod.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Overwrites the destination. It is the final step of copying to a side file and then moving
    /// it, so the copy itself never writes into the target.
    /// </summary>
    public static void ReplaceFrom(string source, string destination) => File.Move(source, destination, true);

    public string Target(string root, string relative)
    {
        // Validates the relative path, resolves it against the root, then lets the host verify the
        // result stays within the root.
        var path = Path.GetFullPath(Path.Combine(root, RelativePath(relative)));
        Host.EnsureWithin(root, path);
        return path;
    }

    /// <summary>个人文件或其所在的存档等文件夹已在本地存在。</summary>
    public bool PersonalAreaExists(string root, string relative)
    {
        // Paths that are not personal never count.
        if (!IsPersonal(relative)) return false;
        var parts = RelativePath(relative).Split('/');
        // For paths of three or more segments, the area is the first two; saves/World/level.dat
        // checks saves/World, so every file of an existing world is kept. Shorter paths, such as
        // options.txt or saves/a.txt, check themselves.
        var area = Target(root, parts.Length > 2 ? parts[0] + "/" + parts[1] : relative);
        return File.Exists(area) || Directory.Exists(area);
    }

    /// <summary>
    /// Unknown names map to None, and both readers skip them.
    /// </summary>
    private static ModLoaders LoaderOf(string name) => name.ToLowerInvariant() switch
    {
        "forge" => ModLoaders.Forge, "neoforge" => ModLoaders.NeoForge, "fabric" or "fabric-loader" => ModLoaders.Fabric, "quilt" or "quilt-loader" => ModLoaders.Quilt, _ => ModLoaders.None
    };

    /// <summary>
    /// Fills the package from a Modrinth index. The dependencies give the Minecraft and loader
    /// versions. Every file not marked unsupported on the client becomes a package file with its
    /// sha1, size and download URLs.
    /// </summary>
    private void ReadModrinth(TPackage package, JObject index)
    {
        package.Format = ResourcePlatforms.Modrinth;
        package.Name = (string)index["name"] ?? "";
        package.Version = (string)index["versionId"] ?? "";
        // A missing dependencies object yields no properties and leaves Minecraft unset.
        foreach (var dependency in (index["dependencies"] as JObject)?.Properties() ?? [])
        {
            if (dependency.Name == "minecraft") package.Minecraft = (string)dependency.Value;
            else if (LoaderOf(dependency.Name) is var loader && loader != ModLoaders.None) package.Loaders[loader] = (string)dependency.Value;
        }
        foreach (var item in index["files"] ?? new JArray())
        {
            // Only files marked unsupported on the client are skipped; files with no env block are
            // kept.
            if ((string)item["env"]?["client"] == "unsupported") continue;
            var file = Host.CreateFile();
            file.Relative = RelativePath((string)item["path"]);
            // Only sha1 is read, and a malformed value becomes null. Plan then treats an existing
            // file with that path as needing an update.
            file.Hash = ValidHash("sha1", (string)item["hashes"]?["sha1"]);
            file.Size = (long?)item["fileSize"] ?? 0;
            file.Urls = item["downloads"]?.Values<string>().ToList() ?? new();
            // For duplicate paths, the later entry wins.
            AddFile(package, file);
        }
    }

    /// <summary>
    /// Base address for the two POST lookups below.
    /// </summary>
    private const string CurseForgeApi = "https://api.curseforge.com/v1/";

    /// <summary>按文件 ID 向 CurseForge 查询下载信息，按项目类别决定所在文件夹。</summary>
    private void ReadCurseForge(TPackage package, JObject manifest, Func<string, HttpMethod, string, JToken> request, CancellationToken token)
    {
        package.Format = ResourcePlatforms.CurseForge;
        package.Name = (string)manifest["name"] ?? "";
        package.Version = (string)manifest["version"] ?? "";
        package.Minecraft = (string)manifest["minecraft"]?["version"] ?? "";
        // Loader ids are split at the first hyphen; forge-47.1.0 gives Forge with version 47.1.0.
        // Ids without a hyphen, or with an unknown prefix, are ignored.
        foreach (var loader in manifest["minecraft"]?["modLoaders"] ?? new JArray())
        {
            var id = (string)loader["id"] ?? "";
            var split = id.IndexOf('-');
            if (split > 0 && LoaderOf(id[..split]) is var kind && kind != ModLoaders.None) package.Loaders[kind] = id[(split + 1)..];
        }
        // A file counts as required unless required is explicitly false.
        var fileIds = (manifest["files"] ?? new JArray()).Where(item => (bool?)item["required"] != false).Select(item => (long)item["fileID"]).ToList();
        // No request is made when there are no files; the package then has only its overrides.
        if (fileIds.Count == 0) return;
        // The first call resolves file ids to file records; the second resolves their projects to
        // class ids.
        var files = request(CurseForgeApi + "mods/files", HttpMethod.Post, new JObject { ["fileIds"] = new JArray(fileIds) }.ToString())["data"];
        token.ThrowIfCancellationRequested();
        var modIds = files.Select(item => (long)item["modId"]).Distinct().ToList();
        var classes = request(CurseForgeApi + "mods", HttpMethod.Post, new JObject { ["modIds"] = new JArray(modIds) }.ToString())["data"]
            .ToDictionary(item => (long)item["id"], item => (int?)item["classId"] ?? 0);
        foreach (var item in files)
        {
            long id = (long)item["id"], project = (long)item["modId"];
            var name = (string)item["fileName"];
            var file = Host.CreateFile();
            // Class 12 goes to resourcepacks and 6552 to shaderpacks. Everything else, including
            // projects absent from the reply, goes to mods.
            file.Relative = RelativePath(classes.GetValueOrDefault(project) switch { 12 => "resourcepacks", 6552 => "shaderpacks", _ => "mods" } + "/" + name);
            file.ProjectId = project.ToString();
            file.FileId = id.ToString();
            file.Size = (long?)item["fileLength"] ?? 0;
            // The sha1 is taken from the hash entry whose algo is 1. If there is none, or it is
            // malformed, Hash stays null.
            file.Hash = ValidHash("sha1", (string)item["hashes"]?.FirstOrDefault(hash => (int?)hash["algo"] == 1)?["value"]);
            // Without a downloadUrl, a fallback address is built from the id split at the
            // thousands. Id 4567890 gives the path parts 4567 and 890, followed by the file name.
            file.Urls = [(string)item["downloadUrl"] ?? $"https://edge.forgecdn.net/files/{id / 1000}/{id % 1000}/{name}"];
            AddFile(package, file);
        }
    }

    /// <summary>
    /// 读取 Modrinth（modrinth.index.json）或 CurseForge（manifest.json）整合包；覆盖文件解压到 stage。
    /// request 为 null 时用宿主的 Request 查询 CurseForge 文件。
    /// </summary>
    public TPackage ReadPackage(string archivePath, string stage, CancellationToken token, Func<string, HttpMethod, string, JToken> request)
    {
        var package = Host.CreatePackage();
        package.Stage = stage;
        // The stage is created up front; extracted overrides land in it under their relative
        // paths.
        Directory.CreateDirectory(stage);
        using var zip = ZipFile.OpenRead(archivePath);
        List<string> overrides;
        // A Modrinth index takes precedence when an archive also has a manifest.json.
        if (zip.GetEntry("modrinth.index.json") is { } index)
        {
            ReadModrinth(package, JsonEntry(index));
            // client-overrides is read after overrides, so through AddFile its files replace
            // same-path files from overrides.
            overrides = ["overrides/", "client-overrides/"];
        }
        else
        {
            var manifest = JsonEntry(zip.GetEntry("manifest.json") ?? throw new InvalidDataException("不是可识别的整合包：缺少 modrinth.index.json 或 manifest.json"));
            ReadCurseForge(package, manifest, request ?? Host.Request, token);
            // The overrides folder comes from the manifest and defaults to overrides, normalised
            // to exactly one trailing slash.
            overrides = [((string)manifest["overrides"] ?? "overrides").Trim('/') + "/"];
        }
        foreach (var prefix in overrides)
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                var name = entry.FullName.Replace('\\', '/');
                // Prefix matching ignores case, and directory entries are skipped.
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || name.EndsWith('/')) continue;
                var file = Host.CreateFile();
                // Takes the path below the prefix; overrides/config/a.toml becomes config/a.toml.
                // An override replaces any remote file with the same path.
                file.Relative = RelativePath(name[prefix.Length..]);
                var local = Target(stage, file.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                entry.ExtractToFile(local, true);
                file.Override = true;
                file.Size = entry.Length;
                // The hash is computed from the extracted copy, so overrides always carry a sha1
                // that matches the stage.
                file.Hash = Digest(local, "sha1", token);
                AddFile(package, file);
            }
        return package;
    }

    /// <summary>加入文件；同一相对路径已有文件时由后加入的替换。</summary>
    public void AddFile(TPackage package, TFile file)
    {
        package.Files.RemoveAll(item => string.Equals(item.Relative, file.Relative, StringComparison.OrdinalIgnoreCase));
        package.Files.Add(file);
    }

    /// <summary>
    /// The origin record and the backups live under the version folder's PCL subfolder, not in the
    /// game root.
    /// </summary>
    private static string ManifestPath(string versionFolder) => Path.Combine(versionFolder, "PCL", "ModpackOrigin.json");
    private static string BackupRoot(string versionFolder) => Path.Combine(versionFolder, "PCL", "ModpackUpdateBackups");

    /// <summary>
    /// Returns null when there is no record; a corrupt record throws.
    /// </summary>
    public JObject ReadManifest(string versionFolder) =>
        File.Exists(ManifestPath(versionFolder)) ? JObject.Parse(File.ReadAllText(ManifestPath(versionFolder))) : null;

    /// <summary>来源记录；没有记录时从游戏文件夹中留下的 modrinth.index.json 推断，都没有时为 null。</summary>
    public JObject Detect(string versionFolder)
    {
        // A stored record always wins over the index fallback.
        var record = ReadManifest(versionFolder);
        if (record != null) return record;
        var index = Path.Combine(Host.InstanceGameRoot(versionFolder), "modrinth.index.json");
        if (!File.Exists(index)) return null;
        var package = Host.CreatePackage();
        ReadModrinth(package, JObject.Parse(File.ReadAllText(index)));
        // The fallback describes the pack as published in the index, not what is actually on disk.
        return Manifest(package, null);
    }

    private TFile Recorded(JObject files, string relative)
    {
        // Null when there is no baseline or the path is not in it.
        if (files?[relative] is not JObject item) return null;
        var file = Host.CreateFile();
        file.Relative = relative;
        file.Hash = (string)item["Hash"];
        // The algorithm defaults to sha1 when the record has none.
        file.HashAlgorithm = (string)item["Algorithm"] ?? "sha1";
        file.Override = (bool?)item["Override"] ?? false;
        file.ProjectId = (string)item["ProjectId"];
        file.FileId = (string)item["FileId"];
        return file;
    }

    /// <summary>
    /// Appends in call order, so a plan lists the new package's files first, then files only the
    /// baseline had.
    /// </summary>
    private void AddChange(TPlan plan, int kind, string relative, TFile old, TFile @new, string reason)
    {
        var change = Host.CreateChange();
        change.Kind = kind;
        change.Relative = relative;
        change.Old = old;
        change.New = @new;
        change.Reason = reason;
        plan.Changes.Add(change);
    }

    /// <summary>
    /// 从基线（旧整合包的来源记录，可为 null）到新整合包的计划：0 新增、1 更新、2 删除、3 保留。
    /// 与新包一致的文件不列出；个人文件与本地改过的旧包文件保留；不属于旧包的玩家文件不动。
    /// </summary>
    public TPlan Plan(string root, JObject baseline, TPackage package, CancellationToken token)
    {
        var plan = Host.CreatePlan();
        plan.Root = root;
        plan.Baseline = baseline;
        plan.Package = package;
        var recorded = baseline?["Files"] as JObject;
        // Paths of the new package, compared ignoring case, so the second pass skips them.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in package.Files)
        {
            token.ThrowIfCancellationRequested();
            seen.Add(file.Relative);
            // Files under private folders produce no change at all.
            if (IsPrivate(file.Relative)) continue;
            var target = Target(root, file.Relative);
            var old = Recorded(recorded, file.Relative);
            // Decision order: if a personal area already exists, the local copy is kept (3); a
            // missing file is added (0). A file whose new hash is unknown or differs is updated
            // (1), labelled as locally modified when it also differs from the baseline hash. A
            // matching file produces nothing.
            if (PersonalAreaExists(root, file.Relative)) AddChange(plan, 3, file.Relative, old, file, "个人文件，保留本地版本");
            else if (!File.Exists(target)) AddChange(plan, 0, file.Relative, old, file, "");
            else if (file.Hash == null || !Matches(target, file.Hash, token))
                AddChange(plan, 1, file.Relative, old, file, old?.Hash != null && !Matches(target, old.Hash, token) ? "本地文件已被修改" : "");
        }
        // The second pass covers files the old pack had and the new one lacks; files already gone
        // from disk need no change.
        foreach (var property in recorded?.Properties() ?? [])
        {
            token.ThrowIfCancellationRequested();
            var relative = RelativePath(property.Name);
            if (seen.Contains(relative) || IsPrivate(relative) || !File.Exists(Target(root, relative))) continue;
            var old = Recorded(recorded, property.Name);
            // Personal or locally edited leftovers are kept (3). Unmodified ones, and ones without
            // a recorded hash, are deleted (2).
            if (IsPersonal(relative)) AddChange(plan, 3, relative, old, null, "个人文件，保留");
            else if (old.Hash != null && !Matches(Target(root, relative), old.Hash, token)) AddChange(plan, 3, relative, old, null, "本地文件已被修改，保留");
            else AddChange(plan, 2, relative, old, null, "");
        }
        return plan;
    }

    /// <summary>下载计划中选中的远程文件到 stage/相对路径，并逐个校验摘要。</summary>
    public void DownloadChanges(TPlan plan, string stage, CancellationToken token, Action<List<TNetFile>, CancellationToken> download)
    {
        // Only selected additions and updates of remote files are fetched, since overrides are
        // already staged. A staged copy that already matches is skipped, so a rerun fetches only
        // what is still missing. Files without a hash are always fetched again.
        var files = plan.Changes.Where(change => change.Selected && change.Kind <= 1 && change.New is { Override: false })
            .Select(change => change.New).Where(file => !Matches(Target(stage, file.Relative), file.Hash, token)).ToList();
        if (files.Count == 0) return;
        (download ?? Host.Download)(files.Select(file => Host.CreateDownload(file.Urls.ToArray(), Target(stage, file.Relative), file.Hash)).ToList(), token);
        // Every fetched file is rechecked. It must exist and, when a hash is known, match it; a
        // file without a hash only needs to exist.
        foreach (var file in files)
            if (!File.Exists(Target(stage, file.Relative)) || file.Hash != null && !Matches(Target(stage, file.Relative), file.Hash, token))
                throw new InvalidDataException($"下载的文件校验失败：{file.Relative}");
    }

    /// <summary>
    /// 新增的模组与玩家自己放入的模组（不属于旧包也不属于新包）声明了相同的模组 ID 时，保留玩家的模组，不加入新的。
    /// 只检查已在暂存文件夹中的文件。
    /// </summary>
    public void PreserveModCollisions(TPlan plan, CancellationToken token)
    {
        // Only the top level of the game root's mods folder is scanned.
        var mods = Path.Combine(plan.Root, "mods");
        if (!Directory.Exists(mods)) return;
        // Jars named in the new package or the baseline are known; any other jar in mods counts as
        // the player's own.
        var known = new HashSet<string>(plan.Package.Files.Select(file => file.Relative), StringComparer.OrdinalIgnoreCase);
        foreach (var property in (plan.Baseline?["Files"] as JObject)?.Properties() ?? []) known.Add(RelativePath(property.Name));
        var own = new Dictionary<string, HashSet<string>>();
        foreach (var jar in Directory.EnumerateFiles(mods, "*.jar"))
        {
            // Matched by file name under mods/. Jars in subfolders are never enumerated.
            if (known.Contains("mods/" + Path.GetFileName(jar))) continue;
            // Unreadable jars are warned about and left out, so they cannot block a new mod.
            try { own[Path.GetFileName(jar)] = ModIds(jar); }
            catch (Exception ex) { Host.Warn(ex, $"无法读取模组信息：{jar}"); }
        }
        // Only selected additions under mods/ are checked; updates and removals are not.
        foreach (var change in plan.Changes.Where(change => change.Selected && change.Kind == 0 && change.Relative.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)))
        {
            token.ThrowIfCancellationRequested();
            var staged = Path.Combine(plan.Package.Stage, change.Relative);
            // An addition whose file is not yet in the package stage is skipped without a check.
            if (!File.Exists(staged)) continue;
            HashSet<string> ids;
            try { ids = ModIds(staged); }
            catch (Exception ex) { Host.Warn(ex, $"无法读取模组信息：{staged}"); continue; }
            // Any shared mod id counts, and the first own jar found is named in the reason. The
            // addition becomes kept and unselected, so Commit leaves it out.
            var same = own.FirstOrDefault(pair => pair.Value.Overlaps(ids)).Key;
            if (same == null) continue;
            change.Kind = 3;
            change.Selected = false;
            change.Reason = $"已有相同 ID 的模组：{same}";
        }
    }

    /// <summary>把计划中选中的变化、extraFiles（版本文件夹内相对路径 → 源文件）与新的来源记录作为一次事务应用。</summary>
    public string Commit(TPlan plan, string versionFolder, CancellationToken token, Dictionary<string, string> extraFiles, Action<int> beforeApply)
    {
        // Maps a path relative to the version folder to one relative to the game root. With the
        // version folder at versions/X inside the root, PCL/ModpackOrigin.json becomes
        // versions/X/PCL/ModpackOrigin.json. A version folder outside the root yields a path
        // starting with .., which RelativePath rejects.
        string InRoot(string relative) => RelativePath(Path.GetRelativePath(plan.Root, Path.Combine(versionFolder, relative)));
        var operations = new List<Tuple<string, string, string>>();
        foreach (var change in plan.Changes.Where(change => change.Selected))
            if (change.Kind <= 1) operations.Add(Tuple.Create(change.Relative, Path.Combine(plan.Package.Stage, change.Relative), change.New.Hash));
            else if (change.Kind == 2) operations.Add(Tuple.Create(change.Relative, (string)null, (string)null));
        foreach (var pair in extraFiles ?? []) operations.Add(Tuple.Create(InRoot(pair.Key), pair.Value, (string)null));
        // The new origin record is staged first, so it is verified, backed up and rolled back like
        // any other file.
        var record = Path.Combine(plan.Package.Stage, "PCL-ModpackOrigin.json");
        Host.AtomicWrite(record, Encoding.UTF8.GetBytes(Manifest(plan.Package, plan.Package.Source).ToString()));
        operations.Add(Tuple.Create(InRoot("PCL/ModpackOrigin.json"), record, (string)null));
        // A null box puts the journal and backups in the default backup folder.
        return ApplyTransaction(plan.Root, versionFolder, operations, token, beforeApply, null);
    }

    public string ApplyTransaction(string gameRoot, string versionFolder, List<Tuple<string, string, string>> operations, CancellationToken token, Action<int> beforeApply, string box) =>
        ApplyTransactionWithProgress(gameRoot, versionFolder, operations, token, null, beforeApply, box);

    /// <summary>
    /// 以日志事务改动游戏文件夹。每项操作为 (相对 gameRoot 的路径, 源文件完整路径或 null 表示删除, 源文件应有的摘要或 null)。
    /// 先校验源文件、备份将被改动的文件并写下日志（box 为 null 时放在版本文件夹的 PCL/ModpackUpdateBackups/事务 ID），
    /// 再调用 beforeApply(操作数) 并逐项应用。中途失败或取消时日志保持未完成，由 Pending 列出、Recover 还原；返回事务 ID。
    /// </summary>
    public string ApplyTransactionWithProgress(string gameRoot, string versionFolder, List<Tuple<string, string, string>> operations, CancellationToken token, Action<double> progress, Action<int> beforeApply, string box)
    {
        // Refuses to start while an earlier transaction is still Applying, so Recover must run
        // first.
        if (Pending(versionFolder).Count > 0) throw new InvalidOperationException("该实例有未完成的文件事务，请先恢复后再操作。");
        // Every path is validated and resolved before anything is touched; a bad path throws with
        // the disk unchanged.
        var items = operations.Select(item => (Relative: RelativePath(item.Item1), Target: Target(gameRoot, item.Item1), Source: item.Item2, Hash: item.Item3)).ToList();
        // Sources are checked up front. A missing or mismatched source aborts before any backup or
        // journal exists.
        foreach (var item in items)
        {
            token.ThrowIfCancellationRequested();
            if (item.Source != null && !File.Exists(item.Source)) throw new FileNotFoundException($"找不到要写入的文件：{item.Relative}", item.Source);
            if (item.Source != null && item.Hash != null && !Matches(item.Source, item.Hash, token)) throw new InvalidDataException($"文件校验失败：{item.Relative}");
        }
        // The id is the local timestamp (15 characters), a hyphen, and the first 6 hex digits of a
        // GUID, 22 characters in all. Ids therefore sort by time, with the random digits deciding
        // within the same second.
        var id = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..22];
        // Pending and Recover look only under the default backup root.
        var folder = box ?? Path.Combine(BackupRoot(versionFolder), id);
        var journal = new JObject { ["Id"] = id, ["GameRoot"] = gameRoot, ["State"] = "Applying", ["Operations"] = new JArray() };
        foreach (var item in items)
        {
            // Backup records whether the target existed. This tells Recover whether to restore a
            // copy or delete a file the transaction created.
            var backup = File.Exists(item.Target);
            if (backup)
            {
                var copy = Path.Combine(folder, "files", item.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(item.Target, copy, true);
            }
            ((JArray)journal["Operations"]).Add(new JObject { ["Relative"] = item.Relative, ["Backup"] = backup });
        }
        token.ThrowIfCancellationRequested();
        // Written with state Applying only after all backups exist. A crash before this point
        // leaves the game files untouched; a crash after it is undone by Recover.
        WriteJournal(folder, journal);
        // beforeApply receives the operation count just before the first file changes.
        beforeApply?.Invoke(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var item = items[i];
            // Deleting a file that is already missing does nothing.
            if (item.Source == null) { if (File.Exists(item.Target)) File.Delete(item.Target); }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Target));
                // Copies to a side file and then moves it over the target, so the target is
                // replaced by a single move rather than overwritten in place.
                File.Copy(item.Source, item.Target + ".PCLUpdating", true);
                ReplaceFrom(item.Target + ".PCLUpdating", item.Target);
            }
            // Reports the fraction of operations done; the third of four reports 0.75.
            progress?.Invoke((i + 1.0) / items.Count);
        }
        // Marked Done only after every operation succeeds. Any exception or cancellation leaves
        // the journal in Applying.
        journal["State"] = "Done";
        WriteJournal(folder, journal);
        return id;
    }

    private void WriteJournal(string folder, JObject journal)
    {
        // The folder is created here because a transaction with no backups has not created it yet.
        Directory.CreateDirectory(folder);
        Host.AtomicWrite(Path.Combine(folder, "journal.json"), Encoding.UTF8.GetBytes(journal.ToString()));
    }

    /// <summary>未完成的事务 ID，从旧到新。</summary>
    public List<string> Pending(string versionFolder)
    {
        var root = BackupRoot(versionFolder);
        if (!Directory.Exists(root)) return [];
        // Folders without a journal, or whose state is not Applying, are ignored. The ids are
        // sorted as strings, which puts timestamp-based ids in time order.
        return Directory.GetDirectories(root).Where(folder => File.Exists(Path.Combine(folder, "journal.json")) &&
            (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "journal.json")))["State"] == "Applying").Select(Path.GetFileName).Order().ToList();
    }

    /// <summary>把未完成的事务倒序还原：恢复备份，删除事务新建的文件。</summary>
    public void Recover(string versionFolder, string gameRoot)
    {
        // Newest first, so a file touched by several transactions ends with the oldest
        // transaction's backup.
        foreach (var id in Enumerable.Reverse(Pending(versionFolder)))
        {
            var folder = Path.Combine(BackupRoot(versionFolder), id);
            var journal = JObject.Parse(File.ReadAllText(Path.Combine(folder, "journal.json")));
            // An explicit gameRoot overrides the root stored in the journal.
            var root = gameRoot ?? (string)journal["GameRoot"];
            // Operations are undone in reverse order, and any leftover .PCLUpdating side file is
            // removed first.
            foreach (var item in journal["Operations"].Reverse())
            {
                var relative = (string)item["Relative"];
                var target = Target(root, relative);
                if (File.Exists(target + ".PCLUpdating")) File.Delete(target + ".PCLUpdating");
                // Restores the backup the same way ApplyTransactionWithProgress writes files; a
                // target that had no backup was created by the transaction and is deleted.
                if ((bool)item["Backup"])
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(folder, "files", relative), target + ".PCLUpdating", true);
                    ReplaceFrom(target + ".PCLUpdating", target);
                }
                else if (File.Exists(target)) File.Delete(target);
            }
            // RolledBack keeps the folder and its backups but takes the transaction out of
            // Pending.
            journal["State"] = "RolledBack";
            WriteJournal(folder, journal);
            // Reported through Warn with no exception.
            Host.Warn(null, $"已还原未完成的文件事务 {id}");
        }
    }

    /// <summary>读取整合包并把它记为该版本已安装的整合包。</summary>
    public void RecordInstalled(string archivePath, string versionFolder, JObject source)
    {
        // A fixed temporary stage is used and deleted afterwards, even when reading fails.
        var stage = Path.Combine(Host.TempFolder(), "ModpackRecord");
        try
        {
            // No cancellation token. CurseForge packs still query through the host's Request.
            var package = ReadPackage(archivePath, stage, default, null);
            Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath(versionFolder)));
            Host.AtomicWrite(ManifestPath(versionFolder), Encoding.UTF8.GetBytes(Manifest(package, source).ToString()));
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }

    private string DiskState(TPlan plan, string relative)
    {
        var file = new FileInfo(Target(plan.Root, relative));
        // Size and last-write ticks, or "" for a missing file; 1024 bytes gives 1024: followed by
        // the ticks. A content change that keeps both is not noticed.
        return file.Exists ? $"{file.Length}:{file.LastWriteTimeUtc.Ticks}" : "";
    }

    /// <summary>预览前记下计划的选择与磁盘状态，供 ReviewPreview 比对。</summary>
    public object SnapshotForPreview(TPlan plan) => plan.Changes.ToDictionary(change => change.Relative, change => DiskState(plan, change.Relative));

    /// <summary>检查用户在预览中的选择；返回警告文本，无问题时为 null。</summary>
    public string ReviewPreview(TPlan plan, object snapshot)
    {
        // The snapshot must come from SnapshotForPreview; any other type throws on this cast.
        var before = (Dictionary<string, string>)snapshot;
        // A file counts as changed when its size, write time or existence differs. Paths absent
        // from the snapshot are ignored.
        var changed = plan.Changes.Where(change => before.TryGetValue(change.Relative, out var state) && state != DiskState(plan, change.Relative)).Select(change => change.Relative).ToList();
        // At most ten paths are listed.
        if (changed.Count > 0) return "预览期间以下文件已在磁盘上变化，请确认后再更新：\n" + string.Join("\n", changed.Take(10));
        // Reached only when the disk is unchanged: warns when nothing other than kept items is
        // selected.
        if (!plan.Changes.Any(change => change.Selected && change.Kind != 3)) return "没有选择任何变化，更新只会刷新整合包记录。";
        return null;
    }
}

/// <summary>
/// Callbacks over the caller's loader type: creating it from a name and a file list, its lock
/// object, starting it, waiting with progress, cancelling it and setting progress.
/// </summary>
internal sealed class PackUpdateDownloadHost<TNetFile, TLoader, TProgress>
{
    public Func<string, List<TNetFile>, TLoader> CreateLoader;
    public Func<TLoader, object> LockState;
    public Action<TLoader> Cancel;
    public Action<TLoader> Start;
    public Action<TLoader, CancellationToken, TProgress, bool> Wait;
    public Action<TProgress, double> SetProgress;
}

/// <summary>
/// 通过下载加载器运行一批文件下载，可取消并汇报进度。
/// </summary>
internal sealed class PackUpdateDownloads<TNetFile, TLoader, TProgress>
{
    private readonly PackUpdateDownloadHost<TNetFile, TLoader, TProgress> Host;

    public PackUpdateDownloads(PackUpdateDownloadHost<TNetFile, TLoader, TProgress> host) => Host = host;

    /// <summary>在当前线程等待全部文件下载完成；取消时取消加载器，失败时抛出其错误。</summary>
    public void Run(List<TNetFile> files, CancellationToken token, TProgress progress)
    {
        // An empty batch returns without creating a loader.
        if (files.Count == 0) return;
        var loader = Host.CreateLoader("整合包文件下载", files);
        // Starts under the loader's lock after a last cancellation check, so an already cancelled
        // token never starts the loader.
        lock (Host.LockState(loader))
        {
            token.ThrowIfCancellationRequested();
            Host.Start(loader);
        }
        // Blocks this thread until the loader finishes. On cancellation the loader is cancelled
        // before the exception propagates; other exceptions propagate without cancelling.
        try { Host.Wait(loader, token, progress, false); }
        catch (OperationCanceledException) { Host.Cancel(loader); throw; }
        // Progress is set to 1 only after a successful wait.
        if (progress != null) Host.SetProgress(progress, 1);
    }
}
