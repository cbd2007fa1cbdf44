using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace TelvaVel.Launcher.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 with a free port; the handler answers each request with a
/// status code and a body.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, string, (int Status, string Body)> _handle;

    public string BaseUrl { get; } = $"http://127.0.0.1:{FreePort()}";

    /// <summary>
    /// Path and query of every request, in the order they came.
    /// </summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public TestServer(Func<HttpListenerRequest, string, (int Status, string Body)> handle)
    {
        _handle = handle;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(ctx.Request.InputStream);
            var requestBody = await reader.ReadToEndAsync();
            Requests.Enqueue(ctx.Request.RawUrl ?? "");
            var (status, body) = _handle(ctx.Request, requestBody);
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// Settings and the log live under LocalApplicationData; on Linux that is XDG_DATA_HOME, so the
    /// tests never touch a real settings file or log.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("telvavel-appdata-").FullName);
}
