using System.Diagnostics;
using System.Reflection;
using GameLauncherCore;

namespace DorlaVel.Core;

/// <summary>
/// Every update job of the window: the launcher's own update first, then the game's check, install,
/// update and repair. One pass runs at a time on a worker thread; its states and progress are raised
/// there, and its last state is raised once <see cref="IsBusy"/> is already false.
/// </summary>
public sealed class UpdateController
{
    /// <summary>The names the patcher records the installed versions under.</summary>
    public const string GameApp = "Game", LauncherApp = "Launcher";

    private readonly LauncherConfig config;
    private readonly Func<string> gameDirectory;
    private readonly Telemetry telemetry;
    private readonly Func<bool> autoUpdate;
    private readonly object gate = new();
    private CancellationTokenSource? running;
    private volatile bool timedOut;
    private volatile bool shutdown;
    private volatile bool forceInstall;
    // Set when the game failed in a way that points at damaged files; cleared once a patch or verify, which
    // hash every file while it is set, went through.
    private volatile bool fullVerify;
    private long lastProgress;

    /// <summary>The folder and the auto-update flag are read again on every pass.</summary>
    public UpdateController(LauncherConfig config, Func<string> gameDirectory, Telemetry telemetry, Func<bool> autoUpdate)
    {
        this.config = config;
        this.gameDirectory = gameDirectory;
        this.telemetry = telemetry;
        this.autoUpdate = autoUpdate;
        config.ApplyDownloadSettings();
    }

    /// <summary>A new state and, for Failed, the text that says why.</summary>
    public event Action<UpdateState, string>? StateChanged;
    /// <summary>A percentage (null detail), or the line under the bar (text detail).</summary>
    public event Action<int, string?>? Progress;

    public UpdateState State { get; private set; } = UpdateState.Starting;
    public bool IsBusy { get; private set; }
    /// <summary>The running pass is a background <c>Start(true)</c>.</summary>
    public bool QuietCheck { get; private set; }
    /// <summary>What the last pass did: "check", "patch", "verify" or "launcher"; cleared by <see cref="ResetOperation"/>.</summary>
    public string Operation { get; private set; } = "";
    /// <summary>The last patch or verify found nothing to fetch.</summary>
    public bool LastPatchWasNoop { get; private set; }

    public bool LauncherUpdatePending { get; private set; }
    public bool LauncherCheckFailed { get; private set; }
    public string? LauncherAvailableVersion { get; private set; }
    public long LauncherDownloadSize { get; private set; }

    public string? AvailableVersion { get; private set; }
    /// <summary>What a NotInstalled or UpdateAvailable state would fetch, in bytes.</summary>
    public long DownloadSize { get; private set; }
    /// <summary>The installed game differs from the release and waits for a patch.</summary>
    public bool GameUpdatePending { get; private set; }

    public string GameDirectory => gameDirectory();
    public string GameExecutablePath => Path.Combine(GameDirectory, config.GameExecutable);
    /// <summary>The version recorded in the game folder.</summary>
    public string? InstalledVersion => PatchUtils.GetCurrentAppVersion(GameApp, GameDirectory);
    public bool GameInstalled => Maintenance.IsGameFolder(GameDirectory);

    /// <summary>The launcher's own version: the one recorded beside it, else its assembly's.</summary>
    private static string LauncherVersion =>
        PatchUtils.GetCurrentAppVersion(LauncherApp, LauncherConfig.LauncherDirectory)
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

    // ---------------------------------------------------------------- the passes

    /// <summary>Launcher check, then game check. A newer launcher is applied at once with auto-update on.</summary>
    public void Start(bool quiet) => StartPass(quiet);

    /// <summary>The game part of <see cref="Start"/> alone.</summary>
    public void CheckGame() => Run("check", false, ct =>
    {
        Raise(UpdateState.CheckingGame);
        return CheckGameFiles(ct);
    });

    /// <summary>A visible pass that applies a newer launcher and patches a game update at once; a missing
    /// game is only offered (the window consumes the flag on NotInstalled).</summary>
    public void CheckAndInstallNow()
    {
        forceInstall = true;
        if (!StartPass(false)) forceInstall = false;
    }

