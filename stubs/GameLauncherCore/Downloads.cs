// Stand-in for the outside patch library (GameLauncherCore) that the launcher's core imports:
// the download contract that ThrottledDownloadHandler implements, the tunables the launcher
// sets, and the process-wide speed limit. Written from the launcher's own calls.
namespace GameLauncherCore;

/// <summary>Raised when a text download ends: cancelled, failed (error) or done (result).</summary>
public delegate void DownloadStringCompletedEventHandler(bool cancelled, Exception error, string result, object userState);

/// <summary>Raised when a file download ends: cancelled, failed (error) or done.</summary>
public delegate void DownloadFileCompletedEventHandler(bool cancelled, Exception error, object userState);

/// <summary>Bytes written so far and the total, -1 when the server sent no length.</summary>
public delegate void DownloadProgressChangedEventHandler(long bytesReceived, long totalBytes);

/// <summary>The handler contract's progress slot. It holds nothing here: progress goes through
/// <see cref="IDownloadHandler.OnDownloadFileProgressChange"/>.</summary>
public sealed class DownloadProgress
{
}

/// <summary>One download at a time: a version file as text, or a file to disk.</summary>
public interface IDownloadHandler
{
    event DownloadStringCompletedEventHandler OnDownloadStringComplete;
    event DownloadFileCompletedEventHandler OnDownloadFileComplete;
    event DownloadProgressChangedEventHandler OnDownloadFileProgressChange;

    string DownloadedFilePath { get; set; }
    string DownloadedFilename { get; set; }
    long DownloadedFileSize { get; set; }
    DownloadProgress Progress { get; set; }

    void DownloadString(string url, object userState);
    void DownloadFile(string url, string path, object userState);
    void Cancel();
}

/// <summary>Tunables of the patcher. The launcher sets them from its config before a pass.</summary>
public static class PatchParameters
{
    /// <summary>Files fetched at once; 0 or less still fetches one at a time.</summary>
    public static int MaxConcurrentDownloads { get; set; } = 4;
    public static int SegmentsPerFile { get; set; } = 4;
    /// <summary>The largest version file accepted.</summary>
    public static long MetadataMaxBytes { get; set; } = 16L << 20;
    public static int MetadataDownloadTimeoutMillis { get; set; } = 30_000;
    public static int DownloadHeadersTimeoutMillis { get; set; } = 30_000;
    public static int DownloadReadTimeoutMillis { get; set; } = 60_000;
}

/// <summary>One speed limit for every download in the process together.</summary>
public static class DownloadThrottle
{
    private static readonly object Gate = new();
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    // The moment (in clock ticks) up to which the bytes already let through fill the allowed rate.
    private static long busyUntil;
    private static long rate;

    /// <summary>0 or less: no limit. A new limit starts afresh.</summary>
    public static long BytesPerSecond
    {
        get => Interlocked.Read(ref rate);
        set { lock (Gate) { rate = value; busyUntil = 0; } }
    }

    /// <summary>Waits until <paramref name="bytes"/> more fit into the limit shared by all downloads.</summary>
    public static Task WaitAsync(int bytes, CancellationToken ct)
    {
        if (BytesPerSecond <= 0 || bytes <= 0) return Task.CompletedTask;
        long wait;
        lock (Gate)
        {
            if (rate <= 0) return Task.CompletedTask;
            long now = Clock.ElapsedTicks;
            // Idle time is not saved up: a limit that starts after a pause begins from now.
            long start = Math.Max(busyUntil, now);
            busyUntil = start + (long)((double)bytes / rate * System.Diagnostics.Stopwatch.Frequency);
            wait = busyUntil - now;
        }
        return Task.Delay(TimeSpan.FromSeconds((double)wait / System.Diagnostics.Stopwatch.Frequency), ct);
    }
}
