/*
 * Wraps a shared MapDownloadFiles helper, built with the path prefix remover, to locate the
 * download folder under a saves folder and to install a map archive there with cancellation.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using PCL;
using MeloongCore;

namespace PCL;

internal sealed class MapDownloadInstaller
{
    internal const string DownloadFolderName = "PCLLFWorldDownload";

    private static readonly PCLCS.MapDownloadFiles Files = new(PathUtils.RemoveExtendedPrefix);

    internal static string GetDownloadFolder(string SavesFolder)
    {
        return Files.GetDownloadFolder(SavesFolder);
    }

    internal static string Install(string ArchivePath, string SavesFolder, CancellationToken Token)
    {
        return Files.Install(ArchivePath, SavesFolder, Token);
    }
}
