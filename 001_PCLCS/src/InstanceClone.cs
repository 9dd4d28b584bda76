using System.Windows;
using System.Windows.Controls;

namespace PCLCS;

/// <summary>
/// 克隆分组中的一个节点：一个版本目录和从它克隆出的子节点。
/// </summary>
internal class InstanceCloneGroupNodeData<TNode> where TNode : InstanceCloneGroupNodeData<TNode>
{
    public string VersionFolder { get; set; } = "";
    public string Key { get; set; } = "";
    public TNode? Parent { get; set; }
    public List<TNode> Children { get; } = [];
}

/// <summary>
/// 一次分组计算的结果：根节点和按版本目录索引的全部节点。
/// </summary>
internal class InstanceCloneGroupSetData<TNode> where TNode : InstanceCloneGroupNodeData<TNode>
{
    public List<TNode> Roots { get; } = [];
    public Dictionary<string, TNode> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// 根据各版本目录中的克隆来源记录计算克隆分组。
/// </summary>
internal sealed class InstanceCloneGroupsEngine<TNode, TSet>
    where TNode : InstanceCloneGroupNodeData<TNode>
    where TSet : InstanceCloneGroupSetData<TNode>
{
    private readonly Func<string, string> RemoveExtendedPrefix;
    private readonly Action<string> EnsureNoLinks;
    private readonly Func<TNode> NodeFactory;
    private readonly Func<TSet> SetFactory;

    public InstanceCloneGroupsEngine(Func<string, string> removeExtendedPrefix, Action<string> ensureNoLinks, Func<TNode> nodeFactory, Func<TSet> setFactory)
    {
        RemoveExtendedPrefix = removeExtendedPrefix;
        EnsureNoLinks = ensureNoLinks;
        NodeFactory = nodeFactory;
        SetFactory = setFactory;
    }

    public TNode? Find(TSet set, string versionFolder) => set.Nodes.GetValueOrDefault(Key(versionFolder));

    public string Key(string versionFolder) => throw new NotImplementedException();

    public TSet Build(IEnumerable<string> visibleFolders, CancellationToken token) => throw new NotImplementedException();

    public List<TNode> Flatten(TNode node)
    {
        var result = new List<TNode> { node };
        foreach (var child in node.Children) result.AddRange(Flatten(child));
        return result;
    }

    public bool Contains(TNode node, string versionFolder) => Flatten(node).Any(item => item.Key == Key(versionFolder));
}

/// <summary>
/// 克隆时的用户选项。
/// </summary>
internal class InstanceCloneOptionsData
{
    public bool CopySaves { get; set; }
    public bool CopyScreenshots { get; set; }
    public bool CopyServers { get; set; }
}

/// <summary>
/// 一次克隆的结果。
/// </summary>
internal class InstanceCloneResultData
{
    public string VersionFolder { get; set; } = "";
    public string Name { get; set; } = "";
    public int FileCount { get; set; }
}

/// <summary>
/// 克隆迁移中的一项文件变更。
/// </summary>
internal class InstanceCloneMigrationChangeData
{
    public string RelativePath { get; set; } = "";
    /// <summary>add、replace 或 delete。</summary>
    public string Kind { get; set; } = "";
    public string SourceDigest { get; set; } = "";
    public string TargetDigest { get; set; } = "";
}

/// <summary>
/// 克隆迁移计划。
/// </summary>
internal class InstanceCloneMigrationPlanData<TChange> where TChange : InstanceCloneMigrationChangeData
{
    public List<TChange> Changes { get; } = [];
    public string CloneFolder { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    public string GameRoot { get; set; } = "";
    public string OldMinecraft { get; set; } = "";
    public string NewMinecraft { get; set; } = "";
    /// <summary>第三方加载器版本只读，不能迁移。</summary>
    public bool ReadOnly { get; set; }
}

/// <summary>
/// 克隆引擎回调启动器的入口。
/// </summary>
internal sealed class InstanceCloneHost<TInstance>
{
    public Func<string, string> RemoveExtendedPrefix { get; init; }
    public Func<string, string> RelativePath { get; init; }
    public Func<string, string> SafeName { get; init; }
    public Func<string, string> AddSlashSuffix { get; init; }
    public Action<string, string> EnsureWithin { get; init; }
    public Func<string, string, bool> SamePath { get; init; }
    public Func<bool> HasRunningGame { get; init; }
    public Func<bool> HasRunningSessions { get; init; }
    public Func<bool> LaunchLoading { get; init; }
    public Func<bool> WorldBackupBusy { get; init; }
    public Func<string, bool> HasActiveGame { get; init; }
    public Func<string, bool> HasPending { get; init; }
    public Func<TInstance, string> VersionPath { get; init; }
    public Func<TInstance, string> VanillaName { get; init; }
    public Func<TInstance, bool> IsFool { get; init; }
    public Func<TInstance, bool> IsSnapshot { get; init; }
    public Func<TInstance, bool> HasModLoaders { get; init; }
    public Func<TInstance, bool> ApiType { get; init; }
    public Func<int> IsolationMode { get; init; }
    public Func<string, string, string, CancellationToken, string> CaptureEnvironment { get; init; }
    public Func<string, string, List<Tuple<string, string, string>>, CancellationToken, Action<int>?, string> ApplyTransaction { get; init; }
}

/// <summary>
/// 复制实例目录、记录来源，并预览和应用克隆迁移。
/// </summary>
internal sealed class InstanceCloneEngine<TInstance, TOptions, TResult, TChange, TPlan>
    where TOptions : InstanceCloneOptionsData
    where TResult : InstanceCloneResultData
    where TChange : InstanceCloneMigrationChangeData
    where TPlan : InstanceCloneMigrationPlanData<TChange>
{
    /// <summary>来源记录在克隆版本目录中的相对路径。</summary>
    public const string OriginName = "PCL/CloneOrigin.json";

    private readonly object Gate;
    private readonly InstanceCloneHost<TInstance> Host;
    private readonly Func<TOptions> OptionsFactory;
    private readonly Func<TResult> ResultFactory;
    private readonly Func<TChange> ChangeFactory;
    private readonly Func<TPlan> PlanFactory;

    public InstanceCloneEngine(object gate, InstanceCloneHost<TInstance> host, Func<TOptions> optionsFactory, Func<TResult> resultFactory, Func<TChange> changeFactory, Func<TPlan> planFactory)
    {
        Gate = gate;
        Host = host;
        OptionsFactory = optionsFactory;
        ResultFactory = resultFactory;
        ChangeFactory = changeFactory;
        PlanFactory = planFactory;
    }

    public string NormalizeRoot(string value) => throw new NotImplementedException();

    public void EnsureNoLinks(string value) => throw new NotImplementedException();

    public string GameRootForInstance(TInstance instance) => throw new NotImplementedException();

    public string Digest(string address, CancellationToken token) => throw new NotImplementedException();

    public TResult CloneInstance(TInstance instance, string newName, TOptions options, CancellationToken token) => throw new NotImplementedException();

    public TResult Clone(string versionFolder, string gameRoot, string newName, TOptions options, CancellationToken token, Action<int>? afterFileCopied) => throw new NotImplementedException();

    public TResult CloneWithProgress(string versionFolder, string gameRoot, string newName, TOptions options, CancellationToken token, Action<double> progress, Action<int>? afterFileCopied) => throw new NotImplementedException();

    public TResult CloneInstanceWithProgress(TInstance instance, string newName, TOptions options, CancellationToken token, Action<double> progress) => throw new NotImplementedException();

    public string SourceVersionFolder(string cloneFolder) => throw new NotImplementedException();

    public TPlan PreviewMigration(string cloneFolder, string sourceGameRoot, CancellationToken token) => throw new NotImplementedException();

    public string ApplyMigration(TPlan plan, CancellationToken token, Func<string>? captureBefore, Action<string, string>? beforeMinecraftChange, Action<int>? beforeApply) => throw new NotImplementedException();
}

/// <summary>
/// 克隆界面流程回调启动器的入口。
/// </summary>
internal sealed class InstanceCloneWorkflowHost<TInstance>
{
    public Func<TInstance, string> VersionPath { get; init; }
    public Func<TInstance, string> Name { get; init; }
    public Func<string, TInstance> CreateInstance { get; init; }
    public Func<bool> HasRunningGame { get; init; }
    public Func<bool> HasRunningSessions { get; init; }
    public Func<bool> LaunchLoading { get; init; }
    public Func<bool> WorldBackupBusy { get; init; }
    public Func<string, bool> HasActiveGame { get; init; }
    public Func<bool> EnvironmentBusy { get; init; }
    public Func<bool> Updating { get; init; }
    public Func<bool> AnyLocked { get; init; }
    public Func<bool> UpdatingModFolders { get; init; }
    /// <summary>(消息, 是否成功)。</summary>
    public Action<string, bool> Hint { get; init; }
    /// <summary>(正文, 标题, 按钮 1, 按钮 2, 是否警告) → 按下的按钮序号。</summary>
    public Func<string, string, string, string, bool, int> Confirm { get; init; }
    public Action<Action> Dispatch { get; init; }
    public Action<TInstance> ResetSettingsCache { get; init; }
    public Func<TInstance, string, CancellationToken, string> CaptureInstance { get; init; }
    public Action RefreshInstances { get; init; }
    public Action NotifyChanged { get; init; }
    public Action<TInstance, InstanceCloneWork> StartWork { get; init; }
}

/// <summary>
/// 交给启动器在实例锁内运行的一次克隆或迁移任务。
/// </summary>
internal sealed class InstanceCloneWork
{
    public string StepName { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>为 true 时（迁移）同时完整锁定克隆记录中的来源版本。</summary>
    public bool LockSource { get; init; }
    /// <summary>由启动器在任务开始时设置，写入加载器进度（0~1）。</summary>
    public Action<double> Progress { get; set; } = _ => { };
    public Action<CancellationToken, Action<string>> Body { get; init; } = (_, _) => { };
    public Action OnReleaseBusy { get; init; } = () => { };
    public Action<Exception> OnSourceError { get; init; } = _ => { };
    public Action OnStopped { get; init; } = () => { };

    public void Execute(CancellationToken token, Action<string> setOutput) => Body(token, setOutput);
    public void ReleaseBusy() => OnReleaseBusy();
    public void SourceError(Exception ex) => OnSourceError(ex);
    public void Stopped() => OnStopped();
}

/// <summary>
/// 克隆与克隆迁移的界面流程：检查、确认、启动任务并通知刷新。
/// </summary>
internal sealed class InstanceCloneWorkflow<TInstance, TOptions, TResult, TChange, TPlan>
    where TOptions : InstanceCloneOptionsData
    where TResult : InstanceCloneResultData
    where TChange : InstanceCloneMigrationChangeData
    where TPlan : InstanceCloneMigrationPlanData<TChange>
{
    private readonly InstanceCloneEngine<TInstance, TOptions, TResult, TChange, TPlan> Engine;
    private readonly InstanceCloneWorkflowHost<TInstance> Host;
    private int busyCount;

    public InstanceCloneWorkflow(InstanceCloneEngine<TInstance, TOptions, TResult, TChange, TPlan> engine, InstanceCloneWorkflowHost<TInstance> host)
    {
        Engine = engine;
        Host = host;
    }

    /// <summary>(实例, 旧 Minecraft 版本, 新 Minecraft 版本, 取消)；设置时替换之前的处理器。</summary>
    public Action<TInstance, string, string, CancellationToken>? BeforeMinecraftChangeHandler { get; set; }

    public int BusyCount => Volatile.Read(ref busyCount);

    public bool IsBusy => BusyCount > 0;

    public bool CanStart(TInstance instance) => throw new NotImplementedException();

    public void Start(TInstance instance, string newName, TOptions options) => throw new NotImplementedException();

    public void Migrate(TInstance clone) => throw new NotImplementedException();
}

/// <summary>
/// 判断版本目录是启动器的旧格式（versions 目录）还是 MMC 格式的实例。
/// </summary>
internal static class MmcInstanceInspector
{
    internal sealed class Result
    {
        public bool IsLegacy { get; init; }
    }

