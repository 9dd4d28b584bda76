/*
 * Tests Java discovery, the refresh worker, an instance's Java requirement, Java selection and the
 * managed download, with every path under a temporary Root. XDG_CONFIG_HOME is pointed at Root,
 * and the global Java list and the worker's event hooks are swapped in the constructor and
 * restored in Dispose. Install fakes an installed runtime and Instance writes a version JSON.
 * Mojang redirects ModNet's transport to a Loopback server, so downloads read prepared manifests
 * and files.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MeloongCore;
using PCLCS;
using PCLLF.MMCC.Core;
using Xunit;
using static PCL.ModMinecraft;

namespace PCL.Tests;

/// <summary>
/// Disabling parallel runs keeps these tests away from every other collection, since they change
/// process-wide environment and static state.
/// </summary>
[CollectionDefinition("Java", DisableParallelization = true)]
public class JavaCollection;

// Own AppData (so runtime folder) and an empty Java list per test; the worker's page redraw (WPF) is unhooked.
[Collection("Java")]
public class JavaTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the values from before
    /// each test changes them.
    /// </summary>
    readonly string? OldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly ConcurrentList<Java>? OldList = Configs.JavaList.Value;
    readonly string Root = Directory.CreateTempSubdirectory().FullName;
    string Runtime => Path.Combine(Root, ".minecraft", "runtime");
    /// <summary>
    /// The static worker that rescans Java runtimes. Its Started and Stopped events normally call
    /// UpdateJavaLists.
    /// </summary>
    static RedoableWorker Worker => ModJava.JavaListRefreshWorker!;
    /// <summary>
    /// Target is either a version range or an instance. With Fix true, a missing Java is downloaded
    /// or a hint is logged, as the tests below show.
    /// </summary>
    static Java Pick(OneOf<ValueRange<Version>, McInstance> Target, bool Fix = false) => ModJava.SelectOrDownloadJava(Target, Fix);

    public JavaTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        Configs.JavaList.Value = [];
        Worker.Started -= ModJava.UpdateJavaLists;
        Worker.Stopped -= ModJava.UpdateJavaLists;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", OldConfig);
        Configs.JavaList.Value = OldList;
        Worker.Started += ModJava.UpdateJavaLists;
        Worker.Stopped += ModJava.UpdateJavaLists;
    }

    /// <summary>
    /// Starts a rescan with Token and blocks until it ends, so assertions see the finished list.
    /// </summary>
    static void Refresh(CancellationToken Token = default) { Worker.Start(Token); Worker.WaitIfRunningAsync().Wait(); }
    /// <summary>
    /// Sets the minimum at Major.0 with an optional maximum; for example, From(17) means 17.0 and
    /// above.
    /// </summary>
    static ValueRange<Version> From(int Major, Version? Max = null) => new(new Version(Major, 0), Max);
    static string[] Paths() => Configs.JavaList.Value!.Select(J => J.JavaExePath).ToArray();

    // A Java as installed: bin/java.exe and the release file beside bin.
    Java Install(string Name, string Version, string Arch = "x86_64", bool Release = true)
    {
        var Exe = Path.Combine(Directory.CreateDirectory(Path.Combine(Runtime, Name, "bin")).FullName, "java.exe");
        File.WriteAllText(Exe, "exe");
        if (Release) File.WriteAllText(Path.Combine(Runtime, Name, "release"), $"JAVA_VERSION=\"{Version}\"\nOS_ARCH=\"{Arch}\"\n");
        return new() { JavaExePath = Exe, Version = System.Version.TryParse(Version.Replace("1.8.0_", "1.8.0."), out var V) ? V : null, Architecture = Arch };
    }

    McInstance Instance(string Json)
    {
        // The instance sits under Root/mmc/.minecraft, so an instance.cfg written in Root/mmc
        // applies to it.
        var Folder = Directory.CreateDirectory(Path.Combine(Root, "mmc", ".minecraft", "versions", "X")).FullName;
        File.WriteAllText(Path.Combine(Folder, "X.json"), Json);
        return new(Folder);
    }

    [Fact]
    public void ScanListsInstalledJavasAndLeavesOutTheRest()
    {
        var Jdk = Install("jdk17", "17.0.8");
        var Jre = Install(Path.Combine("vendor", "jre8"), "1.8.0_351", "amd64");
        Install("norelease", "", Release: false);
        Directory.CreateDirectory(Path.Combine(Runtime, "empty", "bin"));
        // A listed Java whose file no longer exists must be dropped by the scan.
        Configs.JavaList.Value = [new Java { JavaExePath = Path.Combine(Root, "gone", "bin", "java.exe") }];

        Refresh();

        // Only runtimes with both java.exe and a release file are kept, so norelease, the empty
        // bin folder and the missing Java drop out. vendor/jre8, one level deeper, is still found,
        // enabled, with the version and arch from its release file.
        Assert.Equal([Jdk.JavaExePath, Jre.JavaExePath], Paths().Order());
        var Found = Configs.JavaList.Value!.Single(J => J.Equals(Jre));
        Assert.Equal((Jre.Version, "amd64", true), (Found.Version, Found.Architecture, Found.IsEnabled));
    }

    [Fact]
    public void RefreshWorkerKeepsOrderAndSwitchesAndHonoursItsToken()
    {
        Java A = Install("a", "17.0"), B = Install("b", "21.0");
        Configs.JavaList.Value = [A, B];
        // Move(B, -1) puts B before A, and then the first entry, which is now B, is disabled.
        JavaRuntimePriority.Move(B, -1);
        Configs.JavaList.Edit((ref ConcurrentList<Java>? List) => List![0].IsEnabled = false);

        // An already cancelled token makes the run fail, so LastSucceeded is false.
        Refresh(new CancellationToken(true));
        Assert.False(Worker.LastSucceeded);

        // With A's folder removed and C installed, the rescan keeps B first with its switch off,
        // drops A and appends C.
        Directory.Delete(Path.Combine(Runtime, "a"), true);
        var C = Install("c", "11.0");
        Refresh();
        Assert.Equal((true, $"{B.JavaExePath} {C.JavaExePath}", false), (Worker.LastSucceeded, string.Join(" ", Paths()), Configs.JavaList.Value![0].IsEnabled));
    }

    /// <summary>
    /// A library entry marking the instance as Forge, written in the same loose JSON the instance
    /// files use.
    /// </summary>
    const string Forge = ",libraries:[{name:'net.minecraftforge:forge:1.12.2-14.23.5'}]";

    [Theory]
    [InlineData("1.12.2','2017-09-18'", "", "Java 8 及以上", "1.8")]
    [InlineData("1.12.2','2017-09-18'" + Forge, "", "Java 8", "1.8")]
    [InlineData("1.12.2','2017-09-18'" + Forge, "F", "Java 8 及以上", "1.8")]
    [InlineData("1.17.1','2021-07-06'", "", "Java 16 及以上", "16.0")]
    [InlineData("1.18.2','2022-02-28'", "", "Java 17 及以上", "17.0")]
    [InlineData("1.18.2','2022-02-28'", "M", "Java 8 及以上", "1.8")]
    [InlineData("1.20.6','2024-04-29'", "", "Java 21 及以上", "21.0")]
    [InlineData("1.21.1',''", "", "Java 21 及以上", "21.0")]
    [InlineData("1.16.5','2021-01-14',javaVersion:{majorVersion:17}", "M", "Java 17 及以上", "17.0")]
    [InlineData("1.16.5','2021-01-14'", "N", "Java 8 及以上", "1.8.0.101")]
    public void RequirementFollowsTheVersionAndTheRetiredHeuristics(string IdAndDate, string Flags, string Text, string Min)
    {
        // M retires the net.minecraft Java heuristic, F retires Forge's, and N passes true as the
        // third argument. Forge on 1.12.2 gets an exact Java 8 label until F lifts it, and M drops
        // 1.18.2 to 8. With M, an explicit majorVersion 17 still wins, and N raises 1.16.5 to
        // 1.8.0.101.
        var Authority = new MmcLaunchAuthorityResult();
        if (Flags == "M") Authority.Retired.Add(("net.minecraft", MmcRetiredHeuristicKind.Java));
        if (Flags == "F") Authority.Retired.Add(("net.minecraftforge", MmcRetiredHeuristicKind.Java));
        // Splices the id and date into {id:'…',releaseTime:'…'}; for example, 1.17.1','2021-07-06'
        // becomes id 1.17.1 with that release time.
        var (Range, Label) = ModJava.GetManagedJavaRequirement(Instance("{id:'" + IdAndDate.Replace("','", "',releaseTime:'") + "}"), Authority, Flags == "N");
        Assert.Equal((Text, Version.Parse(Min)), (Label, Range.Min));
    }

    [Fact]
    public void SelectsTheFirstFitting64BitJavaAndHintsWhenNoneFits()
    {
        Java X86 = Install("x86", "17.0.1", "x86"), J17 = Install("j17", "17.0.2"), J21 = Install("j21", "21.0.1");
        J21.IsEnabled = false;
        Configs.JavaList.Value = [Install("j8", "1.8.0_51"), X86, J17, J21];

        // List order decides. j8 is too old, X86 is passed over because a 64-bit J17 fits, and J21
        // is disabled, so From(21) finds nothing. Capping the range at 17.0.1 excludes J17, so X86
        // is chosen.
        Assert.Equal(J17, Pick(From(17)));
        Assert.Equal(X86, Pick(From(17, new Version(17, 0, 1))));
        Assert.Null(Pick(From(21)));

        // The manifest lists no runtimes, so even with Fix the result is null, and a red hint
        // naming the requirement is logged. The log is read from its earlier length so only new
        // lines count.
        using var Server = new Mojang(new() { ["all.json"] = "{'windows-x64':{},'windows-x86':{},'windows-arm64':{}}" });
        var Before = File.Exists(Logger.LogFile) ? new FileInfo(Logger.LogFile).Length : 0;
        Assert.Null(Pick(From(21), true));
        Assert.Contains("提示（Red）：未找到满足要求（Java 21 及以上）的 Java", Encoding.UTF8.GetString(File.ReadAllBytes(Logger.LogFile)[(int)Before..]));
    }

    [Fact]
    public void PinnedJavaWinsAndAnMmcOverrideComesFirst()
    {
        Java J8 = Install("j8", "1.8.0_351"), J17 = Install("j17", "17.0.2"), J21 = Install("j21", "21.0.1");
        Configs.JavaList.Value = [J8, J17];
        var Game = Instance("{id:'1.18.2',releaseTime:'2022-02-28'}");
        Assert.Equal(J17, Pick(Game));

        Settings.Set("VersionArgumentJavaSelect", J8.JavaExePath, Game);
        Assert.Equal(J8, Pick(Game));

        File.WriteAllText(Path.Combine(Root, "mmc", "instance.cfg"), $"OverrideJavaLocation=true\nJavaPath={J21.JavaExePath.Replace("java.exe", "javaw.exe")}\n");
        Assert.Equal(J21, Pick(Game));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DownloadsAMissingJavaAndChecksItsFiles(bool Corrupt)
    {
        string Exe = "java bytes", Release = "JAVA_VERSION=\"17.0.9\"\n";
        // Builds a manifest file entry with a URL under {root}, where slashes become underscores
        // to match the server's last-segment lookup, plus the size and hex sha1 of Text.
        string Entry(string Name, string Text) => $"'{Name}':{{type:'file',downloads:{{raw:{{url:'{{root}}{Name.Replace('/', '_')}',size:{Text.Length},sha1:'{Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Text)))}'}}}}}}";
        // all.json offers java-runtime-test at 17.0.9 for windows-x64, and m.json lists bin,
        // java.exe and release. The corrupt java.exe keeps the same length and differs in one
        // character, so only the sha1 check can catch it.
        using var Server = new Mojang(new()
        {
            ["all.json"] = "{'windows-x64':{'java-runtime-test':[{manifest:{url:'{root}m.json'},version:{name:'17.0.9'}}],jre:[{version:{name:'8u51'}}]}}",
            ["m.json"] = $"{{files:{{bin:{{type:'directory'}},{Entry("bin/java.exe", Exe)},{Entry("release", Release)}}}}}",
            ["bin_java.exe"] = Corrupt ? "java byteX" : Exe,
            ["release"] = Release
        });
        var Target = Path.Combine(Runtime, "java-runtime-test");

        var Java = Pick(From(17), true);

        // A file failing its check: no Java, no partial folder.
        Assert.Equal(Corrupt ? (null, false) : (new Version(17, 0, 9), true), (Java?.Version, Directory.Exists(Target)));
        // On success the runtime lands in runtime/java-runtime-test and is the only Java in the
        // list.
        if (!Corrupt) Assert.Equal((Exe, Path.Combine(Target, "bin", "java.exe")), (File.ReadAllText(Java!.JavaExePath), Paths().Single()));
    }

    // Loopback stand-in for Mojang: ModNet's transport sends every request here.
    sealed class Mojang : DelegatingHandler
    {
        readonly Loopback Server;
        /// <summary>
        /// Read before the constructor swaps the transport, so Dispose can put it back.
        /// </summary>
        readonly HttpMessageHandler OldTransport = ModNet.Transport;

        public Mojang(Dictionary<string, string> Answers) : base(new SocketsHttpHandler())
        {
            // Answers are found by the last URL segment. {root} is replaced with this server's
            // address so manifest URLs point back here.
            Server = new(Context => Loopback.Reply(Context.Response,
                Answers.TryGetValue(Context.Request.Url!.Segments[^1], out var Answer) ? Encoding.UTF8.GetBytes(Answer.Replace("{root}", Server.Root)) : null));
            ModNet.Transport = this;
        }

        /// <summary>
        /// Every request, whatever its host, is resent to the loopback root with the same path and
        /// query. [1..] drops the leading slash that Root already ends with.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token) =>
            base.SendAsync(new(Request.Method, Server.Root + Request.RequestUri!.PathAndQuery[1..]), Token);

        protected override void Dispose(bool Disposing)
        {
            // Restores the transport before closing the server, so later requests don't reach a
            // closed loopback.
            ModNet.Transport = OldTransport;
            Server.Dispose();
            base.Dispose(Disposing);
        }
    }
}
