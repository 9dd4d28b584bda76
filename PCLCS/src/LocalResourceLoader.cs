/*
 * Lists a folder's mod files and then adds online data in two stages. LoadFiles builds the local
 * list and hands it, with a cache object, to StartOnline. LoadOnline looks each file's SHA-1 up on
 * Modrinth, fills in version and project data, and saves the cache. Local entries are reused while
 * a file's size and write time stay the same, so data set on them carries over between loads. Host
 * delegates supply object creation, HTTP requests, logging and UI refreshes, and the task's cancel
 * checks stop work before results are published.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>The checked mods folder, its dependency report and its mod ids per archive.</summary>
internal class LocalResourceCompatibilityContext
{
    public string Folder = "";
    public Func<string, CancellationToken, object> Inspect;
    /// <summary>
    /// Maps full archive paths to mod ids. LoadFiles looks each file up by its full path.
    /// </summary>
    public Func<string, CancellationToken, Dictionary<string, string[]>> ReadIds;
}

/// <summary>A local mod file: its path, mod ids, and what the platforms know of it.</summary>
internal class LocalResourceFileData<TProject, TVersion>
{
    public string Path { get; protected set; } = "";
    public string[] ModIds = [];
    public TProject? Project;
    /// <summary>LatestVersion: a newer version for the instance, when there is one.</summary>
    public TVersion? CurrentVersion, LatestVersion;
}

internal class LocalResourceFileTask<TLocal>
{
    public Func<CancellationToken> CreateCancellationToken;
    public Func<string> Input;
    public Func<bool> IsCanceled;
    public Action<List<TLocal>> SetOutput;
}

internal class LocalResourceOnlineTask<TLocal>
{
    public Func<(List<TLocal> Mods, JObject Cache, McVersion? Target)> Input;
    public Func<bool> IsCanceled;
    /// <summary>
    /// Called with the thread that began the lookup.
    /// </summary>
    public Func<Thread, bool> IsCanceledWithThread;
}

internal class LocalResourceLoaderHost<TLocal, TProject, TVersion>
{
    public Func<LocalResourceCompatibilityContext?> ReadCompatibility;
    public Func<string, TLocal> CreateLocal;
    public Func<JObject, TProject> CreateProject;
    public Func<JObject, ResourceTypes, TVersion> ReadVersion;
    public Func<Dictionary<string, TProject>> ProjectCache;
    public Func<string, HttpMethod, string, string, JToken> Request;
    public Func<Action, string, Thread> StartThread;
    public Func<string> TempPath;
    public Func<bool> DebugMode, IsUpdateFilter;
    public Func<int> CacheVersion;
    public Func<McVersion?> CurrentVersion;
    public Func<string, bool> IsUpdatingFolder;
    public Action<bool> SetShowProgress;
    public Action<string> SetLoadText, Info, Warning, WarnQuiet, Trace;
    public Action ReloadFolder, RefreshUi, RefreshBars;
    public Action<List<TLocal>, JObject, McVersion?> StartOnline;
    public Action<Exception, string> Warn;
}

/// <summary>Lists the local mod files of a folder, then fetches their online information.</summary>
internal sealed class LocalResourceLoaderEngine<TLocal, TProject, TVersion>(LocalResourceLoaderHost<TLocal, TProject, TVersion> Host)
    where TLocal : LocalResourceFileData<TProject, TVersion>
{
    /// <summary>
    /// Shared by all loads and guarded by a lock on itself. Each path maps to its size, UTC write
    /// time and the entry built for it.
    /// </summary>
    private readonly InstanceResourceScanCache<TLocal> Files = new();

    /// <summary>
    /// The cache lives under the host's temp path and is shared by every folder.
    /// </summary>
    private string CacheFile => Path.Combine(Host.TempPath(), "Cache", "LocalResource.json");

    public void LoadFiles(LocalResourceFileTask<TLocal> Task)
    {
        var Folder = Task.Input();
        var Token = Task.CreateCancellationToken();
        Host.SetLoadText("正在读取模组列表");
        Host.SetShowProgress(true);
        var Result = new List<TLocal>();
        // A missing folder only produces a warning; the empty list still goes through the output
        // steps below.
        if (!Directory.Exists(Folder)) Host.Warning($"模组文件夹不存在：{Folder}");
        else foreach (var Name in Directory.GetFiles(Folder).Where(Name => InstanceResourceFileRules.AcceptFile(0, Path.GetFileName(Name))))
        {
            // Cancelling returns without publishing output or hiding the progress.
            if (Task.IsCanceled()) return;
            var Info = new FileInfo(Name);
            lock (Files)
            {
                // An entry is rebuilt when the path is new or its size or UTC write time has
                // changed. Otherwise the same object is reused.
                if (!Files.Entries.TryGetValue(Name, out var Known) || Known.Size != Info.Length || Known.LastWriteTime != Info.LastWriteTimeUtc)
                    Files.Entries[Name] = Known = (Info.Length, Info.LastWriteTimeUtc, Host.CreateLocal(Name));
                Result.Add(Known.Entry);
            }
        }
        if (Host.DebugMode()) Host.Trace($"[Mod] 在 {Folder} 中找到 {Result.Count} 个模组文件");
        // The mod ids come from the dependency inspection of the instance's mods folder.
        var Compatibility = Host.ReadCompatibility();
        // Ids are read only when the compatibility context is for this same folder, compared as
        // full paths ignoring case. Files missing from the result get an empty id list.
        if (Compatibility != null && Path.GetFullPath(Compatibility.Folder).Equals(Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase))
            try
            {
                // OperationCanceledException escapes. Other failures are warned about and leave
                // ModIds as they were.
                var Ids = Compatibility.ReadIds(Folder, Token);
                foreach (var Local in Result) Local.ModIds = Ids.GetValueOrDefault(Path.GetFullPath(Local.Path), []);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Host.Warn(ex, "检查模组的兼容性失败"); }
        if (Task.IsCanceled()) return;
        // Output is sorted by file name, ignoring case.
        Task.SetOutput(Result.OrderBy(Local => Path.GetFileName(Local.Path), StringComparer.OrdinalIgnoreCase).ToList());
        Host.SetShowProgress(false);
        Host.ReloadFolder();
        // No online lookup while the folder's mods are being updated.
        if (Result.Count == 0 || Host.IsUpdatingFolder(Folder)) return;
        JObject Cache = [];
        try
        {
            // A missing cache starts empty. An unreadable one also starts empty, with a quiet
            // warning.
            if (File.Exists(CacheFile)) Cache = JObject.Parse(File.ReadAllText(CacheFile));
        }
        catch (Exception ex) { Host.WarnQuiet($"读取模组缓存失败：{ex.Message}"); }
        // A cache without a version, or with one other than CacheVersion, is replaced by a fresh
        // object stamped with the current version.
        if ((int?)Cache["version"] != Host.CacheVersion()) Cache = new() { ["version"] = Host.CacheVersion() };
        Host.StartOnline(Result, Cache, Host.CurrentVersion());
    }

    /// <summary>Looks the mods up on Modrinth by SHA-1; the cache keeps each file's version and project for offline use.</summary>
    public void LoadOnline(LocalResourceOnlineTask<TLocal> Task)
    {
        var (Mods, Cache, Target) = Task.Input();
        // Captured so the cancel checks are tied to the thread doing this lookup.
        var Worker = Thread.CurrentThread;
        // Per-hash entries live under "files". Assigning the object back attaches a newly created
        // one to the cache.
        var Known = Cache["files"] as JObject ?? [];
        Cache["files"] = Known;
        // Each file is read in full and hashed to lowercase hex SHA-1. Identical files share a
        // hash, and Distinct below sends each hash only once.
        var Hashes = Mods.ToDictionary(Local => Local, Local => Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(Local.Path))));
        // Loaders set on the target become lowercase names, so Fabric gives "fabric". With no
        // target or no loaders the filter is null, and a missing target sends an empty game
        // version.
        var Loaders = Enum.GetValues<ModLoaders>().Where(Loader => Loader != ModLoaders.None && Target?.ModLoaders.HasFlag(Loader) == true)
            .Select(Loader => Loader.ToString().ToLowerInvariant()).ToList();
        Dictionary<string, (JObject Current, JObject? Latest, JObject? Project)> Found = [];
        try
        {
            // A failed lookup is warned about and leaves Found empty, so mods fall back to cached
            // entries only.
            Found = ResourcePlatformLookup.Modrinth(Hashes.Values.Distinct().ToList(), Loaders.Count > 0 ? Loaders : null,
                Target?.VanillaName ?? "", (Url, Method, Body) => Host.Request(Url, Method, Body, Body == null ? null : "application/json"));
        }
        catch (Exception ex) { Host.Warn(ex, "获取模组的在线信息失败"); }
        if (Task.IsCanceledWithThread(Worker)) return;
        // Fresh results overwrite the cached entry for their hash. Hashes not found keep their
        // earlier entry.
        foreach (var (Hash, Match) in Found)
            Known[Hash] = new JObject { ["version"] = Match.Current, ["project"] = Match.Project };
        foreach (var Local in Mods)
        {
            // Mods with no cached version entry are skipped and keep whatever values they already
            // had.
            if (Known[Hashes[Local]] is not JObject Entry || Entry["version"] is not JObject Version) continue;
            Local.CurrentVersion = Host.ReadVersion(Version, ResourceTypes.Mod);
            if (Entry["project"] is JObject Project)
                Local.Project = Host.ProjectCache().GetValueOrDefault(ResourceProjectKey.Get(ResourcePlatforms.Modrinth, Version["project_id"]?.ToString() ?? "")) ?? Host.CreateProject(Project);
            // LatestVersion comes only from this run's results, never from the cache. It is set
            // only when its id differs from the current version's; otherwise it is reset to
            // default.
            Local.LatestVersion = Found.GetValueOrDefault(Hashes[Local]).Latest is JObject Latest && Latest["id"]?.ToString() != Version["id"]?.ToString()
                ? Host.ReadVersion(Latest, ResourceTypes.Mod) : default;
        }
        try
        {
            // Saving is attempted even when the lookup failed, and a failure here is only warned
            // about.
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            File.WriteAllText(CacheFile, Cache.ToString());
        }
        catch (Exception ex) { Host.Warn(ex, "保存模组缓存失败"); }
        Host.Info($"[Mod] 已获取 {Found.Count} 个模组的在线信息");
        // A cancel at this point skips only the UI refresh, because the cache is already saved.
        if (Task.IsCanceledWithThread(Worker)) return;
        // The update and duplicate filters depend on the online info.
        if (Host.IsUpdateFilter()) Host.RefreshUi();
        else Host.RefreshBars();
    }
}
