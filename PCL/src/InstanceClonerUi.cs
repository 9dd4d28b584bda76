/*
 * Runs instance cloning and clone migration as background loader tasks guarded by the instance
 * lock, and raises Changed so pages can refresh. The workflow engine takes its decisions from a
 * host of delegates over launcher state. It asks this class to start work through Run, which
 * acquires the locks, starts a RedoableWorker and puts the loader on the taskbar. Non-legacy
 * instances are sent to MmcCloneUi instead. The static constructor installs the world-backup hook
 * for a migration that changes the Minecraft version.
 */
using MeloongCore;

namespace PCL;

using static ModLaunch;
using static ModMinecraft;

/// <summary>
/// 把实例克隆和克隆迁移组织成实例操作锁内的流程，并通知界面刷新。
/// </summary>
internal sealed class InstanceClonerUi
{
    /// <summary>
    /// Raised through PublishChanged, which the host hands to the engine as NotifyChanged, and
    /// through ManagedChanged for callers outside the engine.
    /// </summary>
    internal static event ChangedEventHandler? Changed;

    internal delegate void ChangedEventHandler();

    /// <summary>
    /// Stored on the workflow engine rather than here, so replacing it changes what Service calls.
    /// </summary>
    internal static Action<McInstance, string, string, CancellationToken>? BeforeMinecraftChangeHandler
    {
        get => Service.BeforeMinecraftChangeHandler;
        set => Service.BeforeMinecraftChangeHandler = value;
    }
    private static int Busy => Service.BusyCount;
    internal static bool IsBusy => Service.IsBusy;

    /// <summary>
    /// Called once, from the Service initializer. StartWork points back to Run, so work the engine
    /// starts through this host is launched by Run.
    /// </summary>
    private static PCLCS.InstanceCloneWorkflowHost<McInstance> CreateHost()
    {
        return new PCLCS.InstanceCloneWorkflowHost<McInstance>
        {
            VersionPath = Instance => Instance.PathVersion,
            Name = Instance => Instance.Name,
            CreateInstance = VersionFolder => new McInstance(VersionFolder),
            HasRunningGame = () => ModWatcher.HasRunningMinecraft,
            HasRunningSessions = QuickPlayWorlds.HasRunningSessions,
            LaunchLoading = () => McLaunchLoader.State == ModBase.LoadState.Loading,
            WorldBackupBusy = () => WorldBackups.IsBusy,
            HasActiveGame = GameFolder => WorldBackups.HasActiveGame(GameFolder),
            EnvironmentBusy = () => EnvironmentHistoryUi.IsBusy,
            Updating = () => ModpackUpdateFlow.IsUpdating,
            AnyLocked = () => McInstanceLock.IsAnyLocked,
            UpdatingModFolders = () => PageInstanceMod.UpdatingInstanceModFolders.Any(),
            Hint = (Message, Success) => ModMain.Hint(Message, Success ? ModMain.HintType.Finish : ModMain.HintType.Critical),
            Confirm = (Text, Title, First, Second, Warning) => ModMain.MyMsgBox(Text, Title, First, Second, "", Warning),
            Dispatch = Work => ModBase.RunInUi(Work),
            ResetSettingsCache = Instance => Instance.ResetSettingsCache(),
            CaptureInstance = EnvironmentHistory.CaptureInstance,
            RefreshInstances = () => ModLoader.LoaderFolderRun(McInstanceListLoader, McFolderSelected, ModLoader.LoaderFolderRunType.ForceRun, 1, "versions\\", false),
            NotifyChanged = PublishChanged,
            StartWork = Run
        };
    }

    private static void PublishChanged() => Changed?.Invoke();
    internal static void ManagedChanged() => PublishChanged();

    private static bool CanStart(McInstance Instance)
    {
        return Service.CanStart(Instance);
    }

    /// <summary>
    /// 按实例格式选择克隆流程，并启动一次异步克隆。
    /// </summary>
    internal static void Start(McInstance Instance, string NewName, InstanceCloneOptions Options)
    {
        // Only an instance that the inspector reads as non-legacy goes to MmcCloneUi. A legacy
        // instance, and a null one, go to the generic workflow.
        if (Instance != null && !PCLCS.MmcInstanceInspector.Read(Instance.PathVersion).IsLegacy)
        {
            MmcCloneUi.Start(Instance, NewName, Options);
            return;
        }

        Service.Start(Instance, NewName, Options);
    }

