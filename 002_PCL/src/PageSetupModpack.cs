using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 整合包模式下替代启动器设置页的精简设置页。
/// </summary>
internal sealed class PageSetupModpack : UserControl
{
}
