using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 实例设置中的还原点页面。
/// </summary>
internal sealed class PageInstanceRestorePoints : GlassWorkspacePage, IRefreshable
{
    private readonly ListBox ListPoints = new();

    public PageInstanceRestorePoints()
    {
        ListLayout(ListPoints, Action("还原", () => Start(true)), Action("删除", () => Start(false)));
        EnvironmentHistoryUi.Changed += () => ModBase.RunInUi(Refresh);
        Loaded += (_, _) => Refresh();
    }

    /// <summary>Lists the points again, keeping the selected one.</summary>
    public void Refresh() => FocusPoint(Selected<string>(ListPoints) ?? "");

    /// <summary>With no point selected, the history asks which one.</summary>
    private void Start(bool Restore)
    {
        if (LauncherInstanceContext.Instance is { } Instance) EnvironmentHistoryUi.Start(Instance, Restore, Selected<string>(ListPoints));
    }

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
