/*
 * Collects anonymous launcher usage events and posts them as JSON batches to an HTTP endpoint.
 * Telemetry stamps each event with the current auth token and adds it to a bounded TelemetryQueue.
 * Urgent events, a 60-second heartbeat and shutdown trigger FlushAsync, which takes same-token
 * batches, sends them through Send and Post, and returns failed batches to the front of the queue.
 * TelemetryFormat holds the shared JSON options and text helpers. At shutdown, leftover events go
 * to a file in the user-data directory, and the next start reloads them, filtered by age.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaVel.Core
{
    /// <summary>One anonymous usage event. Props hold scalar values only.</summary>
    public sealed class TelemetryEvent
    {
        public string Type { get; set; }
        /// <summary>
        /// Unix milliseconds in UTC from NowMs; LoadPersisted also compares it against the 7-day
        /// cutoff.
        /// </summary>
        public long Ts { get; set; }
        /// <summary>
        /// After a reload from disk, NormalizeProps turns JsonElement values back into plain
        /// scalars.
        /// </summary>
        public Dictionary<string, object> Props { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Serialized in camelCase as installId, launcherVersion, os and events.
    /// </summary>
    public sealed class TelemetryBatch
    {
        public string InstallId { get; set; }
        public string LauncherVersion { get; set; }
        public string Os { get; set; }
        public List<TelemetryEvent> Events { get; set; } = new List<TelemetryEvent>();
    }

    // === Bounded in-memory queue =============================================
    //
    // Pure (no I/O): the launcher feeds it events, take/return implement
    // at-least-once delivery, and the oldest events are dropped when full. Safe
    // to call from any thread.
    public sealed class TelemetryQueue
    {
        public const int DefaultCapacity = 200;
        /// <summary>
        /// FlushAsync takes at most this many events per POST.
        /// </summary>
        public const int MaxBatch = 50;

        private readonly int capacity;
        private readonly object gate = new object();
        /// <summary>
        /// LinkedList gives constant-time removal at the front and insertion at either end, which
        /// Take and ReturnToFront rely on.
        /// </summary>
        private readonly LinkedList<Item> items = new LinkedList<Item>();

        public TelemetryQueue(int capacity = DefaultCapacity)
        {
            // A capacity below 1 becomes 1; for example, 0 keeps a queue of one event.
            this.capacity = Math.Max(1, capacity);
        }

        public int Count { get { lock (gate) return items.Count; } }

        /// <summary>
        /// A null event is ignored, and a null token is allowed (reloaded events use it). Eviction
        /// follows the add: at capacity 200, the 201st event pushes out the oldest.
        /// </summary>
        public void Enqueue(TelemetryEvent e, string token)
        {
            if (e == null) return;
            lock (gate)
            {
                items.AddLast(new Item { Event = e, Token = token });
                while (items.Count > capacity)
                    items.RemoveFirst(); // drop the oldest
            }
        }

        /// <summary>Removes up to max events from the front that share the returned token.</summary>
        public List<TelemetryEvent> Take(int max, out string token)
        {
            var batch = new List<TelemetryEvent>();
            token = null;
            lock (gate)
            {
                if (items.Count == 0) return batch;
                token = items.First.Value.Token;
                // Batches never mix tokens, so each POST carries one Authorization value. For
                // example, tokens A, A, B, A with max 50 yield [A, A] and leave B at the front.
                // Two null tokens compare equal.
                while (items.Count > 0 && batch.Count < max && items.First.Value.Token == token)
                {
                    batch.Add(items.First.Value.Event);
                    items.RemoveFirst();
                }
            }
            return batch;
        }

        /// <summary>Puts a failed batch back in front in its original order.</summary>
        public void ReturnToFront(List<TelemetryEvent> batch, string token)
        {
            if (batch == null || batch.Count == 0) return;
            lock (gate)
            {
                // Adding backwards at the front restores the order: [e1, e2, e3] ends up as e1,
                // e2, e3 ahead of newer items.
                for (int i = batch.Count - 1; i >= 0; i--)
                    items.AddFirst(new Item { Event = batch[i], Token = token });
                // Trimming from the front drops the returned events themselves if the queue filled
                // during the send. For example, 190 queued plus 50 returned at capacity 200 loses
                // the first 40 of the batch.
                while (items.Count > capacity)
                    items.RemoveFirst();
            }
        }

        public List<TelemetryEvent> DrainAll()
        {
            lock (gate)
            {
                // Tokens are discarded here, so saved events are reloaded without one.
                var all = items.Select(i => i.Event).ToList();
                items.Clear();
                return all;
            }
        }

        public void Clear() { lock (gate) items.Clear(); }

        private sealed class Item
        {
            public TelemetryEvent Event;
            public string Token;
        }
    }

    // === Wire format + small sanitizers (pure) ==============================

    public static class TelemetryFormat
    {
        /// <summary>
        /// Never means null properties are written as null rather than left out.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        public static string Serialize(TelemetryBatch batch)
        {
            return JsonSerializer.Serialize(batch, Json);
        }

        public static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>Portable, locale-independent "Windows 10.0.19045".</summary>
        public static string OsString()
        {
            var v = Environment.OSVersion.Version;
            // Uses only the numeric version parts, so the text doesn't vary with culture.
            return "Windows " + v.Major + "." + v.Minor + "." + v.Build;
        }

        /// <summary>
        /// Matches a run between two identical quote marks that contains a slash or backslash, so
        /// quoted paths with spaces are masked whole before the unquoted patterns, which stop at
        /// whitespace.
        /// </summary>
        private static readonly Regex QuotedPath = new Regex(@"(['""])[^'""\r\n]*[\\/][^'""\r\n]*\1", RegexOptions.Compiled);
        /// <summary>
        /// A drive-letter or UNC prefix followed by anything up to whitespace, a quote, an angle
        /// bracket or a pipe.
        /// </summary>
        private static readonly Regex WinPath = new Regex(@"(?:\b[A-Za-z]:[\\/]|\\\\)[^\s'""<>|]*", RegexOptions.Compiled);
        /// <summary>
        /// /Users/ or /home/ in any case, up to whitespace or a quote.
        /// </summary>
        private static readonly Regex UnixUserPath = new Regex(@"/(?:Users|home)/[^\s'""]*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Catches any remaining non-space run that still contains a backslash.
        /// </summary>
        private static readonly Regex Backslashed = new Regex(@"\S*\\\S*", RegexOptions.Compiled);
        private static readonly Regex Space = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Makes arbitrary error text safe to send: the maintenance redaction first, then any
        /// machine path is masked, then the user name and machine name if present, whitespace collapsed,
        /// 120 chars at most. Never throws. Best-effort, not an anonymizer.
        /// </summary>
        public static string SanitizeError(string text)
        {
            // Null, empty or whitespace-only input returns an empty string.
            if (string.IsNullOrWhiteSpace(text)) return "";
            text = Maintenance.Redact(text);
            text = QuotedPath.Replace(text, "'<path>'");
            text = WinPath.Replace(text, "<path>");
            text = UnixUserPath.Replace(text, "<path>");
            text = Backslashed.Replace(text, "<path>");
            // SafeEnv turns a failing lookup into null, which the check below skips.
            foreach (string name in new[] { SafeEnv(() => Environment.UserName), SafeEnv(() => Environment.MachineName) })
            {
                // Names shorter than 3 characters are skipped so they don't mask ordinary words.
                // Regex.Escape makes names match literally, and matching ignores case.
                if (!string.IsNullOrEmpty(name) && name.Length >= 3)
                    text = Regex.Replace(text, Regex.Escape(name), "<user>", RegexOptions.IgnoreCase);
            }
            text = Space.Replace(text, " ").Trim();
            // Cuts to 119 characters plus an ellipsis for 120 in total; for example, a
            // 130-character text keeps its first 119.
            return text.Length > 120 ? text.Substring(0, 119) + "…" : text;
        }

        private static string SafeEnv(Func<string> f) { try { return f(); } catch { return null; } }
    }

    // === The service: enqueue, tick, flush, shutdown ==========================
    //
    // No endpoint, or an unusable one, disables every path with no timer and no
    // file activity. The enabled flag is checked again before each batch and
    // after a failed send, so a user's disable acts even mid-flush.
    public sealed class Telemetry : IDisposable
    {
        /// <summary>
        /// Used both as the first delay and as the period of the heartbeat timer.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
        private const int MaxPersisted = 200;
        /// <summary>
        /// Tracking any of these starts a flush at once, instead of waiting for the next heartbeat.
        /// </summary>
        private static readonly HashSet<string> Urgent = new HashSet<string>
            { "launcher_start", "game_launch", "game_exit", "game_update_done", "game_update_fail", "login", "logout" };
        private static readonly TimeSpan PersistedMaxAge = TimeSpan.FromDays(7);

        private readonly string endpoint;
        private readonly string launcherVersion;
        private readonly string os = TelemetryFormat.OsString();
        /// <summary>
        /// Called for every event, so each event carries the token that is current when it is
        /// tracked.
        /// </summary>
        private readonly Func<string> currentToken;
        /// <summary>
        /// Null when there is no endpoint or setup failed; FlushAsync checks for this.
        /// </summary>
        private readonly HttpClient http;
        private readonly string installId;
        private readonly TelemetryQueue queue = new TelemetryQueue();
        /// <summary>
        /// Allows one flush at a time. Other callers either give up at once or wait, depending on
        /// waitForRunning.
        /// </summary>
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private Timer timer;
        /// <summary>
        /// These flags are volatile because the timer, flush tasks and process-exit handlers read
        /// them from other threads.
        /// </summary>
        private volatile bool enabled;
        private volatile bool stopped;
        private volatile bool updating;
        /// <summary>
        /// Changed only through Interlocked, because several game processes can exit at the same
        /// time.
        /// </summary>
        private int gamesRunning;

        public Telemetry(string apiBase, string launcherVersion, Func<string> currentToken, bool enabled)
        {
            this.launcherVersion = launcherVersion ?? "";
            this.currentToken = currentToken ?? (() => null);
            this.enabled = enabled;
            Uri uri;
            // Only absolute http or https bases are accepted. The trailing slash is trimmed, so a
            // base with or without one gives a single slash before launcher/events.
            if (Uri.TryCreate((apiBase ?? "").Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                endpoint = uri.ToString().TrimEnd('/') + "/launcher/events";
            // Without an endpoint there is no id read, no client, no timer and no file access.
            if (endpoint == null) return;
            try
            {
                installId = InstallId.Get();
                http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("DorlaVel/" + this.launcherVersion);
                // Starting disabled deletes any file left by an earlier run.
                if (enabled) LoadPersisted();
                else DeletePersisted();
                timer = new Timer(_ => Tick(), null, Interval, Interval);
            }
            catch (Exception ex)
            {
                Log.Write("telemetry init: " + ex.GetType().Name);
                // Marks the instance stopped, so Active stays false and Shutdown does nothing.
                stopped = true;
            }
        }

        private bool Active { get { return endpoint != null && enabled && !stopped; } }

        public bool Enabled
        {
            get { return enabled; }
            // Disabling clears the queue and the saved file. Enabling only sets the flag and
            // doesn't reload the file.
            set
            {
                enabled = value;
                if (!value) { queue.Clear(); DeletePersisted(); }
            }
        }

        public bool Updating { set { updating = value; } }

        private string State
        {
            get
            {
                // A running game outranks an update, so the heartbeat reports "playing" during
                // both.
                if (Volatile.Read(ref gamesRunning) > 0) return "playing";
                return updating ? "updating" : "idle";
            }
        }

        /// <summary>Enqueues one event with the current token. launcher_start, game, update and auth events also kick an immediate send.</summary>
        public void Track(string type, Dictionary<string, object> props = null)
        {
            try
            {
                if (!Active || string.IsNullOrEmpty(type)) return;
                queue.Enqueue(new TelemetryEvent
                {
                    Type = type,
                    Ts = TelemetryFormat.NowMs(),
                    Props = props ?? new Dictionary<string, object>()
                }, currentToken());
                // Not awaited. If a flush is already running, this one returns at once and the
                // event waits for a later flush.
                if (Urgent.Contains(type)) Task.Run(() => FlushAsync(CancellationToken.None));
            }
            catch (Exception ex) { Log.Write("telemetry track: " + ex.GetType().Name); }
        }

        /// <summary>Launch event plus a watcher that emits game_exit when the process goes away. Safe for a null process.</summary>
        public void GameLaunched(Process game, string version)
        {
            try
            {
                // The launch event is tracked even when the process is null.
                Track("game_launch", new Dictionary<string, object> { ["version"] = version ?? "" });
                if (game == null) return;
                var clock = Stopwatch.StartNew();
                // Makes the handler's body run at most once if Exited fires more than once.
                int done = 0;
                Interlocked.Increment(ref gamesRunning);
                game.Exited += (_, __) =>
                {
                    if (Interlocked.Exchange(ref done, 1) != 0) return;
                    try
                    {
                        // Clamps the count at zero so a stray decrement can't leave it negative.
                        if (Interlocked.Decrement(ref gamesRunning) < 0) Interlocked.Exchange(ref gamesRunning, 0);
                        int code;
                        // ExitCode can throw, for example when it can't be read; -1 is recorded
                        // instead.
                        try { code = game.ExitCode; } catch { code = -1; }
                        Track("game_exit", new Dictionary<string, object>
                        {
                            ["durationSec"] = (long)Math.Round(clock.Elapsed.TotalSeconds),
                            ["exitCode"] = code
                        });
                    }
                    catch (Exception ex) { Log.Write("telemetry game exit: " + ex.GetType().Name); }
                    finally { game.Dispose(); }
                };
            }
            catch (Exception ex) { Log.Write("telemetry game: " + ex.GetType().Name); }
        }

        private void Tick()
        {
            try
            {
                if (!Active) return;
                // Heartbeat isn't urgent, so the flush on the next line is what sends it.
                Track("heartbeat", new Dictionary<string, object> { ["state"] = State });
                // Not awaited; FlushAsync catches and logs its own errors.
                FlushAsync(CancellationToken.None);
            }
            catch (Exception ex) { Log.Write("telemetry tick: " + ex.GetType().Name); }
        }

        /// <summary>Sends up to 10 batches back to back; a failed batch goes back to the front of the queue.</summary>
        public async Task FlushAsync(CancellationToken ct, bool waitForRunning = false)
        {
            // Covers both a missing endpoint and a setup that failed before the client was made.
            if (endpoint == null || http == null) return;
            // A 0 timeout returns false at once when another flush holds the gate; -1 waits until
            // ct cancels, which also returns.
            try { if (!await sending.WaitAsync(waitForRunning ? -1 : 0, ct).ConfigureAwait(false)) return; }
            catch (OperationCanceledException) { return; }
            try
            {
                int round = 0;
                // At most 10 rounds of 50 events each, so 500 events per call. The enabled flag is
                // checked every round.
                while (round < 10 && enabled && !ct.IsCancellationRequested)
                {
                    string token;
                    var batch = queue.Take(TelemetryQueue.MaxBatch, out token);
                    if (batch.Count == 0) return;
                    if (!await Send(batch, token, ct).ConfigureAwait(false))
                    {
                        // If the user disabled telemetry during the send, the batch is discarded
                        // instead of being put back.
                        if (enabled) queue.ReturnToFront(batch, token);
                        return;
                    }
                    round++;
                }
            }
            catch (Exception ex) { Log.Write("telemetry flush: " + ex.GetType().Name); }
            finally { sending.Release(); }
        }

        /// <summary>Bounded send for the final moments of the app. Never throws; gives up after the budget.</summary>
        public async Task FlushNow(TimeSpan timeout)
        {
            if (!Active) return;
            try
            {
                // Two bounds: the token cancels the flush, and the Delay in WhenAny returns after
                // the timeout even if the flush is still running.
                var cts = new CancellationTokenSource(timeout);
                var task = Task.Run(() => FlushAsync(cts.Token, true));
                await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
            }
            catch (Exception ex) { Log.Write("telemetry flush now: " + ex.GetType().Name); }
        }

        /// <summary>One batch on the wire. Returns whether it is done (sent, or dropped for a permanent 4xx).</summary>
        private async Task<bool> Send(List<TelemetryEvent> events, string token, CancellationToken ct)
        {
            // Serialized once, so a retry without the token sends the same body.
            string json = TelemetryFormat.Serialize(new TelemetryBatch
            {
                InstallId = installId,
                LauncherVersion = launcherVersion,
                Os = os,
                Events = events
            });
            try
            {
                int code = await Post(json, token, ct).ConfigureAwait(false);
                // On 401 or 403 with a token, the same body is posted again without Authorization.
                if ((code == 401 || code == 403) && !string.IsNullOrEmpty(token))
                    code = await Post(json, null, ct).ConfigureAwait(false);
                if (code >= 200 && code < 300) return true;
                // 408, 429, 5xx and any other code return false and stay queued. For example, 400
                // is dropped while 429 is retried later.
                if (code >= 400 && code < 500 && code != 408 && code != 429)
                {
                    Log.Write("telemetry: " + code + ", " + events.Count + " events dropped");
                    return true; // server permanently rejects this shape
                }
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return false;
            }
        }

        private async Task<int> Post(string json, string token, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Only the status code is used; the response is disposed unread.
                using (var resp = await http.SendAsync(req, ct).ConfigureAwait(false))
                    return (int)resp.StatusCode;
            }
        }

        /// <summary>launcher_exit plus one bounded flush, then persist the leftover. Idempotent; under 2 s total.</summary>
        public void Shutdown()
        {
            // Returns when already stopped, including after setup failed, so repeated calls do
            // nothing.
            if (endpoint == null || stopped) return;
            try
            {
                // Stops the timer first so no heartbeat runs during shutdown.
                timer?.Dispose();
                timer = null;
                if (enabled)
                {
                    queue.Enqueue(new TelemetryEvent { Type = "launcher_exit", Ts = TelemetryFormat.NowMs() }, currentToken());
                    // The flush is cancelled at 1500 ms and the wait is capped at 1800 ms; a
                    // timed-out wait is ignored.
                    var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
                    Task.Run(() => FlushAsync(cts.Token, true)).Wait(TimeSpan.FromMilliseconds(1800));
                }
                // Set before saving so Active turns false, and Track and Tick calls add nothing
                // more.
                stopped = true;
                if (enabled) SavePersisted();
            }
            catch (Exception ex) { stopped = true; Log.Write("telemetry shutdown: " + ex.GetType().Name); }
        }

        /// <summary>Shutdown, then releases the HTTP client and the send gate.</summary>
        public void Dispose() { Shutdown(); http?.Dispose(); sending.Dispose(); }

        private static string PendingPath { get { return Path.Combine(UserData.Directory, "telemetry-pending.json"); } }

        private void SavePersisted()
        {
            try
            {
                var rest = queue.DrainAll();
                if (rest.Count == 0) { DeletePersisted(); return; }
                // Keeps the newest 200 events in order.
                if (rest.Count > MaxPersisted) rest = rest.Skip(rest.Count - MaxPersisted).ToList();
                File.WriteAllText(PendingPath, JsonSerializer.Serialize(rest, TelemetryFormat.Json));
            }
            catch (Exception ex) { Log.Write("telemetry save: " + ex.GetType().Name); }
        }

        private void LoadPersisted()
        {
            try
            {
                if (!File.Exists(PendingPath)) return;
                string json = File.ReadAllText(PendingPath);
                // The file is deleted before parsing, so a file that can't be read as JSON isn't
                // retried on every start.
                DeletePersisted();
                var loaded = JsonSerializer.Deserialize<List<TelemetryEvent>>(json, TelemetryFormat.Json);
                if (loaded == null) return;
                // The cutoff is now minus 7 days, i.e. 604,800,000 ms; older events are skipped.
                long oldest = TelemetryFormat.NowMs() - (long)PersistedMaxAge.TotalMilliseconds;
                // Skips null or untyped entries, then keeps the newest 200 of those that pass.
                foreach (var e in loaded.Where(e => e != null && !string.IsNullOrEmpty(e.Type) && e.Ts >= oldest)
                                        .TakeLast(MaxPersisted))
                {
                    e.Props = NormalizeProps(e.Props);
                    // A null token means reloaded events are posted without Authorization.
                    queue.Enqueue(e, null);
                }
            }
            catch (Exception ex) { Log.Write("telemetry load: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Turns JsonElement values back into string, long, double or bool; arrays, objects and nulls are dropped.
        /// </summary>
        private static Dictionary<string, object> NormalizeProps(Dictionary<string, object> props)
        {
            // Values that aren't JsonElement are kept as they are.
            var kept = new Dictionary<string, object>();
            if (props == null) return kept;
            foreach (var kv in props)
            {
                object value = kv.Value;
                if (value is JsonElement je)
                {
                    switch (je.ValueKind)
                    {
                        case JsonValueKind.String: value = je.GetString(); break;
                        // Whole numbers become long and others double; for example, 42 gives long
                        // 42 and 1.5 gives double 1.5.
                        case JsonValueKind.Number: value = je.TryGetInt64(out long l) ? (object)l : je.GetDouble(); break;
                        case JsonValueKind.True: value = true; break;
                        case JsonValueKind.False: value = false; break;
                        default: continue; // arrays, objects, null: not a valid prop
                    }
                }
                kept[kv.Key] = value;
            }
            return kept;
        }

        private static void DeletePersisted()
        {
            // Errors are swallowed, so a locked or missing file never stops the caller.
            try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { }
        }
    }
}
