/*
 * Runs cleanup of old recycle and deleted-store folders on background threads so callers don't
 * wait for it. ScheduleBackupCleanup runs at most once per process because of an Interlocked flag,
 * and holds both the world-backup and environment-history gates while it clears their deleted
 * stores. Schedule removes blank and case-insensitive duplicate paths, serialises its runs through
 * a private lock, and logs each folder's failure without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeloongCore;

namespace PCL;

internal static class LegacyResourceRecycleCleanup
{
    private static readonly object gate = new();
    private static int backupCleanupScheduled;

    internal static void ScheduleBackupCleanup()
    {
        // Only the first caller swaps the flag from 0 to 1; later callers see 1 and return, and
        // the flag is never reset, even after a failure.
        if (Interlocked.CompareExchange(ref backupCleanupScheduled, 1, 0) != 0) return;
        ModBase.RunInNewThread(() =>
        {
            try
            {
                // Both gates are taken in a fixed order, world backups first; other code that
                // takes both must use the same order to avoid deadlock.
                lock (WorldBackups.Service.Gate)
                lock (EnvironmentHistory.Service.Gate)
                {
                    WorldBackups.Service.CleanupDeletedStores(CancellationToken.None);
                    EnvironmentHistory.Service.CleanupDeletedStores(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and swallowed so the background thread ends
                // quietly.
                Logger.Warn(ex, "旧备份与还原点删除目录暂未清理，下次启动重试");
            }
        }, "清理旧备份删除目录");
    }

    internal static Thread? Schedule(IEnumerable<string> minecraftFolders,
                                     IEnumerable<string>? sharedCaches = null)
    {
        // Blank entries are dropped and paths differing only in case merge, so "C:\Game" and
        // "c:\game" yield one folder.
        var folders = minecraftFolders
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var caches = (sharedCaches ?? Array.Empty<string>())
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Returns null without starting work when nothing is left to clean; otherwise returns
        // whatever RunInNewThread gives back.
        if (folders.Length == 0 && caches.Length == 0) return null;
        return ModBase.RunInNewThread(() =>
        {
            // The lock keeps overlapping Schedule calls from cleaning the same folders at the same
            // time.
            lock (gate)
            {
                foreach (var folder in folders)
                {
                    try
                    {
                        // Logs success only when CleanupLegacy returns true; a throw is caught per
                        // folder so the loop moves on.
                        if (PCLCS.PermanentResourceDeletion.CleanupLegacy(folder, CancellationToken.None))
                            Logger.Info($"已清理停用的资源回收站：{folder}");
                    }
                    catch (Exception ex) { Logger.Warn(ex, $"旧资源回收站暂未清理，下次加载游戏目录时重试：{folder}"); }
                }
                foreach (var folderPath in caches)
                {
                    try
                    {
                        // The callback lets the helper log errors for individual folders inside a
                        // cache; the outer catch handles anything that escapes it.
                        var removed = PCLCS.PermanentResourceDeletion.CleanupLegacyCache(
                            folderPath, CancellationToken.None,
                            (error, folder) => Logger.Warn(error, $"旧资源回收站暂未清理，下次加载时重试：{folder}"));
                        if (removed > 0)
                            Logger.Info($"已清理共享缓存中的旧资源回收站：{removed} 个");
                    }
                    catch (Exception ex) { Logger.Warn(ex, $"共享缓存中的旧资源回收站暂未清理，下次加载时重试：{folderPath}"); }
                }
            }
        }, "清理旧资源回收站");
    }
}
