using System.Windows;
using System.Windows.Controls;

namespace PCLCS;

/// <summary>
/// The page shown when the instance has no mod loader: a way to download one, or to pick another instance.
/// </summary>
internal sealed class InstanceModDisabledController
{
    public Button Download { get; set; }
    public Button Version { get; set; }
    public Func<bool> Modpack { get; set; }
    public Func<bool> DownloadHidden { get; set; }
    public Func<bool> HiddenForceShow { get; set; }
    public Func<bool> SelectShowHidden { get; set; }
    public Action DownloadPage { get; set; }
    public Action LaunchPage { get; set; }
    public Action SelectPage { get; set; }
    public Action Resize { get; set; }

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
