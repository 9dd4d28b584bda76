using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PCLCS;

/// <summary>
/// What the local list needs to mark dependency problems: the checked folder, its report and its mod ids per archive.
/// </summary>
internal class LocalResourceCompatibilityContext
{
    public string Folder { get; set; } = "";
    public Func<string, CancellationToken, object> Inspect { get; set; }
    public Func<string, CancellationToken, Dictionary<string, string[]>> ReadIds { get; set; }
}

internal class LocalResourceFileTask<TLocal>
{
    public Func<CancellationToken> CreateCancellationToken { get; set; }
    public Func<string> Input { get; set; }
    public Func<bool> IsCanceled { get; set; }
    public Action<List<TLocal>> SetOutput { get; set; }
}

internal class LocalResourceOnlineTask<TLocal>
{
    public Func<(List<TLocal> Mods, JObject Cache, McVersion? Target)> Input { get; set; }
    public Func<bool> IsCanceled { get; set; }
    public Func<Thread, bool> IsCanceledWithThread { get; set; }
}

internal class LocalResourceLoaderHost<TLocal, TProject, TVersion>
{
    public Func<LocalResourceCompatibilityContext?> ReadCompatibility { get; set; }
    public Func<string, TLocal> CreateLocal { get; set; }
    public Func<JObject, TProject> CreateProject { get; set; }
    public Func<JObject, ResourceTypes, TVersion> ReadVersion { get; set; }
    public Func<Dictionary<string, TProject>> ProjectCache { get; set; }
    public Func<string, HttpMethod, string, string, JToken> Request { get; set; }
    public Func<Action, string, Thread> StartThread { get; set; }
    public Func<string> TempPath { get; set; }
    public Func<bool> DebugMode { get; set; }
    public Func<int> CacheVersion { get; set; }
    public Func<McVersion?> CurrentVersion { get; set; }
    public Func<string, bool> IsUpdatingFolder { get; set; }
    public Action<bool> SetShowProgress { get; set; }
    public Action<string> SetLoadText { get; set; }
    public Action ReloadFolder { get; set; }
    public Action<List<TLocal>, JObject, McVersion?> StartOnline { get; set; }
    public Func<bool> IsUpdateFilter { get; set; }
    public Action RefreshUi { get; set; }
    public Action RefreshBars { get; set; }
    public Action<string> Info { get; set; }
    public Action<string> Warning { get; set; }
    public Action<string> WarnQuiet { get; set; }
    public Action<string> Trace { get; set; }
    public Action<Exception, string> Warn { get; set; }
}

/// <summary>
/// Lists the local mod files of a folder, then fetches their online information.
/// </summary>
internal sealed class LocalResourceLoaderEngine<TLocal, TProject, TVersion>
{
    private readonly LocalResourceLoaderHost<TLocal, TProject, TVersion> Host;

    public LocalResourceLoaderEngine(LocalResourceLoaderHost<TLocal, TProject, TVersion> Host) => this.Host = Host;

    public void LoadFiles(LocalResourceFileTask<TLocal> Task) => throw new NotImplementedException();

    public void LoadOnline(LocalResourceOnlineTask<TLocal> Task) => throw new NotImplementedException();
}
