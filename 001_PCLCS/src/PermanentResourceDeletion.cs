using System;
using System.Threading;

namespace PCLCS
{
    /// <summary>Removes the resource recycle folders that older versions left behind.</summary>
    internal static class PermanentResourceDeletion
    {
        /// <summary>True when something was removed.</summary>
        public static bool CleanupLegacy(string minecraftFolder, CancellationToken token) => throw new NotImplementedException();

        /// <summary>Returns how many folders were removed; a folder that fails goes to warn and the rest go on.</summary>
        public static int CleanupLegacyCache(string cacheFolder, CancellationToken token, Action<Exception, string> warn) => throw new NotImplementedException();
    }
}
