/*
 * Bottom action bar whose status text fills the width left of a right-aligned row of command
 * buttons; it stays collapsed until ShowSelection reports at least one selected item.
 */
using System.Windows;
using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 停靠在页面底部的操作条：左侧为状态文本，右侧为命令按钮。没有选择时隐藏。
/// </summary>
public class GlassSelectionDock : Border
{
    /// <summary>
    /// Commands is docked right and added first, so Status, added last, fills the remaining width
    /// and trims with an ellipsis.
    /// </summary>
    private readonly StackPanel Commands = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    public GlassSelectionDock()
    {
        Visibility = Visibility.Collapsed;
        Padding = new Thickness(16, 10, 16, 10);
        var layout = new DockPanel();
        DockPanel.SetDock(Commands, Dock.Right);
        layout.Children.Add(Commands);
        layout.Children.Add(Status);
        Child = layout;
    }

    public TextBlock Status { get; } = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>操作条背后显示的内容。</summary>
    public UIElement? BackdropSource { get; private set; }

    /// <summary>
    /// Only stored here; nothing in this class draws it.
    /// </summary>
    public void SetBackdropSource(UIElement Source) => BackdropSource = Source;

    /// <summary>
    /// 添加按键捕获用的“清除”“取消”按钮，并以给定名称登记到页面的名称范围。
    /// </summary>
    public (Button Clear, Button Cancel) AddKeyCaptureCommands(FrameworkElement Owner, string ClearName, string CancelName)
    {
        var clear = GlassDialogControls.Button("清除");
        var cancel = GlassDialogControls.Button("取消");
        clear.Margin = new Thickness(8, 0, 0, 0);
        cancel.Margin = new Thickness(8, 0, 0, 0);
        Commands.Children.Add(clear);
        Commands.Children.Add(cancel);
        // Names are registered in the owner's name scope so the buttons can be found by name;
        // registering a name that is already in use throws.
        Owner.RegisterName(ClearName, clear);
        Owner.RegisterName(CancelName, cancel);
        return (clear, cancel);
    }

    /// <summary>有选择（Count &gt; 0）时显示操作条。</summary>
    public void ShowSelection(int Count, bool Animate)
    {
        Visibility = Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
