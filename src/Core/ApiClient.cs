using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorlaVel.Core;

/// <summary>Who is signed in.</summary>
public sealed class SiteUser
{
    /// <summary>
    /// Deserialized with case-insensitive names, so "id", "Id" and "ID" in the JSON all land here.
    /// </summary>
    public string? Id { get; set; } // string on purpose: a big id coerced to a double silently changes it
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public bool EmailVerified { get; set; }
}

/// <summary>One tier in the account's grant stack.</summary>
public sealed class AccessGrant
{
    public string? Tier { get; set; }
    public string? TierName { get; set; }
    public int Rank { get; set; }
    public string? Source { get; set; }
    public string? CreatedAt { get; set; }
}

/// <summary>The account's grants and the top of them.</summary>
public sealed class AccessSummary
{
    public List<AccessGrant> Items { get; set; } = new();
    public bool HasGameAccess { get; set; }
    public string? Tier { get; set; }
    public string? TierName { get; set; }
    public int Rank { get; set; }
}

/// <summary>One item of the site's news feed.</summary>
public sealed class NewsItem
{
    public string? Id { get; set; }
    public string? Slug { get; set; }
    public string? Title { get; set; }
    public string? Excerpt { get; set; }
    public string? Tag { get; set; }
    public string? DateLabel { get; set; }
    public string? PublishedAt { get; set; }
    public string? Image { get; set; }
    public string? Url { get; set; }
}

/// <summary>One game server the way <c>/game/servers</c> lists it. <c>Display</c> is a derived
/// property, not a field of the JSON, so the serializer never writes it.</summary>
public sealed class GameServer
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? Region { get; set; }
    [JsonIgnore]
    public string Display => string.IsNullOrEmpty(Region) ? Name! : $"{Name} · {Region}";
    public override string ToString() => Display;
}

/// <summary>The signed document the site hands to a launch, and the details it carries alongside.</summary>
public sealed class GameTicket
{
    public string? Ticket { get; set; }
    public string? AccountId { get; set; }
    public string? Tier { get; set; }
    public string? ExpiresAt { get; set; }
    public string? Renew { get; set; }
    /// <summary>The history key. May be null.</summary>
    public SessionKeyGrant? SessionKey { get; set; }
}

/// <summary>The key that encrypts this session's history, and the id it is stored under. The key is
/// never shown by <see cref="ToString"/>.</summary>
public sealed class SessionKeyGrant
{
    public string? Id { get; set; }
    /// <summary>
    /// Kept out of ToString so a logged grant never prints the key.
    /// </summary>
    public string? Key { get; set; } // base64url, 32 bytes
    public string? Alg { get; set; } // "aes-256-gcm"
    public string? ExpiresAt { get; set; }
    public override string ToString() => "SessionKeyGrant(<redacted>)";
}

/// <summary>One sign-in provider the site enables.</summary>
public sealed class AuthProviderInfo
{
    public string? Key { get; set; }
    public string? Label { get; set; }
}

/// <summary>A failed call. <see cref="Status"/> is 0 when the network did not answer; <see cref="Code"/>
/// is the site's own reason, or an empty string when it sent none.</summary>
public sealed class ApiException : Exception
{
    public HttpStatusCode Status { get; }
    public string Code { get; }
    public ApiException(HttpStatusCode status, string? code, string message) : base(message)
    {
        Status = status;
        // Null becomes an empty string so callers can compare Code without a null check.
        Code = code ?? "";
    }
    public bool IsUnauthorized => Status == HttpStatusCode.Unauthorized;
    /// <summary>
    /// Status 0 is only produced by Send when SendAsync itself threw, never by a real HTTP answer.
    /// </summary>
    public bool IsOffline => Status == 0;
}

