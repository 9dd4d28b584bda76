namespace PCL;

/// <summary>The instance that the instance pages show and edit.</summary>
internal static class LauncherInstanceContext
{
    internal static ModMinecraft.McInstance? Instance { get; set; }

    /// <summary>Whether the instance pages were opened from the MMC-style navigation.</summary>
    internal static bool IsMmcNavigationContext => Instance is { } Target && !PCLCS.MmcInstanceInspector.Read(Target.PathVersion).IsLegacy;

    /// <summary>Shows the open instance pages again (for the selected instance if they have none).</summary>
    internal static void SyncInstanceContextIfLoaded()
    {
        if (ModMain.FrmMain?.PageCurrent != FormMain.PageType.InstanceSetup) return;
        Instance ??= ModMinecraft.McInstanceSelected;
        ModMain.FrmMain.TryRefreshDirectPage();
    }

    internal static void ReloadCurrentJava() => ModMain.FrmMain?.RefreshJavaPages();
}
