/*
 * Connects the right-click environment history workflow to the launcher. A single static
 * EnvironmentHistoryWorkflow is built over EnvironmentHistory.Service and a host whose delegates
 * expose launcher state, instance paths, dialogs, hints and UI-thread dispatch. Start forwards a
 * restore or delete request to that workflow. When the workflow has work to run, it calls back
 * into StartWork, which wraps the work in a one-task loader, takes the instance lock and shows it
 * in the task bar. Changed is raised whenever the host's NotifyChanged delegate is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using MeloongCore;
using static PCL.ModBase;
using static PCL.ModLoader;
using static PCL.ModMinecraft;
using static PCL.ModMain;
using static PCL.ModWatcher;
using PCLCS;

namespace PCL
{
    /// <summary>
    /// 右键环境历史界面，以及其与执行器和更新流程之间的桥接。
    /// </summary>
    internal sealed class EnvironmentHistoryUi
    {
        internal delegate void ChangedEventHandler();
        /// <summary>
        /// Raised by PublishChanged on whatever thread the workflow calls NotifyChanged from.
        /// Nothing here marshals it to the UI thread, unlike WorldBackups.PublishChanged, so
        /// handlers must cope with being called off the UI thread.
        /// </summary>
        internal static event ChangedEventHandler Changed;
        /// <summary>
        /// Created during type initialization. CreateHost only captures delegates and method
        /// groups, so none of the launcher state it reads is touched until the workflow invokes a
        /// delegate.
        /// </summary>
        internal static readonly EnvironmentHistoryWorkflow<McInstance> Service = new EnvironmentHistoryWorkflow<McInstance>(EnvironmentHistory.Service, CreateHost());

        private static int Busy => Service.BusyCount;

        /// <summary>
        /// 环境历史工作流是否正在执行。
        /// </summary>
        internal static bool IsBusy => Service.IsBusy;

        /// <summary>
        /// 把右键菜单的 WPF/ModLoader 交互绑定到无界面环境工作流。
        /// </summary>
        private static EnvironmentHistoryWorkflowHost<McInstance> CreateHost() => new EnvironmentHistoryWorkflowHost<McInstance>
        {
            HasRunningGame = () => ModWatcher.HasRunningMinecraft,
            HasRunningSessions = QuickPlayWorlds.HasRunningSessions,
            LaunchLoading = () => ModLaunch.McLaunchLoader.State == LoadState.Loading,
            Updating = () => ModpackUpdateFlow.IsUpdating,
            AnyLocked = () => McInstanceLock.IsAnyLocked,
            UpdatingModFolders = () => PageInstanceMod.UpdatingInstanceModFolders.Any(),
            VersionPath = Instance => Instance.PathVersion,
            GameFolder = Instance => Instance.PathIndie,
            Name = Instance => Instance.Name,
            HasPending = VersionFolder => ModpackUpdate.Pending(VersionFolder).Any(),
            RecoverInstance = ModpackUpdateFlow.RecoverInstance,
            SamePath = (Left, Right) => PathUtils.IsSame(Left, Right),
            Confirm = (Text, Title, First, Second, Warning) => MyMsgBox(Text, Title, First, Second, "", Warning, true),
            SelectPoint = SelectPoint,
            HintError = Message => Hint(Message, HintType.Red, true),
            Dispatch = Work => RunInUi(Work, false),
            DispatchWait = Work => RunInUiWait(Work),
            NotifyChanged = PublishChanged,
            ResetSettingsCache = Instance => Instance.ResetSettingsCache(),
            CreateLoadedInstance = VersionFolder => new McInstance(VersionFolder).Load(),
            ClearIniCache = FileName => IniClearCache(FileName),
            PageInstance = () => LauncherInstanceContext.Instance,
            SelectedInstance = () => McInstanceSelected,
            SetPageInstance = Value => LauncherInstanceContext.Instance = Value,
            SetSelectedInstance = Value => McInstanceSelected = Value,
            RefreshPageName = () => FrmMain.PageNameRefresh(),
            StartWork = StartWork
        };

        /// <summary>
        /// 在界面线程中让用户选择环境还原点。
        /// </summary>
        private static int? SelectPoint(IEnumerable<EnvironmentHistoryChoice> Choices)
        {
            // Stays null unless the dialog callback assigns it, so the caller gets null whenever
            // SelectChoice yields no index.
            var Choice = default(int?);
            // RunInUiWait blocks the calling thread until the dialog work finishes. This lets a
            // workflow running off the UI thread read the user's choice synchronously through the
            // captured local.
            RunInUiWait(() => Choice = SelectChoice(Choices.Select(item => new DialogChoice(item.Text, item.ToolTip)),
                "选择环境还原点", "下一步", "取消"));
            return Choice;
        }

        /// <summary>
        /// 通知环境历史摘要已变化。
        /// </summary>
        private static void PublishChanged() => Changed?.Invoke();

        /// <summary>
        /// 启动恢复或删除操作。
        /// </summary>
        internal static void Start(McInstance Instance, bool Restore, string PointId = null,
            IEnumerable<string> DeleteIds = null) => Service.Start(Instance, Restore, PointId, DeleteIds);

        /// <summary>
        /// 把环境历史工作交给版本锁和统一运行时；成功启动后立即返回。
        /// </summary>
        private static bool StartWork(McInstance Instance, EnvironmentHistoryWork Work)
        {
            // The single loader task creates its cancellation token from the task info, so the
            // loader's stop button reaches Work.Execute. Progress is bridged both ways through
            // TaskInfo.Progress, and every output string replaces TaskInfo.Output.
            var Task = new LoaderTask<string, string>(Work.StepName, TaskInfo =>
            {
                var Token = TaskInfo.CreateCancellationToken();
                Work.Progress = FileTaskProgress.ForTask(() => TaskInfo.Progress, Value => TaskInfo.Progress = Value);
                Work.Execute(Token, Output => TaskInfo.Output = Output);
            });
            var Combo = new LoaderCombo<string>(Work.Title, new LoaderTask<string, string>[] { Task })
            { OnStateChanged = ModDownloadLib.LoaderStateChangedHintOnly };
            var Worker = new RedoableWorker(LoaderFileOperation.CreateWorkload(Combo, Instance.PathVersion));
            // Snapshot reservations take the lock through TryAcquireSnapshot and all other work
            // through TryAcquire. Both are keyed by the instance's version path, the same path the
            // workload was created with.
            var Acquired = Work.SnapshotReservation()
                ? McInstanceLock.TryAcquireSnapshot(Worker, Instance.PathVersion)
                : McInstanceLock.TryAcquire(Worker, Instance.PathVersion);
            // If the lock is not acquired, the worker has not been started and nothing is shown.
            // False tells the workflow that the work did not begin.
            if (!Acquired) return false;
            // The handler is attached before Start, so it is already in place however soon the
            // worker stops.
            Worker.Stopped += () => Work.Stopped();
            Worker.Start();
            // Only after a successful start is the combo added to the task bar and the task button
            // refreshed.
            LoaderTaskbarAdd(Combo);
            FrmMain.RefreshTaskButton();
            return true;
        }
    }
}
