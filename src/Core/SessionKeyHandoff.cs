using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorlaVel.Core;

/// <summary>
/// Hands the session key to the game without putting it on its command line or in its environment.
///
/// The game inherits the reading end of an anonymous pipe; its handle is in <c>TGU_SESSION_PIPE</c>.
/// Once, the launcher writes an envelope into it and closes it:
/// <c>"DVK1" | nonce (12 bytes) | tag (16 bytes) | ciphertext</c>, where the ciphertext is the UTF-8 JSON
/// <c>{"id","key","alg","expiresAt"}</c> of the grant, sealed with AES-256-GCM under a one-time key with the
/// four magic bytes as associated data. The one-time key, base64url, is in <c>TGU_SESSION_PIPE_KEY</c>:
/// neither the pipe nor the key is of any use without the other.
/// </summary>
public sealed class SessionKeyHandoff : IDisposable
{
    public const string PipeVariable = "TGU_SESSION_PIPE", KeyVariable = "TGU_SESSION_PIPE_KEY";
    private static readonly byte[] Magic = "DVK1"u8.ToArray();

    private readonly SessionKeyGrant grant;
    private readonly byte[] oneTimeKey = RandomNumberGenerator.GetBytes(32);
    private AnonymousPipeServerStream? pipe;

    private SessionKeyHandoff(SessionKeyGrant grant) => this.grant = grant;

    /// <summary>Null when the ticket carries no session key.</summary>
    public static SessionKeyHandoff? TryCreate(SessionKeyGrant? grant) =>
        string.IsNullOrEmpty(grant?.Key) ? null : new SessionKeyHandoff(grant);

    /// <summary>Before the start: the pipe the child inherits, and what it needs to open the envelope.</summary>
    public void Attach(ProcessStartInfo psi)
    {
        pipe = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        psi.Environment[PipeVariable] = pipe.GetClientHandleAsString();
        psi.Environment[KeyVariable] = Convert.ToBase64String(oneTimeKey).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Once the game exists: writes the envelope and closes the pipe.</summary>
    public void Deliver()
    {
        if (pipe is null) return;
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new { id = grant.Id, key = grant.Key, alg = grant.Alg, expiresAt = grant.ExpiresAt });
        try
        {
            // The game holds its own copy of the reading end now.
            pipe.DisposeLocalCopyOfClientHandle();
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var sealedGrant = new byte[plain.Length];
            using (var aes = new AesGcm(oneTimeKey, tag.Length))
                aes.Encrypt(nonce, plain, sealedGrant, tag, Magic);
            pipe.Write(Magic);
            pipe.Write(nonce);
            pipe.Write(tag);
            pipe.Write(sealedGrant);
            pipe.Flush();
        }
        catch (IOException ex) { Log.Write("session key handoff: " + ex.GetType().Name); } // the game is already gone
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            pipe.Dispose();
            pipe = null;
        }
    }

    /// <summary>Also closes the client handle when the start failed before <see cref="Deliver"/>: disposing the
    /// pipe alone leaves a handed-out handle open, and every later child would inherit it.</summary>
    public void Dispose()
    {
        pipe?.DisposeLocalCopyOfClientHandle();
        pipe?.Dispose();
        pipe = null;
        CryptographicOperations.ZeroMemory(oneTimeKey);
    }
}
