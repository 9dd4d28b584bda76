using System.Windows.Controls;

namespace PCL;

/// <summary>启动器的音乐播放：在线歌曲的播放与进度。</summary>
internal static class ModMusic
{
    /// <summary>停下本地背景音乐，播放这个在线地址并显示曲名与歌手。</summary>
    internal static void MusicPlayUrl(string Url, string Title, string Artist) => throw new NotImplementedException();

    /// <summary>当前曲目的播放位置。</summary>
    internal static TimeSpan MusicPosition => throw new NotImplementedException();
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
