/*
 * Lists every instance from all folders in McInstanceList. The select button makes the chosen
 * instance both McInstanceSelected and the current LauncherInstanceContext.Instance.
 */
using System.Windows.Controls;
using static PCL.ModMinecraft;

namespace PCL;

/// <summary>
/// 实例选择页面：当前文件夹中的实例，选择后作为选中与编辑的实例。
/// </summary>
internal sealed class PageInstanceSelect : GlassWorkspacePage, IRefreshable
{
    private readonly ListBox ListInstances = new();

    public PageInstanceSelect()
    {
        ListLayout(ListInstances, Action("选择", Select));
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        ListInstances.Items.Clear();
        foreach (var Instance in McInstanceList.Values.SelectMany(List => List))
            ListInstances.Items.Add(new ListBoxItem { Content = Instance.Name, Tag = Instance, IsSelected = Instance == McInstanceSelected });
    }

    private void Select()
    {
        if (Selected<McInstance>(ListInstances) is not { } Instance) return;
        // Both are set together so the launch page and the instance settings pages work on the
        // same instance.
        McInstanceSelected = LauncherInstanceContext.Instance = Instance;
        ModMain.Hint($"已选择实例 {Instance.Name}", ModMain.HintType.Finish);
    }
}
