/*
 * Implements instance cloning: copying a version folder to a sibling under the same versions
 * folder, recording its source, grouping versions into clone trees from those records, and
 * migrating a clone's version files from its source. The engines do the file work inside a shared
 * gate lock and call back into the launcher through host objects made of delegates. The workflow
 * checks for conflicting activity, asks for confirmation, and wraps engine calls in work items
 * that the launcher runs with progress. The page controller drives the controls. Both grouping and
 * migration depend on the source record written at InstanceCloneOrigin.Name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// 克隆分组中的一个节点：一个版本目录和从它克隆出的子节点。
/// </summary>
internal class InstanceCloneGroupNodeData<TNode> where TNode : InstanceCloneGroupNodeData<TNode>
{
    /// <summary>
    /// Holds the folder as it was passed in; Key holds the normalized form used for every lookup
    /// and comparison.
    /// </summary>
    public string VersionFolder { get; set; } = "";
    public string Key { get; set; } = "";
    /// <summary>
    /// Set only by Build, when a readable, non-cyclic source record points at another visible
    /// folder; null for roots.
    /// </summary>
    public TNode? Parent { get; set; }
    public List<TNode> Children { get; } = [];
}

/// <summary>
/// 一次分组计算的结果：根节点和按版本目录索引的全部节点。
/// </summary>
internal class InstanceCloneGroupSetData<TNode> where TNode : InstanceCloneGroupNodeData<TNode>
{
    /// <summary>
    /// Nodes whose record was missing or invalid, pointed outside the visible set, or would have
    /// closed a loop.
    /// </summary>
    public List<TNode> Roots { get; } = [];
    /// <summary>
    /// Keys are already lowercased by Key, and the comparer also ignores case.
    /// </summary>
    public Dictionary<string, TNode> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// 根据各版本目录中的克隆来源记录计算克隆分组。
/// </summary>
internal sealed class InstanceCloneGroupsEngine<TNode, TSet>
    where TNode : InstanceCloneGroupNodeData<TNode>
    where TSet : InstanceCloneGroupSetData<TNode>
{
    /// <summary>
    /// Passed on to InstanceCloneOrigin.Read, so records are resolved with the same path rules the
    /// engine uses.
    /// </summary>
    private readonly Func<string, string> RemoveExtendedPrefix;
    private readonly Action<string> EnsureNoLinks;
    /// <summary>
    /// The factories let callers supply their own node and set subclasses.
    /// </summary>
    private readonly Func<TNode> NodeFactory;
    private readonly Func<TSet> SetFactory;

    public InstanceCloneGroupsEngine(Func<string, string> removeExtendedPrefix, Action<string> ensureNoLinks, Func<TNode> nodeFactory, Func<TSet> setFactory)
    {
        RemoveExtendedPrefix = removeExtendedPrefix;
        EnsureNoLinks = ensureNoLinks;
        NodeFactory = nodeFactory;
        SetFactory = setFactory;
    }

    /// <summary>
    /// Returns null for any folder that was not among the visible folders given to Build.
    /// </summary>
    public TNode? Find(TSet set, string versionFolder) => set.Nodes.GetValueOrDefault(Key(versionFolder));

    /// <summary>节点的键：去掉扩展前缀、末尾分隔符后的完整路径（不区分大小写）。</summary>
    public string Key(string versionFolder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(RemoveExtendedPrefix(versionFolder))).ToLowerInvariant();

    /// <summary>
    /// Works in two passes. First every visible folder gets a node, so a record can name any of
    /// them regardless of input order. Then each node reads its record and links to its parent.
    /// </summary>
    public TSet Build(IEnumerable<string> visibleFolders, CancellationToken token)
    {
        var set = SetFactory();
        foreach (var folder in visibleFolders)
        {
            token.ThrowIfCancellationRequested();
            var node = NodeFactory();
            node.VersionFolder = folder;
            node.Key = Key(folder);
            // TryAdd keeps the first folder when two inputs normalize to the same key, and later
            // duplicates are dropped without notice.
            set.Nodes.TryAdd(node.Key, node);
        }
        // A node linked earlier in this loop can become the parent of a later node, which is why
        // the loop check below walks the existing Parent chain.
        foreach (var node in set.Nodes.Values)
        {
            token.ThrowIfCancellationRequested();
            // Cancellation is rethrown; any other failure while reading or resolving the record
            // makes the node a root.
            TNode? parent;
            // 没有记录、记录无效或含链接的版本自成一组
            try { parent = Find(set, InstanceCloneOrigin.Read(node.VersionFolder, RemoveExtendedPrefix, EnsureNoLinks)); }
            catch (Exception ex) when (ex is not OperationCanceledException) { parent = null; }
            // 来源记录成环时，最后连上的一环断开
            for (var up = parent; up != null; up = up.Parent)
                if (up == node) { parent = null; break; }
            // Example: A records B and B records A. If A is handled first, B has no parent yet, so
            // A becomes B's child. When B is handled, the walk from A reaches A's parent, which is
            // B itself, so B becomes a root. A record naming its own folder also ends up as a root
            // here.
            if (parent == null) set.Roots.Add(node);
            else
            {
                node.Parent = parent;
                parent.Children.Add(node);
            }
        }
        return set;
    }

    /// <summary>
    /// Returns a pre-order list: the node, then each child's subtree in Children order. Recursion
    /// depth equals the depth of the clone chain.
    /// </summary>
    public List<TNode> Flatten(TNode node)
    {
        var result = new List<TNode> { node };
        foreach (var child in node.Children) result.AddRange(Flatten(child));
        return result;
    }

    /// <summary>
    /// Compares normalized keys, so differences in case, trailing separators or the extended prefix
    /// do not matter.
    /// </summary>
    public bool Contains(TNode node, string versionFolder) => Flatten(node).Any(item => item.Key == Key(versionFolder));
}

/// <summary>
/// 克隆版本目录中的来源记录：{"Source": 来源版本名}，来源与克隆在同一个 versions 目录下。
/// </summary>
internal static class InstanceCloneOrigin
{
    /// <summary>来源记录在克隆版本目录中的相对路径。</summary>
    public const string Name = "PCL/CloneOrigin.json";

    /// <summary>返回记录中的来源版本目录（以分隔符结尾）；记录缺失或无效时抛出异常。</summary>
    public static string Read(string cloneFolder, Func<string, string> removePrefix, Action<string> ensureNoLinks)
    {
        // Normalized without a trailing separator, so GetDirectoryName below returns the folder
        // that contains the clone.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(removePrefix(cloneFolder)));
        var file = Path.Combine(folder, Name);
        // The link check runs before the file is opened, so a record reached through a link is
        // refused.
        ensureNoLinks(file);
        // A missing file or malformed JSON throws here. A missing Source key gives null, which is
        // rejected below.
        var source = (string?)JObject.Parse(File.ReadAllText(file))["Source"];
        // Only a bare folder name is accepted. Any separator or colon, or a name made only of dots
        // such as "..", would let the record point outside the sibling folders.
        if (string.IsNullOrWhiteSpace(source) || source.IndexOfAny(['/', '\\', ':']) >= 0 || source.Trim('.').Length == 0)
            throw new InvalidDataException($"克隆来源记录无效：{file}");
        // Example: clone folder C:\game\versions\B with Source "A" gives C:\game\versions\A\ with
        // a trailing separator.
        return Path.Combine(Path.GetDirectoryName(folder)!, source) + Path.DirectorySeparatorChar;
    }
}

/// <summary>
/// 克隆时的用户选项。
/// </summary>
internal class InstanceCloneOptionsData
{
    /// <summary>
    /// Each flag matters only when the clone is isolated; otherwise CloneCore copies none of these
    /// items.
    /// </summary>
    public bool CopySaves { get; set; }
    public bool CopyScreenshots { get; set; }
    public bool CopyServers { get; set; }
}

/// <summary>
/// 一次克隆的结果。
/// </summary>
internal class InstanceCloneResultData
{
    public string VersionFolder { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Number of files copied, including any selected game data.
    /// </summary>
    public int FileCount { get; set; }
}

/// <summary>
/// 克隆迁移中的一项文件变更。
/// </summary>
internal class InstanceCloneMigrationChangeData
{
    /// <summary>
    /// Path relative to the clone folder, always named with the clone's name, for example the clone
    /// name followed by .json.
    /// </summary>
    public string RelativePath { get; set; } = "";
    /// <summary>add、replace 或 delete。</summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// Hex SHA-256 from Digest. It is empty on the side that has no such file: the source side for
    /// delete, the clone side for add.
    /// </summary>
    public string SourceDigest { get; set; } = "";
    public string TargetDigest { get; set; } = "";
}

/// <summary>
/// 克隆迁移计划。
/// </summary>
internal class InstanceCloneMigrationPlanData<TChange> where TChange : InstanceCloneMigrationChangeData
{
    public List<TChange> Changes { get; } = [];
    /// <summary>
    /// Both folders are normalized and end with a separator.
    /// </summary>
    public string CloneFolder { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    /// <summary>
    /// Root derived from the clone instance. ApplyMigration uses it for its checks and to make
    /// operation paths relative.
    /// </summary>
    public string GameRoot { get; set; } = "";
    /// <summary>
    /// Game version read from each side's own json; ApplyMigration and Migrate compare the two to
    /// decide whether to announce a change.
    /// </summary>
    public string OldMinecraft { get; set; } = "";
    public string NewMinecraft { get; set; } = "";
    /// <summary>第三方加载器版本只读，不能迁移。</summary>
    public bool ReadOnly { get; set; }
}

/// <summary>
/// 克隆引擎回调启动器的入口。
/// </summary>
internal sealed class InstanceCloneHost<TInstance>
{
    /// <summary>
    /// The engine never checks these delegates for null, so every one it calls must be set.
    /// </summary>
    public Func<string, string> RemoveExtendedPrefix { get; init; }
    public Func<string, string> RelativePath { get; init; }
    public Func<string, string> SafeName { get; init; }
    public Func<string, string> AddSlashSuffix { get; init; }
    public Action<string, string> EnsureWithin { get; init; }
    public Func<string, string, bool> SamePath { get; init; }
    /// <summary>
    /// Guard runs these checks, together with HasActiveGame and HasPending, in this order and
    /// reports the first that matches.
    /// </summary>
    public Func<bool> HasRunningGame { get; init; }
    public Func<bool> HasRunningSessions { get; init; }
    public Func<bool> LaunchLoading { get; init; }
    public Func<bool> WorldBackupBusy { get; init; }
    public Func<string, bool> HasActiveGame { get; init; }
    public Func<string, bool> HasPending { get; init; }
    public Func<TInstance, string> VersionPath { get; init; }
    public Func<TInstance, string> VanillaName { get; init; }
    public Func<TInstance, bool> IsFool { get; init; }
    public Func<TInstance, bool> IsSnapshot { get; init; }
    public Func<TInstance, bool> HasModLoaders { get; init; }
    public Func<TInstance, bool> ApiType { get; init; }
    public Func<int> IsolationMode { get; init; }
    /// <summary>
    /// Returns null when the version has no isolation setting of its own, which makes Isolated fall
    /// back to IsolationMode.
    /// </summary>
    public Func<string, bool?> OwnIsolation { get; init; }
    /// <summary>
    /// Called as (clone folder, game root, label, token); returns the restore point id that
    /// ApplyMigration passes back.
    /// </summary>
    public Func<string, string, string, CancellationToken, string> CaptureEnvironment { get; init; }
    /// <summary>
    /// Called as (game root, clone folder, operations, token, per-item callback). Each operation is
    /// (path from RelativePath, source file or null for delete, expected source digest).
    /// </summary>
    public Func<string, string, List<Tuple<string, string, string>>, CancellationToken, Action<int>?, string> ApplyTransaction { get; init; }
}

/// <summary>
/// 复制实例目录、记录来源，并预览和应用克隆迁移。
/// </summary>
internal sealed class InstanceCloneEngine<TInstance, TOptions, TResult, TChange, TPlan>
    where TOptions : InstanceCloneOptionsData
    where TResult : InstanceCloneResultData
    where TChange : InstanceCloneMigrationChangeData
    where TPlan : InstanceCloneMigrationPlanData<TChange>
{
    /// <summary>
    /// Clone, preview and apply all run inside this lock, so engines that share the object never
    /// touch files at the same time.
    /// </summary>
    private readonly object Gate;
    private readonly InstanceCloneHost<TInstance> Host;
    private readonly Func<TOptions> OptionsFactory;
    private readonly Func<TResult> ResultFactory;
    private readonly Func<TChange> ChangeFactory;
    private readonly Func<TPlan> PlanFactory;

    public InstanceCloneEngine(object gate, InstanceCloneHost<TInstance> host, Func<TOptions> optionsFactory, Func<TResult> resultFactory, Func<TChange> changeFactory, Func<TPlan> planFactory)
    {
        Gate = gate;
        Host = host;
        OptionsFactory = optionsFactory;
        ResultFactory = resultFactory;
        ChangeFactory = changeFactory;
        PlanFactory = planFactory;
    }

    /// <summary>版本目录里的游戏资料：只在选项要求时复制。</summary>
    private static readonly string[] GameData = ["saves", "screenshots", "servers.dat"];

    /// <summary>规范的完整路径，以分隔符结尾。</summary>
    public string NormalizeRoot(string value) => Host.AddSlashSuffix(Path.GetFullPath(Host.RemoveExtendedPrefix(value)));

    /// <summary>路径本身或其下任何一项是链接、重解析点时抛出异常；路径不存在时不做检查。</summary>
    public void EnsureNoLinks(string value)
    {
        var path = Path.TrimEndingDirectorySeparator(Host.RemoveExtendedPrefix(value));
        // Tries the path as a directory first and falls back to a file, so one call handles both.
        FileSystemInfo info = new DirectoryInfo(path);
        if (!info.Exists) info = new FileInfo(path);
        // If nothing exists and there is no link target, there is nothing to check. A dangling
        // link still has a LinkTarget, so it is checked and refused.
        if (!info.Exists && info.LinkTarget == null) return;
        // A real directory is walked recursively with AttributesToSkip set to 0, so hidden and
        // system entries, which enumeration skips by default, are checked too. A directory that is
        // itself a link is not entered; only the link is reported.
        var entries = info is DirectoryInfo folder && info.LinkTarget == null
            ? folder.EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).Prepend(info)
            : [info];
        foreach (var entry in entries)
            if (entry.LinkTarget != null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException($"不支持链接或重解析点：{entry.FullName}");
    }

    /// <summary>实例所在的游戏根目录（versions 的上一级）。</summary>
    public string GameRootForInstance(TInstance instance) => NormalizeRoot(Path.Combine(Host.VersionPath(instance), "..", ".."));

    /// <summary>文件内容的 SHA-256；文件夹则为其中各文件相对路径与摘要的 SHA-256。</summary>
    public string Digest(string address, CancellationToken token)
    {
        // Anything that is not an existing directory is hashed as a file, so a missing path throws
        // from OpenRead.
        var path = Host.RemoveExtendedPrefix(address);
        if (!Directory.Exists(path))
        {
            using var stream = File.OpenRead(path);
            // The async hash is waited on synchronously, so the token can still cancel a large
            // file partway through.
            return Convert.ToHexStringLower(SHA256.HashDataAsync(stream, token).AsTask().GetAwaiter().GetResult());
        }
        var text = new StringBuilder();
        // Paths are made relative, given forward slashes and sorted ordinally, so the same tree
        // always gives the same digest whatever the enumeration order.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(path, f).Replace('\\', '/')).Order(StringComparer.Ordinal))
            text.Append(file).Append('\n').Append(Digest(Path.Combine(path, file), token)).Append('\n');
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// Clones an instance without reporting fractional progress.
    /// </summary>
    public TResult CloneInstance(TInstance instance, string newName, TOptions options, CancellationToken token) =>
        CloneInstanceWithProgress(instance, newName, options, token, _ => { });

    /// <summary>
    /// Clones by folder without fractional progress; afterFileCopied still receives the running
    /// count of copied files.
    /// </summary>
    public TResult Clone(string versionFolder, string gameRoot, string newName, TOptions options, CancellationToken token, Action<int>? afterFileCopied) =>
        CloneWithProgress(versionFolder, gameRoot, newName, options, token, _ => { }, afterFileCopied);

    /// <summary>没有实例时按来源版本 json 判断版本类型。</summary>
    public TResult CloneWithProgress(string versionFolder, string gameRoot, string newName, TOptions options, CancellationToken token, Action<double> progress, Action<int>? afterFileCopied)
    {
        // The version name is the last folder segment, and its json is expected as <name>.json
        // inside the folder.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(NormalizeRoot(versionFolder)));
        var json = Path.Combine(versionFolder, name + ".json");
        var version = McVersion.FromJson(File.Exists(json) ? JObject.Parse(File.ReadAllText(json)) : null);
        // Loader presence and the snapshot or special-version flags from that json feed the same
        // isolation rule used for instances.
        return CloneCore(versionFolder, gameRoot, newName, options, token, progress, afterFileCopied,
            Isolated(versionFolder, version.ModLoaders != ModLoaders.None, version.IsSnapshot || version.IsFool));
    }

    /// <summary>
    /// The game root is derived from the instance path, and no per-file count callback is passed.
    /// </summary>
    public TResult CloneInstanceWithProgress(TInstance instance, string newName, TOptions options, CancellationToken token, Action<double> progress) =>
        CloneCore(Host.VersionPath(instance), GameRootForInstance(instance), newName, options, token, progress, null, Isolated(instance));

    /// <summary>实例是否隔离；McInstance.PathIndie 也按此判断。</summary>
    public bool Isolated(TInstance instance) =>
        Isolated(Host.VersionPath(instance), Host.HasModLoaders(instance) || Host.ApiType(instance), Host.IsSnapshot(instance) || Host.IsFool(instance));

    /// <summary>实例自己的隔离设置优先；没有时按版本隔离设置：0 关闭，1 隔离可安装 Mod 的版本，2 隔离非正式版，3 两者，其余隔离所有版本。</summary>
    private bool Isolated(string versionFolder, bool modded, bool unofficial) => Host.OwnIsolation(versionFolder) ?? Host.IsolationMode() switch
    {
        0 => false,
        1 => modded,
        2 => unofficial,
        3 => modded || unofficial,
        _ => true
    };

    /// <summary>有游戏、快速游玩、启动、存档备份或未完成的整合包更新时拒绝。</summary>
    private void Guard(string versionFolder, string gameRoot)
    {
        // The first matching condition supplies the reason. The active-game check covers both the
        // game root and the version folder.
        var reason = Host.HasRunningGame() ? "游戏正在运行" : Host.HasRunningSessions() ? "快速游玩正在运行" : Host.LaunchLoading() ? "游戏正在启动"
            : Host.WorldBackupBusy() ? "存档备份正在进行" : Host.HasActiveGame(gameRoot) || Host.HasActiveGame(versionFolder) ? "该文件夹中的游戏正在运行"
            : Host.HasPending(versionFolder) ? "该实例有未完成的整合包更新" : null;
        if (reason != null) throw new InvalidOperationException(reason + "，请稍后再试");
    }

    /// <summary>
    /// 把版本目录复制为同一 versions 目录下的新版本，以新名称命名版本文件并逐个校验，再写入来源记录。
    /// 克隆会隔离时，选中的存档、截图和服务器列表从来源自己的资料（没有时用顶层资料）复制进克隆目录；不隔离时它们本就共用。
    /// </summary>
    private TResult CloneCore(string versionFolder, string gameRoot, string newName, TOptions options, CancellationToken token, Action<double> progress, Action<int>? afterFileCopied, bool isolated)
    {
        lock (Gate)
        {
            // The clone always goes into gameRoot's versions folder under newName.
            var root = NormalizeRoot(gameRoot);
            var source = NormalizeRoot(versionFolder);
            var sourceName = Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
            var versions = Path.Combine(root, "versions");
            // The name must be non-blank and left unchanged by SafeName, so a name that SafeName
            // would alter is rejected rather than changed silently.
            if (string.IsNullOrWhiteSpace(newName) || Host.SafeName(newName) != newName) throw new ArgumentException($"版本名称不可用：{newName}");
            Host.EnsureWithin(versions, newName);
            var target = NormalizeRoot(Path.Combine(versions, newName));
            // Any existing file or folder with that name stops the clone before anything is
            // written.
            if (Path.Exists(Path.TrimEndingDirectorySeparator(target))) throw new IOException($"版本 {newName} 已存在");
            // These checks run after the name checks and before any files are listed, all inside
            // the gate lock.
            Guard(source, root);
            // The whole source tree is checked, so a link anywhere inside it refuses the clone.
            EnsureNoLinks(source);
            // Game data at the top level of the target layout, matched by first path segment
            // ignoring case, is always dropped from this list and only added back below.
            var copies = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Select(file =>
            {
                var relative = Path.GetRelativePath(source, file);
                // Only top-level files that start with the source name and a dot are renamed. With
                // source A and new name B, A.json becomes B.json and A.jar becomes B.jar, while
                // mods/A.cfg keeps its name.
                if (Path.GetFileName(relative) == relative && relative.StartsWith(sourceName + ".", StringComparison.Ordinal)) relative = newName + relative[sourceName.Length..];
                return (From: file, To: Path.Combine(target, relative));
            }).Where(item => !GameData.Contains(Path.GetRelativePath(target, item.To).Split(Path.DirectorySeparatorChar)[0], StringComparer.OrdinalIgnoreCase)).ToList();
            // For an isolated clone, each wanted item comes from the source folder, or from the
            // game root when the source lacks it. A clone that is not isolated gets none of these
            // items.
            if (isolated)
                foreach (var (item, wanted) in new[] { ("saves", options.CopySaves), ("screenshots", options.CopyScreenshots), ("servers.dat", options.CopyServers) })
                {
                    if (!wanted) continue;
                    var from = Path.Combine(source, item);
                    if (!Path.Exists(from)) from = Path.Combine(root, item);
                    // Also called when the item does not exist; EnsureNoLinks then returns
                    // quietly, and nothing is added.
                    EnsureNoLinks(from);
                    // Each item is handled as a file or a directory, whichever it turns out to be.
                    if (File.Exists(from)) copies.Add((from, Path.Combine(target, item)));
                    else if (Directory.Exists(from))
                        copies.AddRange(Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Select(file => (file, Path.Combine(target, item, Path.GetRelativePath(from, file)))));
                }
            try
            {
                // Created before the loop, so an empty copy list still produces the folder and the
                // record.
                Directory.CreateDirectory(target);
                for (var i = 0; i < copies.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    Directory.CreateDirectory(Path.GetDirectoryName(copies[i].To)!);
                    // File.Copy without overwrite throws if the destination already exists.
                    File.Copy(copies[i].From, copies[i].To);
                    // Each copy is verified by comparing the digests of both files; a mismatch
                    // aborts the whole clone.
                    if (Digest(copies[i].From, token) != Digest(copies[i].To, token)) throw new IOException($"复制后校验失败：{copies[i].From}");
                    afterFileCopied?.Invoke(i + 1);
                    // Example: with 4 files, progress reports 0.25, 0.5, 0.75 and 1.0. With no
                    // files the loop is skipped and only the final 1 below is sent.
                    progress((i + 1.0) / copies.Count);
                }
                Directory.CreateDirectory(Path.Combine(target, "PCL"));
                // The record stores only the source folder name. It is written after every copy
                // succeeds, so a partial clone never carries one.
                File.WriteAllText(Path.Combine(target, InstanceCloneOrigin.Name), new JObject { ["Source"] = sourceName }.ToString());
            }
            catch
            {
                // Any failure, including cancellation, removes the target folder and rethrows. The
                // existence check above means this only removes what this call created.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                throw;
            }
            progress(1);
            var result = ResultFactory();
            result.VersionFolder = target;
            result.Name = newName;
            result.FileCount = copies.Count;
            return result;
        }
    }

    /// <summary>克隆记录的来源版本目录；记录缺失、无效、指向自身或来源已不存在时抛出异常。</summary>
    public string SourceVersionFolder(string cloneFolder)
    {
        // Reads and validates the record, applying the engine's link check to the record file.
        var source = InstanceCloneOrigin.Read(cloneFolder, Host.RemoveExtendedPrefix, EnsureNoLinks);
        // A record that points back at the clone, or at a folder that no longer exists, is
        // refused.
        if (Host.SamePath(source, cloneFolder) || !Directory.Exists(source)) throw new InvalidDataException($"克隆来源不可用：{source}");
        return source;
    }

    /// <summary>
    /// 比较克隆与来源的版本文件（以各自名称命名的 json、jar 等）：来源有而克隆没有或内容不同的导入，克隆独有的删除。
    /// 任一方装有第三方加载器时计划只读。
    /// </summary>
    public TPlan PreviewMigration(string cloneFolder, string sourceGameRoot, CancellationToken token)
    {
        lock (Gate)
        {
            var plan = PlanFactory();
            // The clone is normalized before its record is resolved, so the source folder also
            // ends with a separator.
            plan.CloneFolder = NormalizeRoot(cloneFolder);
            plan.SourceFolder = SourceVersionFolder(plan.CloneFolder);
            plan.GameRoot = NormalizeRoot(sourceGameRoot);
            var cloneName = Path.GetFileName(Path.TrimEndingDirectorySeparator(plan.CloneFolder));
            var sourceName = Path.GetFileName(Path.TrimEndingDirectorySeparator(plan.SourceFolder));
            // A missing json is passed to FromJson as null.
            McVersion Read(string folder, string name) =>
                McVersion.FromJson(File.Exists(Path.Combine(folder, name + ".json")) ? JObject.Parse(File.ReadAllText(Path.Combine(folder, name + ".json"))) : null);
            var (before, after) = (Read(plan.CloneFolder, cloneName), Read(plan.SourceFolder, sourceName));
            plan.OldMinecraft = before.VanillaName;
            plan.NewMinecraft = after.VanillaName;
            // A loader on either side makes the plan read-only, but the change list is still built
            // so it can be shown.
            plan.ReadOnly = before.ModLoaders != ModLoaders.None || after.ModLoaders != ModLoaders.None;
            // Returns suffixes, not names, from top-level files only. For name A and files A.json,
            // A.jar and A-old.txt, it yields .json and .jar.
            List<string> Files(string folder, string name) =>
                Directory.EnumerateFiles(folder).Select(Path.GetFileName).Where(file => file!.StartsWith(name + ".", StringComparison.Ordinal)).Select(file => file![name.Length..]).ToList();
            var cloneFiles = Files(plan.CloneFolder, cloneName);
            // Every change path uses the clone's name, whichever side the file came from.
            void Add(string kind, string suffix, string sourceDigest, string targetDigest)
            {
                var change = ChangeFactory();
                (change.RelativePath, change.Kind, change.SourceDigest, change.TargetDigest) = (cloneName + suffix, kind, sourceDigest, targetDigest);
                plan.Changes.Add(change);
            }
            // Example: source A has .json and .jar, and clone B has .json and .log. If the two
            // .json digests differ, that becomes a replace; .jar is added; and .log, still left in
            // cloneFiles, is deleted below.
            foreach (var suffix in Files(plan.SourceFolder, sourceName))
            {
                token.ThrowIfCancellationRequested();
                var sourceDigest = Digest(Path.Combine(plan.SourceFolder, sourceName + suffix), token);
                // Remove both tests membership and takes the suffix out of cloneFiles, so only
                // clone-only suffixes are left for the delete pass. An empty target digest marks
                // an add.
                var targetDigest = cloneFiles.Remove(suffix) ? Digest(Path.Combine(plan.CloneFolder, cloneName + suffix), token) : "";
                // Identical digests produce no change.
                if (sourceDigest != targetDigest) Add(targetDigest == "" ? "add" : "replace", suffix, sourceDigest, targetDigest);
            }
            foreach (var suffix in cloneFiles) Add("delete", suffix, "", Digest(Path.Combine(plan.CloneFolder, cloneName + suffix), token));
            return plan;
        }
    }

    /// <summary>
    /// 先建立还原点（captureBefore，没有时由宿主记录环境），Minecraft 版本变化时通知，再以一次事务应用计划；返回还原点编号。
    /// 来源记录不在计划内，迁移后仍是克隆。
    /// </summary>
    public string ApplyMigration(TPlan plan, CancellationToken token, Func<string>? captureBefore, Action<string, string>? beforeMinecraftChange, Action<int>? beforeApply)
    {
        lock (Gate)
        {
            // Checked again because the plan can come from any caller; a read-only plan is never
            // applied.
            if (plan.ReadOnly) throw new InvalidOperationException("第三方加载器版本只读，不能迁移");
            // Guard runs at apply time against the clone folder and the plan's game root.
            Guard(plan.CloneFolder, plan.GameRoot);
            // The restore point is taken before anything changes. A supplied captureBefore
            // replaces the host's environment capture entirely.
            var point = captureBefore != null ? captureBefore() : Host.CaptureEnvironment(plan.CloneFolder, plan.GameRoot, "克隆迁移前", token);
            // The notice is sent only when the game versions differ, and before the transaction
            // runs.
            if (plan.OldMinecraft != plan.NewMinecraft) beforeMinecraftChange?.Invoke(plan.OldMinecraft, plan.NewMinecraft);
            var sourceName = Path.GetFileName(Path.TrimEndingDirectorySeparator(plan.SourceFolder));
            var cloneName = Path.GetFileName(Path.TrimEndingDirectorySeparator(plan.CloneFolder));
            // Each change becomes a tuple. First, the clone file's path relative to the game root,
            // passed through RelativePath. Second, the source file, rebuilt by swapping the
            // clone-name prefix for the source name: with source A, B.jar becomes A.jar in the
            // source folder. Third, the expected source digest. Deletes carry a null source.
            var operations = plan.Changes.Select(change => Tuple.Create(
                Host.RelativePath(Path.GetRelativePath(plan.GameRoot, Path.Combine(plan.CloneFolder, change.RelativePath))),
                change.Kind == "delete" ? null! : Path.Combine(plan.SourceFolder, sourceName + change.RelativePath[cloneName.Length..]),
                change.SourceDigest)).ToList();
            // The transaction's return value is not used; the restore point id is the result.
            Host.ApplyTransaction(plan.GameRoot, plan.CloneFolder, operations, token, beforeApply);
            return point;
        }
    }
}

/// <summary>
/// 克隆界面流程回调启动器的入口。
/// </summary>
internal sealed class InstanceCloneWorkflowHost<TInstance>
{
    public Func<TInstance, string> VersionPath { get; init; }
    public Func<TInstance, string> Name { get; init; }
    public Func<string, TInstance> CreateInstance { get; init; }
    public Func<bool> HasRunningGame { get; init; }
    public Func<bool> HasRunningSessions { get; init; }
    public Func<bool> LaunchLoading { get; init; }
    public Func<bool> WorldBackupBusy { get; init; }
    public Func<string, bool> HasActiveGame { get; init; }
    /// <summary>
    /// These flags report launcher activities that CanStart treats as blocking a new clone task.
    /// </summary>
    public Func<bool> EnvironmentBusy { get; init; }
    public Func<bool> Updating { get; init; }
    public Func<bool> AnyLocked { get; init; }
    public Func<bool> UpdatingModFolders { get; init; }
    /// <summary>(消息, 是否成功)。</summary>
    public Action<string, bool> Hint { get; init; }
    /// <summary>(正文, 标题, 按钮 1, 按钮 2, 是否警告) → 按下的按钮序号。</summary>
    public Func<string, string, string, string, bool, int> Confirm { get; init; }
    /// <summary>
    /// Runs an action on the UI side; the workflow uses it for refreshes, hints and change notices
    /// once work has finished.
    /// </summary>
    public Action<Action> Dispatch { get; init; }
    public Action<TInstance> ResetSettingsCache { get; init; }
    public Func<TInstance, string, CancellationToken, string> CaptureInstance { get; init; }
    public Action RefreshInstances { get; init; }
    public Action NotifyChanged { get; init; }
    /// <summary>
    /// Hands the work item to the launcher, which runs it under its instance lock.
    /// </summary>
    public Action<TInstance, InstanceCloneWork> StartWork { get; init; }
}

/// <summary>
/// 交给启动器在实例锁内运行的一次克隆或迁移任务。
/// </summary>
internal sealed class InstanceCloneWork
{
    public string StepName { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>为 true 时（迁移）同时完整锁定克隆记录中的来源版本。</summary>
    public bool LockSource { get; init; }
    /// <summary>由启动器在任务开始时设置，写入加载器进度（0~1）。</summary>
    public Action<double> Progress { get; set; } = _ => { };
    /// <summary>
    /// Receives the cancellation token and an output setter; Execute only forwards to it.
    /// </summary>
    public Action<CancellationToken, Action<string>> Body { get; init; } = (_, _) => { };
    public Action OnReleaseBusy { get; init; } = () => { };
    public Action<Exception> OnSourceError { get; init; } = _ => { };
    public Action OnStopped { get; init; } = () => { };

    public void Execute(CancellationToken token, Action<string> setOutput) => Body(token, setOutput);
    public void ReleaseBusy() => OnReleaseBusy();
    public void SourceError(Exception ex) => OnSourceError(ex);
    public void Stopped() => OnStopped();
}

/// <summary>
/// 克隆与克隆迁移的界面流程：检查、确认、启动任务并通知刷新。
/// </summary>
internal sealed class InstanceCloneWorkflow<TInstance, TOptions, TResult, TChange, TPlan>
    where TOptions : InstanceCloneOptionsData
    where TResult : InstanceCloneResultData
    where TChange : InstanceCloneMigrationChangeData
    where TPlan : InstanceCloneMigrationPlanData<TChange>
{
    private readonly InstanceCloneEngine<TInstance, TOptions, TResult, TChange, TPlan> Engine;
    private readonly InstanceCloneWorkflowHost<TInstance> Host;
    /// <summary>
    /// Count of work items created but not yet released. It changes only through Interlocked and is
    /// read through Volatile.
    /// </summary>
    private int busyCount;

    public InstanceCloneWorkflow(InstanceCloneEngine<TInstance, TOptions, TResult, TChange, TPlan> engine, InstanceCloneWorkflowHost<TInstance> host)
    {
        Engine = engine;
        Host = host;
    }

    /// <summary>(实例, 旧 Minecraft 版本, 新 Minecraft 版本, 取消)；设置时替换之前的处理器。</summary>
    public Action<TInstance, string, string, CancellationToken>? BeforeMinecraftChangeHandler { get; set; }

    public int BusyCount => Volatile.Read(ref busyCount);

    public bool IsBusy => BusyCount > 0;

    /// <summary>有冲突的任务或游戏时提示原因并返回 false。</summary>
    public bool CanStart(TInstance instance)
    {
        // Checks run in a fixed order, and the first match becomes the message. A null instance is
        // reported before any host check is called.
        var reason = instance == null ? "请先选择实例" : IsBusy ? "已有克隆任务正在进行" : Host.AnyLocked() ? "有实例操作正在进行"
            : Host.HasRunningGame() ? "请先关闭正在运行的游戏" : Host.LaunchLoading() ? "游戏正在启动" : Host.HasRunningSessions() ? "请先结束快速游玩"
            : Host.WorldBackupBusy() ? "存档备份正在进行" : Host.EnvironmentBusy() ? "环境还原点任务正在进行" : Host.Updating() ? "整合包正在更新"
            : Host.UpdatingModFolders() ? "Mod 正在更新" : Host.HasActiveGame(Engine.GameRootForInstance(instance)) || Host.HasActiveGame(Host.VersionPath(instance)) ? "该实例的游戏正在运行" : null;
        if (reason != null) Host.Hint(reason + "，请稍后再试", false);
        return reason == null;
    }

    /// <summary>计入忙碌的任务；放弃（ReleaseBusy）或结束（Stopped）时只释放一次并通知刷新。</summary>
    private InstanceCloneWork Work(TInstance instance, string step, bool lockSource, Action<CancellationToken, Action<double>> body)
    {
        // Counted as busy as soon as the item is built, before the launcher starts it, so IsBusy
        // blocks a second Start right away.
        Interlocked.Increment(ref busyCount);
        var released = 0;
        void Release()
        {
            // Exchange makes the release idempotent: whichever of ReleaseBusy or Stopped comes
            // first decrements the count, and the other returns.
            if (Interlocked.Exchange(ref released, 1) != 0) return;
            Interlocked.Decrement(ref busyCount);
            // The change notice is dispatched, so listeners such as the page's button state update
            // on the UI side.
            Host.Dispatch(Host.NotifyChanged);
        }
        // Declared first so the Body lambda reads work.Progress at run time and picks up the
        // callback the launcher assigns after construction.
        InstanceCloneWork work = null!;
        work = new InstanceCloneWork
        {
            StepName = step,
            Title = $"{step}：{Host.Name(instance)}",
            LockSource = lockSource,
            Body = (token, _) => body(token, value => work.Progress(value)),
            OnReleaseBusy = Release,
            OnStopped = Release,
            OnSourceError = ex => Host.Hint($"无法读取克隆来源记录：{ex.Message}", false)
        };
        return work;
    }

    public void Start(TInstance instance, string newName, TOptions options)
    {
        // When the checks fail, nothing is counted busy and nothing is started.
        if (!CanStart(instance)) return;
        Host.StartWork(instance, Work(instance, "复制实例", false, (token, progress) =>
        {
            // Runs inside the work item under the engine's gate lock; failures propagate to the
            // launcher.
            var result = Engine.CloneInstanceWithProgress(instance, newName, options, token, progress);
            Host.Dispatch(() =>
            {
                // 同名版本以前可能留下过设置缓存
                Host.ResetSettingsCache(Host.CreateInstance(result.VersionFolder));
                Host.RefreshInstances();
                Host.Hint($"已复制为 {result.Name}", true);
            });
        }));
    }

    /// <summary>在锁住克隆与来源后预览差异、确认、记录还原点并应用；克隆身份保持不变。</summary>
    public void Migrate(TInstance clone)
    {
        if (!CanStart(clone)) return;
        Host.StartWork(clone, Work(clone, "迁移克隆", true, (token, progress) =>
        {
            // The preview resolves the clone's source record; a missing or invalid record throws
            // and fails the work.
            var plan = Engine.PreviewMigration(Host.VersionPath(clone), Engine.GameRootForInstance(clone), token);
            // Refused before the user is asked, so a read-only plan never reaches the dialog.
            if (plan.ReadOnly) throw new InvalidOperationException("第三方加载器版本只读，不能迁移");
            // An empty plan only shows a hint, and no restore point is taken.
            if (plan.Changes.Count == 0)
            {
                Host.Hint("克隆已与来源版本一致，无需迁移", true);
                return;
            }
            var changed = plan.OldMinecraft != plan.NewMinecraft;
            var text = $"将从 {Path.GetFileName(Path.TrimEndingDirectorySeparator(plan.SourceFolder))} 导入 {plan.Changes.Count} 项版本文件变更。"
                + (changed ? $"\nMinecraft 版本将从 {plan.OldMinecraft} 变为 {plan.NewMinecraft}。" : "") + "\n迁移前会自动创建环境还原点。";
            // The dialog uses warning style when the game version changes. Any answer other than
            // the first button cancels with no changes made.
            if (Host.Confirm(text, "迁移克隆", "开始迁移", "取消", changed) != 1) return;
            // The restore point comes from CaptureInstance for this clone, and the version-change
            // handler receives the clone and the token. No per-item callback is passed.
            Engine.ApplyMigration(plan, token, () => Host.CaptureInstance(clone, "克隆迁移前", token),
                (before, after) => BeforeMinecraftChangeHandler?.Invoke(clone, before, after, token), null);
            // Progress jumps to 1 only after the transaction returns.
            progress(1);
            Host.Dispatch(() =>
            {
                // The clone's settings cache is reset because its version files changed.
                Host.ResetSettingsCache(clone);
                Host.RefreshInstances();
                Host.Hint("克隆迁移完成", true);
            });
        }));
    }
}

/// <summary>
/// 判断版本目录是启动器的旧格式（versions 目录）还是 MMC 格式的实例。
/// </summary>
internal static class MmcInstanceInspector
{
    internal sealed class Result
    {
        /// <summary>
        /// True only when neither marker file exists in the folder.
        /// </summary>
        public bool IsLegacy { get; init; }
    }

    /// <summary>带有 instance.cfg 或 mmc-pack.json 的是 MMC 格式实例。</summary>
    public static Result Read(string versionFolder) => new()
    {
        IsLegacy = !File.Exists(Path.Combine(versionFolder, "instance.cfg")) && !File.Exists(Path.Combine(versionFolder, "mmc-pack.json"))
    };
}

/// <summary>
/// 实例克隆页面的控件。
/// </summary>
internal sealed class InstanceClonePageView
{
    public TextBox NameControl { get; init; }
    public Button CloneButton { get; init; }
    public Button MigrateButton { get; init; }
    public FrameworkElement OriginCard { get; init; }
    public TextBlock Source { get; init; }
    public TextBlock Origin { get; init; }
    public TextBlock Validation { get; init; }
    public Func<string> NameText { get; init; }
    public Action<string> SetNameText { get; init; }
    public Action ClearValidationRules { get; init; }
    public Action<string> AddFolderRule { get; init; }
    /// <summary>返回错误文本，名称可用时为空。</summary>
    public Func<string, string> ValidateNativeName { get; init; }
    public Func<bool> CopySaves { get; init; }
    public Func<bool> CopyScreenshots { get; init; }
    public Func<bool> CopyServers { get; init; }
    public Action ScrollHome { get; init; }
}

/// <summary>
/// 实例克隆页面回调启动器的入口。
/// </summary>
internal sealed class InstanceClonePageHost<TInstance, TOptions>
{
    public Func<TInstance> CurrentInstance { get; init; }
    public Func<TInstance, string> Name { get; init; }
    public Func<TInstance, string> VersionPath { get; init; }
    /// <summary>不是克隆时抛出异常。</summary>
    public Func<string, string> SourceVersionFolder { get; init; }
    public Func<string, string> SafeName { get; init; }
    /// <summary>
    /// Reports whether a clone task is running; UpdateTaskState reads it.
    /// </summary>
    public Func<bool> IsBusy { get; init; }
    /// <summary>
    /// Called with true when the page loads and false when it unloads.
    /// </summary>
    public Action<bool> BindChanged { get; init; }
    public Func<TOptions> CreateOptions { get; init; }
    public Action<TInstance, string, TOptions> Start { get; init; }
    public Action<TInstance> Migrate { get; init; }
}

/// <summary>
/// 实例克隆页面的逻辑。
/// </summary>
internal sealed class InstanceClonePageController<TInstance, TOptions> where TOptions : InstanceCloneOptionsData
{
    private readonly InstanceClonePageView View;
    private readonly InstanceClonePageHost<TInstance, TOptions> Host;

    public InstanceClonePageController(InstanceClonePageView view, InstanceClonePageHost<TInstance, TOptions> host)
    {
        View = view;
        Host = host;
    }

    /// <summary>
    /// The instance shown by the last Refresh; CloneVersion and MigrateVersion act on it.
    /// </summary>
    public TInstance? Owner { get; set; }

    public void PageLoaded()
    {
        Host.BindChanged(true);
        Refresh();
    }

    public void PageUnloaded() => Host.BindChanged(false);

    /// <summary>显示当前实例，建议一个未被占用的新名称；是克隆时显示来源卡片。</summary>
    public void Refresh()
    {
        Owner = Host.CurrentInstance();
        // With no current instance, the page keeps whatever it showed before.
        if (Owner == null) return;
        var name = Host.Name(Owner);
        var folder = Host.VersionPath(Owner);
        View.Source.Text = $"复制 {name}";
        View.ClearValidationRules();
        // The folder rule is given the folder that contains the instance, so suggested names are
        // checked against its siblings.
        View.AddFolderRule(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!);
        var suggestion = Host.SafeName($"{name} 副本");
        // Tries "<name> 副本" first, then numbered suffixes 2 to 99, stopping at the first name the
        // validator accepts. If all fail, the one numbered 99 is left in the box.
        for (var i = 2; i < 100 && !string.IsNullOrEmpty(View.ValidateNativeName(suggestion)); i++) suggestion = Host.SafeName($"{name} 副本 {i}");
        View.SetNameText(suggestion);
        try
        {
            // A missing or invalid record, or a source that is gone, throws, and the card is
            // hidden instead.
            View.Origin.Text = $"克隆自 {Path.GetFileName(Path.TrimEndingDirectorySeparator(Host.SourceVersionFolder(folder)))}";
            View.OriginCard.Visibility = Visibility.Visible;
        }
        catch
        {
            View.OriginCard.Visibility = Visibility.Collapsed;
        }
        View.ScrollHome();
        // Called last, so the button state reflects the newly suggested name.
        UpdateTaskState();
    }

    public void ValidateName()
    {
        View.Validation.Text = View.ValidateNativeName(View.NameText());
        UpdateTaskState();
    }

    public void CloneVersion()
    {
        var options = Host.CreateOptions();
        options.CopySaves = View.CopySaves();
        options.CopyScreenshots = View.CopyScreenshots();
        options.CopyServers = View.CopyServers();
        // Start runs its own checks and may do nothing; the button state is refreshed either way.
        Host.Start(Owner!, View.NameText(), options);
        UpdateTaskState();
    }

    public void MigrateVersion()
    {
        Host.Migrate(Owner!);
        UpdateTaskState();
    }

    /// <summary>有克隆任务进行时两个按钮都不可用；名称无效时不能开始复制。</summary>
    public void UpdateTaskState()
    {
        var busy = Host.IsBusy();
        // The clone button also needs a name the validator accepts. The migrate button only needs
        // no running task, even when the instance is not a clone.
        View.CloneButton.IsEnabled = !busy && string.IsNullOrEmpty(View.ValidateNativeName(View.NameText()));
        View.MigrateButton.IsEnabled = !busy;
    }
}
