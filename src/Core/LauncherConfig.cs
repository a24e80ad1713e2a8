using System.IO;
using System.Text.Json;
using GameLauncherCore;

namespace DorlaVel.Core;

/// <summary>The launcher's settings, read from <c>launcher.config.json</c> beside the executable.</summary>
public sealed class LauncherConfig
{
    /// <summary>Applies the chosen download thread and segment counts to the patcher.</summary>
    public void ApplyDownloadSettings()
    {
        // Clamped here rather than trusting the file - launcher.config.json is meant to
        // be hand edited.
        PatchParameters.MaxConcurrentDownloads = Math.Clamp(DownloadThreads, 0, 16);
        // A segment count of zero is raised to one, while thread count may be zero.
        PatchParameters.SegmentsPerFile = Math.Clamp(DownloadSegments, 1, 16);
    }

    /// <summary>The folder the launcher runs from.</summary>
    public static string LauncherDirectory => AppContext.BaseDirectory;

    public string SiteUrl { get; set; } = "https://daltavex.example";
    public string Site => SiteUrl.TrimEnd('/');

    /// <summary>Empty means <c>/api</c> under the site.</summary>
    public string ApiUrl { get; set; } = "";
    public string Api => string.IsNullOrWhiteSpace(ApiUrl) ? Site + "/api" : ApiUrl.TrimEnd('/');

    public string UpdatesUrl { get; set; } = "";
    public string Updates
    {
        get
        {
            var root = string.IsNullOrWhiteSpace(UpdatesUrl) ? Site + "/updates/" : UpdatesUrl;
            // Always ends in a slash so Combine can append a relative path directly.
            return root.EndsWith("/") ? root : root + "/";
        }
    }

    public string LauncherPatchPath { get; set; } = "launcher/patch/VersionInfo.info";
    public string LauncherVersionInfoUrl => Combine(Updates, LauncherPatchPath);

    public string GameUpdatesUrl { get; set; } = "https://daltavex.example/updates/";
    /// <summary>
    /// A blank GameUpdatesUrl falls back to the launcher's Updates root, not to the site.
    /// </summary>
    public string GameUpdates => string.IsNullOrWhiteSpace(GameUpdatesUrl)
        ? Updates : GameUpdatesUrl.EndsWith("/") ? GameUpdatesUrl : GameUpdatesUrl + "/";

    public string GamePatchPath { get; set; } = "game/Release/VersionInfo.info";
    public string GameVersionInfoUrl => Combine(GameUpdates, GamePatchPath);

    private static string Combine(string root, string rel) =>
        rel.StartsWith("http://") || rel.StartsWith("https://") || rel.StartsWith("file://")
            ? rel : root + rel.TrimStart('/');

    public string GameFolder { get; set; } = "Game";
    public string GameExecutable { get; set; } = "TestGameUG.exe";
    public string GameArguments { get; set; } = "";

    /// <summary>How many files the update patcher downloads at once. Clamped to 0-16 when applied.</summary>
    public int DownloadThreads { get; set; } = 4;

    /// <summary>
    /// Parallel connections per file. Clamped to 1-16 when applied.
    /// </summary>
    public int DownloadSegments { get; set; } = 4;

    /// <summary>Reads the settings file, or returns the built-in defaults when it is missing,
    /// unreadable or has no absolute <c>SiteUrl</c>.</summary>
    public static LauncherConfig Load()
    {
        // Read from the executable folder, not the working directory, so a shortcut with another
        // start folder still finds it.
        var path = Path.Combine(LauncherDirectory, "launcher.config.json");
        try
        {
            if (File.Exists(path))
            {
                // Comments and trailing commas are accepted because the file is meant for hand
                // editing; properties missing from it keep their defaults.
                var read = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                // A value with no scheme would reach HttpClient as a request URI and
                // throw where the caller cannot see it.
                if (read is not null && Uri.TryCreate(read.SiteUrl, UriKind.Absolute, out _))
                    return read;
            }
        }
        catch (Exception ex) { Log.Write($"config: {path}: {ex.Message} - using built-in defaults"); }

        // Also reached when the file deserializes to null, so callers never receive null.
        return new LauncherConfig();
    }
}
