/*
 * Tests the music layer in three ways. The lyric parser gets literal LRC and YRC text. The online
 * queue is driven by a fake provider that records every track whose play address it was asked for.
 * The Netease provider is pointed at a loopback service whose answers depend on the request path,
 * the posted form, the cookie header and a per-key poll counter. Netease resets the shared
 * client's base address and clears the stored session before use, so a login from one test never
 * reaches another. The theory checks each web site's login URL, settings key and which stored
 * cookies count as signed in.
 */
using System.Net;
using System.Text;
using System.Web;
using PCL.Music;
using Xunit;

namespace PCL.Tests;

public class MusicTests
{
    /// <summary>The music service on loopback, answering from the request.</summary>
    private sealed class Service : IDisposable
    {
        /// <summary>
        /// The loopback listener; every request is answered with the text Answer builds for it.
        /// </summary>
        private readonly Loopback Server;
        public string Root => Server.Root;
        /// <summary>
        /// Counts QR checks per key. Its Count also feeds the unikey answer, so the first key
        /// handed out before any poll is "K0".
        /// </summary>
        private readonly Dictionary<string, int> Polls = [];

        /// <summary>
        /// The response body is the UTF-8 text of Answer; the status code is never set here.
        /// </summary>
        public Service() => Server = new(C => C.Response.OutputStream.Write(Encoding.UTF8.GetBytes(Answer(C))));

        private string Answer(HttpListenerContext C)
        {
            // Parameters are read only from the request body as a URL-encoded form, so the
            // provider must post its fields there; the query string is ignored.
            var Form = HttpUtility.ParseQueryString(new StreamReader(C.Request.InputStream).ReadToEnd());
            switch (C.Request.Url!.AbsolutePath)
            {
                case "/api/cloudsearch/pc":
                    if (Form["s"] == "fail") return """{"code":-460,"message":"Cheating"}""";
                    // Returns `limit` songs numbered from 1, each named "<query> <n>", with two
                    // artists, a duration of n*1000 ms and a fee of 1 only for song 2. With query
                    // "q" and limit 3, song 2 becomes "q 2" with 2000 ms, and the test expects
                    // that track to be VIP.
                    var Songs = Enumerable.Range(1, int.Parse(Form["limit"]!)).Select(I =>
                        $$"""{"id":{{I}},"name":"{{Form["s"]}} {{I}}","ar":[{"name":"A"},{"name":"B"}],"al":{"name":"Al","picUrl":"{{Root}}c/{{I}}.jpg"},"dt":{{I * 1000}},"fee":{{(I == 2 ? 1 : 0)}}}""");
                    return """{"code":200,"result":{"songs":[""" + string.Join(",", Songs) + "]}}";
                case "/api/song/enhance/player/url/v1":
                    // Ids arrive as a bracketed list such as "[2]"; trimming the brackets leaves
                    // the bare id.
                    var Id = Form["ids"]!.Trim('[', ']');
                    // VIP song 2 needs the login cookie.
                    var Url = Id == "2" && !(C.Request.Headers["Cookie"] ?? "").Contains("MUSIC_U=") ? "null" : $"\"{Root}a/{Id}.mp3\"";
                    // Url is either the JSON literal null or a quoted address, so the provider
                    // sees a missing URL for a VIP song without the cookie.
                    return $$"""{"code":200,"data":[{"id":{{Id}},"url":{{Url}}}]}""";
                case "/api/song/lyric/v1":
                    // Song 1 gets a word-by-word yrc lyric plus a translation. Every other id gets
                    // a plain lrc with a 500 ms offset and a credit line, and a translation at
                    // 00:02.00.
                    return Form["id"] == "1"
                        ? """{"code":200,"tlyric":{"lyric":"[00:01.50]t1"},"yrc":{"lyric":"[1505,800](1505,400,0)Hel(1905,400,0)lo"}}"""
                        : """{"code":200,"lrc":{"lyric":"[offset:500]\n[00:01.00]作词 : X\n[00:02.00]l2"},"tlyric":{"lyric":"[00:02.00]t2"}}""";
                case "/api/login/qrcode/unikey":
                    return $$"""{"code":200,"unikey":"K{{Polls.Count}}"}""";
                default:
                    // QR check: 801, 802, then 803 with the cookie.
                    var Key = Form["key"]!;
                    // Increments the key's poll count. From the third poll on, the reply sets
                    // MUSIC_U=u<key>, so key "K0" ends up with "MUSIC_U=uK0".
                    var Count = Polls[Key] = Polls.GetValueOrDefault(Key) + 1;
                    if (Count >= 3) C.Response.Headers.Add("Set-Cookie", $"MUSIC_U=u{Key}; Path=/");
                    return $$"""{"code":{{(Count == 1 ? 801 : Count == 2 ? 802 : 803)}}}""";
            }
        }

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// Points the shared client at the loopback and clears the stored Netease session, so SignedIn
    /// starts false. It then returns provider 0.
    /// </summary>
    private static IMusicProvider Netease(Service S)
    {
        NeteaseProvider.Shared.BaseAddress = new Uri(S.Root);
        MusicSession.Clear(WebMusicSite.Netease);
        return MusicProviders.For(0);
    }

