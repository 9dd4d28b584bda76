/*
 * Startup handler that works out whether this process is a memory-optimization helper, an update
 * command, a second launcher or the real launcher, and only in the last case builds the main
 * window. Order matters here. The session lock is taken before any UI work. The UI context is
 * captured before background threads post back to it. GlassStartupPreload starts only after
 * FrmMain is assigned, because its interface wait returns false while that field is null.
 */
using System.Windows;

namespace PCL;

public partial class Application : System.Windows.Application
{
    /// <summary>
    /// Kept in a static field for the whole process so the acquired session lock stays held until
    /// exit.
    /// </summary>
    private static LauncherSessionLock? SessionLock;

    private void AppStartup(object sender, StartupEventArgs e)
    {
        // 内存优化辅助进程
        if (e.Args is [PCLCS.LegacyMemoryOptimizationOperation.HelperArgument])
        {
            // Matches only when the sole argument is the helper flag; the helper's return value
            // becomes the process exit code.
            Shutdown(MemoryOptimizationOperation.ExecuteHelper(() => checked((long)My.MyWpfExtension.Computer.Info.AvailablePhysicalMemory), NativeMemoryOptimizer.Run));
            return;
        }
        if (ModLauncherUpdate.HandleUpdateCommand(e.Args)) return;
        // 只运行一个启动器
        SessionLock = LauncherSessionLock.TryAcquire(["PCL_Max.Session"], 0);
        // A null lock means another process already holds the session, so this one asks that
        // window to come forward and exits.
        if (SessionLock is null)
        {
            LauncherWindowActivation.TryActivateExistingWindow();
            Shutdown();
            return;
        }
        ModBase.UiContext = SynchronizationContext.Current;
        ModBase.UiThread = Thread.CurrentThread;
        // Marking the exception handled keeps the dispatcher running after it is logged.
        DispatcherUnhandledException += (_, Args) =>
        {
            Logger.Error(Args.Exception, "程序出现未处理的异常");
            Args.Handled = true;
        };
        ModMinecraft.McFolderListLoader.Start();
        ModBase.RunInNewThread(() =>
        {
            LauncherGameFolders.LoadAtStartup();
            ModBase.RunInUi(() =>
            {
                // Runs once the folder and instance lists are read; it keeps an instance that was
                // already chosen, and FrmMain may still be null at this point.
                LauncherInstanceContext.Instance ??= ModMinecraft.McInstanceSelected;
                ModMain.FrmMain?.TryRefreshDirectPage();
            });
        }, "Instance List");
        ModJava.JavaInit();
        QuickPlayWorlds.RecoverExitedSessions();
        PersonalGameSettings.RecoverExitedSessions();
        LegacyResourceRecycleCleanup.ScheduleBackupCleanup();
        ModMain.FrmMain = new FormMain();
        MainWindow = ModMain.FrmMain;
        ModMain.FrmMain.Show();
        ModMain.FrmMain.PageChange(FormMain.PageType.Launch);
        GlassStartupPreload.Start(ModMain.FrmMain);
        ModLauncherUpdate.CheckForUpdates(true);
    }

    /// <summary>WebP 由托管代码解码，没有要加载的本机库。</summary>
    internal static void PrepareWebP() { }
}
