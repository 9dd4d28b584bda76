/*
 * Defines the launcher-side types for instance cloning and binds them to the generic PCLCS
 * engines. The group node, set, options, result, change and plan classes only close the generic
 * data bases over themselves, so the engines can create them through the factory lambdas.
 * InstanceCloneGroups and InstanceCloner are static facades whose methods forward unchanged to one
 * shared engine each. InstanceCloner's engine also receives a host of delegates, through which it
 * queries running games, backups, pending updates, settings and path helpers in the rest of the
 * launcher. InstanceCloneGroups is given InstanceCloner.EnsureNoLinks, so grouping applies the
 * same link check as cloning.
 */
using MeloongCore;
using MeloongCore.Extensions;

namespace PCL;

using static ModLaunch;
using static ModMinecraft;

/// <summary>
/// 实例克隆分组中的节点。
/// </summary>
internal sealed class InstanceCloneGroupNode : PCLCS.InstanceCloneGroupNodeData<InstanceCloneGroupNode>
{
    /// <summary>
    /// 创建克隆分组节点。
    /// </summary>
    public InstanceCloneGroupNode()
    {
    }
}

/// <summary>
/// 实例克隆分组的集合。
/// </summary>
internal sealed class InstanceCloneGroupSet : PCLCS.InstanceCloneGroupSetData<InstanceCloneGroupNode>
{
    /// <summary>
    /// 返回指定版本目录对应的克隆分组节点。
    /// </summary>
    internal InstanceCloneGroupNode Find(string VersionFolder)
    {
        // Passes this set itself to the shared group engine, so the lookup is scoped to the nodes
        // of this set.
        return InstanceCloneGroups.Service.Find(this, VersionFolder);
    }

    /// <summary>
    /// 创建克隆分组集合。
    /// </summary>
    public InstanceCloneGroupSet()
    {
    }
}

/// <summary>
/// 计算实例之间的克隆分组。
/// </summary>
internal sealed class InstanceCloneGroups
{
    /// <summary>
    /// 返回版本目录对应的克隆分组键。
    /// </summary>
    internal static string Key(string VersionFolder)
    {
        // Every static member here forwards to Service. The static field initializer has run
        // before any of them can execute, so Service is set at these calls.
        return Service.Key(VersionFolder);
    }

    /// <summary>
    /// 根据可见的版本目录构建克隆分组。
    /// </summary>
    internal static InstanceCloneGroupSet Build(IEnumerable<string> VisibleFolders, System.Threading.CancellationToken Token)
    {
        // The token is passed through unchanged, so a caller can cancel a grouping pass over many
        // folders.
        return Service.Build(VisibleFolders, Token);
    }

    /// <summary>
    /// 把分组节点展开为列表。
    /// </summary>
    internal static List<InstanceCloneGroupNode> Flatten(InstanceCloneGroupNode Node)
    {
        return Service.Flatten(Node);
    }

    /// <summary>
    /// 判断分组节点是否包含指定版本目录。
    /// </summary>
    internal static bool Contains(InstanceCloneGroupNode Node, string VersionFolder)
    {
        return Service.Contains(Node, VersionFolder);
    }

    /// <summary>
    /// 克隆分组计算服务。
    /// </summary>
    internal static readonly PCLCS.InstanceCloneGroupsEngine<InstanceCloneGroupNode, InstanceCloneGroupSet> Service = new PCLCS.InstanceCloneGroupsEngine<InstanceCloneGroupNode, InstanceCloneGroupSet>(PathUtils.RemoveExtendedPrefix, InstanceCloner.EnsureNoLinks, () => new InstanceCloneGroupNode(), () => new InstanceCloneGroupSet());
}
/// <summary>
/// 保存克隆请求确认后生效的用户选项。
/// </summary>
internal sealed class InstanceCloneOptions : PCLCS.InstanceCloneOptionsData
{
    /// <summary>
    /// 创建克隆请求或结果对象。
    /// </summary>
    public InstanceCloneOptions()
    {
    }
}

/// <summary>
/// 保存克隆结果。
/// </summary>
internal sealed class InstanceCloneResult : PCLCS.InstanceCloneResultData
{
    /// <summary>
    /// 创建克隆请求或结果对象。
    /// </summary>
    public InstanceCloneResult()
    {
    }
}

/// <summary>
/// 保存克隆迁移中的一项变更。
/// </summary>
internal sealed class InstanceCloneMigrationChange : PCLCS.InstanceCloneMigrationChangeData
{
    /// <summary>
    /// 创建克隆变更记录。
    /// </summary>
    public InstanceCloneMigrationChange()
    {
    }
}

