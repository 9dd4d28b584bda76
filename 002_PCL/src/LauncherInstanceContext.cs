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
    internal static bool IsMmcNavigationContext => throw new NotImplementedException();

    internal static void SyncInstanceContextIfLoaded() => throw new NotImplementedException();

    internal static void ReloadCurrentJava() => throw new NotImplementedException();
}
