using System.Globalization;

namespace DorlaVel.Core;

/// <summary>The launcher's log, <c>launcher.log</c> in <see cref="UserData.Directory"/>. Safe from any
/// thread and never throws: a log that cannot be written must not stop the launcher.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Where the log is written; the error report packs this file.</summary>
    public static string FilePath => Path.Combine(UserData.Directory, "launcher.log");

    /// <summary>Appends one line with the local time in front.</summary>
    public static void Write(string message)
    {
        try
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                       + "  " + message + Environment.NewLine;
            lock (Gate) File.AppendAllText(FilePath, line);
        }
        catch { /* another copy holds the file, or the folder is gone: the line is lost */ }
    }
}
