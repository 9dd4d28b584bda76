namespace PCL;

internal static class LauncherAppearanceSettings
{
    /// <summary>Shows the pages the settings hide.</summary>
    internal static bool HiddenForceShow { get; set; }

    /// <summary>Applies changed hiding settings to the shell and the mod-loader page.</summary>
    internal static void HiddenRefresh()
    {
        ModMain.FrmInstanceModDisabled?.BtnDownload_Loaded();
        ModMain.FrmMain?.RefreshGlassShell();
    }
}
