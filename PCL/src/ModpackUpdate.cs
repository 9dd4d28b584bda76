/*
 * Adapts two generic engines from PCLCS to this launcher: ModpackUpdate binds a PackUpdateEngine
 * to the launcher's file-writing, network, download, temp-folder and logging helpers, and
 * EnvironmentHistory binds an EnvironmentHistoryEngine to path, hashing, backup-preference and UI
 * helpers. Nearly every member forwards to those engines, so this code mainly chooses which
 * helpers they receive and which arguments are fixed, such as a default cancellation token or a
 * null box. EnvironmentHistory reuses ModpackUpdate's Target, RelativePath, Digest and
 * ApplyTransaction members, so both engines share one path and transaction implementation. Each
 * engine lives in a static readonly field and is shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using PCLCS;

namespace PCL
{
    /// <summary>
    /// Holds no instance state: members either go through the static Engine and Downloads fields or
    /// call static helpers on the closed PackUpdateEngine type.
    /// </summary>
    internal sealed class ModpackUpdate
    {
        /// <summary>
        /// Relative manifest path written with a backslash separator.
        /// </summary>
        internal const string ManifestName = "PCL\\ModpackOrigin.json";
        /// <summary>
        /// Built once during type initialisation, with the host supplying each platform operation
        /// the engine calls. Request sets a JSON content type only when a body is present, so a
        /// call with a null body carries no content type. CreateDownload wraps the expected hash in
        /// a FileChecker, tying each download to that hash. Download is bound to DownloadFiles, so
        /// engine downloads run without progress reporting.
        /// </summary>
        internal static readonly PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile> Engine = new PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>(new PackUpdateHost<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>
        {
            CreateFile = () => new PackUpdateFile(),
            CreatePackage = () => new PackUpdatePackage(),
            CreateChange = () => new PackUpdateChange(),
            CreatePlan = () => new PackUpdatePlan(),
            EnsureWithin = (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName),
            AtomicWrite = (FileName, Bytes) => LocalGameData.AtomicWrite(FileName, Bytes),
            Request = (Url, Method, Body) => ModDownload.DlModRequest(Url, Method, Body, Body is null ? null : "application/json"),
            ParseVersion = (Data, Kind) => ResourceVersion.FromPlatformJson(Data, Kind),
            CreateDownload = (Urls, FileName, Hash) => new ModNet.NetFile(Urls, FileName, new MeloongCore.FileChecker() { Hash = Hash }, true),
            Download = DownloadFiles,
            TempFolder = () => ModMain.RequestTaskTempFolder(),
            InstanceGameRoot = VersionFolder => new ModMinecraft.McInstance(VersionFolder).PathIndie,
            Warn = (ErrorValue, Message) => MeloongCore.Logger.Warn(ErrorValue, Message)
        });
        /// <summary>
        /// Helpers like this one are called on the closed generic type because they are static
        /// members of PackUpdateEngine, while members such as Target go through the Engine instance
        /// and therefore through its host.
        /// </summary>
        internal static string RelativePath(string Value) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.RelativePath(Value);
        internal static string Target(string Root, string Relative) => Engine.Target(Root, Relative);
        /// <summary>
        /// Defaults the algorithm to sha1 and passes a default token, which is never cancelled, so
        /// the hash always runs to completion; DigestForInspection is the variant that accepts a
        /// caller's token.
        /// </summary>
        internal static string Digest(string FileName, string Algorithm = "sha1") => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.Digest(FileName, Algorithm, default);
        internal static string DigestForInspection(string fileName, string algorithm, CancellationToken token) =>
            PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.Digest(fileName, algorithm, token);
        /// <summary>
        /// Also uses a default token, so the comparison cannot be cancelled from here.
        /// </summary>
        private static bool Matches(string FileName, string Expected) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.Matches(FileName, Expected, default);
        private static string ValidHash(string Algorithm, string Value) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.ValidHash(Algorithm, Value);
        private static bool IsPrivate(string Relative) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.IsPrivate(Relative);
        private static bool IsPersonal(string Relative) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.IsPersonal(Relative);
        private static bool PersonalAreaExists(string Root, string Relative) => Engine.PersonalAreaExists(Root, Relative);
        private static Newtonsoft.Json.Linq.JObject JsonEntry(ZipArchiveEntry Entry) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.JsonEntry(Entry);
        /// <summary>
        /// The optional Request is forwarded unchanged, null included, alongside the shared host.
        /// </summary>
        internal static PackUpdatePackage ReadPackage(string ArchivePath, string Stage, CancellationToken Token, Func<string, System.Net.Http.HttpMethod, string, Newtonsoft.Json.Linq.JToken> Request = null) =>
            Engine.ReadPackage(ArchivePath, Stage, Token, Request);
        private static void AddFile(PackUpdatePackage Package, PackUpdateFile Value) => Engine.AddFile(Package, Value);
        internal static Newtonsoft.Json.Linq.JObject Manifest(PackUpdatePackage Package) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.Manifest(Package, null);
        internal static Newtonsoft.Json.Linq.JObject ReadManifest(string VersionFolder) => Engine.ReadManifest(VersionFolder);
        internal static Newtonsoft.Json.Linq.JObject Detect(string VersionFolder) => Engine.Detect(VersionFolder);
        /// <summary>
        /// Planning receives a default token, so it cannot be cancelled through this entry point.
        /// </summary>
        internal static PackUpdatePlan Plan(string Root, Newtonsoft.Json.Linq.JObject Baseline, PackUpdatePackage Package) =>
            Engine.Plan(Root, Baseline, Package, default);
        /// <summary>
        /// A caller-supplied Download has the same shape as DownloadFiles; null is forwarded as is.
        /// </summary>
        internal static void DownloadChanges(PackUpdatePlan Plan, string Stage, CancellationToken Token, Action<List<ModNet.NetFile>, CancellationToken> Download = null) =>
            Engine.DownloadChanges(Plan, Stage, Token, Download);
        private static HashSet<string> ModIds(string FileName) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.ModIds(FileName);
        private static void PreserveModCollisions(PackUpdatePlan Plan) => Engine.PreserveModCollisions(Plan, default);
        /// <summary>
        /// Target of the host's Download delegate; it reports no progress because it passes a null
        /// provider.
        /// </summary>
        internal static void DownloadFiles(List<ModNet.NetFile> Files, CancellationToken Token) =>
            DownloadFilesWithProgress(Files, Token, null);
        internal static void DownloadFilesWithProgress(List<ModNet.NetFile> Files, CancellationToken Token, MeloongCore.ProgressProvider Progress)
        {
            // All downloads go through the shared Downloads helper, which drives a LoaderDownload
            // through the delegates configured below.
            Downloads.Run(Files, Token, Progress);
        }
        /// <summary>
        /// Maps the download helper's loader operations onto ModNet.LoaderDownload. Wait hands the
        /// token, the progress provider and the start-if-needed flag to WaitForExit, filling its
        /// remaining arguments with null, null and false. SetProgress reports each value with
        /// ChildChanged as the children action.
        /// </summary>
        private static readonly PackUpdateDownloads<ModNet.NetFile, ModNet.LoaderDownload, MeloongCore.ProgressProvider> Downloads =
            new PackUpdateDownloads<ModNet.NetFile, ModNet.LoaderDownload, MeloongCore.ProgressProvider>(new PackUpdateDownloadHost<ModNet.NetFile, ModNet.LoaderDownload, MeloongCore.ProgressProvider>
            {
                CreateLoader = (Name, Files) => new ModNet.LoaderDownload(Name, Files),
                LockState = Loader => Loader.LockState,
                Cancel = Loader => Loader.Cancel(),
                Start = Loader => Loader.Start(),
                Wait = (Loader, Token, Progress, StartIfNeeded) => Loader.WaitForExit(null, null, false, Token, Progress, StartIfNeeded),
                SetProgress = (Progress, Value) => Progress.Set(Value, false, MeloongCore.ProgressProvider.ChildrenAction.ChildChanged)
            });
        /// <summary>
        /// ExtraFiles and BeforeApply are optional and reach the engine as null when omitted; the
        /// returned string comes from the engine.
        /// </summary>
        internal static string Commit(PackUpdatePlan Plan, string VersionFolder, CancellationToken Token, Dictionary<string, string> ExtraFiles = null, Action<int> BeforeApply = null) =>
            Engine.Commit(Plan, VersionFolder, Token, ExtraFiles, BeforeApply);
        /// <summary>
        /// Operations are string triples handed to the engine untouched; Box defaults to null, and
        /// EnvironmentHistory's host always passes null here.
        /// </summary>
        internal static string ApplyTransaction(string GameRoot, string VersionFolder, List<Tuple<string, string, string>> Operations, CancellationToken Token, Action<int> BeforeApply = null, string Box = null) =>
            Engine.ApplyTransaction(GameRoot, VersionFolder, Operations, Token, BeforeApply, Box);
        private static void ReplaceFrom(string Source, string Destination) => PackUpdateEngine<PackUpdateFile, PackUpdatePackage, PackUpdateChange, PackUpdatePlan, ModNet.NetFile>.ReplaceFrom(Source, Destination);
        /// <summary>
        /// Same contract as ApplyTransaction with an added fractional progress callback.
        /// </summary>
        internal static string ApplyTransactionWithProgress(string GameRoot, string VersionFolder, List<Tuple<string, string, string>> Operations, CancellationToken Token, Action<double> Progress, Action<int> BeforeApply = null, string Box = null) =>
            Engine.ApplyTransactionWithProgress(GameRoot, VersionFolder, Operations, Token, Progress, BeforeApply, Box);
        internal static List<string> Pending(string VersionFolder) => Engine.Pending(VersionFolder);
        internal static void Recover(string VersionFolder, string GameRoot) => Engine.Recover(VersionFolder, GameRoot);
        internal static void RecordInstalled(string ArchivePath, string VersionFolder, Newtonsoft.Json.Linq.JObject Source = null) => Engine.RecordInstalled(ArchivePath, VersionFolder, Source);
    }

    /// <summary>
    /// Static facade over one shared EnvironmentHistoryEngine keyed to McInstance; most members
    /// forward to Service, and CaptureAutomatic adds a layout check, a preference gate and
    /// retention.
    /// </summary>
    internal sealed class EnvironmentHistory
    {
        /// <summary>
        /// Lock object passed into the engine's constructor; being private, it is not reachable
        /// from outside this class.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Gate is already set when this runs, because static field initialisers run in textual
        /// order and Gate is declared first.
        /// </summary>
        internal static readonly PCLCS.EnvironmentHistoryEngine<ModMinecraft.McInstance> Service =
            new PCLCS.EnvironmentHistoryEngine<ModMinecraft.McInstance>(Gate, CreateHost());
        internal static readonly string[] GameEnvironmentFolders = PCLCS.EnvironmentHistoryRules.GameEnvironmentFolders;

        /// <summary>
        /// Reads and writes go straight to the engine, so setting it changes the root for every
        /// caller of Service.
        /// </summary>
        internal static string TestRoot { get => Service.TestRoot; set => Service.TestRoot = value; }
        private static int Restoring => Service.RestoringCount;

        /// <summary>
        /// Wires the engine to launcher helpers. Hashing, path arithmetic and transactions reuse
        /// ModpackUpdate, so history points and modpack updates share one notion of relative paths
        /// and digests, and Digest uses ModpackUpdate's sha1 default. Both transaction delegates
        /// pass a null Box. Per-instance data comes from McInstance: PathVersion, PathIndie,
        /// library local paths and loader versions formatted as key, space, value, so a key K with
        /// value 1.2 becomes "K 1.2". Hints are shown with the blue hint type.
        /// </summary>
        private static PCLCS.EnvironmentHistoryHost<ModMinecraft.McInstance> CreateHost() =>
            new PCLCS.EnvironmentHistoryHost<ModMinecraft.McInstance>
            {
                DataRoot = () => BackupStorage.Root,
                Hash = LocalGameData.Hash,
                AtomicWrite = (FileName, Bytes) => LocalGameData.AtomicWrite(FileName, Bytes),
                Target = ModpackUpdate.Target,
                RelativePath = ModpackUpdate.RelativePath,
                AddSlashSuffix = Value => MeloongCore.PathUtils.AddSlashSuffix(Value),
                RemoveExtendedPrefix = MeloongCore.PathUtils.RemoveExtendedPrefix,
                SafeName = InstanceResourceStore.SafeName,
                Digest = FileName => ModpackUpdate.Digest(FileName),
                EnsureNoLinks = InstanceCloner.EnsureNoLinks,
                EnsureWithin = (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName),
                IsParentOf = (Parent, Child) => MeloongCore.PathUtils.IsParentOf(Parent, Child),
                SamePath = (Left, Right) => MeloongCore.PathUtils.IsSame(Left, Right),
                ApplyTransaction = (GameRoot, VersionFolder, Operations, Token, BeforeApply) =>
                    ModpackUpdate.ApplyTransaction(GameRoot, VersionFolder, Operations, Token, BeforeApply, null),
                ApplyTransactionWithProgress = (GameRoot, VersionFolder, Operations, Token, Progress, BeforeApply) =>
                    ModpackUpdate.ApplyTransactionWithProgress(GameRoot, VersionFolder, Operations, Token, Progress, BeforeApply, null),
                VersionPath = Instance => Instance.PathVersion,
                GameFolder = Instance => Instance.PathIndie,
                VanillaName = Instance => Instance.Version.VanillaName,
                LibraryPaths = Instance => ModMinecraft.McLibListGet(Instance, true).Select(Library => Library.LocalPath),
                ModLoaderVersions = Instance => Instance.Version.ModLoaderVersions.Select(Pair => Pair.Key.ToString() + " " + Pair.Value),
                JsonObject = Instance => Instance.JsonObject,
                AutoCleanup = Instance => BackupPreferences.HistoryAutoCleanup(Instance),
                Retention = Instance => BackupPreferences.HistoryRetention(Instance),
                Info = Message => MeloongCore.Logger.Info(Message),
                Warn = (ErrorValue, Message) => MeloongCore.Logger.Warn(ErrorValue, Message),
                OpenFolder = Folder => ModBase.OpenExplorer(Folder),
                Hint = Message => ModMain.Hint(Message, ModMain.HintType.Blue)
            };

        /// <summary>
        /// The coverage version read from a point pairs with FoldersForCoverage and
        /// IsGameFileCovered, which take that version as input.
        /// </summary>
        internal static int CoverageVersion(Newtonsoft.Json.Linq.JObject Point) => Service.CoverageVersion(Point);
        internal static IEnumerable<string> FoldersForCoverage(int Version) => Service.FoldersForCoverage(Version);
        private static string Store(string VersionFolder) => Service.Store(VersionFolder);
        internal static bool IsGameFile(string Relative) => Service.IsGameFile(Relative);
        internal static bool IsGameFileCovered(string Relative, int Version) => Service.IsGameFileCovered(Relative, Version);
        internal static Dictionary<string, string> Files(string VersionFolder, string GameRoot) => Service.Files(VersionFolder, GameRoot);
        private static Dictionary<string, string> FilesWithCoverage(string VersionFolder, string GameRoot, int Version) => Service.FilesWithCoverage(VersionFolder, GameRoot, Version);
        /// <summary>
        /// Dependencies default to null and Description to an empty string; the returned string is
        /// produced by the engine.
        /// </summary>
        internal static string Capture(string VersionFolder, string GameRoot, string Label, CancellationToken Token, Dictionary<string, string> Dependencies = null, string Description = "") =>
            Service.Capture(VersionFolder, GameRoot, Label, Token, Dependencies, Description);
        internal static string CaptureInstance(ModMinecraft.McInstance Instance, string Label, CancellationToken Token) => Service.CaptureInstance(Instance, Label, Token);
        /// <summary>
        /// Steps run in a fixed order: cancellation check, layout requirement, preference gate,
        /// capture, then retention. A disabled preference returns null without capturing or
        /// pruning, so callers must expect a null id.
        /// </summary>
        internal static string CaptureAutomatic(ModMinecraft.McInstance instance, string label, CancellationToken token)
        {
            // Checked before anything else, so a cancelled call fails before the layout check or
            // preference read.
            token.ThrowIfCancellationRequested();
            // Passes the instance's version folder and an operation label to RequireLegacy before
            // any capture work.
            PCLCS.MmcInstanceCapabilities.RequireLegacy(instance.PathVersion, "创建旧格式自动环境还原点");
            if (!BackupPreferences.HistoryAutoEnabled(instance)) return null;
            // Captures through the engine directly rather than through CaptureInstance above; both
            // reach the same Service call.
            var Id = Service.CaptureInstance(instance, label, token);
            // Runs only after a successful capture and receives the new point's id as NewestId.
            Service.ApplyRetention(instance, Id, token);
            return Id;
        }
        /// <summary>
        /// Same defaults as Capture, with a fractional progress callback added.
        /// </summary>
        internal static string CaptureWithProgress(string VersionFolder, string GameRoot, string Label, CancellationToken Token, Action<double> Progress, Dictionary<string, string> Dependencies = null, string Description = "") =>
            Service.CaptureWithProgress(VersionFolder, GameRoot, Label, Token, Progress, Dependencies, Description);
        internal static string CaptureInstanceWithProgress(ModMinecraft.McInstance Instance, string Label, CancellationToken Token, Action<double> Progress) =>
            Service.CaptureInstanceWithProgress(Instance, Label, Token, Progress);
        /// <summary>
        /// BeforeApply and CaptureBefore are optional callbacks forwarded unchanged; McRoot is
        /// passed separately from GameRoot.
        /// </summary>
        internal static string RestoreWithProgress(string VersionFolder, string GameRoot, string McRoot, string Id, CancellationToken Token,
            Action<double> Progress, Action<int> BeforeApply = null, Func<string> CaptureBefore = null) =>
            Service.RestoreWithProgress(VersionFolder, GameRoot, McRoot, Id, Token, Progress, BeforeApply, CaptureBefore);
        internal static List<Newtonsoft.Json.Linq.JObject> Points(string VersionFolder) => Service.Points(VersionFolder);
        internal static bool IsManualPoint(Newtonsoft.Json.Linq.JObject Point) => Service.IsManualPoint(Point);
        internal static void ApplyRetention(ModMinecraft.McInstance Instance, string NewestId, CancellationToken Token) => Service.ApplyRetention(Instance, NewestId, Token);
        /// <summary>
        /// The returned count is whatever the engine reports for this prune.
        /// </summary>
        internal static int PruneAutomatic(string VersionFolder, int Count, string NewestId, CancellationToken Token) => Service.PruneAutomatic(VersionFolder, Count, NewestId, Token);
        internal static void MarkHealthy(string VersionFolder, string Id, bool Healthy) => Service.MarkHealthy(VersionFolder, Id, Healthy);
        /// <summary>
        /// Non-progress counterpart of RestoreWithProgress with the same optional callbacks.
        /// </summary>
        internal static string Restore(string VersionFolder, string GameRoot, string McRoot, string Id, CancellationToken Token, Action<int> BeforeApply = null, Func<string> CaptureBefore = null) =>
            Service.Restore(VersionFolder, GameRoot, McRoot, Id, Token, BeforeApply, CaptureBefore);
        internal static void OpenFolder(string VersionFolder) => Service.OpenFolder(VersionFolder);

        /// <summary>
        /// Accepts any sequence of ids and returns the engine's string result.
        /// </summary>
        internal static string DeletePoints(string VersionFolder, IEnumerable<string> Ids) => Service.DeletePoints(VersionFolder, Ids);
    }
}
