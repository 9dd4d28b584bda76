using System;
using System.Threading;

namespace PCLCS
{
    /// <summary>Where world backups and environment restore points are kept, and moving them.</summary>
    internal sealed class BackupStorageLocation
    {
        private readonly string profileRoot;
        private readonly IBackupStoragePreference? preference;

        public BackupStorageLocation(string profileRoot, IBackupStoragePreference? preference)
        {
            this.profileRoot = profileRoot;
            this.preference = preference;
        }

        /// <summary>The chosen folder, or the default under the profile.</summary>
        public string Root => throw new NotImplementedException();

        /// <summary>Returns the normalized target; throws with a user message if it cannot take the data.</summary>
        public string ValidateDestination(string fullPath) => throw new NotImplementedException();

        /// <summary>Copies and verifies the data, switches the preference, then cleans the old root.</summary>
        public BackupStorageMoveResult MoveTo(string target, CancellationToken token, Action<double>? progress) => throw new NotImplementedException();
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
        public string? Read() => throw new NotImplementedException();
        public void Write(string? root) => throw new NotImplementedException();
    }

    internal class BackupStorageMoveResult
    {
        public string Root { get; set; } = "";
        public string PreviousRoot { get; set; } = "";
        /// <summary>False when some old files could not be removed.</summary>
        public bool CleanupComplete { get; set; }
    }
}
