// Replacement for the outside library PCLLF.MMCC.Core: the MMC-format instance support that ModJava.cs names.
using System.Threading;
using System.Threading.Tasks;
using PCLCS;

namespace PCLLF.MMCC.Core;

public enum MmcRetiredHeuristicKind { Variable, Java }

/// <summary>Which launcher heuristics an MMC-format instance retires.</summary>
public class MmcLaunchAuthorityResult
{
    /// <summary>The retired (component uid, heuristic) pairs.</summary>
    public HashSet<(string, MmcRetiredHeuristicKind)> Retired { get; } = [];

    public bool Retires(string componentUid, MmcRetiredHeuristicKind kind) => Retired.Contains((componentUid, kind));
}

internal static class MmcJavaDiscovery
{
    /// <summary>Finds the Java an MMC-format instance asks for: JavaPath in the instance.cfg beside its .minecraft folder, when OverrideJavaLocation is on.</summary>
    public static bool TrySelect(PCL.ModMinecraft.McInstance instance, CancellationToken c, ProgressProvider? p, out Java selected)
    {
        var config = System.IO.Path.Combine(instance.PathMinecraft, "..", "instance.cfg");
        var lines = File.Exists(config) ? File.ReadAllLines(config) : [];
        string Value(string key) => lines.FirstOrDefault(l => l.StartsWith(key + "="))?[(key.Length + 1)..].Trim() ?? "";
        var path = Value("JavaPath").Replace("javaw.exe", "java.exe");
        selected = Value("OverrideJavaLocation") == "true" && path != "" ? JavaUtils.Read(path)! : null!;
        return selected is not null;
    }
}

/// <summary>Maintenance leases over runtime folders, kept as lock files in the store folder.</summary>
public class MmcJavaPinStore
{
    private readonly string storePath;

    public MmcJavaPinStore(string storePath) => this.storePath = storePath;

    private static string LeaseOf(string store, string targetDir) => System.IO.Path.Combine(store, System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(targetDir)) + ".lock");

    /// <summary>Takes the folder's lease, waiting up to the timeout while another maintainer holds it; disposing releases it.</summary>
    public IDisposable EnterMaintenance(string targetDir, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(storePath);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                return new FileStream(LeaseOf(storePath, targetDir), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Task.Delay(50, cancellationToken).Wait(cancellationToken);
            }
        }
    }

    /// <summary>Throws if the folder is no longer under maintenance or is a link (unsafe to write through).</summary>
    public static void ValidateMaintenanceTarget(string targetDir)
    {
        var store = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.TrimEndingDirectorySeparator(targetDir))!, ".pcllf-mmc-pins");
        if (!File.Exists(LeaseOf(store, targetDir)))
            throw new IOException("运行时组件目录已不在维护中：" + targetDir);
        if (Directory.Exists(targetDir) && new DirectoryInfo(targetDir).LinkTarget is not null)
            throw new IOException("运行时组件目录是链接，无法安全写入：" + targetDir);
    }
}

internal static class MmcDownloads
{
    /// <summary>Completes when the loader and its file threads have stopped.</summary>
    public static async Task DrainAsync(PCL.ModNet.LoaderDownload loader)
    {
        while (loader.Worker is { IsAlive: true }) await Task.Delay(10).ConfigureAwait(false);
    }
}