    public static Result Read(string versionFolder) => throw new NotImplementedException();
}

/// <summary>
/// 实例克隆页面的控件。
/// </summary>
internal sealed class InstanceClonePageView
{
    public TextBox NameControl { get; init; }
    public Button CloneButton { get; init; }
    public Button MigrateButton { get; init; }
    public FrameworkElement OriginCard { get; init; }
    public TextBlock Source { get; init; }
    public TextBlock Origin { get; init; }
    public TextBlock Validation { get; init; }
    public Func<string> NameText { get; init; }
    public Action<string> SetNameText { get; init; }
    public Action ClearValidationRules { get; init; }
    public Action<string> AddFolderRule { get; init; }
    /// <summary>返回错误文本，名称可用时为空。</summary>
    public Func<string, string> ValidateNativeName { get; init; }
    public Func<bool> CopySaves { get; init; }
    public Func<bool> CopyScreenshots { get; init; }
    public Func<bool> CopyServers { get; init; }
    public Action ScrollHome { get; init; }
}

/// <summary>
/// 实例克隆页面回调启动器的入口。
/// </summary>
internal sealed class InstanceClonePageHost<TInstance, TOptions>
{
    public Func<TInstance> CurrentInstance { get; init; }
    public Func<TInstance, string> Name { get; init; }
    public Func<TInstance, string> VersionPath { get; init; }
    /// <summary>不是克隆时抛出异常。</summary>
    public Func<string, string> SourceVersionFolder { get; init; }
    public Func<string, string> SafeName { get; init; }
    public Func<bool> IsBusy { get; init; }
    public Action<bool> BindChanged { get; init; }
    public Func<TOptions> CreateOptions { get; init; }
    public Action<TInstance, string, TOptions> Start { get; init; }
    public Action<TInstance> Migrate { get; init; }
}

/// <summary>
/// 实例克隆页面的逻辑。
/// </summary>
internal sealed class InstanceClonePageController<TInstance, TOptions> where TOptions : InstanceCloneOptionsData
{
    private readonly InstanceClonePageView View;
    private readonly InstanceClonePageHost<TInstance, TOptions> Host;

