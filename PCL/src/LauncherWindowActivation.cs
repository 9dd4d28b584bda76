/*
 * Forwards window activation to the startup implementation. RequestActivation receives window
 * lookup, message queueing, foregrounding and pausing as delegates, so callers can substitute any
 * of those steps.
 */
namespace PCL;

internal sealed class LauncherWindowActivation
{
    private LauncherWindowActivation() { }

    private static IntPtr FindWindowW(string? ClassName, string? WindowName) => PCLCS.Startup.LauncherWindowActivation.FindWindow(ClassName, WindowName);

    internal static bool TryActivateExistingWindow() => PCLCS.Startup.LauncherWindowActivation.TryActivateExistingWindow();

    internal static bool RequestActivation(Func<string, IntPtr> Lookup,
                 Func<IntPtr, uint, bool> Queue, Action<IntPtr> Foreground, Action<int> Pause) =>
        PCLCS.Startup.LauncherWindowActivation.RequestActivation(Lookup, Queue, Foreground, Pause);
}
