/*
 * Holds user preferences as public properties and persists them as indented JSON in settings.json
 * under the user data directory. Load never throws. A missing file, a null result or any read or
 * parse error yields default values.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DorlaVel.Core;

public sealed class UserSettings
{
    public int SpeedLimitMBps { get; set; } = 0;
    public int AfterLaunch { get; set; } = 1;
    public string InstallFolder { get; set; } = "";
    public bool AutoUpdate { get; set; } = true;
    public bool StartWithWindows { get; set; } = false;
    public string Language { get; set; } = "";
    public string LastServer { get; set; } = "";
    public string LastEmail { get; set; } = "";

    private static string PathOf => Path.Combine(UserData.Directory, "settings.json");

    public static UserSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so the fallback supplies
            // defaults. Properties absent from the file keep their initializer values.
            if (File.Exists(PathOf))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(PathOf)) ?? new UserSettings();
        }
        catch (Exception ex)
        {
            Log.Write("settings: " + ex.Message);
        }
        return new UserSettings();
    }

    public void Save()
    {
        // Serializes the public properties, including those declared below. A failure is logged
        // rather than thrown, so unsaved changes live only in memory.
        try { File.WriteAllText(PathOf, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { Log.Write("settings save: " + ex.Message); }
    }

    public bool SendUsageStats { get; set; } = true;

    public string LastReportId { get; set; } = "";

    /// <summary>
    /// Stays null until assigned and is then written as JSON null.
    /// </summary>
    public DateTime? LastReportAt { get; set; }
}
