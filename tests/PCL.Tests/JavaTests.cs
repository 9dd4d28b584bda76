using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MeloongCore;
using PCLCS;
using Xunit;
using static PCL.ModMinecraft;

namespace PCL.Tests;

[CollectionDefinition("Java", DisableParallelization = true)]
public class JavaCollection;

/// <summary>
/// Each test gets its own AppData (XDG_CONFIG_HOME on Linux), so the runtime folder the code names is a temp
/// folder, and an empty Java list; both are put back afterwards. The refresh worker's page redraw (WPF) is
/// unhooked meanwhile.
/// </summary>
[Collection("Java")]
public class JavaTests : IDisposable
{
    readonly string? OldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly ConcurrentList<Java>? OldList = Configs.JavaList.Value;
    readonly string Root = Directory.CreateTempSubdirectory().FullName;
    string Runtime => Path.Combine(Root, ".minecraft", "runtime");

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

    static RedoableWorker Worker => ModJava.JavaListRefreshWorker!;

    static void Refresh(CancellationToken Token = default)
    {
        Worker.Start(Token);
        Worker.WaitIfRunningAsync().Wait();
    }

    /// <summary>A Java laid out as installed: bin/java.exe and the release file beside bin.</summary>
    Java Install(string Folder, string Version, string Arch = "x86_64", bool Release = true)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "bin"));
        File.WriteAllText(Path.Combine(Folder, "bin", "java.exe"), "exe");
        if (Release) File.WriteAllText(Path.Combine(Folder, "release"), $"IMPLEMENTOR=\"X\"\nJAVA_VERSION=\"{Version}\"\nOS_ARCH=\"{Arch}\"\n");
        return JavaUtils.Read(Path.Combine(Folder, "bin", "java.exe"))!;
    }

    McInstance Instance(string Json)
    {
        var Folder = Directory.CreateDirectory(Path.Combine(Root, "mmc", ".minecraft", "versions", "X")).FullName;
        File.WriteAllText(Path.Combine(Folder, "X.json"), Json);
        return new McInstance(Folder);
    }

    static string[] Paths() => Configs.JavaList.Value!.Select(J => J.JavaExePath).ToArray();

    [Fact]
    public void ScanListsInstalledJavasAndLeavesOutTheRest()
    {
        var Jdk = Install(Path.Combine(Runtime, "jdk17"), "17.0.8");
        var Jre = Install(Path.Combine(Runtime, "vendor", "jre8"), "1.8.0_351", "amd64");
        Install(Path.Combine(Runtime, "norelease"), "", Release: false);
        Directory.CreateDirectory(Path.Combine(Runtime, "empty", "bin"));
        Configs.JavaList.Value = [new Java { JavaExePath = Path.Combine(Root, "gone", "bin", "java.exe") }];

        Refresh();

        Assert.Equal([Jdk.JavaExePath, Jre.JavaExePath], Paths().Order());
        var Found = Configs.JavaList.Value!.Single(J => J.Equals(Jre));
        Assert.Equal((new Version(1, 8, 0, 351), "amd64", true), (Found.Version, Found.Architecture, Found.IsEnabled));
    }

    [Fact]
    public void RefreshWorkerKeepsOrderAndSwitchesAndHonoursItsToken()
    {
        var A = Install(Path.Combine(Runtime, "a"), "17");
        var B = Install(Path.Combine(Runtime, "b"), "21");
        Configs.JavaList.Value = [A, B];
        JavaRuntimePriority.Move(B, -1);
        Configs.JavaList.Edit((ref ConcurrentList<Java>? List) => List![0].IsEnabled = false);

        Refresh(new CancellationToken(true));
        Assert.False(Worker.LastSucceeded);

        Directory.Delete(Path.Combine(Runtime, "a"), true);
        var C = Install(Path.Combine(Runtime, "c"), "11");
        Refresh();
        Assert.True(Worker.LastSucceeded);
        Assert.Equal([B.JavaExePath, C.JavaExePath], Paths());
        Assert.False(Configs.JavaList.Value![0].IsEnabled);
    }

    [Theory]
    [InlineData("{id:'1.12.2',releaseTime:'2017-09-18T08:39:46+00:00'}", false, false, false, "Java 8 及以上", "1.8")]
    [InlineData("{id:'1.12.2',releaseTime:'2017-09-18T08:39:46+00:00',libraries:[{name:'net.minecraftforge:forge:1.12.2-14.23.5.2860'}]}", false, false, false, "Java 8", "1.8")]
    [InlineData("{id:'1.12.2',releaseTime:'2017-09-18T08:39:46+00:00',libraries:[{name:'net.minecraftforge:forge:1.12.2-14.23.5.2860'}]}", false, true, false, "Java 8 及以上", "1.8")]
    [InlineData("{id:'1.17.1',releaseTime:'2021-07-06T12:01:34+00:00'}", false, false, false, "Java 16 及以上", "16.0")]
    [InlineData("{id:'1.18.2',releaseTime:'2022-02-28T10:42:45+00:00'}", false, false, false, "Java 17 及以上", "17.0")]
    [InlineData("{id:'1.18.2',releaseTime:'2022-02-28T10:42:45+00:00'}", true, false, false, "Java 8 及以上", "1.8")]
    [InlineData("{id:'1.20.6',releaseTime:'2024-04-29T12:56:24+00:00'}", false, false, false, "Java 21 及以上", "21.0")]
    [InlineData("{id:'1.21.1'}", false, false, false, "Java 21 及以上", "21.0")]
    [InlineData("{id:'1.16.5',releaseTime:'2021-01-14T16:05:32+00:00',javaVersion:{majorVersion:17}}", true, false, false, "Java 17 及以上", "17.0")]
    [InlineData("{id:'1.16.5',releaseTime:'2021-01-14T16:05:32+00:00'}", false, false, true, "Java 8 及以上", "1.8.0.101")]
    public void RequirementFollowsTheVersionAndTheRetiredHeuristics(string Json, bool VariableRetired, bool ForgeRetired, bool Nide, string Text, string Min)
    {
        var Authority = new MmcLaunchAuthorityResult();
        if (VariableRetired) Authority.Retired.Add(("net.minecraft", MmcRetiredHeuristicKind.Variable));
        if (ForgeRetired) Authority.Retired.Add(("net.minecraftforge", MmcRetiredHeuristicKind.Java));
        var (Range, Label) = ModJava.GetManagedJavaRequirement(Instance(Json), Authority, Nide);
        Assert.Equal((Text, Version.Parse(Min)), (Label, Range.Min));
        Assert.Equal(Text == "Java 8", Range.Max is not null && !Range.Contains(new Version(9, 0)));
    }

    [Fact]
    public void SelectsTheFirstFitting64BitJavaAndHintsWhenNoneFits()
    {
        var Old32 = Install(Path.Combine(Root, "j17x86"), "17.0.1", "x86");
        var Java17 = Install(Path.Combine(Root, "j17"), "17.0.2");
        var Java21 = Install(Path.Combine(Root, "j21"), "21.0.1");
        Java21.IsEnabled = false;
        Configs.JavaList.Value = [Install(Path.Combine(Root, "j8"), "1.8.0_51"), Old32, Java17, Java21];

        Assert.Equal(Java17, ModJava.SelectOrDownloadJava(new ValueRange<Version>(new Version(17, 0)), false));
        Assert.Equal(Old32, ModJava.SelectOrDownloadJava(new ValueRange<Version>(new Version(17, 0), new Version(17, 0, 1)), false));
        Assert.Null(ModJava.SelectOrDownloadJava(new ValueRange<Version>(new Version(21, 0)), false));

        using var Server = new Mojang(new() { ["all.json"] = "{'windows-x64':{},'windows-x86':{},'windows-arm64':{}}" });
        Assert.Null(ModJava.SelectOrDownloadJava(new ValueRange<Version>(new Version(21, 0)), true));
        Assert.Contains("未找到满足要求（Java 21 及以上）的 Java", File.ReadAllText(Logger.LogFile));
    }

    [Fact]
    public void PinnedJavaWinsAndAnMmcOverrideComesFirst()
    {
        var Java8 = Install(Path.Combine(Root, "j8"), "1.8.0_351");
        var Java17 = Install(Path.Combine(Root, "j17"), "17.0.2");
        var Java21 = Install(Path.Combine(Root, "j21"), "21.0.1");
        Configs.JavaList.Value = [Java8, Java17];
        var Game = Instance("{id:'1.18.2',releaseTime:'2022-02-28T10:42:45+00:00'}");
        Assert.Equal(Java17, ModJava.SelectOrDownloadJava(Game, false));

        Settings.Set("VersionArgumentJavaSelect", Java8.JavaExePath, Game);
        Assert.Equal(Java8.JavaExePath, Settings.Get<string>("VersionArgumentJavaSelect", Game));
        Assert.Equal(Java8, ModJava.SelectOrDownloadJava(Game, false));

        File.WriteAllText(Path.Combine(Root, "mmc", "instance.cfg"), $"OverrideJavaLocation=true\nJavaPath={Java21.JavaExePath.Replace("java.exe", "javaw.exe")}\n");
        Assert.Equal(Java21, ModJava.SelectOrDownloadJava(Game, false));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DownloadsAMissingJavaIntoTheRuntimeFolderAndChecksItsFiles(bool Corrupt)
    {
        var Exe = "java bytes";
        var Release = "JAVA_VERSION=\"17.0.9\"\nOS_ARCH=\"x86_64\"\n";
        string Entry(string Name, string Text) => $"'{Name}':{{type:'file',downloads:{{raw:{{url:'{{root}}{Name.Replace('/', '_')}',size:{Text.Length},sha1:'{Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Text)))}'}}}}}}";
        using var Server = new Mojang(new()
        {
            ["all.json"] = "{'windows-x64':{'java-runtime-test':[{manifest:{url:'{root}m.json'},version:{name:'17.0.9'}}],'jre-legacy':[{manifest:{url:'{root}x.json'},version:{name:'8u51'}}]}}",
            ["m.json"] = $"{{files:{{bin:{{type:'directory'}},{Entry("bin/java.exe", Exe)},{Entry("release", Release)}}}}}",
            ["bin_java.exe"] = Corrupt ? "java byteX" : Exe,
            ["release"] = Release
        });
        var Target = Path.Combine(Runtime, "java-runtime-test");

        var Java = ModJava.SelectOrDownloadJava(new ValueRange<Version>(new Version(17, 0)), true);

        if (Corrupt)
        {
            Assert.Null(Java);
            Assert.False(Directory.Exists(Target));
            return;
        }
        Assert.Equal((Path.Combine(Target, "bin", "java.exe"), new Version(17, 0, 9)), (Java!.JavaExePath, Java.Version));
        Assert.Equal(Exe, File.ReadAllText(Java.JavaExePath));
        Assert.Equal([Java.JavaExePath], Paths());
    }

    /// <summary>
    /// A loopback stand-in for Mojang's hosts: ModNet's client is rebuilt over a transport that sends every
    /// request to it, answered by the last part of the path; "{root}" in an answer is the stand-in's address.
    /// </summary>
    sealed class Mojang : DelegatingHandler
    {
        readonly HttpListener Listener = new();
        readonly HttpMessageHandler OldTransport = ModNet.Transport;
        static readonly FieldInfo Client = typeof(ModNet).GetField("_Client", BindingFlags.NonPublic | BindingFlags.Static)!;
        readonly string Address = $"http://127.0.0.1:{Random.Shared.Next(20000, 60000)}/";

        public Mojang(Dictionary<string, string> Answers) : base(new SocketsHttpHandler())
        {
            Listener.Prefixes.Add(Address);
            Listener.Start();
            Task.Run(() =>
            {
                while (Listener.IsListening)
                {
                    var Context = Listener.GetContext();
                    if (Answers.TryGetValue(Context.Request.Url!.Segments[^1], out var Answer))
                        Context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(Answer.Replace("{root}", Address)));
                    else Context.Response.StatusCode = 404;
                    Context.Response.Close();
                }
            });
            ModNet.Transport = this;
            Client.SetValue(null, null);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token)
        {
            Request.RequestUri = new Uri(new Uri(Address), Request.RequestUri!.PathAndQuery);
            return base.SendAsync(Request, Token);
        }

        protected override void Dispose(bool Disposing)
        {
            ModNet.Transport = OldTransport;
            Client.SetValue(null, null);
            Listener.Close();
            base.Dispose(Disposing);
        }
    }
}
