/*
 * CustomEvent stores an event type and a string argument as WPF dependency properties. Raising it
 * sends the pair through one static controller. That controller is built from a host of delegates
 * that connect generic actions to the launcher's UI, settings, logging, file, download and launch
 * helpers. The static Raise drops None, rejects actions that LauncherContentActions does not
 * allow, opens help itself, and normalises web addresses before handing off. CrashAnalyzer
 * forwards each call to a LegacyCrashAnalyzer that shares one static host of launcher callbacks.
 */
using System;
using Microsoft.VisualBasic;
using PCLCS;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace PCL;

/// <summary>
/// The base class owns the actual storage; this subclass only supplies the keys, the thread
/// marshalling and the enum.
/// </summary>
public class CustomEvent : CustomEventObject<CustomEvent.EventType>
{
    /// <summary>
    /// The new members hide the base ones but read and write the same base values, so both views
    /// always agree.
    /// </summary>
    public new EventType Type { get => base.Type; set => base.Type = value; }
    public new string Data { get => base.Data; set => base.Data = value; }

    public enum EventType
    {
        /// <summary>
        /// None is the default value; raising it returns before any check or action.
        /// </summary>
        None = 0,
        打开网页,
        打开文件,
        打开帮助,
        执行命令,
        启动游戏,
        复制文本,
        刷新主页,
        刷新页面,
        刷新帮助,
        今日人品,
        内存优化,
        清理垃圾,
        弹出窗口,
        弹出提示,
        切换页面,
        导入整合包,
        安装整合包,
        下载文件,
        修改设置,
        写入设置,
        修改变量,
        写入变量,
        加入房间,
        检查更新
    }

    /// <summary>
    /// Registered with None as default, so an event whose type was never set does nothing when
    /// raised.
    /// </summary>
    public static readonly DependencyProperty TypeProperty =
        CustomEventProperties.ObjectType<EventType>(typeof(CustomEvent), EventType.None);

    public static readonly DependencyProperty DataProperty =
        CustomEventProperties.ObjectData(typeof(CustomEvent));

    protected override DependencyProperty TypeKey => TypeProperty;

    protected override DependencyProperty DataKey => DataProperty;

    /// <summary>
    /// Property reads run on the UI thread and wait, because dependency properties must be read on
    /// the thread that owns the object.
    /// </summary>
    protected override void ReadInUi(Action Work) => ModBase.RunInUiWait(Work);

    public CustomEvent() { }
    /// <summary>
    /// Assigns through the properties, so values land in the dependency-property storage.
    /// </summary>
    public CustomEvent(EventType Type, string Data)
    {
        this.Type = Type;
        this.Data = Data;
    }

    /// <summary>
    /// Reads the current Type and Data and goes through the static Raise, so the same filtering
    /// applies.
    /// </summary>
    public void Raise() => Raise(Type, Data);

    /// <summary>
    /// Built once in the static initializer and shared by every instance, Raise, GetAbsoluteUrls
    /// and SafetyConfirm.
    /// </summary>
    private static readonly CustomEventController<
        EventType,
        FormMain.PageType,
        FormMain.PageSubType,
        ModMinecraft.McInstance,
        ModMain.HintType> Controller = new(CreateHost());

