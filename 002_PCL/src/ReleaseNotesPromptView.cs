using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 更新说明弹窗的内容：渲染 Markdown，并带一个"不再显示"开关。
/// </summary>
internal sealed class ReleaseNotesPromptView : StackPanel, IGlassDialogContent
{
    public double PreferredWidth => 570;

    /// <summary>PersistSuppression receives the toggle's new state.</summary>
    internal ReleaseNotesPromptView(string Markdown, bool Suppressed, Action<bool> PersistSuppression) =>
        throw new NotImplementedException();
}
