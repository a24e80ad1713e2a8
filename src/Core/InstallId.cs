/*
 * Keeps a random per-install id in a file under the user-data directory, and implements the
 * launcher's download handler with a speed cap read through Throttle. ThrottledDownloadHandler
 * fetches metadata strings and streams files, either from file URIs or over one shared HttpClient,
 * and runs each request on a thread-pool task that reports through its events. The handler keeps
 * one active CancellationTokenSource under a lock: BeginRequest cancels and replaces it,
 * EndRequest clears and disposes it, and Cancel or Dispose cancel it. Inside each background task,
 * errors, cancellation and timeouts are caught and passed to the completion event rather than
 * thrown.
 */
using System;
using System.IO;
using GameLauncherCore;

namespace DorlaVel.Core
{
    /// <summary>Random per-install id, sibling of the other user-data files. Recreated silently if missing or corrupt.</summary>
    public static class InstallId 
    {
        /// <summary>
        /// The path is recomputed on each access, so it follows whatever UserData.Directory returns
        /// at that moment.
        /// </summary>
        private static string PathOf { get { return Path.Combine(UserData.Directory, "install-id"); } }

        /// <summary>
        /// Returns the stored id when the file's trimmed text parses as a Guid other than
        /// Guid.Empty. A missing file, unreadable text, a read error or Guid.Empty all lead to a
        /// new id that is then saved. If saving fails, the new id is still returned, so each later
        /// call makes another new id until a write succeeds.
        /// </summary>
        public static string Get()
        {
            try
            {
                Guid existing;
                // File.Exists skips the read when there is no file. A read error such as access
                // denied goes to the catch, which logs only the exception type name and then falls
                // through to create a new id.
                if (File.Exists(PathOf) && Guid.TryParse(File.ReadAllText(PathOf).Trim(), out existing) && existing != Guid.Empty)
                    return existing.ToString("D");
            }
            catch (Exception ex) { Log.Write("install id: " + ex.GetType().Name); }

            // The "D" form is 32 hex digits in hyphenated groups, which Guid.TryParse reads back
            // on the next call.
            string created = Guid.NewGuid().ToString("D");
            // WriteAllText replaces any corrupt content that failed to parse above.
            try { File.WriteAllText(PathOf, created); }
            catch (Exception ex) { Log.Write("install id save: " + ex.GetType().Name); }
            return created;
        }
    }

    /// <summary>Launcher-wide download speed cap.</summary>
    public static class Throttle
    {
        /// <summary>
        /// Reads and writes go straight to DownloadThrottle.BytesPerSecond, so a change also
        /// affects the per-chunk wait in DownloadFile.
        /// </summary>
        public static long BytesPerSecond
        {
            get { return DownloadThrottle.BytesPerSecond; }
            set { DownloadThrottle.BytesPerSecond = value; }
        }

        // === Launcher and game downloads =========================================
        //
        // Metadata is always capped by PatchParameters.MetadataMaxBytes. A new
        // request cancels the one in flight. One static HttpClient
        // (DNS/TLS pooling); HttpCompletionOption.ResponseHeadersRead keeps
        // large downloads out of memory.
    }

    /// <summary>
    /// Each instance tracks its own requests but shares one process-wide HttpClient; starting a
    /// request cancels the token of the previous one on the same instance.
    /// </summary>
    public sealed class ThrottledDownloadHandler : IDownloadHandler, IDisposable
    {
        // The client has no overall timeout: metadata, response headers and
        // each body read get their own deadline instead.
        private static readonly System.Net.Http.HttpClient Http = CreateClient();
        /// <summary>
        /// Guards activeRequest and disposed, which the caller's thread and the background tasks
        /// both touch.
        /// </summary>
        private readonly object requestLock = new object();
        /// <summary>
        /// Source of the newest request, or null once it has ended. Older requests keep their own
        /// source until their EndRequest disposes it.
        /// </summary>
        private System.Threading.CancellationTokenSource activeRequest;
        private bool disposed;
        private static System.Net.Http.HttpClient CreateClient()
        {
            // The user agent carries no version, unlike the client in Telemetry.
            var client = new System.Net.Http.HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DorlaVel");
            return client;
        }
        /// <summary>
        /// Holds the HTTP response so it is disposed when DownloadFile's body ends; Value stays
        /// null for file URIs.
        /// </summary>
        private sealed class ResponseOwner : System.IDisposable
        {
            public System.Net.Http.HttpResponseMessage Value;
            public void Dispose() { Value?.Dispose(); }
        }

