/*
 * Links the launcher's WPF pages, settings, game folders and instances to a generic
 * ModpackModeController; each internal member forwards to that controller or, for ConfirmChange,
 * to its static method. Page enums are cast to int on the way in and back on the way out, because
 * the controller works only with int routes. CreateHost supplies those route numbers plus
 * delegates for settings, dialogs, threading, folder listing and instance selection. InstanceView
 * is handed over as a method rather than a value, so the controller gets a fresh snapshot of the
 * instance-page controls each time it asks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.VisualBasic.CompilerServices;
using PCLCS;

namespace PCL;

internal static class ModModpackMode
{
    /// <summary>
    /// Built by the static initializer, so CreateHost runs once, on first use of the class; all
    /// members share this one controller and its state.
    /// </summary>
    private static readonly ModpackModeController<FrameworkElement, ModMinecraft.McFolder, ModMinecraft.McInstance> Service = new(CreateHost());

    /// <summary>
    /// Both keys are compile-time constants, so any code that reads them gets the literal value
    /// copied in at build time.
    /// </summary>
    internal const string SettingKey = "LivingModpackMode";
    internal const string ExportMarkerKey = "LivingModpackExported";

    /// <summary>
    /// The getter cast throws if the controller holds anything but a PageSetupModpack;
    /// CreateCompactPage below only ever creates that type.
    /// </summary>
    private static PageSetupModpack CompactSettings
    {
        get => (PageSetupModpack)Service.CompactSettings;
        set => Service.CompactSettings = value;
    }

    private static int FolderScopeRevision
    {
        get => Service.FolderScopeRevision;
        set => Service.FolderScopeRevision = value;
    }

    internal static bool CanEnable => Service.CanEnable;
    internal static bool Enabled => Service.Enabled;

    internal static FrameworkElement LauncherSettingsPage()
    {
        return Service.LauncherSettingsPage();
    }

    internal static FormMain.PageSubType NormalizeSetupPage(FormMain.PageSubType Page)
    {
        // Every value is cast to int, normalized and cast back.
        return (FormMain.PageSubType)Service.NormalizeSetupPage((int)Page);
    }

    internal static bool BlocksPage(FormMain.PageType Page)
    {
        return Service.BlocksPage((int)Page);
    }

    /// <summary>
    /// Static on the controller type, so it needs no host and does not touch Service's state.
    /// </summary>
    internal static bool ConfirmChange(bool Current, bool Desired, Func<bool, bool> Confirm)
    {
        return ModpackModeController<FrameworkElement, ModMinecraft.McFolder, ModMinecraft.McInstance>.ConfirmChange(Current, Desired, Confirm);
    }

    internal static bool ShowWarning(bool Enable)
    {
        return Service.ShowWarning(Enable);
    }

    /// <summary>
    /// The getter treats an indeterminate (null) IsChecked as false, so the controller only ever
    /// sees a plain on or off value.
    /// </summary>
    internal static void Toggle(System.Windows.Controls.CheckBox check)
    {
        Service.Toggle(() => check.IsChecked == true, value => check.IsChecked = value, true);
    }

    internal static void OnChanged(object Value)
    {
        Service.OnChanged(Value);
    }

    internal static string DisplayTitle(string Title)
    {
        return Service.DisplayTitle(Title);
    }

    internal static void ApplyVisibility(FormMain Main = null)
    {
        Service.ApplyVisibility(Main);
    }

    internal static FormMain.PageSubType NormalizeInstancePage(FormMain.PageSubType Page)
    {
        return (FormMain.PageSubType)Service.NormalizeInstancePage((int)Page);
    }

    internal static bool CanChangeMinecraft(string Current, string Requested)
    {
        return Service.CanChangeMinecraft(Current, Requested);
    }

    internal static bool ConfirmModAction(string ActionName, Func<string, bool> Confirm = null)
    {
        return Service.ConfirmModAction(ActionName, Confirm);
    }

    internal static void ApplyInstanceVisibility()
    {
        Service.ApplyInstanceVisibility();
    }

    private static ModpackModeHost<FrameworkElement, ModMinecraft.McFolder, ModMinecraft.McInstance> CreateHost()
    {
        // Routes give the controller's named slots their PageSubType numbers; Other maps to
        // DownloadMod and Link maps to HelpOtherLink. Header, Setup and Launch return null, so the
        // controller gets no element from them.
        return new()
        {
            Routes = new() { SetupLaunch = (int)FormMain.PageSubType.SetupLaunch, SetupSystem = (int)FormMain.PageSubType.SetupSystem, Download = (int)FormMain.PageSubType.DownloadInstall, Other = (int)FormMain.PageSubType.DownloadMod, Favorites = (int)FormMain.PageSubType.ToolDownloadFavorites, Link = (int)FormMain.PageSubType.HelpOtherLink, SetupPage = (int)FormMain.PageSubType.SetupPage, InstanceBackups = (int)FormMain.PageSubType.InstanceBackup, InstanceSaves = (int)FormMain.PageSubType.InstanceSave, InstanceExport = (int)FormMain.PageSubType.InstanceExport, InstanceOverall = (int)FormMain.PageSubType.InstanceOverall },
            Setting = Key => Settings.Get<bool>(Key),
            SetSetting = (Key, Value) => Settings.Set(Key, Value),
            ForceShow = () => LauncherAppearanceSettings.HiddenForceShow,
            CurrentPageIsSetup = () => ModMain.FrmMain is not null && ModMain.FrmMain.PageCurrent == FormMain.PageType.Setup,
            BaseFolder = () => MeloongCore.Paths.Base,
            MinecraftFolder = () => ModMinecraft.McFolderSelected,
            LauncherDisplayName = () => "PCL_Max 0.3.2Beta2",
            SystemPage = () => ModMain.FrmSetupSystem,
            SetSystemPage = Page => ModMain.FrmSetupSystem = (PageSetupSystem)Page,
            CreateSystemPage = () => new PageSetupSystem(),
            CreateCompactPage = () => new PageSetupModpack(),
            MainWindow = () => ModMain.FrmMain,
            Header = _ => null,
            Setup = () => null,
            Launch = () => null,
            Instance = InstanceView,
            Message = Message => ModMain.MyMsgBox(Message.Text, Message.Title, Message.Button1, Message.Button2, "", Message.IsWarn, true, Message.ForceWait),
            RunInUi = Work => ModBase.RunInUi(Work),
            RunInNewThread = (Work, Name) => ModBase.RunInNewThread(Work, Name),
            RefreshHidden = () => LauncherAppearanceSettings.HiddenRefresh(),
            UpdateTitle = () => ModMain.FrmMain?.UpdateTitleBar(),
            RefreshLaunchButtons = FormMain.RefreshRecentWorldVisibility,
            RefreshLaunchPage = FormMain.RefreshLaunchAccount,
            ChangeToSystemPage = FormMain.RefreshLauncherSettingsForModpackMode,
            PackFolder = MinecraftFolderPolicy.PackFolder,
            IsPackVersion = MinecraftFolderPolicy.IsPackVersion,
            CreateFolder = (Name, Folder) => new() { Name = Name, Location = Folder, Type = ModMinecraft.McFolder.Types.Vanilla },
            ReadSelectedName = Folder => ModBase.ReadIni(Folder + "PCL.ini", "Version"),
            ForceInstanceRefresh = () => ModMinecraft.McInstanceListForceRefresh = true,
            StartFolderList = () => ModMinecraft.McFolderListLoader.Start(null, true),
            WaitFolderList = () => ModMinecraft.McFolderListLoader.WaitForExit(),
            RefreshSelect = () => LauncherGameFolders.RefreshInstances(),
            RunInstanceList = Folder => ModLoader.LoaderFolderRun(ModMinecraft.McInstanceListLoader, Folder, ModLoader.LoaderFolderRunType.ForceRun, 1, "versions\\", true),
            Instances = () => ModMinecraft.McInstanceList.Values.SelectMany(List => List),
            InstanceName = Instance => Instance.Name,
            InstanceError = Instance => Instance.State == ModMinecraft.McInstance.McInstanceState.Error,
            SelectInstance = Instance => ModMinecraft.McInstanceSelected = Instance,
            WriteIni = (Name, Key, Value) => ModBase.WriteIni(Name, Key, Conversions.ToString(Value))
        };
    }

    /// <summary>
    /// Each call builds a new view from the pages as they are now. The button fields use ?. and are
    /// null while their page has not been created. ModEmptyHint, DisabledHint and
    /// RefreshDisabledDownload dereference their pages directly, so they may only be called once
    /// those pages exist. Export is always null.
    /// </summary>
    private static ModpackModeInstanceView InstanceView()
    {
        return new()
        {
            Export = null,
            ModDownload = ModMain.FrmInstanceMod?.BtnManageDownload,
            ModHintDownload = ModMain.FrmInstanceMod?.BtnHintDownload,
            DisabledVersion = ModMain.FrmInstanceModDisabled?.BtnVersion,
            RefreshOverview = () => ModMain.FrmInstanceOverall?.RefreshModpackVisibility(),
            RefreshModify = () => ModMain.FrmDownloadModify?.RefreshModpackRestrictions(),
            ModEmptyHint = Text => ModMain.FrmInstanceMod.LabEmptyHint.Text = Text,
            DisabledHint = Text => ModMain.FrmInstanceModDisabled.LabModHint.Text = Text,
            RefreshDisabledDownload = () => ModMain.FrmInstanceModDisabled.BtnDownload_Loaded(),
            IsMmcContext = () => LauncherInstanceContext.IsMmcNavigationContext,
            RefreshInstanceSidebar = () => LauncherInstanceContext.SyncInstanceContextIfLoaded()
        };
    }

    private static void HideButtonColumn(FrameworkElement Button)
    {
        Service.HideButtonColumn(Button);
    }

    /// <summary>
    /// Returns the folder list produced by the controller, with entries shaped by the CreateFolder
    /// delegate as Vanilla folders.
    /// </summary>
    internal static List<ModMinecraft.McFolder> CreatePackFolderList()
    {
        return Service.CreatePackFolderList();
    }

    /// <summary>
    /// Takes the folder as a string path and leaves the decision to the controller.
    /// </summary>
    internal static bool AllowsInstance(string Folder)
    {
        return Service.AllowsInstance(Folder);
    }

    private static void RefreshFolderScope()
    {
        Service.RefreshFolderScope();
    }

    /// <summary>
    /// All three arguments are passed unchanged to the controller.
    /// </summary>
    internal static void ConfigureExport(string ExportRoot, bool IncludeLauncher, bool PackMode)
    {
        Service.ConfigureExport(ExportRoot, IncludeLauncher, PackMode);
    }
}
