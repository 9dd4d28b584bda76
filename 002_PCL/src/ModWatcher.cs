using System.Diagnostics;
using static PCL.ModMinecraft;

namespace PCL;

/// <summary>监视由本程序启动的游戏进程。</summary>
internal static class ModWatcher
{
    internal sealed class Watcher
    {
        internal enum MinecraftState { Loading, Running, Ended, Crashed }
        public Process GameProcess { get; init; } = null!;
        public McInstance Instance { get; init; } = null!;
        public MinecraftState State { get; set; } = MinecraftState.Loading;
    }

    internal static readonly List<Watcher> McWatcherList = [];

    /// <summary>是否有由本程序启动、仍在运行的游戏。</summary>
    internal static bool HasRunningMinecraft
    {
        get
        {
            lock (McWatcherList)
                return McWatcherList.Any(Item => !Item.GameProcess.HasExited);
        }
    }
}
