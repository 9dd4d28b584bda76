using PCLCS;
using static PCL.ModBase;
using static PCL.ModLoader;
using static PCL.ModMain;

namespace PCL;

/// <summary>安装游戏与加载器的任务。</summary>
internal static class ModDownloadLib
{
    /// <summary>任务结束时只给出提示。</summary>
    internal static void LoaderStateChangedHintOnly(LoaderBase Loader)
    {
        switch (Loader.State)
        {
            case LoadState.Finished:
                Hint(Loader.Name + "成功！", HintType.Finish);
                break;
            case LoadState.Failed:
                Hint(Loader.Name + "失败：" + (Loader.Error?.Message ?? "未知错误"), HintType.Critical);
                break;
            case LoadState.Canceled:
                Hint(Loader.Name + "已取消！", HintType.Blue);
                break;
        }
        if (UiContext != null) RunInUi(() => FrmMain?.RefreshTaskButton());
    }

    internal sealed class McInstallRequest
    {
        public string NewInstanceName { get; set; } = "";
        public string InstanceFolder { get; set; } = "";
        public McComponents? Components { get; set; }
        /// <summary>安装结果只作为中间产物，不出现在实例列表中。</summary>
        public bool IsIntermediateOutput { get; set; }
        public string MinecraftFolder { get; set; } = "";
    }

    /// <summary>安装 Minecraft 与所选加载器所需的加载器序列。</summary>
    internal static List<LoaderBase> McInstallLoadersGet(McInstallRequest Request) => throw new NotImplementedException();
}
