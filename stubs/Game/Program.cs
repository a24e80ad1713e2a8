// Stand-in for the game (TestGameUG.exe). It shows what the launcher handed it - the ticket, the renew
// pair and the session key's envelope (its id, never the key) - and stays open like a game session
// until it is closed.
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;

Console.WriteLine("TestGameUG - game stand-in");
var ticket = Environment.GetEnvironmentVariable("TGU_TICKET");
Console.WriteLine(string.IsNullOrEmpty(ticket) ? "ticket: none" : $"ticket: received ({ticket.Length} characters)");
var renew = Environment.GetEnvironmentVariable("TGU_TICKET_RENEW");
Console.WriteLine(string.IsNullOrEmpty(renew) ? "renew: none" : "renew: received, renews at " + Environment.GetEnvironmentVariable("TGU_TICKET_RENEW_URL"));
Console.WriteLine(OpenSessionKey());
Console.WriteLine("running - close this window or press Ctrl+C to end the session");
Thread.Sleep(Timeout.Infinite);

// The envelope: "DVK1" | nonce (12) | tag (16) | AES-256-GCM ciphertext of the grant's JSON, under the
// one-time key in TGU_SESSION_PIPE_KEY, read once from the inherited pipe in TGU_SESSION_PIPE.
static string OpenSessionKey()
{
    var handle = Environment.GetEnvironmentVariable("TGU_SESSION_PIPE");
    var oneTimeKey = Environment.GetEnvironmentVariable("TGU_SESSION_PIPE_KEY");
    if (string.IsNullOrEmpty(handle) || string.IsNullOrEmpty(oneTimeKey)) return "session key: none";
    try
    {
        using var pipe = new AnonymousPipeClientStream(PipeDirection.In, handle);
        using var read = new MemoryStream();
        pipe.CopyTo(read);
        var envelope = read.ToArray();
        if (envelope.Length < 32 || !envelope.AsSpan(0, 4).SequenceEqual("DVK1"u8)) return "session key: not an envelope";
        var plain = new byte[envelope.Length - 32];
        using (var aes = new AesGcm(FromBase64Url(oneTimeKey), 16))
            aes.Decrypt(envelope.AsSpan(4, 12), envelope.AsSpan(32), envelope.AsSpan(16, 16), plain, envelope.AsSpan(0, 4));
        try
        {
            // The document reads from the decrypted bytes, so they are wiped only after it is done.
            using var grant = JsonDocument.Parse(plain);
            var root = grant.RootElement;
            int bits = FromBase64Url(root.GetProperty("key").GetString() ?? "").Length * 8;
            return $"session key: id {root.GetProperty("id").GetString()}, {bits}-bit {root.GetProperty("alg").GetString()}, "
                   + $"expires {root.GetProperty("expiresAt").GetString()}";
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    catch (Exception ex)
    {
        return $"session key: could not be opened ({ex.GetType().Name})";
    }
}

static byte[] FromBase64Url(string text)
{
    var b64 = text.Replace('-', '+').Replace('_', '/');
    return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
}
