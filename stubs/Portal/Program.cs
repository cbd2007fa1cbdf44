// Stand-in for the TelvaVel game portal (API and patch server), so that the launcher can be tried
// on this machine. It is not the real portal: status, news and sign-in come from the files beside
// this one, and the patch channels are the folders under patch/.
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var root = app.Environment.ContentRootPath;
var signIns = 0;

T Read<T>(string file) =>
    JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(root, file)), JsonSerializerOptions.Web)!;

// The launcher asks /api/status first and falls back to these public routes after a 404.
app.MapGet("/api/public/status", () => new
{
    isOnline = true,
    realmName = "Telva (local stand-in)",
    playerCount = Volatile.Read(ref signIns),
    queueCount = 0,
    message = "Served by the portal stand-in.",
    capturedAtUtc = DateTime.UtcNow,
});

app.MapGet("/api/public/news", (int? take) =>
{
    var news = Read<List<JsonElement>>("news.json");
    return news.Take(take ?? news.Count);
});

app.MapPost("/api/auth/login", (LoginRequest login) =>
{
    if (string.IsNullOrEmpty(login.Username) || string.IsNullOrEmpty(login.Password))
        return Results.BadRequest(new { message = "Username and password are required." });

    var account = Read<List<Account>>("accounts.json").FirstOrDefault(a =>
        string.Equals(a.Username, login.Username, StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
    if (account is null)
        return Results.Json(new { message = "Invalid username or password." }, statusCode: 401);

    Interlocked.Increment(ref signIns);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    return Results.Ok(new { accessToken = token, username = account.Username, accountId = account.Id });
});

// Made from the channel folder on each request; without a baseUrl the launcher downloads from the
// folder the manifest came from.
app.MapGet("/patch/{channel}/manifest.json", (string channel) =>
{
    var dir = Path.Combine(root, "patch", channel);
    if (!Directory.Exists(dir))
        return Results.NotFound();

    var files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order().Select(f => new
    {
        path = Path.GetRelativePath(dir, f).Replace('\\', '/'),
        sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant(),
        size = new FileInfo(f).Length,
    });
    return Results.Ok(new { channel, version = "1.0", files });
});

app.MapGet("/patch/{channel}/{**path}", (string channel, string path) =>
{
    var file = Path.Combine(root, "patch", channel, path);
    return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
});

app.Run();

record LoginRequest(string? Username, string? Password);

record Account(long Id, string Username, string Password);
