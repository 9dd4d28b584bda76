using System.IO.Compression;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// 整合包更新引擎的宿主：由调用方提供数据类型的工厂、文件写入、网络与下载。
/// </summary>
internal sealed class PackUpdateHost<TFile, TPackage, TChange, TPlan, TNetFile>
{
    public Func<TFile> CreateFile;
    public Func<TPackage> CreatePackage;
    public Func<TChange> CreateChange;
    public Func<TPlan> CreatePlan;
    public Action<string, string> EnsureWithin;
    public Action<string, byte[]> AtomicWrite;
    public Func<string, HttpMethod, string, JToken> Request;
    public Func<JObject, ResourceTypes, object> ParseVersion;
    public Func<string[], string, string, TNetFile> CreateDownload;
    public Action<List<TNetFile>, CancellationToken> Download;
    public Func<string> TempFolder;
    public Func<string, string> InstanceGameRoot;
    public Action<Exception, string> Warn;
}

/// <summary>
/// 整合包更新：读取压缩包、制定计划、下载、以日志事务应用、崩溃恢复。
/// </summary>
internal sealed class PackUpdateEngine<TFile, TPackage, TChange, TPlan, TNetFile>
    where TFile : PackUpdateFileData
    where TPackage : PackUpdatePackageData<TFile>
    where TChange : PackUpdateChangeData<TFile>
    where TPlan : PackUpdatePlanData<TPackage, TChange>
{
    private readonly PackUpdateHost<TFile, TPackage, TChange, TPlan, TNetFile> Host;

    public PackUpdateEngine(PackUpdateHost<TFile, TPackage, TChange, TPlan, TNetFile> host) => Host = host;

    public static string RelativePath(string value) => throw new NotImplementedException();
    public static string Digest(string file, string algorithm, CancellationToken token) => throw new NotImplementedException();
    public static bool Matches(string file, string expected, CancellationToken token) => throw new NotImplementedException();
    public static string ValidHash(string algorithm, string value) => throw new NotImplementedException();
    public static bool IsPrivate(string relative) => throw new NotImplementedException();
    public static bool IsPersonal(string relative) => throw new NotImplementedException();

    public static JObject JsonEntry(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open());
        return JObject.Parse(reader.ReadToEnd());
    }

    public static JObject Manifest(TPackage package, JObject source) => throw new NotImplementedException();
    public static HashSet<string> ModIds(string file) => throw new NotImplementedException();
    public static void ReplaceFrom(string source, string destination) => File.Move(source, destination, true);

    public string Target(string root, string relative)
    {
        var path = Path.GetFullPath(Path.Combine(root, RelativePath(relative)));
        Host.EnsureWithin(root, path);
        return path;
    }

    public bool PersonalAreaExists(string root, string relative) => throw new NotImplementedException();
    public TPackage ReadPackage(string archivePath, string stage, CancellationToken token, Func<string, HttpMethod, string, JToken> request) => throw new NotImplementedException();
    public void AddFile(TPackage package, TFile file) => throw new NotImplementedException();
    public JObject ReadManifest(string versionFolder) => throw new NotImplementedException();
    public JObject Detect(string versionFolder) => throw new NotImplementedException();
    public TPlan Plan(string root, JObject baseline, TPackage package, CancellationToken token) => throw new NotImplementedException();
    public void DownloadChanges(TPlan plan, string stage, CancellationToken token, Action<List<TNetFile>, CancellationToken> download) => throw new NotImplementedException();
    public void PreserveModCollisions(TPlan plan, CancellationToken token) => throw new NotImplementedException();
    public string Commit(TPlan plan, string versionFolder, CancellationToken token, Dictionary<string, string> extraFiles, Action<int> beforeApply) => throw new NotImplementedException();

    public string ApplyTransaction(string gameRoot, string versionFolder, List<Tuple<string, string, string>> operations, CancellationToken token, Action<int> beforeApply, string box) =>
        ApplyTransactionWithProgress(gameRoot, versionFolder, operations, token, null, beforeApply, box);

    public string ApplyTransactionWithProgress(string gameRoot, string versionFolder, List<Tuple<string, string, string>> operations, CancellationToken token, Action<double> progress, Action<int> beforeApply, string box) => throw new NotImplementedException();
    public List<string> Pending(string versionFolder) => throw new NotImplementedException();
    public void Recover(string versionFolder, string gameRoot) => throw new NotImplementedException();
    public void RecordInstalled(string archivePath, string versionFolder, JObject source) => throw new NotImplementedException();

    /// <summary>预览前记下计划的选择与磁盘状态，供 ReviewPreview 比对。</summary>
    public object SnapshotForPreview(TPlan plan) => throw new NotImplementedException();
    /// <summary>检查用户在预览中的选择；返回警告文本，无问题时为 null。</summary>
    public string ReviewPreview(TPlan plan, object snapshot) => throw new NotImplementedException();
}

internal sealed class PackUpdateDownloadHost<TNetFile, TLoader, TProgress>
{
    public Func<string, List<TNetFile>, TLoader> CreateLoader;
    public Func<TLoader, object> LockState;
    public Action<TLoader> Cancel;
    public Action<TLoader> Start;
    public Action<TLoader, CancellationToken, TProgress, bool> Wait;
    public Action<TProgress, double> SetProgress;
}

/// <summary>
/// 通过下载加载器运行一批文件下载，可取消并汇报进度。
/// </summary>
internal sealed class PackUpdateDownloads<TNetFile, TLoader, TProgress>
{
    private readonly PackUpdateDownloadHost<TNetFile, TLoader, TProgress> Host;

    public PackUpdateDownloads(PackUpdateDownloadHost<TNetFile, TLoader, TProgress> host) => Host = host;

    public void Run(List<TNetFile> files, CancellationToken token, TProgress progress) => throw new NotImplementedException();
}
