/*
 * Tests the launcher's self-update logic. It covers channel and source preferences, release
 * version order, which asset URLs and releases may be installed, finding the latest release across
 * two sources, downloading with checksum checks, swapping the executable with rollback, the
 * session lock, and window activation retries. All network access goes through an UpdateTransport
 * built by Feed from a URL-to-value map, where a missing URL fails like a 404. Release builds a
 * release whose asset URLs are formed from a prefix, the tag and the asset name, so a test can
 * point a release at either source or at another tag.
 */
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;
using static PCL.ModLauncherUpdate;
using static PCL.ModLauncherUpdate.UpdateChannel;
using static PCL.ModLauncherUpdate.UpdateSource;

namespace PCL.Tests;

/// <summary>
/// Runs alone, because these tests change ModBase.UiContext and the update settings, which are
/// static.
/// </summary>
[CollectionDefinition("LauncherUpdate", DisableParallelization = true)]
public class LauncherUpdateCollection;

[Collection("LauncherUpdate")]
public class LauncherUpdateTests
{
    /// <summary>
    /// Gh and Cn are the two sources' download prefixes; the tag and the asset name follow each.
    /// </summary>
    private const string Gh = "https://github.com/torranor/PCL-Max/releases/download/", Cn = "https://cnb.cool/torranor/PCL-Max/-/releases/download/", Exe = "PCL_Max_x64.exe", V = "v9.0.0";
    /// <summary>
    /// Asset is a download path under the expected repository. The theory below tries it with other
    /// schemes, hosts, ports and owners.
    /// </summary>
    private const string Asset = "torranor/PCL-Max/releases/download/v1/a", G = "https://github.com/";
    private static readonly byte[] Launcher = BundleFactory.EntryAssembly("PCL_Max", "PCL_Max");
    /// <summary>
    /// Lowercase hex SHA-256 of Launcher, the form used in the SHA256SUMS.txt lines below.
    /// </summary>
    private static readonly string Hash = Convert.ToHexStringLower(SHA256.HashData(Launcher));

    private static JObject Release(string Tag, string Prefix = Cn, bool Sums = true)
    {
        // The URL is always Prefix + Tag + "/" + Name, so it agrees with the release tag unless a
        // test edits it.
        JObject Item(string Name) => new() { ["name"] = Name, ["size"] = 100, ["browser_download_url"] = Prefix + Tag + "/" + Name };
        var Assets = new JArray(Item(Exe));
        if (Sums) Assets.Add(Item("SHA256SUMS.txt"));
        // A tag containing a hyphen, such as v9.1.0-beta.2, is marked as a prerelease.
        return new() { ["tag_name"] = Tag, ["draft"] = false, ["prerelease"] = Tag.Contains('-'), ["assets"] = Assets };
    }

    // Release feeds: answers from the map, else 404.
    private static UpdateTransport Feed(Dictionary<string, object> Map)
    {
        object Get(string Url) => Map.TryGetValue(Url, out var Value) ? Value : throw new HttpRequestException("404 " + Url);
        // Each reader casts the stored value, so a test must store a JObject, JArray, string or
        // byte[] to match what each URL is read as.
        return new UpdateTransport {
            ReadJson = Url => (JObject)Get(Url), ReadReleaseList = Url => (JArray)Get(Url), ReadText = Url => (string)Get(Url),
            Download = (Url, Target, _) => File.WriteAllBytes(Target, (byte[])Get(Url))
        };
    }

    private sealed class UiRecorder : SynchronizationContext
    {
        internal int Posts;
        /// <summary>
        /// Counts posts, so a test can see whether a channel change queued work for the UI thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Posts++;
    }

