namespace PCL;

internal static class LauncherAppearanceSettings
{
    /// <summary>
    /// Shows the pages the settings hide.
    /// </summary>
    internal static bool HiddenForceShow { get; set; }

    internal static void HiddenRefresh() => throw new NotImplementedException();
}
