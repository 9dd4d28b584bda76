using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace PCLCS
{
    /// <summary>Where world backups and environment restore points are kept, and moving them.</summary>
    internal sealed class BackupStorageLocation
    {
        private readonly string profileRoot;
        private readonly IBackupStoragePreference? preference;
        private string? chosen;

        public BackupStorageLocation(string profileRoot, IBackupStoragePreference? preference)
        {
            this.profileRoot = profileRoot;
            this.preference = preference;
        }

        /// <summary>The chosen folder, or the default under the profile.</summary>
        public string Root => chosen ?? (preference?.Read() is { Length: > 0 } saved ? saved : Path.Combine(profileRoot, "Backups"));

        /// <summary>Returns the normalized target; throws with a user message if it cannot take the data.</summary>
        public string ValidateDestination(string fullPath)
        {
            var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
            var old = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root));
            bool Within(string parent, string child) => (child + Path.DirectorySeparatorChar).StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            if (Within(old, target) || Within(target, old)) throw new IOException("新位置不能位于原备份目录中，也不能包含原备份目录。");
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) throw new IOException("请选择一个空文件夹作为新的备份位置。");
            try
            {
                Directory.CreateDirectory(target);
                var probe = Path.Combine(target, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception ex) { throw new IOException("无法写入所选文件夹：" + ex.Message, ex); }
            return target;
        }

        /// <summary>Copies and verifies the data, switches the preference, then cleans the old root.</summary>
        public BackupStorageMoveResult MoveTo(string target, CancellationToken token, Action<double>? progress)
        {
            target = ValidateDestination(target);
            var old = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root));
            var files = Directory.Exists(old) ? Directory.GetFiles(old, "*", SearchOption.AllDirectories) : [];
            double total = files.Sum(file => new FileInfo(file).Length) * 2 + 1, done = 0;
            try
            {
                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();
                    var copy = Path.Combine(target, Path.GetRelativePath(old, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    File.Copy(file, copy);
                    progress?.Invoke((done += new FileInfo(file).Length) / total);
                }
                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();
                    var copy = Path.Combine(target, Path.GetRelativePath(old, file));
                    if (!Hash(file).SequenceEqual(Hash(copy))) throw new IOException("复制后的文件校验失败：" + copy);
                    progress?.Invoke((done += new FileInfo(file).Length) / total);
                }
                preference?.Write(target);
                chosen = target;
            }
            catch
            {
                // 切换之前失败：清空新位置，原数据和配置保持原状。
                foreach (var entry in Directory.EnumerateFileSystemEntries(target).ToList())
                    try { if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry); } catch (Exception) { }
                throw;
            }
            var complete = true;
            foreach (var file in files)
                try { File.Delete(file); } catch (Exception) { complete = false; }
            if (Directory.Exists(old))
                foreach (var folder in Directory.GetDirectories(old, "*", SearchOption.AllDirectories).Append(old).OrderByDescending(folder => folder.Length))
                    try { if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); } catch (Exception) { complete = false; }
            progress?.Invoke(1);
            return new BackupStorageMoveResult { Root = target, PreviousRoot = old, CleanupComplete = complete };
        }

        private static byte[] Hash(string file)
        {
            using var stream = File.OpenRead(file);
            return SHA256.HashData(stream);
        }
    }

    /// <summary>Persists the chosen backup root; null means the default.</summary>
    internal interface IBackupStoragePreference
    {
        string? Read();
        void Write(string? root);
    }

    /// <summary>Keeps the backup root in the current user's registry.</summary>
    internal sealed class BackupStorageRegistryStore : IBackupStoragePreference
    {
        private const string Key = @"Software\PCL_Max", Name = "BackupStorageRoot";

        public string? Read()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
            return key?.GetValue(Name) as string;
        }

        public void Write(string? root)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key, true);
            if (root == null) key.DeleteValue(Name, false);
            else key.SetValue(Name, root);
        }
    }

    internal class BackupStorageMoveResult
    {
        public string Root { get; set; } = "";
        public string PreviousRoot { get; set; } = "";
        /// <summary>False when some old files could not be removed.</summary>
        public bool CleanupComplete { get; set; }
    }
}
