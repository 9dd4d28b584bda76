using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;
using static PCL.ModLauncherUpdate;

namespace PCL.Tests;

[CollectionDefinition("LauncherUpdate", DisableParallelization = true)]
public class LauncherUpdateCollection;

[Collection("LauncherUpdate")]
public class LauncherUpdateTests
{
    private const string GitHub = "https://github.com/torranor/PCL-Max/releases/download/";
    private const string Cnb = "https://cnb.cool/torranor/PCL-Max/-/releases/download/";
    private static readonly byte[] Launcher = BundleFactory.EntryAssembly("PCL_Max", "PCL_Max");
    private static readonly string LauncherHash = Convert.ToHexStringLower(SHA256.HashData(Launcher));

    private static JObject Release(string Tag, string Prefix = Cnb, bool Sums = true, long Size = 100)
    {
        var Assets = new JArray(new JObject { ["name"] = "PCL_Max_x64.exe", ["size"] = Size, ["browser_download_url"] = Prefix + Tag + "/PCL_Max_x64.exe" });
        if (Sums) Assets.Add(new JObject { ["name"] = "SHA256SUMS.txt", ["size"] = 1, ["browser_download_url"] = Prefix + Tag + "/SHA256SUMS.txt" });
        return new JObject { ["tag_name"] = Tag, ["draft"] = false, ["prerelease"] = Tag.Contains('-'), ["assets"] = Assets, ["body"] = "notes" };
    }

    /// <summary>Stands in for the release feeds: each address answers from the map, anything else is a 404.</summary>
    private static UpdateTransport Feed(Dictionary<string, object> Map)
    {
        object Get(string Url) => Map.TryGetValue(Url, out var Value) ? Value : throw new HttpRequestException("404 " + Url);
        return new UpdateTransport
        {
            ReadJson = Url => (JObject)Get(Url), ReadReleaseList = Url => (JArray)Get(Url), ReadText = Url => (string)Get(Url),
            Download = (Url, Target, _) => File.WriteAllBytes(Target, (byte[])Get(Url))
        };
    }

    /// <summary>Plays the interface thread: records what is sent to it instead of running it.</summary>
    private sealed class UiRecorder : SynchronizationContext
    {
        internal int Posts;
        public override void Post(SendOrPostCallback d, object? state) => Posts++;
        public override void Send(SendOrPostCallback d, object? state) => Posts++;
    }

    [Fact]
    public void ChannelAndSourceComeFromSettingsAndOnlyPreviewsAsk()
    {
        var (Context, Thread) = (ModBase.UiContext, ModBase.UiThread);
        var Ui = new UiRecorder();
        (ModBase.UiContext, ModBase.UiThread) = (Ui, new Thread(() => { }));
        try
        {
            Settings.Set("ToolLauncherUpdateChannel", 0);
            Assert.False(ChangeUpdateChannel(2, () => true));
            Assert.False(ChangeUpdateChannel(1, () => false));
            Assert.Equal(UpdateChannel.Stable, PreferredUpdateChannel());
            Assert.Equal(0, Ui.Posts);
            Assert.True(ChangeUpdateChannel(1, () => true));
            Assert.Equal(UpdateChannel.StableAndPrerelease, PreferredUpdateChannel());
            Assert.Equal(1, Ui.Posts); // the settings shell is asked to drop the deferred-update mark
            Assert.True(ChangeUpdateChannel(0, () => throw new InvalidOperationException("asked")));
            Assert.Equal(0, Settings.Get<int>("ToolLauncherUpdateChannel"));
        }
        finally { (ModBase.UiContext, ModBase.UiThread) = (Context, Thread); }
        Settings.Set("ToolLauncherUpdateSource", 1);
        Assert.Equal(UpdateSource.GitHub, PreferredUpdateSource());
        Settings.Set("ToolLauncherUpdateSource", 0);
        Assert.Equal(UpdateSource.Cnb, PreferredUpdateSource());
    }

    [Theory]
    [InlineData("dev_edition", "v0.3.2", 1)]
    [InlineData("dev_edition", "v0.3.3", -1)]
    [InlineData("dev_edition", "v0.3.2-beta", 1)]
    [InlineData("v1.0.0-beta.10", "v1.0.0-beta.9", 1)]
    [InlineData("v1.0.0-rc1", "1.0.0-rc.1", 0)]
    [InlineData("1.0.0", "v1.0.0.0", 0)]
    [InlineData("v1.0.0", "v1.0.0-rc.1", 1)]
    [InlineData("v1.0.0-1", "v1.0.0-a", -1)]
    [InlineData("v1.0.0-beta", "v1.0.0-beta.1", -1)]
    public void ReleaseVersionsOrder(string First, string Second, int Expected)
    {
        Assert.Equal(Expected, Math.Sign(CompareReleaseVersions(First, Second)));
        Assert.Equal(-Expected, Math.Sign(CompareReleaseVersions(Second, First)));
    }

