using PCLLF.Wpf.Glass;

namespace PCLCS;

/// <summary>
/// 枚举 Minecraft 文件夹中的子文件夹。
/// </summary>
internal static class LegacyMinecraftDirectoryScanner
{
    public static DirectoryInfo[] GetDirectories(string folder)
    {
        try { return Directory.Exists(folder) ? new DirectoryInfo(folder).GetDirectories() : []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    public static bool HasFiles(DirectoryInfo folder)
    {
        try { return folder.Exists && folder.EnumerateFiles("*", SearchOption.AllDirectories).Any(); }
        catch (UnauthorizedAccessException) { return false; }
    }
}

/// <summary>
/// 工具箱页面回调启动器的入口。
/// </summary>
internal sealed class LegacyToolboxPageHost<TFile, TDownload, TSave, TCombo>
{
    public object Common { get; init; }
    public Func<string> LuckIdentify { get; init; }
    public Func<bool> LuckTimeChanged { get; init; }
    public Func<object?> CurrentPage { get; init; }
    public Func<bool> HasMain { get; init; }
    public Action<bool> RefreshTaskButton { get; init; }
    public Func<bool> HasRunningGame { get; init; }
    public Func<bool> LaunchLoading { get; init; }
    public Func<bool> HasDownloadingTask { get; init; }
    public Func<bool> HasGameFolders { get; init; }
    public Func<bool> HasAdminRole { get; init; }
    public Action StartFolderLoader { get; init; }
    public Action WaitFolderLoader { get; init; }
    public Action OptimizeNative { get; init; }
    public Func<IEnumerable<string>> GameFolders { get; init; }
    public Func<long> AvailableMemory { get; init; }
    public Action<string> RunElevated { get; init; }
    public Func<bool> AcquireCleanup { get; init; }
    public Func<bool> AcquireMemory { get; init; }
    public Func<bool> ReadCleanup { get; init; }
    public Action ReleaseCleanup { get; init; }
    public Action ReleaseMemory { get; init; }
    public Action<Action, string> NewThread { get; init; }
    public Func<IList<string>, string> RandomOne { get; init; }
    /// <summary>(标题, 默认文件名) → 保存路径。</summary>
    public Func<string, string, string> SaveFile { get; init; }
    public Func<string?> SelectFolder { get; init; }
    public Action<string> StartProcess { get; init; }
    public Func<string, string> ValidateFolder { get; init; }
    public Action<GlassValidatedTextBox, Func<string, string?>> AddValidation { get; init; }
    public Action<GlassValidatedTextBox> AddFolderValidation { get; init; }
    public Func<string, string, LegacyToolboxDownloadSession> CreateSession { get; init; }
    /// <summary>(地址, 路径, 最小大小, 是否模拟浏览器) → 下载文件。</summary>
    public Func<string, string, long, bool, TFile> NewFile { get; init; }
    public Action<TFile, bool> SetCredentialHeaders { get; init; }
    public Action<TFile, Action> SetMergeFinished { get; init; }
    public Func<string, IEnumerable<TFile>, TDownload> NewDownload { get; init; }
    public Func<string, Action<TSave>, TSave> NewSave { get; init; }
    public Func<TSave, bool> SaveCanceled { get; init; }
    public Action<TSave, double> SaveWeight { get; init; }
    public Func<string, TDownload, TSave, TCombo> NewCombo { get; init; }
    public Func<TCombo, int> ComboState { get; init; }
    public Func<TCombo, string> ComboName { get; init; }
    public Func<TCombo, Exception> ComboError { get; init; }
    public Action<TCombo, Action<TCombo>> SetStateCallback { get; init; }
    public Action<TCombo> StartCombo { get; init; }
    public Action<TCombo> AddTaskbar { get; init; }
    public Func<int> NewUuid { get; init; }
}

/// <summary>
/// 工具箱页面的功能：今日人品、内存优化、清理垃圾与自定义下载。
/// </summary>
internal sealed class LegacyToolboxPageRuntime<TFile, TDownload, TSave, TCombo>(LegacyToolboxPageHost<TFile, TDownload, TSave, TCombo> host)
{
    private readonly LegacyToolboxPageHost<TFile, TDownload, TSave, TCombo> Host = host;

    public void Jrrp() => throw new NotImplementedException();

    public void MemoryOptimize(bool showHint) => throw new NotImplementedException();

    public void RubbishClear() => throw new NotImplementedException();

    public void StartCustomDownload(string url, string fileName) => throw new NotImplementedException();
}
