using System.Windows;

namespace PCL;

/// <summary>程序入口：创建主窗口并显示。</summary>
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
        ModMain.FrmMain = new FormMain();
        MainWindow = ModMain.FrmMain;
        ModMain.FrmMain.Show();
    }

    /// <summary>准备 WebP 解码器。</summary>
    internal static void PrepareWebP() => throw new NotImplementedException();
}
