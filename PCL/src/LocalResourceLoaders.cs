/*
 * Connects a generic local resource loader engine to this launcher's instance, UI, download and
 * logging services, and exposes two loader tasks that drive it. One engine is built from a host of
 * delegates and shared by both tasks. The file task hands its string input to the engine and gets
 * a list of local files back. The online task takes those files with a JSON cache and a target
 * version. Progress and caption changes go to the UI thread and are dropped when the instance mod
 * page does not exist.
 */
using MeloongCore;
using Newtonsoft.Json.Linq;
using PCLCS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PCL;

internal static class LocalResourceLoaders
{
    /// <summary>
    /// The host gets lambdas rather than values, so the current instance, temp path, debug flag and
    /// page state are read when the engine asks for them, not when it is built. The cache version
    /// is fixed at 22. StartOnline hands the engine's arguments to LocalResourceOnlineLoader as a
    /// tuple.
    /// </summary>
    private static LocalResourceLoaderEngine<LocalResourceFile, ResourceProject, ResourceVersion> CreateResourceEngine()
    {
        return new LocalResourceLoaderEngine<LocalResourceFile, ResourceProject, ResourceVersion>(
            new LocalResourceLoaderHost<LocalResourceFile, ResourceProject, ResourceVersion>
            {
                ReadCompatibility = ReadCompatibility,
                CreateLocal = (Path) => new LocalResourceFile(Path),
                CreateProject = (Data) => new ResourceProject(Data),
                ReadVersion = ResourceVersion.FromPlatformJson,
                ProjectCache = () => ResourceProject.Cache,
                Request = ModDownload.DlModRequest,
                StartThread = (Work, Name) => ModBase.RunInNewThread(() => Work(), Name, ThreadPriority.Normal),
                TempPath = () => ModBase.PathTemp,
                DebugMode = () => ModBase.ModeDebug,
                CacheVersion = () => 22,
                CurrentVersion = () => LauncherInstanceContext.Instance?.Version,
                IsUpdatingFolder = (Path) => PageInstanceMod.UpdatingInstanceModFolders.Contains(Path),
                SetShowProgress = SetShowProgress,
                SetLoadText = SetLoadText,
                ReloadFolder = () => ModMain.FrmInstanceMod?.LoaderRun(ModLoader.LoaderFolderRunType.UpdateOnly),
                StartOnline = (Mods, Cache, Target) => LocalResourceOnlineLoader.Start((Mods, Cache, Target), true),
                IsUpdateFilter = () => ModMain.FrmInstanceMod?.Filter is PageInstanceMod.FilterType.CanUpdate or PageInstanceMod.FilterType.Duplicate == true,
                RefreshUi = () => ModBase.RunInUi(() => ModMain.FrmInstanceMod?.RefreshUI()),
                RefreshBars = () => ModBase.RunInUi(() => ModMain.FrmInstanceMod?.RefreshBars()),
                Info = (Message) => Logger.Info(Message),
                Warning = (Message) => Logger.Warn(Message),
                WarnQuiet = (Message) => Logger.Warn(Message, LogBehavior.SilentLog),
                Trace = (Message) => Logger.Trace(Message, LogBehavior.SilentLog),
                Warn = (ErrorValue, Message) => Logger.Warn(ErrorValue, Message)
            });
    }

    /// <summary>
    /// Returns null when no instance is current. Otherwise the instance is captured, so both
    /// delegates inspect its indie "mods" folder. Each delegate runs its own inspection.
    /// </summary>
    private static LocalResourceCompatibilityContext? ReadCompatibility()
    {
        var Target = LauncherInstanceContext.Instance;
        if (Target == null)
            return null;
        return new LocalResourceCompatibilityContext
        {
            Folder = Path.Combine(Target.PathIndie, "mods"),
            Inspect = (Folder, Token) => ModDependencyInspector.Inspect(Folder, ModDependencyInspector.ContextForInstance(Target), Token),
            ReadIds = (Folder, Token) => ModDependencyInspector.Inspect(Folder, ModDependencyInspector.ContextForInstance(Target), Token)
                .Mods
                .Where(Mod => !Mod.IsNested && !Mod.IsBuiltin && !Mod.IsMetadataOnly && !string.IsNullOrWhiteSpace(Mod.Id))
                .GroupBy(Mod => Mod.RootPath.RemoveExtendedPrefix(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(Group => Group.Key,
                    Group => Group.Select(Mod => Mod.Id).Distinct(StringComparer.Ordinal).ToArray(),
                    StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// RunInUiWait makes the caller wait until the UI thread has applied the flag.
    /// </summary>
    private static void SetShowProgress(bool Value)
    {
        ModBase.RunInUiWait(() =>
        {
            if (ModMain.FrmInstanceMod is not null)
                ModMain.FrmInstanceMod.SetLoadingProgress(Value);
        });
    }

    private static void SetLoadText(string Value)
    {
        ModBase.RunInUiWait(() =>
        {
            if (ModMain.FrmInstanceMod is not null)
                ModMain.FrmInstanceMod.SetLoadingCaption(Value);
        });
    }

    #region Loaders

    /// <summary>
    /// Loader for the local file list: it takes a string input and outputs the parsed files.
    /// </summary>
    public static ModLoader.LoaderTask<string, List<LocalResourceFile>> LocalResourceLoader = new("LocalResourceLoader", LocalResourceFileLoad);
    /// <summary>
    /// Loader for the online stage; the engine starts it through StartOnline.
    /// </summary>
    public static ModLoader.LoaderTask<(List<LocalResourceFile> Mods, JObject Cache, McVersion? Target), int> LocalResourceOnlineLoader = new("LocalResourceOnlineLoader", LocalResourceOnlineLoad);

    #endregion

    #region From List

    /// <summary>
    /// Built once when the type initializes, so every load uses the same host wiring.
    /// </summary>
    private static readonly LocalResourceLoaderEngine<LocalResourceFile, ResourceProject, ResourceVersion> Engine = CreateResourceEngine();

    private static void LocalResourceFileLoad(ModLoader.LoaderTask<string, List<LocalResourceFile>> Loader)
    {
        // Passes the loader's members to the engine as delegates, so input and cancellation are
        // read live and the result is written back to Loader.Output.
        Engine.LoadFiles(new LocalResourceFileTask<LocalResourceFile>
        {
            CreateCancellationToken = Loader.CreateCancellationToken,
            Input = () => Loader.Input,
            IsCanceled = () => Loader.IsCanceled,
            SetOutput = Value => Loader.Output = Value
        });
    }

    private static void LocalResourceOnlineLoad(ModLoader.LoaderTask<(List<LocalResourceFile> Mods, JObject Cache, McVersion? Target), int> Loader)
    {
        // This task has no output delegate. It adds a per-thread cancellation check, which lets
        // the engine's worker threads stop on their own.
        Engine.LoadOnline(new LocalResourceOnlineTask<LocalResourceFile>
        {
            Input = () => Loader.Input,
            IsCanceled = () => Loader.IsCanceled,
            IsCanceledWithThread = Thread => Loader.IsCanceledWithThread(Thread)
        });
    }

    #endregion
}
