using System.Windows;

namespace PCL;

public partial class Application : System.Windows.Application
{
    /// <summary>本进程的启动器会话锁，随进程一直持有。</summary>
    private static LauncherSessionLock? SessionLock;

    private void AppStartup(object sender, StartupEventArgs e)
    {
        // 工具箱以管理员身份启动的内存优化辅助进程：优化后以释放的 MB 数退出。
        if (e.Args is [PCLCS.LegacyMemoryOptimizationOperation.HelperArgument])
        {
            Shutdown(MemoryOptimizationOperation.ExecuteHelper(() => checked((long)My.MyWpfExtension.Computer.Info.AvailablePhysicalMemory), NativeMemoryOptimizer.Run));
            return;
        }
        // 更新替换程序：替换完成（或失败）后直接退出。
        if (ModLauncherUpdate.HandleUpdateCommand(e.Args)) return;
        // 同时只运行一个启动器：已有会话时把它的窗口叫到前台，然后退出。
        SessionLock = LauncherSessionLock.TryAcquire(["PCL_Max.Session"], 0);
        if (SessionLock is null)
        {
            LauncherWindowActivation.TryActivateExistingWindow();
            Shutdown();
            return;
        }
        ModBase.UiContext = System.Threading.SynchronizationContext.Current;
        ModBase.UiThread = System.Threading.Thread.CurrentThread;
        DispatcherUnhandledException += (_, Args) =>
        {
            Logger.Error(Args.Exception, "程序出现未处理的异常");
            Args.Handled = true;
        };
        ModMinecraft.McFolderListLoader.Start();
        LegacyResourceRecycleCleanup.ScheduleBackupCleanup();
        ModMain.FrmMain = new FormMain();
        MainWindow = ModMain.FrmMain;
        ModMain.FrmMain.Show();
        GlassStartupPreload.Start(ModMain.FrmMain);
        ModLauncherUpdate.CheckForUpdates(true);
    }

    /// <summary>准备 WebP 解码器：Imazen.WebP 把解码交给托管的 Sdcb.SimdCodecs.Webp，没有要释放或加载的本机库。</summary>
    internal static void PrepareWebP() { }
}
