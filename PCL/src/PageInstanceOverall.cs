/*
 * Shows the current instance's name and, only when ModpackUpdate.Detect recognises its version
 * folder, two buttons that start ModpackUpdateFlow online or from a file. Each button reads the
 * current instance at click time, so it acts on whichever instance is current then.
 */
using System.Windows;
using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 实例概览页面：整合包实例可在此在线或从文件更新整合包。
/// </summary>
internal sealed class PageInstanceOverall : GlassWorkspacePage, IRefreshable
{
    private readonly TextBlock LabName = new() { Margin = new Thickness(12) };
    private readonly StackPanel PanModpack = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 12, 0) };

    public PageInstanceOverall()
    {
        // Each tuple gives a button label and the Online flag passed on to the flow.
        foreach (var (Text, Online) in new[] { ("在线更新整合包", true), ("从文件更新整合包", false) })
            PanModpack.Children.Add(Action(Text, () =>
            {
                if (LauncherInstanceContext.Instance is { } Instance) ModpackUpdateFlow.Start(Instance, Online);
            }));
        var Panel = new StackPanel();
        Panel.Children.Add(LabName);
        Panel.Children.Add(PanModpack);
        Child = Panel;
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        LabName.Text = LauncherInstanceContext.Instance?.Name ?? "未选择实例";
        // Visibility is recomputed on every refresh, so switching to a plain instance hides the
        // buttons again.
        RefreshModpackVisibility();
    }

    /// <summary>整合包更新按钮只在整合包实例上显示。</summary>
    internal void RefreshModpackVisibility() =>
        PanModpack.Visibility = LauncherInstanceContext.Instance is { } Instance && ModpackUpdate.Detect(Instance.PathVersion) != null
            ? Visibility.Visible : Visibility.Collapsed;
}
