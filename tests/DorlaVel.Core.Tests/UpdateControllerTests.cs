/*
 * Tests drive an UpdateController against release folders published on local disk and reached
 * through file URIs, checking the states each pass raises and the properties it leaves behind.
 * Each test gets its own root folder, and the launcher URL points at a folder that is never
 * published, so the launcher check fails and passes go on to the game. Publish writes payload
 * files plus a VersionInfo.info built by PatchUtils. Pass subscribes to StateChanged, runs one
 * call and waits for a state raised while the updater is no longer busy. Tests that set the static
 * Throttle.BytesPerSecond reset it to zero in finally.
 */
using System.Diagnostics;
using GameLauncherCore;

namespace DorlaVel.Core.Tests;

public class UpdateControllerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own empty folder
    /// tree and its own updater.
    /// </summary>
    private readonly string root = TestData.NewFolder();
    private readonly string gameDir;
    private readonly LauncherConfig config;
    private readonly UpdateController updater;

    public UpdateControllerTests()
    {
        // Nothing creates this folder here, so every test starts from a missing game until a
        // PatchGame installs it.
        gameDir = Path.Combine(root, "installed");
        config = new LauncherConfig
        {
            // Nothing answers here: the launcher check fails and the pass goes on to the game.
            UpdatesUrl = new Uri(Path.Combine(root, "no-launcher") + "/").AbsoluteUri,
            LauncherPatchPath = "VersionInfo.info",
            GameUpdatesUrl = new Uri(Path.Combine(root, "release") + "/").AbsoluteUri,
            GamePatchPath = "VersionInfo.info",
        };
        updater = new UpdateController(config, () => gameDir, new Telemetry("", "test", null!, false), () => false);
    }

    /// <summary>Publishes a release folder the way the update host serves one.</summary>
    private static long Publish(string folder, string app, string version, params (string Path, byte[] Data)[] files)
    {
        // Deleting first makes a republish replace the release. Otherwise files from an earlier
        // version would stay in the folder handed to CreateVersionInfo.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        foreach (var (path, data) in files)
        {
            var full = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, data);
        }
        // The file name matches both GamePatchPath and LauncherPatchPath in the config, so either
        // release URL finds it.
        File.WriteAllText(Path.Combine(folder, "VersionInfo.info"),
            PatchUtils.Serialize(PatchUtils.CreateVersionInfo(app, version, folder, "VersionInfo.info")));
        // Only payload bytes are summed; VersionInfo.info is left out. Exe plus Pak gives 5000 +
        // 20000 = 25000, the DownloadSize a fresh install expects.
        return files.Sum(f => (long)f.Data.Length);
    }

    private long PublishGame(string version, params (string Path, byte[] Data)[] files) =>
        Publish(Path.Combine(root, "release"), UpdateController.GameApp, version, files);

    /// <summary>
    /// Byte i is i * seed truncated to 8 bits, so two seeds give different contents at the same
    /// length. With seed 3, index 86 gives 258, stored as 2.
    /// </summary>
    private static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * seed)).ToArray();

    private static readonly (string, byte[]) Exe = ("TestGameUG.exe", Bytes(5000, 3));
    private static readonly (string, byte[]) Pak = ("Content/Paks/data.pak", Bytes(20000, 5));

    /// <summary>Runs one pass and returns every state it raised; the last one is its verdict.</summary>
    private async Task<List<(UpdateState State, string Detail)>> Pass(Action start)
    {
        var states = new List<(UpdateState, string)>();
        // Asynchronous continuations stop the awaiting test from resuming inline inside the
        // handler that the updater is still calling.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnState(UpdateState s, string d)
        {
            // The handler runs on whichever thread raises the event, so additions to the list are
            // serialized.
            lock (states) states.Add((s, d));
            // The first state raised while IsBusy is false ends the pass; earlier states are only
            // recorded. Later TrySetResult calls do nothing.
            if (!updater.IsBusy) done.TrySetResult();
        }
        // The handler is attached before start runs, so the first state cannot be missed.
        updater.StateChanged += OnState;
        try
        {
            start();
            // A pass that never finishes throws TimeoutException after 30 seconds instead of
            // hanging the run.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            return states;
        }
        finally { updater.StateChanged -= OnState; }
    }

    [Fact]
    public async Task AMissingGameIsFoundThenInstalledAndRecorded()
    {
        long size = PublishGame("1.0", Exe, Pak);
        // The background recheck raises no Starting, which would lock the Play button.
        Assert.Equal(new[] { UpdateState.CheckingLauncher, UpdateState.CheckingGame, UpdateState.NotInstalled },
            (await Pass(() => updater.Start(true))).Select(s => s.State));

        // The foreground start adds Starting before the same checks the background start made.
        var check = await Pass(() => updater.Start(false));
        Assert.Equal(new[] { UpdateState.Starting, UpdateState.CheckingLauncher, UpdateState.CheckingGame, UpdateState.NotInstalled },
            check.Select(s => s.State));
        // The unpublished no-launcher folder makes this true, yet the game check still runs.
        Assert.True(updater.LauncherCheckFailed);
        // A fresh install counts every payload file, here 25000 bytes.
        Assert.Equal(size, updater.DownloadSize);
        Assert.False(updater.GameInstalled);

        Assert.Equal(UpdateState.Ready, (await Pass(updater.PatchGame)).Last().State);
        Assert.Equal("1.0", updater.InstalledVersion);
        Assert.Equal(Pak.Item2, File.ReadAllBytes(Path.Combine(gameDir, "Content", "Paks", "data.pak")));
        Assert.True(File.Exists(updater.GameExecutablePath));
    }

    [Fact]
    public async Task ANewerReleaseIsOfferedWithItsSizeAndPatched()
    {
        PublishGame("1.0", Exe, Pak);
        await Pass(updater.PatchGame);
        var newPak = ("Content/Paks/data.pak", Bytes(30000, 7));
        PublishGame("1.1", Exe, newPak);

        Assert.Equal(UpdateState.UpdateAvailable, (await Pass(updater.CheckGame)).Last().State);
        // Only the new pak counts: 30000 bytes, since the exe is unchanged.
        Assert.Equal(30000, updater.DownloadSize);
        Assert.True(updater.GameUpdatePending);
        Assert.Equal("1.1", updater.AvailableVersion);

        Assert.Equal(UpdateState.Ready, (await Pass(updater.PatchGame)).Last().State);
        Assert.Equal("1.1", updater.InstalledVersion);
        Assert.False(updater.GameUpdatePending);
        Assert.Equal(newPak.Item2, File.ReadAllBytes(Path.Combine(gameDir, "Content", "Paks", "data.pak")));

        // A new version with the same files is still an update, and the patch records it.
        PublishGame("1.2", Exe, newPak);
        Assert.Equal(UpdateState.UpdateAvailable, (await Pass(updater.CheckGame)).Last().State);
        // The files match what is installed, so nothing is downloaded, yet the version still
        // differs.
        Assert.Equal(0, updater.DownloadSize);
        await Pass(updater.PatchGame);
        Assert.Equal("1.2", updater.InstalledVersion);
    }

    [Fact]
    public async Task VerifyRepairsADamagedFileAndACleanVerifyIsANoop()
    {
        PublishGame("1.0", Exe, Pak);
        await Pass(updater.PatchGame);
        var pak = Path.Combine(gameDir, "Content", "Paks", "data.pak");
        // Keeping the length forces verify to catch the damage by content, not by size.
        File.WriteAllBytes(pak, new byte[Pak.Item2.Length]); // same size, other bytes

        var verify = await Pass(updater.VerifyGame);
        Assert.Equal((UpdateState.Ready, ""), verify.Last());
        Assert.Equal("verify", updater.Operation);
        // A repair that rewrote a file is not a no-op.
        Assert.False(updater.LastPatchWasNoop);
        Assert.Equal(Pak.Item2, File.ReadAllBytes(pak));

        // A clean verify is no update: the record, whose time is the "last update", stays as it was.
        var record = PatchUtils.GetVersionRecordPath(UpdateController.GameApp, gameDir);
        // The record's write time serves as the last update time, so a clean verify must leave it
        // untouched.
        var written = File.GetLastWriteTimeUtc(record);
        await Pass(updater.VerifyGame);
        Assert.True(updater.LastPatchWasNoop);
        Assert.Equal(written, File.GetLastWriteTimeUtc(record));
    }

    [Fact]
    public async Task AFullVerifyHoldsTheGameForAPatchThatHashesEveryFile()
    {
        PublishGame("1.0", Exe, Pak);
        await Pass(updater.PatchGame);
        File.WriteAllBytes(Path.Combine(gameDir, "Content", "Paks", "data.pak"), new byte[Pak.Item2.Length]);
        // Damaged bytes go unnoticed here because a plain check compares versions only.
        Assert.Equal(UpdateState.Ready, (await Pass(updater.CheckGame)).Last().State); // versions alone match

        // After this request, the next check offers an update even when versions match, and the
        // patch hashes every file.
        updater.RequestFullVerify();
        Assert.Equal(UpdateState.UpdateAvailable, (await Pass(updater.CheckGame)).Last().State);
        Assert.True(updater.GameUpdatePending);
        Assert.Equal(0, updater.DownloadSize); // the check hashed nothing; the patch does

        Assert.Equal(UpdateState.Ready, (await Pass(updater.PatchGame)).Last().State);
        Assert.Equal(Pak.Item2, File.ReadAllBytes(Path.Combine(gameDir, "Content", "Paks", "data.pak")));
        Assert.Equal(UpdateState.Ready, (await Pass(updater.CheckGame)).Last().State);
    }

    [Fact]
    public async Task AMissingExecutableIsReportedWithWhatWouldFetchItBack()
    {
        PublishGame("1.0", Exe, Pak);
        await Pass(updater.PatchGame);
        File.Delete(updater.GameExecutablePath);

        // A missing exe fails the check but keeps the game installed and pending. DownloadSize is
        // the exe's 5000 bytes.
        Assert.Equal((UpdateState.Failed, Strings.T("err.exeMissing")), (await Pass(updater.CheckGame)).Last());
        Assert.True(updater.GameInstalled);
        Assert.True(updater.GameUpdatePending);
        Assert.Equal(Exe.Item2.Length, updater.DownloadSize);
    }

    [Fact]
    public async Task CancelEndsInFailedAndLeavesNothingInstalled()
    {
        PublishGame("1.0", Exe, ("big.pak", Bytes(400_000, 11)));
        try
        {
            // At 50000 bytes a second, the roughly 405000-byte release takes about eight seconds,
            // which leaves time to cancel mid-download.
            Throttle.BytesPerSecond = 50_000;
            var patching = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The first Progress event shows that the download is under way.
            updater.Progress += (_, _) => patching.TrySetResult();
            var pass = Pass(updater.PatchGame);
            await patching.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // With false the failure reads err.cancelled. With timeout: true it reads err.timeout,
            // as the next test shows.
            updater.Cancel(false);

            Assert.Equal((UpdateState.Failed, Strings.T("err.cancelled")), (await pass).Last());
            Assert.False(updater.GameInstalled);
        }
        finally { Throttle.BytesPerSecond = 0; }
    }

    [Fact]
    public async Task AStalledCheckCancelledBeforePlayEndsInATimeout()
    {
        // Each request sleeps three seconds, so the check is still waiting when it is cancelled at
        // 300 ms.
        using var host = new TestServer(_ => { Thread.Sleep(3000); return TestServer.Json(200, "{}"); });
        config.GameUpdatesUrl = host.Url + "/updates/";
        var pass = Pass(updater.CheckGame);
        await Task.Delay(300);
        updater.Cancel(timeout: true);

        Assert.Equal((UpdateState.Failed, Strings.T("err.timeout")), (await pass).Last());
    }

    [Fact]
    public async Task CheckAndInstallNowAsksOnceForTheInstall()
    {
        PublishGame("1.0", Exe);
        await Pass(updater.PatchGame);
        PublishGame("1.1", Exe, Pak);

        Assert.Equal(UpdateState.UpdateAvailable, (await Pass(updater.CheckAndInstallNow)).Last().State);
        // The flag is consumed on read: the first call returns true and the second false.
        Assert.True(updater.ConsumeForceInstall());
        Assert.False(updater.ConsumeForceInstall());
        await Pass(updater.CheckGame);
        // A plain CheckGame does not set the flag again.
        Assert.False(updater.ConsumeForceInstall());
    }

    [Fact]
    public async Task TheLauncherUpdatesItselfInItsOwnFolder()
    {
        // On Windows the update ends by restarting the process, which would end the test run.
        if (OperatingSystem.IsWindows()) return;
        var release = Path.Combine(root, "launcher");
        Publish(release, UpdateController.LauncherApp, "2.0", ("launcher-update-test.txt", Bytes(700, 3)));
        config.UpdatesUrl = new Uri(release + "/").AbsoluteUri;
        PublishGame("1.0", Exe);
        // The test writes into the real launcher directory, so finally removes both the placed
        // file and the version record.
        var placed = Path.Combine(LauncherConfig.LauncherDirectory, "launcher-update-test.txt");
        try
        {
            var states = await Pass(updater.UpdateLauncher);
            // The first state raised is UpdatingLauncher.
            Assert.Equal(UpdateState.UpdatingLauncher, states[0].State);
            Assert.Equal(Bytes(700, 3), File.ReadAllBytes(placed));
            Assert.Equal("2.0", PatchUtils.GetCurrentAppVersion(UpdateController.LauncherApp, LauncherConfig.LauncherDirectory));
            Assert.False(updater.LauncherUpdatePending);
        }
        finally
        {
            File.Delete(placed);
            File.Delete(PatchUtils.GetVersionRecordPath(UpdateController.LauncherApp, LauncherConfig.LauncherDirectory));
        }
    }

    [Fact]
    public async Task AnUnreachableHostFailsAndTheGameStaysInstalled()
    {
        PublishGame("1.0", Exe, Pak);
        await Pass(updater.PatchGame);
        // The port is taken from TestData.FreePort, so the request fails with err.download while
        // 1.0 stays installed.
        config.GameUpdatesUrl = $"http://127.0.0.1:{TestData.FreePort()}/updates/";

        Assert.Equal((UpdateState.Failed, Strings.T("err.download")), (await Pass(updater.CheckGame)).Last());
        Assert.True(updater.GameInstalled);
        Assert.Equal("1.0", updater.InstalledVersion);
    }

    [Fact]
    public async Task ANewerLauncherIsFoundWithItsSize()
    {
        var release = Path.Combine(root, "launcher");
        long size = Publish(release, UpdateController.LauncherApp, "2.0", ("DorlaVel.new.exe", Bytes(7000, 13)));
        config.UpdatesUrl = new Uri(release + "/").AbsoluteUri;
        PublishGame("1.0", Exe);
        // An older record, 1.4.2 against the published 2.0, makes the launcher check report a
        // pending update.
        PatchUtils.WriteRecord(new VersionInfo { Name = "Launcher", Version = "1.4.2" }, UpdateController.LauncherApp, LauncherConfig.LauncherDirectory);
        try
        {
            // The verdict is NotInstalled because the game was never patched. The launcher results
            // are still filled in.
            Assert.Equal(UpdateState.NotInstalled, (await Pass(() => updater.Start(false))).Last().State);
            Assert.True(updater.LauncherUpdatePending);
            Assert.False(updater.LauncherCheckFailed);
            Assert.Equal("2.0", updater.LauncherAvailableVersion);
            Assert.Equal(size, updater.LauncherDownloadSize);
        }
        finally { File.Delete(PatchUtils.GetVersionRecordPath(UpdateController.LauncherApp, LauncherConfig.LauncherDirectory)); }
    }

    [Fact]
    public async Task TheSpeedLimitHoldsAllDownloadsToItsRate()
    {
        // The payload is 300000 + 300000 + 5000 = 605000 bytes.
        long size = PublishGame("1.0", ("a.pak", Bytes(300_000, 3)), ("b.pak", Bytes(300_000, 5)), Exe);
        const long rate = 400_000;
        try
        {
            Throttle.BytesPerSecond = rate;
            var clock = Stopwatch.StartNew();
            Assert.Equal(UpdateState.Ready, (await Pass(updater.PatchGame)).Last().State);
            // At 400000 bytes a second, 605000 bytes ideally take about 1.51 s. The ratio of
            // elapsed to ideal time must lie between 0.9 and 2.5, so an unthrottled local copy
            // would fall below the range.
            double ratio = clock.Elapsed.TotalSeconds / ((double)size / rate);
            Assert.InRange(ratio, 0.9, 2.5);
        }
        finally { Throttle.BytesPerSecond = 0; }
    }
}