        /// <summary>
        /// All three events are raised on thread-pool threads inside Task.Run, not on the thread
        /// that called the download method.
        /// </summary>
        public event DownloadStringCompletedEventHandler OnDownloadStringComplete;
        public event DownloadFileCompletedEventHandler OnDownloadFileComplete;
        public event DownloadProgressChangedEventHandler OnDownloadFileProgressChange;

        public string DownloadedFilePath { get; set; }
        public string DownloadedFilename { get; set; }
        public long DownloadedFileSize { get; set; }
        public DownloadProgress Progress { get; set; }

        /// <summary>
        /// Returns at once. OnDownloadStringComplete later gets (cancelled, error, result,
        /// userState), and result is non-null only on success.
        /// </summary>
        public void DownloadString(string url, object userState)
        {
            var request = BeginRequest();
            System.Threading.Tasks.Task.Run(async () =>
            {
                string result = null;
                System.Exception error = null;
                bool cancelled = false;
                // Linked so that a Cancel, a Dispose, a newer request or the metadata deadline all
                // cancel the same token; the catch tells them apart by checking the request
                // source.
                using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(request.Token);
                // Math.Max turns zero or a negative setting into a 1 ms deadline; for example, 0
                // becomes 1 ms.
                deadline.CancelAfter(System.Math.Max(1, PatchParameters.MetadataDownloadTimeoutMillis));
                var token = deadline.Token;
                try
                {
                    var uri = new System.Uri(url);
                    if (uri.IsFile)
                    {
                        // Local files are checked by byte length against the same limit that
                        // bounds HTTP bodies. A missing file throws here and is reported as the
                        // error.
                        if (new System.IO.FileInfo(uri.LocalPath).Length > PatchParameters.MetadataMaxBytes)
                            throw new System.IO.InvalidDataException("Metadata exceeds the size limit.");
                        result = await System.IO.File.ReadAllTextAsync(uri.LocalPath, token);
                    }
                    else
                    {
                        // ResponseHeadersRead returns once headers arrive, so the body is read
                        // only by the bounded buffering below.
                        using var resp = await Http.GetAsync(uri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token);
                        // A non-2xx status throws HttpRequestException, which is reported as the
                        // error.
                        resp.EnsureSuccessStatusCode();
                        // Buffering with a maximum makes the call fail once the body grows past
                        // MetadataMaxBytes, instead of reading it all.
                        await resp.Content.LoadIntoBufferAsync(
                            System.Math.Max(1, PatchParameters.MetadataMaxBytes), token);
                        result = await resp.Content.ReadAsStringAsync(token);
                    }
                }
                catch (System.OperationCanceledException)
                {
                    // A cancelled request source means Cancel, Dispose or a newer request, and is
                    // reported as cancelled with no error. Otherwise only the deadline can have
                    // fired, so it is reported as a timeout.
                    cancelled = request.IsCancellationRequested;
                    if (!cancelled)
                        error = new System.TimeoutException("Metadata response deadline exceeded.");
                }
                catch (System.Exception ex) { error = ex; }
                finally { EndRequest(request); }
                // Raised after EndRequest, so a handler that starts another download finds no
                // active request to cancel.
                OnDownloadStringComplete?.Invoke(cancelled, error, result, userState);
            });
        }

