/*
 * Builds a scrolling settings page with three groups: interface language, diagnostic logging, and
 * version information with a data-directory button. The constructor creates every control once,
 * and Reload copies the current settings and version strings into them each time the page loads or
 * is refreshed. While Reload runs, the _reading flag is set so the change handlers it triggers do
 * nothing. User changes are saved immediately. A language change also queues a rebuild of the
 * page.
 */
using PCL.Presentation;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PCL;

/// <summary>
/// PCL.Max 启动器设置页：完整承载于 PCL Max 原生设置组件之内。
/// </summary>
public sealed class PagePlusSettings : GlassWorkspacePage, IRefreshable
{
    /// <summary>
    /// Both version labels start empty and only get their text in Reload.
    /// </summary>
    private readonly TextBlock _kernelVersion;
    private readonly TextBlock _launcherVersion;

    private readonly StackPanel _sections = new()
    {
        Margin = new Thickness(25, 16, 25, 20)
    };

    /// <summary>
    /// Assigned during construction by BuildDiagnostics and BuildLanguage, so they are non-null
    /// whenever Reload can run.
    /// </summary>
    private CheckBox _verbose = null!;
    private ComboBox _language = null!;
    /// <summary>
    /// True only while Reload assigns control values, so the handlers it fires skip saving settings
    /// and showing hints.
    /// </summary>
    private bool _reading;

    internal PagePlusSettings()
    {
        // These labels must exist before BuildAbout runs, because it adds them to rows.
        _kernelVersion = Theme.Text(string.Empty);
        _launcherVersion = Theme.Text(string.Empty);
        var scroll = GlassDialogControls.Scroll();
        scroll.Content = _sections;
        Child = scroll;
        AttachScroll(scroll, true);

        BuildLanguage();
        BuildDiagnostics(out _verbose);
        BuildAbout();

        var footer = Theme.Text(Lang.Text("Plus.Footer", "此页使用 PCL_Max 原生设置组件承载。联机网络设置已移至联机页，发布分支由更新页直接选择。"));
        footer.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationSecondary");
        footer.FontSize = 12;
        footer.TextWrapping = TextWrapping.Wrap;
        footer.Margin = new(4, 2, 4, 12);
        _sections.Children.Add(footer);
        // Every load of the page re-reads the stored values.
        Loaded += (_, _) => Reload();
    }

    #region IRefreshable

    public void Refresh() => Reload();

    #endregion

    #region 界面

    private void BuildLanguage()
    {
        var group = GlassSettingRows.Group(_sections, Lang.Text("Plus.Interface", "界面"));
        var language = new ComboBox
        {
            Style = Theme.Style("GlassPresentationComboBox"),
            Width = 180,
            VerticalAlignment = VerticalAlignment.Center,
            ItemsSource = new[] { "简体中文", "English" }
        };
        // Any culture name starting with "en" selects English, and every other culture selects
        // Chinese. Reload repeats this test.
        language.SelectedIndex = Lang.Culture.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        language.SelectionChanged += (_, _) => ChangeLanguage(language);
        _language = language;
        GlassSettingRows.Row(group, Lang.Text("Plus.Language", "界面语言"), Lang.Text("Plus.Language.Hint", "选择界面显示语言，切换后立即应用到导航与设置页。"), language, false);
    }

    private void ChangeLanguage(ComboBox language)
    {
        // An index of -1 means nothing is selected, so nothing is saved.
        if (_reading || language.SelectedIndex < 0) return;
        // Index 1 maps to "en-US", and every other index maps to "zh-CN".
        var value = language.SelectedIndex == 1 ? "en-US" : "zh-CN";
        Settings.Set("UiLanguage", value, null);
        LocalizationService.Apply(value);
        ModMain.Hint(Lang.Text("Plus.Language.Changed", "界面语言已切换。"),
            ModMain.HintType.Green,
            true);
        // The rebuild is queued on the dispatcher, so it runs after this selection handler returns
        // rather than inside it.
        Dispatcher.BeginInvoke(() =>
        {
            // 首页与设置页只缓存一次页面实例，软件语言变化时重建本次会话的 Max 界面树。
            ModMain.FrmSetupPlus = null;
            ModMain.FrmMain?.PageChange(FormMain.PageType.Setup, FormMain.PageSubType.SetupPlus);
        });
    }