/// <summary>
/// 保存克隆迁移计划。
/// </summary>
internal sealed class InstanceCloneMigrationPlan : PCLCS.InstanceCloneMigrationPlanData<InstanceCloneMigrationChange>
{
    /// <summary>
    /// 创建克隆差异计划。
    /// </summary>
    public InstanceCloneMigrationPlan()
    {
    }
}

/// <summary>
/// 复制实例目录、记录来源关系，并把克隆实例作为普通实例启动。
/// </summary>
internal sealed class InstanceCloner
{
    /// <summary>
    /// 克隆来源记录的固定目录和文件名。
    /// </summary>
    internal const string OriginName = "PCL/CloneOrigin.json";

    /// <summary>
    /// Private and called once, from the Service initializer below. Static field initializers run
    /// in textual order, and Gate is declared before Service, so the lock object already exists
    /// when the engine receives it; swapping the two declarations would hand the engine null.
    /// </summary>
    private static PCLCS.InstanceCloneHost<McInstance> CreateHost()
    {
        // Each property is a delegate the engine calls back into. The busy checks report running
        // Minecraft, quick-play sessions, a loading launch, world backups and pending modpack
        // updates. The version accessors expose McInstance data without the engine knowing that
        // type. OwnIsolation yields null when no per-instance VersionArgumentIndieV2 value is
        // saved and the saved bool otherwise, which keeps an unset value apart from an explicit
        // false. IsolationMode reads the global LaunchArgumentIndieV2 integer instead.
        return new PCLCS.InstanceCloneHost<McInstance>
        {
            RemoveExtendedPrefix = PathUtils.RemoveExtendedPrefix,
            RelativePath = ModpackUpdate.RelativePath,
            SafeName = InstanceResourceStore.SafeName,
            AddSlashSuffix = Value => PathUtils.AddSlashSuffix(Value),
            EnsureWithin = (Root, Address) => InstanceResourceStore.EnsureWithin(Root, Address),
            SamePath = (Left, Right) => PathUtils.IsSame(Left, Right),
            HasRunningGame = () => ModWatcher.HasRunningMinecraft,
            HasRunningSessions = QuickPlayWorlds.HasRunningSessions,
            LaunchLoading = () => McLaunchLoader.State == ModBase.LoadState.Loading,
            WorldBackupBusy = () => WorldBackups.IsBusy,
            HasActiveGame = GameFolder => WorldBackups.HasActiveGame(GameFolder),
            HasPending = VersionFolder => ModpackUpdate.Pending(VersionFolder).Any(),
            VersionPath = Instance => Instance.PathVersion,
            VanillaName = Instance => Instance.Version.VanillaName,
            IsFool = Instance => Instance.Version.IsFool,
            IsSnapshot = Instance => Instance.Version.IsSnapshot,
            HasModLoaders = Instance => Instance.Version.ModLoaders.Flags().Any(),
            ApiType = Instance => Instance.DisplayType == McInstanceCardType.API,
            IsolationMode = () => Settings.Get<int>("LaunchArgumentIndieV2"),
            OwnIsolation = VersionFolder => new McInstance(VersionFolder) is var Instance && Settings.HasSaved("VersionArgumentIndieV2", Instance) ? Settings.Get<bool>("VersionArgumentIndieV2", Instance) : null,
            CaptureEnvironment = (VersionFolder, GameRoot, Label, Token) => EnvironmentHistory.Capture(VersionFolder, GameRoot, Label, Token, null, ""),
            ApplyTransaction = (GameRoot, VersionFolder, Operations, Token, BeforeApply) => ModpackUpdate.ApplyTransaction(GameRoot, VersionFolder, Operations, Token, BeforeApply)
        };
    }

    /// <summary>
    /// 克隆服务使用的同步锁。
    /// </summary>
    private static readonly object Gate = new object();

    /// <summary>
    /// 保存实例克隆规划、复制、迁移和缓存状态。
    /// </summary>
    internal static readonly PCLCS.InstanceCloneEngine<McInstance, InstanceCloneOptions, InstanceCloneResult, InstanceCloneMigrationChange, InstanceCloneMigrationPlan> Service = new PCLCS.InstanceCloneEngine<McInstance, InstanceCloneOptions, InstanceCloneResult, InstanceCloneMigrationChange, InstanceCloneMigrationPlan>(Gate, CreateHost(), () => new InstanceCloneOptions(), () => new InstanceCloneResult(), () => new InstanceCloneMigrationChange(), () => new InstanceCloneMigrationPlan());

