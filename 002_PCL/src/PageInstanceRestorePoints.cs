using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 实例设置中的还原点页面。
/// </summary>
internal sealed class PageInstanceRestorePoints : GlassWorkspacePage
{
    private readonly ListBox ListPoints = new() { Margin = new System.Windows.Thickness(12) };

    public PageInstanceRestorePoints() => Child = ListPoints;

    /// <summary>Selects and scrolls to the restore point of this baseline.</summary>
    internal void FocusPoint(string BaselineId)
    {
        // The list is read again for the edited instance, which the caller sets first.
        ListPoints.Items.Clear();
        if (LauncherInstanceContext.Instance is { } Instance)
            foreach (var Point in EnvironmentHistory.Points(Instance.PathVersion))
                ListPoints.Items.Add(new ListBoxItem { Content = $"{Point.Value<string>("label")}（{Point.Value<string>("id")}）", Tag = Point.Value<string>("id") });
        ListPoints.SelectedItem = ListPoints.Items.Cast<ListBoxItem>().FirstOrDefault(Item => (string)Item.Tag == BaselineId);
        if (ListPoints.SelectedItem != null) ListPoints.ScrollIntoView(ListPoints.SelectedItem);
    }
}
