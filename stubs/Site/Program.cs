// Stand-in for the game's website and its update host. It answers what the launcher calls - sign-in,
// account, keys, game tickets, news, servers, usage events and error reports under /api - serves the
// page that stands in for a sign-in provider, and the release folders under /updates. Everything is in
// memory; accounts, providers and keys come from the command line:
//
//   --urls http://127.0.0.1:5080                 where it listens
//   --user EMAIL:PASSWORD                        an account (repeatable)
//   --provider NAME=EMAIL                        browser sign-in with NAME signs in as EMAIL (repeatable)
//   --key CODE[:revoked|:expired]                a game key (repeatable); only a redeemed key gives game access
//   --game-release DIR --game-version V          the game's release folder
//   --launcher-release DIR --launcher-version V  the launcher's release folder
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GameLauncherCore;
using Microsoft.Extensions.FileProviders;

const long ReportLimit = 8L << 20;
var site = new SiteState();
for (int i = 0; i + 1 < args.Length; i++)
{
    switch (args[i])
    {
        case "--user": site.AddUser(args[i + 1]); break;
        case "--provider": site.AddProvider(args[i + 1]); break;
        case "--key": site.AddKey(args[i + 1]); break;
    }
}
string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "site-data.json")))!;
var placeholder = Placeholder(160, 90);

var app = WebApplication.CreateBuilder(args).Build();

// ---- the update host: each release folder with the version file made from it
foreach (var (route, dir, appName, version) in new[]
{
    ("/updates/game/Release", Arg("--game-release"), "Game", Arg("--game-version") ?? "1.0.0"),
    ("/updates/launcher/patch", Arg("--launcher-release"), "Launcher", Arg("--launcher-version") ?? "1.0.0"),
})
{
    if (dir is null) continue;
    var full = Path.GetFullPath(dir);
    var info = PatchUtils.Serialize(PatchUtils.CreateVersionInfo(appName, version, full, "VersionInfo.info"));
    app.MapGet(route + "/VersionInfo.info", () => Results.Text(info, "application/json"));
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(full), RequestPath = route, ServeUnknownFileTypes = true });
    Console.WriteLine($"release: {appName} {version} from {full} at {route}/");
}

// ---- the provider's sign-in page: signs in as the provider's account and hands the code to the launcher
IResult LauncherLogin(string? provider, int? port, string? state, string? challenge)
{
    if (provider is null || !site.Providers.TryGetValue(provider, out var email) || site.Find(email) is null)
        return Results.Content("<h1>Unknown sign-in provider</h1>", "text/html", statusCode: 400);
    if (port is not (> 0 and < 65536) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(challenge))
        return Results.Content("<h1>Bad sign-in request</h1>", "text/html", statusCode: 400);
    var code = site.BeginBrowserSignIn(email, state, challenge);
    Console.WriteLine($"browser sign-in: {provider} as {email}");
    return Results.Redirect($"http://127.0.0.1:{port}/callback?code={code}&state={Uri.EscapeDataString(state)}");
}
app.MapGet("/launcher-login", LauncherLogin);
app.MapGet("/{lang}/launcher-login", (string? provider, int? port, string? state, string? challenge) => LauncherLogin(provider, port, state, challenge));
app.MapGet("/img/{name}", () => Results.File(placeholder, "image/bmp"));

// ---- the API
var api = app.MapGroup("/api");
static IResult Error(int status, string code, string message) => Results.Json(new { error = message, code }, statusCode: status);
static string? Bearer(HttpRequest r) =>
    r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;
Account? Caller(HttpRequest r) => Bearer(r) is { } token ? site.ByToken(token) : null;

api.MapGet("/auth/providers", () => site.Providers.Keys.Select(k => new { key = k.ToLowerInvariant(), label = char.ToUpperInvariant(k[0]) + k[1..] }));

api.MapPost("/launcher/login", (Credentials body) =>
{
    var email = body.Email?.Trim() ?? "";
    if (site.TooManyFailures(email)) return Error(429, "rate-limited", "Too many attempts. Wait a few minutes.");
    var account = site.Find(email);
    if (account is null || account.Password != body.Password)
    {
        site.LoginFailed(email);
        return Error(401, "bad-credentials", "Wrong email or password");
    }
    Console.WriteLine($"login: {email}");
    return Results.Json(site.SignIn(account));
});

api.MapPost("/launcher/auth/exchange", (Exchange body) =>
    site.Exchange(body.Code, body.Verifier, body.State) is { } account
        ? Results.Json(site.SignIn(account))
        : Error(400, "bad-exchange", "This sign-in has expired or does not fit"));

api.MapGet("/launcher/me", (HttpRequest r) =>
    Caller(r) is { } a ? Results.Json(new { user = SiteState.User(a), access = SiteState.Access(a) }) : Error(401, "unauthorized", "Sign in first"));

api.MapPost("/launcher/logout", (HttpRequest r) =>
{
    if (Bearer(r) is { } token) site.SignOut(token);
    return Results.Json(new { });
});