    [Fact]
    public void LrcAndYrcLinesWithTranslation()
    {
        // The [ti:T] tag yields no line. The offset is subtracted and lines are sorted: 1000→500,
        // 2000→1500 and 3500→3000. Each duration is the gap to the next line (1000, 1500), and the
        // last line gets 0. The credit line is flagged Metadata with no translation. Translations
        // match on the unshifted times 2.00 and 3.50.
        var Lines = LyricParser.Parse("[ti:T]\n[offset:500]\n[00:01.00]作词 : X\n[00:03.5]b\n[00:02.00]a", "[00:02.00]ta\n[00:03.50]tb");
        Assert.Equal([(500L, 1000L, "作词 : X", "", true), (1500, 1500, "a", "ta", false), (3000, 0, "b", "tb", false)],
            Lines.Select(L => (L.StartMs, L.DurationMs, L.Text, L.Translation, L.Metadata)));

        // The zero-length word with no text is dropped, so the first line keeps only "Hel" and
        // "lo". The second line has only an empty word, so it yields no line, which makes the
        // result single. The 00:10.00 translation lands on the line that starts at 10005 ms.
        var Yrc = LyricParser.ParseYrc("[10005,2000](10005,500,0)Hel(10505,0,0)(10505,500,0)lo\n[13000,10](13000,10,0)", "[00:10.00]你好");
        var Line = Assert.Single(Yrc);
        Assert.Equal((10005L, 2000L, "Hello", "你好", false), (Line.StartMs, Line.DurationMs, Line.Text, Line.Translation, Line.Metadata));
        Assert.Equal([(10005L, "Hel"), (10505, "lo")], Line.Words.Select(W => (W.StartMs, W.Text)));
    }

    private sealed class FakeProvider : IMusicProvider
    {
        public readonly List<string> Asked = [];
        public int Id => 9; public string DisplayName => ""; public bool SignedIn => false;
        public Task<IReadOnlyList<MusicTrack>> SearchAsync(string K, int L, CancellationToken T = default) => null!;
        public Task<LyricDocument> GetLyricAsync(MusicTrack K, CancellationToken T = default) => null!;
        public Task<SongSource> GetPlayUrlAsync(MusicTrack track, CancellationToken T = default)
        {
            Asked.Add(track.Id);
            return Task.FromResult(track.Vip ? new SongSource("", "VIP") : new SongSource("http://127.0.0.1:1/" + track.Id, null));
        }
    }

