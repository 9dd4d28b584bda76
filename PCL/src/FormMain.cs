/*
 * Main window built entirely in code: a left column of fixed navigation buttons with a
 * page-specific sidebar under them, a bottom strip holding a timed hint and a task button, and a
 * content host. PageChange is the single path for switching pages. It lets modpack mode block or
 * normalize the request, picks a cached or new page, records the current type, sub-page and page
 * together, then rebuilds the sidebar and title. Refresh helpers all go through
 * TryRefreshDirectPage, which reaches only pages implementing IRefreshable. A window message hook
 * restores and activates the window when the activation message defined by
 * LauncherWindowActivation arrives.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using static PCL.ModBase;
using static PCL.ModMain;

namespace PCL;

public sealed class FormMain : Window
{
    public enum PageType { Launch, Download, Setup, Tools, InstanceSelect, InstanceSetup, Music }

    /// <summary>
    /// Default means no sub-page; UpdateTitleBar shows the sub-page name only when it is not
    /// Default.
    /// </summary>
    public enum PageSubType
    {
        Default,
        DownloadInstall, DownloadMod, DownloadMap, ToolDownloadFavorites, HelpOtherLink,
        InstanceOverall, InstanceSave, InstanceBackup, InstanceExport, InstanceJava, InstanceRestorePoints,
        InstanceModDisabled, InstanceClone, InstanceKeybindings, InstanceMod,
        SetupLaunch, SetupPage, SetupSystem, SetupPlus
    }

    /// <summary>
    /// PageCurrent, PageCurrentSub and PageRight are written only by PageChange, always together,
    /// so they describe the same visible page.
    /// </summary>
    public PageType PageCurrent { get; private set; } = PageType.Launch;
    public PageSubType PageCurrentSub { get; private set; } = PageSubType.Default;
    public FrameworkElement? PageRight { get; private set; }
    /// <summary>
    /// One per window; it keeps instance sub-pages alive for the window's lifetime so switching
    /// back returns the same page objects.
    /// </summary>
    internal readonly InstanceNavigation GlassInstanceNavigation = new();
    public bool ShowHiddenInstances { get; set; }
    public bool GlassShellActive => IsLoaded && IsVisible;
    public bool CanRefreshDirectPage => PageRight is IRefreshable;
    /// <summary>
    /// Any window owned by this one counts as an open dialog.
    /// </summary>
    public bool HasOpenGlassDialog => OwnedWindows.Count > 0;
    public bool IsCurrentGlassPage(FrameworkElement Page) => ReferenceEquals(PageRight, Page);

    private readonly ContentControl PanPage = new();
    /// <summary>
    /// Filled only by RefreshPageNav, and only while the music page is shown; it sits under the
    /// fixed buttons because it is added after them.
    /// </summary>
    private readonly StackPanel PageNav = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock LabHint = new() { Margin = new Thickness(12, 6, 12, 6), TextWrapping = TextWrapping.Wrap };
    private readonly Button BtnTask = new() { Margin = new Thickness(12, 6, 12, 6), Visibility = Visibility.Collapsed };
    /// <summary>
    /// One-shot timer: each ShowHint restarts it, and after 4 seconds the tick clears the hint and
    /// stops.
    /// </summary>
    private readonly DispatcherTimer HintTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Wall clock and stopwatch are started together so IsSystemTimeChanged can compare them later.
    /// </summary>
    private readonly DateTime StartTime = DateTime.Now;
    private readonly Stopwatch StartWatch = Stopwatch.StartNew();

    public FormMain()
    {
        (Title, Width, Height, MinWidth, MinHeight) = ("PCL", 1000, 640, 720, 480);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var Nav = new StackPanel { Width = 160, Margin = new Thickness(8) };
        // Each tuple is a label, a page type and a sub-page; the Setup and InstanceSetup entries
        // still pass through PageChange's normalization, so the page shown can differ from the one
        // listed.
        foreach (var (Text, Type, Sub) in new[] { ("启动", PageType.Launch, PageSubType.Default), ("选择实例", PageType.InstanceSelect, PageSubType.Default),
            ("实例概览", PageType.InstanceSetup, PageSubType.InstanceOverall), ("模组", PageType.InstanceSetup, PageSubType.InstanceMod),
            ("禁用的模组", PageType.InstanceSetup, PageSubType.InstanceModDisabled), ("Java", PageType.InstanceSetup, PageSubType.InstanceJava),
            ("存档备份", PageType.InstanceSetup, PageSubType.InstanceBackup),
            ("复制实例", PageType.InstanceSetup, PageSubType.InstanceClone), ("按键绑定", PageType.InstanceSetup, PageSubType.InstanceKeybindings),
            ("还原点", PageType.InstanceSetup, PageSubType.InstanceRestorePoints), ("下载", PageType.Download, PageSubType.Default),
            ("工具箱", PageType.Tools, PageSubType.Default), ("系统设置", PageType.Setup, PageSubType.SetupSystem),
            ("更多设置", PageType.Setup, PageSubType.SetupPlus), ("音乐", PageType.Music, PageSubType.Default) })
        {
            var Button = GlassDialogControls.Button(Text);
            Button.Margin = new Thickness(0, 0, 0, 6);
            Button.Click += (_, _) => PageChange(Type, Sub);
            Nav.Children.Add(Button);
        }
        Nav.Children.Add(PageNav);

        // Clicking the task button only redraws its own count and tooltip.
        BtnTask.Click += (_, _) => RefreshTaskButton();
        var Bottom = new DockPanel();
        DockPanel.SetDock(BtnTask, Dock.Right);
        Bottom.Children.Add(BtnTask);
        // LabHint is added after the right-docked button, so as the DockPanel's last child it
        // fills the remaining width.
        Bottom.Children.Add(LabHint);

        var Root = new DockPanel();
        DockPanel.SetDock(Nav, Dock.Left);
        DockPanel.SetDock(Bottom, Dock.Bottom);
        Root.Children.Add(Nav);
        Root.Children.Add(Bottom);
        // PanPage is added last, so it fills the space left by the navigation column and the
        // bottom strip.
        Root.Children.Add(PanPage);
        Content = Root;

        HintTimer.Tick += (_, _) => { LabHint.Text = ""; HintTimer.Stop(); };
        // Closing the window by any means ends the whole application.
        Closed += (_, _) => Application.Current?.Shutdown();
    }

    /// <summary>
    /// Lazily creates instance sub-pages and reuses them; a few are also stored in shared ModMain
    /// fields so other code sees the same objects.
    /// </summary>
    internal sealed class InstanceNavigation
    {
        /// <summary>
        /// Null results are cached too, so a sub-page with no page is looked up only once.
        /// </summary>
        private readonly Dictionary<PageSubType, FrameworkElement?> Pages = [];

        /// <summary>The page of an instance sub-page; null for a sub-page that has no page in this program.</summary>
        public FrameworkElement? GetPage(PageSubType Sub)
        {
            // Example: the first GetPage(InstanceJava) builds a PageInstanceJava and stores it;
            // every later call returns that same object. Overall, Mod and ModDisabled reuse the
            // ModMain field if another path created it first.
            if (!Pages.TryGetValue(Sub, out var Page))
                Pages[Sub] = Page = Sub switch
                {
                    PageSubType.InstanceOverall => FrmInstanceOverall ??= new PageInstanceOverall(),
                    PageSubType.InstanceMod => FrmInstanceMod ??= new PageInstanceMod(),
                    PageSubType.InstanceModDisabled => FrmInstanceModDisabled ??= new PageInstanceModDisabled(),
                    PageSubType.InstanceJava => new PageInstanceJava(),
                    PageSubType.InstanceBackup => new PageInstanceBackup(),
                    PageSubType.InstanceClone => new PageInstanceClone(),
                    PageSubType.InstanceKeybindings => new PageInstanceKeybindings(),
                    PageSubType.InstanceRestorePoints => new PageInstanceRestorePoints(),
                    _ => null
                };
            return Page;
        }
    }

    public void PageChange(PageType Type, PageSubType Sub = PageSubType.Default)
    {
        // A blocked request changes nothing: not the page, the state fields, the sidebar or the
        // title.
        if (ModModpackMode.BlocksPage(Type)) return;
        // Only Setup and InstanceSetup sub-pages are normalized; other types keep the sub-page
        // they were given.
        Sub = Type == PageType.Setup ? ModModpackMode.NormalizeSetupPage(Sub) : Type == PageType.InstanceSetup ? ModModpackMode.NormalizeInstancePage(Sub) : Sub;
        // An instance is assigned here only when none is set yet, and this happens before the
        // instance page is fetched.
        if (Type == PageType.InstanceSetup) LauncherInstanceContext.Instance ??= ModMinecraft.McInstanceSelected;
        // Launch, Tools and the extra settings page are reused through ModMain fields;
        // InstanceSelect, Download and Music are created fresh on every call; the system settings
        // page comes from modpack mode. An unmatched type yields null and leaves the host empty.
        FrameworkElement? Page = Type switch
        {
            PageType.Launch => FrmLaunch ??= new PageLaunch(),
            PageType.InstanceSetup => GlassInstanceNavigation.GetPage(Sub),
            PageType.InstanceSelect => new PageInstanceSelect(),
            PageType.Download => new PageDownloadResources(),
            PageType.Tools => FrmOtherTest ??= new PageOtherTest(),
            PageType.Setup => Sub == PageSubType.SetupSystem
                ? ModModpackMode.LauncherSettingsPage()
                : FrmSetupPlus ??= new PagePlusSettings(),
            PageType.Music => new PageMusic(),
            _ => null
        };
        // The state is recorded even when Page is null, so the title still names the requested
        // page.
        PageCurrent = Type;
        PageCurrentSub = Sub;
        PageRight = Page;
        PanPage.Content = Page;
        // RefreshPageNav reads PageRight, so it must run after PageRight is assigned.
        RefreshPageNav();
        PageNameRefresh();
    }

    public void PageNameRefresh() => UpdateTitleBar();

    /// <summary>
    /// Shows enum names after the prefix, e.g. Launch with Default gives "- Launch", and
    /// InstanceSetup with InstanceJava gives "- InstanceSetup - InstanceJava".
    /// </summary>
    public void UpdateTitleBar() =>
        Title = PageCurrentSub == PageSubType.Default ? $"PCL - {PageCurrent}" : $"PCL - {PageCurrent} - {PageCurrentSub}";

    /// <summary>
    /// Returns false when the current page cannot refresh, so callers can tell whether anything
    /// happened.
    /// </summary>
    public bool TryRefreshDirectPage()
    {
        if (PageRight is not IRefreshable Page) return false;
        Page.Refresh();
        return true;
    }

    /// <summary>
    /// HintType.Red uses the warning brush and every other type uses the normal text brush;
    /// restarting the timer gives each new hint a full 4 seconds.
    /// </summary>
    internal void ShowHint(string Text, HintType Type)
    {
        LabHint.Text = Text;
        LabHint.SetResourceReference(TextBlock.ForegroundProperty, Type == HintType.Red ? "GlassPresentationWarnText" : "GlassPresentationText");
        HintTimer.Stop();
        HintTimer.Start();
    }

    public void RefreshTaskButton(bool Pulse = false)
    {
        List<ModLoader.LoaderBase> Running;
        // The list is copied under the same lock that guards LoaderTaskbar, so the counting below
        // works on a stable snapshot.
        lock (ModLoader.LoaderTaskbar) Running = ModLoader.LoaderTaskbar.Where(L => L.Show && L.State == LoadState.Loading).ToList();
        BtnTask.Visibility = Running.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Average is only evaluated when there is at least one task, because it throws on an empty
        // list. Example: two tasks at 0.4 and 0.8 show "2 个任务 · 60%".
        BtnTask.Content = Running.Count == 0 ? "" : $"{Running.Count} 个任务 · {Running.Average(L => L.Progress):P0}";
        BtnTask.ToolTip = string.Join("\n", Running.Select(L => L.Name));
        // Pulse only moves focus to the button, and only while tasks are running.
        if (Pulse && Running.Count > 0) BtnTask.Focus();
    }

    public void RefreshGlassShell()
    {
        UpdateTitleBar();
        RefreshTaskButton();
        TryRefreshDirectPage();
        RefreshPageNav();
    }

    /// <summary>
    /// Always clears the sidebar first, so leaving the music page empties it.
    /// </summary>
    private void RefreshPageNav()
    {
        PageNav.Children.Clear();
        if (PageRight is not PageMusic Music) return;
        foreach (var Item in Music.SidebarItems())
        {
            if (Item.IsHeader) { PageNav.Children.Add(Theme.Note(Item.Label)); continue; }
            // A selected item is marked by a dot placed before its label.
            var Button = GlassDialogControls.Button(Item.IsSelected ? "● " + Item.Label : Item.Label);
            Button.Margin = new Thickness(0, 0, 0, 6);
            Button.Click += (_, _) => Item.Invoked?.Invoke();
            PageNav.Children.Add(Button);
        }
    }

    public void RefreshGlassPackUpdate() => RefreshGlassShell();

    public void RefreshJavaPages()
    {
        // Refreshes only when the current sub-page shows Java information; any other page is left
        // alone.
        if (PageCurrentSub is PageSubType.InstanceJava or PageSubType.SetupLaunch) TryRefreshDirectPage();
    }

    public void ReloadGlassHelp()
    {
        if (PageCurrentSub == PageSubType.HelpOtherLink) TryRefreshDirectPage();
    }

    public void ShowWindowToTop()
    {
        // A minimized window is restored first, because Activate alone does not restore it.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Setting Topmost on and then off raises the window above others without leaving it pinned
        // on top.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// The stopwatch is unaffected by clock changes. Example: start at 10:00, stopwatch shows 30
    /// minutes, clock shows 10:45, so the gap is 15 minutes, which is over the 1-minute limit and
    /// gives true.
    /// </summary>
    public bool IsSystemTimeChanged => Math.Abs((DateTime.Now - StartTime - StartWatch.Elapsed).TotalMinutes) > 1;

    public void EndProgram(bool SendWarning)
    {
        // The warning is shown only when downloads are running; any reply other than 1 (the first
        // button) cancels the exit.
        if (SendWarning && ModNet.HasDownloadingTask() &&
            MyMsgBox("还有下载任务正在进行，确定要退出吗？", "提示", "退出", "取消") != 1) return;
        Logger.Info("[System] 程序退出");
        Close();
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// Does nothing while the launch page has never been created.
    /// </summary>
    internal static void RefreshRecentWorlds() => FrmLaunch?.RefreshWorlds();
    internal static void RefreshRecentWorldVisibility() => FrmLaunch?.RefreshWorldVisibility();

    // 下列页面或其内容不在本程序中。
    internal static void RefreshHomepage() { }
    internal static void RefreshLaunchAccount() { }
    internal static void RefreshLaunchDependencyOptions() { }

    internal static void RefreshLauncherSettingsForModpackMode()
    {
        // Dropping the cached system settings page makes the next PageChange ask modpack mode for
        // a page again; the Setup page is rebuilt at once only when it is the page currently
        // shown.
        FrmSetupSystem = null;
        if (FrmMain?.PageCurrent == PageType.Setup) FrmMain.PageChange(PageType.Setup, FrmMain.PageCurrentSub);
    }

    /// <summary>
    /// The hook is installed here because the native window handle first exists at this point.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(
            (IntPtr Hwnd, int Msg, IntPtr WParam, IntPtr LParam, ref bool Handled) =>
            {
                // Every other message passes through with Handled left false.
                if ((uint)Msg != PCLCS.Startup.LauncherWindowActivation.ActivationMessage) return IntPtr.Zero;
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                Handled = true;
                return IntPtr.Zero;
            });
    }

    /// <summary>
    /// Null when the assembly carries no version.
    /// </summary>
    private static string? Version => typeof(FormMain).Assembly.GetName().Version?.ToString();
    /// <summary>
    /// Suppression is stored as the version string, so it holds only for the version that saved it;
    /// PersistUpdateLogSuppression writes an empty string to clear it.
    /// </summary>
    internal static bool IsCurrentUpdateLogSuppressed => Settings.Get<string>("SystemUpdateLogSuppressed") == Version;
    internal static void PersistUpdateLogSuppression(bool Suppressed) => Settings.Set("SystemUpdateLogSuppressed", Suppressed ? Version : "");
}

// Stand-in for PageDownloadModify, a page not in the program: it only redraws when the modpack mode changes.
internal sealed class PageDownloadModify : GlassWorkspacePage
{
    /// <summary>
    /// Redraws only; it does not rebuild any content.
    /// </summary>
    internal void RefreshModpackRestrictions() => InvalidateVisual();
}
