/*
 * Keeps restore points of an instance's environment, made up of the version folder's json files
 * and a fixed set of game folders. EnvironmentHistoryEngine stores each version folder's points as
 * JSON records and the file contents as digest-named objects shared between points. All writes to
 * that store run under one Gate supplied by the caller. A restore compares the recorded digests
 * with the files on disk and hands a single list of operations to the host's transaction callback.
 * EnvironmentHistoryWorkflow is the interactive path on top: it refuses while games, launches or
 * file tasks are active, lets the user pick and confirm a point, hands the work to the host, and
 * reloads the instance afterwards.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>环境还原点覆盖的游戏文件夹。</summary>
internal static class EnvironmentHistoryRules
{
    /// <summary>
    /// Top-level folders under the game folder that a capture copies recursively; IsGameFileCovered
    /// matches them ignoring case.
    /// </summary>
    public static readonly string[] GameEnvironmentFolders = ["mods", "config", "defaultconfigs", "kubejs", "scripts", "resourcepacks", "shaderpacks"];
}

/// <summary>旧格式（versions 目录）与 MMC 格式实例的能力差异。</summary>
internal static class MmcInstanceCapabilities
{
    /// <summary>版本文件夹不是旧格式实例时抛出，说明 operationLabel 不受支持。</summary>
    public static void RequireLegacy(string versionFolder, string operationLabel)
    {
        // The folder is inspected on every call, and the exception message carries operationLabel
        // so the caller can show which operation was refused.
        if (!MmcInstanceInspector.Read(versionFolder).IsLegacy) throw new NotSupportedException($"MMC 格式实例不支持此操作：{operationLabel}");
    }
}

/// <summary>
/// Launcher services the engine calls: storage root, hashing, atomic writes, path helpers, the
/// transaction runner and per-instance facts. No field has a default, so every callback a called
/// method uses must be assigned.
/// </summary>
internal sealed class EnvironmentHistoryHost<TInstance>
{
    /// <summary>
    /// Used only when TestRoot is null, as the parent of the EnvironmentHistory folder.
    /// </summary>
    public Func<string> DataRoot;
    /// <summary>
    /// Store names take the first 12 characters of this result, so it must return at least that
    /// many.
    /// </summary>
    public Func<byte[], string> Hash;
    public Action<string, byte[]> AtomicWrite;
    public Func<string, string, string> Target;
    public Func<string, string> RelativePath;
    public Func<string, string> AddSlashSuffix;
    public Func<string, string> RemoveExtendedPrefix;
    public Func<string, string> SafeName;
    /// <summary>
    /// Digest names stored objects and is compared with recorded values during a restore, so equal
    /// content must give equal text.
    /// </summary>
    public Func<string, string> Digest;
    public Action<string> EnsureNoLinks;
    public Action<string, string> EnsureWithin;
    public Func<string, string, bool> IsParentOf;
    public Func<string, string, bool> SamePath;
    public Func<string, string, List<Tuple<string, string, string>>, CancellationToken, Action<int>, string> ApplyTransaction;
    /// <summary>
    /// Takes the game folder, the version folder and the operations built by RestoreWithProgress:
    /// relative path, object file and digest, with null object and digest for current files the
    /// point did not record. Only this variant is called by the engine.
    /// </summary>
    public Func<string, string, List<Tuple<string, string, string>>, CancellationToken, Action<double>, Action<int>, string> ApplyTransactionWithProgress;
    public Func<TInstance, string> VersionPath;
    public Func<TInstance, string> GameFolder;
    public Func<TInstance, string> VanillaName;
    public Func<TInstance, IEnumerable<string>> LibraryPaths;
    public Func<TInstance, IEnumerable<string>> ModLoaderVersions;
    public Func<TInstance, JObject> JsonObject;
    public Func<TInstance, bool> AutoCleanup;
    /// <summary>
    /// Keep count passed to PruneAutomatic when AutoCleanup returns true.
    /// </summary>
    public Func<TInstance, int> Retention;
    public Action<string> Info;
    public Action<Exception, string> Warn;
    public Action<string> OpenFolder;
    public Action<string> Hint;
}

/// <summary>
/// 实例环境的还原点：捕获、查看、还原、清理。Gate 串行化对还原点存储的所有写入。
/// </summary>
internal sealed class EnvironmentHistoryEngine<TInstance>
{
    private readonly EnvironmentHistoryHost<TInstance> Host;
    /// <summary>
    /// Number of restores in progress; it is changed with Interlocked and read through
    /// RestoringCount, so other code can see a running restore without taking Gate.
    /// </summary>
    private int Restoring;

    public EnvironmentHistoryEngine(object gate, EnvironmentHistoryHost<TInstance> host)
    {
        Gate = gate;
        Host = host;
    }

    /// <summary>
    /// Other code that locks the same object is serialized with captures, restores and deletes.
    /// lock is re-entrant, so RestoreWithProgress can capture and PruneAutomatic can delete while
    /// holding it.
    /// </summary>
    public object Gate { get; }
    /// <summary>
    /// When set, replaces DataRoot as the parent of the EnvironmentHistory folder.
    /// </summary>
    public string TestRoot { get; set; }
    public int RestoringCount => Volatile.Read(ref Restoring);

    /// <summary>当前捕获所用的覆盖版本；旧还原点记录自己的版本，还原时只动它覆盖的文件。</summary>
    private const int Coverage = 1;

    private string HistoryRoot => Path.Combine(TestRoot ?? Host.DataRoot(), "EnvironmentHistory");
    private string PointFile(string versionFolder, string id) => Path.Combine(Store(versionFolder), "points", Host.SafeName(id) + ".json");
    internal string ObjectFile(string versionFolder, string digest) => Path.Combine(Store(versionFolder), "objects", Host.SafeName(digest));

    /// <summary>
    /// Points with no coverage field are read as the current version.
    /// </summary>
    public int CoverageVersion(JObject point) => point.Value<int?>("coverage") ?? Coverage;
    /// <summary>
    /// Returns the same folder list for every version, so the argument does not change which
    /// folders are scanned.
    /// </summary>
    public IEnumerable<string> FoldersForCoverage(int version) => EnvironmentHistoryRules.GameEnvironmentFolders;

    /// <summary>每个版本文件夹一个存储：还原点记录在 points，文件内容按摘要存放在 objects，多个还原点共用。</summary>
    public string Store(string versionFolder)
    {
        // The extended-length prefix is removed and the trailing separator trimmed, so different
        // spellings of one folder reach the same store.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Host.RemoveExtendedPrefix(versionFolder)));
        // The store name is the folder's own name plus 12 hash characters of the lower-cased full
        // path. Same-named folders in different places get separate stores, while paths that
        // differ only in case share one.
        return Path.Combine(HistoryRoot, Host.SafeName(Path.GetFileName(full)) + "-" + Host.Hash(Encoding.UTF8.GetBytes(full.ToLowerInvariant()))[..12]);
    }

    public bool IsGameFile(string relative) => IsGameFileCovered(relative, Coverage);
    /// <summary>
    /// Only the first /-separated segment of the normalised path is checked, so "mods/a/b.jar" is
    /// covered and "saves/x" is not.
    /// </summary>
    public bool IsGameFileCovered(string relative, int version) =>
        FoldersForCoverage(version).Contains(Host.RelativePath(relative).Split('/')[0], StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Files(string versionFolder, string gameRoot) => FilesWithCoverage(versionFolder, gameRoot, Coverage);

    /// <summary>相对游戏文件夹的路径 → 完整路径：版本文件夹中的 json，以及覆盖的环境文件夹中的全部文件。</summary>
    public Dictionary<string, string> FilesWithCoverage(string versionFolder, string gameRoot, int version)
    {
        var result = new Dictionary<string, string>();
        // Keys are paths relative to gameRoot, passed through Host.RelativePath; a later file with
        // the same key replaces the earlier one.
        void Add(string file) => result[Host.RelativePath(Path.GetRelativePath(gameRoot, file))] = file;
        // Only json files directly in the version folder are taken, not those in its subfolders.
        if (Directory.Exists(versionFolder)) foreach (var file in Directory.GetFiles(versionFolder, "*.json")) Add(file);
        foreach (var folder in FoldersForCoverage(version).Select(name => Path.Combine(gameRoot, name)).Where(Directory.Exists))
        {
            // Each covered folder is checked for links before its tree is enumerated.
            Host.EnsureNoLinks(folder);
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) Add(file);
        }
        return result;
    }

    public string Capture(string versionFolder, string gameRoot, string label, CancellationToken token, Dictionary<string, string> dependencies, string description) =>
        CaptureWithProgress(versionFolder, gameRoot, label, token, null, dependencies, description);

    public string CaptureInstance(TInstance instance, string label, CancellationToken token) => CaptureInstanceWithProgress(instance, label, token, null);

    public string CaptureWithProgress(string versionFolder, string gameRoot, string label, CancellationToken token, Action<double> progress, Dictionary<string, string> dependencies, string description)
    {
        // The whole capture runs under Gate, so a delete cannot move an object out between its
        // dedupe check here and the record that refers to it.
        lock (Gate)
        {
            var files = Files(versionFolder, gameRoot);
            var objects = Path.Combine(Store(versionFolder), "objects");
            Directory.CreateDirectory(objects);
            Directory.CreateDirectory(Path.Combine(Store(versionFolder), "points"));
            var map = new JObject();
            foreach (var (relative, file) in files)
            {
                token.ThrowIfCancellationRequested();
                // 先复制再算摘要，复制期间文件被改也不会让内容与名称不符
                var temp = Path.Combine(objects, Guid.NewGuid().ToString("N") + ".tmp");
                File.Copy(file, temp);
                // Equal content gives an equal digest, so if that object already exists the
                // temporary copy is deleted, otherwise it is renamed into place. An unchanged file
                // captured by ten points is stored once.
                var digest = Host.Digest(temp);
                if (File.Exists(ObjectFile(versionFolder, digest))) File.Delete(temp);
                else File.Move(temp, ObjectFile(versionFolder, digest));
                map[relative] = digest;
                // Progress climbs from 1/n to 1 as files finish; with no files the loop never runs
                // and progress is never reported.
                progress?.Invoke(map.Count / (double)files.Count);
            }
            // Local time down to 100-nanosecond ticks in a fixed-width form, so ordinal string
            // order equals creation order, which Points relies on for sorting.
            var id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff");
            var point = new JObject
            {
                ["id"] = id, ["label"] = label, ["description"] = description ?? "", ["time"] = DateTime.Now,
                ["versionFolder"] = Host.AddSlashSuffix(versionFolder), ["gameRoot"] = Host.AddSlashSuffix(gameRoot), ["coverage"] = Coverage,
                ["dependencies"] = JObject.FromObject(dependencies ?? []), ["files"] = map
            };
            // The record is written last and through AtomicWrite, so a capture that is cancelled
            // or fails part-way leaves objects but no record.
            Host.AtomicWrite(PointFile(versionFolder, id), Encoding.UTF8.GetBytes(point.ToString()));
            Host.Info($"[EnvironmentHistory] 已创建环境还原点 {id}（{label}，{files.Count} 个文件）");
            return id;
        }
    }

    /// <summary>依赖记录实例的支持库（相对 Minecraft 文件夹），说明记录版本与加载器。</summary>
    public string CaptureInstanceWithProgress(TInstance instance, string label, CancellationToken token, Action<double> progress)
    {
        var versionFolder = Host.VersionPath(instance);
        // The folder two levels above the version folder is the base for the library paths stored
        // in dependencies, and RestoreWithProgress checks those paths against the same base.
        var mcRoot = Path.GetFullPath(Path.Combine(versionFolder, "..", ".."));
        var dependencies = new Dictionary<string, string>();
        foreach (var library in Host.LibraryPaths(instance)) dependencies[Path.GetRelativePath(mcRoot, library)] = "library";
        // The description is the vanilla name followed by each loader version, joined with commas.
        return CaptureWithProgress(versionFolder, Host.GameFolder(instance), label, token, progress, dependencies,
            string.Join(", ", Host.ModLoaderVersions(instance).Prepend(Host.VanillaName(instance))));
    }

    public string Restore(string versionFolder, string gameRoot, string mcRoot, string id, CancellationToken token, Action<int> beforeApply, Func<string> captureBefore) =>
        RestoreWithProgress(versionFolder, gameRoot, mcRoot, id, token, null, beforeApply, captureBefore);

    /// <summary>以一次事务把还原点覆盖的文件恢复原样；返回还原前创建的还原点（没有时为所还原的还原点）。</summary>
    public string RestoreWithProgress(string versionFolder, string gameRoot, string mcRoot, string id, CancellationToken token, Action<double> progress, Action<int> beforeApply, Func<string> captureBefore)
    {
        lock (Gate)
        {
            // Counted inside the lock and uncounted in finally, so RestoringCount drops again even
            // when the restore throws.
            Interlocked.Increment(ref Restoring);
            try
            {
                var point = Points(versionFolder).Find(item => item.Value<string>("id") == id) ?? throw new FileNotFoundException($"未找到环境还原点 {id}");
                var saved = (JObject)point["files"];
                // The pre-restore capture runs before the disk is scanned and under the same Gate,
                // so the returned id matches the exact state being replaced; a null callback skips
                // it.
                var before = captureBefore?.Invoke();
                // The scan uses the point's own coverage, so files outside what the point recorded
                // are left untouched.
                var current = FilesWithCoverage(versionFolder, gameRoot, CoverageVersion(point));
                var operations = new List<Tuple<string, string, string>>();
                foreach (var (relative, value) in saved)
                {
                    token.ThrowIfCancellationRequested();
                    var digest = value.ToString();
                    // A recorded file is queued when it is missing or its digest differs;
                    // unchanged files are skipped, so restoring an identical state queues nothing.
                    if (!current.TryGetValue(relative, out var file) || Host.Digest(file) != digest)
                        operations.Add(Tuple.Create(relative, ObjectFile(versionFolder, digest), digest));
                }
                // saved[relative] is null for keys the point never recorded, so each such current
                // file is queued with a null object path and digest.
                operations.AddRange(current.Keys.Where(relative => saved[relative] is null).Select(relative => Tuple.Create(relative, (string)null, (string)null)));
                // All changes go to the host in a single call, and an empty list never starts a
                // transaction.
                if (operations.Count > 0) Host.ApplyTransactionWithProgress(gameRoot, versionFolder, operations, token, progress, beforeApply);
                // Missing libraries do not stop the restore; they are only counted and shown as a
                // hint.
                var missing = ((JObject)point["dependencies"]).Properties().Count(item => !File.Exists(Path.Combine(mcRoot, item.Name)));
                if (missing > 0) Host.Hint($"还原点所需的 {missing} 个支持库文件不存在，启动游戏时会重新下载。");
                Host.Info($"[EnvironmentHistory] 已还原环境还原点 {id}（{operations.Count} 个文件）");
                // Callers get the pre-restore point when one was made, otherwise the id they
                // restored.
                return before ?? id;
            }
            finally { Interlocked.Decrement(ref Restoring); }
        }
    }

    /// <summary>从新到旧。</summary>
    public List<JObject> Points(string versionFolder)
    {
        var folder = Path.Combine(Store(versionFolder), "points");
        var result = new List<JObject>();
        // A missing points folder gives an empty list; unreadable records are warned about and
        // skipped, so one bad file does not hide the others.
        if (Directory.Exists(folder))
            foreach (var file in Directory.GetFiles(folder, "*.json"))
                try { result.Add(JObject.Parse(File.ReadAllText(file))); }
                catch (Exception ex) { Host.Warn(ex, $"读取环境还原点失败：{file}"); }
        // Newest first, because ids sort in creation order.
        return result.OrderByDescending(item => item.Value<string>("id"), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A point counts as manual only when its record has manual set to true; a missing field means
    /// automatic.
    /// </summary>
    public bool IsManualPoint(JObject point) => point.Value<bool?>("manual") ?? false;

    public void ApplyRetention(TInstance instance, string newestId, CancellationToken token)
    {
        if (Host.AutoCleanup(instance)) PruneAutomatic(Host.VersionPath(instance), Host.Retention(instance), newestId, token);
    }

    /// <summary>只保留最新的 keepCount 个自动还原点（newestId 总是保留）；返回删除的个数。</summary>
    public int PruneAutomatic(string versionFolder, int keepCount, string newestId, CancellationToken token)
    {
        lock (Gate)
        {
            token.ThrowIfCancellationRequested();
            // Manual points are never pruned, and at least one automatic point stays even when
            // keepCount is 0 or negative. newestId is removed from the delete list wherever it
            // falls. With keepCount 3 and five automatic points, the two oldest are deleted.
            var ids = Points(versionFolder).Where(item => !IsManualPoint(item)).Skip(Math.Max(keepCount, 1))
                .Select(item => item.Value<string>("id")).Where(item => item != newestId).ToList();
            if (ids.Count > 0) DeletePoints(versionFolder, ids);
            return ids.Count;
        }
    }

    public void MarkHealthy(string versionFolder, string id, bool healthy)
    {
        lock (Gate)
        {
            var point = Points(versionFolder).Find(item => item.Value<string>("id") == id) ?? throw new FileNotFoundException($"未找到环境还原点 {id}");
            // The record is reloaded, changed and rewritten atomically under Gate, so other fields
            // written meanwhile are not lost.
            point["healthy"] = healthy;
            Host.AtomicWrite(PointFile(versionFolder, id), Encoding.UTF8.GetBytes(point.ToString()));
        }
    }

    public void OpenFolder(string versionFolder)
    {
        // Created first so OpenFolder has an existing folder to show even before any capture.
        Directory.CreateDirectory(Store(versionFolder));
        Host.OpenFolder(Store(versionFolder));
    }

    /// <summary>删除还原点记录；不再被引用的文件移入回收目录后立即清理。</summary>
    public string DeletePoints(string versionFolder, IEnumerable<string> ids)
    {
        lock (Gate)
        {
            var count = 0;
            // Ids without a record file are skipped, so count covers only records actually
            // deleted.
            foreach (var file in ids.Select(id => PointFile(versionFolder, id)).Where(File.Exists))
            {
                File.Delete(file);
                count++;
            }
            // References come from the records that remain after deletion, so an object still
            // shared with any remaining point stays.
            var used = Points(versionFolder).SelectMany(item => ((JObject)item["files"]).Properties().Select(file => file.Value.ToString())).ToHashSet();
            var objects = Path.Combine(Store(versionFolder), "objects");
            var trash = Path.Combine(HistoryRoot, "deleted", Guid.NewGuid().ToString("N"));
            // Every file in objects whose name is not a referenced digest is moved out, including
            // temporary copies left by an interrupted capture. Each move is a rename, which
            // finishes before the slower deletion starts.
            if (Directory.Exists(objects))
                foreach (var file in Directory.GetFiles(objects).Where(file => !used.Contains(Path.GetFileName(file))))
                {
                    Directory.CreateDirectory(trash);
                    File.Move(file, Path.Combine(trash, Path.GetFileName(file)));
                }
            // Empties the whole deleted folder, including batches from other stores and earlier
            // attempts that failed.
            CleanupDeletedStores(CancellationToken.None);
            Host.Info($"[EnvironmentHistory] 已删除 {count} 个环境还原点");
            return $"已删除 {count} 个环境还原点";
        }
    }

    /// <summary>清空回收目录；删除失败的留到下次（启动时也会调用）。</summary>
    public void CleanupDeletedStores(CancellationToken token)
    {
        var trash = Path.Combine(HistoryRoot, "deleted");
        if (!Directory.Exists(trash)) return;
        foreach (var folder in Directory.GetDirectories(trash))
        {
            token.ThrowIfCancellationRequested();
            // Each batch folder is deleted on its own, so a file that cannot be removed only keeps
            // its own batch for a later call.
            try { Directory.Delete(folder, true); }
            catch (Exception ex) { Host.Warn(ex, $"清理已删除的环境还原点失败：{folder}"); }
        }
    }
}

/// <summary>还原点选择框中的一项。</summary>
internal sealed class EnvironmentHistoryChoice
{
    public string Text { get; init; }
    public string ToolTip { get; init; }
}

/// <summary>交给任务栏运行的一项环境历史工作（还原或删除）。</summary>
internal sealed class EnvironmentHistoryWork
{
    public string StepName { get; init; }
    public string Title { get; init; }
    /// <summary>由宿主接到任务进度上；工作开始前赋值。</summary>
    public Action<double> Progress { get; set; }
    /// <summary>
    /// Returned by SnapshotReservation; Start sets it for deletes only.
    /// </summary>
    public bool UseSnapshotLock { get; init; }
    public Action<CancellationToken, Action<string>> Run { get; init; }
    public Action OnStopped { get; init; }

    public void Execute(CancellationToken token, Action<string> setOutput) => Run(token, setOutput);
    public bool SnapshotReservation() => UseSnapshotLock;
    public void Stopped() => OnStopped?.Invoke();
}

internal sealed class EnvironmentHistoryWorkflowHost<TInstance>
{
    public Func<bool> HasRunningGame;
    public Func<bool> HasRunningSessions;
    public Func<bool> LaunchLoading;
    public Func<bool> Updating;
    public Func<bool> AnyLocked;
    public Func<bool> UpdatingModFolders;
    public Func<TInstance, string> VersionPath;
    public Func<TInstance, string> GameFolder;
    public Func<TInstance, string> Name;
    public Func<string, bool> HasPending;
    public Func<TInstance, TInstance> RecoverInstance;
    public Func<string, string, bool> SamePath;
    public Func<string, string, string, string, bool, int> Confirm;
    /// <summary>
    /// Returns the index of the chosen item in the order given, or null when the user cancels.
    /// </summary>
    public Func<IEnumerable<EnvironmentHistoryChoice>, int?> SelectPoint;
    public Action<string> HintError;
    public Action<Action> Dispatch;
    public Action<Action> DispatchWait;
    public Action NotifyChanged;
    public Action<TInstance> ResetSettingsCache;
    public Func<string, TInstance> CreateLoadedInstance;
    public Action<string> ClearIniCache;
    public Func<TInstance> PageInstance;
    public Func<TInstance> SelectedInstance;
    public Action<TInstance> SetPageInstance;
    public Action<TInstance> SetSelectedInstance;
    public Action RefreshPageName;
    public Func<TInstance, EnvironmentHistoryWork, bool> StartWork;
}

/// <summary>
/// 右键环境历史的无界面流程：预检、恢复未完成事务、选择还原点、确认、交给宿主运行。
/// </summary>
internal sealed class EnvironmentHistoryWorkflow<TInstance>
{
    private readonly EnvironmentHistoryEngine<TInstance> History;
    private readonly EnvironmentHistoryWorkflowHost<TInstance> Host;
    /// <summary>
    /// Works started by this workflow and not yet stopped: raised before StartWork, lowered in
    /// OnStopped or when StartWork refuses.
    /// </summary>
    private int Busy;

    public EnvironmentHistoryWorkflow(EnvironmentHistoryEngine<TInstance> history, EnvironmentHistoryWorkflowHost<TInstance> host)
    {
        History = history;
        Host = host;
    }

    public int BusyCount => Volatile.Read(ref Busy);
    public bool IsBusy => BusyCount > 0;

    /// <summary>restore 为 false 时删除 deleteIds；没有给出还原点时让用户选择一个。</summary>
    public void Start(TInstance instance, bool restore, string pointId, IEnumerable<string> deleteIds)
    {
        // Checks run in this order and the first match picks the message; this workflow's own Busy
        // count shares the message used for other file tasks.
        var refusal = Host.HasRunningGame() || Host.HasRunningSessions() ? "请先关闭正在运行的游戏，再管理环境还原点。"
            : Host.LaunchLoading() ? "游戏正在启动，请稍后再试。"
            : Host.Updating() ? "整合包正在更新，请稍后再试。"
            : IsBusy || Host.AnyLocked() || Host.UpdatingModFolders() ? "有其他文件任务正在进行，请稍后再试。" : null;
        if (refusal != null)
        {
            Host.HintError(refusal);
            return;
        }
        // 先把上次中断的事务收尾，还原点才能与磁盘比较
        if (Host.HasPending(Host.VersionPath(instance))) instance = Host.RecoverInstance(instance);
        // Paths and name are read after recovery, because RecoverInstance may return a different
        // instance object.
        var versionFolder = Host.VersionPath(instance);
        var gameRoot = Host.GameFolder(instance);
        var name = Host.Name(instance);
        var ids = deleteIds?.ToList();
        // With neither a point id nor ids to delete, the user picks one point; points come newest
        // first, so the chosen index maps straight back into the same list.
        if (pointId == null && ids == null)
        {
            var points = History.Points(versionFolder);
            if (points.Count == 0)
            {
                Host.HintError($"{name} 还没有环境还原点。");
                return;
            }
            var index = Host.SelectPoint(points.Select(item => new EnvironmentHistoryChoice
            {
                Text = $"{item.Value<DateTime>("time"):yyyy/MM/dd HH:mm:ss}  {item.Value<string>("label")}",
                ToolTip = item.Value<string>("description")
            }));
            if (index == null) return;
            pointId = points[index.Value].Value<string>("id");
        }
        // For a restore, or a delete without an explicit list, the single chosen point becomes the
        // id list.
        ids ??= [pointId];
        var title = restore ? "还原环境" : "删除环境还原点";
        // Only the first button (还原 or 删除) goes on; anything else returns with Busy unchanged.
        if (Host.Confirm(restore
                ? $"{name} 的 Mod、配置与版本文件将还原到所选还原点。\n还原前会自动为当前环境创建一个还原点。"
                : $"将删除 {name} 的 {ids.Count} 个环境还原点，删除后无法找回。",
            title, restore ? "还原" : "删除", "取消", true) != 1) return;
        // Busy is raised before StartWork, so a second Start arriving meanwhile is refused.
        Interlocked.Increment(ref Busy);
        // work is declared before it is built so that Run can read work.Progress when it runs,
        // after the host has assigned it.
        EnvironmentHistoryWork work = null;
        // Run restores against the folder two levels above the version folder, as
        // CaptureInstanceWithProgress does, and captures "还原前的环境" first; the returned id or the
        // delete message goes to setOutput.
        work = new EnvironmentHistoryWork
        {
            StepName = title,
            Title = $"{name} - {title}",
            // 删除只改还原点存储，不改实例文件
            UseSnapshotLock = !restore,
            Run = (token, setOutput) => setOutput(restore
                ? History.RestoreWithProgress(versionFolder, gameRoot, Path.GetFullPath(Path.Combine(versionFolder, "..", "..")), pointId, token, work.Progress, null,
                    () => History.CaptureInstance(instance, "还原前的环境", token))
                : History.DeletePoints(versionFolder, ids)),
            OnStopped = () =>
            {
                // The count drops before the dispatch, so the workflow accepts new work even while
                // the reload is still queued.
                Interlocked.Decrement(ref Busy);
                Host.Dispatch(() =>
                {
                    // Only a restore changes instance files, so only then is the instance
                    // reloaded.
                    if (restore) Reload(instance, versionFolder);
                    Host.NotifyChanged();
                });
            }
        };
        if (Host.StartWork(instance, work)) return;
        // StartWork refused the work, so OnStopped will never run; the count is undone here
        // instead.
        Interlocked.Decrement(ref Busy);
        Host.HintError($"{name} 正在被其他任务使用，请稍后再试。");
    }

    /// <summary>还原后重新读取实例，替换页面与选中的旧对象。</summary>
    private void Reload(TInstance instance, string versionFolder)
    {
        // Caches are cleared before loading so the new instance reads the restored settings files.
        Host.ResetSettingsCache(instance);
        Host.ClearIniCache(Path.Combine(versionFolder, "PCL", "Setup.ini"));
        var loaded = Host.CreateLoadedInstance(versionFolder);
        var page = Host.PageInstance();
        // The page and selected instances are replaced only when SamePath finds they share this
        // version folder.
        if (page != null && Host.SamePath(Host.VersionPath(page), versionFolder)) Host.SetPageInstance(loaded);
        var selected = Host.SelectedInstance();
        if (selected != null && Host.SamePath(Host.VersionPath(selected), versionFolder)) Host.SetSelectedInstance(loaded);
        Host.RefreshPageName();
    }
}