    [Fact]
    public void UpdatePreferences()
    {
        var (Context, Thread, Ui) = (ModBase.UiContext, ModBase.UiThread, new UiRecorder());
        (ModBase.UiContext, ModBase.UiThread) = (Ui, new(() => { }));
        try
        {
            Settings.Set("ToolLauncherUpdateChannel", 0);
            // A value of 2 is refused even when confirmed.
            Assert.False(ChangeUpdateChannel(2, () => true));
            // Switching to the preview channel is refused when the confirmation returns false.
            Assert.False(ChangeUpdateChannel(1, () => false));
            Assert.Equal((Stable, 0), (PreferredUpdateChannel(), Ui.Posts));
            // A confirmed switch succeeds and posts once to the UI context.
            Assert.True(ChangeUpdateChannel(1, () => true));
            Assert.Equal((StableAndPrerelease, 1), (PreferredUpdateChannel(), Ui.Posts));
            // Going back to Stable does not ask: the callback would throw if it were called.
            Assert.True(ChangeUpdateChannel(0, () => throw new InvalidOperationException("asked")));
            Assert.Equal(0, Settings.Get<int>("ToolLauncherUpdateChannel"));
        }
        finally { (ModBase.UiContext, ModBase.UiThread) = (Context, Thread); }
        Settings.Set("ToolLauncherUpdateSource", 1);
        Assert.Equal(GitHub, PreferredUpdateSource());
    }

    /// <summary>
    /// Prerelease parts that are numbers compare as numbers (beta.10 above beta.9) and rank below
    /// parts with letters. A release beats its own prerelease. A leading v and rc1 against rc.1
    /// make no difference. dev_edition ranks above v0.3.2 and its beta but below v0.3.3.
    /// </summary>
    [Theory]
    [InlineData("dev_edition", "v0.3.2", 1)]
    [InlineData("dev_edition", "v0.3.3", -1)]
    [InlineData("dev_edition", "v0.3.2-beta", 1)]
    [InlineData("v1.0.0-beta.10", "v1.0.0-beta.9", 1)]
    [InlineData("v1.0.0-rc1", "1.0.0-rc.1", 0)]
    [InlineData("v1.0.0", "v1.0.0-rc.1", 1)]
    [InlineData("v1.0.0-1", "v1.0.0-a", -1)]
    public void ReleaseVersionsOrder(string First, string Second, int Expected)
    {
        Assert.Equal(Expected, Math.Sign(CompareReleaseVersions(First, Second)));
        // Both directions are checked, so swapping the arguments must flip the sign.
        Assert.Equal(-Expected, Math.Sign(CompareReleaseVersions(Second, First)));
    }

    [Fact]
    public void PreviewsOnlyOnPreviewChannel()
    {
        // A newer prerelease counts only on the preview channel.
        Assert.False(NewerReleaseForChannel("v9.0.0-beta", "1.0.0", Stable));
        Assert.True(NewerReleaseForChannel("v9.0.0-beta", "1.0.0", StableAndPrerelease));
        // A tag that is not a version is never reported as newer, while comparing it directly
        // throws ArgumentException.
        Assert.False(NewerRelease("nightly", "1.0.0"));
        Assert.Throws<ArgumentException>(() => CompareReleaseVersions("nightly", "1.0.0"));
    }

    /// <summary>
    /// Only https on the default port, on the two release hosts, under the expected owner and
    /// repository, and with no fragment is accepted.
    /// </summary>
    [Theory]
    [InlineData(G + Asset, true)]
    [InlineData(Cn + "v1/a", true)]
    [InlineData("http://github.com/" + Asset, false)]
    [InlineData("https://github.com:8443/" + Asset, false)]
    [InlineData(G + Asset + "#x", false)]
    [InlineData("https://example.com/" + Asset, false)]
    [InlineData("https://github.com/x/PCL-Max/releases/download/v1/a", false)]
    public void AssetUrlsMustBeOwnDownloads(string Url, bool Expected) =>
        Assert.Equal(Expected, ValidAssetUrl(Url));

    [Fact]
    public void UnsafeReleasesRefused()
    {
        Assert.True(CanInstallPageRelease(Release(V, Gh)));
        // Without a checksum file, a release may not be installed.
        Assert.False(CanInstallPageRelease(Release(V, Gh, Sums: false)));
        var Borrowed = Release(V); // an asset of another tag
        // The executable now points at another tag's download, so it no longer matches the
        // release's tag and the release is refused.
        Borrowed["assets"]![0]!["browser_download_url"] = Cn + "v8.0.0/" + Exe;
        Assert.False(CanInstallPageRelease(Borrowed));
    }

