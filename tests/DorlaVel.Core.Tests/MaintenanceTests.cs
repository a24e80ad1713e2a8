/*
 * Covers Maintenance, the launcher's housekeeping: cutting secrets out of text, moving and
 * uninstalling the game folder, and building and sending a diagnostic report zip. It also covers
 * SessionKeyHandoff, which passes a session key to a started process through an inherited pipe.
 * InstalledGame fakes an install with 3000 and 7000 bytes of content plus a version record written
 * by PatchUtils; IsGameFolder accepts this layout and rejects a plain folder of notes. The report
 * tests use TestData.FreshDataFolder because Log and BuildReport write under the data folder.
 * ChildCopy and the native imports duplicate the pipe handle the way a child would inherit it, so
 * a single process can read the envelope.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GameLauncherCore;
using Microsoft.Win32.SafeHandles;

namespace DorlaVel.Core.Tests;

public class MaintenanceTests
{
    private static string InstalledGame(string dir)
    {
        Directory.CreateDirectory(Path.Combine(dir, "Content"));
        File.WriteAllBytes(Path.Combine(dir, "TestGameUG.exe"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(dir, "Content", "data.pak"), new byte[7000]);
        // The record file counts in FolderSize, which the failed-move test checks as 10000 content
        // bytes plus the record's length.
        PatchUtils.WriteRecord(new VersionInfo { Name = "Game", Version = "1.0" }, UpdateController.GameApp, dir);
        return dir;
    }

    [Fact]
    public void SecretsAreCutOut()
    {
        var session = new string('a', 64);
        // Mixes a bearer token, a ticket variable, a password, JSON renew and key values and a
        // redeem code with harmless text; every secret must vanish while the API path and the
        // exit-code text stay.
        var text = Maintenance.Redact(
            $"GET /api/launcher/me Authorization: Bearer {session}\n"
            + "TGU_TICKET=eyJhbGciOi.payload.sig password: hunter2 {\"renew\":\"r-123\",\"key\":\"k-456\"} "
            + "redeem ABCD-EFGH-IJKL-MNOP exit code 3 at C:\\Games");

        // Checking prefixes means redaction must remove the start of the ticket and of the redeem
        // code, not just their tails.
        foreach (var secret in new[] { session, "eyJhbGciOi", "hunter2", "r-123", "k-456", "ABCD-EFGH" })
            Assert.DoesNotContain(secret, text);
        Assert.Contains("exit code 3 at C:\\Games", text);
        Assert.Contains("/api/launcher/me", text);
    }

    [Fact]
    public void AMoveCopiesWithProgressAndRemovesTheOldFolder()
    {
        var root = TestData.NewFolder();
        var from = InstalledGame(Path.Combine(root, "Game"));
        // The target's parent folders do not exist yet, so MoveGame has to create them.
        var to = Path.Combine(root, "Elsewhere", "DALTAVEX");
        var reports = new List<(long Done, long Total)>();

        // Progress is collected synchronously, so the last report is already in the list when
        // MoveGame returns.
        Maintenance.MoveGame(from, to, new SyncProgress(reports.Add), CancellationToken.None);

        Assert.False(Directory.Exists(from));
        Assert.True(Maintenance.IsGameFolder(to));
        Assert.Equal(7000, new FileInfo(Path.Combine(to, "Content", "data.pak")).Length);
        var total = reports.Last().Total;
        // The final report has done equal to total, and that total equals the size of the moved
        // folder, so progress is counted in bytes.
        Assert.Equal((total, total), reports.Last());
        Assert.Equal(Maintenance.FolderSize(to), total);
    }

    [Fact]
    public void AFailedMoveLeavesTheOldFolderWhole()
    {
        var root = TestData.NewFolder();
        var from = InstalledGame(Path.Combine(root, "Game"));
        // A plain file sits where a folder on the target path would need to go, so creating the
        // destination fails with an IOException.
        var blocked = Path.Combine(root, "file");
        File.WriteAllText(blocked, "a file where the folder should go");

        Assert.ThrowsAny<IOException>(() => Maintenance.MoveGame(from, Path.Combine(blocked, "Game"), null!, CancellationToken.None));
        // Moving a folder into one of its own subfolders is also refused with an IOException.
        Assert.ThrowsAny<IOException>(() => Maintenance.MoveGame(from, Path.Combine(from, "Content", "Sub"), null!, CancellationToken.None));
        Assert.True(Maintenance.IsGameFolder(from));
        // Both failures leave every byte in place: 3000 + 7000 content bytes plus the version
        // record.
        Assert.Equal(10000 + new FileInfo(PatchUtils.GetVersionRecordPath("Game", from)).Length, Maintenance.FolderSize(from));
    }

    [Fact]
    public void OnlyAnInstalledGameIsAGameFolderAndOnlyItIsUninstalled()
    {
        var root = TestData.NewFolder();
        var game = InstalledGame(Path.Combine(root, "Game"));
        var other = Path.Combine(root, "Documents");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "notes.txt"), "mine");

        Assert.True(Maintenance.IsGameFolder(game));
        Assert.False(Maintenance.IsGameFolder(other));
        Assert.NotNull(Maintenance.LastUpdate(game));
        Assert.Equal(game, Maintenance.ResolvePickedFolder(game));
        // A picked folder that is not a game folder resolves to a fixed-name subfolder inside it,
        // while an installed game folder resolves to itself.
        Assert.Equal(Path.Combine(other, "DALTAVEX"), Maintenance.ResolvePickedFolder(other));
        // Uninstall refuses a folder that is not a game folder and leaves its files alone.
        Assert.Throws<InvalidOperationException>(() => Maintenance.Uninstall(other));
        Assert.True(File.Exists(Path.Combine(other, "notes.txt")));

        Maintenance.Uninstall(game);
        Assert.False(Directory.Exists(game));
    }

    [Fact]
    public void AReportPacksTheLogsRedacted()
    {
        // Log writes under this fresh data folder, which is where the report's launcher.log entry
        // comes from.
        var data = TestData.FreshDataFolder();
        Log.Write("login with password=hunter2");
        var game = InstalledGame(Path.Combine(TestData.NewFolder(), "Game"));
        Directory.CreateDirectory(Path.Combine(game, "Saved", "Logs"));
        File.WriteAllText(Path.Combine(game, "Saved", "Logs", "Game.log"), "ticket: secret-ticket\nLoadMap ok");
        Directory.CreateDirectory(Path.Combine(game, "Saved", "Crashes", "UECC-1"));
        File.WriteAllText(Path.Combine(game, "Saved", "Crashes", "UECC-1", "CrashContext.runtime-xml"), "<Crash/>");

        // ReportSources gathers the launcher log and the game's Saved/Logs and Saved/Crashes
        // files; ReportName turns them into zip entry names, dropping the Saved and Crashes
        // levels.
        Assert.Equal(new[] { "game/Logs/Game.log", "game/UECC-1/CrashContext.runtime-xml", "launcher.log" },
            Maintenance.ReportSources(game).Select(Maintenance.ReportName).OrderBy(n => n));
        // The last argument is free text that ends up in system.txt after redaction.
        var zip = Maintenance.BuildReport(game, "1.2.3", "1.0", "crashed at key=XYZ-secret");

        // The zip is written under a reports folder inside the data folder.
        Assert.StartsWith(Path.Combine(data, "reports"), zip);
        using var archive = ZipFile.OpenRead(zip);
        // Reads a whole entry as text; a missing entry fails the test with an exception.
        string Entry(string name) => new StreamReader(archive.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("Launcher: 1.2.3", Entry("system.txt"));
        Assert.Contains("crashed at", Entry("system.txt"));
        Assert.DoesNotContain("XYZ-secret", Entry("system.txt"));
        Assert.DoesNotContain("hunter2", Entry("launcher.log"));
        Assert.DoesNotContain("secret-ticket", Entry("game/Logs/Game.log"));
        Assert.Contains("LoadMap ok", Entry("game/Logs/Game.log"));
        // The crash file holds no secret and is copied unchanged.
        Assert.Equal("<Crash/>", Entry("game/UECC-1/CrashContext.runtime-xml"));
    }

    [Fact]
    public async Task SendingAReportGivesTheSitesIdOrItsStatus()
    {
        TestData.FreshDataFolder();
        var zip = Maintenance.BuildReport(TestData.NewFolder(), "1.2.3", "", "");
        // Captured by the handler lambda, so changing status later changes what the server
        // answers.
        int status = 200;
        using var site = new TestServer(_ => TestServer.Json(status, status == 200 ? """{"id":"R-42"}""" : """{"error":"too large"}"""));

        // On success SendReport returns the id from the site's JSON.
        Assert.Equal("R-42", await Maintenance.SendReport(site.Url + "/api", "tok", zip, "it broke", "1.2.3", ""));
        var sent = site.Requests.Single();
        Assert.Equal("/api/launcher/reports", sent.PathAndQuery);
        Assert.Equal("Bearer tok", sent.Authorization);
        Assert.StartsWith("multipart/form-data", sent.ContentType);
        Assert.Contains("it broke", sent.Text);

        status = 413;
        // A null token sends no Authorization header, and a non-success status surfaces as
        // ReportSendException carrying that status.
        Assert.Equal(413, (await Assert.ThrowsAsync<ReportSendException>(
            () => Maintenance.SendReport(site.Url + "/api", null, zip, "", "1.2.3", ""))).Status);
        Assert.Null(site.Requests.Last().Authorization);
        // With nothing listening on the port, the exception's Status is 0.
        Assert.Equal(0, (await Assert.ThrowsAsync<ReportSendException>(
            () => Maintenance.SendReport($"http://127.0.0.1:{TestData.FreePort()}/api", null, zip, "", "1.2.3", ""))).Status);
    }

    [Fact]
    public void TheGameOpensTheSessionKeyEnvelope()
    {
        // No grant, or a grant without a key, gives no handoff.
        Assert.Null(SessionKeyHandoff.TryCreate(null));
        Assert.Null(SessionKeyHandoff.TryCreate(new SessionKeyGrant { Id = "sk_0" }));

        // A random 32-byte key in unpadded base64url.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var psi = new ProcessStartInfo("game");
        using var handoff = SessionKeyHandoff.TryCreate(new SessionKeyGrant { Id = "sk_1", Key = key, Alg = "aes-256-gcm", ExpiresAt = "2030-01-01T00:00:00Z" })!;
        // Attach puts the pipe handle and a one-time key into the start info's environment; the
        // session key itself must not appear there, as the last assertion checks.
        handoff.Attach(psi);
        // What the child would inherit: its own copy of the reading end.
        using var reader = new AnonymousPipeClientStream(PipeDirection.In, ChildCopy(psi.Environment[SessionKeyHandoff.PipeVariable]!));
        // Deliver writes the envelope into the pipe; CopyTo reads until end of stream, so it
        // returns only after the writing end is closed.
        handoff.Deliver();

        using var envelope = new MemoryStream();
        reader.CopyTo(envelope);
        var bytes = envelope.ToArray();
        // The layout read back here is a 4-byte ASCII tag, a 12-byte nonce at offset 4, a 16-byte
        // authentication tag at 16 and ciphertext from 32 on; the 4-byte tag is also the
        // associated data.
        Assert.Equal("DVK1", Encoding.ASCII.GetString(bytes, 0, 4));
        // The one-time key arrives as unpadded base64url; 32 bytes take 43 characters, and the
        // single "=" restores the 44th.
        var oneTimeKey = Convert.FromBase64String(psi.Environment[SessionKeyHandoff.KeyVariable]!.Replace('-', '+').Replace('_', '/') + "=");
        // AES-GCM ciphertext is as long as its plaintext, so the plaintext is the envelope minus
        // its 32 header bytes.
        var plain = new byte[bytes.Length - 32];
        // The 16 is the tag size in bytes, matching the 16-byte tag slice.
        using (var aes = new AesGcm(oneTimeKey, 16))
            aes.Decrypt(bytes.AsSpan(4, 12), bytes.AsSpan(32), bytes.AsSpan(16, 16), plain, bytes.AsSpan(0, 4));
        var grant = JsonNode.Parse(plain)!;
        Assert.Equal("sk_1", (string)grant["id"]!);
        Assert.Equal(key, (string)grant["key"]!);
        Assert.Equal("aes-256-gcm", (string)grant["alg"]!);
        Assert.DoesNotContain(key, string.Join(" ", psi.Environment.Values));
    }

    private static SafePipeHandle ChildCopy(string handle)
    {
        // The environment value is the handle or file descriptor number as text.
        var h = nint.Parse(handle);
        // On non-Windows systems dup gives a second descriptor for the same pipe, like the copy a
        // child would inherit.
        if (!OperatingSystem.IsWindows()) return new SafePipeHandle(Dup((int)h), ownsHandle: true);
        // Duplicates within the current process into a non-inheritable copy, which the returned
        // SafePipeHandle owns and closes.
        DuplicateHandle(GetCurrentProcess(), h, GetCurrentProcess(), out var copy, 0, false, 2 /* same access */);
        return new SafePipeHandle(copy, ownsHandle: true);
    }

    [DllImport("libc", EntryPoint = "dup")]
    private static extern int Dup(int fd);

    [DllImport("kernel32.dll")]
    private static extern bool DuplicateHandle(nint sourceProcess, nint source, nint targetProcess, out nint target, uint access, bool inherit, uint options);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>Reports at once on the calling thread, unlike <see cref="Progress{T}"/>.</summary>
    private sealed class SyncProgress(Action<(long, long)> report) : IProgress<(long Done, long Total)>
    {
        public void Report((long Done, long Total) value) => report(value);
    }
}
