// Stand-in for the QQ, Kugou and Qishui music services: WebSiteProvider keeps their web sign-in but does not
// search or play; only NetEase has a client (NeteaseMusicClient).
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace PCL.Music;

/// <summary>网页音乐平台；数值与供应商 Id 一一对应。</summary>
internal enum WebMusicSite { Netease, QQ, Kugou, Qishui }

/// <summary>一个音乐供应商：搜索、取播放地址、取歌词。</summary>
internal interface IMusicProvider
{
    /// <summary>Equals the provider's index in <see cref="MusicProviders.All"/>.</summary>
    int Id { get; }
    string DisplayName { get; }
    bool SignedIn { get; }
    Task<IReadOnlyList<MusicTrack>> SearchAsync(string keyword, int limit, CancellationToken token = default);
    Task<SongSource> GetPlayUrlAsync(MusicTrack track, CancellationToken token = default);
    Task<LyricDocument> GetLyricAsync(MusicTrack track, CancellationToken token = default);
}

/// <summary>播放地址；Url 为空时 Error 说明原因（VIP、无版权……）。</summary>
internal sealed record SongSource(string Url, string? Error);

/// <summary>已接入的供应商，按 Id 排列。</summary>
internal static class MusicProviders
{
    internal static IReadOnlyList<IMusicProvider> All { get; } = new IMusicProvider[]
    {
        new NeteaseProvider(), new WebSiteProvider(WebMusicSite.QQ), new WebSiteProvider(WebMusicSite.Kugou),
        new WebSiteProvider(WebMusicSite.Qishui)
    };

    /// <summary>Throws on an unknown id.</summary>
    internal static IMusicProvider For(int id) => All[id];
}

/// <summary>只接了网页登录的平台：能保存登录状态，但还不能在启动器里搜索和播放。</summary>
internal sealed class WebSiteProvider(WebMusicSite site) : IMusicProvider
{
    public int Id => (int)site;
    public string DisplayName => WebMusicSites.DisplayName(site);
    public bool SignedIn => MusicSession.HasCookie(site);

    public Task<IReadOnlyList<MusicTrack>> SearchAsync(string keyword, int limit, CancellationToken token = default) =>
        throw new NotSupportedException($"暂不支持在启动器里搜索{DisplayName}。");

    public Task<SongSource> GetPlayUrlAsync(MusicTrack track, CancellationToken token = default) =>
        Task.FromResult(new SongSource("", $"暂不支持播放{DisplayName}的歌曲。"));

    public Task<LyricDocument> GetLyricAsync(MusicTrack track, CancellationToken token = default) =>
        Task.FromResult(new LyricDocument("", "", []));
}

/// <summary>各网页平台保存在设置里的登录 Cookie。</summary>
internal static class MusicSession
{
    internal static bool HasCookie(WebMusicSite site) =>
        HasSessionCookie(Settings.Get<string>(WebMusicSites.CookieKey(site)), site);

    /// <summary>Any session cookie of the site present with a non-blank value.</summary>
    internal static bool HasSessionCookie(string? header, WebMusicSite site)
    {
        var names = WebMusicSites.SessionCookies(site);
        foreach (var part in (header ?? "").Split(';'))
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && !string.IsNullOrWhiteSpace(pair[1]) && names.Contains(pair[0].Trim()))
                return true;
        }
        return false;
    }

    /// <summary>网易云的登录同时交给共享客户端。</summary>
    internal static void Store(WebMusicSite site, string cookieHeader)
    {
        Settings.Set(WebMusicSites.CookieKey(site), cookieHeader);
        if (site == WebMusicSite.Netease) NeteaseProvider.Shared.CookieString = cookieHeader;
    }

    internal static void Clear(WebMusicSite site) => Store(site, "");

    /// <summary>把粘贴的 Cookie 文本整理成 "a=1; b=2"；找不到 name=value 时为空串。</summary>
    internal static string NormalisePastedCookies(string text)
    {
        var parts = new List<string>();
        foreach (var raw in text.Split(';', '\n', '\r'))
        {
            var part = raw.Trim();
            // A copied request header starts with "Cookie:".
            if (part.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase)) part = part[7..].Trim();
            var equals = part.IndexOf('=');
            if (equals > 0 && !part[..equals].Contains(' ')) parts.Add(part);
        }
        return string.Join("; ", parts);
    }
}

/// <summary>登录窗口共用的 WebView2 环境，数据目录归启动器私有。</summary>
internal static class WebMusicEnvironment
{
    private static CoreWebView2Environment? _environment;

    /// <summary>Created once; a failed creation is tried again on the next call.</summary>
    internal static async Task<CoreWebView2Environment?> GetAsync() =>
        _environment ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(ModBase.PathExe, "PCL", "WebView2"));
}
