// Stands in for the Gunmen gateway and release server (a game's servers, which cannot be had here).
// Plain HTTP on 127.0.0.1, serving what LauncherApiClient, GameUpdateService and
// LauncherUpdateService call, with answers computed from the data it makes at start:
//   POST /api/login                                         {"token"} | 401 | 429 + retryAfter | 503
//   GET  /api/releases/{channel}/manifest-linux64.json      the game manifest of the version on offer
//   GET  /api/releases/{channel}/linux64/{path}             game files and deltas/{old}/{path}.vcdiff
//   GET  /api/releases/{channel}/manifest-launcher-linux64.json   404 unless a launcher is offered
//   GET  /api/releases/[{channel}/]{version}/{archive}      the offered launcher's archives
//   GET  /api/releases/{channel}/launcher-catalog.json      the signed launcher catalogue
//   GET|POST /control?version=1|2&down=&brokenDelta=&launcher=&tamperLauncher=&rate=&rateLimit=
// Start options (all optional): --port 4100 --channel latest --data DIR --game-version 1|2
//   --asset-mib 24 --rate KIB_PER_S --down --broken-delta --account NAME=PASSWORD (repeatable;
//   default pilot=gunmen-pass and limited=gunmen-pass) --rate-limited NAME (default limited)
//   --retry-after SECONDS (default 30) --launcher-source DIR (a build of the program; its version is offered)
//   --offer-launcher --tamper-launcher --key PEM (default stubs/keys/manifest-private.pem)
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using GunmenServer;

var options = new Dictionary<string, string>();
var accounts = new Dictionary<string, string>();
for (var index = 0; index < args.Length; index++)
{
    var name = args[index].TrimStart('-');
    var value = index + 1 < args.Length && !args[index + 1].StartsWith("--") ? args[++index] : "true";
    if (name == "account") accounts[value.Split('=', 2)[0]] = value.Split('=', 2)[1];
    else options[name] = value;
}
string Option(string name, string fallback) => options.GetValueOrDefault(name, fallback);
if (accounts.Count == 0) accounts = new() { ["pilot"] = "gunmen-pass", ["limited"] = "gunmen-pass" };
var port = int.Parse(Option("port", "4100"));
var channel = Option("channel", "latest");
var data = Path.GetFullPath(Option("data", Path.Combine(Path.GetTempPath(), $"gunmen-server-{port}")));
var state = new ServerState
{
    Version = GameReleases.Versions[int.Parse(Option("game-version", "1")) - 1],
    Down = bool.Parse(Option("down", "false")),
    BrokenDelta = bool.Parse(Option("broken-delta", "false")),
    OfferLauncher = bool.Parse(Option("offer-launcher", "false")),
    TamperLauncher = bool.Parse(Option("tamper-launcher", "false")),
    RateKiB = int.Parse(Option("rate", "0")),
    RetryAfter = TimeSpan.FromSeconds(int.Parse(Option("retry-after", "30"))),
};
state.RateLimited[Option("rate-limited", "limited")] = null;

var releases = await GameReleases.CreateAsync(Path.Combine(data, "releases"), int.Parse(Option("asset-mib", "24")));
LauncherPackages? launcher = null;
if (options.TryGetValue("launcher-source", out var launcherSource))
{
    var key = Option("key", FindKey());
    // The version on offer is the one the folder's build carries, such as -p:Version=1.2.0.
    var version = AssemblyName.GetAssemblyName(Path.Combine(launcherSource, "ZalviTec.AvaloniaMockup.dll")).Version!.ToString(3);
    launcher = LauncherPackages.Create(Path.Combine(data, "launcher"), version, Path.GetFullPath(launcherSource), key);
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.Use(async (context, next) =>
{
    // The 503 mode answers every call but the control one, as an unavailable gateway would.
    if (state.Down && !context.Request.Path.StartsWithSegments("/control"))
        await Results.Json(new { error = "server_error" }, statusCode: 503).ExecuteAsync(context);
    else
        await next(context);
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
});

app.MapPost("/api/login", (LoginRequest request) =>
{
    if (string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password))
        return Results.Json(new { error = "invalid_request" }, statusCode: 400);
    lock (state)
    {
        // A rate-limited user's first attempt opens the window; attempts inside it are refused
        // with the seconds left, and after it the user signs in as any other.
        if (state.RateLimited.TryGetValue(request.Username, out var until))
        {
            until ??= state.RateLimited[request.Username] = DateTimeOffset.UtcNow + state.RetryAfter;
            var left = until.Value - DateTimeOffset.UtcNow;
            if (left > TimeSpan.Zero)
                return Results.Json(new { error = "login_rate_limited", retryAfter = Math.Ceiling(left.TotalSeconds) }, statusCode: 429);
        }
    }
    if (!accounts.TryGetValue(request.Username, out var password) || password != request.Password)
        return Results.Json(new { error = "invalid_credentials" }, statusCode: 401);
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    state.Tokens[token] = request.Username;
    return Results.Json(new { token });
});

var releasesGroup = app.MapGroup("/api/releases/{channel}").AddEndpointFilter(async (context, next) =>
{
    if ((string?)context.HttpContext.GetRouteValue("channel") != channel)
        return Results.NotFound();
    return await next(context);
});

