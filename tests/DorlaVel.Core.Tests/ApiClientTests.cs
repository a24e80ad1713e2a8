/*
 * Drives ApiClient against a loopback TestServer that plays the site, checking request paths, the
 * bearer header, JSON deserialization and how failures turn into ApiException. Each test builds
 * its own server with a canned response and then inspects the last recorded request. The offline
 * case instead points the client at a port that was free a moment ago, so nothing answers. There,
 * a connection failure shows as status zero with IsOffline set; a real HTTP error keeps its status
 * and is not offline.
 */
using System.Net;

namespace DorlaVel.Core.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task ASuccessIsDeserializedAndTheBearerGoesOnlyWithAToken()
    {
        using var site = new TestServer(_ => TestServer.Json(200,
            """{"user":{"id":"12345678901234567890","email":"a@b.c"},"access":{"hasGameAccess":true,"tier":"founder"}}"""));
        // The base is given with a trailing slash here and without one in the other tests; the
        // path assertion shows it still becomes /api/launcher/me with no doubled slash.
        var api = new ApiClient(site.Url + "/api/", "1.0");

        var me = await api.Me();
        Assert.Equal("12345678901234567890", me!.User!.Id);
        Assert.True(me.Access!.HasGameAccess);
        Assert.Equal("founder", me.Access.Tier);
        Assert.Equal("/api/launcher/me", site.Requests.Last().PathAndQuery);
        // No Token has been set yet, so the first request must carry no Authorization header at
        // all.
        Assert.Null(site.Requests.Last().Authorization);

        // Setting Token afterwards applies to later calls on the same client, as the header on the
        // second request shows.
        api.Token = "session-token";
        await api.Me();
        Assert.Equal("Bearer session-token", site.Requests.Last().Authorization);
    }

    [Fact]
    public async Task NewsComeInTheAskedLanguageWithTheirImages()
    {
        // One handler serves both the feed and the image: paths under /img/ get raw bytes, and
        // everything else gets the news JSON.
        using var site = new TestServer(r => r.PathAndQuery.StartsWith("/img/")
            ? new TestServer.Response(200, new byte[] { 1, 2, 3 }, "image/bmp")
            : TestServer.Json(200, """{"items":[{"title":"Neuigkeiten","image":"IMAGE","url":"https://site/de/news/a"}]}"""));
        var api = new ApiClient(site.Url + "/api", "1.0");

        var news = await api.News("zh", 3);
        // The asked language and limit go into the query string as given, whatever language the
        // returned items are in.
        Assert.Equal("/api/feed/news.json?lang=zh&limit=3", site.Requests.Last().PathAndQuery);
        Assert.Equal("Neuigkeiten", news.Single().Title);
        Assert.Equal(new byte[] { 1, 2, 3 }, await api.Bytes(site.Url + "/img/a.bmp"));
        // Bytes returns null rather than throwing when nothing listens on the port.
        Assert.Null(await api.Bytes($"http://127.0.0.1:{TestData.FreePort()}/img/a.bmp"));
    }

    [Fact]
    public async Task TheSitesErrorEnvelopeBecomesStatusAndCode()
    {
        // The site's JSON error envelope: error becomes the exception Message and code becomes
        // Code.
        using var site = new TestServer(_ => TestServer.Json(403, """{"error":"No game access","code":"no-entitlement"}"""));
        var api = new ApiClient(site.Url + "/api", "1.0") { Token = "t" };

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.Ticket());
        Assert.Equal(HttpStatusCode.Forbidden, ex.Status);
        Assert.Equal("no-entitlement", ex.Code);
        Assert.Equal("No game access", ex.Message);
        Assert.False(ex.IsOffline);
    }

    [Fact]
    public async Task ANonJsonErrorBodyKeepsTheHttpStatus()
    {
        // An HTML body cannot be read as the envelope, so Code falls back to an empty string while
        // Status still holds 502.
        using var site = new TestServer(_ => TestServer.Text(502, "<html>Bad gateway</html>"));
        var api = new ApiClient(site.Url + "/api", "1.0");

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.Redeem("ABCD-EFGH-IJKL"));
        Assert.Equal(HttpStatusCode.BadGateway, ex.Status);
        Assert.Equal("", ex.Code);
    }

    [Fact]
    public async Task NoConnectionIsStatusZeroAndOffline()
    {
        // FreePort releases the port before returning, so the connection is refused; this is how
        // the test gets a failed connection.
        var api = new ApiClient($"http://127.0.0.1:{TestData.FreePort()}/api", "1.0");

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.Login("a@b.c", "pw"));
        Assert.Equal((HttpStatusCode)0, ex.Status);
        Assert.True(ex.IsOffline);
        // The calls that promise a list never throw.
        Assert.Empty(await api.Servers());
        Assert.Empty(await api.AuthProviders());
    }
}
