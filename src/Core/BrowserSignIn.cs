using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DorlaVel.Core;

/// <summary>One browser sign-in attempt: the loopback listener the site hands its callback to, and the
/// values that tie the callback to this attempt. The caller disposes it when the attempt ends.</summary>
public sealed class BrowserSignIn : IDisposable
{
    private readonly HttpListener listener;

    /// <summary>The value the site must echo back. Compared in constant time.</summary>
    public string State { get; }
    /// <summary>The secret that never leaves this process until the exchange.</summary>
    public string Verifier { get; }
    public string Challenge { get; }
    public int Port { get; }

    private BrowserSignIn(HttpListener listener, int port)
    {
        this.listener = listener;
        Port = port;
        // 32 random bytes encode to 43 base64url characters with no padding.
        State = RandomUrlSafe(32);
        Verifier = RandomUrlSafe(32);
        // The site receives only this hash; the verifier itself goes out later in the exchange.
        Challenge = S256(Verifier);
    }

    public override string ToString() => $"BrowserSignIn(port={Port})";

    /// <summary>Binds a free loopback port. Retried a few times because the port could be taken between
    /// the probe and <c>Start</c>.</summary>
    public static BrowserSignIn Start()
    {
        Exception? last = null;
        // Five attempts, each probing a fresh port; the last failure is rethrown.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var port = FreeLoopbackPort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                return new BrowserSignIn(listener, port);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                last = ex;
                // A listener that failed to start still holds resources, so it is closed before
                // the next try.
                try { listener.Close(); } catch { /* already gone */ }
            }
        }
        throw last ?? new InvalidOperationException("no loopback port");
    }

    public string LoginUrl(string siteWithLanguage, string provider) =>
        $"{siteWithLanguage}/launcher-login?provider={Uri.EscapeDataString(provider ?? "")}"
        + $"&port={Port}&state={Uri.EscapeDataString(State)}&challenge={Uri.EscapeDataString(Challenge)}";

    /// <summary>Waits for the site to call back and returns the code with the request, which the caller
    /// answers. Cancellation stops the listener, which is what unblocks the wait.
    ///
    /// Stray requests (a favicon, a port scanner) are answered 404 and ignored rather than ending the
    /// attempt. A callback with a wrong state or code is answered 400 with <paramref name="page"/>'s
    /// failure page and the wait goes on.</summary>
    public async Task<(string Code, HttpListenerContext Ctx)> WaitForCodeAsync(CancellationToken ct, Func<bool, string> page)
    {
        // GetContextAsync takes no token, so stopping the listener is the only way to end the
        // wait.
        using var cancel = ct.Register(() => { try { listener.Stop(); } catch { } });
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }

            var req = ctx.Request;
            if (req.HttpMethod != "GET" || req.Url is null || req.Url.AbsolutePath != "/callback")
            {
                Reply(ctx, 404, null);
                continue;
            }
            var code = req.QueryString["code"] ?? "";
            var state = req.QueryString["state"] ?? "";
            // FixedTimeEquals returns false for different lengths, so an empty or truncated state
            // fails without a separate check.
            var stateOk = CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(State));
            // 43 is the length of a base64url encoding of 32 bytes without padding; any other
            // length is rejected before exchange.
            if (stateOk && code.Length == 43) return (code, ctx);

            Log.Write("browser sign-in: callback with a wrong state or code ignored");
            // The attempt stays open after a bad callback, so a forged request cannot end a
            // genuine sign-in.
            Reply(ctx, 400, page(false));
        }
    }

    /// <summary>Answers a loopback request. Closing the stream matters: it is what lets the browser
    /// finish the response and render the page. Failures are swallowed - a dead browser tab must not
    /// fail the sign-in.</summary>
    public static void Reply(HttpListenerContext ctx, int status, string? html)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(html ?? "");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.Headers["Cache-Control"] = "no-store";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // A fixed document with inline style and no script: the most restrictive policy the page
            // allows, set explicitly because this document is not coming from the site.
            ctx.Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'";
            // The length is set before writing so the response is sent with Content-Length instead
            // of chunked.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
        catch { /* listener disposed, or the tab is gone */ }
    }

    /// <summary>The page the browser lands on after a callback. Plain text, no script or external
    /// resource. <paramref name="title"/> and <paramref name="text"/> are HTML-encoded here.</summary>
    public static string Page(string title, string text, bool ok)
    {
        static string esc(string? s) => WebUtility.HtmlEncode(s ?? "");
        var color = ok ? "#E0772E" : "#D98A8A";
        // Only the language, title and text are inserted and all three are HTML-encoded; the rest
        // is fixed markup.
        return "<!doctype html><html lang=\"" + esc(Strings.Language) + "\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>DALTAVEX</title><style>"
             + "html,body{margin:0;height:100%;background:#0E0F11;color:#E6E2DA;font-family:Inter,'Segoe UI',Arial,sans-serif}"
             + "body{display:flex;align-items:center;justify-content:center;background:radial-gradient(120% 100% at 70% 20%,#241a13,#0e0f11 60%)}"
             + ".card{max-width:420px;margin:24px;padding:40px;border:1px solid #2A2E33;background:#13151888}"
             + ".eye{font-family:'JetBrains Mono',Consolas,monospace;font-size:10px;letter-spacing:.18em;text-transform:uppercase;color:#8A8F98;margin-bottom:12px}"
             + "h1{font-family:Oswald,'Segoe UI',Arial,sans-serif;font-weight:600;font-size:28px;letter-spacing:.04em;text-transform:uppercase;margin:0 0 14px;color:" + color + "}"
             + "p{margin:0;font-size:14px;line-height:1.6;color:#8A8F98}"
             + "</style></head><body><div class=\"card\"><div class=\"eye\">// DALTAVEX</div><h1>" + esc(title) + "</h1><p>" + esc(text) + "</p></div></body></html>";
    }

    public void Dispose()
    {
        try { listener.Close(); } catch { /* already disposed */ }
    }

    private static int FreeLoopbackPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The port is released on return, so another process may take it before HttpListener
        // binds; Start retries for that.
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    private static string RandomUrlSafe(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));
    public static string S256(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    /// <summary>
    /// Maps standard base64 to the URL-safe alphabet and drops padding, e.g. "ab+/==" becomes
    /// "ab-_".
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

}