    [Fact]
    public void PreviewsAreNewerOnlyOnThePreviewChannel()
    {
        Assert.False(NewerReleaseForChannel("v9.0.0-beta", "v1.0.0", UpdateChannel.Stable));
        Assert.True(NewerReleaseForChannel("v9.0.0-beta", "v1.0.0", UpdateChannel.StableAndPrerelease));
        Assert.True(NewerRelease("v9.0.0", "dev_edition"));
        Assert.False(NewerRelease("nightly", "v1.0.0"));
        Assert.Throws<ArgumentException>(() => CompareReleaseVersions("nightly", "v1.0.0"));
    }

    [Theory]
    [InlineData(GitHub + "v1.0.0/a.exe", true)]
    [InlineData(Cnb + "v1.0.0/a.exe", true)]
    [InlineData("http://github.com/torranor/PCL-Max/releases/download/v1.0.0/a.exe", false)]
    [InlineData("https://github.com:8443/torranor/PCL-Max/releases/download/v1.0.0/a.exe", false)]
    [InlineData("https://user@github.com/torranor/PCL-Max/releases/download/v1.0.0/a.exe", false)]
    [InlineData("https://github.com/torranor/PCL-Max/releases/download/v1.0.0/a.exe#x", false)]
    [InlineData("https://github.com/other/PCL-Max/releases/download/v1.0.0/a.exe", false)]
    [InlineData("https://example.com/torranor/PCL-Max/releases/download/v1.0.0/a.exe", false)]
    public void AssetAddressesMustBeTheProjectsOwnDownloads(string Url, bool Expected) =>
        Assert.Equal(Expected, ValidAssetUrl(Url));

    [Fact]
    public void ReleasesWithoutHashAssetOrWithForeignAssetsAreRefused()
    {
        Assert.True(CanInstallPageRelease(Release("v9.0.0", GitHub)));
        Assert.False(CanInstallPageRelease(Release("v9.0.0", GitHub, Sums: false)));
        Assert.False(CanInstallPageRelease(Release("v9.0.0", GitHub, Size: 0)));
        var Borrowed = Release("v9.0.0");
        Borrowed["assets"]![0]!["browser_download_url"] = Cnb + "v8.0.0/PCL_Max_x64.exe";
        Assert.False(CanInstallPageRelease(Borrowed));
        var Mislabelled = Release("v9.0.0-rc.1");
        Mislabelled["prerelease"] = false;
        Assert.False(CanInstallPageRelease(Mislabelled));
    }

    [Fact]
    public void LatestReleaseFallsBackToTheOtherSourceAndThrowsOnlyWhenAllFail()
    {
        var Feeds = new Dictionary<string, object> { [GitHubLatestUrl] = Release("v9.0.0", GitHub) };
        Assert.Equal("v9.0.0", FindLatestReleaseForChannel("v1.0.0", UpdateSource.Cnb, UpdateChannel.Stable, Feed(Feeds))["tag_name"]);
        // CNB answers with a release that is not newer: GitHub is still asked.
        Feeds[CnbManifestUrl] = Release("v1.0.0");
        Assert.Equal("v9.0.0", FindLatestReleaseForChannel("v1.0.0", UpdateSource.Cnb, UpdateChannel.Stable, Feed(Feeds))["tag_name"]);
        Feeds[GitHubReleaseListUrl] = new JArray(Release("v9.0.0", GitHub), Release("v9.1.0-beta.2", GitHub), Release("v9.1.0-beta.3", Cnb));
        Assert.Equal("v9.1.0-beta.2", FindLatestReleaseForChannel("v1.0.0", UpdateSource.GitHub, UpdateChannel.StableAndPrerelease, Feed(Feeds))["tag_name"]);
        var Failure = Assert.Throws<Exception>(() => FindLatestReleaseForChannel("v1.0.0", UpdateSource.GitHub, UpdateChannel.Stable, Feed([])));
        Assert.IsType<HttpRequestException>(Failure.InnerException);
    }

    [Fact]
    public void PageReleasesFallBackAndCollapseRepeatedTags()
    {
        var Feeds = new Dictionary<string, object>
        {
            ["https://cnb.cool/torranor/PCL-Max/-/releases?page_size=100&page=1"] =
                new JArray(Release("v9.0.0"), Release("V9.0.0"), Release("v8.1.0-beta"), Release("v8.0.0"))
        };
        var Tags = GetPageReleases(UpdateSource.GitHub, UpdateChannel.Stable, Feed(Feeds)).Select(Item => (string)Item["tag_name"]!);
        Assert.Equal(new[] { "v9.0.0", "v8.0.0" }, Tags);
    }

