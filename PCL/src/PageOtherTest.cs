/*
 * Lays out the toolbox buttons and a custom download form, and forwards every action to
 * AuxiliaryPageRuntime.Tools. Two static flags guard cleanup and memory optimisation. Each Acquire
 * method atomically changes its flag from 0 to 1 and returns false if it was already 1; the
 * matching Release sets it back to 0. So only one holder of each flag exists at a time.
 */
using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 工具箱页面的入口；功能由 AuxiliaryPageRuntime.Tools 完成。清理与内存优化各自只允许同时进行一次。
/// </summary>
internal sealed class PageOtherTest : GlassWorkspacePage
{
    public PageOtherTest()
    {
        var TextUrl = new TextBox { MinWidth = 320 };
        var TextFileName = new TextBox { MinWidth = 160 };
        AttachPlaceholder(TextUrl, "下载地址");
        AttachPlaceholder(TextFileName, "文件名（可留空）");
        // The download reads both text boxes when clicked, so it uses whatever they hold at that
        // moment.
        Child = Bar(Action("清理游戏垃圾", RubbishClear), Action("内存优化", () => MemoryOptimize(true)), Action("今日人品", Jrrp),
            TextUrl, TextFileName, Action("下载", () => StartCustomDownload(TextUrl.Text, TextFileName.Text)));
    }

    /// <summary>页面当前的控制器，工具箱运行时通过它更新页面；页面未创建时为 null。</summary>
    internal object? Controller { get; set; }

    private static int CleanupRunning;
    private static int MemoryRunning;

    internal static bool AcquireCleanup() => Interlocked.CompareExchange(ref CleanupRunning, 1, 0) == 0;
    /// <summary>
    /// Checks the flag without taking it.
    /// </summary>
    internal static bool ReadCleanup() => Volatile.Read(ref CleanupRunning) != 0;
    internal static void ReleaseCleanup() => Volatile.Write(ref CleanupRunning, 0);
    internal static bool AcquireMemory() => Interlocked.CompareExchange(ref MemoryRunning, 1, 0) == 0;
    internal static void ReleaseMemory() => Volatile.Write(ref MemoryRunning, 0);

    internal static void Jrrp() => AuxiliaryPageRuntime.Tools.Jrrp();
    /// <summary>
    /// The toolbox button calls this with true.
    /// </summary>
    internal static void MemoryOptimize(bool ShowHint) => AuxiliaryPageRuntime.Tools.MemoryOptimize(ShowHint);
    internal static void RubbishClear() => AuxiliaryPageRuntime.Tools.RubbishClear();
    internal static void StartCustomDownload(string Url, string FileName) => AuxiliaryPageRuntime.Tools.StartCustomDownload(Url, FileName);
}