    [Fact]
    public void LatestReleaseFallsBack()
    {
        // Only GitHub's latest URL is served, so asking Cnb first fails and GitHub's answer is
        // used.
        var Feeds = new Dictionary<string, object> { [GitHubLatestUrl] = Release(V, Gh) };
        string Find(UpdateSource Source, UpdateChannel Channel) => (string)FindLatestReleaseForChannel("1.0.0", Source, Channel, Feed(Feeds))["tag_name"]!;
        Assert.Equal(V, Find(Cnb, Stable));
        // Cnb now answers v1.0.0, which is no newer than the running 1.0.0, so GitHub's v9.0.0
        // still wins.
        Feeds[CnbManifestUrl] = Release("v1.0.0"); // not newer: GitHub is still asked
        Assert.Equal(V, Find(Cnb, Stable));
        Feeds[GitHubReleaseListUrl] = new JArray(Release(V, Gh), Release("v9.1.0-beta.2", Gh), Release("v9.1.0-beta.3", Cn));
        // beta.3 is passed over. It differs from beta.2 only in pointing its assets at the other
        // source.
        Assert.Equal("v9.1.0-beta.2", Find(GitHub, StableAndPrerelease));
        Feeds.Clear();
        // With no feeds, the failure is wrapped in a plain Exception whose inner exception is the
        // HttpRequestException.
        Assert.IsType<HttpRequestException>(Assert.Throws<Exception>(() => Find(GitHub, Stable)).InnerException);
    }