    [Fact]
    public async Task QueueClampsWrapsAndFetchesEachPlayAddress()
    {
        var P = new FakeProvider();
        // Three tracks; only track 2 is VIP and so gets no play address.
        var Tracks = new[] { "1", "2", "3" }.Select(I => new OnlineTrack(new MusicTrack("fake", I, "n" + I, "a", "al", 0, "", I == "2"), P)).ToList();
        // Start index 7 is past the end and clamps to the last track, "3".
        await OnlineQueue.SetAsync(Tracks, 7);
        Assert.Equal("3", OnlineQueue.Current!.Track.Id);
        // Trace: Set fetches 3, Next wraps to 1, Next goes to the VIP track 2, Previous returns to
        // 1, and Previous wraps to 3. That gives the recorded order 3, 1, 2, 1, 3.
        foreach (var Step in new Func<Task>[] { OnlineQueue.NextAsync, OnlineQueue.NextAsync, OnlineQueue.PreviousAsync, OnlineQueue.PreviousAsync }) await Step();
        Assert.Equal(["3", "1", "2", "1", "3"], P.Asked);
        // The VIP track gives no address: logged, and the queue stays on it.
        await OnlineQueue.SetAsync(Tracks, 1);
        Assert.Equal("2", OnlineQueue.Current!.Track.Id);
        // An empty list leaves the queue inactive.
        await OnlineQueue.SetAsync([], 0);
        Assert.False(OnlineQueue.Active);
    }

    [Fact]
    public async Task NeteaseSearchUrlLyricsAndError()
    {
        using var S = new Service();
        var P = Netease(S);
        // With query "q" and limit 3, Found[1] is song 2: its artists are joined as "A / B", it
        // runs 2000 ms, it carries its cover URL, and fee 1 makes it VIP.
        var Found = await P.SearchAsync("q", 3);
        Assert.Equal(new MusicTrack("netease", "2", "q 2", "A / B", "Al", 2000, S.Root + "c/2.jpg", true), Found[1]);

        Assert.Equal(new SongSource(S.Root + "a/1.mp3", null), await P.GetPlayUrlAsync(Found[0]));
        // There is no login cookie, so the service answers null. The provider returns an empty URL
        // with an error that names VIP.
        var Vip = await P.GetPlayUrlAsync(Found[1]);
        Assert.Equal(("", true), (Vip.Url, Vip.Error!.Contains("VIP")));

        // Song 1 has a yrc lyric, so the document is word by word, and its first line joins "Hel"
        // and "lo".
        var Word = await P.GetLyricAsync(Found[0]);
        Assert.True(Word.HasWordByWord);
        Assert.Equal(("Hello", "t1"), (Word.Lines[0].Text, Word.Lines[0].Translation));
        // Song 2's plain lyric shifts by the 500 ms offset: 1000→500 for the credit line (flagged
        // Metadata) and 2000→1500 for "l2". Its translation "t2" matches on the unshifted
        // 00:02.00.
        var Plain = await P.GetLyricAsync(Found[1]);
        Assert.Equal([(500L, "作词 : X", "", true), (1500, "l2", "t2", false)], Plain.Lines.Select(L => (L.StartMs, L.Text, L.Translation, L.Metadata)));

        // A non-200 code becomes an InvalidOperationException whose message joins the code and the
        // service message with a full-width colon.
        var Error = await Assert.ThrowsAsync<InvalidOperationException>(() => P.SearchAsync("fail", 3));
        Assert.Contains("-460：Cheating", Error.Message);
    }

