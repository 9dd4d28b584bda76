/*
 * Finds where world backups and environment restore points are stored under the current game data
 * root, and moves that storage to a new folder as a background loader task. The Location getter
 * caches one BackupStorageLocation per full root path and rebuilds it when the root changes.
 * StartMove claims the changing flag, checks that no game or file task is busy, and queues a
 * loader whose task calls MoveTo. MoveTo holds both the world-backup gate and the restore-point
 * gate while the copy runs. The flag is cleared when the worker stops, or at once if setup throws.
 */
using MeloongCore.Extensions;
using PCLCS;

namespace PCL;

internal static class BackupStorage
{
    private static BackupStorageLocation location;
    private static string profile;
    private static readonly object resolverGate = new();

    /// <summary>
    /// Yields a registry-backed preference store, or null whenever LocalGameData.TestRoot is set;
    /// it is called each time a new location is built.
    /// </summary>
    internal static Func<IBackupStoragePreference> PreferenceFactory = () =>
        LocalGameData.TestRoot is null ? new BackupStorageRegistryStore() : null;

    internal static BackupStorageLocation Location
    {
        get
        {
            lock (resolverGate)
            {
                var profileRoot = Path.GetFullPath(LocalGameData.Root);
                // The root comparison ignores case, so C:\Game and c:\game reuse the cached
                // location, while any other root builds a new one with a fresh preference.
                if (location is null || !string.Equals(profile, profileRoot, StringComparison.OrdinalIgnoreCase))
                {
                    location = new BackupStorageLocation(profileRoot, PreferenceFactory());
                    profile = profileRoot;
                }
                return location;
            }
        }
    }

    internal static string Root => Location.Root;
    /// <summary>
    /// 0 when idle and 1 while a move started by StartMove is running; it is written only through
    /// Interlocked and read through Volatile.
    /// </summary>
    private static int changing;
    internal static bool IsChanging => Volatile.Read(ref changing) != 0;

    /// <summary>
    /// Throws if Minecraft is running, a launch is loading, backups or restore-point history are
    /// busy, an instance deletion is active, or any visible taskbar task is loading. ownTask is
    /// left out of the taskbar check so that the move's own loader does not block itself.
    /// </summary>
    private static void EnsureIdle(ModLoader.LoaderBase ownTask = null)
    {
        if (ModWatcher.HasRunningMinecraft || ModLaunch.McLaunchLoader.State == ModBase.LoadState.Loading ||
            WorldBackups.IsBusy || EnvironmentHistoryUi.IsBusy || InstanceDeletionOperation.HasActiveOperations ||
            ModLoader.LoaderTaskbar.Any(Task => Task.Show && Task.State == ModBase.LoadState.Loading && !ReferenceEquals(Task, ownTask)))
            throw new IOException("请等待游戏和文件任务结束后，再更改备份存储位置。");
    }

    internal static BackupStorageMoveResult MoveTo(string target, System.Threading.CancellationToken token, Action<double> progress = null, ModLoader.LoaderBase ownTask = null)
    {
        // 不等待可能长时间运行的备份操作；冲突时原数据和配置保持原状。
        if (!Monitor.TryEnter(WorldBackups.Service.Gate))
            throw new IOException("世界备份正在处理，请稍后再试。");
        try
        {
            // The gates are taken in a fixed order (world backups first) and released in reverse
            // by the nested finally blocks, so a failed second TryEnter still releases the first
            // gate.
            if (!Monitor.TryEnter(EnvironmentHistory.Service.Gate))
                throw new IOException("环境还原点正在处理，请稍后再试。");
            try
            {
                // The idle check runs again here, with both gates held, because StartMove's check
                // ran before the task was queued.
                EnsureIdle(ownTask);
                var result = Location.MoveTo(target, token, progress);
                // The summary cache is cleared only after a successful move; if MoveTo throws, the
                // cache is left as it was.
                WorldBackups.ClearSummaryCache();
                return result;
            }
            finally { Monitor.Exit(EnvironmentHistory.Service.Gate); }
        }
        finally { Monitor.Exit(WorldBackups.Service.Gate); }
    }

    internal static bool StartMove(string target, Action<BackupStorageMoveResult, Exception, bool> stopped)
    {
        // The atomic 0-to-1 claim means a second call made during a move returns false without
        // starting anything.
        if (Interlocked.CompareExchange(ref changing, 1, 0) != 0) return false;
        try
        {
            EnsureIdle();
            BackupStorageMoveResult result = null;
            Exception failure = null;
            var canceled = false;
            // The task body reads loader when it runs, and loader is assigned before worker.Start,
            // so the combo is passed as ownTask to the idle check.
            ModLoader.LoaderCombo<string> loader = null;
            var task = new ModLoader.LoaderTask<string, string>("复制并校验备份数据", Task =>
            {
                try
                {
                    result = MoveTo(target, Task.CreateCancellationToken(),
                        FileTaskProgress.ForTask(() => Task.Progress, Value => Task.Progress = Value), loader);
                    Task.Output = result.Root;
                }
                catch (Exception Ex) when (!Ex.IsCanceled()) { failure = Ex; throw; }
            });
            loader = new ModLoader.LoaderCombo<string>("更改备份与还原点存储位置", new[] { task });
            var worker = new MeloongCore.RedoableWorker(LoaderFileOperation.CreateWorkload(loader, target), nameof(StartMove));
            // ??= keeps the error already caught inside the task in preference to the one the
            // worker reports later.
            worker.Failed += Error => failure ??= Error;
            worker.Canceled += () => canceled = true;
            worker.Stopped += () =>
            {
                // The flag is released before the UI callback is posted, and the callback gets a
                // null error whenever the move was canceled.
                Interlocked.Exchange(ref changing, 0);
                ModBase.RunInUi(() => stopped(result, canceled ? null : failure, canceled), false);
            };
            worker.Start(default);
            ModLoader.LoaderTaskbarAdd(loader);
            ModMain.FrmMain?.RefreshTaskButton(false);
            return true;
        }
        catch
        {
            // If the idle check or the loader setup throws, the flag is released so that a later
            // move can still start.
            Interlocked.Exchange(ref changing, 0);
            throw;
        }
    }
}
