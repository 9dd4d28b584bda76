/*
 * Extracts a downloaded world archive into a new, uniquely named folder under a saves folder. The
 * world root is the folder that holds the shallowest level.dat. Only entries under that root are
 * copied, and each one is checked to stay inside the target. A failure or cancellation deletes the
 * partly extracted folder before the exception is rethrown.
 */
using System.IO.Compression;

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
    public string Install(string archive, string savesFolder, CancellationToken token)
    {
        using var zip = ZipFile.OpenRead(archive);
        // 世界的根是最浅的 level.dat 所在的目录
        var level = zip.Entries.Where(e => e.Name == "level.dat").MinBy(e => e.FullName.Count(c => c == '/' || c == '\\'))
            ?? throw new InvalidDataException("压缩包中没有找到存档（level.dat）。");
        // For MyWorld/level.dat the prefix is "MyWorld/" and the name is MyWorld. For a level.dat
        // at the top the prefix is empty and the name comes from the archive, so world.zip gives
        // world.
        var prefix = level.FullName[..^level.Name.Length];
        var name = prefix.Length > 0 ? Path.GetFileName(prefix.TrimEnd('/', '\\')) : Path.GetFileNameWithoutExtension(archive);
        var saves = RemoveExtendedPrefix(savesFolder);
        var target = Path.Combine(saves, name);
        // A name already used by a folder or file gets a number: MyWorld (1), MyWorld (2) and so
        // on.
        for (var i = 1; Directory.Exists(target) || File.Exists(target); i++) target = Path.Combine(saves, $"{name} ({i})");
        // The trailing separator makes the prefix test below match only paths inside this folder,
        // not a sibling such as MyWorld2.
        var root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        try
        {
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(prefix)))
            {
                // Cancellation is checked once per entry.
                token.ThrowIfCancellationRequested();
                var path = Path.GetFullPath(Path.Combine(root, entry.FullName[prefix.Length..].Replace('\\', '/')));
                if (!path.StartsWith(root)) throw new InvalidDataException("压缩包中的路径越出了存档文件夹：" + entry.FullName);
                // Entries ending in a slash are folders and are only created.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, true);
            }
        }
        catch
        {
            // 失败或取消时不留下解压了一半的存档
            Directory.Delete(root, true);
            throw;
        }
        return target;
    }
}
