/*
 * Wraps the music service's web API as form POSTs that all go through PostAsync and come back as
 * JSON. The search, URL and lyric calls pass the reply through Ok, which throws on any code other
 * than 200; the two QR login calls read the reply directly. CookieString is the shared login
 * state: PostAsync sends it with each request and LoggedIn inspects it. QR login calls
 * CreateQrCodeAsync once, then CheckQrCodeAsync repeatedly with the same key. When the state code
 * is 803, its Cookie joins the returned name=value pairs in Cookie header form. BaseAddress roots
 * every request path and is also sent as the Referer.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PCL.Music;

/// <summary>扫码登录用的二维码：Url 是编进二维码的文本。</summary>
internal sealed record NeteaseQrCode(string Key, string Url);

/// <summary>800 过期，801 等待扫码，802 待确认，803 成功（带 Cookie）。</summary>
internal sealed record NeteaseQrState(int Code, string? Cookie);

/// <summary>网易云音乐的 HTTP 客户端。</summary>
internal sealed class NeteaseMusicClient(HttpClient http)
{
    private readonly HttpClient Http = http;

    /// <summary>每个请求都带上的 Cookie 头；空串表示未登录。</summary>
    internal string CookieString { get; set; } = "";

    /// <summary>服务地址，各接口都在它下面的 api/ 路径。</summary>
    internal Uri BaseAddress { get; set; } = new("https://music.163.com/");

    /// <summary>
    /// Decided only from the stored cookie text, with no request made, so it says nothing about
    /// whether the service still accepts the session.
    /// </summary>
    internal bool LoggedIn => MusicSession.HasSessionCookie(CookieString, WebMusicSite.Netease);

    internal async Task<IReadOnlyList<MusicTrack>> SearchAsync(string keyword, int limit, CancellationToken token)
    {
        // Only the first page is fetched (offset 0), holding up to limit results; the number is
        // sent as text because every form field is a string.
        var json = Ok(await PostAsync("api/cloudsearch/pc", new() { ["s"] = keyword, ["type"] = "1", ["limit"] = limit.ToString(), ["offset"] = "0" }, token));
        var tracks = new List<MusicTrack>();
        // A reply without result.songs gives an empty list rather than an error. The id is cast as
        // non-null while other fields fall back to empty text or 0. Artists join with " / ", so
        // artists A and B give "A / B". The last flag is true only for fee 1 or 4, and a missing
        // fee gives false.
        foreach (var song in json["result"]?["songs"] ?? new JArray())
            tracks.Add(new MusicTrack("netease", (string)song["id"]!, (string?)song["name"] ?? "",
                string.Join(" / ", (song["ar"] ?? new JArray()).Select(a => (string?)a["name"])), (string?)song["al"]?["name"] ?? "",
                (long?)song["dt"] ?? 0, (string?)song["al"]?["picUrl"] ?? "", (int?)song["fee"] is 1 or 4));
        return tracks;
    }

    internal async Task<SongSource> GetUrlAsync(MusicTrack track, string level, CancellationToken token)
    {
        // The ids field is a one-element JSON array built from the track id, so id 123 is sent as
        // [123]; level is passed through unchanged.
        var json = Ok(await PostAsync("api/song/enhance/player/url/v1", new() { ["ids"] = $"[{track.Id}]", ["level"] = level, ["encodeType"] = "mp3" }, token));
        // Only the first data entry is read, matching the single id sent.
        var url = (string?)json["data"]?[0]?["url"];
        // VIP songs without a signed-in VIP account, and songs without copyright, come back without a URL.
        if (string.IsNullOrEmpty(url)) return new SongSource("", track.Vip ? $"《{track.Name}》需要 VIP 才能播放" : $"《{track.Name}》暂时无法播放");
        // A playable result carries a null message; an unplayable one carries an empty URL and the
        // message instead.
        return new SongSource(url, null);
    }

    internal async Task<LyricDocument> GetLyricAsync(MusicTrack track, CancellationToken token)
    {
        var json = Ok(await PostAsync("api/song/lyric/v1", new() { ["id"] = track.Id, ["lv"] = "-1", ["tv"] = "-1", ["yv"] = "-1" }, token));
        // Missing lrc or tlyric texts become empty strings, so the parsers and LyricDocument never
        // receive null for them.
        string lrc = (string?)json["lrc"]?["lyric"] ?? "", translated = (string?)json["tlyric"]?["lyric"] ?? "";
        // The word-timed YRC is preferred; without it the line-timed LRC is used.
        var lines = LyricParser.ParseYrc((string?)json["yrc"]?["lyric"], translated);
        // The translation goes to whichever parser runs, and the raw LRC text is kept in the
        // document even when YRC lines are used.
        return new LyricDocument(lrc, translated, lines.Count > 0 ? lines : LyricParser.Parse(lrc, translated));
    }

    /// <summary>Null when the service gives no key.</summary>
    internal async Task<NeteaseQrCode?> CreateQrCodeAsync(CancellationToken token)
    {
        // This call skips Ok, so a failing reply simply lacks unikey and the method returns null
        // instead of throwing.
        var key = (string?)(await PostAsync("api/login/qrcode/unikey", new() { ["type"] = "1" }, token))["unikey"];
        // The phone opens this address after scanning, so it always names the real site.
        return string.IsNullOrEmpty(key) ? null : new NeteaseQrCode(key, "https://music.163.com/login?codekey=" + key);
    }

    internal async Task<NeteaseQrState> CheckQrCodeAsync(NeteaseQrCode qr, CancellationToken token)
    {
        var cookies = new List<string>();
        // Ok is skipped because codes 800 to 803 are results rather than errors; a reply without a
        // code yields 0. The cookies list makes PostAsync collect this reply's Set-Cookie headers.
        var code = (int?)(await PostAsync("api/login/qrcode/client/login", new() { ["key"] = qr.Key, ["type"] = "1" }, token, cookies))["code"] ?? 0;
        // On 803 the login arrives as Set-Cookie headers; each gives its leading name=value.
        return new NeteaseQrState(code, code == 803 ? string.Join("; ", cookies.Select(c => c.Split(';')[0].Trim())) : null);
    }

    /// <summary>以表单 POST 调用一个接口，带上登录 Cookie；Set-Cookie 头收进 cookies。</summary>
    private async Task<JObject> PostAsync(string path, Dictionary<string, string> form, CancellationToken token, List<string>? cookies = null)
    {
        // The path is resolved against BaseAddress; a path starting with a slash would replace the
        // base's own path part.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseAddress, path)) { Content = new FormUrlEncodedContent(form) };
        request.Headers.Referrer = BaseAddress;
        // When logged out no Cookie header is added at all, rather than an empty one.
        if (CookieString.Length > 0) request.Headers.TryAddWithoutValidation("Cookie", CookieString);
        using var response = await Http.SendAsync(request, token);
        // A non-success HTTP status throws HttpRequestException before any cookies are collected
        // or JSON is read.
        response.EnsureSuccessStatusCode();
        // Headers are appended to the caller's list, not swapped in for it.
        if (cookies != null && response.Headers.TryGetValues("Set-Cookie", out var set)) cookies.AddRange(set);
        // A body that is not a JSON object makes JObject.Parse throw.
        return JObject.Parse(await response.Content.ReadAsStringAsync(token));
    }

    /// <summary>code 不是 200 时抛出带服务端说明的错误。</summary>
    private static JObject Ok(JObject json) => (int?)json["code"] == 200 ? json :
        throw new InvalidOperationException($"网易云音乐返回错误 {json["code"]}：{json["message"] ?? json["msg"]}");
}
