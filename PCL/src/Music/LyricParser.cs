/*
 * Turns lyric text into lists of LyricLine sorted by start time, in two ways: Parse reads
 * timestamped LRC lines, and ParseYrc reads lines with timings for each word. Both first pass the
 * translation text to ParseTranslation, which builds a map from millisecond start to translated
 * text, and then attach a translation from that map to each line. The compiled regexes hold no
 * state and are shared by all calls, so the two methods can be called independently and in any
 * order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PCL.Music;

/// <summary>解析网易云的 LRC / YRC 歌词，并按时间戳合并翻译。</summary>
internal static class LyricParser
{
    /// <summary>
    /// Groups: minutes (1–3 digits), seconds (2 digits), an optional fraction after '.' or ':', and
    /// then everything after the closing bracket as the text.
    /// </summary>
    private static readonly Regex LrcLine = new(@"\[(\d{1,3}):(\d{2})(?:[.:](\d{1,3}))?\](.*)", RegexOptions.Compiled);
    private static readonly Regex LrcOffset = new(@"\[offset:([+-]?\d+)\]", RegexOptions.Compiled);

    private static readonly Regex YrcLine = new(@"\[(\d+),(\d+)\](.*)", RegexOptions.Compiled);
    private static readonly Regex YrcWord = new(@"\((\d+),(\d+),(\d+)\)([^()]*)", RegexOptions.Compiled);
    /// <summary>A credit line such as "作词 : 某人": a short label, a space, then a colon.</summary>
    private static readonly Regex CreditLine = new(@"^[^:：]{1,15}\s[:：]", RegexOptions.Compiled);
    private static readonly Regex MetadataLine = new(@"^\[(ti|ar|al|by|offset|length|re|ve):.*\]$", RegexOptions.Compiled);

    /// <summary>普通 LRC：每行整体计时，没有逐词信息。</summary>
    internal static IReadOnlyList<LyricLine> Parse(string? lrc, string? translated)
    {
        if (string.IsNullOrWhiteSpace(lrc)) return Array.Empty<LyricLine>();
        var translations = ParseTranslation(translated);
        long adjust = 0;
        var offset = LrcOffset.Match(lrc);
        // The offset tag may appear anywhere in the text; only the first one is used, and a value
        // that fails to parse leaves the adjustment at zero.
        if (offset.Success && long.TryParse(offset.Groups[1].Value, out var o)) adjust = o;

        var lines = new List<LyricLine>();
        foreach (var raw in lrc.Replace("\r\n", "\n").Split('\n'))
        {
            var text = raw.Trim();
            if (text.Length == 0 || MetadataLine.IsMatch(text)) continue;
            var match = LrcLine.Match(text);
            if (!match.Success) continue;
            long fraction = 0;
            if (match.Groups[3].Success)
            {
                var digits = match.Groups[3].Value;
                // The fraction is scaled to milliseconds by its digit count: "5" gives 500, "12"
                // gives 120 and "123" stays 123, so [01:02.5] becomes 60000 + 2000 + 500 = 62500.
                fraction = long.Parse(digits, CultureInfo.InvariantCulture) * (digits.Length == 1 ? 100 : digits.Length == 2 ? 10 : 1);
            }
            long start = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 60000
                       + long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 1000
                       + fraction;
            var body = match.Groups[4].Value.Trim();
            // Translations are found only by an exact millisecond match on the time as written,
            // before the offset. With no match the translation is empty.
            translations.TryGetValue(start, out var translation);
            // The offset is subtracted after the lookup, so a positive offset moves lines earlier:
            // with offset 500, 62500 becomes 62000. Results below zero are clamped to 0.
            start -= adjust;
            if (start < 0) start = 0;
            lines.Add(new LyricLine(start, 0, body, translation ?? "", CreditLine.IsMatch(body), Array.Empty<LyricWord>()));
        }
        // Lines are sorted before durations are set. Each duration is the gap to the next line,
        // the last line keeps 0, and lines with equal starts get 0.
        lines.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        for (int i = 0; i < lines.Count - 1; i++)
            lines[i] = lines[i] with { DurationMs = lines[i + 1].StartMs - lines[i].StartMs };
        return lines;
    }

    /// <summary>YRC：逐字带时长，行格式为 [start,duration]，词格式为 (start,duration,flags)。</summary>
    internal static IReadOnlyList<LyricLine> ParseYrc(string? yrc, string? translated)
    {
        if (string.IsNullOrWhiteSpace(yrc)) return Array.Empty<LyricLine>();
        var translations = ParseTranslation(translated);
        var lines = new List<LyricLine>();
        foreach (var raw in yrc.Replace("\r\n", "\n").Split('\n'))
        {
            var text = raw.Trim();
            if (text.Length == 0) continue;
            var lineMatch = YrcLine.Match(text);
            if (!lineMatch.Success) continue;
            // YRC times are already in milliseconds, and no offset is applied to them.
            long start = long.Parse(lineMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            long duration = long.Parse(lineMatch.Groups[2].Value, CultureInfo.InvariantCulture);
            var body = lineMatch.Groups[3].Value;
            var words = new List<LyricWord>();
            var plain = new StringBuilder();
            // The third number of each word, the flags, is matched but not used; a word's text
            // runs up to the next parenthesis.
            foreach (Match w in YrcWord.Matches(body))
            {
                long ws = long.Parse(w.Groups[1].Value, CultureInfo.InvariantCulture);
                long wd = long.Parse(w.Groups[2].Value, CultureInfo.InvariantCulture);
                string wt = w.Groups[4].Value;
                if (wt.Length == 0) continue;
                words.Add(new LyricWord(ws, wd, wt));
                plain.Append(wt);
            }
            // Words with empty text are dropped, and a line left with no words is skipped, so
            // every returned YRC line has at least one word.
            if (words.Count == 0) continue;
            // YRC starts are exact milliseconds while translations carry LRC times, so the nearest
            // translation within a second is taken.
            var translation = translations.Where(t => Math.Abs(t.Key - start) < 1000)
                .OrderBy(t => Math.Abs(t.Key - start)).Select(t => t.Value).FirstOrDefault();
            lines.Add(new LyricLine(start, duration, plain.ToString(), translation ?? "", CreditLine.IsMatch(plain.ToString()), words));
        }
        // Unlike Parse, durations come from each line header and are not recomputed after sorting.
        lines.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        return lines;
    }

    /// <summary>
    /// Keys are the times as written, without any offset. Lines with empty text are skipped, and a
    /// later line with the same time replaces the earlier one.
    /// </summary>
    private static Dictionary<long, string> ParseTranslation(string? translated)
    {
        var result = new Dictionary<long, string>();
        if (string.IsNullOrWhiteSpace(translated)) return result;
        foreach (var raw in translated.Replace("\r\n", "\n").Split('\n'))
        {
            var match = LrcLine.Match(raw.Trim());
            if (!match.Success) continue;
            long fraction = 0;
            if (match.Groups[3].Success)
            {
                var digits = match.Groups[3].Value;
                fraction = long.Parse(digits, CultureInfo.InvariantCulture) * (digits.Length == 1 ? 100 : digits.Length == 2 ? 10 : 1);
            }
            long start = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 60000
                       + long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 1000
                       + fraction;
            var body = match.Groups[4].Value.Trim();
            if (body.Length == 0) continue;
            result[start] = body;
        }
        return result;
    }
}
