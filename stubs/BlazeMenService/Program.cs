// Stand-in for the BlazeMen service: the "/service/api/" endpoints that WelleRa.Api, the Installer,
// ResourceUpdates and the launcher window call, served over HTTPS on 127.0.0.1:443 (start.sh makes
// the certificate and maps the host name). With --write-resources it writes the launcher library's
// embedded resources (src/WelleRa) from the same description instead of serving.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BlazeMenService;

string Option(string name) => args.SkipWhile(x => x != name).Skip(1).FirstOrDefault() ?? throw new ArgumentException($"{name} is required.");
static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
var data = new StandIn(Path.Combine(Here(), "description.json"), Path.Combine(Here(), "..", "keys", "manifest-private.pem"));
if (args.Contains("--write-resources")) { data.WriteLibraryResources(Path.Combine(Here(), "..", "..", "src", "WelleRa")); return; }

var builder = WebApplication.CreateBuilder();
var certificate = X509Certificate2.CreateFromPemFile(Option("--cert"), Option("--cert-key"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
var app = builder.Build();

var accounts = data.Description["accounts"]!.AsArray().Select(x => x!).ToArray();
ConcurrentDictionary<string, (JsonNode Account, DateTimeOffset Expires)> access = new(), refresh = new();
static string Token() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
object Session(JsonNode account, string? refreshToken = null, bool remember = false)
{
    var token = Token();
    var expires = DateTimeOffset.UtcNow.AddHours(1);
    access[token] = (account, expires);
    DateTimeOffset? rememberExpires = null;
    if (remember) refresh[refreshToken = Token()] = (account, (rememberExpires = DateTimeOffset.UtcNow.AddDays(30)).Value);
    return new { account = new { id = (ulong)account["id"]!, username = (string?)account["username"] }, access_token = token, expires_utc = expires, refresh_token = refreshToken, remember_expires_utc = rememberExpires };
}
JsonNode? Caller(HttpRequest request) => request.Headers.Authorization.ToString() is ['B', 'e', 'a', 'r', 'e', 'r', ' ', .. var token]
    && access.TryGetValue(token, out var session) && session.Expires > DateTimeOffset.UtcNow ? session.Account : null;
IResult Published(HttpRequest request, string address, string type) => Caller(request) is null ? Results.Unauthorized()
    : data.Published.TryGetValue(address, out var body) ? Results.Bytes(body, type, enableRangeProcessing: true) : Results.NotFound();

var api = app.MapGroup("/service/api");
api.MapPost("/login", (JsonObject body) => accounts.FirstOrDefault(x => (string?)x["username"] == (string?)body["username"] && (string?)x["password"] == (string?)body["password"])
    is { } account ? Results.Ok(Session(account, remember: (bool?)body["remember"] == true)) : Results.Unauthorized());
api.MapPost("/launcher/refresh", (JsonObject body) => refresh.TryGetValue((string?)body["refresh_token"] ?? "", out var saved) && saved.Expires > DateTimeOffset.UtcNow
    ? Results.Ok(Session(saved.Account, (string?)body["refresh_token"])) : Results.Unauthorized());
api.MapPost("/logout", (HttpRequest request) =>
{
    if (Caller(request) is null) return Results.Unauthorized();
    access.TryRemove(request.Headers.Authorization.ToString()[7..], out _);
    return Results.Ok(new { });
});
api.MapPost("/launcher/logout", (JsonObject body) => { refresh.TryRemove((string?)body["refresh_token"] ?? "", out _); return Results.Ok(new { }); });
api.MapGet("/heroes", (HttpRequest request) => Caller(request) is { } account ? Results.Ok(new { heroes = account["heroes"] }) : Results.Unauthorized());
api.MapPost("/play", (HttpRequest request) =>
{
    if (Caller(request) is not { } account) return Results.Unauthorized();
    if (account["heroes"]!.AsArray().FirstOrDefault() is not { } hero) return Results.StatusCode(403);
    return Results.Ok(new { ticket = Token(), hero_id = (ulong)hero["id"]!, expires_utc = DateTimeOffset.UtcNow.AddHours(4), bootstrap_hero = (string?)hero["name"], finder_token = Token(), warroom_token = Token() });
});
api.MapDelete("/play", (HttpRequest request) => Caller(request) is null ? Results.Unauthorized() : Results.Ok(new { }));
api.MapGet("/manifest", (HttpRequest request) => Published(request, "/api/manifest", "application/json"));
api.MapGet("/download/client-1126.zip", (HttpRequest request) => Published(request, "/api/download/client-1126.zip", "application/zip"));
api.MapGet("/resources/{name}", (HttpRequest request, string name) => Published(request, "/api/resources/" + name, name.EndsWith(".zip") ? "application/zip" : "application/json"));
app.Run();
