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

    public void OpenVersions() => throw new NotImplementedException();

    public void Loaded() => throw new NotImplementedException();
}
