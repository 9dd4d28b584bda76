using System;
using System.Collections.Generic;

namespace PCLCS
{
    /// <summary>Deletes leftover files in game folders.</summary>
    internal static class LegacyGameGarbageCleaner
    {
        /// <summary>shouldStop is asked between items; null never stops.</summary>
        public static TResult Clean<TResult>(IEnumerable<string> gameFolders, Func<TResult> createResult, Func<bool>? shouldStop)
            where TResult : LegacyGameGarbageCleanupResult => throw new NotImplementedException();
    }

    internal class LegacyGameGarbageCleanupResult
    {
    }
}
