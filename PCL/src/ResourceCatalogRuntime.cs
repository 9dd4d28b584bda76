/*
 * Builds three static service bundles that connect the shared version, project and pipeline code
 * to this app's download mirror, image folder, caches and logger. ProjectServices and Pipeline use
 * the same ResourceProject.Cache, so projects stored by one are the ones the other reads. Debug
 * mode, image path and drop lists are read through lambdas, so their current values are used on
 * each call.
 */
using System.Net.Http;

namespace PCL;

/// <summary>
/// Wires the shared project, version and pipeline code to this app's download sources, paths, cache
/// and logger.
/// </summary>
internal sealed class ResourceCatalogRuntime
{
    internal static readonly PCLCS.ResourceVersionServices VersionServices = new()
    {
        MirrorUrl = ModDownload.DlSourceModGet,
        DebugMode = () => ModBase.ModeDebug,
        ImageRoot = () => ModBase.PathImage
    };

    /// <summary>
    /// StoreCache locks the shared cache while it writes, keyed by platform and id, so storing the
    /// same project again replaces the earlier entry.
    /// </summary>
    internal static readonly PCLCS.ResourceProjectServices ProjectServices = new()
    {
        ReadVersion = (Data, Types) => ResourceVersion.FromPlatformJson(Data, Types),
        StoreCache = Project => { lock (ResourceProject.Cache) ResourceProject.Cache[PCLCS.ResourceProjectKey.Get(Project.Platform, Project.Id)] = (ResourceProject)Project; },
        MirrorUrl = ModDownload.DlSourceModGet,
        AllDrops = () => ModDownload.AllDrops,
        ImageRoot = () => ModBase.PathImage,
        Info = Message => MeloongCore.Logger.Info(Message, MeloongCore.LogBehavior.None)
    };

    /// <summary>
    /// Pipeline requests go through the app's mod download request, and warnings are logged with
    /// the warning behavior.
    /// </summary>
    internal static readonly PCLCS.ResourceCatalogPipeline<ResourceProject, ResourceVersion> Pipeline = new(new()
    {
        ProjectCache = () => ResourceProject.Cache,
        VersionCache = () => ResourceVersion.ProjectFilesCache,
        CreateProject = Data => new(Data),
        CreateVersion = () => new(),
        Request = (Url, Method, Content, ContentType) => ModDownload.DlModRequest(Url, Method, Content, ContentType),
        Info = Message => MeloongCore.Logger.Info(Message, MeloongCore.LogBehavior.None),
        Warn = Message => MeloongCore.Logger.Warn(Message, MeloongCore.LogBehavior.Warning)
    });
}
