/*
 * Runs world backup restore and delete requests from the UI through a WorldBackupWorkflow layered
 * on WorldBackups.Service. Its host supplies instance paths, retention, a launcher-busy check,
 * confirmation dialogs, hints and UI dispatch. Start forwards a request, and the workflow calls
 * back into StartWork to run the work as a stoppable loader task under the instance lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeloongCore;
using static PCL.ModBase;
using static PCL.ModLoader;
using static PCL.ModMain;
using static PCL.ModMinecraft;
using PCLCS;

namespace PCL
{
    /// <summary>
    /// 通过 ModLoader 运行游戏存档流程，复用批量下载的通知栏和停止按钮
    /// </summary>
    internal sealed class WorldBackupsUi
    {
        /// <summary>
        /// Building this reads WorldBackups.Service, which runs that class's type initializer
        /// first. In the host, LauncherBusy is true if a launch is loading, a modpack is updating,
        /// environment history is busy, any instance is locked or any mod folder update is running.
        /// </summary>
        internal static readonly WorldBackupWorkflow<McInstance> Service = new WorldBackupWorkflow<McInstance>(WorldBackups.Service, CreateHost());

        private static int Busy => Service.BusyCount;

        /// <summary>
        /// <see cref="WorldBackupWorkflow{TInstance}.IsBusy"/> 的静态别名。
        /// </summary>
        internal static bool IsBusy => Service.IsBusy;

        /// <summary>
        /// 绑定游戏存档工作流的 WPF/ModLoader 依赖。
        /// </summary>
        private static WorldBackupWorkflowHost<McInstance> CreateHost() => new WorldBackupWorkflowHost<McInstance>
        {
            GameFolder = Instance => Instance.PathIndie,
            VersionPath = Instance => Instance.PathVersion,
            InstanceName = Instance => Instance.Name,
            Retention = Instance => BackupPreferences.WorldRetention(Instance),
            LauncherBusy = () => ModLaunch.McLaunchLoader.State == LoadState.Loading || ModpackUpdateFlow.IsUpdating ||
                EnvironmentHistoryUi.IsBusy || McInstanceLock.IsAnyLocked || PageInstanceMod.UpdatingInstanceModFolders.Any(),
            SamePath = (Left, Right) => PathUtils.IsSame(Left, Right),
            Confirm = (Text, Title, Accept) => MyMsgBox(Text, Title, Accept, "取消", "", true, true),
            Hint = WorldBackups.PublishHint,
            Dispatch = Work => RunInUi(Work, false),
            StartWork = StartWork
        };

        internal static void Start(McInstance Instance, string RestoreId = null,
            IEnumerable<string> DeleteIds = null, string WorldIdentifier = null) => Service.Start(Instance, RestoreId, DeleteIds, WorldIdentifier);

        /// <summary>
        /// 把游戏层流程注册为可停止的 PCL 加载器任务
        /// </summary>
        private static bool StartWork(McInstance Instance, WorldBackupWork Work)
        {
            // Same shape as the environment history StartWork: one loader task whose cancellation
            // token, progress and output are all tied to its task info, so the stop button and
            // progress bar reach the work.
            var Task = new LoaderTask<string, string>(Work.StepName, TaskInfo =>
            {
                var Token = TaskInfo.CreateCancellationToken();
                Work.Progress = FileTaskProgress.ForTask(() => TaskInfo.Progress, Value => TaskInfo.Progress = Value);
                Work.Execute(Token, Output => TaskInfo.Output = Output);
            });
            var Combo = new LoaderCombo<string>(Work.Title, new LoaderTask<string, string>[] { Task })
            { OnStateChanged = ModDownloadLib.LoaderStateChangedHintOnly };
            var Worker = new RedoableWorker(LoaderFileOperation.CreateWorkload(Combo, Instance.PathVersion));
            var Acquired = Work.SnapshotReservation()
                ? McInstanceLock.TryAcquireSnapshot(Worker, Instance.PathVersion)
                : McInstanceLock.TryAcquire(Worker, Instance.PathVersion);
            // A false return means the lock was not acquired, so nothing was started or added to
            // the task bar.
            if (!Acquired) return false;
            // Hooked before Start, so Work.Stopped runs whenever the worker stops.
            Worker.Stopped += () => Work.Stopped();
            Worker.Start();
            LoaderTaskbarAdd(Combo);
            FrmMain.RefreshTaskButton();
            return true;
        }
    }
}
