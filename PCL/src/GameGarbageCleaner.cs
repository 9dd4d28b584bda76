/*
 * Clears unneeded files from the given game folders through PCLCS.LegacyGameGarbageCleaner. It
 * supplies a factory so the result comes back as this nested CleanupResult type, and it passes on
 * the optional stop check.
 */
#pragma warning disable
using System;
using System.Collections.Generic;

namespace PCL
{
    internal sealed class GameGarbageCleaner
    {
        internal sealed class CleanupResult : PCLCS.LegacyGameGarbageCleanupResult
        {
        }

        private GameGarbageCleaner()
        {
        }

        internal static CleanupResult Clean(IEnumerable<string> GameFolders, Func<bool> ShouldStop = null)
        {
            return PCLCS.LegacyGameGarbageCleaner.Clean(
                GameFolders, () => new CleanupResult(), ShouldStop);
        }
    }
}
