using System.Text.RegularExpressions;

namespace DorlaVel.Core;

/// <summary>The Settings page's jobs on the game folder and the launcher itself, and the error report.</summary>
public static class Maintenance
{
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
}
