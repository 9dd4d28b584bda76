/*
 * Implements the launcher's modpack mode: the launcher is pinned to the .minecraft folder next to
 * it, and navigation is restricted. Everything the controller touches comes through
 * ModpackModeHost callbacks, and page numbers come from ModpackModeRoutes. These include settings,
 * pages, dialogs, threads, and the folder and instance lists. Enabled needs both the stored flag
 * and an existing versions folder, so the mode switches off when that folder disappears, without
 * the setting changing. A toggle stores the flag and then rescans folders and instances on a
 * background thread. After that, the UI thread reapplies visibility and returns to the system
 * settings page.
 */
using System.Windows;

namespace PCLCS;

/// <summary>整合包模式需要识别的页面编号（取自宿主的页面枚举）。</summary>
internal sealed class ModpackModeRoutes
{
    /// <summary>
    /// Init-only page numbers supplied by the host. The controller only compares them with ==.
    /// </summary>
    public int SetupLaunch { get; init; }
    public int SetupSystem { get; init; }
    public int Download { get; init; }
    public int Other { get; init; }
    public int Favorites { get; init; }
    public int Link { get; init; }
    public int SetupPage { get; init; }
    public int InstanceBackups { get; init; }
    public int InstanceSaves { get; init; }
    public int InstanceExport { get; init; }
    public int InstanceOverall { get; init; }
}

/// <summary>整合包模式弹出的一个消息框。</summary>
internal sealed class ModpackModeMessage
{
    public string Text { get; init; }
    public string Title { get; init; }
    /// <summary>
    /// The controller treats a Message result of 1 as choosing Button1.
    /// </summary>
    public string Button1 { get; init; }
    public string Button2 { get; init; }
    public bool IsWarn { get; init; }
    public bool ForceWait { get; init; }
}

/// <summary>实例相关页面中受整合包模式影响的控件与刷新动作；未创建的页面给出 null。</summary>
internal sealed class ModpackModeInstanceView
{
    /// <summary>
    /// Null when that page has not been created; ApplyInstanceVisibility skips null elements.
    /// </summary>
    public FrameworkElement Export { get; init; }
    public FrameworkElement ModDownload { get; init; }
    public FrameworkElement ModHintDownload { get; init; }
    public FrameworkElement DisabledVersion { get; init; }
    /// <summary>
    /// The controller calls the refresh actions, the hint actions and IsMmcContext without null
    /// checks.
    /// </summary>
    public Action RefreshOverview { get; init; }
    public Action RefreshModify { get; init; }
    public Action<string> ModEmptyHint { get; init; }
    public Action<string> DisabledHint { get; init; }
    public Action RefreshDisabledDownload { get; init; }
    public Func<bool> IsMmcContext { get; init; }
    public Action RefreshInstanceSidebar { get; init; }
}

/// <summary>
/// Callbacks supplied by the launcher. The controller keeps no copy of this state and reads it
/// fresh on every call.
/// </summary>
internal sealed class ModpackModeHost<TElement, TFolder, TInstance>
{
    public ModpackModeRoutes Routes;
    public Func<string, bool> Setting;
    public Action<string, bool> SetSetting;
    public Func<bool> ForceShow;
    public Func<bool> CurrentPageIsSetup;
    public Func<string> BaseFolder;
    public Func<string> MinecraftFolder;
    public Func<string> LauncherDisplayName;
    public Func<TElement> SystemPage;
    public Action<TElement> SetSystemPage;
    public Func<TElement> CreateSystemPage;
    public Func<TElement> CreateCompactPage;
    public Func<TElement> MainWindow;
    public Func<string, TElement> Header;
    public Func<TElement> Setup;
    public Func<TElement> Launch;
    public Func<ModpackModeInstanceView> Instance;
    /// <summary>
    /// Shows a message box and returns the number of the chosen button.
    /// </summary>
    public Func<ModpackModeMessage, int> Message;
    public Action<Action> RunInUi;
    /// <summary>
    /// Runs the action on a new thread; the string is the thread's name.
    /// </summary>
    public Action<Action, string> RunInNewThread;
    public Action RefreshHidden;
    public Action UpdateTitle;
    public Action RefreshLaunchButtons;
    public Action RefreshLaunchPage;
    public Action ChangeToSystemPage;
    /// <summary>
    /// Maps the launcher's base folder to the modpack's .minecraft folder.
    /// </summary>
    public Func<string, string> PackFolder;
    public Func<string, string, bool> IsPackVersion;
    public Func<string, string, TFolder> CreateFolder;
    public Func<string, string> ReadSelectedName;
    public Action ForceInstanceRefresh;
    public Action StartFolderList;
    public Action WaitFolderList;
    public Action RefreshSelect;
    public Action<string> RunInstanceList;
    public Func<IEnumerable<TInstance>> Instances;
    public Func<TInstance, string> InstanceName;
    public Func<TInstance, bool> InstanceError;
    public Action<TInstance> SelectInstance;
    public Action<string, string, object> WriteIni;
}

