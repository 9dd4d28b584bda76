/*
 * Connects the local mod dependency inspection to online lookups through one shared pipeline,
 * typed with this project's inspection and online types, and forwards every public call to it. The
 * pipeline is built once with a shared lookup cache, the DefaultRequest function below and the
 * transport's archive reader, so every inspection reuses the same cache. Outgoing requests go
 * through the transport, which signs headers and turns failures into HttpFailure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCLCS;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Windows;
using static PCL.ModDependencyInspector;

namespace PCL;

internal sealed class ModDependencyOnline
{
    private ModDependencyOnline()
    {
    }
    /// <summary>
    /// One cache instance for the whole process, shared by every call that goes through Pipeline.
    /// </summary>
    private static readonly LookupCache SharedCache = new();
    /// <summary>
    /// Static field initializers run in textual order, so SharedCache is already set when this
    /// pipeline is constructed; declaring it below this field would pass null.
    /// </summary>
    private static readonly ModDependencyOnlinePipeline<InspectionContext, ModInfo, Dependency,
        DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
        OnlineDependency, OnlineFileInfo, LookupOptions, LookupCache> Pipeline =
            new(SharedCache, DefaultRequest, ModDependencyTransport.ReadArchive);

    internal class LookupOptions :
        ModDependencyLookupOptions<LookupCache>
    {
        public LookupOptions()
        {
        }
    }

    internal class LookupCache : ModDependencyLookupCache
    {
        public LookupCache()
        {
        }
    }

    private class HttpFailure : ModDependencyHttpFailure
    {
        public HttpFailure(int Code, int RetrySeconds)
            : base(Code, RetrySeconds) { }
    }

    internal static InspectionReport InspectWithOnline(string ModsFolder,
        InspectionContext Context = null, CancellationToken Token = default,
        LookupOptions Options = null)
    {
        return Pipeline.InspectWithOnline(ModsFolder, Context, Token, Options);
    }

    internal static InspectionReport Enrich(InspectionReport Report, string ModsFolder,
        CancellationToken Token = default, LookupOptions Options = null)
    {
        return Pipeline.Enrich(Report, ModsFolder, Token, Options);
    }

    internal static string SearchQuery(string FullPath)
    {
        // Static members of the generic pipeline are reached through the full closed type, with
        // the same type arguments as Pipeline.
        return ModDependencyOnlinePipeline<InspectionContext, ModInfo, Dependency,
            DependencyEdge, InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo,
            OnlineDependency, OnlineFileInfo, LookupOptions, LookupCache>.SearchQuery(FullPath);
    }

    internal static bool IsAllowedApi(string Url)
    {
        return ModDependencyTransport.IsAllowedApi(Url);
    }

    internal static Newtonsoft.Json.Linq.JToken DefaultRequest(string Url, HttpMethod Method,
        string Body, CancellationToken Token)
    {
        // Supplies the signing step and a factory that turns a status code and a retry delay in
        // seconds into an HttpFailure, while the transport sends the request itself.
        return ModDependencyTransport.DefaultRequest(Url, Method, Body, Token,
            SignRequest, (C, S) => new HttpFailure(C, S));
    }

    private static void SignRequest(string Url, HttpRequestMessage Request)
    {
        // The signer takes its request by ref, so a local copy is passed; any replacement it
        // assigns is not carried back to the caller's Request.
        var SignedRequest = Request;
        ModSecret.SecretHeadersSign(Url, ref SignedRequest, false, true);
    }

    internal static void ResetIndexLookups()
    {
        Pipeline.ResetIndexLookups();
    }

    internal static InspectionReport RebuildWithOnline(string ModsFolder,
        InspectionContext Context, CancellationToken Token = default, LookupOptions Options = null)
    {
        return Pipeline.RebuildWithOnline(ModsFolder, Context, Token, Options);
    }

    private static void MapRelations(InspectionReport Report)
    {
        ModDependencyOnlinePipeline<InspectionContext, ModInfo, Dependency, DependencyEdge,
            InspectionIssue, RemovalImpact, InspectionReport, OnlineProjectInfo, OnlineDependency,
            OnlineFileInfo, LookupOptions, LookupCache>.MapRelations(Report);
    }
}