    /// <summary>Returns and clears the one-shot "patch what the check finds" flag.</summary>
    public bool ConsumeForceInstall()
    {
        bool force = forceInstall;
        forceInstall = false;
        return force;
    }

    /// <summary>Downloads and installs the available release into the game folder.</summary>
    public void PatchGame() => Run("patch", false, ct => PatchFiles(verify: false, ct));

    /// <summary>Hashes every game file and fetches only damaged or missing ones.</summary>
    public void VerifyGame() => Run("verify", false, ct => PatchFiles(verify: true, ct));

    public void ResetOperation() => Operation = "";

    /// <summary>The next game check reports the installed game as needing a patch, and that patch hashes
    /// every file, so damaged ones are fetched again.</summary>
    public void RequestFullVerify()
    {
        fullVerify = true;
        Log.Write("updater: full verification requested");
    }

    /// <summary>Replaces the launcher's files in place, the running ones renamed aside, and restarts into it.</summary>
    public void UpdateLauncher() => Run("launcher", false, UpdateLauncherFiles);

    /// <summary>Stops the running pass; it ends in Failed with err.timeout or err.cancelled.</summary>
    public void Cancel(bool timeout)
    {
        lock (gate)
        {
            if (running is null) return;
            timedOut = timeout;
            running.Cancel();
        }
    }

    /// <summary>Cancels and raises nothing afterwards.</summary>
    public void Shutdown()
    {
        shutdown = true;
        Cancel(false);
    }

    private bool StartPass(bool quiet) => Run("check", quiet, async ct =>
    {
        // A quiet pass raises only its checking states and its verdict; Starting would lock the Play button.
        if (!quiet) Raise(UpdateState.Starting);
        Raise(UpdateState.CheckingLauncher);
        if (await CheckLauncher(ct) && (autoUpdate() || forceInstall))
            return await UpdateLauncherFiles(ct);
        Raise(UpdateState.CheckingGame);
        return await CheckGameFiles(ct);
    });

    private bool Run(string operation, bool quiet, Func<CancellationToken, Task<(UpdateState, string)>> pass)
    {
        CancellationTokenSource cts;
        lock (gate)
        {
            if (shutdown) return false;
            if (running is not null)
            {
                Log.Write($"updater: {operation} refused while {Operation} runs");
                return false;
            }
            running = cts = new CancellationTokenSource();
            IsBusy = true;
            QuietCheck = quiet;
            Operation = operation;
            timedOut = false;
        }
        Task.Run(async () =>
        {
            (UpdateState State, string Detail) end;
            try { end = await pass(cts.Token); }
            catch (Exception ex)
            {
                if (!cts.IsCancellationRequested) Log.Write($"updater {operation}: {ex.GetType().Name}: {ex.Message}");
                end = (UpdateState.Failed, FailureText(ex));
            }
            // A cancel wins over whatever the pass reached: an UpdateAvailable would be patched again at once.
            if (cts.IsCancellationRequested) end = (UpdateState.Failed, Strings.T(timedOut ? "err.timeout" : "err.cancelled"));
            lock (gate)
            {
                running = null;
                IsBusy = false;
                QuietCheck = false;
            }
            cts.Dispose();
            Raise(end.State, end.Detail);
        });
        return true;
    }

    /// <summary>Whether a newer launcher waits. A failed check is noted and the pass goes on to the game.</summary>
    private async Task<bool> CheckLauncher(CancellationToken ct)
    {
        try
        {
            var patcher = NewPatcher(LauncherApp, config.LauncherVersionInfoUrl);
            var release = await patcher.FetchVersionInfoAsync(ct);
            LauncherCheckFailed = false;
            LauncherAvailableVersion = release.Version;
            LauncherUpdatePending = IsNewer(release.Version, LauncherVersion);
            LauncherDownloadSize = LauncherUpdatePending
                ? Sum(await patcher.FindChangesAsync(release, LauncherConfig.LauncherDirectory, false, null, ct))
                : 0;
            return LauncherUpdatePending;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Write($"launcher check: {ex.GetType().Name}: {ex.Message}");
            LauncherCheckFailed = true;
            return false;
        }
    }