/// <summary>
/// 整合包模式：把启动器固定到其旁边的 .minecraft，隐藏或拦截页面，替换启动器设置页，写入导出标记。
/// </summary>
internal sealed class ModpackModeController<TElement, TFolder, TInstance>
{
    private readonly ModpackModeHost<TElement, TFolder, TInstance> Host;

    public ModpackModeController(ModpackModeHost<TElement, TFolder, TInstance> host) => Host = host;

    /// <summary>
    /// The cached compact settings page. OnChanged clears it, so a fresh one is built after each
    /// mode change.
    /// </summary>
    public TElement CompactSettings { get; set; }
    /// <summary>
    /// Incremented at the start of every RefreshFolderScope.
    /// </summary>
    public int FolderScopeRevision { get; set; }
    /// <summary>
    /// Keys written into Setup.ini for the mode flag and for marking a launcher as exported.
    /// </summary>
    private const string SettingKey = "LivingModpackMode", ExportMarkerKey = "LivingModpackExported";

    /// <summary>
    /// Recomputed on every access from the host's current base folder.
    /// </summary>
    private string PackFolder => Host.PackFolder(Host.BaseFolder());

    /// <summary>启动器旁边有带 versions 文件夹的 .minecraft 时才能开启。</summary>
    public bool CanEnable => Directory.Exists(Path.Combine(PackFolder, "versions"));
    /// <summary>
    /// Both the stored flag and the versions folder must hold. The folder is checked on every read,
    /// so each method that depends on Enabled touches the file system.
    /// </summary>
    public bool Enabled => Host.Setting(SettingKey) && CanEnable;

    /// <summary>状态不变时无需确认；否则由 confirm 对目标状态作答。</summary>
    public static bool ConfirmChange(bool current, bool desired, Func<bool, bool> confirm) => current == desired || confirm(desired);

    /// <summary>开启时给出精简设置页，否则给出（必要时新建的）系统设置页。</summary>
    public TElement LauncherSettingsPage()
    {
        // Created on first request while enabled and reused until OnChanged clears it.
        if (Enabled) return CompactSettings ??= Host.CreateCompactPage();
        var page = Host.SystemPage();
        // The system page is created at most once and handed back to the host for storage.
        if (page is null) Host.SetSystemPage(page = Host.CreateSystemPage());
        return page;
    }

    /// <summary>
    /// While enabled, requests for the launch-setup and setup pages are redirected; for example,
    /// SetupLaunch returns SetupSystem. Other pages pass through unchanged, as do all pages when
    /// disabled.
    /// </summary>
    public int NormalizeSetupPage(int page) =>
        Enabled && (page == Host.Routes.SetupLaunch || page == Host.Routes.SetupPage) ? Host.Routes.SetupSystem : page;
    /// <summary>
    /// While enabled, the export page redirects to the overall page.
    /// </summary>
    public int NormalizeInstancePage(int page) => Enabled && page == Host.Routes.InstanceExport ? Host.Routes.InstanceOverall : page;
    /// <summary>整合包模式下不能进入下载页安装其他版本。</summary>
    public bool BlocksPage(int page) => Enabled && page == Host.Routes.Download;

    /// <summary>
    /// True only when the first button (继续) is chosen. The warning style is used only when
    /// enabling.
    /// </summary>
    public bool ShowWarning(bool enable) => Host.Message(new()
    {
        Title = enable ? "开启整合包模式" : "关闭整合包模式",
        Text = enable
            ? "开启后，启动器只使用其旁边的 .minecraft 文件夹中的整合包，并隐藏下载、导出等页面。\n是否继续？"
            : "关闭后，启动器将恢复为普通模式。\n是否继续？",
        Button1 = "继续", Button2 = "取消", IsWarn = enable
    }) == 1;

    /// <summary>按勾选框的新状态切换模式；不能开启或未确认时把勾选框改回当前状态。</summary>
    public void Toggle(Func<bool> read, Action<bool> write, bool confirm)
    {
        // desired is the checkbox's new value, read after the click.
        bool current = Enabled, desired = read();
        if (desired == current) return;
        // Enabling without a versions folder, or declining the confirmation, writes the current
        // state back so the checkbox reverts. When confirm is false, no dialog is shown.
        if (desired && !CanEnable || confirm && !ConfirmChange(current, desired, ShowWarning)) { write(current); return; }
        // Stored before OnChanged runs, because the rescan and visibility refresh decide through
        // Enabled, which reads this setting.
        Host.SetSetting(SettingKey, desired);
        OnChanged(desired);
    }

    public void OnChanged(object value)
    {
        // Dropping the cached page makes LauncherSettingsPage build a page that matches the new
        // mode.
        CompactSettings = default;
        // The rescan runs off the UI thread. Visibility and navigation are applied on the UI
        // thread only after it finishes.
        Host.RunInNewThread(() =>
        {
            RefreshFolderScope();
            Host.RunInUi(() => { ApplyVisibility(Host.MainWindow()); Host.ChangeToSystemPage(); });
        }, "整合包模式切换");
    }