/// <summary>The site's launcher and game API. A 2xx response carries the object, anything else is
/// <c>{"error","code"}</c>. The bearer is held in memory only.</summary>
public sealed class ApiClient
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient http;
    private readonly string api;

    public string? Token { get; set; }

    public ApiClient(string apiBase, string version)
    {
        api = apiBase.TrimEnd('/');
        // A timeout surfaces as TaskCanceledException, which Send reports as offline, the same as
        // a dropped connection.
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DorlaVel/" + version);
    }

    // ---------- endpoints ----------

    /// <summary>One round trip for every call that returns an object.</summary>
    private async Task<T?> Send<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, api + path);
        // An empty token sends no Authorization header at all rather than an empty bearer.
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try { resp = await http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new ApiException(0, "offline", ex.Message); }
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // Starts empty and keeps the reason phrase as the message, so a non-JSON error
                // body such as a proxy page still yields a usable exception.
                var code = "";
                var error = resp.ReasonPhrase ?? "error";
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    // GetString throws on a non-string value; the catch below then keeps whatever
                    // was already read.
                    if (doc.RootElement.TryGetProperty("code", out var c)) code = c.GetString();
                    if (doc.RootElement.TryGetProperty("error", out var e)) error = e.GetString();
                }
                catch { /* not the site's envelope - keep the HTTP status */ }
                throw new ApiException(resp.StatusCode, code, error);
            }
            // Send<string> returns the raw body unparsed, so an empty or non-JSON success body
            // does not throw.
            if (typeof(T) == typeof(string)) return (T?)(object)text;
            return JsonSerializer.Deserialize<T>(text, Json);
        }
    }

    public Task<LoginResult?> Login(string email, string password)
        => Send<LoginResult>(HttpMethod.Post, "/launcher/login", new { email, password });

    public Task<LoginResult?> ExchangeBrowserCode(string code, string verifier, string state)
        => Send<LoginResult>(HttpMethod.Post, "/launcher/auth/exchange", new { code, verifier, state });

    /// <summary>The providers the site enables, as their keys and labels. An empty list on any failure.</summary>
    public async Task<List<AuthProviderInfo>> AuthProviders()
    {
        try
        {
            // A success body of "null" deserializes to null, hence the fallback list.
            return await Send<List<AuthProviderInfo>>(HttpMethod.Get, "/auth/providers").ConfigureAwait(false)
                   ?? new List<AuthProviderInfo>();
        }
        catch
        {
            return new List<AuthProviderInfo>();
        }
    }

    public Task<MeResult?> Me() => Send<MeResult>(HttpMethod.Get, "/launcher/me");

    public async Task Logout()
    {
        // Dropping the token is the point; the server-side revocation is best effort.
        try { await Send<string>(HttpMethod.Post, "/launcher/logout").ConfigureAwait(false); }
        catch { }
    }

    public Task<RedeemResult?> Redeem(string code)
        => Send<RedeemResult>(HttpMethod.Post, "/account/keys/redeem", new { code });

    /// <summary>Mints the ticket for the account this session resolves to.</summary>
    public Task<GameTicket?> Ticket() => Send<GameTicket>(HttpMethod.Post, "/game/ticket");

    /// <summary>The route a ticket is renewed through.</summary>
    public string TicketRenewUrl => api + "/game/ticket/renew";

    public async Task<List<NewsItem>> News(string lang, int limit = 12)
    {
        // Unlike Servers and AuthProviders, failures here propagate as ApiException to the caller.
        var doc = await Send<Feed>(HttpMethod.Get, $"/feed/news.json?lang={Uri.EscapeDataString(lang)}&limit={limit}").ConfigureAwait(false);
        return doc?.Items ?? new List<NewsItem>();
    }

    /// <summary>Every listed server. An empty list on any failure.</summary>
    public async Task<List<GameServer>> Servers()
    {
        try
        {
            return await Send<List<GameServer>>(HttpMethod.Get, "/game/servers").ConfigureAwait(false)
                   ?? new List<GameServer>();
        }
        catch
        {
            return new List<GameServer>();
        }
    }

    /// <summary>Fetches an image for a news card. Null on any failure.</summary>
    public async Task<byte[]?> Bytes(string url)
    {
        // Uses the shared client, so the user agent and the 20 second timeout apply, but the
        // bearer is not sent to the image host.
        try { return await http.GetByteArrayAsync(url).ConfigureAwait(false); }
        catch { return null; }
    }

    public sealed class LoginResult
    {
        public string? Token { get; set; }
        public SiteUser? User { get; set; }
        public AccessSummary? Access { get; set; }
    }

    public sealed class MeResult
    {
        public SiteUser? User { get; set; }
        public AccessSummary? Access { get; set; }
    }

    public sealed class RedeemResult
    {
        public string? Tier { get; set; }
        public string? TierName { get; set; }
        public AccessSummary? Access { get; set; }
    }

    private sealed class Feed
    {
        public List<NewsItem> Items { get; set; } = new();
    }
}
