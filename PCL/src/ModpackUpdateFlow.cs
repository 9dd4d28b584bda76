/*
 * Connects the launcher's dialogs, loader tasks, downloads, instance lock and instance services to
 * the shared PackUpdateFlowEngine through a host object made of delegates, and forwards its entry
 * points to that engine. Each step the engine creates gets a PackUpdateStageProgress kept in a
 * weak table keyed by the loader task. The engine updates these stages while it works, and
 * GetStageSnapshot reads them later. Failure and cancellation are recorded by both the work
 * wrapper and the loader's state-change event, so either path marks the stages. Active is touched
 * only through the PackUpdateFlowState callbacks given to the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeloongCore;
using MeloongCore.Wpf;
using PCLCS;
using static PCL.ModBase;
using static PCL.ModLoader;
using static PCL.ModNet;
using static PCL.ModWatcher;
using static PCL.ModLaunch;
using static PCL.ModMain;
using static PCL.ModMinecraft;

namespace PCL;

/// <summary>
/// 就地整合包更新流程编排。把精确的整合包文件和版本 ID 映射到
/// ModNet 下载，由整合包更新链路校验压缩包并应用计划，再把磁盘状态
/// 一致的实例版本加入启动器。
/// </summary>
internal sealed class ModpackUpdateFlow
{
    /// <summary>
    /// Shared flag that is passed by ref into the ReadActive, CompareExchangeActive and
    /// ExchangeActive host callbacks; this class never sets it directly.
    /// </summary>
    private static int Active;
    /// <summary>
    /// Weak keys let a finished loader task and its stage record be collected together; a task with
    /// no entry simply gets no stage updates.
    /// </summary>
    private static readonly ConditionalWeakTable<LoaderBase, PackUpdateStageProgress> TaskStages = new();
    /// <summary>
    /// Built during type initialisation from ModpackUpdate.Engine and the host from CreateHost, so
    /// every forwarding member below shares this one engine.
    /// </summary>
    private static readonly PackUpdateFlowEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, NetFile, ResourceVersion, McInstance, LoaderTask<string, string>, LoaderCombo<string>, RedoableWorker, ProgressProvider> Engine = new(ModpackUpdate.Engine, CreateHost());

    /// <summary>
    /// Stages are reset at the start of every run, so a rerun of the same task starts clean. A
    /// cancellation is marked Cancelled and any other exception Failed, and both are rethrown so
    /// the loader still sees the outcome.
    /// </summary>
    private static LoaderTask<string, string> CreateStep(string name, Action<LoaderTask<string, string>> work)
    {
        var stages = new PackUpdateStageProgress();
        var loader = new LoaderTask<string, string>(name, current =>
        {
            stages.Reset();
            try
            {
                work(current);
            }
            catch (OperationCanceledException)
            {
                stages.Stop(PackUpdateStageState.Cancelled);
                throw;
            }
            catch
            {
                stages.Stop(PackUpdateStageState.Failed);
                throw;
            }
        });
        // Registered once per new loader; a second Add with the same key would throw.
        TaskStages.Add(loader, stages);
        // Covers failure or cancellation that reaches the loader outside the wrapped work, such as
        // a cancel from the task list.
        loader.OnStateChangedThread += (_, state, _) =>
        {
            if (state == LoadState.Failed)
            {
                stages.Stop(PackUpdateStageState.Failed);
            }
            else if (state == LoadState.Canceled)
            {
                stages.Stop(PackUpdateStageState.Cancelled);
            }
        };
        return loader;
    }

    /// <summary>
    /// Returns the snapshot of the first task in the sequence that was made by CreateStep, or null
    /// if none was. The stages are first brought into line with the loader's current state, in case
    /// the state event has not yet run.
    /// </summary>
    internal static PackUpdateStageSnapshot[] GetStageSnapshot(IEnumerable<LoaderBase> tasks)
    {
        foreach (var loader in tasks)
        {
            if (TaskStages.TryGetValue(loader, out var stages))
            {
                if (loader.State == LoadState.Canceled)
                {
                    stages.Stop(PackUpdateStageState.Cancelled);
                }
                else if (loader.State == LoadState.Failed)
                {
                    stages.Stop(PackUpdateStageState.Failed);
                }
                return stages.Snapshot();
            }
        }
        return null;
    }

    /// <summary>
    /// SetStage ignores tasks without stages, and once a task is canceled it marks the stages
    /// Cancelled instead of applying the new stage. Progress builds a sync provider scaled to the
    /// start–finish range and, when stages exist, passes the sum of its two raw values to the stage
    /// reporter on every change. SelectFile yields null when nothing is picked, through
    /// FirstOrDefault.
    /// </summary>
    private static PackUpdateFlowHost<PackUpdatePackage, PackUpdatePlan, NetFile, ResourceVersion, McInstance, LoaderTask<string, string>, LoaderCombo<string>, RedoableWorker, ProgressProvider> CreateHost() =>
        new() {
            ReadActive=()=>PackUpdateFlowState.Read(ref Active),CompareExchangeActive=(Value,Comparand)=>PackUpdateFlowState.CompareExchange(ref Active,Value,Comparand),ExchangeActive=Value=>PackUpdateFlowState.Exchange(ref Active,Value),EnvironmentBusy=()=>EnvironmentHistoryUi.IsBusy,HasRunningGame=()=>HasRunningMinecraft,HasRunningSessions=QuickPlayWorlds.HasRunningSessions,LaunchLoading=()=>McLaunchLoader.State==LoadState.Loading,IsLocked=McInstanceLock.IsLocked,
            Hint=message=>Hint(message,HintType.Blue,true),HintRed=message=>Hint(message,HintType.Red,true),SelectFile=title=>Dialogs.SelectFile(title,false,null,[(["zip","mrpack"],"整合包文件")]).FirstOrDefault(),CreateStep=CreateStep,CreateCombo=(name,step)=>new LoaderCombo<string>(name,[step]){OnStateChanged=ModDownloadLib.LoaderStateChangedHintOnly},CreateWorker=(loader,folder)=>new(LoaderFileOperation.CreateWorkload(loader,folder),nameof(CreateHost)),TryAcquire=McInstanceLock.TryAcquire,OnStopped=(worker,work)=>worker.Stopped+=work,StartWorker=worker=>worker.Start(),AddTaskbar=ModLoader.LoaderTaskbarAdd,RefreshButton=()=>FrmMain.RefreshTaskButton(false),
            Name=instance=>instance.Name,VersionFolder=instance=>instance.PathVersion,GameRoot=instance=>instance.PathIndie,Version=instance=>instance.Version,UiWait=work=>RunInUiWait(()=>work()),InputProjectAddress=()=>MyMsgBoxInput("整合包项目地址","CurseForge 或 Modrinth 整合包项目地址",""),Request=url=>ModDownload.DlModRequest(url,null,null,null),ParseVersion=ResourceVersion.FromPlatformJson,EnsureWithin=((root,fileName)=>InstanceResourceStore.EnsureWithin(root,fileName,false)),Message=((caption,title,button1,button2,warn)=>MyMsgBox(caption,title,button1,button2,"",warn,true,false,null,null,null)),Preview=Preview,SelectVersion=SelectOnlineVersion,Project=ResourceProject.FromProjectId,RemoveVersionCache=id=>ResourceProjectKey.Invalidate<List<ResourceVersion>>(ResourceVersion.ProjectFilesCache,id),Versions=ResourceVersion.FromProjectId,ToUpdateFile=((version,destination,game,loaders)=>version.ToNetFile(destination,ResourceVersion.DownloadReason.Update,game,loaders)),Download=ModpackUpdate.DownloadFilesWithProgress,TempFolder=()=>RequestTaskTempFolder(),Cancellation=task=>task.CreateCancellationToken(),
            SetProgress=(task,value)=>task.Progress=value,SetStage=((task,stage,state,detail)=>{if(!TaskStages.TryGetValue(task,out var stages))return;if(task.State==LoadState.Canceled){stages.Stop(PackUpdateStageState.Cancelled);return;}stages.Set(stage,state,detail);}),SetStageProgress=((task,stage,value)=>{if(TaskStages.TryGetValue(task,out var stages))stages.SetProgress(stage,value);}),Progress=((task,start,finish)=>{var provider=task.CreateSyncProgressProvider(start,finish);if(TaskStages.TryGetValue(task,out var stages)){var report=stages.CreateProgressReporter();provider.ProgressChanged+=_=>{var raw=provider.GetRaw();report(raw.Item1+raw.Item2);};}return provider;}),SetOutput=(task,value)=>task.Output=value,
            CreateRuntime=CreateRuntime,RuntimeWorkload=LoaderFileOperation.CreateWorkloadWithProgress,CancelCombo=build=>build.Cancel(),
            BeforeMinecraftChange=WorldBackups.BeforeMinecraftChange,CaptureHistory=EnvironmentHistory.CaptureAutomatic,ResetSettings=instance=>instance.ResetSettingsCache(),LoadInstance=folder=>new McInstance(folder).Load(),PageInstance=()=>LauncherInstanceContext.Instance,SetPageInstance=instance=>{LauncherInstanceContext.Instance=instance;FrmMain?.RefreshGlassPackUpdate();},SelectedInstance=()=>ModMinecraft.McInstanceSelected,SetSelectedInstance=instance=>ModMinecraft.McInstanceSelected=instance,Explorer=ModBase.OpenExplorer,Info=message=>Logger.Info(message,LogBehavior.None)};
    internal static bool IsUpdating => Engine.IsUpdating;

    /// <summary>
    /// Online chooses between an online version choice and a local archive; no specific version is
    /// passed.
    /// </summary>
    internal static void Start(McInstance Instance, bool Online) => Engine.Start(Instance, Online);

    internal static void OpenBackups(McInstance Instance) => Engine.OpenBackups(Instance);

    internal static List<ResourceVersion> GetAvailableVersions(JObject record) => Engine.GetAvailableVersions(record);

    /// <summary>
    /// Always takes the online path, with the version already chosen by the caller.
    /// </summary>
    internal static void StartSelected(McInstance instance, string version) => Engine.Start(instance, true, version);

    private static string SelectArchive(string Title) => Engine.SelectArchive(Title);

    /// <summary>
    /// Source is passed by ref so the engine can replace the caller's JObject.
    /// </summary>
    private static string ChooseOnline(JObject Baseline, string Stage, CancellationToken Token, ref JObject Source, ProgressProvider Progress) =>
        Engine.ChooseOnline(Baseline, Stage, Token, ref Source, Progress);

    private static void Execute(McInstance Instance, bool Online, string ArchivePath, LoaderTask<string, string> Task) => Engine.Execute(Instance, Online, ArchivePath, Task);

    internal static McInstance RecoverInstance(McInstance Instance) => Engine.RecoverInstance(Instance);

    private static McInstance ReloadInstance(McInstance Instance) => Engine.ReloadInstance(Instance);

    /// <summary>
    /// Returns the dialog's result. The preview view is built lazily by the content callback and
    /// calls Version() twice. The finally block closes and drains it synchronously only if it was
    /// created, even when the dialog throws.
    /// </summary>
    private static int Preview(string Summary, PackUpdatePlan Plan, Func<McVersion> Version)
    {
        ModpackUpdatePreviewView preview = null;
        try { return MyMsgBoxConfirmContent(Summary,"整合包更新预览","按以上选择更新",()=>preview=new(Plan,Version().VanillaName,Version().ModLoaderVersions,true)); }
        finally { preview?.CloseAndDrainAsync().GetAwaiter().GetResult(); }
    }

    private static ResourceVersion SelectOnlineVersion(List<ResourceVersion> Versions, string Name, string CurrentVersion)
    {
        var View = new ModpackVersionSelectView(Versions, Name, CurrentVersion);
        // Only result 1, the confirm button, returns the view's selection; any other result
        // returns null.
        return MyMsgBoxConfirmContent("请选择要下载并预览的整合包版本。", "选择整合包版本", "下载并预览", () => View) == 1 ? View.Selected : null;
    }

    // 复用启动所使用的加载器安装模型和安装进度处理器。不要为
    // 标准整合包 manifest 重新实现自研或 Forge 的安装逻辑。
    private static LoaderCombo<string> CreateRuntime(PackUpdateRuntimeRequest Request) => new LoaderCombo<string>("准备整合包游戏组件", ModDownloadLib.McInstallLoadersGet(new ModDownloadLib.McInstallRequest {
        NewInstanceName = Request.Name, InstanceFolder = Request.BuildFolder, Components = new McComponents(Request.Minecraft, Request.Loaders), IsIntermediateOutput = true, MinecraftFolder = Request.MinecraftFolder }));
}