    /// <summary>
    /// 规范化根目录路径。
    /// </summary>
    internal static string NormalizeRoot(string Value)
    {
        // The recent-changes host binds this method and EnsureNoLinks, Digest and
        // GameRootForInstance as method groups, so changing their signatures breaks those
        // bindings.
        return Service.NormalizeRoot(Value);
    }

    /// <summary>
    /// 拒绝链接、重解析或无法直接处理的文件。
    /// </summary>
    internal static void EnsureNoLinks(string Value)
    {
        // Also bound as a method group into InstanceCloneGroups.Service, so grouping and cloning
        // share this one check.
        Service.EnsureNoLinks(Value);
    }

    /// <summary>
    /// 从实例版本目录推导其所属的游戏根目录。
    /// </summary>
    internal static string GameRootForInstance(McInstance Instance)
    {
        return Service.GameRootForInstance(Instance);
    }

    /// <summary>
    /// 计算指定路径内容的摘要。
    /// </summary>
    internal static string Digest(string Address, System.Threading.CancellationToken Token)
    {
        // The recent-changes engine receives this same function as its Digest delegate.
        return Service.Digest(Address, Token);
    }

    /// <summary>
    /// 克隆指定实例。
    /// </summary>
    internal static InstanceCloneResult CloneInstance(McInstance Instance, string NewName, InstanceCloneOptions Options, System.Threading.CancellationToken Token)
    {
        // CloneInstance and CloneInstanceWithProgress take an McInstance, while Clone and
        // CloneWithProgress take the version folder and game root explicitly. All four return the
        // same result type.
        return Service.CloneInstance(Instance, NewName, Options, Token);
    }

    /// <summary>
    /// 复制版本目录、按选项连接范围内资料并完成校验。
    /// </summary>
    internal static InstanceCloneResult Clone(string VersionFolder, string GameRoot, string NewName, InstanceCloneOptions Options, System.Threading.CancellationToken Token, Action<int>? AfterFileCopied = null)
    {
        // AfterFileCopied is optional and defaults to null, so callers that need no per-file
        // notification can omit it.
        return Service.Clone(VersionFolder, GameRoot, NewName, Options, Token, AfterFileCopied);
    }

    /// <summary>
    /// 克隆版本目录并报告进度。
    /// </summary>
    internal static InstanceCloneResult CloneWithProgress(string VersionFolder, string GameRoot, string NewName, InstanceCloneOptions Options, System.Threading.CancellationToken Token, Action<double> Progress, Action<int>? AfterFileCopied = null)
    {
        // Progress is required here and takes a double. It is separate from the optional int
        // callback.
        return Service.CloneWithProgress(VersionFolder, GameRoot, NewName, Options, Token, Progress, AfterFileCopied);
    }

    /// <summary>
    /// 克隆指定实例并报告进度。
    /// </summary>
    internal static InstanceCloneResult CloneInstanceWithProgress(McInstance Instance, string NewName, InstanceCloneOptions Options, System.Threading.CancellationToken Token, Action<double> Progress)
    {
        return Service.CloneInstanceWithProgress(Instance, NewName, Options, Token, Progress);
    }

    /// <summary>
    /// 读取已保存的克隆来源记录中的版本目录。
    /// </summary>
    internal static string SourceVersionFolder(string CloneFolder)
    {
        // InstanceClonerUi.Run calls this to find the source folder it must also lock, and catches
        // any exception thrown here.
        return Service.SourceVersionFolder(CloneFolder);
    }

    /// <summary>
    /// 比较克隆与原版，识别需要导入的游戏版本变更。
    /// </summary>
    internal static InstanceCloneMigrationPlan PreviewMigration(string CloneFolder, string SourceGameRoot, System.Threading.CancellationToken Token)
    {
        // Preview and apply are separate calls, and the plan returned here is what ApplyMigration
        // later takes.
        return Service.PreviewMigration(CloneFolder, SourceGameRoot, Token);
    }

    /// <summary>
    /// 应用克隆迁移计划。
    /// </summary>
    internal static string ApplyMigration(InstanceCloneMigrationPlan Plan, System.Threading.CancellationToken Token, Func<string>? CaptureBefore = null, Action<string, string>? BeforeMinecraftChange = null, Action<int>? BeforeApply = null)
    {
        // All three callbacks are optional and default to null, so a plan can be applied without
        // capture, pre-change or pre-apply hooks.
        return Service.ApplyMigration(Plan, Token, CaptureBefore, BeforeMinecraftChange, BeforeApply);
    }

}