        // Bodies stream to disk with a buffer and the speed limit, computing progress in the same loop.
        public void DownloadFile(string url, string path, object userState)
        {
            // Like DownloadString, this returns at once, and OnDownloadFileComplete reports
            // (cancelled, error, userState). No size limit applies to file bodies.
            var request = BeginRequest();
            System.Threading.Tasks.Task.Run(async () =>
            {
                System.Exception error = null;
                bool cancelled = false;
                // Throttle waits and disk writes use this token without the deadline, so only the
                // header phase and each read are timed.
                var token = request.Token;
                // Names the phase in the timeout message; it becomes "body read" at the first read
                // and stays that way.
                string stage = "headers";
                // Created without a timer; each phase below arms and disarms it.
                using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
                try
                {
                    var uri = new System.Uri(url);
                    // Creates the target folder before any network work, so a missing folder isn't
                    // a failure.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    using var response = new ResponseOwner();
                    System.IO.Stream source;
                    long total;
                    if (uri.IsFile)
                    {
                        // File URIs get no header deadline, and the total is the file's own
                        // length.
                        source = System.IO.File.OpenRead(uri.LocalPath);
                        total = source.Length;
                    }
                    else
                    {
                        // This deadline covers both GetAsync and opening the body stream.
                        deadline.CancelAfter(
                            System.Math.Max(1, PatchParameters.DownloadHeadersTimeoutMillis));
                        var resp = response.Value = await Http.GetAsync(uri,
                            System.Net.Http.HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                        resp.EnsureSuccessStatusCode();
                        // -1 marks an unknown length, for example when there is no Content-Length
                        // header, and is passed as-is to progress handlers.
                        total = resp.Content.Headers.ContentLength ?? -1;
                        source = await resp.Content.ReadAsStreamAsync(deadline.Token);
                        // Disarms the timer so time spent between reads, such as throttle waits
                        // and disk writes, isn't counted.
                        deadline.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
                    }
                    // FileMode.Create truncates any existing file at path, and FileShare.None
                    // keeps other opens out while writing.
                    using (source)
                    using (var target = new System.IO.FileStream(
                        path, System.IO.FileMode.Create, System.IO.FileAccess.Write,
                        System.IO.FileShare.None, 64 * 1024, useAsync: true))
                    {
                        // The 64 KB chunk matches the FileStream buffer size.
                        var buffer = new byte[64 * 1024];
                        var clock = System.Diagnostics.Stopwatch.StartNew();
                        long lastReport = 0;
                        while (true)
                        {
                            stage = "body read";
                            // Each read gets a fresh deadline, so a stalled stream times out while
                            // a slow but moving one doesn't. For example, with a 30000 ms setting,
                            // gaps of 29 s between chunks never fail.
                            deadline.CancelAfter(
                                System.Math.Max(1, PatchParameters.DownloadReadTimeoutMillis));
                            var read = await source.ReadAsync(buffer, 0, buffer.Length, deadline.Token);
                            deadline.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
                            // A zero-byte read marks the end of the stream.
                            if (read <= 0)
                                break;
                            // Waits on DownloadThrottle for the bytes just read before writing
                            // them. It uses the request token, so a cancel still interrupts the
                            // wait.
                            await DownloadThrottle.WaitAsync(read, token);
                            await target.WriteAsync(buffer, 0, read, token);
                            // Reports at most once per 200 ms. For example, reads ending at 150,
                            // 210 and 390 ms report only at 210, and the next report can come at
                            // 410.
                            if (clock.ElapsedMilliseconds - lastReport >= 200)
                            {
                                lastReport = clock.ElapsedMilliseconds;
                                OnDownloadFileProgressChange?.Invoke(target.Length, total);
                            }
                        }
                        // A final report on success, so handlers see the finished size even when
                        // the last chunk fell inside a 200 ms window.
                        OnDownloadFileProgressChange?.Invoke(target.Length, total);
                    }
                }
                catch (System.OperationCanceledException)
                {
                    // The same rule as in DownloadString; the message names the phase, as in
                    // "Download body read deadline exceeded."
                    cancelled = request.IsCancellationRequested;
                    if (!cancelled)
                        error = new System.TimeoutException("Download " + stage + " deadline exceeded.");
                }
                catch (System.Exception ex) { error = ex; }
                finally { EndRequest(request); }
                OnDownloadFileComplete?.Invoke(cancelled, error, userState);
            });
        }

        /// <summary>Cancels any request in flight and starts a new one.</summary>
        private System.Threading.CancellationTokenSource BeginRequest()
        {
            // The disposed check comes first, so after Dispose this throws ObjectDisposedException
            // on the caller's thread before any task starts.
            lock (requestLock)
            {
                System.ObjectDisposedException.ThrowIf(disposed, this);
                // The replaced request's task sees the cancellation and reports cancelled true.
                activeRequest?.Cancel();
                return activeRequest = new System.Threading.CancellationTokenSource();
            }
        }

        /// <summary>
        /// Called from each task's finally block. It clears the field only when the field still
        /// holds this request, so a newer request stays active; the source is disposed either way.
        /// </summary>
        private void EndRequest(System.Threading.CancellationTokenSource request)
        {
            lock (requestLock)
            {
                if (ReferenceEquals(activeRequest, request))
                    activeRequest = null;
                // Disposing under the lock means Cancel and BeginRequest, which reach sources only
                // through activeRequest, never cancel a disposed one.
                request.Dispose();
            }
        }

        /// <summary>
        /// Cancel in-flight async work.
        /// </summary>
        public void Cancel()
        {
            lock (requestLock)
            {
                // The source stays in the field; its task clears it in EndRequest.
                var request = activeRequest;
                if (request == null)
                    return;
                request.Cancel();
            }
        }

        /// <summary>
        /// Cancels the active request and makes future requests unavailable.
        /// </summary>
        public void Dispose()
        {
            lock (requestLock)
            {
                // Set before cancelling, so any later BeginRequest throws. The static HttpClient
                // stays alive for other instances.
                disposed = true;
                var request = activeRequest;
                if (request == null)
                    return;
                request.Cancel();
            }
        }
    }
}
