namespace PCL;

/// <summary>
/// The instance that the instance pages show and edit.
/// </summary>
internal static class LauncherInstanceContext
{
    internal static ModMinecraft.McInstance? Instance { get; set; }

    /// <summary>
    /// Whether the instance pages were opened from the MMC-style navigation.
    /// </summary>
    internal static bool IsMmcNavigationContext => ModMain.FrmMain?.PageCurrent == FormMain.PageType.InstanceSetup;

    /// <summary>
    /// While the instance pages are open, they follow the selected instance.
    /// </summary>
    internal static void SyncInstanceContextIfLoaded()
    {
        if (!IsMmcNavigationContext || ModMinecraft.McInstanceSelected is null) return;
        Instance = ModMinecraft.McInstanceSelected;
        ModMain.FrmMain!.TryRefreshDirectPage();
    }

    internal static void ReloadCurrentJava() => ModMain.FrmMain?.RefreshJavaPages();
}