    /// <summary>
    /// Hint colours are passed as values so the controller can pick one without knowing the enum.
    /// IsUiThread uses the parameterless RunInUi overload as its check. RefreshHelp does nothing
    /// when the main form is null.
    /// </summary>
    private static CustomEventHost<
        FormMain.PageType,
        FormMain.PageSubType,
        ModMinecraft.McInstance,
        ModMain.HintType> CreateHost() => new()
    {
        RunInThread = ModBase.RunInThread,
        RunInUi = Work => ModBase.RunInUi(Work),
        RunInUiWait = Work => ModBase.RunInUiWait(Work),
        IsUiThread = () => ModBase.RunInUi(),
        Message = (Text, Title, First, Second, Third) => ModMain.MyMsgBox(Text, Title, First, Second, Third),
        Hint = (Text, Kind) => ModMain.Hint(Text, Kind),
        Blue = ModMain.HintType.Blue,
        Green = ModMain.HintType.Green,
        Red = ModMain.HintType.Red,
        Info = Text => MeloongCore.Logger.Info(Text),
        OpenWebsite = ModBase.OpenWebsite,
        Clipboard = Text => ModBase.ClipboardSet(Text, true),
        EnterHelp = LauncherHelpCatalog.Open,
        ErrorAlert = (Err, Text) => MeloongCore.Logger.Error(Err, Text),
        WarnToast = (Err, Text) => MeloongCore.Logger.Warn(Err, Text),
        StartProcess = ModBase.StartProcess,
        SelectedInstance = () => ModMinecraft.McInstanceSelected,
        InstanceName = Target => Target.Name,
        CreateInstance = Name => new ModMinecraft.McInstance(Name),
        Launch = (Target, Server) =>
            ModLaunch.McLaunchStart(new ModLaunch.McLaunchOptions { ServerIp = Server, Instance = Target }),
        RefreshHome = FormMain.RefreshHomepage,
        RefreshCurrent = () =>
        {
            // A direct page refresh is tried first. Only if it returns false is the right page
            // refreshed, and then only when it is IRefreshable. CanRefreshCurrent tests the same
            // two conditions.
            if (!ModMain.FrmMain.TryRefreshDirectPage())
                (ModMain.FrmMain.PageRight as IRefreshable)?.Refresh();
        },
        CanRefreshCurrent = () =>
            ModMain.FrmMain.CanRefreshDirectPage || ModMain.FrmMain.PageRight is IRefreshable,
        RefreshHelp = () => ModMain.FrmMain?.ReloadGlassHelp(),
        Jrrp = PageOtherTest.Jrrp,
        MemoryOptimize = () => PageOtherTest.MemoryOptimize(true),
        RubbishClear = PageOtherTest.RubbishClear,
        InstallModpack = ModModpack.ModpackInstall,
        CheckUpdates = () => ModSecret.UpdateCheckByButton(),
        HintCustomCommand = () => Settings.Get<bool>("HintCustomCommand"),
        RememberCustomCommand = () => Settings.Set("HintCustomCommand", true),
        Locked = ModMinecraft.McInstanceLock.BlocksNavigation,
        SetEditedInstance = Target => LauncherInstanceContext.Instance = Target,
        InstanceSetup = FormMain.PageType.InstanceSetup,
        DefaultSubPage = FormMain.PageSubType.Default,
        ChangePage = (Page, SubPage) => ModMain.FrmMain.PageChange(Page, SubPage),
        Download = PageOtherTest.StartCustomDownload,
        SetSetting = (Key, Value, Target) => Settings.SetSafe(Key, Value, Target),
        RegistryFolder = () => "PCLDebug",
        WriteRegistry = MeloongCore.RegistryUtils.Write,
        BaseFolder = () => MeloongCore.Paths.Base,
        CacheFolder = () => ModBase.PathTemp,
        RequestTempFolder = () => ModMain.RequestTaskTempFolder(),
        ExtractHelp = ModMain.HelpTryExtract,
        FileExists = MeloongCore.FileUtils.Exists,
        DownloadFile = (Url, Path) => ModNet.NetDownloadByClient(Url, Path)
    };

    /// <summary>
    /// The order matters: None, then the permission check, then help, then URL normalisation, then
    /// the controller.
    /// </summary>
    public static void Raise(EventType Type, string Arg)
    {
        if (Type == EventType.None) return;

        // A null argument is checked as an empty string; a blocked action shows a red hint and
        // stops.
        if (!LauncherContentActions.Allows(Type, Arg ?? "")) {
            ModMain.Hint("自定义页面的操作已被安全限制拦截。", ModMain.HintType.Red);
            return;
        }

        // Help is opened here directly and never reaches the controller's help path.
        if (Type == EventType.打开帮助)
        {
            LauncherHelpCatalog.Open(Arg);
            return;
        }

        // Only arguments that parse as absolute URIs are replaced by their normalised AbsoluteUri.
        // Other text is passed through unchanged.
        if (Type == EventType.打开网页 && Uri.TryCreate(Arg, UriKind.Absolute, out var Url)) Arg = Url.AbsoluteUri;
        Controller.Raise(Type, Arg);
    }

