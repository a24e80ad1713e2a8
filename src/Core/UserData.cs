namespace DorlaVel.Core;

/// <summary>The per-user folder of settings.json, session.dat, install-id, telemetry-pending.json and the log.</summary>
public static class UserData
{
    /// <summary>
    /// <c>%LOCALAPPDATA%\DorlaVel</c>, or the folder named by <c>DORLAVEL_DATA</c> when it is set (the
    /// screenshot helper runs on its own data). Created when asked for; a folder that cannot be created
    /// is still returned, and the callers' own writes then fail and log.
    /// </summary>
    public static string Directory
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable("DORLAVEL_DATA");
            var dir = string.IsNullOrWhiteSpace(custom)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaVel")
                : custom;
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
    }
}
