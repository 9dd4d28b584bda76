using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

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

    internal bool LoggedIn => MusicSession.HasSessionCookie(CookieString, WebMusicSite.Netease);

    internal Task<IReadOnlyList<MusicTrack>> SearchAsync(string keyword, int limit, CancellationToken token) =>
        throw new NotImplementedException();

    internal Task<SongSource> GetUrlAsync(MusicTrack track, string level, CancellationToken token) =>
        throw new NotImplementedException();

    internal Task<LyricDocument> GetLyricAsync(MusicTrack track, CancellationToken token) =>
        throw new NotImplementedException();

    /// <summary>Null when the service gives no key.</summary>
    internal Task<NeteaseQrCode?> CreateQrCodeAsync(CancellationToken token) => throw new NotImplementedException();

    internal Task<NeteaseQrState> CheckQrCodeAsync(NeteaseQrCode qr, CancellationToken token) =>
        throw new NotImplementedException();
}
