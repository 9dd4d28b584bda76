/*
 * Exposes the launcher's world backup engine as static members. One WorldBackupEngine is built
 * over a host that supplies paths, retention and auto-backup settings, running-game watchers,
 * world labels, logging, hints and UI dispatch. Nearly every method forwards its arguments
 * unchanged to that engine. The game lifecycle reaches the engine through Track, OnProcessStopped,
 * OnNormalExit and BeforeMinecraftChange. Changes reported by the engine are re-raised as Changed
 * on the UI thread, and its hints appear as red or blue launcher hints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeloongCore;
using static PCL.ModBase;
using static PCL.ModMain;
using static PCL.ModMinecraft;
using static PCL.ModLoader;
using static PCL.ModWatcher;
using PCLCS;

namespace PCL
{
    internal sealed class WorldBackups
    {
        internal delegate void ChangedEventHandler();
        internal static event ChangedEventHandler Changed;
        /// <summary>
        /// In the host, ProfileAddress sends the name "world-backups" to
        /// Path.Combine(BackupStorage.Root, "world-backups") and every other name through
        /// LocalGameData.Address. WorldLabel yields null when no world details are read, and UiBusy
        /// ties the engine to the state of WorldBackupsUi's workflow.
        /// </summary>
        internal static readonly WorldBackupEngine<McInstance> Service = new WorldBackupEngine<McInstance>(CreateHost());
        /// <summary>
        /// Static field initializers run in textual order, so Gate must stay declared below
        /// Service. Placed above it, Gate would read Service while Service is still null.
        /// </summary>
        private static readonly object Gate = Service.Gate;

        private static int Busy => Service.BusyCount;
        /// <summary>
        /// Reads and writes go straight to the engine's TestRoot; this class keeps no copy of its
        /// own.
        /// </summary>
        internal static string TestRoot { get => Service.TestRoot; set => Service.TestRoot = value; }

        /// <summary>
        /// 游戏存档引擎是否正在执行。
        /// </summary>
        internal static bool IsBusy => Service.IsBusy;

        /// <summary>
        /// 把启动器的依赖注入游戏存档引擎。
        /// </summary>
        private static WorldBackupHost<McInstance> CreateHost() => new WorldBackupHost<McInstance>
        {
            RemoveExtendedPrefix = PathUtils.RemoveExtendedPrefix,
            ProfileAddress = Name => Name == "world-backups" ? Path.Combine(BackupStorage.Root, Name) : LocalGameData.Address(Name),
            GameFolder = Instance => Instance.PathIndie,
            VersionPath = Instance => Instance.PathVersion,
            Retention = Instance => BackupPreferences.WorldRetention(Instance),
            AutoEnabled = AutoEnabled,
            Watchers = SnapshotWatchers,
            WorldLabel = Folder => WorldMetadata.ReadDetails(Folder)?.Name,
            FormatSize = Length => StringUtils.FormatByteSize(Length),
            Warn = (Ex, Message) => Logger.Warn(Ex, Message),
            UiBusy = () => WorldBackupsUi.IsBusy,
            Dispatch = Work => RunInUi(Work, false),
            NotifyChanged = PublishChanged,
            OpenFolder = Folder => OpenExplorer(Folder),
            Hint = PublishHint
        };

        /// <summary>
        /// Also handed to the host as AutoEnabled, so the engine and direct callers read the same
        /// per-instance preference.
        /// </summary>
        internal static bool AutoEnabled(McInstance instance) => BackupPreferences.WorldAutoEnabled(instance);

        private static IReadOnlyList<WorldBackupWatcher<McInstance>> SnapshotWatchers()
        {
            var List = new List<WorldBackupWatcher<McInstance>>();
            // ToArray copies the watcher list first, so the loop does not walk the live list. Null
            // entries are kept as null, giving one slot per watcher, and each slot captures the
            // process, instance and state as they are at this call.
            foreach (var Item in McWatcherList.ToArray())
                List.Add(Item == null ? null : new WorldBackupWatcher<McInstance> { Process = Item.GameProcess, Instance = Item.Instance, State = Item.State });
            return List;
        }

        /// <summary>
        /// 游戏存档摘要变化后通知游戏存档页面刷新。
        /// </summary>
        private static void PublishChanged()
        {
            // With no subscribers, no UI dispatch is queued at all. The second null check inside
            // the lambda covers handlers removed before the queued call runs.
            if (Changed == null) return;
            RunInUi(() => Changed?.Invoke(), false);
        }

        /// <summary>
        /// 写入打开、恢复或老文件提示，并标出是否需要红色提示。
        /// </summary>
        internal static void PublishHint(string Text, bool IsError)
        {
            // IsError picks the colour: red for errors and blue for every other hint, both passed
            // the same third argument.
            if (IsError) Hint(Text, HintType.Red, true);
            else Hint(Text, HintType.Blue, true);
        }

        /// <summary>
        /// From here on, members pass their arguments and results to the engine unchanged,
        /// including optional arguments left null, such as ExitedProcess and BeforeCommit.
        /// </summary>
        internal static string Store(string GameFolder) => Service.Store(GameFolder);
        internal static bool HasActiveGame(string GameFolder, Process ExitedProcess = null) => Service.HasActiveGame(GameFolder, ExitedProcess);
        private static JObject Metadata(string GameFolder, string Id) => Service.Metadata(GameFolder, Id);
        internal static List<JObject> Points(string GameFolder) => Service.Points(GameFolder);
        internal static List<JObject> Summaries(string GameFolder) => Service.Summaries(GameFolder);
        internal static void ClearSummaryCache() => Service.ClearSummaryCache();
        private static void ReadArchive(string Folder, JObject Point, CancellationToken Token, string Destination = null) =>
            Service.ReadArchive(Folder, Point, Token, Destination);
        internal static bool IsManualPoint(JObject Point) => Service.IsManualPoint(Point);
        internal static string CaptureWorld(string GameFolder, string Identifier, string Reason, int Retention,
            CancellationToken Token, Process ExitedProcess = null) =>
            Service.CaptureWorld(GameFolder, Identifier, Reason, Retention, Token, ExitedProcess);
        internal static List<string> CaptureAll(McInstance Instance, string Reason, CancellationToken Token, Process ExitedProcess = null) =>
            Service.CaptureAll(Instance, Reason, Token, ExitedProcess);
        internal static List<string> CaptureFolder(string GameFolder, string Reason, int Retention,
            CancellationToken Token, Process ExitedProcess = null) =>
            Service.CaptureFolder(GameFolder, Reason, Retention, Token, ExitedProcess);
        internal static void RecoverPending(string GameFolder, CancellationToken Token) => Service.RecoverPending(GameFolder, Token);
        internal static void RecoverBeforeLaunch(string GameFolder, CancellationToken Token) => Service.RecoverBeforeLaunch(GameFolder, Token);
        internal static string Restore(string GameFolder, string Id, int Retention, CancellationToken Token,
            Action<int> BeforeCommit = null) => Service.Restore(GameFolder, Id, Retention, Token, BeforeCommit);
        internal static string CaptureWorldWithProgress(string GameFolder, string Identifier, string Reason,
            int Retention, CancellationToken Token, Action<double> Progress, Process ExitedProcess = null) =>
            Service.CaptureWorldWithProgress(GameFolder, Identifier, Reason, Retention, Token, Progress, ExitedProcess);
        internal static List<string> CaptureAllWithProgress(McInstance Instance, string Reason, CancellationToken Token,
            Action<double> Progress) => Service.CaptureAllWithProgress(Instance, Reason, Token, Progress);
        internal static List<string> CaptureFolderWithProgress(string GameFolder, string Reason, int Retention,
            CancellationToken Token, Action<double> Progress, Process ExitedProcess = null) =>
            Service.CaptureFolderWithProgress(GameFolder, Reason, Retention, Token, Progress, ExitedProcess);
        internal static string RestoreWithProgress(string GameFolder, string Id, int Retention, CancellationToken Token,
            Action<double> Progress, Action<int> BeforeCommit = null) =>
            Service.RestoreWithProgress(GameFolder, Id, Retention, Token, Progress, BeforeCommit);
        internal static bool HasPendingRecovery(string GameFolder) => Service.HasPendingRecovery(GameFolder);
        internal static string DeletePoints(string GameFolder, IEnumerable<string> Ids) => Service.DeletePoints(GameFolder, Ids);
        internal static void OpenFolder(string GameFolder) => Service.OpenFolder(GameFolder);
        internal static void NotifyChanged() => Service.NotifyChanged();

        internal static void Track(McInstance Instance, Process Game) => Service.Track(Instance, Game);

        internal static void OnProcessStopped(McInstance Instance, Process Game, bool NormalExit)
        {
            // Start and end are logged around the engine call. The finally block writes the end
            // line even when the engine throws, and that exception still propagates to the caller.
            Logger.Info("开始处理游戏退出后的存档备份会话，正常退出：" + NormalExit);
            try
            {
                Service.OnProcessStopped(Instance, Game, NormalExit);
            }
            finally
            {
                Logger.Info("游戏退出后的存档备份会话处理已结束");
            }
        }

        internal static void OnNormalExit(McInstance Instance, Process Game) => Service.OnNormalExit(Instance, Game);

        /// <summary>
        /// Forwards the old and new Minecraft folder values with the token and returns the engine's
        /// string list as is.
        /// </summary>
        internal static List<string> BeforeMinecraftChange(McInstance Instance, string OldMinecraft, string NewMinecraft, CancellationToken Token) =>
            Service.BeforeMinecraftChange(Instance, OldMinecraft, NewMinecraft, Token);
    }
}
