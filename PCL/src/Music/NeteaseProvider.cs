using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Meloong = MeloongCore;

namespace PCL.Music;

/// <summary>
/// 网易云供应商——把 <see cref="NeteaseMusicClient"/> 挂进播放器，这样"搜索→试听"才真正接通。
/// 登录 Cookie 保存在 <see cref="Settings"/> 里。
/// </summary>
internal sealed class NeteaseProvider : IMusicProvider
{
    internal NeteaseProvider()
    {
        // Restore is guarded by a static flag, so only the first instance reads settings; later
        // instances share the loaded client.
        Restore();
    }

    internal const string CookieKey = "UiMusicNeteaseCookie";

    /// <summary>
    /// One HttpClient and client serve every instance, and the 20-second timeout applies to each
    /// request. It keeps no cookies of its own: the login travels only in the client's CookieString.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly NeteaseMusicClient Client = new NeteaseMusicClient(Http);
    private static bool _restored;

    /// <summary>恢复上次保存的登录 Cookie（只做一次）。</summary>
    internal static void Restore()
    {
        if (_restored) return;
        // Set before the read so a failing read is not retried by later constructions.
        _restored = true;
        try
        {
            var prior = Settings.Get<string>(CookieKey);
            if (!string.IsNullOrWhiteSpace(prior)) Client.CookieString = prior;
        }
        catch (Exception ex)
        {
            Meloong.Logger.Info($"读取网易云登录状态失败：{ex.Message}");
        }
    }

    /// <summary>把手动粘贴的 Cookie 记住。</summary>
    internal static void SaveCookie(string cookie)
    {
        if (string.IsNullOrWhiteSpace(cookie)) return;
        Client.CookieString = cookie;
        Settings.Set(CookieKey, cookie);
        // Marks restoring as done, so a later Restore cannot replace this cookie with a settings
        // read.
        _restored = true;
    }

    internal static NeteaseMusicClient Shared => Client;

    public int Id => (int)WebMusicSite.Netease;
    public string DisplayName => "网易云音乐";
    public bool SignedIn => Client.LoggedIn;

    public Task<IReadOnlyList<MusicTrack>> SearchAsync(string keyword, int limit, CancellationToken token = default)
        => Client.SearchAsync(keyword, limit, token);

    public Task<SongSource> GetPlayUrlAsync(MusicTrack track, CancellationToken token = default)
        => Client.GetUrlAsync(track, "exhigh", token);

    public Task<LyricDocument> GetLyricAsync(MusicTrack track, CancellationToken token = default)
        => Client.GetLyricAsync(track, token);

    /// <summary>退出登录：只丢掉保存的 Cookie（不上报服务端），`LoggedIn` 随之变成 `false`。</summary>
    public Task SignOutAsync()
    {
        Client.CookieString = "";
        // On the next start, Restore's blank check skips this empty value.
        Settings.Set(CookieKey, "");
        return Task.CompletedTask;
    }
}
