using System.Windows;

namespace PCL;

public partial class Application : System.Windows.Application
{
    private void AppStartup(object sender, StartupEventArgs e)
    {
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
    }

    /// <summary>准备 WebP 解码器：Imazen.WebP 把解码交给托管的 Sdcb.SimdCodecs.Webp，没有要释放或加载的本机库。</summary>
    internal static void PrepareWebP() { }
}
