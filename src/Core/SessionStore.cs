/*
 * Reads, writes and deletes one encrypted login token file under the user data directory. The
 * token is sealed with DPAPI plus an extra entropy string. Load and Save catch every exception and
 * log it, so callers never see a throw.
 */
using System.Text;
using System;
using System.Security.Cryptography;
using System.IO;

namespace DorlaVel.Core;

/// <summary>Persisted login. The server's 64-character session token, sealed with
/// Windows DPAPI (CurrentUser scope): the file is bound to this Windows account.</summary>
public static class SessionStore
{
    /// <summary>
    /// Protect and Unprotect must get identical entropy bytes. If this string changes, every
    /// existing session file fails to decrypt, so Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("dorlavel-session-v1");

    private static string PathOf => Path.Combine(UserData.Directory, "session.dat");

    public static string? Load()
    {
        try
        {
            if (!File.Exists(PathOf)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(PathOf), Entropy, DataProtectionScope.CurrentUser);
            var s = Encoding.UTF8.GetString(plain);
            // Only exactly 64 characters count as a session. A 63-character result returns null.
            return s.Length == 64 ? s : null;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, never its message.
            Log.Write("session load: " + ex.GetType().Name);
            return null;
        }
    }

    public static void Save(string token)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(token);
            File.WriteAllBytes(PathOf, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) { Log.Write("session save: " + ex.GetType().Name); }
    }

    public static void Clear()
    {
        // Failures here are swallowed silently; unlike Load and Save, nothing is logged.
        try { if (File.Exists(PathOf)) File.Delete(PathOf); } catch { }
    }
}