    [Fact]
    public async Task QrLoginDrawsKeyAndSavesConfirmedCookie()
    {
        using var S = new Service();
        var P = Netease(S);
        var Client = NeteaseProvider.Shared;
        var Vip = new MusicTrack("netease", "2", "n", "a", "al", 0, "", true);
        var Qr = (await Client.CreateQrCodeAsync(default))!;
        Assert.Equal("https://music.163.com/login?codekey=" + Qr.Key, Qr.Url);

        // Finder corner first; its edge is 7 modules; cell fits code + 4-module quiet zones.
        var Pixels = QrCodeRenderer.Pixels(Qr.Url, 320);
        // Pixels are row-major, 320 to a row; any value other than -1 counts as dark.
        bool Dark(int X, int Y) => Pixels[Y * 320 + X] != -1;
        // The quiet zone is light, so the first dark pixel is the top-left corner of the top-left
        // finder pattern.
        var First = Array.FindIndex(Pixels, V => V != -1);
        // L and T are that corner's column and row. Run will count the dark pixels along the row,
        // and R scans back from the right edge to the last dark pixel of the same row.
        int L = First % 320, T = First / 320, Run = 0, R = 319;
        while (Dark(L + Run, T)) Run++;
        while (!Dark(R, T)) R--;
        // A finder pattern is 7 modules wide, so Run / 7 is the module size in pixels.
        var Cell = Run / 7;
        // The finder width must be a whole number of modules, and the top margin must equal the
        // left one. The finder's centre, 3.5 modules in, is dark, while the point 1.5 modules in
        // falls on its light ring.
        Assert.Equal((0, L, true, false), (Run % 7, T, Dark(L + Cell * 7 / 2, T + Cell * 7 / 2), Dark(L + Cell * 3 / 2, T + Cell * 3 / 2)));
        // (R - L + 1) / Cell is the code width in modules; adding 8 covers two 4-module quiet
        // zones. Dividing 320 by that must give Cell: a 25-module code needs 33 modules, and 320 /
        // 33 = 9 px.
        Assert.Equal(320 / ((R - L + 1) / Cell + 8), Cell);

        var Codes = new List<int>();
        NeteaseQrState State;
        // Polls until 803; the service answers 801, 802, then 803 with the cookie.
        do Codes.Add((State = await Client.CheckQrCodeAsync(Qr, default)).Code); while (State.Code != 803);
        Assert.Equal([801, 802, 803], Codes);
        // Checking the code stores nothing: SignedIn stays false until the cookie is stored.
        Assert.False(P.SignedIn);
        MusicSession.Store(WebMusicSite.Netease, State.Cookie ?? "");
        // Store writes the confirmed cookie under the provider's settings key.
        Assert.Equal("MUSIC_U=u" + Qr.Key, Settings.Get<string>(NeteaseProvider.CookieKey));
        Assert.True(P.SignedIn);
        // Logged in: the VIP song plays.
        Assert.NotEqual("", (await P.GetPlayUrlAsync(Vip)).Url);
        // Signed out: no cookie kept aside.
        MusicSession.Clear(WebMusicSite.Netease);
        Assert.False(P.SignedIn);
        Assert.Equal("", (await P.GetPlayUrlAsync(Vip)).Url);
    }

    [Theory]
    [InlineData(0, "https://music.163.com/", "UiMusicNeteaseCookie", "a=1; MUSIC_U=x", "MUSIC_U=; b=2")]
    [InlineData(1, "https://y.qq.com/", "UiMusicCookieQQ", "p_uin=; uin=o123", "wxuin=123")]
    [InlineData(2, "https://www.kugou.com/", "UiMusicCookieKugou", "KuGoo=k", "kugoo=k")]
    [InlineData(3, "https://music.douyin.com/", "UiMusicCookieQishui", "sid_tt=s", "xsessionid=s")]
    public void WebSitesLoginKeyAndCookie(int Id, string Url, string Key, string SignedIn, string NotSignedIn)
    {
        // Site ids and provider ids share the same numbers, so For(Id) must report that id and the
        // site's display name.
        var Site = (WebMusicSite)Id;
        Assert.Equal((Url, Key), (WebMusicSites.LoginUrl(Site), WebMusicSites.CookieKey(Site)));
        var P = MusicProviders.For(Id);
        Assert.Equal((Id, WebMusicSites.DisplayName(Site)), (P.Id, P.DisplayName));
        // NormalisePastedCookies strips the "Cookie: " prefix and the line break, so the stored
        // setting equals the bare cookie text.
        MusicSession.Store(Site, MusicSession.NormalisePastedCookies("Cookie: " + SignedIn + "\r\n"));
        Assert.Equal(SignedIn, Settings.Get<string>(Key));
        Assert.True(MusicSession.HasCookie(Site));
        // Each not-signed-in value has an empty value, a differently cased name or another cookie
        // entirely, and HasCookie rejects it.
        MusicSession.Store(Site, NotSignedIn);
        Assert.False(MusicSession.HasCookie(Site));
        // Text with no cookie pairs normalises to an empty string.
        Assert.Equal("", MusicSession.NormalisePastedCookies("no cookie here"));
    }
}
