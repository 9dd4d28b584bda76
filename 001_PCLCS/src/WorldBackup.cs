using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PCLCS
{
    /// <summary>
    /// World backup points per game folder: capture, restore, delete, crash recovery and the
    /// backup taken when a game exits.
    /// </summary>
    internal sealed class WorldBackupEngine<TI>
    {
        private readonly WorldBackupHost<TI> host;
        private int busy;

        public WorldBackupEngine(WorldBackupHost<TI> host) => this.host = host;

        /// <summary>Held around every change to a backup store.</summary>
        public object Gate { get; } = new();
        public int BusyCount => Volatile.Read(ref busy);
        public bool IsBusy => BusyCount > 0;
        public string? TestRoot { get; set; }

        public string Store(string gameFolder) => throw new NotImplementedException();
        public bool HasActiveGame(string gameFolder, Process? exitedProcess) => throw new NotImplementedException();
        public JObject Metadata(string gameFolder, string id) => throw new NotImplementedException();
        public List<JObject> Points(string gameFolder) => throw new NotImplementedException();
        public List<JObject> Summaries(string gameFolder) => throw new NotImplementedException();
        public void ClearSummaryCache() => throw new NotImplementedException();
        public void ReadArchive(string folder, JObject point, CancellationToken token, string? destination = null) => throw new NotImplementedException();
        public bool IsManualPoint(JObject point) => throw new NotImplementedException();
        public string CaptureWorld(string gameFolder, string identifier, string reason, int retention, CancellationToken token, Process? exitedProcess) => throw new NotImplementedException();
        public List<string> CaptureAll(TI instance, string reason, CancellationToken token, Process? exitedProcess) => throw new NotImplementedException();
        public List<string> CaptureFolder(string gameFolder, string reason, int retention, CancellationToken token, Process? exitedProcess) => throw new NotImplementedException();
        public void RecoverPending(string gameFolder, CancellationToken token) => throw new NotImplementedException();
        public void RecoverBeforeLaunch(string gameFolder, CancellationToken token) => throw new NotImplementedException();
        public string Restore(string gameFolder, string id, int retention, CancellationToken token, Action<int>? beforeCommit) => throw new NotImplementedException();
        public string CaptureWorldWithProgress(string gameFolder, string identifier, string reason, int retention, CancellationToken token, Action<double> progress, Process? exitedProcess) => throw new NotImplementedException();
        public List<string> CaptureAllWithProgress(TI instance, string reason, CancellationToken token, Action<double> progress) => throw new NotImplementedException();
        public List<string> CaptureFolderWithProgress(string gameFolder, string reason, int retention, CancellationToken token, Action<double> progress, Process? exitedProcess) => throw new NotImplementedException();
        public string RestoreWithProgress(string gameFolder, string id, int retention, CancellationToken token, Action<double> progress, Action<int>? beforeCommit) => throw new NotImplementedException();
        public bool HasPendingRecovery(string gameFolder) => throw new NotImplementedException();
        public string DeletePoints(string gameFolder, IEnumerable<string> ids) => throw new NotImplementedException();
        public void OpenFolder(string gameFolder) => throw new NotImplementedException();
        public void NotifyChanged() => throw new NotImplementedException();
        public void Track(TI instance, Process game) => throw new NotImplementedException();
        public void OnProcessStopped(TI instance, Process game, bool normalExit) => throw new NotImplementedException();
        public void OnNormalExit(TI instance, Process game) => throw new NotImplementedException();
        public List<string> BeforeMinecraftChange(TI instance, string oldMinecraft, string newMinecraft, CancellationToken token) => throw new NotImplementedException();

        /// <summary>Removes stores that were marked deleted.</summary>
        public void CleanupDeletedStores(CancellationToken token) => throw new NotImplementedException();
    }

    internal sealed class WorldBackupHost<TI>
    {
        public Func<string, string> RemoveExtendedPrefix { get; init; } = null!;
        /// <summary>Path of a named file or folder in the profile; "world-backups" lies under the backup root.</summary>
        public Func<string, string> ProfileAddress { get; init; } = null!;
        public Func<TI, string> GameFolder { get; init; } = null!;
        public Func<TI, string> VersionPath { get; init; } = null!;
        public Func<TI, int> Retention { get; init; } = null!;
        public Func<TI, bool> AutoEnabled { get; init; } = null!;
        /// <summary>The list may hold nulls.</summary>
        public Func<IReadOnlyList<WorldBackupWatcher<TI>?>> Watchers { get; init; } = null!;
        public Func<string, string?> WorldLabel { get; init; } = null!;
        public Func<long, string> FormatSize { get; init; } = null!;
        public Action<Exception, string> Warn { get; init; } = null!;
        public Func<bool> UiBusy { get; init; } = null!;
        public Action<Action> Dispatch { get; init; } = null!;
        public Action NotifyChanged { get; init; } = null!;
        public Action<string> OpenFolder { get; init; } = null!;
        public Action<string, bool> Hint { get; init; } = null!;
    }

    /// <summary>One watched game process.</summary>
    internal class WorldBackupWatcher<TI>
    {
        public Process Process { get; set; } = null!;
        public TI Instance { get; set; } = default!;
        /// <summary>The launcher's watcher state.</summary>
        public object? State { get; set; }
    }

    /// <summary>Backup, restore or delete flows started from the user interface.</summary>
    internal sealed class WorldBackupWorkflow<TI>
    {
        private readonly WorldBackupEngine<TI> backups;
        private readonly WorldBackupWorkflowHost<TI> host;
        private int busy;

        public WorldBackupWorkflow(WorldBackupEngine<TI> backups, WorldBackupWorkflowHost<TI> host)
        {
            this.backups = backups;
            this.host = host;
        }

        public int BusyCount => Volatile.Read(ref busy);
        public bool IsBusy => BusyCount > 0;

        /// <summary>No ids backs up every world (or worldIdentifier); restoreId restores; deleteIds deletes.</summary>
        public void Start(TI instance, string? restoreId, IEnumerable<string>? deleteIds, string? worldIdentifier) => throw new NotImplementedException();
    }

    internal sealed class WorldBackupWorkflowHost<TI>
    {
        public Func<TI, string> GameFolder { get; init; } = null!;
        public Func<TI, string> VersionPath { get; init; } = null!;
        public Func<TI, string> InstanceName { get; init; } = null!;
        public Func<TI, int> Retention { get; init; } = null!;
        public Func<bool> LauncherBusy { get; init; } = null!;
        public Func<string, string, bool> SamePath { get; init; } = null!;
        /// <summary>Text, title, accept button; returns the button index, 1 = accept.</summary>
        public Func<string, string, string, int> Confirm { get; init; } = null!;
        public Action<string, bool> Hint { get; init; } = null!;
        public Action<Action> Dispatch { get; init; } = null!;
        /// <summary>False when the instance lock is held elsewhere.</summary>
        public Func<TI, WorldBackupWork, bool> StartWork { get; init; } = null!;
    }

    /// <summary>One unit of work the workflow hands to the launcher's task runner.</summary>
    internal class WorldBackupWork
    {
        public string StepName { get; set; } = "";
        public string Title { get; set; } = "";
        public Action<double> Progress { get; set; } = _ => { };
        /// <summary>Runs the work; the second argument sets the task's output.</summary>
        public Action<CancellationToken, Action<string>> Execute { get; set; } = null!;
        /// <summary>True when a shared snapshot lock is enough.</summary>
        public Func<bool> SnapshotReservation { get; set; } = null!;
        public Action Stopped { get; set; } = null!;
    }
}
