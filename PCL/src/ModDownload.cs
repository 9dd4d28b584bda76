/*
 * Orders download sources by the user's mirror preference and sends signed CurseForge requests
 * that return parsed JSON.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace PCL;

internal static class ModDownload
{
    /// <summary>0：镜像优先，1：官方优先，2：仅官方。</summary>
    private static IEnumerable<string> Order(int Setting, IEnumerable<string> Official, IEnumerable<string>? Mirror)
    {
        Mirror ??= [];
        // Example with Official [a,b] and Mirror [m,a]: setting 0 gives m,a,b; setting 2 gives
        // a,b; 1 or any other value gives a,b,m. Distinct keeps the first occurrence, and ToList
        // snapshots the result.
        return (Setting switch { 0 => Mirror.Concat(Official), 2 => Official, _ => Official.Concat(Mirror) }).Distinct().ToList();
    }

    internal static IEnumerable<string> DlSourceOrder(IEnumerable<string> Official, IEnumerable<string>? Mirror) =>
        Order(Settings.Get<int>("ToolDownloadSource"), Official, Mirror);

    internal static IEnumerable<string> DlVersionListOrder(IEnumerable<string> Official, IEnumerable<string>? Mirror) =>
        Order(Settings.Get<int>("ToolDownloadVersion"), Official, Mirror);

    internal static List<string> DlSourceModGet(string Url) => [Url];

    /// <summary>1.21 → 21，从新到旧。</summary>
    internal static IEnumerable<int> AllDrops => Enumerable.Range(0, 22).Reverse();

    /// <summary>CurseForge 的请求与 ModDependencyOnline 一样经 ModSecret 签名。</summary>
    internal static JToken DlModRequest(string Url, HttpMethod? Method = null, string? Content = null, string? ContentType = null)
    {
        // The empty request only collects headers. SecretHeadersSign fills them in, and they are
        // copied into a dictionary, with several values of one header joined by commas.
        var Signed = new HttpRequestMessage();
        ModSecret.SecretHeadersSign(Url, ref Signed, false, true);
        return JToken.Parse(ModNet.NetRequestByClient(Url, Method?.Method, Content, ContentType, "application/json",
            Headers: Signed.Headers.ToDictionary(Header => Header.Key, Header => string.Join(",", Header.Value))));
    }
}
