/*
 * Keeps the launcher to one session by holding a set of named mutexes, and lets a second process
 * bring the running launcher's window forward. TryAcquire starts a background thread that takes
 * every name in order, reports the outcome through an event, and then keeps the names until
 * Dispose tells it to release them on that same thread. RequestActivation retries the window
 * lookup, posts ActivationMessage, and then restores the window and brings it to the front.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PCLCS.Startup
{
    /// <summary>
    /// 启动器的单实例会话锁：一次拿下全部名字，拿不全就一个也不留。
    /// </summary>
    internal sealed class LauncherSessionLease : IDisposable
    {
        // 命名互斥体只能由拿到它的线程释放，所以由一个专门的线程持有，Dispose 可在任意线程调用。
        private readonly ManualResetEventSlim Released = new();
        /// <summary>
        /// Dispose joins this thread, so the names are free once it returns.
        /// </summary>
        private Thread? Owner;

        /// <summary>Timeout is in milliseconds; null when any name is held elsewhere.</summary>
        public static LauncherSessionLease? TryAcquire(IEnumerable<string> names, int timeout)
        {
            var lease = new LauncherSessionLease();
            var list = names.ToList();
            // The thread writes this before setting decided, and TryAcquire reads it only after
            // waiting on decided.
            bool acquired = false;
            using var decided = new ManualResetEventSlim();
            lease.Owner = new Thread(() =>
            {
                var held = new List<Mutex>();
                try
                {
                    foreach (var name in list)
                    {
                        var mutex = new Mutex(false, name);
                        bool got;
                        // The timeout applies to each name separately, so the total wait can reach
                        // the timeout times the number of names.
                        try { got = mutex.WaitOne(timeout); }
                        catch (AbandonedMutexException) { got = true; }
                        // Stops at the first name held elsewhere; the names taken so far are
                        // released below.
                        if (!got) { mutex.Dispose(); break; }
                        held.Add(mutex);
                    }
                    acquired = held.Count == list.Count;
                }
                catch (Exception) { } // 名字无效或无权打开：视为没拿到
                // On success the thread reports and then blocks until Dispose sets Released.
                if (acquired) { decided.Set(); lease.Released.Wait(); }
                // A mutex can only be released by the thread that owns it, so release happens
                // here.
                foreach (var mutex in held) { mutex.ReleaseMutex(); mutex.Dispose(); }
                // On failure, the event is set only after the release, so no name stays held.
                if (!acquired) decided.Set();
            }) { IsBackground = true, Name = "Launcher session lock" };
            lease.Owner.Start();
            decided.Wait();
            if (acquired) return lease;
            // Waits for the thread to end before reporting failure.
            lease.Owner.Join();
            return null;
        }

        /// <summary>Releases every name; a second call does nothing.</summary>
        public void Dispose()
        {
            // Setting an already set event and joining a finished thread both return at once.
            Released.Set();
            Owner?.Join();
        }
    }

    /// <summary>
    /// 第二个启动器进程用它把已在运行的窗口叫到前台。
    /// </summary>
    internal static class LauncherWindowActivation
    {
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowNative(string? className, string? windowName);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>已运行的启动器收到它时自行还原并激活窗口。</summary>
        public const uint ActivationMessage = 0x8000 + 0x50; // WM_APP + 0x50

        public static IntPtr FindWindow(string? className, string? windowName) =>
            FindWindowNative(className, windowName);

        /// <summary>按进程名找另一个启动器进程的主窗口（标题随页面变化，不能按标题找）。</summary>
        public static bool TryActivateExistingWindow() =>
            RequestActivation(
                name => Process.GetProcessesByName(name).Where(item => item.Id != Environment.ProcessId)
                    .Select(item => item.MainWindowHandle).FirstOrDefault(handle => handle != IntPtr.Zero),
                (window, message) => PostMessage(window, message, IntPtr.Zero, IntPtr.Zero),
                window => { ShowWindow(window, 9); SetForegroundWindow(window); }, // 9：SW_RESTORE
                Thread.Sleep);

        /// <summary>
        /// Looks the window up, queues the activation message and brings it forward, pausing
        /// between tries.
        /// </summary>
        public static bool RequestActivation(Func<string, IntPtr> lookup, Func<IntPtr, uint, bool> queue,
            Action<IntPtr> foreground, Action<int> pause)
        {
            // 先启动的进程可能还没建好窗口，最多等约 3 秒。
            string name = Process.GetCurrentProcess().ProcessName;
            // 15 tries with 14 pauses of 200 ms between them give about 2800 ms in all.
            for (int attempt = 0; attempt < 15; attempt++)
            {
                if (attempt > 0) pause(200);
                IntPtr window = lookup(name);
                // A missing window or a failed post counts as a miss and leads to another try.
                if (window == IntPtr.Zero || !queue(window, ActivationMessage))
                    continue;
                // The window is brought forward only after the message was queued.
                foreground(window);
                return true;
            }
            return false;
        }
    }
}
