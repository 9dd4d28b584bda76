/*
 * Maps each WebMusicSite value to its login page, display name, session cookie names and settings
 * key. Each switch sends any value other than QQ, Kugou and Qishui to the NetEase entry. CookieKey
 * keeps NetEase on NeteaseProvider.CookieKey and builds the others from the enum name, so Kugou
 * gets "UiMusicCookieKugou".
 */
using System.Collections.Generic;

namespace PCL.Music;

/// <summary>一家网页音乐平台：登录页、显示名、会话 Cookie 名、持久化槽位。</summary>
internal static class WebMusicSites
{
    /// <summary>这家平台的登录页（各自的官网）。</summary>
    internal static string LoginUrl(WebMusicSite site)
    {
        // The discard arm covers Netease and any other unlisted value, so every site gets some
        // login page.
        return site switch
        {
            WebMusicSite.QQ => "https://y.qq.com/",
            WebMusicSite.Kugou => "https://www.kugou.com/",
            WebMusicSite.Qishui => "https://music.douyin.com/",
            _ => "https://music.163.com/"
        };
    }

    /// <summary>这家平台的显示名。</summary>
    internal static string DisplayName(WebMusicSite site)
    {
        return site switch
        {
            WebMusicSite.QQ => "QQ 音乐",
            WebMusicSite.Kugou => "酷狗音乐",
            WebMusicSite.Qishui => "汽水音乐",
            _ => "网易云音乐"
        };
    }

    /// <summary>这家平台名下"已登录"的信号 Cookie 名（任一命中即视为拿到了有效会话）。</summary>
    internal static IReadOnlyList<string> SessionCookies(WebMusicSite site)
    {
        // Any one listed name is enough to count as signed in. For Kugou, a header containing only
        // kg_mid already qualifies.
        return site switch
        {
            WebMusicSite.QQ => new[] { "qqmusic_key", "qm_keyst", "uin" },
            WebMusicSite.Kugou => new[] { "KuGoo", "kg_mid", "kg_mid_temp" },
            WebMusicSite.Qishui => new[] { "sessionid", "sessionid_ss", "sid_tt" },
            _ => new[] { "MUSIC_U" }
        };
    }

    /// <summary>持久化槽位（网易云沿用旧键，其余各家用新键）。</summary>
    internal static string CookieKey(WebMusicSite site)
        => site == WebMusicSite.Netease ? NeteaseProvider.CookieKey : "UiMusicCookie" + site;
}