    private async Task<(UpdateState, string)> CheckGameFiles(CancellationToken ct)
    {
        string dir = GameDirectory;
        var patcher = NewPatcher(GameApp, config.GameVersionInfoUrl);
        var release = await patcher.FetchVersionInfoAsync(ct);
        AvailableVersion = release.Version;
        string? installed = PatchUtils.GetCurrentAppVersion(GameApp, dir);
        // The same version needs no file compare unless a full verification was asked for. The check never
        // hashes: a pending full verification is left to the patch, which hashes under Patching with progress.
        var changes = fullVerify || installed != release.Version
            ? await patcher.FindChangesAsync(release, dir, false, CheckProgress, ct)
            : new List<VersionFile>();
        DownloadSize = Sum(changes);
        if (installed is null)
        {
            GameUpdatePending = false;
            return (UpdateState.NotInstalled, "");
        }
        // Another version is an update even with no file to fetch: the patch records it.
        GameUpdatePending = changes.Count > 0 || installed != release.Version || fullVerify;
        if (GameUpdatePending) return (UpdateState.UpdateAvailable, "");
        if (!File.Exists(GameExecutablePath))
        {
            // Recorded as installed, yet the executable is gone: what a patch would fetch back is pending.
            DownloadSize = Sum(await patcher.FindChangesAsync(release, dir, false, null, ct));
            GameUpdatePending = true;
            return (UpdateState.Failed, Strings.T("err.exeMissing"));
        }
        return (UpdateState.Ready, "");
    }

    private async Task<(UpdateState, string)> PatchFiles(bool verify, CancellationToken ct)
    {
        Raise(UpdateState.Patching);
        telemetry.Updating = true;
        var clock = Stopwatch.StartNew();
        try
        {
            string dir = GameDirectory;
            var patcher = NewPatcher(GameApp, config.GameVersionInfoUrl);
            var release = await patcher.FetchVersionInfoAsync(ct);
            AvailableVersion = release.Version;
            var changes = await patcher.FindChangesAsync(release, dir, verify || fullVerify, CheckProgress, ct);
            await Download(patcher, changes, dir, ct);
            ct.ThrowIfCancellationRequested();
            ReportProgress(100, Strings.T("progress.applying"), always: true);
            patcher.Install(release, changes, dir);
            LastPatchWasNoop = changes.Count == 0;
            fullVerify = false;
            GameUpdatePending = false;
            DownloadSize = 0;
            Log.Write($"game {(verify ? "verified" : "patched")} to {release.Version}: {changes.Count} files, {Sum(changes)} bytes");
            telemetry.Track("game_update_done", new Dictionary<string, object>
            {
                ["version"] = release.Version,
                ["operation"] = Operation,
                ["files"] = changes.Count,
                ["bytes"] = Sum(changes),
                ["durationSec"] = (long)clock.Elapsed.TotalSeconds,
            });
            return (UpdateState.Ready, "");
        }
        catch (Exception ex)
        {
            telemetry.Track("game_update_fail", new Dictionary<string, object>
            {
                ["operation"] = Operation,
                ["error"] = TelemetryFormat.SanitizeError(ct.IsCancellationRequested ? "cancelled" : ex.GetType().Name + ": " + ex.Message),
            });
            throw;
        }
        finally { telemetry.Updating = false; }
    }

    private async Task<(UpdateState, string)> UpdateLauncherFiles(CancellationToken ct)
    {
        Raise(UpdateState.UpdatingLauncher);
        string dir = LauncherConfig.LauncherDirectory;
        var patcher = NewPatcher(LauncherApp, config.LauncherVersionInfoUrl);
        var release = await patcher.FetchVersionInfoAsync(ct);
        var changes = await patcher.FindChangesAsync(release, dir, false, null, ct);
        await Download(patcher, changes, dir, ct);
        ct.ThrowIfCancellationRequested();
        patcher.Install(release, changes, dir);
        LauncherUpdatePending = false;
        Log.Write($"launcher updated to {release.Version}");
        Restart();
        // Still here: the new launcher runs from the next start.
        Raise(UpdateState.CheckingGame);
        return await CheckGameFiles(ct);
    }

