/*
 * Records that carry a track's listing data and its parsed lyrics; LyricDocument keeps the raw
 * lyric and translation texts next to the lines built from them.
 */
namespace PCL.Music;

internal sealed record MusicTrack(string Source, string Id, string Name, string Artists, string Album,
                                  long DurationMs, string CoverUrl, bool Vip);

internal sealed record LyricLine(long StartMs, long DurationMs, string Text, string Translation, bool Metadata,
                                 IReadOnlyList<LyricWord> Words);

internal sealed record LyricWord(long StartMs, long DurationMs, string Text);

internal sealed record LyricDocument(string Lrc, string Translated, IReadOnlyList<LyricLine> Lines)
{
    /// <summary>
    /// True when any line has word timings, which only ParseYrc produces; an empty Lines list gives
    /// false.
    /// </summary>
    internal bool HasWordByWord
    {
        get
        {
            foreach (var line in Lines)
                if (line.Words.Count > 0) return true;
            return false;
        }
    }
}
