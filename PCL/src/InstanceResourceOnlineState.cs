/*
 * Checks installed mods and resource packs against online platforms and installs their updates by
 * delegating to a shared generic checker held in the static Files field. CreateHost supplies that
 * checker with lambdas that read ResourceVersion fields, send platform requests, compute
 * CurseForge fingerprints, log warnings and run downloads. Check passes the kind as an int and
 * then tries to attach a ResourceProject to each result. Supported, FileHash and Install forward
 * straight to the same Files instance.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using PCL;

namespace PCL;

/// <summary>
/// Per-item result of a check; Project stays null unless Check finds a project whose identity
/// matches the one from the check.
/// </summary>
internal class InstanceResourceOnlineInfo : PCLCS.InstanceResourceOnlineInfoData<InstanceResourceEntry, ResourceVersion>
{
    internal ResourceProject? Project;
}

internal sealed class InstanceResourceUpdates
{
    /// <summary>
    /// Adapts ResourceVersion and the app's network and download helpers to the shared host's
    /// delegates. Kind values equal to ResourcePack parse versions as resource packs and every
    /// other kind parses them as mods. Request sends the body as application/json only when a body
    /// exists, so a GET with a null body carries no content type.
    /// </summary>
    private static PCLCS.InstanceResourceOnlineHost<ResourceVersion, ModNet.NetFile> CreateHost()
    {
        return new PCLCS.InstanceResourceOnlineHost<ResourceVersion, ModNet.NetFile>
        {
            ParseVersion = (Data, Kind) => ResourceVersion.FromPlatformJson(
                Data,
                Kind == (int)InstanceResourceKind.ResourcePack ? PCLCS.ResourceTypes.ResourcePack : PCLCS.ResourceTypes.Mod),
            DownloadAvailable = Value => Value.DownloadAvailable,
            Size = Value => Value.Size,
            ReleaseType = Value => (int)Value.ReleaseType,
            Hash = Value => Value.Hash,
            FileName = Value => Value.FileName,
            Version = Value => Value.Version,
            Display = Value => Value.Display,
            DownloadUrls = Value => Value.DownloadUrls,
            ReleaseDate = Value => Value.ReleaseDate,
            ToNetFile = (Value, FileName, GameVersion) => Value.ToNetFile(FileName, ResourceVersion.DownloadReason.Update, GameVersion),
            Request = (Url, Method, Body) => ModDownload.DlModRequest(Url, Method, Body, Body is null ? null : "application/json"),
            Fingerprint = FileName => new LocalResourceFile(FileName).CurseForgeHash,
            Download = DownloadVersions,
            Warn = (Error, Message) => Logger.Warn(Error, Message)
        };
    }

    /// <summary>
    /// Serves as the host's Download hook: runs all files through one loader and blocks in
    /// WaitForExit until the loader finishes or the token is cancelled.
    /// </summary>
    private static void DownloadVersions(System.Collections.Generic.List<ModNet.NetFile> Files,
                                         CancellationToken Cancellation)
    {
        var download = new ModNet.LoaderDownload("下载资源更新", Files);
        // Cancelling the token cancels the running download. The registration is disposed when
        // this method returns.
        using var registration = Cancellation.Register(download.Cancel);
        download.WaitForExit(null, null, false, Cancellation);
    }

    /// <summary>
    /// Kinds are passed to the shared code as their int value, as in the other methods here.
    /// </summary>
    internal static bool Supported(InstanceResourceKind Kind)
    {
        return PCLCS.InstanceResourceOnlineFiles<InstanceResourceEntry, ResourceVersion, ModNet.NetFile, InstanceResourceOnlineInfo>.Supported((int)Kind);
    }

    /// <summary>
    /// Md5 defaults to false; the hash choice is made entirely by the shared code.
    /// </summary>
    internal static string FileHash(string FileName, bool Md5 = false)
    {
        return PCLCS.InstanceResourceOnlineFiles<InstanceResourceEntry, ResourceVersion, ModNet.NetFile, InstanceResourceOnlineInfo>.FileHash(FileName, Md5);
    }

    /// <summary>
    /// Request and Fingerprint default to null and are handed to the shared checker as given,
    /// together with the token.
    /// </summary>
    internal static System.Collections.Generic.List<InstanceResourceOnlineInfo> Check(string Root,
                                                                                      System.Collections.Generic.IEnumerable<InstanceResourceEntry> Items,
                                                                                      InstanceResourceKind Kind,
                                                                                      string GameVersion,
                                                                                      CancellationToken Token,
                                                                                      Func<string, HttpMethod, string?, JToken?>? Request = null,
                                                                                      Func<string, uint>? Fingerprint = null)
    {
        // The list returned by the shared checker is the one enriched in place and returned, so
        // callers see the added Project values.
        var result = Files.Check(Root, Items, (int)Kind, GameVersion, Token, Request, Fingerprint);
        foreach (var info in result)
        {
            // Cancellation is checked between items, so a long list can stop partway through.
            Token.ThrowIfCancellationRequested();
            // Items with no project metadata, no current version or no valid platform and id get
            // no Project, but are still returned.
            if (info.ProjectMetadata is null || info.CurrentVersion is null
                || !PCLCS.ResourceFavoriteIdentity.TryCreate(
                    info.ProjectPlatform, info.ProjectId,
                    out var update))
                continue;
            // A failure while building the project or checking its identity is logged and leaves
            // that item's Project null; the loop goes on with the next item.
            try
            {
                var project = new ResourceProject(info.ProjectMetadata);
                // The project is only attached when its own platform and id equal the identity
                // from the check. This keeps a mismatched project from being shown or favorited.
                if (ResourceFavorites.CanFavorite(project) && !string.IsNullOrWhiteSpace(project.RawName)
                    && PCLCS.ResourceFavoriteIdentity.TryCreate(project.Platform, project.Id, out var metadata)
                    && metadata == update)
                    info.Project = project;
            }
            catch (Exception ex) { Logger.Warn(ex, "读取已匹配资源的项目信息失败"); }
        }
        return result;
    }

    internal static void Install(string Root,
                                 System.Collections.Generic.IEnumerable<InstanceResourceOnlineInfo> Infos,
                                 InstanceResourceKind Kind,
                                 string GameVersion,
                                 CancellationToken Token,
                                 Action<System.Collections.Generic.List<ModNet.NetFile>, CancellationToken>? Download = null)
    {
        // Download defaults to null and is forwarded unchanged, together with the token, to the
        // shared installer.
        Files.Install(Root, Infos, (int)Kind, GameVersion, Token, Download);
    }

    /// <summary>
    /// Built once when the type is first used. CreateHost wires every version field and the network
    /// calls used by Check and Install.
    /// </summary>
    private static readonly PCLCS.InstanceResourceOnlineFiles<InstanceResourceEntry, ResourceVersion, ModNet.NetFile, InstanceResourceOnlineInfo> Files = new(
        PathUtils.RemoveExtendedPrefix,
        CreateHost(),
        () => new InstanceResourceOnlineInfo());
}
