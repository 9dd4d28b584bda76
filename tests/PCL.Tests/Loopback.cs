using System.Net;
using System.Net.Sockets;

namespace PCL.Tests;

/// <summary>A loopback HTTP server on a free port, answering each request with Answer(context); Root ends with '/'.</summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener Listener = new();
    public readonly string Root;

    public Loopback(Action<HttpListenerContext> Answer)
    {
        var Probe = new TcpListener(IPAddress.Loopback, 0);
        Probe.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)Probe.LocalEndpoint).Port}/";
        Probe.Stop();
        Listener.Prefixes.Add(Root);
        Listener.Start();
        Task.Run(async () =>
        {
            while (Listener.IsListening)
            {
                var Context = await Listener.GetContextAsync();
                try { Answer(Context); } finally { Context.Response.Close(); }
            }
        });
    }

    /// <summary>Writes Body as the answer, or 404 where there is none.</summary>
    public static void Reply(HttpListenerResponse Response, byte[]? Body)
    {
        if (Body is null) Response.StatusCode = 404;
        else Response.OutputStream.Write(Body);
    }

    public void Dispose() => Listener.Close();
}
