/*
 * Loads the instance list for the selected game folder and chooses a default instance when none is
 * selected.
 */
namespace PCL;

/// <summary>
/// 启动器的游戏文件夹列表与其实例选择。
/// </summary>
internal static class LauncherGameFolders
{
    /// <summary>重新读取当前文件夹的实例列表并刷新实例选择。</summary>
    internal static void RefreshInstances()
    {
        // Forces a fresh read of the versions folder of the selected game folder.
        ModLoader.LoaderFolderRun(ModMinecraft.McInstanceListLoader, ModMinecraft.McFolderSelected, ModLoader.LoaderFolderRunType.ForceRun, 1, "versions\\", true);
        // Keeps an existing selection; otherwise picks the first instance in any list that is not
        // in the Error state, or leaves it null when there is none.
        ModMinecraft.McInstanceSelected ??= ModMinecraft.McInstanceList.Values.SelectMany(List => List)
            .FirstOrDefault(Instance => Instance.State != ModMinecraft.McInstance.McInstanceState.Error);
    }

    /// <summary>启动时：等文件夹列表读取完成，再读取实例列表并选择实例。</summary>
    internal static void LoadAtStartup()
    {
        // Blocks the calling thread until the folder list loader finishes, so it must not run on
        // the UI thread.
        ModMinecraft.McFolderListLoader.WaitForExit();
        RefreshInstances();
    }
}
