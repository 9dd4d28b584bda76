using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PCLCS.Startup
{
    /// <summary>
    /// 启动器的单实例会话锁：一次拿下全部名字，拿不全就一个也不留。
    /// </summary>
    internal sealed class LauncherSessionLease : IDisposable
    {
        /// <summary>Timeout is in milliseconds; null when any name is held elsewhere.</summary>
        public static LauncherSessionLease? TryAcquire(IEnumerable<string> names, int timeout) =>
            throw new NotImplementedException();

        /// <summary>Releases every name; a second call does nothing.</summary>
        public void Dispose() => throw new NotImplementedException();
    }

    /// <summary>
    /// 第二个启动器进程用它把已在运行的窗口叫到前台。
    /// </summary>
    internal static class LauncherWindowActivation
    {
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowNative(string? className, string? windowName);

        public static IntPtr FindWindow(string? className, string? windowName) =>
            FindWindowNative(className, windowName);

        public static bool TryActivateExistingWindow() => throw new NotImplementedException();

        /// <summary>
        /// Looks the window up, queues the activation message and brings it forward, pausing
        /// between tries.
        /// </summary>
        public static bool RequestActivation(Func<string, IntPtr> lookup, Func<IntPtr, uint, bool> queue,
            Action<IntPtr> foreground, Action<int> pause) =>
            throw new NotImplementedException();
    }
}
