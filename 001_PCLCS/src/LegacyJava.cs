using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeloongCore;
using Newtonsoft.Json.Linq;

namespace PCLCS
{
    /// <summary>
    /// Java list, requirement and download service. The host binds it to the launcher.
    /// </summary>
    internal sealed class LegacyJavaService<TI>
    {
        private readonly LegacyJavaHost<TI> host;

        public LegacyJavaService(LegacyJavaHost<TI> host) => this.host = host;

        public void JavaInit() => throw new NotImplementedException();
        public void ManuallyImportJava() => throw new NotImplementedException();
        public void ManuallyRemoveJava(Java entry) => throw new NotImplementedException();
        public void ManuallySearchJava(CancellationToken cancellationToken) => throw new NotImplementedException();
        public (ValueRange<Version> Range, string Text) GetJavaRequirement(TI instance) => throw new NotImplementedException();

        public (ValueRange<Version> Range, string Text) GetManagedJavaRequirement(TI instance,
            bool minecraftVariableRetired, bool forgeJavaRetired, bool nideLogin) => throw new NotImplementedException();

        /// <summary>Null when nothing fits and nothing could be fixed.</summary>
        public Java? SelectOrDownloadJava(OneOf<ValueRange<Version>, TI> target, bool tryFixOrHint,
            CancellationToken c, ProgressProvider? p) => throw new NotImplementedException();
    }

    internal sealed class LegacyJavaHost<TI>
    {
        public Func<string, TI?, string> ReadString { get; init; } = null!;
        public Func<string, TI?, int> ReadInteger { get; init; } = null!;
        public Action<string, int, TI?> WriteInteger { get; init; } = null!;
        /// <summary>The instance setup file.</summary>
        public Func<TI, string> Config { get; init; } = null!;
        public Func<TI, McVersion> Version { get; init; } = null!;
        public Func<TI, string> VersionPath { get; init; } = null!;
        public Func<TI, string> InstanceName { get; init; } = null!;
        public Func<TI, string> VersionDisplayName { get; init; } = null!;
        public Func<TI, DateTime> ReleaseTime { get; init; } = null!;
        public Func<TI, JObject> JsonObject { get; init; } = null!;
        public Func<TI, JObject?> JsonVersion { get; init; } = null!;
        public Func<bool> IsNideLogin { get; init; } = null!;
        public Func<RedoableWorker> RefreshWorker { get; init; } = null!;
        public Action UpdateJavaLists { get; init; } = null!;
        public Func<string?> SelectJavaExecutable { get; init; } = null!;
        public Action<string, LegacyJavaHintKind> Hint { get; init; } = null!;
        public Action ReloadCurrentJava { get; init; } = null!;
        public Action<Action> RunInThread { get; init; } = null!;
        public Action<TI> SwitchToInstanceSetup { get; init; } = null!;
        /// <summary>Caption, title, warning, force wait; returns the chosen button.</summary>
        public Func<string, string, bool, bool, int> Message { get; init; } = null!;
        public Action DisableJavaSettings { get; init; } = null!;
        public Action RestoreJavaSettings { get; init; } = null!;
        /// <summary>Official and mirror URLs, ordered by the download source setting.</summary>
        public Func<IEnumerable<string>, IEnumerable<string>?, IEnumerable<string>> VersionListOrder { get; init; } = null!;
        public Func<IEnumerable<string>, IEnumerable<string>?, IEnumerable<string>> SourceOrder { get; init; } = null!;
        /// <summary>The response of the first URL that answers.</summary>
        public Func<IEnumerable<string>, string> RequestJson { get; init; } = null!;
        public Func<LegacyJavaDownloadPlan, LegacyJavaDownloadOperation> CreateDownload { get; init; } = null!;
    }

    internal enum LegacyJavaHintKind { Info, Success, Warning }

    /// <summary>One runtime component to download into BaseDirectory.</summary>
    internal class LegacyJavaDownloadPlan
    {
        public string BaseDirectory { get; set; } = "";
        public List<LegacyJavaDownloadFile> Files { get; set; } = [];

        /// <summary>Marks the component as partly downloaded, so it is fetched again later.</summary>
        public void Incomplete() => throw new NotImplementedException();
    }

    internal class LegacyJavaDownloadFile
    {
        public string[] Sources { get; set; } = [];
        public string Destination { get; set; } = "";
        public long ActualSize { get; set; }
        public string Hash { get; set; } = "";
    }

    internal class LegacyJavaDownloadOperation
    {
        /// <summary>Blocks until the download is done; throws on failure or cancel.</summary>
        public Action<CancellationToken, ProgressProvider?> Wait { get; set; } = null!;
        public Func<Task> Cancel { get; set; } = null!;
    }

    internal static class JavaUtils
    {
        /// <summary>Rescans every Java and writes the checked list to Configs.JavaList.</summary>
        public static Task RefreshListAsync(CancellationToken cancellationToken, ProgressProvider? p) => throw new NotImplementedException();
    }

    public enum MmcRetiredHeuristicKind { Variable, Java }

    /// <summary>Which launcher heuristics an MMC-format instance retires.</summary>
    public class MmcLaunchAuthorityResult
    {
        public bool Retires(string componentUid, MmcRetiredHeuristicKind kind) => throw new NotImplementedException();
    }

    internal static class MmcJavaDiscovery
    {
        /// <summary>Finds the Java an MMC-format instance asks for.</summary>
        public static bool TrySelect<TI>(TI instance, CancellationToken c, ProgressProvider? p, out Java selected) => throw new NotImplementedException();
    }

    /// <summary>Pins of runtime folders in use, and maintenance leases over them.</summary>
    public class MmcJavaPinStore
    {
        private readonly string storePath;

        public MmcJavaPinStore(string storePath) => this.storePath = storePath;

        public IDisposable EnterMaintenance(string targetDir, TimeSpan timeout, CancellationToken cancellationToken) => throw new NotImplementedException();

        /// <summary>Throws if the folder is pinned, unsafe or no longer under maintenance.</summary>
        public static void ValidateMaintenanceTarget(string targetDir) => throw new NotImplementedException();
    }

    internal static class MmcDownloads
    {
        /// <summary>Completes when the loader and its file threads have stopped.</summary>
        public static Task DrainAsync(PCL.ModNet.LoaderDownload loader) => throw new NotImplementedException();
    }
}
