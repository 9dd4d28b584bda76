using System.Windows;
using System.Windows.Controls;

namespace PCLCS;

/// <summary>The page shown when the instance has no mod loader: download one, or pick another instance.</summary>
internal sealed class InstanceModDisabledController
{
    public Button Download, Version;
    public Func<bool> Modpack, DownloadHidden, HiddenForceShow, SelectShowHidden;
    public Action DownloadPage, LaunchPage, SelectPage, Resize;

    public void OpenDownload() => DownloadPage();

    /// <summary>Modpack mode has no instance list unless hidden instances are shown: it goes to the launch page.</summary>
    private bool ToLaunch => Modpack() && !SelectShowHidden();

    public void OpenVersions() => (ToLaunch ? LaunchPage : SelectPage)();

    /// <summary>The download button is hidden in modpack mode, and when the settings hide it (unless forced to show).</summary>
    public void Loaded()
    {
        Download.Content = "下载模组加载器";
        Download.Visibility = Modpack() || DownloadHidden() && !HiddenForceShow() ? Visibility.Collapsed : Visibility.Visible;
        Version.Content = ToLaunch ? "返回启动页" : "选择其他实例";
        Resize();
    }
}