    #endregion

    #region 诊断与版本信息

    private void BuildDiagnostics(out CheckBox verbose)
    {
        var group = GlassSettingRows.Group(_sections, Lang.Text("Plus.Diagnostics", "日志与诊断"));
        var verboseSwitch = new CheckBox
        {
            Style = Theme.Style("GlassPresentationSwitch"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Both events call the same handler, which reads IsChecked, so one method handles
        // switching on and off.
        verboseSwitch.Checked += (_, _) => ApplyVerbose(verboseSwitch);
        verboseSwitch.Unchecked += (_, _) => ApplyVerbose(verboseSwitch);
        GlassSettingRows.Row(group, Lang.Text("Plus.Verbose", "记录详细日志"), Lang.Text("Plus.Verbose.Hint", "开启后记录更多内核诊断信息，仅写入本地日志，不影响正常使用。"), verboseSwitch, false);
        verbose = verboseSwitch;
    }

    private void BuildAbout()
    {
        var group = GlassSettingRows.Group(_sections, Lang.Text("Plus.Kernel", "版本信息"));

        // 启动器自身版本与 LF 内核版本分开展示
        _launcherVersion.FontSize = 13;
        _launcherVersion.VerticalAlignment = VerticalAlignment.Center;
        GlassSettingRows.Row(group, Lang.Text("Plus.LauncherVersion", "启动器版本"), Lang.Text("Plus.LauncherVersion.Hint", "PCL_Max 自身的版本号，随本项目的发布更新。"), _launcherVersion, false);

        _kernelVersion.FontSize = 13;
        _kernelVersion.VerticalAlignment = VerticalAlignment.Center;
        GlassSettingRows.Row(group, Lang.Text("Plus.KernelVersion", "LF 内核版本"), Lang.Text("Plus.KernelVersion.Hint", "界面壳所基于的 LF 基线，与启动器版本独立迭代。"), _kernelVersion, false);

        var open = GlassDialogControls.Button(Lang.Text("Plus.OpenDirectory", "打开目录"));
        open.VerticalAlignment = VerticalAlignment.Center;
        open.Click += (_, _) =>
        {
            // A failure here shows a red hint with the exception message instead of propagating.
            try { ModBase.OpenExplorer(MeloongCore.Paths.Base); }
            catch (Exception ex) { ModMain.Hint(Lang.Text("Plus.OpenFailed", "打开数据目录失败：") + ex.Message, ModMain.HintType.Red, true); }
        };
        GlassSettingRows.Row(group, Lang.Text("Plus.DataDirectory", "数据目录"), Lang.Text("Plus.DataDirectory.Hint", "启动器数据、联机设置与诊断日志集中存放在这里。"), open, false);
    }
    #endregion

    private void ApplyVerbose(CheckBox toggle)
    {
        if (_reading) return;
        // An indeterminate (null) state counts as off.
        var value = toggle.IsChecked == true;
        Settings.Set("PlusVerboseLog", value, null);
        Multiplayer.Diagnostics.PlusLog.Verbose = value;
        ModMain.Hint(value ? Lang.Text("Plus.Verbose.On", "已开启详细日志。") : Lang.Text("Plus.Verbose.Off", "已关闭详细日志。"), ModMain.HintType.Green, true);
    }

    private void Reload()
    {
        // The finally block clears the flag even if reading a setting throws, so later user
        // changes are still saved.
        _reading = true;
        try
        {
            _verbose.IsChecked = Settings.Get<bool>("PlusVerboseLog", null);
            _language.SelectedIndex = Lang.Culture.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Replace removes every occurrence of the app name followed by a space. For example, a
            // Version of AppName plus " 2.1" displays as "2.1".
            _launcherVersion.Text = PCL.Plus.IdentityService.Version.Replace(PCL.Plus.IdentityService.AppName + " ", "");
            _kernelVersion.Text = LauncherSoftware.CurrentVersion;
        }
        catch (Exception ex) { PCL.Multiplayer.Diagnostics.PlusLog.Warning("设置页", "刷新 Max 设置页失败：" + ex.Message); }
        finally { _reading = false; }
    }
}
