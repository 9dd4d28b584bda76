/*
 * Shows the Java list from Configs.JavaList and, for the current instance, the Java stored in its
 * PinKey setting. Search runs ModJava.ManuallySearchJava on a new thread. Moving reorders priority
 * through JavaRuntimePriority. Pinning stores either the selected exe path or an empty string,
 * which stands for automatic choice. Both Move and Pin refresh the page afterwards.
 */
using System.Windows.Controls;
using static PCL.ModBase;

namespace PCL;

/// <summary>
/// 实例设置中的 Java 页面：Java 列表的搜索与排序，以及此实例固定使用的 Java。
/// </summary>
internal sealed class PageInstanceJava : GlassWorkspacePage, IRefreshable
{
    private const string PinKey = PCLCS.LegacyJavaService<ModMinecraft.McInstance>.PinKey;
    private readonly ListBox ListJava = new();
    private readonly TextBlock LabPinned = new();

    public PageInstanceJava()
    {
        ListLayout(ListJava, LabPinned,
            Action("搜索 Java", () => RunInNewThread(() => ModJava.ManuallySearchJava(), "Java Search")),
            Action("上移", () => Move(-1)), Action("下移", () => Move(1)),
            Action("此实例使用所选 Java", () => Pin(Selected<Java>(ListJava)?.JavaExePath)), Action("自动选择", () => Pin("")));
        Loaded += (_, _) => Refresh();
    }

    public void Refresh()
    {
        var Instance = LauncherInstanceContext.Instance;
        string Pinned = Instance == null ? "" : Settings.Get<string>(PinKey, Instance);
        LabPinned.Text = Instance == null ? "未选择实例" : $"{Instance.Name} 使用的 Java：{(string.IsNullOrEmpty(Pinned) ? "自动选择" : Pinned)}";
        // The old selection is kept so that the rebuilt list selects the same Java again, matched
        // by Equals.
        var Old = Selected<Java>(ListJava);
        ListJava.Items.Clear();
        foreach (var Java in Configs.JavaList.Value ?? [])
            ListJava.Items.Add(new ListBoxItem { Content = Java.ToString(), Tag = Java, IsSelected = Java.Equals(Old) });
    }

    private void Move(int Offset)
    {
        if (Selected<Java>(ListJava) is not { } Java) return;
        PCLCS.JavaRuntimePriority.Move(Java, Offset);
        Refresh();
    }

    private void Pin(string? JavaExePath)
    {
        // Only null stops the write, so the empty string from the automatic-choice button passes;
        // with no instance or no selected Java nothing is stored.
        if (LauncherInstanceContext.Instance is not { } Instance || JavaExePath == null) return;
        Settings.Set(PinKey, JavaExePath, Instance);
        Refresh();
    }
}
