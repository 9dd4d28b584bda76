/*
 * Clones an MMC-format instance by copying its folder file by file into a sibling folder under a
 * new name, then rewriting the name line in instance.cfg. The name is checked on the calling
 * thread; the copy runs on a pool thread and reports through hints. On failure the partly copied
 * folder is removed.
 */
using static PCL.ModMinecraft;

namespace PCL;

/// <summary>
/// MMC 格式实例的克隆流程。
/// </summary>
internal static class MmcCloneUi
{
    /// <summary>
    /// 把实例文件夹整体复制为同级的新实例并改写 instance.cfg 中的名称。游戏文件夹（.minecraft 或 minecraft）里的
    /// 存档、截图和服务器列表只在选项要求时复制。
    /// </summary>
    internal static void Start(McInstance Instance, string NewName, InstanceCloneOptions Options)
    {
        // Trimming the trailing separator makes GetDirectoryName return the parent folder rather
        // than the instance folder itself.
        var Source = Path.TrimEndingDirectorySeparator(Instance.PathVersion);
        var Target = Path.Combine(Path.GetDirectoryName(Source)!, NewName);
        // The name is rejected when it is blank, changes under SafeName, or names a path that
        // already exists.
        if (string.IsNullOrWhiteSpace(NewName) || InstanceResourceStore.SafeName(NewName) != NewName || Path.Exists(Target))
        {
            ModMain.Hint($"版本名称不可用：{NewName}", ModMain.HintType.Critical);
            return;
        }
        Task.Run(() =>
        {
            try
            {
                // Runs before any file is copied, so a rejected source leaves no target folder
                // behind.
                InstanceCloner.EnsureNoLinks(Source);
                foreach (var File in Directory.EnumerateFiles(Source, "*", SearchOption.AllDirectories))
                {
                    var Relative = Path.GetRelativePath(Source, File);
                    var Parts = Relative.Split(Path.DirectorySeparatorChar);
                    // Example: .minecraft\saves\W\level.dat gives "saves"; mods\a.jar gives ""
                    // because its first part is not a game folder.
                    var Data = Parts.Length > 1 && Parts[0] is ".minecraft" or "minecraft" ? Parts[1] : "";
                    // Only saves, screenshots and servers.dat inside the game folder can be
                    // skipped; everything else is always copied.
                    if (Data == "saves" && !Options.CopySaves || Data == "screenshots" && !Options.CopyScreenshots || Data == "servers.dat" && !Options.CopyServers) continue;
                    FileUtils.Copy(File, Path.Combine(Target, Relative));
                }
                var Config = Path.Combine(Target, "instance.cfg");
                if (System.IO.File.Exists(Config))
                    System.IO.File.WriteAllLines(Config, System.IO.File.ReadAllLines(Config).Select(Line => Line.StartsWith("name=") ? "name=" + NewName : Line));
                InstanceClonerUi.ManagedChanged();
                ModMain.Hint($"已复制为 {NewName}", ModMain.HintType.Finish);
            }
            catch (Exception Ex)
            {
                Logger.Warn(Ex, $"复制实例 {Instance.Name} 失败");
                // Removes the partial copy; this can also follow a failure that occurred before
                // any file was written.
                if (Directory.Exists(Target)) Directory.Delete(Target, true);
                ModMain.Hint($"复制实例失败：{Ex.Message}", ModMain.HintType.Critical);
            }
        });
    }
}
