/*
 * Fetches the update release and release notes on a background task at startup, then builds their
 * prompt views on the UI thread once the main window has rendered. Every cached item sits behind
 * Gate and is handed out at most once: each Take method returns the item and clears it.
 * TakeRelease and TakeNotes block until the fetch finishes, while the view getters do not wait and
 * return null until the views exist. Start must run after FrmMain is assigned.
 */
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PCL;

/// <summary>
/// 启动时提前读好的更新发布与更新说明，以及为它们提前搭好的提示视图；每样只交出一次。
/// </summary>
internal static class GlassStartupPreload
{
    private static readonly object Gate = new();
    /// <summary>
    /// Completes true on first render or false on close, whichever comes first; continuations run
    /// asynchronously so no waiter runs inside the window event.
    /// </summary>
    private static readonly TaskCompletionSource<bool> Interface = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static Task? Prefetch;
    private static JObject? Release;
    private static ModLauncherUpdate.UpdateSource ReleaseSource;
    private static ModLauncherUpdate.UpdatePromptView? UpdateView;
    private static string? UpdateViewTag;
    private static ModLauncherUpdate.CurrentReleaseNotes? Notes;
    private static ReleaseNotesPromptView? NotesView;

    /// <summary>主窗口建好后由启动流程调用：后台预读发布与更新说明，界面就绪后在界面线程搭好视图。</summary>
    internal static void Start(FormMain Form)
    {
        Form.ContentRendered += (_, _) => Interface.TrySetResult(true);
        Form.Closed += (_, _) => Interface.TrySetResult(false);
        var Source = ModLauncherUpdate.PreferredUpdateSource();
        Prefetch = Task.Run(() =>
        {
            try
            {
                // No network lookup happens when automatic checks are off; Release is then stored
                // as null.
                var Found = ModLauncherUpdate.AutomaticCheckEnabled ? ModLauncherUpdate.FindLatestReleaseForSource("dev_edition", Source) : null;
                // Release and its source are stored together so TakeRelease can reject a release
                // fetched for a different source.
                lock (Gate) (Release, ReleaseSource) = (Found, Source);
                var Read = ModLauncherUpdate.UsesPublishedReleaseNotes("dev_edition", true, ModBase.BuildTypes.Release)
                    ? ModLauncherUpdate.ReadCurrentReleaseNotes("dev_edition", "", Source) : null;
                lock (Gate) Notes = Read;
            }
            catch (Exception Ex) { Logger.Info("启动预读更新未完成：" + Ex.Message); }
        });
        // Failures are caught inside the fetch, so this continuation still runs after one; if the
        // window closes before rendering, no views are built.
        Prefetch.ContinueWith(_ =>
        {
            if (!WaitForInterface()) return;
            ModBase.RunInUiWait(() =>
            {
                lock (Gate)
                {
                    // The view is built only when the release has a tag_name, and it remembers
                    // that tag so TakeUpdateView can match it.
                    if (Release?["tag_name"]?.ToString() is { } Tag) (UpdateView, UpdateViewTag) = (new(Tag, ReleaseSource), Tag);
                    if (Notes?.FromRelease == true)
                        NotesView = new(Notes.Markdown, FormMain.IsCurrentUpdateLogSuppressed, FormMain.PersistUpdateLogSuppression);
                }
            });
        });
    }

    /// <summary>The release prefetched for this source, or null.</summary>
    internal static JObject? TakeRelease(ModLauncherUpdate.UpdateSource Source)
    {
        // Blocks until the fetch ends so the answer is never read half-written.
        Prefetch?.Wait();
        lock (Gate)
        {
            // Returns the release only when the source matches, but clears it either way, so a
            // second call returns null.
            var Value = ReleaseSource == Source ? Release : null;
            Release = null;
            return Value;
        }
    }

    /// <summary>Blocks until the main interface is ready; false when it never will be.</summary>
    internal static bool WaitForInterface() => ModMain.FrmMain is not null && Interface.Task.GetAwaiter().GetResult();

    internal static ModLauncherUpdate.UpdatePromptView? TakeUpdateView(string Tag,
        ModLauncherUpdate.UpdateSource Source)
    {
        lock (Gate)
        {
            // Needs both the same source and the same tag; a non-match still discards the view.
            var Value = ReleaseSource == Source && UpdateViewTag == Tag ? UpdateView : null;
            UpdateView = null;
            return Value;
        }
    }

    internal static ModLauncherUpdate.CurrentReleaseNotes? TakeNotes()
    {
        Prefetch?.Wait();
        lock (Gate) { var Value = Notes; Notes = null; return Value; }
    }

    internal static ReleaseNotesPromptView? TakeNotesView()
    {
        lock (Gate) { var Value = NotesView; NotesView = null; return Value; }
    }
}
