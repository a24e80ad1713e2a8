using GameLauncherCore;

namespace DorlaVel.Core.Tests;

public class DownloadHandlerTests
{
    /// <summary>
    /// 300,000 bytes in a repeating pattern, so a truncated or shuffled copy would not match the
    /// original.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

    internal static Task<(bool Cancelled, Exception? Error, string? Text)> GetString(IDownloadHandler h, string url)
    {
        var done = new TaskCompletionSource<(bool, Exception?, string?)>();
        // TrySetResult rather than SetResult, because subscriptions stay on the handler: when
        // GetString is called twice on one handler, the first subscriber sees the second
        // completion too and must not throw.
        h.OnDownloadStringComplete += (cancelled, error, text, _) => done.TrySetResult((cancelled, error, text));
        h.DownloadString(url, null!);
        return done.Task;
    }

    internal static Task<(bool Cancelled, Exception? Error)> GetFile(IDownloadHandler h, string url, string path)
    {
        var done = new TaskCompletionSource<(bool, Exception?)>();
        h.OnDownloadFileComplete += (cancelled, error, _) => done.TrySetResult((cancelled, error));
        h.DownloadFile(url, path, null!);
        return done.Task;
    }

    [Fact]
    public async Task TextAndFilesComeOverHttpAndFromDisk()
    {
        var dir = TestData.NewFolder();
        File.WriteAllText(Path.Combine(dir, "v.info"), "{\"version\":\"1\"}");
        File.WriteAllBytes(Path.Combine(dir, "f.bin"), Payload);
        using var site = new TestServer(r => r.PathAndQuery == "/v.info"
            ? TestServer.Json(200, "{\"version\":\"1\"}")
            : new TestServer.Response(200, Payload, "application/octet-stream"));

        foreach (var root in new[] { site.Url, new Uri(dir + "/").AbsoluteUri.TrimEnd('/') })
        {
            using var handler = new ThrottledDownloadHandler();
            var text = await GetString(handler, root + "/v.info");
            Assert.Null(text.Error);
            Assert.Equal("{\"version\":\"1\"}", text.Text);

            long lastDone = 0, lastTotal = 0;
            // Keeps only the latest progress report; the final one must be (300000, 300000), so
            // done equals total when the file completes.
            handler.OnDownloadFileProgressChange += (d, t) => { lastDone = d; lastTotal = t; };
            // A GUID file name under an out folder that does not exist yet, so the handler has to
            // create the directory itself.
            var target = Path.Combine(dir, "out", Guid.NewGuid() + ".bin");
            var file = await GetFile(handler, root + "/f.bin", target);
            Assert.False(file.Cancelled);
            Assert.Null(file.Error);
            Assert.Equal(Payload, File.ReadAllBytes(target));
            Assert.Equal((Payload.Length, Payload.Length), (lastDone, lastTotal));
        }
    }

    [Fact]
    public async Task VersionInfoOverTheSizeLimitIsRefused()
    {
        var dir = TestData.NewFolder();
        File.WriteAllText(Path.Combine(dir, "big.info"), new string('x', 100));
        using var site = new TestServer(_ => TestServer.Json(200, new string('x', 100)));
        try
        {
            // Drops the limit to 50 bytes so the 100-byte body exceeds it; the finally block
            // restores 16L << 20, which is 16,777,216 bytes.
            PatchParameters.MetadataMaxBytes = 50;
            using var handler = new ThrottledDownloadHandler();
            // From disk the limit surfaces as InvalidDataException; over HTTP the test only
            // requires some error and no text.
            Assert.IsType<InvalidDataException>((await GetString(handler, new Uri(Path.Combine(dir, "big.info")).AbsoluteUri)).Error);
            var overHttp = await GetString(handler, site.Url + "/big.info");
            Assert.NotNull(overHttp.Error);
            Assert.Null(overHttp.Text);
        }
        finally { PatchParameters.MetadataMaxBytes = 16L << 20; }
    }

    [Fact]
    public async Task CancelReportsCancelled()
    {
        var dir = TestData.NewFolder();
        File.WriteAllBytes(Path.Combine(dir, "f.bin"), Payload);
        try
        {
            DownloadThrottle.BytesPerSecond = 20_000; // 300 KB would take 15 s
            using var handler = new ThrottledDownloadHandler();
            var file = GetFile(handler, new Uri(Path.Combine(dir, "f.bin")).AbsoluteUri, Path.Combine(dir, "out.bin"));
            // Gives the throttled copy time to start, so Cancel interrupts a download that is in
            // progress.
            await Task.Delay(200);
            handler.Cancel();
            // WaitAsync bounds the wait at 5 s, so a handler that ignores Cancel fails the test
            // instead of running for the full 15 s.
            var result = await file.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(result.Cancelled);
            // Cancellation is reported through the Cancelled flag, with no Error.
            Assert.Null(result.Error);
        }
        finally { DownloadThrottle.BytesPerSecond = 0; }
    }
}
