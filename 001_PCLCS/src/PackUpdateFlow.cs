using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>整合包更新流程的阶段。</summary>
internal enum PackUpdateStage
{
    Prepare,
    Read,
    Plan,
    Preview,
    Download,
    Runtime,
    Apply,
    Reload
}

internal enum PackUpdateStageState
{
    Pending,
    Running,
    Done,
    Skipped,
    Failed,
    Cancelled
}

/// <summary>任务列表中一个阶段的只读快照。</summary>
internal sealed class PackUpdateStageSnapshot
{
    public PackUpdateStage Stage { get; init; }
    public PackUpdateStageState State { get; init; }
    public string Detail { get; init; }
    public double Progress { get; init; }
}

/// <summary>
/// 一次更新任务的阶段进度；工作线程写入，界面线程读取。
/// </summary>
internal sealed class PackUpdateStageProgress
{
    public void Reset() => throw new NotImplementedException();
    public void Stop(PackUpdateStageState final) => throw new NotImplementedException();
    public PackUpdateStageSnapshot[] Snapshot() => throw new NotImplementedException();
    public void Set(PackUpdateStage stage, PackUpdateStageState state, string detail) => throw new NotImplementedException();
    public void SetProgress(PackUpdateStage stage, double value) => throw new NotImplementedException();
    public Action<double> CreateProgressReporter() => throw new NotImplementedException();
}

/// <summary>“正在更新”标志的原子读写。</summary>
internal static class PackUpdateFlowState
{
    public static int Read(ref int value) => Volatile.Read(ref value);
    public static int CompareExchange(ref int target, int value, int comparand) => Interlocked.CompareExchange(ref target, value, comparand);
    public static int Exchange(ref int target, int value) => Interlocked.Exchange(ref target, value);
}

/// <summary>为新整合包版本构建游戏组件的请求。</summary>
internal sealed class PackUpdateRuntimeRequest
{
    public string Name { get; set; }
    public string BuildFolder { get; set; }
    public string Minecraft { get; set; }
    public Dictionary<ModLoaders, string> Loaders { get; set; }
    public string MinecraftFolder { get; set; }
}

internal sealed class PackUpdateFlowHost<TPackage, TPlan, TNetFile, TVersion, TInstance, TTask, TCombo, TWorker, TProgress>
{
    public Func<int> ReadActive;
    public Func<int, int, int> CompareExchangeActive;
    public Func<int, int> ExchangeActive;
    public Func<bool> EnvironmentBusy;
    public Func<bool> HasRunningGame;
    public Func<bool> HasRunningSessions;
    public Func<bool> LaunchLoading;
    public Func<TInstance, bool> IsLocked;
    public Action<string> Hint;
    public Action<string> HintRed;
    public Func<string, string> SelectFile;
    public Func<string, Action<TTask>, TTask> CreateStep;
    public Func<string, TTask, TCombo> CreateCombo;
    public Func<TCombo, string, TWorker> CreateWorker;
    public Func<TWorker, string, bool> TryAcquire;
    public Action<TWorker, Action> OnStopped;
    public Action<TWorker> StartWorker;
    public Action<TCombo> AddTaskbar;
    public Action RefreshButton;
    public Func<TInstance, string> Name;
    public Func<TInstance, string> VersionFolder;
    public Func<TInstance, string> GameRoot;
    public Func<TInstance, McVersion> Version;
    public Action<Action> UiWait;
    public Func<string> InputProjectAddress;
    public Func<string, JToken> Request;
    public Func<JObject, ResourceTypes, TVersion> ParseVersion;
    public Action<string, string> EnsureWithin;
    public Func<string, string, string, string, bool, int> Message;
    public Func<string, TPlan, Func<McVersion>, int> Preview;
    public Func<List<TVersion>, string, string, TVersion> SelectVersion;
    public Func<string, ResourcePlatforms, ResourceProjectModelData> Project;
    public Action<string> RemoveVersionCache;
    public Func<string, ResourcePlatforms, List<TVersion>> Versions;
    public Func<TVersion, string, string, ModLoaders, TNetFile> ToUpdateFile;
    public Action<List<TNetFile>, CancellationToken, TProgress> Download;
    public Func<string> TempFolder;
    public Func<TTask, CancellationToken> Cancellation;
    public Action<TTask, double> SetProgress;
    public Action<TTask, PackUpdateStage, PackUpdateStageState, string> SetStage;
    public Action<TTask, PackUpdateStage, double> SetStageProgress;
    public Func<TTask, double, double, TProgress> Progress;
    public Action<TTask, string> SetOutput;
    public Func<PackUpdateRuntimeRequest, TCombo> CreateRuntime;
    /// <summary>把组件安装组合包装为带进度的工作：组合、目标文件夹、进度回调。</summary>
    public Func<TCombo, string, Action<double>, Action> RuntimeWorkload;
    public Action<TCombo> CancelCombo;
    public Func<TInstance, string, string, CancellationToken, List<string>> BeforeMinecraftChange;
    public Func<TInstance, string, CancellationToken, string> CaptureHistory;
    public Action<TInstance> ResetSettings;
    public Func<string, TInstance> LoadInstance;
    public Func<TInstance> PageInstance;
    public Action<TInstance> SetPageInstance;
    public Func<TInstance> SelectedInstance;
    public Action<TInstance> SetSelectedInstance;
    public Action<string> Explorer;
    public Action<string> Info;
}

/// <summary>
/// 就地整合包更新流程：选择来源、读取、计划、预览、下载、构建组件、应用、重新加载实例。
/// </summary>
internal sealed class PackUpdateFlowEngine<TFile, TPackage, TChange, TPlan, TNetFile, TVersion, TInstance, TTask, TCombo, TWorker, TProgress>
    where TFile : PackUpdateFileData
    where TPackage : PackUpdatePackageData<TFile>
    where TChange : PackUpdateChangeData<TFile>
    where TPlan : PackUpdatePlanData<TPackage, TChange>
{
    private readonly PackUpdateEngine<TFile, TPackage, TChange, TPlan, TNetFile> Engine;
    private readonly PackUpdateFlowHost<TPackage, TPlan, TNetFile, TVersion, TInstance, TTask, TCombo, TWorker, TProgress> Host;

    public PackUpdateFlowEngine(PackUpdateEngine<TFile, TPackage, TChange, TPlan, TNetFile> engine,
        PackUpdateFlowHost<TPackage, TPlan, TNetFile, TVersion, TInstance, TTask, TCombo, TWorker, TProgress> host)
    {
        Engine = engine;
        Host = host;
    }

    public bool IsUpdating => Host.ReadActive() != 0;

    public void Start(TInstance instance, bool online, string version = null) => throw new NotImplementedException();
    public void OpenBackups(TInstance instance) => throw new NotImplementedException();
    public List<TVersion> GetAvailableVersions(JObject record) => throw new NotImplementedException();
    public string SelectArchive(string title) => Host.SelectFile(title);
    public string ChooseOnline(JObject baseline, string stage, CancellationToken token, ref JObject source, TProgress progress) => throw new NotImplementedException();
    public void Execute(TInstance instance, bool online, string archivePath, TTask task) => throw new NotImplementedException();
    public TInstance RecoverInstance(TInstance instance) => throw new NotImplementedException();
    public TInstance ReloadInstance(TInstance instance) => throw new NotImplementedException();
}
