/*
 * Runs an in-place modpack update as one background task and keeps a per-stage progress record
 * that the UI can read. The flow engine reaches the UI, downloads, the task system and instance
 * loading only through the delegates of the host object, and does the file work through the
 * package update engine. Start checks that nothing else is busy, claims a shared active flag, and
 * queues Execute. Execute walks the eight stages in order: source selection, reading, planning,
 * preview, download, optional game component build, restore point and commit, then reload. A
 * worker stop callback releases the flag however the task ends.
 */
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

/// <summary>
/// Stop keys on Running and Pending. A running stage takes the final state and a pending one
/// becomes Skipped, while Done and Skipped are left as they are.
/// </summary>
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
    /// <summary>
    /// One lock guards all three arrays and Current, so a snapshot never mixes the state of one
    /// stage with the detail of another.
    /// </summary>
    private readonly object Gate = new();
    // 下标为 PackUpdateStage 的值。
    private readonly PackUpdateStageState[] States = new PackUpdateStageState[8];
    /// <summary>
    /// Snapshot indexes these arrays by every PackUpdateStage value, so a new stage also needs all
    /// three arrays enlarged past eight.
    /// </summary>
    private readonly string[] Details = new string[8];
    private readonly double[] Values = new double[8];
    /// <summary>
    /// This is the stage most recently set to Running. The reporter from CreateProgressReporter
    /// writes its progress there.
    /// </summary>
    private PackUpdateStage Current;

    /// <summary>
    /// Pending is the first enum member, so a fresh instance already looks reset. Reset is needed
    /// only when an instance is reused for another run.
    /// </summary>
    public void Reset()
    {
        lock (Gate)
        {
            Array.Fill(States, PackUpdateStageState.Pending);
            Array.Fill(Details, null);
            Array.Fill(Values, 0);
            Current = PackUpdateStage.Prepare;
        }
    }

    /// <summary>任务结束于失败或取消：进行中的阶段记为 final，未开始的记为跳过。</summary>
    public void Stop(PackUpdateStageState final)
    {
        // Example of a failure during Download: Prepare through Preview stay Done, Download
        // becomes Failed, and Runtime through Reload become Skipped.
        lock (Gate)
            for (int i = 0; i < States.Length; i++)
                if (States[i] == PackUpdateStageState.Running) States[i] = final;
                else if (States[i] == PackUpdateStageState.Pending) States[i] = PackUpdateStageState.Skipped;
    }

    /// <summary>
    /// New snapshot objects are built while the lock is held, so the UI thread can read them
    /// afterwards without locking.
    /// </summary>
    public PackUpdateStageSnapshot[] Snapshot()
    {
        lock (Gate)
            return Enum.GetValues<PackUpdateStage>().Select(stage => new PackUpdateStageSnapshot
            { Stage = stage, State = States[(int)stage], Detail = Details[(int)stage], Progress = Values[(int)stage] }).ToArray();
    }

    /// <summary>
    /// Only Running moves Current. Only Done forces the progress to 1, so a Failed stage keeps the
    /// fraction it had reached.
    /// </summary>
    public void Set(PackUpdateStage stage, PackUpdateStageState state, string detail)
    {
        lock (Gate)
        {
            States[(int)stage] = state;
            Details[(int)stage] = detail;
            if (state == PackUpdateStageState.Running) Current = stage;
            if (state == PackUpdateStageState.Done) Values[(int)stage] = 1;
        }
    }

    /// <summary>
    /// The value is clamped, so 1.3 is stored as 1 and -0.2 as 0.
    /// </summary>
    public void SetProgress(PackUpdateStage stage, double value)
    {
        lock (Gate) Values[(int)stage] = Math.Clamp(value, 0, 1);
    }

    /// <summary>把进度写到当前进行中的阶段。</summary>
    public Action<double> CreateProgressReporter() => value =>
    {
        // Current is read under the lock and SetProgress takes the lock again. A value arriving
        // just as the stage changes goes to the stage that was read.
        PackUpdateStage stage;
        lock (Gate) stage = Current;
        SetProgress(stage, value);
    };
}

