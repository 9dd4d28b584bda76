/*
 * Shows the selected instance with a launch button, which starts ModLaunch with default options.
 * It also has a checkbox bound to the LaunchPersonalOptionsSync setting and one button per recent
 * QuickPlayWorlds world. A world button builds an McInstance from that world's stored version
 * path, so it starts the world whatever instance is selected. The world list is hidden, not
 * emptied, when LaunchRecentWorlds is off.
 */
using System.Windows;
using System.Windows.Controls;
using static PCL.ModMinecraft;

namespace PCL;

/// <summary>
/// 启动页面：所选实例与启动按钮、最近的世界，以及个人设置同步开关。
/// </summary>
internal sealed class PageLaunch : GlassWorkspacePage, IRefreshable
{
    private readonly TextBlock LabInstance = Theme.Text("");
    private readonly StackPanel PanWorlds = new() { Margin = new Thickness(0, 12, 0, 0) };

    public PageLaunch()
    {
        var BtnLaunch = GlassDialogControls.Button("启动游戏");
        BtnLaunch.Margin = new Thickness(0, 8, 0, 8);
        BtnLaunch.HorizontalAlignment = HorizontalAlignment.Left;
        BtnLaunch.Click += (_, _) => ModLaunch.McLaunchStart(new ModLaunch.McLaunchOptions());
        var CheckSync = new CheckBox { Content = "启动时同步个人设置", IsChecked = Settings.Get<bool>("LaunchPersonalOptionsSync") };
        // The setting is written on every click; comparing with true turns a null IsChecked into
        // false.
        CheckSync.Click += (_, _) => Settings.Set("LaunchPersonalOptionsSync", CheckSync.IsChecked == true);
        Child = new StackPanel { Margin = new Thickness(12), Children = { LabInstance, BtnLaunch, CheckSync, PanWorlds } };
        Loaded += (_, _) => RefreshWorlds();
    }

    public void Refresh() => RefreshWorlds();

    /// <summary>重新读取所选实例与最近的世界，每个世界一个进入按钮。</summary>
    internal void RefreshWorlds()
    {
        LabInstance.Text = McInstanceSelected is { } Instance ? "实例：" + Instance.Name : "未选择实例";
        PanWorlds.Children.Clear();
        foreach (var World in QuickPlayWorlds.Recent())
        {
            // The label adds the version folder name. Trailing separators are trimmed first
            // because GetFileName returns an empty string for a path ending in one, so
            // versions\1.20\ gives 1.20.
            var Button = GlassDialogControls.Button($"{World.Name}（{Path.GetFileName(World.VersionPath.TrimEnd('\\', '/'))}）");
            Button.Margin = new Thickness(0, 0, 0, 6);
            Button.HorizontalAlignment = HorizontalAlignment.Left;
            Button.Click += (_, _) => QuickPlayWorlds.Start(new McInstance(World.VersionPath), World.Identifier);
            PanWorlds.Children.Add(Button);
        }
        RefreshWorldVisibility();
    }

    /// <summary>关闭“最近的世界”时隐藏列表。</summary>
    internal void RefreshWorldVisibility() =>
        PanWorlds.Visibility = Settings.Get<bool>("LaunchRecentWorlds") ? Visibility.Visible : Visibility.Collapsed;
}