releasesGroup.MapGet("/manifest-linux64.json", (HttpContext context) =>
    Authorized(context) ? Results.Json(releases.Manifest(state.Version), ZalviTec.Core.LauncherSettingsStore.SerializerOptions)
        : Results.Json(new { error = "invalid_token" }, statusCode: 401));

releasesGroup.MapGet("/linux64/{**path}", async (HttpContext context, string path) =>
{
    if (!Authorized(context)) { context.Response.StatusCode = 401; return; }
    string local;
    try { local = ZalviTec.Core.SafePaths.ResolveUnderRoot(releases.VersionDirectory(state.Version), path); }
    catch (InvalidDataException) { context.Response.StatusCode = 400; return; }
    if (!File.Exists(local)) { context.Response.StatusCode = 404; return; }
    // A broken delta keeps its size but has every byte flipped, so xdelta3 refuses it.
    await SendFileAsync(context, local, state.BrokenDelta && path.StartsWith("deltas/") ? -1 : null);
});

releasesGroup.MapGet("/manifest-launcher-linux64.json", (HttpContext context) =>
    !Authorized(context) ? Results.Json(new { error = "invalid_token" }, statusCode: 401)
    : launcher is not null && state.OfferLauncher
        ? Results.Json(launcher.Manifest("linux64"), ZalviTec.Core.LauncherSettingsStore.SerializerOptions)
        : Results.NotFound());

releasesGroup.MapGet("/launcher-catalog.json", () =>
    launcher is not null && state.OfferLauncher ? Results.Bytes(launcher.Catalogue, "application/json") : Results.NotFound());

// The custom profile takes the archive from the channel folder, the signed catalogue from the
// releases base.
releasesGroup.MapGet("/{version}/{archive}", SendLauncherAsync);
app.MapGet("/api/releases/{version}/{archive}", SendLauncherAsync);

async Task SendLauncherAsync(HttpContext context, string version, string archive)
{
    if (launcher?.ArchivePath(version + "/" + archive) is not { } local || !state.OfferLauncher)
    {
        context.Response.StatusCode = 404;
        return;
    }
    // A tampered archive keeps its size with one byte flipped in its middle.
    await SendFileAsync(context, local, state.TamperLauncher ? new FileInfo(local).Length / 2 : null);
}

app.MapMethods("/control", ["GET", "POST"], (HttpContext context) =>
{
    var query = context.Request.Query;
    lock (state)
    {
        if (query.TryGetValue("version", out var version)) state.Version = GameReleases.Versions[int.Parse(version!) - 1];
        if (query.TryGetValue("down", out var down)) state.Down = bool.Parse(down!);
        if (query.TryGetValue("brokenDelta", out var broken)) state.BrokenDelta = bool.Parse(broken!);
        if (query.TryGetValue("launcher", out var offer)) state.OfferLauncher = bool.Parse(offer!);
        if (query.TryGetValue("tamperLauncher", out var tamper)) state.TamperLauncher = bool.Parse(tamper!);
        if (query.TryGetValue("rate", out var rate)) state.RateKiB = int.Parse(rate!);
        if (query.TryGetValue("rateLimit", out var user)) state.RateLimited[user!] = null;
        return Results.Json(new
        {
            version = state.Version, state.Down, state.BrokenDelta, launcher = state.OfferLauncher && launcher is not null,
            launcherVersion = launcher?.Version, state.TamperLauncher, rate = state.RateKiB,
            rateLimited = state.RateLimited.Keys, data,
        });
    }
});

Console.WriteLine($"Gunmen stand-in server on http://127.0.0.1:{port} (channel {channel}, game {state.Version}, data {data})");
await app.RunAsync();

bool Authorized(HttpContext context) =>
    context.Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") &&
    state.Tokens.ContainsKey(header["Bearer ".Length..]);

// Sends a file at the configured rate; flip is -1 to flip every byte, an offset to flip one, or null.
async Task SendFileAsync(HttpContext context, string path, long? flip)
{
    var cancellationToken = context.RequestAborted;
    await using var input = File.OpenRead(path);
    context.Response.ContentType = "application/octet-stream";
    context.Response.ContentLength = input.Length;
    var buffer = new byte[64 * 1024];
    int read;
    while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
    {
        var offset = input.Position - read;
        for (var index = 0; index < read; index++)
            if (flip == -1 || offset + index == flip) buffer[index] ^= 0xA5;
        await context.Response.Body.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        if (state.RateKiB > 0)
            await Task.Delay(TimeSpan.FromSeconds(read / (state.RateKiB * 1024.0)), cancellationToken);
    }
}

static string FindKey()
{
    for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
    {
        var key = Path.Combine(folder.FullName, "stubs", "keys", "manifest-private.pem");
        if (File.Exists(key)) return key;
    }
    throw new FileNotFoundException("stubs/keys/manifest-private.pem not found; pass --key.");
}

sealed record LoginRequest(string? Username, string? Password);

sealed class ServerState
{
    public string Version = GameReleases.Versions[0];
    public bool Down, BrokenDelta, OfferLauncher, TamperLauncher;
    public int RateKiB;
    public TimeSpan RetryAfter;
    public readonly Dictionary<string, DateTimeOffset?> RateLimited = [];
    public readonly ConcurrentDictionary<string, string> Tokens = new();
}