/// <summary>“正在更新”标志的原子读写。</summary>
internal static class PackUpdateFlowState
{
    /// <summary>
    /// A volatile read lets the UI thread see the flag written by the worker thread.
    /// </summary>
    public static int Read(ref int value) => Volatile.Read(ref value);
    /// <summary>
    /// Returns the old value. Start treats a return of 0 as having claimed the flag.
    /// </summary>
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

/// <summary>
/// Bundles every outside dependency of the flow engine as delegates. All delegates the flow calls
/// must be assigned before Start or Execute run.
/// </summary>
internal sealed class PackUpdateFlowHost<TPackage, TPlan, TNetFile, TVersion, TInstance, TTask, TCombo, TWorker, TProgress>
{
    /// <summary>
    /// These three share one integer flag: 0 means idle and 1 means an update is active.
    /// </summary>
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
    /// <summary>
    /// Returns 1 to go ahead. Execute treats any other value as a cancel.
    /// </summary>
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

    /// <summary>
    /// Reflects the shared flag, so it stays true from the claim in Start until the worker's stop
    /// callback.
    /// </summary>
    public bool IsUpdating => Host.ReadActive() != 0;

    /// <summary>StartSelected 预先选定的在线版本 ID；同一时间只有一次更新，由 Active 标志保证。</summary>
    private string Preselected;

    /// <summary>检查能否更新，选择来源，再把更新作为任务放进任务列表；online 为 false 时选择本地整合包文件。</summary>
    public void Start(TInstance instance, bool online, string version = null)
    {
        // Checks run in order and the first match gives the message. Only the busy check is
        // repeated atomically later, by the compare-exchange.
        string refusal = IsUpdating ? "已有整合包更新正在进行。"
            : Host.IsLocked(instance) ? "该实例正被其他任务使用，请等待其完成后再更新整合包。"
            : Host.HasRunningGame() || Host.HasRunningSessions() ? "请先关闭正在运行的游戏，再更新整合包。"
            : Host.LaunchLoading() ? "游戏正在启动，请稍后再更新整合包。"
            : Host.EnvironmentBusy() ? "环境还原点正在处理中，请稍后再更新整合包。" : null;
        if (refusal != null) { Host.HintRed(refusal); return; }
        // The local archive is picked before the flag is claimed, so dismissing the file dialog
        // leaves nothing to undo.
        string archive = null;
        if (!online)
        {
            archive = SelectArchive("选择新版本的整合包文件");
            if (archive == null) return;
        }
        // The flag is set to 1 only if it is still 0. A second Start that got past IsUpdating at
        // the same moment gets 1 back and is refused.
        if (Host.CompareExchangeActive(1, 0) != 0) { Host.HintRed("已有整合包更新正在进行。"); return; }
        // This is written only after the flag is held, so a concurrent Start cannot overwrite it.
        Preselected = version;
        var folder = Host.VersionFolder(instance);
        var task = Host.CreateStep("更新整合包", step => Execute(instance, online, archive, step));
        var combo = Host.CreateCombo($"整合包更新：{Host.Name(instance)}", task);
        var worker = Host.CreateWorker(combo, folder);
        // The stop callback is not registered yet, so on this failure the flag must be released
        // here.
        if (!Host.TryAcquire(worker, folder))
        {
            Host.ExchangeActive(0);
            Host.HintRed("该实例正被其他任务使用，请等待其完成后再更新整合包。");
            return;
        }
        // Whatever way the worker ends, this clears the flag and refreshes the button on the UI
        // thread.
        Host.OnStopped(worker, () => { Host.ExchangeActive(0); Host.UiWait(Host.RefreshButton); });
        Host.AddTaskbar(combo);
        Host.StartWorker(worker);
        // The refresh comes after the flag is set, so the button shows the update as running.
        Host.RefreshButton();
    }

    private static string BackupFolder(string versionFolder) => Path.Combine(versionFolder, "PCL", "ModpackUpdateBackups");

    public void OpenBackups(TInstance instance)
    {
        var folder = BackupFolder(Host.VersionFolder(instance));
        // Creating the folder lets the explorer open even before any backup exists. It does
        // nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        Host.Explorer(folder);
    }