    [Fact]
    public void PageReleasesFallBackAndDedupe()
    {
        // v9.0.0 and V9.0.0 are the same version, and the beta is off the Stable channel.
        var Page = new JArray(Release(V), Release("V9.0.0"), Release("v8.1.0-beta"), Release("v8.0.0"));
        // Only the Cnb page URL is served, so the GitHub request fails and the list comes from
        // Cnb.
        var Found = GetPageReleases(GitHub, Stable,
            Feed(new() { ["https://cnb.cool/torranor/PCL-Max/-/releases?page_size=100&page=1"] = Page }));
        // The duplicate version is dropped keeping the first, and the beta is filtered out.
        Assert.Equal(new[] { V, "v8.0.0" }, Found.Select(Item => (string)Item["tag_name"]!));
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, true)]
    [InlineData(false, false, false)]
    public void DownloadChecksHashAndFallsBack(bool CnbGood, bool GitHubGood, bool Succeeds)
    {
        // Sums is one SHA256SUMS.txt line: the hash, two spaces, then the file name.
        string Staged = Directory.CreateTempSubdirectory().FullName + "/PCL_Max.exe", Sums = Hash + "  " + Exe;
        // One extra byte, so the hash no longer matches.
        byte[] Damaged = [.. Launcher, 0];
        // The Cnb release carries no GitHub URLs, so the fallback first looks the tag up through
        // the GitHub API.
        var Feeds = new Dictionary<string, object> {
            [Cn + V + "/SHA256SUMS.txt"] = Sums, [Cn + V + "/" + Exe] = CnbGood ? Launcher : Damaged,
            ["https://api.github.com/repos/torranor/PCL-Max/releases/tags/" + V] = Release(V, Gh),
            [Gh + V + "/SHA256SUMS.txt"] = Sums, [Gh + V + "/" + Exe] = GitHubGood ? Launcher : Damaged
        };
        string Download() => DownloadUpdate(Release(V), Staged, Feed(Feeds));
        // On success, the returned hash equals Hash and the staged file holds the true bytes.
        if (Succeeds) Assert.Equal(Launcher, Download() == Hash ? File.ReadAllBytes(Staged) : []);
        else Assert.Contains("SHA256", Assert.Throws<Exception>(Download).Message);
        // Mirrors that disagree on the checksum stop the update.
        Feeds[Gh + V + "/SHA256SUMS.txt"] = new string('0', 64) + "  " + Exe;
        // With Cnb's executable damaged, the fallback reads GitHub's checksum, which now differs
        // from Cnb's, and stops. When Cnb is good, GitHub is never read, so there is nothing to
        // check.
        if (!CnbGood) Assert.Contains("不一致", Assert.Throws<Exception>(Download).Message);
    }

    [Fact]
    public void ReplaceSwapsAndRollsBack()
    {
        var Folder = Directory.CreateTempSubdirectory().FullName + "/";
        string Staged = Folder + "staged.bin", Target = Folder + "PCL_Max.exe";
        byte[] Old = BundleFactory.EntryAssembly("LivingPCL", "LivingPCL");
        // LivingPCL-old.exe holds the old assembly and LivingPCL-notes.exe holds one byte. Only
        // the first is removed after a successful swap.
        foreach (var (Name, Data) in new[] { ("staged.bin", Launcher), ("PCL_Max.exe", Old), ("LivingPCL-old.exe", Old), ("LivingPCL-notes.exe", [1]) })
            File.WriteAllBytes(Folder + Name, Data);
        // The restart cannot start the new file here: the swap is undone.
        Assert.ThrowsAny<Exception>(() => ReplaceExecutable(Staged, Target, Hash, true));
        Assert.Equal(Old, File.ReadAllBytes(Target));
        // The failed restart put the old bytes back and left exactly the four files.
        Assert.Equal(4, Directory.GetFiles(Folder).Length);
        ReplaceExecutable(Staged, Target, Hash, false);
        Assert.Equal(Launcher, File.ReadAllBytes(Target));
        string[] Left = ["LivingPCL-notes.exe", "PCL_Max.exe", "staged.bin"];
        // The -old copy is gone, the notes file stays, and the staged file remains in place.
        Assert.Equal(Left, Directory.GetFiles(Folder).Select(Path.GetFileName).Order());
        // An unrelated target is never overwritten.
        File.WriteAllBytes(Target, [1]);
        // The target is one byte long, so the replace refuses it and leaves it unchanged.
        Assert.Throws<Exception>(() => ReplaceExecutable(Staged, Target, Hash, false));
        Assert.Equal([1], File.ReadAllBytes(Target));
    }

    [Fact]
    public void SessionLockOneHolderPerName()
    {
        // Guid-based names keep these locks apart from any other holder.
        string A = Guid.NewGuid() + "a", B = A + "b", C = A + "c";
        // Takes both names together, with a timeout of 0.
        var First = LauncherSessionLock.TryAcquire([A, B], 0);
        Assert.NotNull(First);
        Assert.Null(LauncherSessionLock.TryAcquire([B], 0));
        // C is free but B is held, so the call fails, and it lets C go again, as the next acquire
        // shows.
        Assert.Null(LauncherSessionLock.TryAcquire([C, B], 0)); // all or nothing: C is let go again
        using (var Third = LauncherSessionLock.TryAcquire([C], 0)) Assert.NotNull(Third);
        // Disposing on another thread still releases the names.
        var Releaser = new Thread(First.Dispose); // released from another thread
        Releaser.Start(); Releaser.Join();
        using var Again = LauncherSessionLock.TryAcquire([A, B], 0);
        Assert.NotNull(Again);
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(100, false)]
    public void ActivationRetries(int Misses, bool Expected)
    {
        int Calls = 0, Pauses = 0;
        var Brought = new List<IntPtr>();
        // The finder returns 0 for the first Misses calls and window 42 after that, and only 42
        // passes the check. Brought records each window brought forward, and the last callback
        // counts pauses. With 2 misses the third call succeeds; with 100 it gives up first.
        Assert.Equal(Expected, LauncherWindowActivation.RequestActivation(_ => Calls++ < Misses ? 0 : 42, (Window, _) => Window == 42, Brought.Add, _ => Pauses++));
        // Pauses fall only between tries, so Pauses is Calls - 1. On failure, nothing is brought
        // forward.
        Assert.Equal((Expected ? 42 : 0, Calls - 1), (Brought.Sum(Window => (int)Window), Pauses));
    }
}