    [Theory]
    [InlineData(true, true, true)]    // CNB serves the release
    [InlineData(false, true, true)]   // CNB file is damaged: GitHub's copy with the same checksum is used
    [InlineData(false, false, false)] // damaged on both mirrors
    public void DownloadChecksTheHashAndFallsBackToTheOtherMirror(bool CnbGood, bool GitHubGood, bool Succeeds)
    {
        var Folder = Directory.CreateTempSubdirectory().FullName;
        string Staged = Path.Combine(Folder, "PCL_Max.exe"), Sums = LauncherHash + "  PCL_Max_x64.exe\n";
        byte[] Damaged = [.. Launcher, 0];
        var Feeds = new Dictionary<string, object>
        {
            [Cnb + "v9.0.0/SHA256SUMS.txt"] = Sums, [Cnb + "v9.0.0/PCL_Max_x64.exe"] = CnbGood ? Launcher : Damaged,
            ["https://api.github.com/repos/torranor/PCL-Max/releases/tags/v9.0.0"] = Release("v9.0.0", GitHub),
            [GitHub + "v9.0.0/SHA256SUMS.txt"] = Sums, [GitHub + "v9.0.0/PCL_Max_x64.exe"] = GitHubGood ? Launcher : Damaged
        };
        if (Succeeds)
        {
            Assert.Equal(LauncherHash, DownloadUpdate(Release("v9.0.0"), Staged, Feed(Feeds)));
            Assert.Equal(Launcher, File.ReadAllBytes(Staged));
        }
        else Assert.Contains("SHA256", Assert.Throws<Exception>(() => DownloadUpdate(Release("v9.0.0"), Staged, Feed(Feeds))).Message);
        // A mirror that publishes another checksum for the same tag stops the update.
        Feeds[GitHub + "v9.0.0/SHA256SUMS.txt"] = new string('0', 64) + "  PCL_Max_x64.exe";
        if (!CnbGood) Assert.Contains("不一致", Assert.Throws<Exception>(() => DownloadUpdate(Release("v9.0.0"), Staged, Feed(Feeds))).Message);
    }

    [Fact]
    public void ReplaceSwapsTheLauncherAndRollsBackWhenTheRestartFails()
    {
        var Folder = Directory.CreateTempSubdirectory().FullName;
        string Staged = Path.Combine(Folder, "staged.bin"), Target = Path.Combine(Folder, "PCL_Max.exe");
        byte[] Old = BundleFactory.EntryAssembly("LivingPCL", "LivingPCL");
        File.WriteAllBytes(Staged, Launcher);
        File.WriteAllBytes(Target, Old);
        File.WriteAllBytes(Path.Combine(Folder, "LivingPCL-old.exe"), Old);
        File.WriteAllBytes(Path.Combine(Folder, "LivingPCL-notes.exe"), [1, 2, 3]);
        // The restart cannot start the new file here, so the swap is undone.
        Assert.ThrowsAny<Exception>(() => ReplaceExecutable(Staged, Target, LauncherHash, true));
        Assert.Equal(Old, File.ReadAllBytes(Target));
        Assert.Equal(4, Directory.GetFiles(Folder).Length);
        ReplaceExecutable(Staged, Target, LauncherHash, false);
        Assert.Equal(Launcher, File.ReadAllBytes(Target));
        Assert.Equal(new[] { "LivingPCL-notes.exe", "PCL_Max.exe", "staged.bin" }, Directory.GetFiles(Folder).Select(Path.GetFileName).Order());
        // An unrelated file is never overwritten; a wrong checksum never reaches the target.
        File.WriteAllBytes(Target, [1, 2, 3]);
        Assert.Throws<Exception>(() => ReplaceExecutable(Staged, Target, LauncherHash, false));
        Assert.Throws<Exception>(() => ReplaceExecutable(Staged, Path.Combine(Folder, "new.exe"), new string('0', 64), false));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Target));
        Assert.False(File.Exists(Path.Combine(Folder, "new.exe")));
    }

    [Fact]
    public void SessionLockAdmitsOneHolderPerName()
    {
        string A = "pcl-test-" + Guid.NewGuid().ToString("N"), B = "pcl-test-" + Guid.NewGuid().ToString("N"), C = "pcl-test-" + Guid.NewGuid().ToString("N");
        var First = LauncherSessionLock.TryAcquire([A, B], 0);
        Assert.NotNull(First);
        Assert.Null(LauncherSessionLock.TryAcquire([B], 0));
        // All or nothing: C is let go again when B cannot be taken.
        Assert.Null(LauncherSessionLock.TryAcquire([C, B], 0));
        using (var Third = LauncherSessionLock.TryAcquire([C], 0)) Assert.NotNull(Third);
        var Releaser = new Thread(First.Dispose); // released from another thread
        Releaser.Start();
        Releaser.Join();
        using var Again = LauncherSessionLock.TryAcquire([A, B], 0);
        Assert.NotNull(Again);
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(100, false)]
    public void ActivationRetriesUntilTheWindowExists(int Misses, bool Expected)
    {
        int Calls = 0, Pauses = 0;
        var Brought = new List<IntPtr>();
        bool Result = LauncherWindowActivation.RequestActivation(_ => Calls++ < Misses ? IntPtr.Zero : 42,
            (Window, _) => Window == 42, Brought.Add, _ => Pauses++);
        Assert.Equal(Expected, Result);
        Assert.Equal(Expected ? new[] { (IntPtr)42 } : [], Brought);
        Assert.Equal(Calls - 1, Pauses);
    }
}
