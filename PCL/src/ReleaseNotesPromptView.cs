using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 更新说明弹窗的内容：渲染 Markdown，并带一个"不再显示"开关。
/// </summary>
internal sealed class ReleaseNotesPromptView : StackPanel, IGlassDialogContent
{
    public double PreferredWidth => 570;

    /// <summary>PersistSuppression receives the toggle's new state.</summary>
    internal ReleaseNotesPromptView(string Markdown, bool Suppressed, Action<bool> PersistSuppression)
    {
        // 只做简单的排版：标题加粗，列表项换成圆点，强调与代码标记去掉。
        var Body = new StackPanel();
        foreach (string Raw in (Markdown ?? "").Replace("\r", "").Split('\n'))
        {
            string Line = Raw.TrimEnd().Replace("**", "").Replace("`", "");
            bool Heading = Line.StartsWith('#');
            if (Heading) Line = Line.TrimStart('#').Trim();
            else if (Line.TrimStart().StartsWith("- ") || Line.TrimStart().StartsWith("* ")) Line = "• " + Line.TrimStart()[2..];
            var Block = Theme.Text(Line);
            if (Heading) Block.FontWeight = System.Windows.FontWeights.Bold;
            Body.Children.Add(Block);
        }
        var Scroll = GlassDialogControls.Scroll();
        Scroll.MaxHeight = 360;
        Scroll.Content = Body;
        Children.Add(Scroll);
        var Toggle = new CheckBox { Content = "不再自动显示本版本的更新说明", IsChecked = Suppressed, Margin = new System.Windows.Thickness(2, 12, 2, 0) };
        Toggle.Click += (_, _) => PersistSuppression(Toggle.IsChecked == true);
        Children.Add(Toggle);
    }
}
