/*
 * Checks Telemetry, which queues tracked events, posts them in batches to the site's
 * launcher/events endpoint and keeps what it could not send. The token delegate passed to the
 * constructor is read as each event is tracked, and a batch never spans a token change. FlushAsync
 * sends the queue, and the server's status decides whether a batch is kept for another try or
 * dropped. Shutdown writes leftovers to telemetry-pending.json in the data folder and the next
 * instance loads them, which is why every test starts with a fresh data folder. Types pulls the
 * event type names out of one request body.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorlaVel.Core.Tests;

public class TelemetryTests
{
    private static List<string> Types(TestServer.Request r) =>
        JsonNode.Parse(r.Text)!["events"]!.AsArray().Select(e => (string)e!["type"]!).ToList();

    [Fact]
    public async Task EventsReachTheSiteInBatchesThatNeverMixTokens()
    {
        TestData.FreshDataFolder();
        using var site = new TestServer(_ => TestServer.Json(200, "{}"));
        string? token = "A";
        using var telemetry = new Telemetry(site.Url + "/api", "1.0", () => token!, enabled: true);

        // Tokens at track time are A, A, none, A; runs of events with the same token share a
        // batch, so three requests go out.
        telemetry.Track("a1");
        telemetry.Track("a2");
        token = null;
        telemetry.Track("anon");
        token = "A";
        telemetry.Track("a3");
        await telemetry.FlushAsync(CancellationToken.None);

        var sent = site.Requests.ToList();
        Assert.All(sent, r => Assert.Equal("/api/launcher/events", r.PathAndQuery));
        Assert.Equal(new[] { "Bearer A", null, "Bearer A" }, sent.Select(r => r.Authorization));
        Assert.Equal(new[] { "a1", "a2" }, Types(sent[0]));
        Assert.Equal(new[] { "anon" }, Types(sent[1]));
        Assert.Equal(new[] { "a3" }, Types(sent[2]));
        // Each batch body carries the launcherVersion given to the constructor.
        Assert.Equal("1.0", (string)JsonNode.Parse(sent[0].Text)!["launcherVersion"]!);
    }

    [Fact]
    public async Task AGameLaunchIsFollowedByItsExit()
    {
        TestData.FreshDataFolder();
        using var site = new TestServer(_ => TestServer.Json(200, "{}"));
        using var telemetry = new Telemetry(site.Url + "/api", "1.0", () => null!, enabled: true);

        // A real short-lived process with a clean exit, so GameLaunched has something to watch and
        // report.
        var game = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        telemetry.GameLaunched(game, "1.0.7");
        game.EnableRaisingEvents = true;

        var events = new List<JsonNode>();
        // Polls up to 100 times at 100 ms, about 10 s, flushing each time until a game_exit event
        // has reached the server.
        for (int i = 0; i < 100 && !events.Any(e => (string?)e["type"] == "game_exit"); i++)
        {
            await Task.Delay(100);
            await telemetry.FlushAsync(CancellationToken.None);
            // Rebuilt from every request so far, because the launch and exit events may arrive in
            // different batches.
            events = site.Requests.SelectMany(r => JsonNode.Parse(r.Text)!["events"]!.AsArray()).Select(e => e!).ToList();
        }
        Assert.Equal("1.0.7", (string?)events.Single(e => (string?)e["type"] == "game_launch")["props"]!["version"]);
        // The exit event carries the process exit code.
        Assert.Equal(0, (int)events.Single(e => (string?)e["type"] == "game_exit")["props"]!["exitCode"]!);
    }

    [Fact]
    public async Task AStaleTokenIsRetriedOnceWithoutIt()
    {
        TestData.FreshDataFolder();
        // A request with any token gets 401; one without a token gets 200.
        using var site = new TestServer(r => TestServer.Json(r.Authorization is null ? 200 : 401, "{}"));
        using var telemetry = new Telemetry(site.Url + "/api", "1.0", () => "expired", enabled: true);

        telemetry.Track("x");
        // Across the two flushes only two requests go out: one with the token, answered 401, and a
        // retry without it that succeeds, after which the queue is empty.
        await telemetry.FlushAsync(CancellationToken.None);
        await telemetry.FlushAsync(CancellationToken.None);

        Assert.Equal(new[] { "Bearer expired", null }, site.Requests.Select(r => r.Authorization));
    }

    [Fact]
    public async Task AServerErrorKeepsTheBatchAndAPermanentRejectionDropsIt()
    {
        TestData.FreshDataFolder();
        // Captured by the handler, so the server's answer can be switched between flushes.
        int status = 503;
        using var site = new TestServer(_ => TestServer.Json(status, "{}"));
        using var telemetry = new Telemetry(site.Url + "/api", "1.0", () => null!, enabled: true);

        telemetry.Track("x");
        await telemetry.FlushAsync(CancellationToken.None);
        await telemetry.FlushAsync(CancellationToken.None);
        Assert.Equal(2, site.Requests.Count); // kept and sent again

        status = 400;
        await telemetry.FlushAsync(CancellationToken.None);
        await telemetry.FlushAsync(CancellationToken.None);
        // Two 503 attempts plus one 400 attempt make 3 requests; the fourth flush has nothing to
        // send.
        Assert.Equal(3, site.Requests.Count); // dropped after the rejection
    }

    [Fact]
    public async Task ShutdownKeepsWhatIsLeftForTheNextStart()
    {
        var data = TestData.FreshDataFolder();
        int status = 503;
        using var site = new TestServer(_ => TestServer.Json(status, "{}"));
        var first = new Telemetry(site.Url + "/api", "1.0", () => null!, enabled: true);
        first.Track("kept");
        // With the site answering 503, Shutdown leaves this event and a launcher_exit event of its
        // own in the pending file, as the last assertion shows.
        first.Shutdown();

        // An event older than a week and one without a type are dropped on load.
        var file = Path.Combine(data, "telemetry-pending.json");
        var saved = JsonNode.Parse(File.ReadAllText(file))!.AsArray();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Eight days old, past the one-week limit.
        saved.Add(new JsonObject { ["type"] = "old", ["ts"] = now - (long)TimeSpan.FromDays(8).TotalMilliseconds });
        saved.Add(new JsonObject { ["ts"] = now });
        File.WriteAllText(file, saved.ToJsonString());

        status = 200;
        using var next = new Telemetry(site.Url + "/api", "1.0", () => null!, enabled: true);
        await next.FlushAsync(CancellationToken.None);
        // Only the kept event and Shutdown's launcher_exit survive the load, in their original
        // order.
        Assert.Equal(new[] { "kept", "launcher_exit" }, Types(site.Requests.Last()));
    }

    [Fact]
    public async Task TurningItOffDropsTheQueueAndTheFile()
    {
        var data = TestData.FreshDataFolder();
        using var site = new TestServer(_ => TestServer.Json(503, "{}"));
        var first = new Telemetry(site.Url + "/api", "1.0", () => null!, enabled: true);
        first.Track("x");
        first.Shutdown();
        var file = Path.Combine(data, "telemetry-pending.json");
        Assert.True(File.Exists(file));

        using var next = new Telemetry(site.Url + "/api", "1.0", () => null!, enabled: true);
        next.Track("y");
        // Disabling clears the queue, both the event loaded from the file and the new one, so
        // re-enabling and flushing sends nothing.
        next.Enabled = false;
        int before = site.Requests.Count;
        next.Enabled = true;
        await next.FlushAsync(CancellationToken.None);
        Assert.Equal(before, site.Requests.Count);
        next.Enabled = false;
        // Shutdown while disabled deletes the pending file instead of writing it.
        next.Shutdown();
        Assert.False(File.Exists(file));
    }
}
