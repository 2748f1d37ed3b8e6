/*
 * Wraps the launcher's HTTP calls to the service. It builds checked /api/ requests with a bearer
 * token, sends them under a time limit, turns failure codes into user messages and reads
 * size-capped JSON replies. Login keeps the access token and its expiry, and when asked to
 * remember it also keeps a refresh token and hands it to the device store; Restore loads that
 * token back and renews. Send renews a token that is close to expiry and retries once after a 401.
 * A semaphore lets concurrent callers share one renewal.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace WelleRa;

/// <summary>
/// Reply shape for a play session; JSON names come from the attributes, and the two tokens stay
/// null when the reply omits them.
/// </summary>
internal sealed record GameSession(
    string Ticket,
    [property: JsonPropertyName("hero_id")] ulong HeroId,
    [property: JsonPropertyName("expires_utc")] DateTimeOffset Expires,
    [property: JsonPropertyName("bootstrap_hero")] string BootstrapHero,
    [property: JsonPropertyName("finder_token")] string? FinderToken = null,
    [property: JsonPropertyName("warroom_token")] string? WarRoomToken = null);

/// <summary>
/// Owns one HttpClient, or two when play requests get their own handler.
/// </summary>
internal sealed class Api : IDisposable
{
    /// <summary>
    /// WELLERA_SERVICE_HOST, when set, names the host that takes the place of both addresses below
    /// (https://{host}/service/), so runs reach a service on this machine; without it they stand.
    /// </summary>
    private static readonly string? ServiceHost = Environment.GetEnvironmentVariable("WELLERA_SERVICE_HOST") is { Length: > 0 } host ? host : null;
    /// <summary>
    /// When the override host is set, both addresses become the same URI. The trailing slash
    /// matters: relative paths then resolve under the service path instead of replacing its last
    /// segment.
    /// </summary>
    internal static readonly Uri Origin = new(ServiceHost is null ? "https://launcher.example/service/" : $"https://{ServiceHost}/service/"), Relay = new(ServiceHost is null ? "https://203.0.113.10/service/" : $"https://{ServiceHost}/service/");
    /// <summary>
    /// Web defaults give camelCase names; case-insensitive matching also accepts other casings in
    /// replies.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    internal readonly HttpClient Http;
    private readonly HttpClient playHttp;
    private readonly Uri endpoint;
    /// <summary>
    /// Null means no renewal is possible, so a 401 or an expired token ends the session.
    /// </summary>
    private string? refreshToken;
    private DateTimeOffset expires;
    private readonly IDeviceSessionStore? saved;
    /// <summary>
    /// Allows one renewal at a time across concurrent Send calls.
    /// </summary>
    private readonly SemaphoreSlim renewal = new(1, 1);
    internal Api(IDeviceSessionStore vault, bool useRelay = false)
    {
        saved = vault;
        endpoint = useRelay ? Relay : Origin;
        // With the relay, one PlayConnection handler serves all traffic; otherwise general calls
        // use a plain handler without redirects, cookies or decompression.
        SocketsHttpHandler handler = useRelay ? PlayConnection.CreateHandler(endpoint) : new() { AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(15), PooledConnectionLifetime = TimeSpan.FromMinutes(5), AutomaticDecompression = DecompressionMethods.None };
        handler.SslOptions.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
        // Timeout is infinite because SendCore applies its own 120-second limit per request.
        Http = new(handler) { BaseAddress = endpoint, Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 32 * 1024 * 1024 };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("WelleRaLauncher/0.5.7");
        string version = typeof(Api).Assembly.GetName().Version!.ToString(3);
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalviTec/" + version);
        // When the relay is used, playHttp is the same client, so the agent strings are added only
        // to a separate client; otherwise they would be added twice.
        playHttp = useRelay ? Http : new(PlayConnection.CreateHandler(endpoint)) { BaseAddress = endpoint, Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 32 * 1024 * 1024 };
        if (!useRelay)
        {
            playHttp.DefaultRequestHeaders.UserAgent.ParseAdd("WelleRaLauncher/0.5.7");
            playHttp.DefaultRequestHeaders.UserAgent.ParseAdd("ZalviTec/" + version);
        }
    }

    /// <summary>
    /// Always targets Origin and sets no agent strings; without a play handler, play requests share
    /// the main client.
    /// </summary>
    internal Api(HttpMessageHandler handler, IDeviceSessionStore? vault = null, HttpMessageHandler? playHandler = null)
    {
        saved = vault;
        endpoint = Origin;
        Http = new(handler) { BaseAddress = endpoint, Timeout = Timeout.InfiniteTimeSpan };
        playHttp = playHandler is null ? Http : new(playHandler) { BaseAddress = endpoint, Timeout = Timeout.InfiniteTimeSpan };
    }

    internal string? Token { get; private set; }
    /// <summary>
    /// Example: with no refresh token and a token that expires in 30 seconds, this is true, since
    /// the one-minute margin has passed.
    /// </summary>
    internal bool NeedsPasswordLogin => refreshToken is null && (Token is null || expires <= DateTimeOffset.UtcNow.AddMinutes(1));
    internal string? PersistenceWarning { get; private set; }

    internal HttpRequestMessage Request(HttpMethod method, string path)
    {
        // Rejecting colons, backslashes and ".." keeps the joined URI from turning absolute or
        // climbing out of the service path.
        if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.Contains(':') || path.Contains('\\') || path.Contains(".."))
            throw new InvalidOperationException("Invalid API address.");
        // These reads go to Relay even when the instance uses Origin.
        bool fixedRead = method == HttpMethod.Get && (path == "/api/manifest" || path == "/api/download/client-1126.zip" || path.StartsWith("/api/resources/", StringComparison.Ordinal));
        Uri baseAddress = fixedRead ? Relay : endpoint;
        // The leading slash is trimmed because a rooted relative path would discard the /service/
        // segment of the base.
        HttpRequestMessage request = new(method, new Uri(baseAddress, path.TrimStart('/')));
        if (Token is not null) request.Headers.Authorization = new("Bearer", Token);
        return request;
    }

    private async Task<T> SendCore<T>(HttpMethod method, string path, object? body, CancellationToken token)
    {
        using HttpRequestMessage request = Request(method, path);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        bool game = method == HttpMethod.Post && path == "/api/play";
        using HttpResponseMessage response = await (game ? playHttp : Http).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // A 401 gets its own exception so Send can tell it apart, renew and retry.
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedSessionException();
        if (!response.IsSuccessStatusCode)
        {
            string message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Invalid credentials or expired session.",
                HttpStatusCode.Forbidden => "You do not own this hero.",
                HttpStatusCode.TooManyRequests => "Too many requests. Please wait a minute.",
                HttpStatusCode.ServiceUnavailable => "The stand is busy or your profile is temporarily unavailable. Try again later.",
                _ => $"Server error ({(int)response.StatusCode}).",
            };
            throw new InvalidOperationException(message);
        }
        const int ResponseLimit = 16 * 1024 * 1024;
        await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using MemoryStream buffer = new();
        byte[] block = new byte[16 * 1024];
        for (int count; (count = await stream.ReadAsync(block, timeout.Token)) > 0;)
        {
            // The check runs before each write, so a body of exactly the limit passes; with 16 MiB
            // buffered, one more byte gives 16777217 and throws.
            if (buffer.Length + count > ResponseLimit) throw new InvalidOperationException("Server response is too large.");
            buffer.Write(block, 0, count);
        }
        // A JSON null reply deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(buffer.ToArray(), Json) ?? throw new InvalidOperationException("Empty server response.");
    }


    /// <summary>
    /// Only a 43-character access token is accepted. A missing expiry (the default value) becomes
    /// one hour from now.
    /// </summary>
    private void Accept(LoginResult result)
    {
        if (result.AccessToken is null || result.AccessToken.Length != 43) throw new InvalidOperationException("Invalid session.");
        Token = result.AccessToken;
        expires = result.Expires == default ? DateTimeOffset.UtcNow.AddHours(1) : result.Expires;
    }

    internal async Task<Account> Login(string user, string password, CancellationToken ct, bool remember = false)
    {
        LoginResult result = await SendCore<LoginResult>(HttpMethod.Post, "/api/login", new { username = user, password, launcher = true, remember }, ct);
        Accept(result);
        // Clearing first ensures that a refresh token from an earlier login never survives a new
        // one.
        refreshToken = null;
        PersistenceWarning = null;
        // The token is kept only when the user asked, the server sent a 43-character refresh token
        // and its expiry is still ahead. Otherwise the stored session is removed.
        if (remember && result.RefreshToken is { Length: 43 } && result.RememberExpires > DateTimeOffset.UtcNow)
        {
            refreshToken = result.RefreshToken;
            // A failed save keeps the login for this run and sets PersistenceWarning instead of
            // failing the sign-in.
            try { saved?.Save(new(refreshToken, result.Account, result.RememberExpires)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
            { PersistenceWarning = "Signed in, but this folder cannot store your protected login. Keep the launcher open or move it to a writable folder."; }
        }
        else { try { saved?.Clear(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
        return result.Account;
    }

    /// <summary>
    /// On a 401, the tokens and the stored session are dropped, so NeedsPasswordLogin becomes true.
    /// Other errors keep the refresh token for a later attempt.
    /// </summary>
    private async Task<Account> Renew(CancellationToken ct)
    {
        if (refreshToken is null) throw new UnauthorizedSessionException();
        try
        {
            LoginResult result = await SendCore<LoginResult>(HttpMethod.Post, "/api/launcher/refresh", new { refresh_token = refreshToken }, ct);
            Accept(result);
            return result.Account;
        }
        catch (UnauthorizedSessionException)
        {
            Token = null; refreshToken = null;
            try { saved?.Clear(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Returns null when nothing is stored. If the stored token is refused, Renew clears it and
    /// rethrows.
    /// </summary>
    internal async Task<Account?> Restore(CancellationToken ct)
    {
        SavedSession? session = saved?.Load();
        if (session is not { } stored) return null;
        refreshToken = stored.RefreshToken;
        return await Renew(ct);
    }

    internal async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        if (refreshToken is not null && (Token is null || expires <= DateTimeOffset.UtcNow.AddMinutes(1)))
        {
            await renewal.WaitAsync(ct);
            // The expiry is checked again inside the lock, so callers that waited behind a
            // finished renewal skip their own.
            try { if (Token is null || expires <= DateTimeOffset.UtcNow.AddMinutes(1)) await Renew(ct); } finally { renewal.Release(); }
        }

        // Remembers which token this attempt used. After a 401, renewal is skipped when another
        // caller has already replaced it.
        string? attempted = Token;
        try { return await SendCore<T>(method, path, body, ct); }
        catch (UnauthorizedSessionException) when (refreshToken is not null)
        {
            await renewal.WaitAsync(ct);
            try { if (Token == attempted) await Renew(ct); } finally { renewal.Release(); }
            // Retries only once; a second 401 is thrown from this catch block and propagates.
            return await SendCore<T>(method, path, body, ct);
        }
        catch (UnauthorizedSessionException) { Token = null; throw; }
    }

    /// <summary>
    /// Revokes the refresh token if there is one, else the access token. The finally block clears
    /// local state and the store even when the call fails.
    /// </summary>
    internal async Task Logout(CancellationToken ct)
    {
        try
        {
            if (refreshToken is not null) await SendCore<JsonElement>(HttpMethod.Post, "/api/launcher/logout", new { refresh_token = refreshToken }, ct);
            else if (Token is not null) await SendCore<JsonElement>(HttpMethod.Post, "/api/logout", null, ct);
        }
        finally { Token = null; refreshToken = null; try { saved?.Clear(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }

    public void Dispose()
    {
        // playHttp is disposed only when it is a separate client, so the shared one is not
        // disposed twice.
        if (!ReferenceEquals(playHttp, Http)) playHttp.Dispose();
        Http.Dispose();
    }

    private sealed class UnauthorizedSessionException : InvalidOperationException
    {
        public UnauthorizedSessionException() : base("Invalid credentials or expired session.") { }
    }
}
