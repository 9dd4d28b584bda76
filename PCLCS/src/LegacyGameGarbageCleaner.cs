using System;
using System.Collections.Generic;

namespace PCLCS
{
    /// <summary>Deletes leftover files in game folders.</summary>
    internal static class LegacyGameGarbageCleaner
    {
        /// <summary>Folders whose files the game writes again when needed (the folders stay); a name with * also matches extracted natives.</summary>
        private static readonly string[] JunkFolders = ["logs", "crash-reports", "debug", "*natives*"];
        private static readonly string[] JunkFiles = ["hs_err_pid*.log", "*.dmp"];

        /// <summary>Cleans each game folder and its versions/* folders (isolated versions keep their own logs). shouldStop is asked between items; null never stops.</summary>
        public static TResult Clean<TResult>(IEnumerable<string> gameFolders, Func<TResult> createResult, Func<bool>? shouldStop)
            where TResult : LegacyGameGarbageCleanupResult
        {
            var result = createResult();
            foreach (var gameFolder in gameFolders)
            {
                if (!Directory.Exists(gameFolder)) continue;
                var versions = Path.Combine(gameFolder, "versions");
                foreach (var root in Directory.Exists(versions) ? Directory.GetDirectories(versions).Prepend(gameFolder) : [gameFolder])
                {
                    var files = JunkFiles.SelectMany(pattern => Directory.EnumerateFiles(root, pattern)).Concat(JunkFolders
                        .SelectMany(pattern => Directory.EnumerateDirectories(root, pattern))
                        .SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))).ToList();
                    foreach (var file in files)
                    {
                        if (shouldStop?.Invoke() == true) { result.Stopped = true; return result; }
                        try
                        {
                            var size = new FileInfo(file).Length;
                            File.Delete(file);
                            result.DeletedFiles++;
                            result.FreedBytes += size;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { result.FailedFiles++; }
                    }
                }
            }
            return result;
        }
    }

    internal class LegacyGameGarbageCleanupResult
    {
        public int DeletedFiles { get; set; }
        public long FreedBytes { get; set; }
        /// <summary>Files that could not be deleted (in use or read-only).</summary>
        public int FailedFiles { get; set; }
        public bool Stopped { get; set; }
    }
}
