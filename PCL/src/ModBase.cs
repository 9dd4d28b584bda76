/*
 * Shared launcher helpers: settings-derived folders created on read, moving work onto or off the
 * UI thread, starting processes and web pages, the clipboard, a thread-safe id counter, and a
 * small cached key:value file store. Until UiContext is set, every RunInUi call runs work inline
 * on the caller. The ini store keeps one dictionary per file name under a single lock, and each
 * write rewrites the whole file from that cache.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace PCL;

internal static class ModBase
{
    internal enum LoadState { Waiting, Loading, Finished, Failed, Canceled }
    internal enum BuildTypes { Release, Beta, Debug }

    /// <summary>设置页的调试模式开关。</summary>
    internal static bool ModeDebug => Settings.Get<bool>("SystemDebugMode");

    internal static readonly string PathExe = Paths.Base;
    /// <summary>设置页的缓存文件夹，未设置时为系统临时文件夹下的 PCL。</summary>
    internal static string PathTemp => Dir(Path.TrimEndingDirectorySeparator(Settings.Get<string>("SystemSystemCache") is { Length: > 0 } Cache
        ? Cache : Path.Combine(Path.GetTempPath(), "PCL")) + Path.DirectorySeparatorChar);
    /// <summary>
    /// Each read creates the folder if it is absent, and the trailing separator lets callers append
    /// a file name directly.
    /// </summary>
    internal static string PathImage => Dir(Path.Combine(PathExe, "PCL", "Pictures") + Path.DirectorySeparatorChar);
    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so repeated reads need no
    /// existence check.
    /// </summary>
    private static string Dir(string Folder) { Directory.CreateDirectory(Folder); return Folder; }

    /// <summary>由 App 设置；为 null 时工作直接执行。</summary>
    internal static SynchronizationContext? UiContext;
    internal static Thread? UiThread;
    /// <summary>
    /// This is true both before a UI context exists and when already on the UI thread, and in
    /// either case work runs inline.
    /// </summary>
    internal static bool RunInUi() => UiContext == null || Thread.CurrentThread == UiThread;

    /// <summary>
    /// With ForceWait, Send blocks until the UI thread has run the work; otherwise Post queues it
    /// and returns at once. The null-forgiving UiContext holds because RunInUi() is false only when
    /// a context is set.
    /// </summary>
    internal static void RunInUi(Action Work, bool ForceWait = false)
    {
        if (RunInUi()) Work();
        else if (ForceWait) UiContext!.Send(_ => Work(), null);
        else UiContext!.Post(_ => Work(), null);
    }

    internal static void RunInUiWait(Action Work)
    {
        Exception? Error = null;
        // The exception is caught inside the delegate so it can be carried back and rethrown on
        // the calling thread.
        RunInUi(() => { try { Work(); } catch (Exception ex) { Error = ex; } }, true);
        if (Error != null) throw Error;
    }

    internal static T RunInUiWait<T>(Func<T> Work)
    {
        T Result = default!;
        // The closure assigns Result before RunInUiWait returns, because the wait variant blocks
        // until Work has run.
        RunInUiWait(() => { Result = Work(); });
        return Result;
    }

    internal static void RunInThread(Action Work)
    {
        // Work moves to a new thread only when called on the UI thread with a context set; on a
        // worker thread, or before UI setup, it runs synchronously. The counter gives each spawned
        // thread a distinct name.
        if (UiContext != null && RunInUi()) RunInNewThread(Work, "Runtime New Invoke " + GetUuid());
        else Work();
    }

    internal static Thread RunInNewThread(Action Work, string Name, ThreadPriority Priority = ThreadPriority.Normal)
    {
        // Background threads do not keep the process alive, and exceptions are logged here because
        // an unhandled exception on a thread would end the process.
        var Th = new Thread(() =>
        {
            try { Work(); }
            catch (ThreadInterruptedException) { Logger.Info($"{Name}：线程已中止"); }
            catch (Exception ex) { Logger.Error(ex, $"{Name}：线程执行失败"); }
        }) { Name = Name, Priority = Priority, IsBackground = true };
        Th.Start();
        return Th;
    }

    internal static void StartProcess(string FileName, string Arguments = "")
    {
        // Shell execution lets the OS open documents, folders and URLs with their default handler;
        // failures are logged, not thrown.
        try { Process.Start(new ProcessStartInfo(FileName, Arguments) { UseShellExecute = true }); }
        catch (Exception ex) { Logger.Error(ex, $"启动程序失败：{FileName}"); }
    }

    internal static void OpenWebsite(string Url)
    {
        // Only http and https are passed to the shell; any other input throws instead of being
        // logged.
        if (!Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"无效的网址：{Url}");
        StartProcess(Url);
    }

    internal static void OpenExplorer(string Location)
    {
        // Explorer expects backslashes. For an existing file, /select, opens the parent folder
        // with the file highlighted; otherwise the path itself is opened.
        Location = Location.Replace('/', '\\');
        StartProcess("explorer", (File.Exists(Location) ? "/select," : "") + $"\"{Location}\"");
    }

    internal static int RunAsAdmin(string Argument)
    {
        // The runas verb asks Windows to elevate a copy of this program, and the call blocks until
        // that copy exits, returning its exit code. Declining the elevation prompt makes
        // Process.Start throw.
        using var Process = System.Diagnostics.Process.Start(new ProcessStartInfo(Environment.ProcessPath!, Argument) { UseShellExecute = true, Verb = "runas" })!;
        Process.WaitForExit();
        return Process.ExitCode;
    }

    internal static void ClipboardSet(string Text, bool ShowSuccessHint = true) => RunInUi(() =>
    {
        System.Windows.Clipboard.SetText(Text);
        if (ShowSuccessHint) ModMain.Hint("已成功复制！", ModMain.HintType.Green);
    });

    private static int UuidCount;
    /// <summary>
    /// Interlocked keeps ids unique across threads, and the first call returns 1.
    /// </summary>
    internal static int GetUuid() => Interlocked.Increment(ref UuidCount);

    /// <summary>
    /// The list must not be empty: Next(0) returns 0, and index 0 is then out of range.
    /// </summary>
    internal static T RandomOne<T>(IList<T> Values) => Values[Random.Shared.Next(Values.Count)];

    /// <summary>
    /// Hashes the machine and user name and keeps the first 8 bytes as 16 uppercase hex characters,
    /// giving a value that stays stable per account on a machine.
    /// </summary>
    internal static string Identify => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)), 0, 8);

    /// <summary>
    /// File names are compared case-insensitively, matching Windows paths.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> IniCache = new(StringComparer.OrdinalIgnoreCase);

    internal static void IniClearCache(string FileName)
    {
        lock (IniCache) IniCache.Remove(FileName);
    }

    /// <summary>
    /// The caller must hold the IniCache lock. The file is read once; a missing file yields an
    /// empty dictionary, which is cached as well.
    /// </summary>
    private static Dictionary<string, string> IniGet(string FileName)
    {
        if (IniCache.TryGetValue(FileName, out var Cached)) return Cached;
        var Values = new Dictionary<string, string>();
        if (File.Exists(FileName))
            foreach (var Line in File.ReadAllLines(FileName))
            {
                // The line splits at the first colon, so values may contain colons, and a key
                // repeated later in the file wins. Lines with no colon or an empty key are
                // dropped. Example: "Name:a:b" gives key Name and value "a:b".
                int Index = Line.IndexOf(':');
                if (Index > 0) Values[Line[..Index]] = Line[(Index + 1)..];
            }
        IniCache[FileName] = Values;
        return Values;
    }

    internal static string? ReadIni(string FileName, string Key, string? DefaultValue = "")
    {
        // Returns DefaultValue only when the key is absent; a stored empty value comes back as
        // empty.
        lock (IniCache) return IniGet(FileName).TryGetValue(Key, out var Value) ? Value : DefaultValue;
    }

    internal static void WriteIni(string FileName, string Key, string? Value)
    {
        lock (IniCache)
        {
            var Values = IniGet(FileName);
            // A null value deletes the key. Line breaks are stripped because each entry must fit
            // on one line of the file.
            if (Value == null) Values.Remove(Key); else Values[Key] = Value.Replace("\r", "").Replace("\n", "");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName))!);
            // The cached copy is the source of truth, so IniClearCache must be called before
            // reading edits made to the file elsewhere.
            File.WriteAllLines(FileName, Values.Select(Pair => Pair.Key + ":" + Pair.Value));
        }
    }
}
