using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace PCLCS
{
    /// <summary>Removes the resource recycle folders that older versions left behind.</summary>
    internal static class PermanentResourceDeletion
    {
        /// <summary>旧版本把删除的资源移入的回收文件夹名。</summary>
        public const string LegacyFolderName = "ResourceRecycle";

        /// <summary>True when something was removed.</summary>
        public static bool CleanupLegacy(string minecraftFolder, CancellationToken token)
        {
            var versions = Path.Combine(minecraftFolder, "versions");
            var removed = false;
            foreach (var folder in (Directory.Exists(versions) ? Directory.GetDirectories(versions) : []).Append(minecraftFolder)
                .Select(parent => Path.Combine(parent, "PCL", LegacyFolderName)).Where(Directory.Exists))
            {
                token.ThrowIfCancellationRequested();
                Directory.Delete(folder, true);
                removed = true;
            }
            return removed;
        }

        /// <summary>Returns how many folders were removed; a folder that fails goes to warn and the rest go on.</summary>
        public static int CleanupLegacyCache(string cacheFolder, CancellationToken token, Action<Exception, string> warn)
        {
            var count = 0;
            foreach (var folder in Directory.Exists(cacheFolder) ? Directory.GetDirectories(cacheFolder, LegacyFolderName + "*") : [])
            {
                token.ThrowIfCancellationRequested();
                try { Directory.Delete(folder, true); count++; }
                catch (Exception ex) { warn(ex, folder); }
            }
            return count;
        }
    }
}
