/*
 * Runs community resource searches through one shared ResourceSearchEngine, wired to this
 * program's HTTP requests, threads, wiki entries, logging and a Windows-based Chinese text
 * conversion. GetLoader wraps a search in a ModLoader task whose work is Run. Run hands the task's
 * SearchRequest to the engine together with cancel and progress callbacks bound to the current
 * worker thread. It also passes an optional callback that shows results as they become available.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using MeloongCore;
using Newtonsoft.Json.Linq;
using PCLCS;

namespace PCL;

internal class ResourceSearcher
{


    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int LCMapStringEx(string localeName, uint flags,
        string source, int sourceCount, [Out] char[]? destination,
        int destinationCount, nint version, nint reserved, nint sortHandle);

    /// <summary>
    /// Asks LCMapStringEx for the zh-CN locale twice: the first call has no buffer and returns the
    /// length needed, and the second fills a buffer of that length. Null or empty input is returned
    /// unchanged, and a zero result from either call throws a Win32Exception carrying the last
    /// Windows error.
    /// </summary>
    private static string SimplifyChinese(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        var length = LCMapStringEx("zh-CN", 0x02000000, value, value.Length, null, 0,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (length == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法转换中文搜索关键词。");

        var destination = new char[length];
        var copied = LCMapStringEx("zh-CN", 0x02000000, value, value.Length, destination, destination.Length,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (copied == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法转换中文搜索关键词。");

        // Builds the string from the count the second call reports as written, not from the buffer
        // size.
        return new string(destination, 0, copied);
    }


    /// <summary>
    /// Static and shared, so every search from every loader goes through these same callbacks.
    /// </summary>
    private static readonly ResourceSearchEngine<
        ResourceProject, SearchResult
    > Engine = new(
        new()
        {
            CreateProject = Data => new(Data),
            Request = Url => ModDownload.DlModRequest(Url),
            StartThread = (Work, Name) => ModBase.RunInNewThread(() => Work(), Name),
            SimplifyChinese = SimplifyChinese,
            WikiEntries = () => WikiEntry.All.Value,
            Info = Message => Logger.Info(Message!),
            Warning = Message => Logger.Warn(Message!),
            Warn = (ErrorValue, Message) => Logger.Warn(ErrorValue, Message!)
        });

    public class SearchRequest : ResourceSearchRequestData<ResourceProject, SearchResult>
    {
        public SearchRequest(
            ResourceTypes Type, SearchResult Storage, int TargetResultCount)
            : base(Type, Storage, TargetResultCount)
        {
        }

        /// <summary>
        /// An object that is not a SearchRequest reaches the base comparison as null.
        /// </summary>
        public override bool Equals(object? Obj) => base.Equals(Obj as SearchRequest);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// The default comparer handles null operands before calling the overridden Equals.
        /// </summary>
        public static bool operator ==(SearchRequest? Left, SearchRequest? Right) =>
            EqualityComparer<SearchRequest?>.Default.Equals(Left, Right);

        public static bool operator !=(SearchRequest? Left, SearchRequest? Right) =>
            !(Left == Right);
    }

    public class SearchResult : ResourceSearchResultData<ResourceProject>;

    public static ModLoader.LoaderTask<SearchRequest, int> GetLoader
    (
        Func<SearchRequest> InputDelegate,
        Action<SearchRequest, IReadOnlyList<ResourceProject>>? ShowAvailable = null)
    {
        return new("社区资源获取", task => Run(task, ShowAvailable), InputDelegate, ThreadPriority.Normal)
        {
            ReloadTimeout = 60 * 1000,
        };
    }

    private static void Run(ModLoader.LoaderTask<SearchRequest, int> Task,
        Action<SearchRequest, IReadOnlyList<ResourceProject>>? ShowAvailable)
    {
        var input = Task.Input;
        // Taken here so the cancel and progress callbacks check cancellation against the thread
        // this run started on.
        var worker = Thread.CurrentThread;
        Engine.Run(
            input,
            new()
            {
                IsCanceled = () => Task.IsCanceledWithThread(worker),
                Progress = () => Task.Progress,
                SetProgress = value =>
                {
                    // Once this run is canceled, it no longer writes to Task.Progress.
                    if (!Task.IsCanceledWithThread(worker))
                        Task.Progress = value;
                }
            },
            ShowAvailable is not null && input.PresentationPageSize > 0 &&
            GlassShellActive()
                ? results => ShowAvailable(input, results)
                : null);

        // Kept apart so that a run without ShowAvailable never loads the window type.
        static bool GlassShellActive() => ModMain.FrmMain?.GlassShellActive ?? false;
    }
}
