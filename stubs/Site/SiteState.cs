// Stand-in for the game's website: its memory of accounts, sessions, keys, sign-in attempts and reports.
using System.Security.Cryptography;
using System.Text;

/// <summary>One account. Game access comes only from redeemed keys.</summary>
sealed class Account
{
    public required string Id, Email, Password;
    public List<Grant> Grants { get; } = new();
    public List<DateTime> FailedRedeems { get; } = new();
}

sealed record Grant(string Tier, string TierName, int Rank, string Source, string CreatedAt);

/// <summary>Everything the site knows; safe from the request threads.</summary>
sealed class SiteState
{
    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> sessions = new();
    private readonly Dictionary<string, string> keys = new(StringComparer.OrdinalIgnoreCase); // code -> new/used/revoked/expired
    private readonly Dictionary<string, List<DateTime>> loginFailures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Email, string State, string Challenge, DateTime Expires)> attempts = new();
    private int reports;

    /// <summary>Provider name to the email of the account it signs in as.</summary>
    public Dictionary<string, string> Providers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[] TicketSecret { get; } = RandomNumberGenerator.GetBytes(32);

    /// <summary><c>EMAIL:PASSWORD</c>.</summary>
    public void AddUser(string spec)
    {
        int at = spec.IndexOf(':');
        if (at <= 0) throw new ArgumentException("--user wants EMAIL:PASSWORD, got " + spec);
        var email = spec[..at];
        lock (gate) accounts[email] = new Account { Id = (100000 + accounts.Count).ToString(), Email = email, Password = spec[(at + 1)..] };
    }

    /// <summary><c>NAME=EMAIL</c>.</summary>
    public void AddProvider(string spec)
    {
        var parts = spec.Split('=', 2);
        if (parts.Length != 2) throw new ArgumentException("--provider wants NAME=EMAIL, got " + spec);
        lock (gate) Providers[parts[0]] = parts[1];
    }

    /// <summary><c>CODE</c>, or <c>CODE:revoked</c> / <c>CODE:expired</c>.</summary>
    public void AddKey(string spec)
    {
        var parts = spec.Split(':', 2);
        lock (gate) keys[parts[0].Trim()] = parts.Length == 2 ? parts[1] : "new";
    }

    public Account? Find(string email)
    {
        lock (gate) return accounts.GetValueOrDefault(email);
    }

    public Account? ByToken(string token)
    {
        lock (gate) return sessions.GetValueOrDefault(token);
    }

    /// <summary>Five wrong passwords within ten minutes lock the email for the rest of them.</summary>
    public bool TooManyFailures(string email)
    {
        lock (gate) return loginFailures.TryGetValue(email, out var f) && f.Count(t => t > DateTime.UtcNow.AddMinutes(-10)) >= 5;
    }

    public void LoginFailed(string email)
    {
        lock (gate)
        {
            if (!loginFailures.TryGetValue(email, out var f)) loginFailures[email] = f = new List<DateTime>();
            f.Add(DateTime.UtcNow);
        }
    }

    /// <summary>A new session: the launcher keeps its 64-character token.</summary>
    public object SignIn(Account account)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        lock (gate)
        {
            sessions[token] = account;
            loginFailures.Remove(account.Email);
        }
        return new { token, user = User(account), access = Access(account) };
    }

    public void SignOut(string token)
    {
        lock (gate) sessions.Remove(token);
    }

    /// <summary>Remembers a browser sign-in attempt and returns the one-shot code for its callback.</summary>
    public string BeginBrowserSignIn(string email, string state, string challenge)
    {
        var code = Base64Url(RandomNumberGenerator.GetBytes(32));
        lock (gate) attempts[code] = (email, state, challenge, DateTime.UtcNow.AddMinutes(5));
        return code;
    }

    /// <summary>The account of an attempt whose code, state and verifier all fit; the code works once.</summary>
    public Account? Exchange(string? code, string? verifier, string? state)
    {
        lock (gate)
        {
            if (code is null || !attempts.Remove(code, out var attempt)) return null;
            bool fits = attempt.Expires > DateTime.UtcNow && attempt.State == state
                && verifier is not null && Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) == attempt.Challenge;
            return fits ? accounts.GetValueOrDefault(attempt.Email) : null;
        }
    }

    /// <summary>"ok", or the reason the key is refused: invalid, used, revoked, expired, lockout.</summary>
    public string Redeem(Account account, string code)
    {
        lock (gate)
        {
            account.FailedRedeems.RemoveAll(t => t < DateTime.UtcNow.AddHours(-1));
            if (account.FailedRedeems.Count >= 5) return "lockout";
            var result = keys.GetValueOrDefault(code.Trim()) switch
            {
                null => "invalid",
                "new" => "ok",
                var other => other,
            };
            if (result != "ok")
            {
                account.FailedRedeems.Add(DateTime.UtcNow);
                return result;
            }
            keys[code.Trim()] = "used";
            account.Grants.Add(new Grant("beta", "Closed beta", 1, "key", DateTime.UtcNow.ToString("O")));
            return "ok";
        }
    }

    public string AddReport()
    {
        lock (gate) return "R-" + (++reports).ToString("D5");
    }

    public static object User(Account a) =>
        new { id = a.Id, email = a.Email, displayName = a.Email.Split('@')[0], emailVerified = true };

    public static object Access(Account a)
    {
        var top = a.Grants.OrderByDescending(g => g.Rank).FirstOrDefault();
        return new { items = a.Grants, hasGameAccess = top is not null, tier = top?.Tier, tierName = top?.TierName, rank = top?.Rank ?? 0 };
    }

    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