    /// <summary>
    /// 让克隆根据已保存来源记录预览并追补版本差异，成功后仍保持克隆实例身份。
    /// </summary>
    internal static void Migrate(McInstance CloneInstance)
    {
        Service.Migrate(CloneInstance);
    }

    /// <summary>
    /// Runs one unit of engine work as a single-step loader wrapped in a RedoableWorker, started
    /// only after the needed locks are held. Each early exit calls Work.ReleaseBusy before
    /// returning.
    /// </summary>
    private static void Run(McInstance Instance, PCLCS.InstanceCloneWork Work)
    {
        var StepTask = new ModLoader.LoaderTask<string, string>(Work.StepName, Task =>
        {
            // The token comes from the loader task itself, which ties the work's cancellation to
            // that task.
            var Token = Task.CreateCancellationToken();
            // Progress is bridged to the task's Progress property in both directions.
            Work.Progress = PCLCS.FileTaskProgress.ForTask(() => Task.Progress, Value => Task.Progress = Value);
            Work.Execute(Token, Output => Task.Output = Output);
        });
        var Loader = new ModLoader.LoaderCombo<string>(Work.Title, [StepTask])
        {
            OnStateChanged = ModDownloadLib.LoaderStateChangedHintOnly
        };
        // Set when a lock step fails after the runner already owns the instance lock. The runner
        // is then still started, but its body skips ApplyWorkload.
        var Abandoned = false;
        var ApplyWorkload = LoaderFileOperation.CreateWorkload(Loader, Instance.PathVersion);
        var Runner = new RedoableWorker(() =>
        {
            if (!Abandoned) ApplyWorkload();
        }, "Run");
        // Work that locks its source takes the full instance lock; other work takes only a
        // snapshot lock.
        var Acquired = Work.LockSource
            ? McInstanceLock.TryAcquire(Runner, Instance.PathVersion)
            : McInstanceLock.TryAcquireSnapshot(Runner, Instance.PathVersion);
        if (!Acquired)
        {
            Work.ReleaseBusy();
            return;
        }
        if (Work.LockSource)
        {
            try
            {
                // The second lock is on the source folder read from the clone's origin record, so
                // the clone and its source are held together.
                if (!McInstanceLock.TryAcquire(Runner, InstanceCloner.SourceVersionFolder(Instance.PathVersion)))
                {
                    Abandoned = true;
                    Runner.Start();
                    Work.ReleaseBusy();
                    return;
                }
            }
            catch (Exception Ex)
            {
                // Reading the origin record can throw. The error goes to Work.SourceError after
                // the same abandon and release steps as a refused lock.
                Abandoned = true;
                Runner.Start();
                Work.ReleaseBusy();
                Work.SourceError(Ex);
                return;
            }
        }

        // Stopped is subscribed before Start, so the handler is in place even if the runner
        // finishes at once.
        Runner.Stopped += () => Work.Stopped();
        Runner.Start();
        ModLoader.LoaderTaskbarAdd(Loader);
        ModMain.FrmMain.RefreshTaskButton();
    }

    /// <summary>
    /// 实例克隆界面流程服务。
    /// </summary>
    internal static readonly PCLCS.InstanceCloneWorkflow<McInstance, InstanceCloneOptions, InstanceCloneResult, InstanceCloneMigrationChange, InstanceCloneMigrationPlan> Service = new PCLCS.InstanceCloneWorkflow<McInstance, InstanceCloneOptions, InstanceCloneResult, InstanceCloneMigrationChange, InstanceCloneMigrationPlan>(InstanceCloner.Service, CreateHost());

    /// <summary>
    /// Like a modpack update, a migration that changes the Minecraft version backs up the worlds first.
    /// </summary>
    static InstanceClonerUi()
    {
        // Runs after the Service initializer, so the setter can store the handler on the engine.
        BeforeMinecraftChangeHandler = (Instance, OldMinecraft, NewMinecraft, Token) => WorldBackups.BeforeMinecraftChange(Instance, OldMinecraft, NewMinecraft, Token);
    }
}
