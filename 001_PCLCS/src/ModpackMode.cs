using System.Windows;

namespace PCLCS;

/// <summary>整合包模式需要识别的页面编号（取自宿主的页面枚举）。</summary>
internal sealed class ModpackModeRoutes
{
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
    public string Button1 { get; init; }
    public string Button2 { get; init; }
    public bool IsWarn { get; init; }
    public bool ForceWait { get; init; }
}

/// <summary>实例相关页面中受整合包模式影响的控件与刷新动作；未创建的页面给出 null。</summary>
internal sealed class ModpackModeInstanceView
{
    public FrameworkElement Export { get; init; }
    public FrameworkElement ModDownload { get; init; }
    public FrameworkElement ModHintDownload { get; init; }
    public FrameworkElement DisabledVersion { get; init; }
    public Action RefreshOverview { get; init; }
    public Action RefreshModify { get; init; }
    public Action<string> ModEmptyHint { get; init; }
    public Action<string> DisabledHint { get; init; }
    public Action RefreshDisabledDownload { get; init; }
    public Func<bool> IsMmcContext { get; init; }
    public Action RefreshInstanceSidebar { get; init; }
}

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
    public Func<ModpackModeMessage, int> Message;
    public Action<Action> RunInUi;
    public Action<Action, string> RunInNewThread;
    public Action RefreshHidden;
    public Action UpdateTitle;
    public Action RefreshLaunchButtons;
    public Action RefreshLaunchPage;
    public Action ChangeToSystemPage;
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

    public TElement CompactSettings { get; set; }
    public int FolderScopeRevision { get; set; }
    public bool CanEnable => throw new NotImplementedException();
    public bool Enabled => throw new NotImplementedException();

    /// <summary>状态不变时无需确认；否则由 confirm 对目标状态作答。</summary>
    public static bool ConfirmChange(bool current, bool desired, Func<bool, bool> confirm) => current == desired || confirm(desired);

    public TElement LauncherSettingsPage() => throw new NotImplementedException();
    public int NormalizeSetupPage(int page) => throw new NotImplementedException();
    public int NormalizeInstancePage(int page) => throw new NotImplementedException();
    public bool BlocksPage(int page) => throw new NotImplementedException();
    public bool ShowWarning(bool enable) => throw new NotImplementedException();
    public void Toggle(Func<bool> read, Action<bool> write, bool confirm) => throw new NotImplementedException();
    public void OnChanged(object value) => throw new NotImplementedException();
    public string DisplayTitle(string title) => throw new NotImplementedException();
    public void ApplyVisibility(TElement main) => throw new NotImplementedException();
    public bool CanChangeMinecraft(string current, string requested) => throw new NotImplementedException();
    public bool ConfirmModAction(string actionName, Func<string, bool> confirm) => throw new NotImplementedException();
    public void ApplyInstanceVisibility() => throw new NotImplementedException();
    public void HideButtonColumn(TElement button) => throw new NotImplementedException();
    public List<TFolder> CreatePackFolderList() => throw new NotImplementedException();
    public bool AllowsInstance(string folder) => throw new NotImplementedException();
    public void RefreshFolderScope() => throw new NotImplementedException();
    public void ConfigureExport(string exportRoot, bool includeLauncher, bool packMode) => throw new NotImplementedException();
}