    /// <summary>来源记录（Platform、ProjectId）所指项目的全部版本，先丢弃缓存以取得最新列表。</summary>
    public List<TVersion> GetAvailableVersions(JObject record)
    {
        // Platform must hold an exact ResourcePlatforms name, otherwise Enum.Parse throws.
        var id = (string)record["ProjectId"];
        Host.RemoveVersionCache(id);
        return Host.Versions(id, Enum.Parse<ResourcePlatforms>((string)record["Platform"]));
    }

    public string SelectArchive(string title) => Host.SelectFile(title);

    /// <summary>
    /// 选择在线版本并下载其整合包文件到 stage，返回文件路径；取消时为 null。
    /// 来源取自 source；没有时请玩家输入 CurseForge 或 Modrinth 项目地址。选定后 source 记为新的来源。
    /// </summary>
    public string ChooseOnline(JObject baseline, string stage, CancellationToken token, ref JObject source, TProgress progress)
    {
        // The ref source is overwritten only after a version has been downloaded, so a cancel
        // leaves the caller's source unchanged.
        var record = source;
        if (record?["ProjectId"] == null)
        {
            string address = null;
            // The prompt runs on the UI thread. A blank or whitespace-only address counts as a
            // cancel.
            Host.UiWait(() => address = Host.InputProjectAddress());
            if (string.IsNullOrWhiteSpace(address)) return null;
            record = ProjectOf(address.Trim());
        }
        // This checks for cancellation after the dialog, which may have been open a long time.
        token.ThrowIfCancellationRequested();
        var platform = Enum.Parse<ResourcePlatforms>((string)record["Platform"]);
        var versions = GetAvailableVersions(record);
        TVersion chosen = default;
        // A preselected id is matched against the Id of PCL.ResourceVersion items, and only such
        // items can match. If none matches, an exception is thrown and no dialog is shown.
        if (Preselected != null)
            chosen = versions.FirstOrDefault(item => (item as PCL.ResourceVersion)?.Id == Preselected) ?? throw new InvalidOperationException($"找不到整合包版本 {Preselected}。");
        else
        {
            // The dialog title falls back from the project's RawName to the recorded Name, then to
            // an empty string.
            var name = Host.Project((string)record["ProjectId"], platform)?.RawName ?? (string)baseline?["Name"] ?? "";
            Host.UiWait(() => chosen = Host.SelectVersion(versions, name, (string)baseline?["Version"]));
        }
        // A null choice means the version dialog was dismissed.
        if (chosen == null) return null;
        // Modrinth packs are saved as modpack.mrpack and all others as modpack.zip.
        var file = Path.Combine(stage, platform == ResourcePlatforms.Modrinth ? "modpack.mrpack" : "modpack.zip");
        Host.Download([Host.ToUpdateFile(chosen, file, null, ModLoaders.None)], token, progress);
        // VersionId is null when the chosen item is not a PCL.ResourceVersion.
        source = new JObject { ["Platform"] = platform.ToString(), ["ProjectId"] = record["ProjectId"], ["VersionId"] = (chosen as PCL.ResourceVersion)?.Id };
        return file;
    }

