namespace PCLCS;

/// <summary>
/// 把下载好的世界压缩包安装到存档文件夹。
/// </summary>
internal sealed class MapDownloadFiles
{
    /// <summary>下载暂存文件夹名；资源扫描会跳过它。</summary>
    public const string DownloadFolderName = "PCLLFWorldDownload";

    private readonly Func<string, string> RemoveExtendedPrefix;

    public MapDownloadFiles(Func<string, string> removeExtendedPrefix) => RemoveExtendedPrefix = removeExtendedPrefix;

    public string GetDownloadFolder(string savesFolder) => Path.Combine(RemoveExtendedPrefix(savesFolder), DownloadFolderName);

    /// <summary>解压世界到存档文件夹中一个不重名的新文件夹，返回该文件夹。</summary>
    public string Install(string archive, string savesFolder, CancellationToken token) => throw new NotImplementedException();
}
