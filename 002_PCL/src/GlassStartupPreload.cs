using System.Windows.Controls;

namespace PCL;

/// <summary>
/// 启动时提前读好的更新发布与更新说明，以及为它们提前搭好的提示视图；每样只交出一次。
/// </summary>
internal static class GlassStartupPreload
{
    /// <summary>The release prefetched for this source, or null.</summary>
    internal static Newtonsoft.Json.Linq.JObject? TakeRelease(ModLauncherUpdate.UpdateSource Source) =>
        throw new NotImplementedException();

    /// <summary>Blocks until the main interface is ready; false when it never will be.</summary>
    internal static bool WaitForInterface() => throw new NotImplementedException();

    internal static ModLauncherUpdate.UpdatePromptView? TakeUpdateView(string Tag,
        ModLauncherUpdate.UpdateSource Source) => throw new NotImplementedException();

    internal static ModLauncherUpdate.CurrentReleaseNotes? TakeNotes() => throw new NotImplementedException();

    internal static ReleaseNotesPromptView? TakeNotesView() => throw new NotImplementedException();
}