    /// <summary>从项目地址（modrinth.com/modpack/名称 或 curseforge.com/minecraft/modpacks/名称）得到来源记录。</summary>
    private JObject ProjectOf(string address)
    {
        // The slug is the last path segment after trailing slashes are trimmed, so an address
        // ending in /modpack/abc/ gives abc.
        var slug = address.TrimEnd('/').Split('/').Last();
        // Modrinth is tested first, and the host resolves the slug to a project id.
        if (address.Contains("modrinth.com", StringComparison.OrdinalIgnoreCase))
            return new JObject { ["Platform"] = nameof(ResourcePlatforms.Modrinth), ["ProjectId"] = Host.Project(slug, ResourcePlatforms.Modrinth).Id };
        if (!address.Contains("curseforge.com", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException($"无法识别的整合包项目地址：{address}");
        // The first hit of the search's data array is used. An empty or missing array raises
        // ArgumentException.
        var found = Host.Request($"https://api.curseforge.com/v1/mods/search?gameId=432&classId=4471&slug={Uri.EscapeDataString(slug)}")["data"]?.FirstOrDefault()
            ?? throw new ArgumentException($"在 CurseForge 上找不到整合包：{slug}");
        return new JObject { ["Platform"] = nameof(ResourcePlatforms.CurseForge), ["ProjectId"] = (string)found["id"] };
    }

    private void Stage(TTask task, PackUpdateStage stage, PackUpdateStageState state, string detail = null) => Host.SetStage(task, stage, state, detail);

    /// <summary>任务本体：读取、计划、预览、下载、构建游戏组件、创建还原点并应用，最后重新加载实例。</summary>
    public void Execute(TInstance instance, bool online, string archivePath, TTask task)
    {
        // Cancels and failures leave Execute as exceptions. A dismissed dialog becomes
        // OperationCanceledException.
        var token = Host.Cancellation(task);
        string versionFolder = Host.VersionFolder(instance), gameRoot = Host.GameRoot(instance), stage = Host.TempFolder();
        Stage(task, PackUpdateStage.Prepare, PackUpdateStageState.Running);
        // An interrupted transaction is rolled back before Detect, so the baseline describes the
        // restored files.
        if (Engine.Pending(versionFolder).Count > 0) Engine.Recover(versionFolder, gameRoot);
        var baseline = Engine.Detect(versionFolder);
        // The source may be null, and then ChooseOnline asks the player for a project address.
        var source = baseline?["Source"] as JObject;
        if (online)
        {
            // The online download reports into the first 10% of the task's progress.
            archivePath = ChooseOnline(baseline, stage, token, ref source, Host.Progress(task, 0, 0.1));
            if (archivePath == null) throw new OperationCanceledException("已取消选择整合包版本。");
        }
        Stage(task, PackUpdateStage.Prepare, PackUpdateStageState.Done);
        Stage(task, PackUpdateStage.Read, PackUpdateStageState.Running, Path.GetFileName(archivePath));
        // The archive is unpacked under the stage folder in a subfolder named files.
        var package = Engine.ReadPackage(archivePath, Path.Combine(stage, "files"), token, null);
        package.Source = source;
        Stage(task, PackUpdateStage.Read, PackUpdateStageState.Done, $"{package.Name} {package.Version}");
        Stage(task, PackUpdateStage.Plan, PackUpdateStageState.Running);
        var plan = Engine.Plan(gameRoot, baseline, package, token);
        Stage(task, PackUpdateStage.Plan, PackUpdateStageState.Done, $"{plan.Changes.Count} 项变化");
        // Overall progress is 15% after planning.
        Host.SetProgress(task, 0.15);
        Stage(task, PackUpdateStage.Preview, PackUpdateStageState.Running);
        // Without a baseline, the plan is made against the files already on disk.
        var summary = baseline == null ? "未找到该实例的整合包记录，将按新整合包比对现有文件。" : $"将从 {baseline["Version"]} 更新到 {package.Version}。";
        if (Host.Preview(summary, plan, () => Host.Version(instance)) != 1) throw new OperationCanceledException("已取消整合包更新。");
        Stage(task, PackUpdateStage.Preview, PackUpdateStageState.Done);
        Stage(task, PackUpdateStage.Download, PackUpdateStageState.Running);
        // Change downloads fill the range from 20% to 60%.
        var download = Host.Progress(task, 0.2, 0.6);
        Engine.DownloadChanges(plan, package.Stage, token, (files, cancel) => Host.Download(files, cancel, download));
        // This runs after the downloads and before the commit, which reads the same plan.
        Engine.PreserveModCollisions(plan, token);
        Stage(task, PackUpdateStage.Download, PackUpdateStageState.Done);
        var current = Host.Version(instance);
        var extraFiles = new Dictionary<string, string>();
        // A rebuild is needed if Minecraft differs or any package loader differs. For example,
        // current Forge 47.2.0 against a package's 47.3.0 rebuilds, and so does a loader the
        // instance lacks, because the lookup returns null. Loaders present only on the current
        // instance never trigger a rebuild.
        if (current.VanillaName != package.Minecraft || package.Loaders.Any(pair => current.ModLoaderVersions.GetValueOrDefault(pair.Key) != pair.Value))
        {
            Stage(task, PackUpdateStage.Runtime, PackUpdateStageState.Running, $"Minecraft {package.Minecraft}");
            var build = Path.Combine(stage, "runtime");
            var combo = Host.CreateRuntime(new PackUpdateRuntimeRequest
            {
                Name = Host.Name(instance), BuildFolder = build, Minecraft = package.Minecraft, Loaders = package.Loaders,
                MinecraftFolder = Path.GetFullPath(Path.Combine(versionFolder, "..", ".."))
            });
            // The registration cancels the combo when the token fires. RuntimeWorkload returns an
            // action that is invoked at once and runs synchronously, and the registration is
            // disposed when it returns.
            using (token.Register(() => Host.CancelCombo(combo)))
                Host.RuntimeWorkload(combo, build, value => Host.SetStageProgress(task, PackUpdateStage.Runtime, value))();
            // The workload may return normally after being cancelled, so cancellation is checked
            // here explicitly.
            token.ThrowIfCancellationRequested();
            // Every built file is keyed by its path relative to the build folder, and Commit adds
            // these alongside the plan's changes.
            foreach (var file in Directory.EnumerateFiles(build, "*", SearchOption.AllDirectories)) extraFiles[Path.GetRelativePath(build, file)] = file;
            // This runs only when the Minecraft version itself changes. Its returned list is not
            // used.
            if (current.VanillaName != package.Minecraft) Host.BeforeMinecraftChange(instance, current.VanillaName, package.Minecraft, token);
            Stage(task, PackUpdateStage.Runtime, PackUpdateStageState.Done);
        }
        else Stage(task, PackUpdateStage.Runtime, PackUpdateStageState.Skipped);
        // Progress is 70% before the restore point and commit.
        Host.SetProgress(task, 0.7);
        Stage(task, PackUpdateStage.Apply, PackUpdateStageState.Running, "创建环境还原点");
        // The restore point is taken before Commit touches any file. A null result only skips the
        // log line.
        var point = Host.CaptureHistory(instance, $"整合包更新到 {package.Version} 前", token);
        if (point != null) Host.Info($"[Modpack] 整合包更新前的环境还原点：{point}");
        // Commit returns a transaction id, which becomes the task output. The callback updates the
        // Apply detail with the count of changes applied so far.
        var id = Engine.Commit(plan, versionFolder, token, extraFiles, count => Stage(task, PackUpdateStage.Apply, PackUpdateStageState.Running, $"应用 {count} 项变化"));
        Host.Info($"[Modpack] 整合包已更新到 {package.Version}，事务 {id}");
        Stage(task, PackUpdateStage.Apply, PackUpdateStageState.Done);
        Stage(task, PackUpdateStage.Reload, PackUpdateStageState.Running);
        // The instance is reloaded after the commit so that the UI objects reflect the new files.
        ReloadInstance(instance);
        Stage(task, PackUpdateStage.Reload, PackUpdateStageState.Done);
        Host.SetOutput(task, id);
        Host.Hint($"整合包已更新到 {package.Name} {package.Version}。");
    }

    /// <summary>还原中断的文件事务并重新加载实例。</summary>
    public TInstance RecoverInstance(TInstance instance)
    {
        string versionFolder = Host.VersionFolder(instance);
        // Recovery runs only when transactions are pending, but the instance is reloaded either
        // way.
        if (Engine.Pending(versionFolder).Count > 0) Engine.Recover(versionFolder, Host.GameRoot(instance));
        return ReloadInstance(instance);
    }

    /// <summary>从磁盘重新加载实例，并替换界面上正在显示或选中的旧对象。</summary>
    public TInstance ReloadInstance(TInstance instance)
    {
        // Settings are reset before the reload so that the fresh object does not pick up stale
        // values.
        Host.ResetSettings(instance);
        var folder = Host.VersionFolder(instance);
        var fresh = Host.LoadInstance(folder);
        // Objects are swapped on the UI thread. Page and selection match by exact version folder
        // string, and each is replaced only if it points at this folder.
        Host.UiWait(() =>
        {
            if (Host.PageInstance() is { } page && Host.VersionFolder(page) == folder) Host.SetPageInstance(fresh);
            if (Host.SelectedInstance() is { } selected && Host.VersionFolder(selected) == folder) Host.SetSelectedInstance(fresh);
        });
        return fresh;
    }
}