    /// <summary>
    /// Example: when the pack folder records the selected name Pack, the title becomes Pack -
    /// followed by the launcher's display name. An empty or null name keeps the given title.
    /// </summary>
    public string DisplayTitle(string title) =>
        Enabled && Host.ReadSelectedName(PackFolder) is { Length: > 0 } name ? $"{name} - {Host.LauncherDisplayName()}" : title;

    public void ApplyVisibility(TElement main)
    {
        // Uses the given window, or else the host's. Nothing happens when neither exists; the
        // window only serves as a readiness check.
        if ((main ?? Host.MainWindow()) is null) return;
        Host.RefreshHidden();
        Host.UpdateTitle();
        Host.RefreshLaunchButtons();
        Host.RefreshLaunchPage();
        ApplyInstanceVisibility();
    }

    /// <summary>整合包模式下只能使用整合包文件夹。</summary>
    public bool CanChangeMinecraft(string current, string requested) =>
        !Enabled || string.Equals(Path.GetFullPath(requested).TrimEnd('\\', '/'), Path.GetFullPath(PackFolder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A caller-supplied confirm replaces the default warning dialog. While disabled, every action
    /// is allowed without asking.
    /// </summary>
    public bool ConfirmModAction(string actionName, Func<string, bool> confirm) =>
        !Enabled || (confirm ?? (name => Host.Message(new()
        {
            Title = "整合包模式", Text = $"当前处于整合包模式，{name}可能导致整合包无法正常运行。\n是否继续？", Button1 = "继续", Button2 = "取消", IsWarn = true
        }) == 1))(actionName);

    /// <summary>开启时（MMC 实例除外）隐藏导出与下载按钮；只刷新已创建的页面。</summary>
    public void ApplyInstanceVisibility()
    {
        var view = Host.Instance();
        // Instances in an MMC context keep all buttons, even in modpack mode.
        var hide = Enabled && !view.IsMmcContext();
        foreach (var element in new[] { view.Export, view.ModDownload, view.ModHintDownload, view.DisabledVersion })
            if (element is not null) element.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        // The empty-list hint changes only while hiding; the normal text is not restored here.
        if (hide && view.ModDownload is not null) view.ModEmptyHint("整合包模式下不能下载新的 Mod。");
        if (view.DisabledVersion is not null)
        {
            if (hide) view.DisabledHint("整合包模式下不能切换 Mod 版本。");
            // Runs whenever the page exists, in both modes.
            view.RefreshDisabledDownload();
        }
        view.RefreshOverview();
        view.RefreshModify();
        view.RefreshInstanceSidebar();
    }

    public void HideButtonColumn(TElement button)
    {
        // Arguments that are not UIElements are ignored.
        if (button is UIElement element) element.Visibility = Enabled ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// In modpack mode the folder list has exactly one entry, the pack folder, named 整合包.
    /// </summary>
    public List<TFolder> CreatePackFolderList() => [Host.CreateFolder("整合包", PackFolder)];
    /// <summary>
    /// While enabled, only versions the host recognises as belonging to the pack are allowed.
    /// </summary>
    public bool AllowsInstance(string folder) => !Enabled || Host.IsPackVersion(Host.BaseFolder(), folder);

    /// <summary>重新读取文件夹与实例列表；开启时选中整合包文件夹中记录的实例，否则其中第一个可用的实例。</summary>
    public void RefreshFolderScope()
    {
        FolderScopeRevision++;
        Host.ForceInstanceRefresh();
        Host.StartFolderList();
        // Waits for the folder list, so the instance list below runs against the refreshed
        // folders.
        Host.WaitFolderList();
        if (Enabled)
        {
            Host.RunInstanceList(PackFolder);
            var selected = Host.ReadSelectedName(PackFolder);
            var usable = Host.Instances().Where(i => !Host.InstanceError(i)).ToList();
            // Instances with errors are skipped. If the recorded name is not found, FindIndex
            // gives -1 and Math.Max turns it into 0, the first usable instance.
            var index = Math.Max(0, usable.FindIndex(i => Host.InstanceName(i) == selected));
            // With no usable instance, nothing is selected.
            if (usable.Count > 0) Host.SelectInstance(usable[index]);
        }
        // Runs in both modes, after any selection made above.
        Host.RefreshSelect();
    }

    /// <summary>导出包含启动器时，在导出的启动器设置中写入模式与导出标记。</summary>
    public void ConfigureExport(string exportRoot, bool includeLauncher, bool packMode)
    {
        // Nothing is written when the launcher is not part of the export.
        if (!includeLauncher) return;
        // The settings file is written at exportRoot/PCL/Setup.ini.
        var file = Path.Combine(exportRoot, "PCL", "Setup.ini");
        Host.WriteIni(file, SettingKey, packMode);
        Host.WriteIni(file, ExportMarkerKey, true);
    }
}
