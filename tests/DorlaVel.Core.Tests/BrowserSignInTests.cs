/*
 * Exercises BrowserSignIn, the loopback callback flow. Start opens a local listener and picks a
 * Port, a State and a PKCE-style Verifier, and LoginUrl builds the site address that carries them.
 * WaitForCodeAsync completes only when a callback arrives with the matching state and a long
 * enough code. The text sent back for a refused or accepted callback comes from the delegate
 * passed to WaitForCodeAsync. Reply later answers the accepted request through its returned
 * context.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace DorlaVel.Core.Tests;

public class BrowserSignInTests
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Long enough to be accepted, unlike the three-character code used in the short-code case.
    /// </summary>
    private static readonly string GoodCode = new('c', 43);

    [Fact]
    public void TheLoginUrlCarriesPortStateAndTheS256Challenge()
    {
        using var flow = BrowserSignIn.Start();
        // The flow appends /launcher-login under the given path, keeping its /de prefix, and puts
        // the provider into the query.
        var url = new Uri(flow.LoginUrl("https://site.example/de", "steam"));
        var query = HttpUtility.ParseQueryString(url.Query);

        Assert.Equal("/de/launcher-login", url.AbsolutePath);
        Assert.Equal("steam", query["provider"]);
        Assert.Equal(flow.Port.ToString(), query["port"]);
        Assert.Equal(flow.State, query["state"]);
        // Recomputes the challenge as unpadded base64url of SHA-256 over the ASCII verifier,
        // proving that the URL carries the hash and not the verifier.
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(flow.Verifier));
        Assert.Equal(Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_'), query["challenge"]);
        Assert.NotEqual(flow.Verifier, query["challenge"]);
    }

    [Fact]
    public async Task StrayAndForgedCallbacksAreRefusedWhileTheWaitGoesOn()
    {
        using var flow = BrowserSignIn.Start();
        var root = $"http://127.0.0.1:{flow.Port}";
        // Started before any request is sent, so the listener is already waiting; the delegate
        // gets true for an accepted callback and false for a refused one, and its string becomes
        // the response body.
        var wait = flow.WaitForCodeAsync(CancellationToken.None, ok => ok ? "fine" : "refused");

        // Paths other than /callback get 404 and do not end the wait.
        var stray = await Http.GetAsync(root + "/favicon.ico");
        Assert.Equal(HttpStatusCode.NotFound, stray.StatusCode);
        // A code that looks right but comes with the wrong state is rejected with 400 and the
        // refused text.
        var forged = await Http.GetAsync($"{root}/callback?code={GoodCode}&state=wrong");
        Assert.Equal(HttpStatusCode.BadRequest, forged.StatusCode);
        Assert.Equal("refused", await forged.Content.ReadAsStringAsync());
        var shortCode = await Http.GetAsync($"{root}/callback?code=abc&state={Uri.EscapeDataString(flow.State)}");
        Assert.Equal(HttpStatusCode.BadRequest, shortCode.StatusCode);
        // None of the three bad requests completed the wait.
        Assert.False(wait.IsCompleted);

        // Not awaited yet: this request stays open until Reply answers the context the wait
        // returns.
        var good = Http.GetAsync($"{root}/callback?code={GoodCode}&state={Uri.EscapeDataString(flow.State)}");
        var (code, ctx) = await wait;
        Assert.Equal(GoodCode, code);
        BrowserSignIn.Reply(ctx, 200, "signed in");
        Assert.Equal("signed in", await (await good).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CancellingEndsTheWait()
    {
        using var flow = BrowserSignIn.Start();
        using var cts = new CancellationTokenSource();
        // Cancelling the token with no callback ever sent must fault the wait with
        // OperationCanceledException or a subclass of it.
        var wait = flow.WaitForCodeAsync(cts.Token, _ => "");
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
    }
}
