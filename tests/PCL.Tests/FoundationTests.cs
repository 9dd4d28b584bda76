/*
 * Tests foundation pieces: Java priority order in Configs.JavaList, the directory scanner,
 * LoaderDownload checking size and hash, the client's redirect handling, and instance locks. The
 * class runs in the Foundation collection with parallelisation off. Write sends UTF-8 text as a
 * loopback response body.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MeloongCore;
using PCLCS;
using Xunit;

namespace PCL.Tests;

/// <summary>Shared state (the Java list, instance locks, the running games) is touched, so these run apart from the parallel tests.</summary>
[CollectionDefinition("Foundation", DisableParallelization = true)]
public class FoundationCollection;

[Collection("Foundation")]
public class FoundationTests
{
    private static void Write(HttpListenerResponse Response, string Text)
    {
        var Bytes = Encoding.UTF8.GetBytes(Text);
        Response.OutputStream.Write(Bytes);
    }

    [Fact]
    public void JavaPriorityMovesOnePlaceAndIgnoresMissingEntriesAndEnds()
    {
        Java A = new() { JavaExePath = "/a/java" }, B = new() { JavaExePath = "/b/java" }, C = new() { JavaExePath = "/c/java" };
        // The shared Java list is saved and restored in finally, so other tests see it unchanged.
        var Old = Configs.JavaList.Value;
        try
        {
            Configs.JavaList.Value = new ConcurrentList<Java>([A, B, C]);
            // Moving C up one place swaps it with B: [A, B, C] becomes [A, C, B].
            JavaRuntimePriority.Move(C, -1);
            Assert.Equal([A, C, B], Configs.JavaList.Value!.ToList());
            // A is already first and B already last, so these moves, and the move of an entry that
            // is not in the list, leave the order as it was.
            JavaRuntimePriority.Move(A, -1);
            JavaRuntimePriority.Move(B, 1);
            JavaRuntimePriority.Move(new Java { JavaExePath = "/x/java" }, 1);
            Assert.Equal([A, C, B], Configs.JavaList.Value!.ToList());
            // Moving A down one place swaps it with C, which gives [C, A, B].
            JavaRuntimePriority.Move(A, 1);
            Assert.Equal([C, A, B], Configs.JavaList.Value!.ToList());
        }
        finally { Configs.JavaList.Value = Old; }
    }

    [Fact]
    public void DirectoryScannerListsSubfoldersAndSeesFiles()
    {
        var Root = Directory.CreateTempSubdirectory();
        Directory.CreateDirectory(Path.Combine(Root.FullName, "empty"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Root.FullName, "full", "deep")).FullName, "a.txt"), "x");

        // Only the direct subfolders are returned, not "deep".
        var Found = McInstanceDirectoryScanner.GetDirectories(Root.FullName);
        Assert.Equal(["empty", "full"], Found.Select(D => D.Name).Order());
        Assert.False(McInstanceDirectoryScanner.HasFiles(Found.Single(D => D.Name == "empty")));
        // HasFiles looks into nested folders: "full" holds its only file inside "deep".
        Assert.True(McInstanceDirectoryScanner.HasFiles(Found.Single(D => D.Name == "full")));
    }

    [Theory]
    [InlineData(0, false, true)]
    [InlineData(1, false, false)]
    [InlineData(0, true, false)]
    public void LoaderDownloadKeepsOnlyAFileThatMeetsItsChecker(int SizeOffset, bool WrongHash, bool Passes)
    {
        var Body = Encoding.UTF8.GetBytes("downloaded content");
        // The server answers every path with the same body.
        using var Server = new Loopback(Context => Context.Response.OutputStream.Write(Body));
        // The target sits in a "sub" folder that does not exist yet.
        string Target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sub", "file.bin");
        // Convert.ToHexString gives uppercase hex; with WrongHash the hash belongs to other bytes.
        var Hash = Convert.ToHexString(SHA256.HashData(WrongHash ? [1, 2, 3] : Body));
        // The checker expects the body length plus SizeOffset and the given SHA-256, so an offset
        // of 1 or a wrong hash makes the check fail.
        var Loader = new ModNet.LoaderDownload("测试下载", [new ModNet.NetFile([Server.Root + "file"], Target, new FileChecker { ActualSize = Body.Length + SizeOffset, Hash = Hash })]);

        if (Passes)
        {
            Loader.WaitForExit();
            Assert.Equal(Body, File.ReadAllBytes(Target));
        }
        else
        {
            // A file that fails its checker makes WaitForExit throw, leaves the loader in the
            // Failed state, and removes the file from the target path.
            Assert.ThrowsAny<Exception>(() => Loader.WaitForExit());
            Assert.Equal(ModBase.LoadState.Failed, Loader.State);
            Assert.False(File.Exists(Target));
        }
    }

    [Fact]
    public void RedirectsFollowTheHandlersRules()
    {
        using var Server = new Loopback(Context =>
        {
            var Request = Context.Request;
            switch (Request.Url!.AbsolutePath)
            {
                // The relative Location "next" resolves against /dir/start to /dir/next.
                case "/dir/start": Context.Response.StatusCode = 302; Context.Response.RedirectLocation = "next"; break;
                case "/keep": Context.Response.StatusCode = 307; Context.Response.RedirectLocation = "/echo"; break;
                // Unlike 307, a 303 makes the next request a GET without a body.
                case "/see": Context.Response.StatusCode = 303; Context.Response.RedirectLocation = "/echo"; break;
                case "/dir/next": Write(Context.Response, "arrived"); break;
                // Every other path echoes the request method and body, which shows what the final
                // request carried.
                default: Write(Context.Response, Request.HttpMethod + ":" + new StreamReader(Request.InputStream).ReadToEnd()); break;
            }
        });
        // A 302 is followed to the resolved relative address.
        Assert.Equal("arrived", ModNet.NetRequestByClient(Server.Root + "dir/start"));
        // A 307 keeps the POST method and its body.
        Assert.Equal("POST:body", ModNet.NetRequestByClient(Server.Root + "keep", "POST", "body"));
        // A 303 turns the POST into a GET without a body.
        Assert.Equal("GET:", ModNet.NetRequestByClient(Server.Root + "see", "POST", "body"));
    }

    /// <summary>
    /// Answers every request with a 302 to an http address, so a request over https would be
    /// downgraded.
    /// </summary>
    private sealed class Downgrading : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage Request, CancellationToken Token)
        {
            var Response = new HttpResponseMessage(HttpStatusCode.Found);
            Response.Headers.Location = new Uri("http://example.invalid/plain");
            return Task.FromResult(Response);
        }
    }

    [Fact]
    public async Task RedirectFromHttpsToHttpIsRefused()
    {
        using var Client = new HttpClient(new SafeRedirectHandler(new Downgrading()));
        // SafeRedirectHandler refuses the https-to-http redirect with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Client.GetAsync("https://example.invalid/secure"));
    }

    [Fact]
    public void InstanceLockRefusesASecondHolderUntilReleased()
    {
        string Folder = Directory.CreateTempSubdirectory().FullName;
        object First = new(), Second = new();
        // TryAcquire is exclusive: a second owner gets neither a full lock nor a snapshot while
        // First holds the folder.
        Assert.True(ModMinecraft.McInstanceLock.TryAcquire(First, Folder));
        Assert.False(ModMinecraft.McInstanceLock.TryAcquire(Second, Folder));
        Assert.False(ModMinecraft.McInstanceLock.TryAcquireSnapshot(Second, Folder));
        ModMinecraft.McInstanceLock.Release(First);
        // Once the full lock is released, two owners can hold snapshots of the same folder
        // together.
        Assert.True(ModMinecraft.McInstanceLock.TryAcquireSnapshot(Second, Folder));
        Assert.True(ModMinecraft.McInstanceLock.TryAcquireSnapshot(First, Folder));
        // While snapshots are held, even a snapshot holder cannot take the full lock.
        Assert.False(ModMinecraft.McInstanceLock.TryAcquire(First, Folder));
        ModMinecraft.McInstanceLock.Release(First);
        ModMinecraft.McInstanceLock.Release(Second);
        // After both owners release, the folder can be locked again, and it is released so later
        // tests start free.
        Assert.True(ModMinecraft.McInstanceLock.TryAcquire(First, Folder));
        ModMinecraft.McInstanceLock.Release(First);
    }
}