    public InstanceClonePageController(InstanceClonePageView view, InstanceClonePageHost<TInstance, TOptions> host)
    {
        View = view;
        Host = host;
    }

    public TInstance? Owner { get; set; }

    public void PageLoaded()
    {
        Host.BindChanged(true);
        Refresh();
    }

    public void PageUnloaded() => Host.BindChanged(false);

    public void Refresh() => throw new NotImplementedException();

    public void ValidateName()
    {
        View.Validation.Text = View.ValidateNativeName(View.NameText());
        UpdateTaskState();
    }

    public void CloneVersion()
    {
        var options = Host.CreateOptions();
        options.CopySaves = View.CopySaves();
        options.CopyScreenshots = View.CopyScreenshots();
        options.CopyServers = View.CopyServers();
        Host.Start(Owner!, View.NameText(), options);
    }

    public void MigrateVersion() => Host.Migrate(Owner!);

    /// <summary>有克隆任务进行时两个按钮都不可用；名称无效时不能开始复制。</summary>
    public void UpdateTaskState()
    {
        var busy = Host.IsBusy();
        View.CloneButton.IsEnabled = !busy && string.IsNullOrEmpty(View.ValidateNativeName(View.NameText()));
        View.MigrateButton.IsEnabled = !busy;
    }
}
