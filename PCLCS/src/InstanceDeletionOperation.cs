using System;

namespace PCLCS
{
    /// <summary>
    /// 版本删除的进行状态；启动器退出（如自更新）前要先占住它，免得删除做到一半被打断。
    /// </summary>
    internal static class InstanceDeletionOperation
    {
        private static readonly object Gate = new();
        private static int active;
        private static bool shutdownReserved;

        /// <summary>True while any instance deletion runs.</summary>
        public static bool HasActiveOperations { get { lock (Gate) return active > 0; } }

        /// <summary>
        /// Null while deletions run; otherwise a reservation that blocks new deletions until it is
        /// disposed.
        /// </summary>
        public static IDisposable? TryReserveShutdown()
        {
            lock (Gate)
            {
                if (active > 0 || shutdownReserved) return null;
                shutdownReserved = true;
                return new Release(() => { lock (Gate) shutdownReserved = false; });
            }
        }

        /// <summary>Marks a deletion as running until disposed; null while a shutdown is reserved.</summary>
        public static IDisposable? TryBegin()
        {
            lock (Gate)
            {
                if (shutdownReserved) return null;
                active++;
                return new Release(() => { lock (Gate) active--; });
            }
        }

        private sealed class Release(Action action) : IDisposable
        {
            private Action? pending = action;
            public void Dispose() => System.Threading.Interlocked.Exchange(ref pending, null)?.Invoke();
        }
    }
}