    /// <summary>
    /// The controller decides which absolute addresses a relative one maps to for the given event
    /// type.
    /// </summary>
    public static string[] GetAbsoluteUrls(string RelativeUrl, EventType Type) =>
        Controller.GetAbsoluteUrls(RelativeUrl, Type);

    private static bool EventSafetyConfirm(string Message) =>
        Controller.SafetyConfirm(Message);
}

public class CrashAnalyzer : ILegacyCrashAnalyzer
{
    /// <summary>
    /// Each analyzer gets its own Native, but all of them share the static Host.
    /// </summary>
    private readonly LegacyCrashAnalyzer<ModMinecraft.McInstance, RecentEnvironmentChangesReport> Native;
    /// <summary>
    /// The save dialog offers only a zip filter. User names and access tokens are filtered through
    /// the launcher's own filter functions.
    /// </summary>
    private static readonly LegacyCrashHost<ModMinecraft.McInstance, RecentEnvironmentChangesReport> Host = new()
    {
        RequestTaskTempFolder = () => ModMain.RequestTaskTempFolder(),
        TempPath = () => ModBase.PathTemp,
        LauncherIssuesUrl = () => "https://code.example/launcher/issues",
        NewUuid = ModBase.GetUuid,
        ShowWindowToTop = () => ModMain.FrmMain.ShowWindowToTop(),
        FeedbackInfo = ModMain.FeedbackInfo,
        BuildRecentChanges = Instance => RecentEnvironmentChanges.BuildInstance(Instance, CancellationToken.None),
        AppendRecentAnalysis = RecentEnvironmentChanges.AppendAnalysis,
        HasBaseline = Report => Report.HasBaseline,
        ChangesText = (Report, Maximum) => Report.ToAnalysisText(Maximum),
        OpenRestorePoint = OpenRestorePoint,
        MessageBox = (Detail, Title, Button1, Button2, Button3, Button2Action) =>
            ModMain.MyMsgBox(Detail, Title, Button1, Button2, Button3, Button2Action: Button2Action),
        SaveReportPath = (Title, Name) => MeloongCore.Wpf.Dialogs.SaveFile(Title, Name, filters:
        [
            ("zip", "Minecraft 错误报告")
        ]),
        RunInUi = Work => ModBase.RunInUi(Work),
        RunInUiWait = Work => ModBase.RunInUiWait(Work),
        StartProcess = Path => ModBase.StartProcess(Path),
        OpenExplorer = ModBase.OpenExplorer,
        ExportedHint = Text => ModMain.Hint(Text, ModMain.HintType.Green),
        FilterUserName = ModMinecraft.FilterUserName,
        FilterAccessToken = ModMinecraft.FilterAccessToken
    };

    /// <summary>
    /// TargetInstance may be omitted and stays null.
    /// </summary>
    public CrashAnalyzer(ModMinecraft.McInstance TargetInstance = null) =>
        Native = new(Host, TargetInstance);

    public void Collect(string VersionPathIndie, IList<string> LatestLog = null) =>
        Native.Collect(VersionPathIndie, LatestLog);

    public void Import(string FilePath) => Native.Import(FilePath);

    public bool Prepare() => Native.Prepare();

    public void Analyze() => Native.Analyze();

    public void Output(bool IsManualAnalyze, List<string> ExtraFiles = null) =>
        Native.Output(IsManualAnalyze, ExtraFiles);

    /// <summary>
    /// Shows the restore point that matches the report's baseline on the instance settings page.
    /// </summary>
    private static void OpenRestorePoint(
        ModMinecraft.McInstance TargetInstance, RecentEnvironmentChangesReport Report)
    {
        // The edited instance is set before the page is fetched and shown, so the page works on
        // the crashed instance.
        LauncherInstanceContext.Instance = TargetInstance;
        var Page = ModMain.FrmMain.GlassInstanceNavigation
            .GetPage(FormMain.PageSubType.InstanceRestorePoints);
        ((PageInstanceRestorePoints)Page).FocusPoint(Report.BaselineId);
        // The switch to the restore-points sub page happens after the point is focused.
        ModMain.FrmMain.PageChange(
            FormMain.PageType.InstanceSetup, FormMain.PageSubType.InstanceRestorePoints);
    }
}
