using System.Windows.Controls;
using System.Windows.Media;
using PCL.Music;

namespace PCL;

/// <summary>启动器的音乐播放：在线歌曲的播放与进度。</summary>
internal static class ModMusic
{
    /// <summary>在线曲目的播放器，第一次播放时创建；本程序没有本地背景音乐要先停下。</summary>
    private static MediaPlayer? OnlinePlayer;

    /// <summary>播放这个在线地址，并在日志里记下曲名与歌手；放完一首接着放队列里的下一首。</summary>
    internal static void MusicPlayUrl(string Url, string Title, string Artist)
    {
        Logger.Info($"[Music] 播放在线音乐：{Title} - {Artist}");
        if (OnlinePlayer is null)
        {
            OnlinePlayer = new MediaPlayer();
            OnlinePlayer.MediaEnded += (_, _) => _ = OnlineQueue.NextAsync();
            OnlinePlayer.MediaFailed += (_, Args) => Logger.Warn(Args.ErrorException, "在线音乐播放失败");
        }
        OnlinePlayer.Volume = MusicVolume / 100.0;
        OnlinePlayer.Open(new Uri(Url));
        OnlinePlayer.Play();
    }

    /// <summary>音乐音量（0 到 100），存于 UiMusicVolume；改动对正在播放的曲目立即生效。</summary>
    internal static int MusicVolume
    {
        get => Settings.Get<int>("UiMusicVolume");
        set
        {
            Settings.Set("UiMusicVolume", value);
            if (OnlinePlayer is not null) OnlinePlayer.Volume = value / 100.0;
        }
    }

    /// <summary>当前曲目的播放位置。</summary>
    internal static TimeSpan MusicPosition => OnlinePlayer?.Position ?? TimeSpan.Zero;
}

internal static class GlassTextExtensions
{
    /// <summary>次要文字色，返回同一个文本块。</summary>
    internal static TextBlock WithSecondary(this TextBlock Block)
    {
        Block.SetResourceReference(TextBlock.ForegroundProperty, "GlassPresentationSecondary");
        return Block;
    }
}
