/*
 * Builds recent-environment-change reports for an instance, or for a version folder plus game
 * root, and appends their summary to analysis text. Every member forwards to one engine built over
 * EnvironmentHistory.Service and a host whose path, link, digest and game-root delegates are
 * InstanceCloner's and ModpackUpdate's. As a result, these reports use the same path helpers as
 * cloning and modpack updates.
 */
using MeloongCore;

namespace PCL;

using static ModMinecraft;

/// <summary>
/// 近期环境变化中的一项差异。
/// </summary>
internal sealed class RecentEnvironmentChange : PCLCS.RecentEnvironmentChangeData
{
    /// <summary>
    /// 创建环境差异记录。
    /// </summary>
    public RecentEnvironmentChange()
    {
    }
}

/// <summary>
/// 汇总克隆相对原版的近期环境变化。
/// </summary>
internal sealed class RecentEnvironmentChangesReport : PCLCS.RecentEnvironmentChangesReportData<RecentEnvironmentChange>
{
    /// <summary>
    /// 创建环境变化报告。
    /// </summary>
    public RecentEnvironmentChangesReport()
    {
    }
}

/// <summary>
/// 比较克隆与原版的环境，生成近期变化报告。
/// </summary>
internal sealed class RecentEnvironmentChanges
{
    private static PCLCS.RecentEnvironmentHost<McInstance> CreateHost()
    {
        return new PCLCS.RecentEnvironmentHost<McInstance>
        {
            NormalizeRoot = InstanceCloner.NormalizeRoot,
            RelativePath = ModpackUpdate.RelativePath,
            EnsureNoLinks = InstanceCloner.EnsureNoLinks,
            EnsureWithin = (Root, Address) => InstanceResourceStore.EnsureWithin(Root, Address),
            Target = ModpackUpdate.Target,
            Digest = InstanceCloner.Digest,
            SamePath = (Left, Right) => PathUtils.IsSame(Left, Right),
            VersionPath = Instance => Instance.PathVersion,
            GameRootForInstance = InstanceCloner.GameRootForInstance
        };
    }

    /// <summary>
    /// 为指定实例生成近期环境变化报告。
    /// </summary>
    internal static RecentEnvironmentChangesReport BuildInstance(McInstance Instance, CancellationToken Token)
    {
        // Instance form. Use Build to pass the folder and game root explicitly when no McInstance
        // is at hand.
        return Service.BuildInstance(Instance, Token);
    }

    /// <summary>
    /// 为指定版本目录和游戏根目录生成近期环境变化报告。
    /// </summary>
    internal static RecentEnvironmentChangesReport Build(string VersionFolder, string GameRoot, CancellationToken Token)
    {
        return Service.Build(VersionFolder, GameRoot, Token);
    }

    /// <summary>
    /// 把近期环境变化摘要附加到分析文本。
    /// </summary>
    internal static string AppendAnalysis(string Analysis, RecentEnvironmentChangesReport Report)
    {
        // Takes a report that is already built, so a caller first runs BuildInstance or Build and
        // then appends. A new string is returned; the input text is not changed.
        return Service.AppendAnalysis(Analysis, Report);
    }

    /// <summary>
    /// Declared after the facade methods. Its initializer runs before any of them can reach it.
    /// </summary>
    private static readonly PCLCS.RecentEnvironmentChangesEngine<McInstance, RecentEnvironmentChange, RecentEnvironmentChangesReport> Service = new PCLCS.RecentEnvironmentChangesEngine<McInstance, RecentEnvironmentChange, RecentEnvironmentChangesReport>(EnvironmentHistory.Service, CreateHost(), () => new RecentEnvironmentChange(), () => new RecentEnvironmentChangesReport());
}
