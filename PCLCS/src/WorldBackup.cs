/*
 * Keeps zip backups of the world folders under a game folder's saves directory, each zip with a
 * JSON metadata file beside it in one store per game folder. Every change goes through Run, which
 * raises a shared busy count, holds Gate, and afterwards clears the summary cache and notifies the
 * host. A restore first backs up the current world, extracts the point into a staging folder,
 * writes a journal and then swaps the folders. RecoverCore finishes or cleans up any restore the
 * journal shows as unfinished, and it runs before and after every restore. The host classes supply
 * all launcher behavior as delegates, and the workflow wraps engine calls in confirmed tasks for
 * the launcher's runner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PCLCS
{
    /// <summary>
    /// World backup points per game folder: capture, restore, delete, crash recovery and the
    /// backup taken when a game exits.
    /// </summary>
    internal sealed class WorldBackupEngine<TI>
    {
        /// <summary>用户手动创建的备份；其余原因的备份按保留数量自动清理。</summary>
        public const string ManualReason = "手动备份";
        /// <summary>
        /// Every delegate on the host is called without a null check, so all of them must be set.
        /// </summary>
        private readonly WorldBackupHost<TI> host;
        /// <summary>
        /// Keyed by store path. A cached list is handed out as is and shared by all callers until
        /// NotifyChanged clears the cache after any change.
        /// </summary>
        private readonly Dictionary<string, List<JObject>> summaries = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts Run calls that are waiting or working. It is changed only with Interlocked and
        /// read with Volatile.
        /// </summary>
        private int busy;

        public WorldBackupEngine(WorldBackupHost<TI> host) => this.host = host;

        /// <summary>Held around every change to a backup store.</summary>
        public object Gate { get; } = new();
        public int BusyCount => Volatile.Read(ref busy);
        public bool IsBusy => BusyCount > 0;
        /// <summary>
        /// When set, this folder replaces the profile's backup root in both Store and
        /// CleanupDeletedStores.
        /// </summary>
        public string? TestRoot { get; set; }

        /// <summary>
        /// Normalizes a path to its full form without the host's extended prefix or a trailing
        /// separator, so "x\saves\" and "x\saves" compare equal in Same.
        /// </summary>
        private string Full(string path) => Path.TrimEndingDirectorySeparator(host.RemoveExtendedPrefix(Path.GetFullPath(path)));
        private bool Same(string left, string right) => string.Equals(Full(left), Full(right), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// There is one journal per store, so each game folder has at most one pending restore.
        /// </summary>
        private string Journal(string gameFolder) => Path.Combine(Store(gameFolder), "restore.journal");

        /// <summary>每个游戏文件夹一个备份目录：文件夹名加完整路径的摘要。</summary>
        public string Store(string gameFolder)
        {
            var full = Full(gameFolder);
            // Hashes the lower-cased full path and keeps the first 12 hex digits. Folders with the
            // same name in different places get different stores, and paths that differ only in
            // case share one store.
            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(full.ToLowerInvariant())))[..12];
            return Path.Combine(TestRoot ?? host.ProfileAddress("world-backups"), Path.GetFileName(full) + "-" + hash);
        }

        /// <summary>exitedProcess has just ended and does not count.</summary>
        public bool HasActiveGame(string gameFolder, Process? exitedProcess) => host.Watchers().Any(watcher =>
            watcher != null && watcher.Process != exitedProcess && !watcher.Process.HasExited && Same(host.GameFolder(watcher.Instance), gameFolder));

        /// <summary>
        /// Rejects an empty id or one holding directory parts, so the file name is built only from
        /// a bare id inside the store.
        /// </summary>
        private string PointFile(string gameFolder, string id, string extension) => id.Length > 0 && Path.GetFileName(id) == id
            ? Path.Combine(Store(gameFolder), id + extension) : throw new ArgumentException("无效的备份编号：" + id);
        /// <summary>
        /// Unlike Points, this throws when the file is missing or its JSON is malformed.
        /// </summary>
        public JObject Metadata(string gameFolder, string id) => JObject.Parse(File.ReadAllText(PointFile(gameFolder, id, ".json")));

        /// <summary>The points of a game folder, newest first.</summary>
        public List<JObject> Points(string gameFolder)
        {
            var store = Store(gameFolder);
            var list = new List<JObject>();
            // A missing store yields an empty list. A JSON file that cannot be read is warned
            // about and skipped, so one bad file does not hide the others.
            foreach (var file in Directory.Exists(store) ? Directory.GetFiles(store, "*.json") : [])
                try { list.Add(JObject.Parse(File.ReadAllText(file))); }
                catch (Exception ex) { host.Warn(ex, "无法读取存档备份信息：" + file); }
            // Ids begin with a fixed-width UTC timestamp, so a descending ordinal sort puts the
            // newest point first.
            return list.OrderByDescending(point => (string?)point["id"], StringComparer.Ordinal).ToList();
        }

        public List<JObject> Summaries(string gameFolder)
        {
            var store = Store(gameFolder);
            // The first call for a store loads from disk. Later calls return the same list until
            // ClearSummaryCache runs.
            lock (summaries)
                return summaries.TryGetValue(store, out var list) ? list : summaries[store] = Points(gameFolder);
        }

        public void ClearSummaryCache() { lock (summaries) summaries.Clear(); }

        /// <summary>
        /// With no destination every entry is read into Stream.Null. This reads the whole archive
        /// and raises on a corrupt entry without writing anything.
        /// </summary>
        public void ReadArchive(string folder, JObject point, CancellationToken token, string? destination = null) =>
            Extract(Path.Combine(folder, (string)point["id"]! + ".zip"), destination, token, null);

        private static int Extract(string archive, string? destination, CancellationToken token, Action<double>? progress)
        {
            using var zip = ZipFile.OpenRead(archive);
            // The total is the sum of uncompressed sizes plus one. It is never zero, even for an
            // empty archive. For two 100-byte entries the progress goes 100/201 and then 200/201.
            double total = zip.Entries.Sum(entry => entry.Length) + 1, done = 0;
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                using var input = entry.Open();
                if (destination == null) input.CopyTo(Stream.Null);
                else
                {
                    // Each entry is resolved against the destination. Any entry that lands outside
                    // it, such as "../x", is refused. The appended separator stops a sibling like
                    // "dest2" from passing the check for "dest".
                    var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                    if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar)) throw new InvalidDataException("备份中的路径无效：" + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using var output = File.Create(target);
                    input.CopyTo(output);
                }
                progress?.Invoke((done += entry.Length) / total);
            }
            // The entry count goes to the restore's beforeCommit callback.
            return zip.Entries.Count;
        }

        /// <summary>
        /// A point without a "manual" field counts as automatic and can be pruned.
        /// </summary>
        public bool IsManualPoint(JObject point) => (bool?)point["manual"] ?? false;

        private T Run<T>(Func<T> work)
        {
            // The count rises before Gate is taken, so IsBusy also reports work that is still
            // queued.
            Interlocked.Increment(ref busy);
            // CaptureCore and RecoverCore take no lock of their own. A restore can therefore call
            // them inside the single lock taken here.
            try { lock (Gate) return work(); }
            finally { Interlocked.Decrement(ref busy); NotifyChanged(); }
        }

        /// <summary>
        /// The keep argument names one point that retention pruning must not delete.
        /// </summary>
        private string CaptureCore(string gameFolder, string identifier, string reason, int retention, CancellationToken token, Action<double> progress, Process? exitedProcess, string? keep = null)
        {
            // The process passed as exitedProcess is ignored here. Any other live game on this
            // folder blocks the capture.
            if (HasActiveGame(gameFolder, exitedProcess)) throw new IOException("游戏正在运行，请先关闭游戏再备份或恢复存档。");
            var world = Path.Combine(gameFolder, "saves", identifier);
            // Rejects names with directory parts, names made only of dots such as "." or "..", and
            // worlds that do not exist.
            if (Path.GetFileName(identifier) != identifier || identifier.Trim('.').Length == 0 || !Directory.Exists(world)) throw new DirectoryNotFoundException("找不到存档：" + identifier);
            var store = Store(gameFolder);
            Directory.CreateDirectory(store);
            // The id is a UTC time to 100 ns plus six GUID hex digits. Ordinal order of ids
            // therefore matches creation order, and two captures in the same tick still differ.
            var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N")[..6];
            var archive = Path.Combine(store, id + ".zip");
            // The file list is taken once. Files created during the capture are not included.
            var files = Directory.GetFiles(world, "*", SearchOption.AllDirectories);
            double total = files.Sum(file => new FileInfo(file).Length) + 1, done = 0;
            try
            {
                // The archive is written as ".tmp" and renamed when closed, so a ".zip" only ever
                // appears complete. The finally removes the partial file after a failure or
                // cancellation. After a successful move there is nothing left for it to delete.
                using (var zip = ZipFile.Open(archive + ".tmp", ZipArchiveMode.Create))
                    foreach (var file in files)
                    {
                        token.ThrowIfCancellationRequested();
                        // ReadWrite sharing lets the capture read files that another process still
                        // holds open for writing.
                        using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var output = zip.CreateEntry(Path.GetRelativePath(world, file).Replace('\\', '/')).Open())
                            input.CopyTo(output);
                        progress((done += new FileInfo(file).Length) / total);
                    }
                File.Move(archive + ".tmp", archive);
            }
            finally { File.Delete(archive + ".tmp"); }
            // Metadata is written only once the zip exists. Points lists only JSON files, so a zip
            // without its JSON never appears.
            var size = new FileInfo(archive).Length;
            var point = new JObject
            {
                ["id"] = id, ["world"] = identifier, ["label"] = host.WorldLabel(world) ?? identifier, ["reason"] = reason,
                ["manual"] = reason == ManualReason, ["time"] = DateTime.UtcNow, ["size"] = size, ["sizeText"] = host.FormatSize(size)
            };
            // Time is stored in UTC. The workflow turns it into local time for its prompt.
            File.WriteAllText(Path.Combine(store, id + ".json"), point.ToString());
            // 只清理同一存档的自动备份，手动备份与正要恢复的备份（keep）一直保留。
            foreach (var old in Points(gameFolder).Where(old => (string?)old["world"] == identifier && !IsManualPoint(old) && (string?)old["id"] != keep).Skip(retention))
                DeleteCore(gameFolder, (string)old["id"]!);
            return id;
        }

        /// <summary>
        /// Deletes the zip before the JSON. The id is checked by PointFile first, and a missing
        /// file makes File.Delete do nothing rather than fail.
        /// </summary>
        private void DeleteCore(string gameFolder, string id)
        {
            File.Delete(PointFile(gameFolder, id, ".zip"));
            File.Delete(PointFile(gameFolder, id, ".json"));
        }

        public string CaptureWorld(string gameFolder, string identifier, string reason, int retention, CancellationToken token, Process? exitedProcess) =>
            CaptureWorldWithProgress(gameFolder, identifier, reason, retention, token, _ => { }, exitedProcess);
        public List<string> CaptureAll(TI instance, string reason, CancellationToken token, Process? exitedProcess) =>
            CaptureFolder(host.GameFolder(instance), reason, host.Retention(instance), token, exitedProcess);
        public List<string> CaptureFolder(string gameFolder, string reason, int retention, CancellationToken token, Process? exitedProcess) =>
            CaptureFolderWithProgress(gameFolder, reason, retention, token, _ => { }, exitedProcess);
        /// <summary>
        /// Taking Gate through Run makes recovery wait for any running capture or restore.
        /// Cancellation is checked only before recovery starts.
        /// </summary>
        public void RecoverPending(string gameFolder, CancellationToken token) => Run(() => { token.ThrowIfCancellationRequested(); RecoverCore(gameFolder); return 0; });

        /// <summary>启动前完成上次被打断的恢复，以免游戏读到一半替换的存档。</summary>
        public void RecoverBeforeLaunch(string gameFolder, CancellationToken token)
        {
            // Returns early when no journal exists, so no busy count, notification or hint
            // happens.
            if (!HasPendingRecovery(gameFolder)) return;
            RecoverPending(gameFolder, token);
            host.Hint("已处理上次中断的存档恢复。", false);
        }

        /// <summary>
        /// beforeCommit receives the number of extracted entries. It runs after the journal is
        /// written and before the folders are swapped.
        /// </summary>
        public string Restore(string gameFolder, string id, int retention, CancellationToken token, Action<int>? beforeCommit) =>
            RestoreWithProgress(gameFolder, id, retention, token, _ => { }, beforeCommit);
        public string CaptureWorldWithProgress(string gameFolder, string identifier, string reason, int retention, CancellationToken token, Action<double> progress, Process? exitedProcess) =>
            Run(() => CaptureCore(gameFolder, identifier, reason, retention, token, progress, exitedProcess));
        /// <summary>
        /// Passing no exited process means any running game on the folder blocks the backup.
        /// </summary>
        public List<string> CaptureAllWithProgress(TI instance, string reason, CancellationToken token, Action<double> progress) =>
            CaptureFolderWithProgress(host.GameFolder(instance), reason, host.Retention(instance), token, progress, null);

        public List<string> CaptureFolderWithProgress(string gameFolder, string reason, int retention, CancellationToken token, Action<double> progress, Process? exitedProcess) => Run(() =>
        {
            var saves = Path.Combine(gameFolder, "saves");
            // Only folders under saves that contain level.dat count as worlds. Other folders are
            // skipped.
            var worlds = (Directory.Exists(saves) ? Directory.GetDirectories(saves) : []).Where(world => File.Exists(Path.Combine(world, "level.dat"))).ToList();
            var ids = new List<string>();
            for (var i = 0; i < worlds.Count; i++)
                ids.Add(CaptureCore(gameFolder, Path.GetFileName(worlds[i]), reason, retention, token, value => progress((i + value) / worlds.Count), exitedProcess));
            return ids;
        });

        /// <summary>
        /// Backs up the current world, extracts the point beside it, writes the journal, then swaps the
        /// folders. Returns the world's label.
        /// </summary>
        public string RestoreWithProgress(string gameFolder, string id, int retention, CancellationToken token, Action<double> progress, Action<int>? beforeCommit) => Run(() =>
        {
            // An earlier interrupted restore is finished first, so its journal and folders cannot
            // clash with this one.
            RecoverCore(gameFolder);
            var point = Metadata(gameFolder, id);
            var world = (string)point["world"]!;
            var saves = Path.Combine(gameFolder, "saves");
            var target = Path.Combine(saves, world);
            // The running-game check comes after recovery, so recovery can still complete while a
            // game runs.
            if (HasActiveGame(gameFolder, null)) throw new IOException("游戏正在运行，请先关闭游戏再备份或恢复存档。");
            // The current world is backed up with keep set to the restored id. Pruning then cannot
            // delete the very point being restored, even when it is an automatic point for this
            // world. This backup fills the first half of the progress bar.
            if (Directory.Exists(target)) CaptureCore(gameFolder, world, "恢复前自动备份", retention, token, value => progress(value / 2), null, id);
            string staging = Path.Combine(saves, ".restore-" + id), old = Path.Combine(saves, ".replaced-" + id);
            try
            {
                // A staging folder left by a failed attempt with the same id is removed before
                // extraction.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                var count = Extract(PointFile(gameFolder, id, ".zip"), staging, token, value => progress(0.5 + value / 2));
                // The journal is written only after extraction completes and before any move. From
                // here RecoverCore can always leave a world at the target path.
                File.WriteAllText(Journal(gameFolder), new JObject { ["target"] = target, ["staging"] = staging, ["old"] = old }.ToString());
                // If the callback throws, the target has not moved yet. The finally's recovery
                // then deletes the staging folder and the journal, and the world stays as it was.
                beforeCommit?.Invoke(count);
                // If execution stops between these two moves, the target is missing. Recovery then
                // moves the staging folder into place.
                if (Directory.Exists(target)) Directory.Move(target, old);
                Directory.Move(staging, target);
            }
            finally
            {
                // Without a journal the failure came before it was written, so nothing else will
                // remove the staging folder.
                if (!File.Exists(Journal(gameFolder)) && Directory.Exists(staging)) Directory.Delete(staging, true);
                // After success this deletes the replaced world and the journal. After a failure
                // it puts a world back at the target if none is there.
                RecoverCore(gameFolder);
            }
            // Falls back to the world's folder name when the point has no label.
            return (string?)point["label"] ?? world;
        });

        /// <summary>
        /// Ends a restore from its journal: a missing world is taken from the extracted copy (or the
        /// replaced one), then both leftovers and the journal are removed.
        /// </summary>
        private void RecoverCore(string gameFolder)
        {
            var journal = Journal(gameFolder);
            if (!File.Exists(journal)) return;
            var state = JObject.Parse(File.ReadAllText(journal));
            string target = (string)state["target"]!, staging = (string)state["staging"]!, old = (string)state["old"]!;
            // Only when the target is missing, the staging folder is preferred, because it holds
            // the restored copy. Otherwise the replaced world is used. Example: a stop between the
            // two moves leaves both folders, so the staging folder becomes the world and the old
            // one is deleted.
            if (!Directory.Exists(target) && (Directory.Exists(staging) || Directory.Exists(old))) Directory.Move(Directory.Exists(staging) ? staging : old, target);
            foreach (var folder in new[] { staging, old })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // The journal is deleted last, so an interruption during cleanup is retried on the
            // next recovery.
            File.Delete(journal);
        }

        public bool HasPendingRecovery(string gameFolder) => File.Exists(Journal(gameFolder));

        public string DeletePoints(string gameFolder, IEnumerable<string> ids) => Run(() =>
        {
            // The message counts the ids given, whether or not their files existed.
            var list = ids.ToList();
            foreach (var id in list) DeleteCore(gameFolder, id);
            return $"已删除 {list.Count} 个存档备份";
        });

        public void OpenFolder(string gameFolder)
        {
            var store = Store(gameFolder);
            // The store is created first so the host always has a folder to open.
            Directory.CreateDirectory(store);
            host.OpenFolder(store);
        }

        public void NotifyChanged()
        {
            // Runs after every Run and when each workflow stops, so the next Summaries call
            // reloads from disk.
            ClearSummaryCache();
            host.NotifyChanged();
        }

        /// <summary>The launcher calls OnProcessStopped when the game exits.</summary>
        public void Track(TI instance, Process game) => game.EnableRaisingEvents = true;

        public void OnProcessStopped(TI instance, Process game, bool normalExit)
        {
            // Only a normal exit triggers a backup. Failures, such as another game still using the
            // folder, are only warned about and never rethrown.
            try { if (normalExit) OnNormalExit(instance, game); }
            catch (Exception ex) { host.Warn(ex, "游戏退出后的存档备份失败"); }
        }

        /// <summary>Automatic backup after a normal exit, unless it is switched off or a backup flow runs.</summary>
        public void OnNormalExit(TI instance, Process game)
        {
            // No backup is made when automatic backup is off for the instance or the interface is
            // busy.
            if (!host.AutoEnabled(instance) || host.UiBusy()) return;
            // The exited game is passed in so that it does not count as a running game that blocks
            // the capture.
            var ids = CaptureAll(instance, "游戏退出后自动备份", CancellationToken.None, game);
            // The hint is shown through Dispatch rather than directly from the calling thread.
            if (ids.Count > 0) host.Dispatch(() => host.Hint($"已自动备份 {ids.Count} 个存档", false));
        }

        public List<string> BeforeMinecraftChange(TI instance, string oldMinecraft, string newMinecraft, CancellationToken token) =>
            Same(oldMinecraft, newMinecraft) ? [] : CaptureFolder(host.GameFolder(instance), "更换游戏文件夹前自动备份", host.Retention(instance), token, null);

        /// <summary>Removes stores that were marked deleted.</summary>
        public void CleanupDeletedStores(CancellationToken token)
        {
            var root = TestRoot ?? host.ProfileAddress("world-backups");
            // Every directory under the backup root whose name ends in ".deleted" is removed
            // whole. Cancellation is checked between stores.
            foreach (var store in Directory.Exists(root) ? Directory.GetDirectories(root, "*.deleted") : [])
            {
                token.ThrowIfCancellationRequested();
                Directory.Delete(store, true);
            }
        }
    }

    internal sealed class WorldBackupHost<TI>
    {
        public Func<string, string> RemoveExtendedPrefix { get; init; } = null!;
        /// <summary>Path of a named file or folder in the profile; "world-backups" lies under the backup root.</summary>
        public Func<string, string> ProfileAddress { get; init; } = null!;
        public Func<TI, string> GameFolder { get; init; } = null!;
        public Func<TI, string> VersionPath { get; init; } = null!;
        /// <summary>
        /// The number of automatic points kept per world. Manual points and the point being
        /// restored do not count.
        /// </summary>
        public Func<TI, int> Retention { get; init; } = null!;
        public Func<TI, bool> AutoEnabled { get; init; } = null!;
        /// <summary>The list may hold nulls.</summary>
        public Func<IReadOnlyList<WorldBackupWatcher<TI>?>> Watchers { get; init; } = null!;
        public Func<string, string?> WorldLabel { get; init; } = null!;
        public Func<long, string> FormatSize { get; init; } = null!;
        public Action<Exception, string> Warn { get; init; } = null!;
        public Func<bool> UiBusy { get; init; } = null!;
        public Action<Action> Dispatch { get; init; } = null!;
        public Action NotifyChanged { get; init; } = null!;
        public Action<string> OpenFolder { get; init; } = null!;
        public Action<string, bool> Hint { get; init; } = null!;
    }

    /// <summary>One watched game process.</summary>
    internal class WorldBackupWatcher<TI>
    {
        public Process Process { get; set; } = null!;
        public TI Instance { get; set; } = default!;
        public PCL.ModWatcher.Watcher.MinecraftState State { get; set; }
    }

    /// <summary>Backup, restore or delete flows started from the user interface.</summary>
    internal sealed class WorldBackupWorkflow<TI>
    {
        private readonly WorldBackupEngine<TI> backups;
        private readonly WorldBackupWorkflowHost<TI> host;
        /// <summary>
        /// Counts flows from the moment they are handed to StartWork until Stopped runs.
        /// </summary>
        private int busy;

        public WorldBackupWorkflow(WorldBackupEngine<TI> backups, WorldBackupWorkflowHost<TI> host)
        {
            this.backups = backups;
            this.host = host;
        }

        public int BusyCount => Volatile.Read(ref busy);
        public bool IsBusy => BusyCount > 0;

        /// <summary>No ids backs up every world (or worldIdentifier); restoreId restores; deleteIds deletes.</summary>
        public void Start(TI instance, string? restoreId, IEnumerable<string>? deleteIds, string? worldIdentifier)
        {
            // Refuses to start while the launcher is busy, and shows a hint instead.
            if (host.LauncherBusy()) { host.Hint("请等待当前的启动或文件任务结束后再操作存档备份。", true); return; }
            var folder = host.GameFolder(instance);
            var ids = deleteIds?.ToList();
            // An empty delete list does nothing. A null list means this is not a delete.
            if (ids is { Count: 0 }) return;
            string title;
            Func<CancellationToken, Action<double>, string> run;
            // A restore id wins over delete ids, and both win over a plain backup.
            if (restoreId != null)
            {
                var point = backups.Metadata(folder, restoreId);
                // Any answer other than 1 (accept) cancels the flow without starting work.
                if (host.Confirm($"将把存档 {point["label"]} 恢复为 {((DateTime)point["time"]!).ToLocalTime():yyyy/MM/dd HH:mm:ss} 的备份。\n恢复前会先自动备份当前存档。", "恢复存档", "恢复") != 1) return;
                title = "恢复存档";
                // Retention is read when the task runs, not when it is set up.
                run = (token, progress) => "已恢复存档：" + backups.RestoreWithProgress(folder, restoreId, host.Retention(instance), token, progress, null);
            }
            else if (ids != null)
            {
                if (host.Confirm($"确定要删除选中的 {ids.Count} 个存档备份吗？删除后无法找回。", "删除存档备份", "删除") != 1) return;
                title = "删除存档备份";
                run = (_, _) => backups.DeletePoints(folder, ids);
            }
            else
            {
                title = "备份存档";
                // Backing up a single world wraps its one id in a list, so both paths report a
                // count.
                run = (token, progress) => "已备份 " + (worldIdentifier == null
                    ? backups.CaptureFolderWithProgress(folder, WorldBackupEngine<TI>.ManualReason, host.Retention(instance), token, progress, null)
                    : [backups.CaptureWorldWithProgress(folder, worldIdentifier, WorldBackupEngine<TI>.ManualReason, host.Retention(instance), token, progress, null)]).Count + " 个存档";
            }
            Interlocked.Increment(ref busy);
            // A shared snapshot reservation is asked for only for backups, that is when there is
            // neither a restore id nor delete ids.
            var work = new WorldBackupWork { StepName = title, Title = host.InstanceName(instance) + " " + title, SnapshotReservation = () => restoreId == null && ids == null };
            // work.Progress is read when Execute runs, so the runner can replace it after the work
            // is built.
            work.Execute = (token, setOutput) => setOutput(run(token, work.Progress));
            // Undoes the count taken above and clears the summary cache.
            work.Stopped = () => { Interlocked.Decrement(ref busy); backups.NotifyChanged(); };
            // 实例正被其他任务占用时不启动，并立即释放计数。
            if (!host.StartWork(instance, work)) { work.Stopped(); host.Hint("该实例正在被其他任务使用，请稍后再试。", true); }
        }
    }

    internal sealed class WorldBackupWorkflowHost<TI>
    {
        public Func<TI, string> GameFolder { get; init; } = null!;
        public Func<TI, string> VersionPath { get; init; } = null!;
        public Func<TI, string> InstanceName { get; init; } = null!;
        public Func<TI, int> Retention { get; init; } = null!;
        public Func<bool> LauncherBusy { get; init; } = null!;
        public Func<string, string, bool> SamePath { get; init; } = null!;
        /// <summary>Text, title, accept button; returns the button index, 1 = accept.</summary>
        public Func<string, string, string, int> Confirm { get; init; } = null!;
        public Action<string, bool> Hint { get; init; } = null!;
        public Action<Action> Dispatch { get; init; } = null!;
        /// <summary>False when the instance lock is held elsewhere.</summary>
        public Func<TI, WorldBackupWork, bool> StartWork { get; init; } = null!;
    }

    /// <summary>One unit of work the workflow hands to the launcher's task runner.</summary>
    internal class WorldBackupWork
    {
        public string StepName { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// The default ignores progress until the runner sets its own handler.
        /// </summary>
        public Action<double> Progress { get; set; } = _ => { };
        /// <summary>Runs the work; the second argument sets the task's output.</summary>
        public Action<CancellationToken, Action<string>> Execute { get; set; } = null!;
        /// <summary>True when a shared snapshot lock is enough.</summary>
        public Func<bool> SnapshotReservation { get; set; } = null!;
        /// <summary>
        /// Must run once when the work ends. The workflow relies on it to release its busy count.
        /// </summary>
        public Action Stopped { get; set; } = null!;
    }
}
