// Stand-in for the outside patch library (GameLauncherCore): the release description and the
// record of the installed version that the patcher keeps in each folder it installs into.
using System.Security.Cryptography;
using System.Text.Json;

namespace GameLauncherCore;

/// <summary>A release as the update host describes it: the app's name, its version and every file.
/// The files sit beside the version file under the same relative paths.</summary>
public sealed class VersionInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public List<VersionFile> Files { get; set; } = new();
}

/// <summary>One file of a release: its '/'-separated path, size and SHA-256 (lower-case hex).</summary>
public sealed class VersionFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>The installed version, recorded as <c>{appName}.version</c> in the folder it was installed into:
/// the release's own description, so the next update knows which files it already has.</summary>
public static class PatchUtils
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static string GetVersionRecordPath(string appName, string directory) =>
        Path.Combine(directory, appName + ".version");

    /// <summary>The version recorded in <paramref name="directory"/>, or null when there is none.</summary>
    public static string GetCurrentAppVersion(string appName, string directory)
    {
        var version = ReadRecord(appName, directory)?.Version;
        return string.IsNullOrWhiteSpace(version) ? null : version;
    }

    /// <summary>The recorded release, or null when the record is missing or unreadable.</summary>
    public static VersionInfo ReadRecord(string appName, string directory)
    {
        try
        {
            var path = GetVersionRecordPath(appName, directory);
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Records <paramref name="release"/> as installed; written aside and moved in, so a record is
    /// never half written.</summary>
    public static void WriteRecord(VersionInfo release, string appName, string directory)
    {
        var path = GetVersionRecordPath(appName, directory);
        File.WriteAllText(path + ".tmp", Serialize(release));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public static VersionInfo Parse(string json) =>
        JsonSerializer.Deserialize<VersionInfo>(json, Json) ?? throw new JsonException("empty version info");

    public static string Serialize(VersionInfo release) => JsonSerializer.Serialize(release, Json);

    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }

    /// <summary>Describes a release folder as the update host publishes it: every file in it but the
    /// version file itself.</summary>
    public static VersionInfo CreateVersionInfo(string appName, string version, string folder, string versionFileName)
    {
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(p => !string.Equals(Path.GetFileName(p), versionFileName, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal)
            .Select(p => new VersionFile
            {
                Path = Path.GetRelativePath(folder, p).Replace(Path.DirectorySeparatorChar, '/'),
                Size = new FileInfo(p).Length,
                Sha256 = HashFileAsync(p, CancellationToken.None).GetAwaiter().GetResult(),
            });
        return new VersionInfo { Name = appName, Version = version, Files = files.ToList() };
    }
}
