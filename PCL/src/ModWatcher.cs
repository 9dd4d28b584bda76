using System.Diagnostics;
using static PCL.ModMinecraft;

namespace PCL;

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

    internal static bool HasRunningMinecraft
    {
        get
        {
            lock (McWatcherList)
                return McWatcherList.Any(Item => !Item.GameProcess.HasExited);
        }
    }
}
