using System.Windows;
using System.Windows.Controls;

namespace PCLCS;

/// <summary>
/// The page shown when the instance has no mod loader: a way to download one, or to pick another instance.
/// </summary>
internal sealed class InstanceModDisabledController
{
    public Button Download;
    public Button Version;
    public Func<bool> Modpack;
    public Func<bool> DownloadHidden;
    public Func<bool> HiddenForceShow;
    public Func<bool> SelectShowHidden;
    public Action DownloadPage;
    public Action LaunchPage;
    public Action SelectPage;
    public Action Resize;

    public void OpenDownload() => DownloadPage();

    /// <summary>
    /// Modpack mode has no instance list, unless hidden instances are being shown: it goes to the launch page.
    /// </summary>
    private bool ToLaunch => Modpack() && !SelectShowHidden();

    public void OpenVersions() => (ToLaunch ? LaunchPage : SelectPage)();

    /// <summary>
    /// The download button is hidden in modpack mode, and when the settings hide the download page unless hidden pages are forced to show.
    /// </summary>
    public void Loaded()
    {
        Download.Content = "下载模组加载器";
        Download.Visibility = Modpack() || DownloadHidden() && !HiddenForceShow() ? Visibility.Collapsed : Visibility.Visible;
        Version.Content = ToLaunch ? "返回启动页" : "选择其他实例";
        Resize();
    }
}