    /// <summary>
    /// Starts the new launcher and ends this one. The new copy may start only once this process has let go
    /// of the single-instance mutex, or it would just show this window and quit; a hidden PowerShell waits
    /// for this process to end and starts it then.
    /// </summary>
    private void Restart()
    {
        var exe = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || exe is null) return;
        try
        {
            var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
                         + $"Start-Process -FilePath '{exe.Replace("'", "''")}'";
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                ArgumentList = { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", script },
                UseShellExecute = false,
                CreateNoWindow = true,
            })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("launcher restart: " + ex.GetType().Name);
            return;
        }
        shutdown = true;
        telemetry.Shutdown();
        Environment.Exit(0);
    }

    /// <summary>Fetches <paramref name="files"/> after checking that they fit on the drive.</summary>
    private async Task Download(Patcher patcher, List<VersionFile> files, string dir, CancellationToken ct)
    {
        if (files.Count == 0) return;
        long total = Sum(files), free = Maintenance.FreeSpace(dir);
        if (free > 0 && free < total)
            throw new UpdateFailure(Strings.T("err.spaceNeeded", Path.GetPathRoot(Path.GetFullPath(dir)),
                Strings.Size(total), Strings.Size(free)));
        var clock = Stopwatch.StartNew();
        await patcher.DownloadAsync(files, dir, done =>
        {
            long speed = (long)(done / Math.Max(0.001, clock.Elapsed.TotalSeconds));
            ReportProgress(total > 0 ? (int)(done * 100 / total) : 100,
                Strings.T("progress.download", Strings.Size(done), Strings.Size(total), Strings.Speed(speed)));
        }, ct);
    }

    private void CheckProgress(int done, int total) =>
        ReportProgress(done * 100 / Math.Max(1, total), Strings.T("progress.check", done, total));

    /// <summary>Raises a percentage and its line at most five times a second.</summary>
    private void ReportProgress(int percent, string? text, bool always = false)
    {
        long now = Stopwatch.GetTimestamp(), last = Interlocked.Read(ref lastProgress);
        if (!always && (now - last < Stopwatch.Frequency / 5 || Interlocked.CompareExchange(ref lastProgress, now, last) != last))
            return;
        if (shutdown) return;
        Progress?.Invoke(percent, null);
        if (text is not null) Progress?.Invoke(percent, text);
    }

    private void Raise(UpdateState state, string detail = "")
    {
        State = state;
        if (!shutdown) StateChanged?.Invoke(state, detail);
    }

    private static Patcher NewPatcher(string app, string versionInfoUrl) =>
        new(app, versionInfoUrl, () => new ThrottledDownloadHandler());

    private static long Sum(List<VersionFile> files) => files.Sum(f => f.Size);

    private static bool IsNewer(string available, string current) =>
        Version.TryParse(available, out var a) && Version.TryParse(current, out var c) ? a > c : available != current;

    private static string FailureText(Exception ex) => ex switch
    {
        UpdateFailure => ex.Message,
        TimeoutException => Strings.T("err.timeout"),
        FileVerificationException => Strings.T("err.corrupt"),
        IOException io when IsDiskFull(io) => Strings.T("err.space"),
        UnauthorizedAccessException => Strings.T("err.access"),
        HttpRequestException or FileNotFoundException or DirectoryNotFoundException or InvalidDataException => Strings.T("err.download"),
        _ => Strings.T("err.unknown"),
    };

    // ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL on Windows, ENOSPC elsewhere.
    private static bool IsDiskFull(IOException e) => (e.HResult & 0xFFFF) is 39 or 112 || e.HResult == 28;

    /// <summary>A failure whose text is already written for the player.</summary>
    private sealed class UpdateFailure(string text) : Exception(text);
}
