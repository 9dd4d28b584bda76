/*
 * A single checkbox shows ModModpackMode.Enabled and passes itself to ModModpackMode.Toggle on
 * each click.
 */
using System.Windows;
using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 整合包模式下替代启动器设置页的精简设置页：只留下关闭整合包模式的开关。
/// </summary>
internal sealed class PageSetupModpack : UserControl
{
    public PageSetupModpack()
    {
        var Check = new CheckBox { Content = "整合包模式", IsChecked = ModModpackMode.Enabled, Margin = new Thickness(20) };
        Check.Click += (_, _) => ModModpackMode.Toggle(Check);
        Content = Check;
    }
}
