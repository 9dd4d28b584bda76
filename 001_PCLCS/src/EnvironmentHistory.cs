using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>环境还原点覆盖的游戏文件夹。</summary>
internal static class EnvironmentHistoryRules
{
    public static readonly string[] GameEnvironmentFolders = ["mods", "config", "defaultconfigs", "kubejs", "scripts", "resourcepacks", "shaderpacks"];
}

/// <summary>旧格式（versions 目录）与 MMC 格式实例的能力差异。</summary>
internal static class MmcInstanceCapabilities
{
    /// <summary>版本文件夹不是旧格式实例时抛出，说明 operationLabel 不受支持。</summary>
    public static void RequireLegacy(string versionFolder, string operationLabel) => throw new NotImplementedException();
}

internal sealed class EnvironmentHistoryHost<TInstance>
{
    public Func<string> DataRoot;
    public Func<byte[], string> Hash;
    public Action<string, byte[]> AtomicWrite;
    public Func<string, string, string> Target;
    public Func<string, string> RelativePath;
    public Func<string, string> AddSlashSuffix;
    public Func<string, string> RemoveExtendedPrefix;
    public Func<string, string> SafeName;
    public Func<string, string> Digest;
    public Action<string> EnsureNoLinks;
    public Action<string, string> EnsureWithin;
    public Func<string, string, bool> IsParentOf;
    public Func<string, string, bool> SamePath;
    public Func<string, string, List<Tuple<string, string, string>>, CancellationToken, Action<int>, string> ApplyTransaction;
    public Func<string, string, List<Tuple<string, string, string>>, CancellationToken, Action<double>, Action<int>, string> ApplyTransactionWithProgress;
    public Func<TInstance, string> VersionPath;
    public Func<TInstance, string> GameFolder;
    public Func<TInstance, string> VanillaName;
    public Func<TInstance, IEnumerable<string>> LibraryPaths;
    public Func<TInstance, IEnumerable<string>> ModLoaderVersions;
    public Func<TInstance, JObject> JsonObject;
    public Func<TInstance, bool> AutoCleanup;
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
    private int Restoring;

    public EnvironmentHistoryEngine(object gate, EnvironmentHistoryHost<TInstance> host)
    {
        Gate = gate;
        Host = host;
    }

    public object Gate { get; }
    public string TestRoot { get; set; }
    public int RestoringCount => Volatile.Read(ref Restoring);

    public int CoverageVersion(JObject point) => throw new NotImplementedException();
    public IEnumerable<string> FoldersForCoverage(int version) => throw new NotImplementedException();
    public string Store(string versionFolder) => throw new NotImplementedException();
    public bool IsGameFile(string relative) => throw new NotImplementedException();
    public bool IsGameFileCovered(string relative, int version) => throw new NotImplementedException();
    public Dictionary<string, string> Files(string versionFolder, string gameRoot) => throw new NotImplementedException();
    public Dictionary<string, string> FilesWithCoverage(string versionFolder, string gameRoot, int version) => throw new NotImplementedException();

    public string Capture(string versionFolder, string gameRoot, string label, CancellationToken token, Dictionary<string, string> dependencies, string description) =>
        CaptureWithProgress(versionFolder, gameRoot, label, token, null, dependencies, description);

    public string CaptureInstance(TInstance instance, string label, CancellationToken token) => CaptureInstanceWithProgress(instance, label, token, null);
    public string CaptureWithProgress(string versionFolder, string gameRoot, string label, CancellationToken token, Action<double> progress, Dictionary<string, string> dependencies, string description) => throw new NotImplementedException();
    public string CaptureInstanceWithProgress(TInstance instance, string label, CancellationToken token, Action<double> progress) => throw new NotImplementedException();

    public string Restore(string versionFolder, string gameRoot, string mcRoot, string id, CancellationToken token, Action<int> beforeApply, Func<string> captureBefore) =>
        RestoreWithProgress(versionFolder, gameRoot, mcRoot, id, token, null, beforeApply, captureBefore);

    public string RestoreWithProgress(string versionFolder, string gameRoot, string mcRoot, string id, CancellationToken token, Action<double> progress, Action<int> beforeApply, Func<string> captureBefore) => throw new NotImplementedException();
    public List<JObject> Points(string versionFolder) => throw new NotImplementedException();
    public bool IsManualPoint(JObject point) => throw new NotImplementedException();
    public void ApplyRetention(TInstance instance, string newestId, CancellationToken token) => throw new NotImplementedException();
    public int PruneAutomatic(string versionFolder, int keepCount, string newestId, CancellationToken token) => throw new NotImplementedException();
    public void MarkHealthy(string versionFolder, string id, bool healthy) => throw new NotImplementedException();
    public void OpenFolder(string versionFolder) => throw new NotImplementedException();
    public string DeletePoints(string versionFolder, IEnumerable<string> ids) => throw new NotImplementedException();
    public void CleanupDeletedStores(CancellationToken token) => throw new NotImplementedException();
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
    private int Busy;

    public EnvironmentHistoryWorkflow(EnvironmentHistoryEngine<TInstance> history, EnvironmentHistoryWorkflowHost<TInstance> host)
    {
        History = history;
        Host = host;
    }

    public int BusyCount => Volatile.Read(ref Busy);
    public bool IsBusy => BusyCount > 0;

    public void Start(TInstance instance, bool restore, string pointId, IEnumerable<string> deleteIds) => throw new NotImplementedException();
}