api.MapPost("/account/keys/redeem", (HttpRequest r, Redemption body) =>
{
    if (Caller(r) is not { } a) return Error(401, "unauthorized", "Sign in first");
    var result = site.Redeem(a, body.Code ?? "");
    Console.WriteLine($"redeem by {a.Email}: {result}");
    return result switch
    {
        "ok" => Results.Json(new { tier = "beta", tierName = "Closed beta", access = SiteState.Access(a) }),
        "lockout" => Error(429, result, "Too many failed attempts"),
        "used" => Error(409, result, "This key has already been redeemed"),
        "revoked" or "expired" => Error(410, result, "This key is no longer valid"),
        _ => Error(400, "invalid", "This key is not valid"),
    };
});

api.MapPost("/game/ticket", (HttpRequest r) =>
{
    if (Caller(r) is not { } a) return Error(401, "unauthorized", "Sign in first");
    var grant = a.Grants.OrderByDescending(g => g.Rank).FirstOrDefault();
    if (grant is null) return Error(403, "no-entitlement", "This account has no game access");
    var expires = DateTimeOffset.UtcNow.AddMinutes(15);
    var payload = SiteState.Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        { sub = a.Id, tier = grant.Tier, exp = expires.ToUnixTimeSeconds(), jti = Guid.NewGuid().ToString("N") }));
    var signature = SiteState.Base64Url(HMACSHA256.HashData(site.TicketSecret, Encoding.ASCII.GetBytes(payload)));
    Console.WriteLine($"ticket for {a.Email}");
    return Results.Json(new
    {
        ticket = payload + "." + signature,
        accountId = a.Id,
        tier = grant.Tier,
        expiresAt = expires.ToString("O"),
        renew = SiteState.Base64Url(RandomNumberGenerator.GetBytes(32)),
        sessionKey = new
        {
            id = "sk_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            key = SiteState.Base64Url(RandomNumberGenerator.GetBytes(32)),
            alg = "aes-256-gcm",
            expiresAt = expires.AddHours(12).ToString("O"),
        },
    });
});

api.MapGet("/feed/news.json", (HttpRequest r, string? lang, int? limit) =>
{
    string root = $"{r.Scheme}://{r.Host}";
    string language = string.IsNullOrEmpty(lang) ? "en" : lang;
    static string? Pick(JsonNode? texts, string lang) => (string?)(texts?[lang] ?? texts?["en"]);
    var items = data["news"]!.AsArray().Take(Math.Clamp(limit ?? 12, 1, 50)).Select(n => new
    {
        id = (string?)n!["slug"],
        slug = (string?)n["slug"],
        title = Pick(n["title"], language),
        excerpt = Pick(n["excerpt"], language),
        tag = (string?)n["tag"],
        publishedAt = (string?)n["publishedAt"],
        image = $"{root}/img/{n["slug"]}.bmp",
        url = $"{root}{(language == "en" ? "" : "/" + language)}/news/{n["slug"]}",
    });
    return Results.Json(new { items });
});

api.MapGet("/game/servers", () => Results.Text(data["servers"]!.ToJsonString(), "application/json"));

api.MapPost("/launcher/events", async (HttpRequest r) =>
{
    if (Bearer(r) is not null && Caller(r) is null) return Error(401, "unauthorized", "Unknown session");
    JsonNode? batch;
    try { batch = await JsonNode.ParseAsync(r.Body); }
    catch (JsonException) { return Error(400, "bad-batch", "Not an event batch"); }
    if (batch?["events"] is not JsonArray events) return Error(400, "bad-batch", "Not an event batch");
    Console.WriteLine($"events: {string.Join(", ", events.Select(e => (string?)e?["type"]))}");
    return Results.Json(new { accepted = events.Count });
});

api.MapPost("/launcher/reports", async (HttpRequest r) =>
{
    if (r.ContentLength > ReportLimit + (64 << 10)) return Error(413, "too-large", "The report is larger than 8 MB");
    if (!r.HasFormContentType) return Error(400, "bad-report", "Expected a form upload");
    var form = await r.ReadFormAsync();
    if (form.Files["file"] is not { Length: > 0 } file) return Error(400, "bad-report", "No report archive");
    if (file.Length > ReportLimit) return Error(413, "too-large", "The report is larger than 8 MB");
    var id = site.AddReport();
    Console.WriteLine($"report {id}: {file.Length} bytes, launcher {form["launcherVersion"]}, game {form["gameVersion"]}, comment: {form["comment"]}");
    return Results.Json(new { id });
});

app.Run();

// A blank news image: a dark 24-bit bitmap.
static byte[] Placeholder(int width, int height)
{
    int stride = (width * 3 + 3) & ~3;
    using var bmp = new MemoryStream();
    using var w = new BinaryWriter(bmp);
    w.Write("BM"u8);
    w.Write(54 + stride * height);
    w.Write(0);
    w.Write(54);
    w.Write(40);
    w.Write(width);
    w.Write(height);
    w.Write((short)1);
    w.Write((short)24);
    w.Write(0);
    w.Write(stride * height);
    w.Write(new byte[16]);
    var row = new byte[stride];
    for (int x = 0; x < width; x++) (row[x * 3], row[x * 3 + 1], row[x * 3 + 2]) = (0x24, 0x1A, 0x13);
    for (int y = 0; y < height; y++) w.Write(row);
    w.Flush();
    return bmp.ToArray();
}

record Credentials(string? Email, string? Password);
record Exchange(string? Code, string? Verifier, string? State);
record Redemption(string? Code);
