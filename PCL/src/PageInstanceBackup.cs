/*
 * Lists the world backup points of the current instance and hands each action to
 * WorldBackupsUi.Start. Backup needs no point, restore passes the selected point id, and delete
 * passes that id as a one-element list. The list is rebuilt when the page loads and on each
 * WorldBackups.Changed, moved to the UI thread.
 */
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PCL;

/// <summary>
/// 实例设置中的存档备份页面：此实例的存档备份点，可备份、恢复与删除。
/// </summary>
internal sealed class PageInstanceBackup : GlassWorkspacePage, IRefreshable
{
    private readonly ListBox ListPoints = new();

    public PageInstanceBackup()
    {
        ListLayout(ListPoints, Action("备份存档", () => Start(false, (Instance, _) => WorldBackupsUi.Start(Instance))),
            Action("恢复", () => Start(true, (Instance, Id) => WorldBackupsUi.Start(Instance, Id))),
            Action("删除", () => Start(true, (Instance, Id) => WorldBackupsUi.Start(Instance, null, [Id]))));
        WorldBackups.Changed += () => ModBase.RunInUi(Refresh);
        Loaded += (_, _) => Refresh();
    }

    /// <summary>恢复与删除需要先选中一个备份点。</summary>
    private void Start(bool NeedsPoint, Action<ModMinecraft.McInstance, string> Work)
    {
        string? Id = Selected<JObject>(ListPoints)?.Value<string>("id");
        // Backup passes a null id through to Work as is; with no current instance nothing runs.
        if (LauncherInstanceContext.Instance is { } Instance && (Id != null || !NeedsPoint)) Work(Instance, Id!);
    }

    public void Refresh()
    {
        ListPoints.Items.Clear();
        if (LauncherInstanceContext.Instance is { } Instance)
            foreach (var Point in WorldBackups.Points(Instance.PathIndie))
                ListPoints.Items.Add(new ListBoxItem { Content = $"{Point.Value<DateTime>("time").ToLocalTime():yyyy/MM/dd HH:mm:ss}  {Point.Value<string>("label")}", Tag = Point });
    }
}
