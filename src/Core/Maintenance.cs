using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GameLauncherCore;
using Microsoft.Win32;

namespace DorlaVel.Core;

/// <summary>A report upload that failed. <see cref="Status"/> is the HTTP status, 0 when there was no connection.</summary>
public sealed class ReportSendException : Exception
{
    public ReportSendException(int status, string message) : base(message) => Status = status;
    public int Status { get; }
}

/// <summary>The Settings page's jobs on the game folder and the launcher itself, and the error report.</summary>
public static class Maintenance
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RunValue = "DorlaVel";
    /// <summary>The site accepts reports up to 8 MB; the files packed stay under 7 MB before compression.</summary>
    private const long ReportBudget = 7L << 20;
    /// <summary>The newest part of each file packed into a report.</summary>
    private const int ReportFileTail = 2 << 20;
    private static readonly HttpClient ReportHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static readonly Regex BearerValue = new(@"(?i)\bbearer\s+[^\s""',;]+", RegexOptions.Compiled);
    /// <summary>
    /// A named secret (ticket, token, renew, key, password, secret, verifier) followed by
    /// <c>=</c> or <c>:</c>, quoted or not, as in a query string, an environment line or JSON.
    /// </summary>
    private static readonly Regex NamedSecret = new(
        @"(?i)(\b[\w-]*(?:ticket|token|renew|key|password|passwd|pwd|secret|verifier)[\w-]*""?\s*[:=]\s*""?)[^\s""&,;}]+",
        RegexOptions.Compiled);
    /// <summary>A long unbroken run of token characters: session tokens, base64url keys, signed tickets.</summary>
    private static readonly Regex LongToken = new(@"[A-Za-z0-9_\-+=]{40,}", RegexOptions.Compiled);
    /// <summary>Product keys as typed into the key box: groups of letters and digits joined by dashes.</summary>
    private static readonly Regex ProductKey = new(@"\b[A-Z0-9]{4,6}(?:-[A-Z0-9]{4,6}){2,}\b", RegexOptions.Compiled);

    /// <summary>Cuts tickets, session tokens, bearer values, keys and passwords out of a text.</summary>
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        text = BearerValue.Replace(text, "Bearer <redacted>");
        text = NamedSecret.Replace(text, "$1<redacted>");
        text = ProductKey.Replace(text, "<redacted>");
        return LongToken.Replace(text, "<redacted>");
    }

    // ---------------------------------------------------------------- start with Windows

    /// <summary>Whether Windows starts this launcher (to the tray) when the user signs in.</summary>
    public static bool GetAutostart()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return string.Equals(key?.GetValue(RunValue) as string, AutostartCommand(exe), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Write("autostart read: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>Puts this launcher into the current user's Run key, or takes it out.</summary>
    public static void SetAutostart(bool on)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("autostart lives in the Windows registry");
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(RunValue, AutostartCommand(Environment.ProcessPath!));
        else key.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    private static string AutostartCommand(string exe) => $"\"{exe}\" --minimized";

    // ---------------------------------------------------------------- the game folder

    /// <summary>When the game in <paramref name="gameDir"/> was last installed or patched.</summary>
    public static DateTime? LastUpdate(string gameDir)
    {
        if (!IsGameFolder(gameDir)) return null;
        return File.GetLastWriteTime(PatchUtils.GetVersionRecordPath(UpdateController.GameApp, gameDir));
    }

    /// <summary>Bytes under <paramref name="dir"/>; what cannot be read is left out.</summary>
    public static long FolderSize(string dir)
    {
        try
        {
            return Directory.Exists(dir)
                ? new DirectoryInfo(dir).EnumerateFiles("*", Recursive).Sum(f => f.Length)
                : 0;
        }
        catch (Exception ex)
        {
            Log.Write("folder size: " + ex.GetType().Name);
            return 0;
        }
    }

    /// <summary>Free bytes on the drive of <paramref name="dir"/>, which need not exist yet; 0 when unknown.</summary>
    public static long FreeSpace(string dir)
    {
        try
        {
            var existing = new DirectoryInfo(Path.GetFullPath(dir));
            while (existing is not null && !existing.Exists) existing = existing.Parent;
            return existing is null ? 0 : new DriveInfo(existing.FullName).AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            Log.Write("free space: " + ex.GetType().Name);
            return 0;
        }
    }

    /// <summary>True only for a folder that holds an installed game (the version the updater records there).</summary>
    public static bool IsGameFolder(string dir) =>
        !string.IsNullOrWhiteSpace(dir) && PatchUtils.GetCurrentAppVersion(UpdateController.GameApp, dir) is not null;

    /// <summary>Where the game goes when the player picks a folder: a folder that already holds other things
    /// gets the game in a subfolder of its own.</summary>
    public static string ResolvePickedFolder(string picked)
    {
        bool holdsOthers = Directory.Exists(picked) && Directory.EnumerateFileSystemEntries(picked).Any() && !IsGameFolder(picked);
        return holdsOthers ? Path.Combine(picked, "DALTAVEX") : picked;
    }

    /// <summary>
    /// Copies the game with byte progress and removes the old folder only once everything arrived. A copy
    /// that fails deletes the target when it made it, else the files it wrote there (folders it created in
    /// it stay), and leaves the old folder whole.
    /// </summary>
    public static void MoveGame(string from, string to, IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        from = Path.GetFullPath(from);
        to = Path.GetFullPath(to);
        if (IsInside(to, from)) throw new IOException("The new folder is inside the game folder.");
        var files = new DirectoryInfo(from).EnumerateFiles("*", Recursive).ToList();
        long total = files.Sum(f => f.Length), done = 0;
        bool existed = Directory.Exists(to);
        var written = new List<string>();
        var buffer = new byte[1 << 20];
        try
        {
            foreach (var file in files)
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                written.Add(target);
                using (var source = file.OpenRead())
                using (var copy = new FileStream(target, FileMode.Create, FileAccess.Write))
                {
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        copy.Write(buffer, 0, read);
                        done += read;
                        progress?.Report((done, total));
                    }
                }
                // The record's time is the game's "last update".
                File.SetLastWriteTimeUtc(target, file.LastWriteTimeUtc);
            }
        }
        catch
        {
            try
            {
                if (!existed) Directory.Delete(to, recursive: true);
                else foreach (var path in written) File.Delete(path);
            }
            catch (Exception ex) { Log.Write("move cleanup: " + ex.GetType().Name); }
            throw;
        }
        progress?.Report((total, total));
        // Everything arrived: a leftover of the old folder must not turn the move into a failure.
        try { Directory.Delete(from, recursive: true); }
        catch (Exception ex) { Log.Write("move: old folder left behind: " + ex.GetType().Name); }
    }

    /// <summary>Deletes the game folder; any other folder is refused.</summary>
    public static void Uninstall(string dir)
    {
        if (!IsGameFolder(dir)) throw new InvalidOperationException("Not a game folder: " + dir);
        Directory.Delete(dir, recursive: true);
    }

    // ---------------------------------------------------------------- the error report

    /// <summary>The files a report packs: the launcher's log, then the game's own logs and crash reports, newest first.</summary>
    public static List<string> ReportSources(string gameDir)
    {
        var sources = new List<string>();
        if (File.Exists(Log.FilePath)) sources.Add(Log.FilePath);
        if (!Directory.Exists(gameDir)) return sources;
        var game = new DirectoryInfo(gameDir);
        var crashFiles = game.EnumerateDirectories("Crashes", Recursive)
            .SelectMany(d => d.EnumerateFiles("*", Recursive))
            .Where(f => f.Extension is ".log" or ".txt" or ".xml" or ".runtime-xml" or ".json");
        sources.AddRange(game.EnumerateFiles("*.log", Recursive).Concat(crashFiles)
            .DistinctBy(f => f.FullName)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => f.FullName));
        return sources;
    }

    /// <summary>A packed file's name in the archive: <c>launcher.log</c>, or <c>game/{its folder}/{its name}</c>.</summary>
    public static string ReportName(string path)
    {
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(Log.FilePath), StringComparison.OrdinalIgnoreCase))
            return "launcher.log";
        var folder = Path.GetFileName(Path.GetDirectoryName(path));
        return "game/" + (string.IsNullOrEmpty(folder) ? "" : folder + "/") + Path.GetFileName(path);
    }

    /// <summary>
    /// Packs system.txt (the system, the versions, this PC and the player's comment) and the redacted report
    /// files into a zip in <c>reports</c> under the user-data folder, small enough for the site to accept.
    /// </summary>
    public static string BuildReport(string gameDir, string launcherVersion, string gameVersion, string comment)
    {
        var folder = Path.Combine(UserData.Directory, "reports");
        Directory.CreateDirectory(folder);
        var zip = Path.Combine(folder, $"report-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        AddText(archive, "system.txt", Redact(SystemSummary(gameDir, launcherVersion, gameVersion, comment)));
        long budget = ReportBudget;
        foreach (var source in ReportSources(gameDir))
        {
            string text;
            try { text = Redact(ReadTail(source, ReportFileTail)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Write("report: unreadable " + ReportName(source) + ": " + ex.GetType().Name);
                continue;
            }
            budget -= Encoding.UTF8.GetByteCount(text);
            if (budget < 0) break;
            AddText(archive, ReportName(source), text);
        }
        return zip;
    }

    /// <summary>Uploads a report to the site (with the bearer when signed in) and returns the id the site gives it.</summary>
    public static async Task<string> SendReport(string apiBase, string? token, string zipPath, string comment,
        string launcherVersion, string gameVersion)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(zipPath));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(file, "file", Path.GetFileName(zipPath));
        form.Add(new StringContent(Redact(comment ?? "")), "comment");
        form.Add(new StringContent(launcherVersion ?? ""), "launcherVersion");
        form.Add(new StringContent(gameVersion ?? ""), "gameVersion");
        using var request = new HttpRequestMessage(HttpMethod.Post, apiBase.TrimEnd('/') + "/launcher/reports") { Content = form };
        request.Headers.UserAgent.ParseAdd("DorlaVel/" + launcherVersion);
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try { response = await ReportHttp.SendAsync(request).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ReportSendException(0, ex.Message);
        }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            string? id = null, error = null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("id", out var v)) id = v.ToString();
                if (doc.RootElement.TryGetProperty("error", out var e)) error = e.ToString();
            }
            catch (JsonException) { /* not the site's answer - the status says enough */ }
            if (!response.IsSuccessStatusCode)
                throw new ReportSendException((int)response.StatusCode, error ?? response.ReasonPhrase ?? "error");
            return string.IsNullOrEmpty(id) ? throw new ReportSendException((int)response.StatusCode, "no report id in the answer") : id;
        }
    }

    private static string SystemSummary(string gameDir, string launcherVersion, string gameVersion, string comment)
    {
        PcInfo? pc = null;
        try { pc = PcInfo.Detect(); } catch (Exception ex) { Log.Write("report pcinfo: " + ex.GetType().Name); }
        var text = new StringBuilder()
            .AppendLine("DALTAVEX error report, " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"))
            .AppendLine("Launcher: " + launcherVersion)
            .AppendLine("Game: " + (string.IsNullOrEmpty(gameVersion) ? "not installed" : gameVersion))
            .AppendLine($"OS: {TelemetryFormat.OsString()} ({RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture})")
            .AppendLine("Runtime: " + RuntimeInformation.FrameworkDescription)
            .AppendLine("Language: " + Strings.Language)
            .AppendLine($"GPU: {pc?.Gpu ?? "unknown"}, video memory {pc?.VramGb ?? 0:0.0} GB, RAM {pc?.RamGb ?? 0:0.0} GB")
            .AppendLine($"Game folder: {FolderSize(gameDir)} bytes, {FreeSpace(gameDir)} bytes free on its drive")
            .AppendLine()
            .AppendLine("Comment:")
            .AppendLine(string.IsNullOrWhiteSpace(comment) ? "-" : comment);
        return text.ToString();
    }

    /// <summary>The last <paramref name="max"/> bytes of a file, read beside a game that may still write it.</summary>
    private static string ReadTail(string path, int max)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > max) stream.Seek(-max, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void AddText(ZipArchive archive, string name, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    private static readonly EnumerationOptions Recursive = new() { RecurseSubdirectories = true, IgnoreInaccessible = true };

    private static bool IsInside(string path, string folder) =>
        (Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar).StartsWith(
            Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
