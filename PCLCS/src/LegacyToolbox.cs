/*
 * Implements the toolbox page actions: the daily luck value, memory optimization, garbage cleanup
 * and custom file downloads. They work against a host made only of delegates. TFile, TDownload,
 * TSave and TCombo stand for task objects that the runtime only creates, configures and hands back
 * through host callbacks. Memory optimization and cleanup each take a host-held flag through
 * Acquire before starting a worker thread, and they always give it back in finally, so only one of
 * each runs at a time. The custom download ties a LegacyToolboxDownloadSession to the task's save
 * step and state callback.
 */
using System.Security.Cryptography;
using System.Text;
using PCLLF.Wpf.Glass;

namespace PCLCS;

/// <summary>
/// 枚举 Minecraft 文件夹中的子文件夹。
/// </summary>
internal static class LegacyMinecraftDirectoryScanner
{
    public static DirectoryInfo[] GetDirectories(string folder)
    {
        // Returns an empty array both for a missing folder and when listing is denied, so callers
        // need no separate checks.
        try { return Directory.Exists(folder) ? new DirectoryInfo(folder).GetDirectories() : []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    public static bool HasFiles(DirectoryInfo folder)
    {
        // Searches all subfolders, but Any stops at the first file found. Access denied anywhere
        // counts as no files.
        try { return folder.Exists && folder.EnumerateFiles("*", SearchOption.AllDirectories).Any(); }
        catch (UnauthorizedAccessException) { return false; }
    }
}

/// <summary>设置页面与工具箱共用的界面回调：提示 (文本, 是否为错误) 与弹窗 (内容, 标题)。</summary>
internal sealed class LegacyPageCommon
{
    public Action<string, bool> Hint { get; init; }
    public Action<string, string> Message { get; init; }
}

/// <summary>
/// 工具箱页面回调启动器的入口。
/// </summary>
internal sealed class LegacyToolboxPageHost<TFile, TDownload, TSave, TCombo>
{
    public LegacyPageCommon Common { get; init; }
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
    /// <summary>以管理员身份运行本程序并等待，返回其退出代码。</summary>
    public Func<string, int> RunElevated { get; init; }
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
    /// <summary>
    /// (folder, file name) → session. StartCustomDownload passes the folder and name of the chosen
    /// save path.
    /// </summary>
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

    private void Hint(string text, bool error) => Host.Common.Hint(text, error);

    /// <summary>今日人品：由本机识别码与日期决定，同一天内不变。</summary>
    public void Jrrp()
    {
        // The value is keyed to today's date, so a clock changed after startup would give another
        // day's result. It is refused instead.
        if (Host.LuckTimeChanged()) { Hint("系统时间在启动后被修改过，请重启启动器后再试！", true); return; }
        // Hashing the identity plus a yyyyMMdd date gives the same value all day on this machine
        // and a new one when the date changes.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Host.LuckIdentify() + DateTime.Now.ToString("yyyyMMdd")));
        // The first four hash bytes, read as an unsigned integer, modulo 101 give a value from 0
        // to 100. For example, 250 gives 250 % 101 = 48.
        var luck = (int)(BitConverter.ToUInt32(hash) % 101);
        // Values of 60 and above draw from the positive pair, lower values from the calmer pair.
        // RandomOne picks one of the two.
        var comment = Host.RandomOne(luck >= 60 ? ["好评如潮！", "今天做什么都会顺利！"] : ["平平淡淡才是真。", "挖矿时小心岩浆！"]);
        Host.Common.Message($"你今天的人品值是：{luck}！\r\n{comment}", "今日人品");
    }

    /// <summary>有管理员权限时直接优化，否则经管理员身份的辅助进程优化。同时只进行一次。</summary>
    public void MemoryOptimize(bool showHint)
    {
        // A failed acquire means another run holds the flag, so this returns without releasing a
        // flag it does not own.
        if (!Host.AcquireMemory()) { if (showHint) Hint("内存优化正在进行中，请稍候！", true); return; }
        Host.NewThread(() =>
        {
            try
            {
                // Execute gets the admin state, a reader of available memory, the in-process
                // optimizer and a way to run the elevated helper with HelperArgument. Its result
                // is read as bytes freed.
                var freed = LegacyMemoryOptimizationOperation.Execute(Host.HasAdminRole(), Host.AvailableMemory, Host.OptimizeNative,
                    () => Host.RunElevated(LegacyMemoryOptimizationOperation.HelperArgument));
                // Bytes are divided by 1048576 to show megabytes. Zero or less is reported as no
                // gain.
                if (showHint) Hint(freed > 0 ? $"内存优化完成，可用内存增加了 {freed / 1048576} MB！" : "内存优化完成，可用内存没有增加。", false);
            }
            catch (Exception ex) { Logger.Warn(ex, "内存优化失败"); if (showHint) Hint("内存优化失败：" + ex.Message, true); }
            finally { Host.ReleaseMemory(); }
        }, "Memory Optimize");
    }

    /// <summary>清理各游戏文件夹中的垃圾文件。游戏运行、启动或下载时不进行；释放清理标记可让它提前停止。</summary>
    public void RubbishClear()
    {
        // This is checked before taking the flag, so a refusal here leaves the cleanup flag
        // untouched.
        if (Host.HasRunningGame() || Host.LaunchLoading() || Host.HasDownloadingTask()) { Hint("请先关闭游戏并等待下载与启动结束，再清理垃圾！", true); return; }
        if (!Host.AcquireCleanup()) { Hint("正在清理垃圾，请稍候！", true); return; }
        Host.NewThread(() =>
        {
            try
            {
                // When the game folders are not loaded yet, the loader is started and waited on
                // inside this worker thread, not on the caller's thread.
                if (!Host.HasGameFolders()) { Host.StartFolderLoader(); Host.WaitFolderLoader(); }
                // The stop predicate turns true once ReadCleanup turns false. Releasing the
                // cleanup flag elsewhere therefore lets Clean stop early and report Stopped.
                var result = LegacyGameGarbageCleaner.Clean(Host.GameFolders(), () => new LegacyGameGarbageCleanupResult(), () => !Host.ReadCleanup());
                // Freed bytes are shown in MB with up to two decimals; for example, 5767168 bytes
                // shows as 5.5 MB. The failed-file count is appended only to the completion
                // message, and only when it is nonzero.
                Hint(result.Stopped ? "清理已中止。" : $"清理完成，删除了 {result.DeletedFiles} 个文件，释放了 {result.FreedBytes / 1048576.0:0.##} MB 空间！"
                    + (result.FailedFiles > 0 ? $"（{result.FailedFiles} 个文件无法删除）" : ""), false);
            }
            catch (Exception ex) { Logger.Warn(ex, "清理垃圾失败"); Hint("清理垃圾失败：" + ex.Message, true); }
            finally { Host.ReleaseCleanup(); }
        }, "Rubbish Clear");
    }

    /// <summary>选择保存位置后下载；旧文件在成功后删除，失败或取消时还原。文件名为空时从地址推断。</summary>
    public void StartCustomDownload(string url, string fileName)
    {
        var uri = LegacyToolboxDownloadSession.ParseUrl(url);
        if (uri is null) { Hint("下载地址无效，只支持 http 与 https 地址！", true); return; }
        // A blank name is replaced by one taken from the URL's last path segment. SuggestName may
        // return empty, which leaves the dialog without a default.
        if (string.IsNullOrWhiteSpace(fileName)) fileName = LegacyToolboxDownloadSession.SuggestName(url);
        var target = Host.SaveFile("选择文件保存位置", fileName);
        // An empty path means the dialog was cancelled; nothing has been created yet.
        if (string.IsNullOrEmpty(target)) return;
        LegacyToolboxDownloadSession session;
        try
        {
            // Failures in creating the session or in moving the old file aside are shown as a hint
            // and stop before any task exists.
            session = Host.CreateSession(Path.GetDirectoryName(target), Path.GetFileName(target));
            // The save dialog has already asked about overwriting.
            session.Commit(true, () => false);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { Hint(ex.Message, true); return; }
        var name = "自定义下载 " + Path.GetFileName(session.Target);
        // Uses a minimum size of 0 and no browser imitation. The file is written straight to
        // session.Target, which Commit has just cleared.
        var file = Host.NewFile(uri.AbsoluteUri, session.Target, 0, false);
        Host.SetCredentialHeaders(file, false);
        // If a cancelled download's merge still finishes, the session restores the old file.
        Host.SetMergeFinished(file, session.OnCanceledMergeFinished);
        // When the save step ends, the session deletes the old file if the step was not cancelled
        // and restores it otherwise.
        var save = Host.NewSave("保存文件", task => session.Complete(!Host.SaveCanceled(task)));
        Host.SaveWeight(save, 0);
        var combo = Host.NewCombo(name, Host.NewDownload("下载文件", [file]), save);
        // Complete can be reached from the save step, this callback and the merge hook. Only the
        // first call acts, because Complete clears RecoveryPath.
        Host.SetStateCallback(combo, loader =>
        {
            // (int)ModBase.LoadState: 2 完成，3 失败，4 取消。
            switch (Host.ComboState(loader))
            {
                // On success the save step has already finished the session, so this only shows
                // the hint.
                case 2: Hint($"{Host.ComboName(loader)} 已完成！", false); break;
                case 3:
                    // Restores the old file before reporting the error.
                    session.Complete(false);
                    Hint($"{Host.ComboName(loader)} 失败：{Host.ComboError(loader)?.Message}", true);
                    break;
                // A cancel restores the old file silently.
                case 4: session.Complete(false); break;
            }
        });
        Host.StartCombo(combo);
        Host.AddTaskbar(combo);
    }
}
