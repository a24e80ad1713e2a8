/*
 * Shared helpers for the tests. TestData makes throwaway temp folders, redirects the launcher's
 * data folder through the DORLAVEL_DATA variable and finds an unused loopback port. TestServer is
 * an HttpListener on such a port that records each request and answers it through a handler that
 * can be swapped. The module initializer runs FreshDataFolder before any test, so even tests that
 * never call it write under a temp folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

// Several tests set process-wide statics (the UI language, the speed limit, the data folder).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorlaVel.Core.Tests;

static class TestData
{
    /// <summary>Keeps the tests' settings, logs and telemetry files out of the real user folder.</summary>
    [ModuleInitializer]
    internal static void Init() => FreshDataFolder();

    /// <summary>Points DORLAVEL_DATA at a new empty folder and returns it.</summary>
    public static string FreshDataFolder()
    {
        var dir = NewFolder();
        Environment.SetEnvironmentVariable("DORLAVEL_DATA", dir);
        return dir;
    }

    public static string NewFolder()
    {
        // Each call gets a new GUID-named folder under the temp directory; nothing here deletes
        // them again.
        var dir = Path.Combine(Path.GetTempPath(), "dorlavel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped right away, so the port
        // is only likely to stay free, which is also how tests get a port with nothing listening.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }
}

/// <summary>A loopback HTTP server that plays the site: answers through <see cref="Handler"/> and keeps
/// every request it got.</summary>
sealed class TestServer : IDisposable
{
    /// <summary>
    /// The body is copied out in full so a test can inspect it after the connection has closed;
    /// Text decodes it as UTF-8.
    /// </summary>
    public sealed record Request(string Method, string PathAndQuery, string? Authorization, string ContentType, byte[] Body)
    {
        public string Text => Encoding.UTF8.GetString(Body);
    }

    public sealed record Response(int Status, byte[] Body, string ContentType = "application/json");

    private readonly HttpListener listener = new();
    public string Url { get; }
    /// <summary>
    /// A concurrent queue because each request is answered on its own task while tests may read it.
    /// </summary>
    public ConcurrentQueue<Request> Requests { get; } = new();
    public Func<Request, Response> Handler { get; set; }

    public TestServer(Func<Request, Response> handler)
    {
        Handler = handler;
        var port = TestData.FreePort();
        Url = $"http://127.0.0.1:{port}";
        // HttpListener prefixes must end with a slash.
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // The accept loop runs in the background for the server's lifetime; GetContextAsync throws
        // once the listener is closed, which ends the loop.
        _ = Task.Run(Loop);
    }

    public static Response Json(int status, string json) => new(status, Encoding.UTF8.GetBytes(json));
    public static Response Text(int status, string text) => new(status, Encoding.UTF8.GetBytes(text), "text/html");

    private async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            // Each request is handled on its own task, so a slow handler does not block accepting
            // the next one.
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        try
        {
            using var body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            var req = new Request(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery,
                ctx.Request.Headers["Authorization"], ctx.Request.ContentType ?? "", body.ToArray());
            // Recorded before the handler runs, so a request whose handler throws is still visible
            // to the test.
            Requests.Enqueue(req);
            var resp = Handler(req);
            ctx.Response.StatusCode = resp.Status;
            ctx.Response.ContentType = resp.ContentType;
            // ContentLength64 is set before writing, so the body goes out with a fixed length
            // instead of chunked.
            ctx.Response.ContentLength64 = resp.Body.Length;
            ctx.Response.OutputStream.Write(resp.Body);
            ctx.Response.Close();
        }
        catch { try { ctx.Response.Abort(); } catch { } }
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync in Loop fail and the loop return;
        // errors on close are ignored.
        try { listener.Close(); } catch { }
    }
}
