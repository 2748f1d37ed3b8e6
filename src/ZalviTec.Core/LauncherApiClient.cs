/*
 * Wraps a caller-supplied HttpClient to talk to a launcher gateway and a release host: it logs in
 * for a bearer token, fetches the game and launcher manifests as JSON, streams files to disk with
 * size checks, and reads a size-capped catalogue. Authenticated calls build their request through
 * CreateGet. CheckResponseAsync turns non-success statuses into a LauncherApiException carrying a
 * classified failure and an optional retry delay. DeserializeAsync maps malformed or null JSON to
 * InvalidResponse. Requests use ResponseHeadersRead, so body reads run after SendAsync returns and
 * get their own linked 30-second timeouts.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZalviTec.Core;

public sealed class LauncherApiClient
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The HttpClient belongs to the caller; this class never disposes it.
    /// </summary>
    public LauncherApiClient(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<string> LoginAsync(LauncherSettings settings, string username, string password, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Login gets a 30-second overall limit linked to the caller's token. Because the parameter
        // is reassigned, the send, the error-body read and the JSON read all share this deadline.
        using var loginTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        loginTimeout.CancelAfter(TimeSpan.FromSeconds(30));
        cancellationToken = loginTimeout.Token;
        // The base is trimmed and given exactly one trailing slash so that "api/login" resolves
        // beneath it: a base ending in ".../gw" becomes ".../gw/api/login". Without the slash, Uri
        // resolution would replace the "gw" segment.
        var uri = new Uri(new Uri(settings.GatewayBaseUrl.TrimEnd('/') + "/"), "api/login");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(new { username, password }, options: LauncherSettingsStore.SerializerOptions)
        };
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await CheckResponseAsync(response, "login", cancellationToken);
        var login = await DeserializeAsync<LoginResponse>(response, "login", cancellationToken);
        // A success status whose body has a missing or blank token is reported as InvalidResponse
        // rather than returning an empty token.
        if (string.IsNullOrWhiteSpace(login?.Token))
            throw new LauncherApiException(LauncherApiFailure.InvalidResponse, response.StatusCode, "login", "unknown", null, false);
        return login.Token;
    }

    /// <summary>
    /// Resolves repository/channel/manifest-{Platform}.json. Unlike the launcher manifest, a 404
    /// here is raised as an error.
    /// </summary>
    public Task<GameManifest?> GetGameManifestAsync(LauncherSettings settings, string token, CancellationToken cancellationToken)
        => GetRequiredJsonAsync<GameManifest>(
            SafePaths.Combine(LauncherConnectionSession.GameRepository(settings), settings.Channel, "manifest-" + settings.Platform + ".json"),
            token,
            cancellationToken);

    public async Task<LauncherManifest?> GetLauncherManifestAsync(LauncherSettings settings, string token, CancellationToken cancellationToken)
    {
        var uri = SafePaths.Combine(new Uri(settings.ReleasesBaseUrl.TrimEnd('/') + "/"),
            settings.Channel, "manifest-launcher-" + settings.Platform + ".json");
        using var request = CreateGet(uri, token);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // An absent launcher manifest is not an error. Null tells the caller there is nothing to
        // check.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        await CheckResponseAsync(response, "launcher_manifest", cancellationToken);
        return await DeserializeAsync<LauncherManifest>(response, "launcher_manifest", cancellationToken);
    }

    /// <summary>
    /// A positive expectedSize enables both the overflow check and the final exact-size check; zero
    /// or negative disables both. Progress receives cumulative bytes, not per-chunk counts.
    /// </summary>
    public async Task DownloadAsync(Uri uri, string? token, string destination, long expectedSize, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        using var request = CreateGet(uri, token);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await CheckResponseAsync(response, "download", cancellationToken);
        // A destination with no directory component is rejected before any file is created.
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("Download destination has no directory."));
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[1024 * 1024];
        long received = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (read == 0)
                break;
            received += read;
            // The check runs before the write, so surplus bytes never reach disk. With
            // expectedSize 100 and chunks of 60 then 50, received reaches 110 and throws before
            // the second chunk is written.
            if (expectedSize > 0 && received > expectedSize)
                throw new InvalidDataException("Download exceeds its declared size.");
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            progress?.Report(received);
        }
        await target.FlushAsync(cancellationToken);
        // A body that ends early is detected only here, after the stream is exhausted. For
        // example, 90 of 100 bytes throws.
        if (expectedSize > 0 && received != expectedSize)
            throw new InvalidDataException($"Downloaded size mismatch: expected {expectedSize}, received {received}.");
    }

    /// <summary>
    /// The phase label is always "game_manifest", whatever T is.
    /// </summary>
    private async Task<T?> GetRequiredJsonAsync<T>(Uri uri, string token, CancellationToken cancellationToken)
    {
        using var request = CreateGet(uri, token);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await CheckResponseAsync(response, "game_manifest", cancellationToken);
        return await DeserializeAsync<T>(response, "game_manifest", cancellationToken);
    }

    /// <summary>
    /// Sends no token. A failure status raises a plain HttpRequestException from
    /// EnsureSuccessStatusCode, not a LauncherApiException.
    /// </summary>
    internal async Task<byte[]> ReadLauncherCatalogAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = CreateGet(uri, null);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The buffer is one byte larger than the 32 KiB limit, so a completely filled buffer
        // proves the body is too long. A 32768-byte body is returned; a 32769-byte body throws.
        var buffer = new byte[32 * 1024 + 1];
        var read = await source.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);
        if (read == buffer.Length)
            throw new InvalidDataException("Launcher catalogue is too large.");
        // Returns a copy holding only the bytes actually read.
        return buffer[..read];
    }

    private static HttpRequestMessage CreateGet(Uri uri, string? token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // A null token sends no Authorization header.
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private static async Task CheckResponseAsync(HttpResponseMessage response, string phase, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        // The status code is stable; the body is only enriched with a known code.
        using var bodyTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bodyTimeout.CancelAfter(TimeSpan.FromSeconds(30));
        // The caller's token is kept so that the caller's own cancellation still propagates, while
        // expiry of the internal 30-second body timeout is swallowed below.
        var callerToken = cancellationToken;
        cancellationToken = bodyTimeout.Token;
        string code = "unknown";
        bool hasError = false;
        double? retryAfter = null;
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[4 * 1024 + 1];
            var read = await body.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);
            // Bodies over 4096 bytes skip parsing entirely. An empty body reaches
            // JsonDocument.Parse and fails with JsonException, which is caught. Either way,
            // classification falls back to the status code alone.
            if (read <= 4 * 1024)
            using (var document = JsonDocument.Parse(buffer.AsMemory(0, read)))
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (document.RootElement.TryGetProperty("error", out var value)
                        && value.ValueKind == JsonValueKind.String)
                    {
                        // Any string "error" marks the response as structured, even one outside
                        // the allowlist. An unlisted value leaves code as "unknown".
                        hasError = true;
                        var known = value.GetString();
                        if (known is "invalid_credentials" or "login_not_allowed" or "login_rate_limited"
                            or "account_already_playing" or "auth_state_unavailable" or "server_error"
                            or "session_revoked" or "invalid_token" or "token_expired")
                        {
                            code = known;
                        }
                    }
                    if (document.RootElement.TryGetProperty("retryAfter", out var delay)
                        && delay.ValueKind == JsonValueKind.Number
                        && delay.TryGetDouble(out var seconds)
                        && double.IsFinite(seconds))
                    {
                        // The body's retryAfter is kept only as a fallback behind the Retry-After
                        // header.
                        retryAfter = seconds;
                    }
                }
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
        catch (HttpRequestException) { }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested) { }
        var status = response.StatusCode;
        // A 401 means bad credentials during login but an expired session for any other phase. A
        // 409 maps to AccountPlaying only with that exact code; other 409s, like any unlisted
        // status, become RequestRejected.
        var failure = status switch
        {
            System.Net.HttpStatusCode.Unauthorized => phase == "login"
                ? LauncherApiFailure.InvalidCredentials
                : LauncherApiFailure.SessionExpired,
            System.Net.HttpStatusCode.TooManyRequests => LauncherApiFailure.RateLimited,
            System.Net.HttpStatusCode.Conflict when code == "account_already_playing" => LauncherApiFailure.AccountPlaying,
            System.Net.HttpStatusCode.Forbidden => code == "login_not_allowed"
                ? LauncherApiFailure.LoginNotAllowed : LauncherApiFailure.AccessBlocked,
            System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.BadGateway
                or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout
                => LauncherApiFailure.ServiceUnavailable,
            _ => LauncherApiFailure.RequestRejected
        };
        // A header delta wins. Otherwise a header date is turned into seconds from now, which can
        // be negative for a past date. The body value is used only when the header gives neither.
        var delaySource = response.Headers.RetryAfter?.Delta.HasValue == true
            ? response.Headers.RetryAfter?.Delta?.TotalSeconds
            : response.Headers.RetryAfter?.Date is { } date
                ? (date - DateTimeOffset.UtcNow).TotalSeconds
                : null;
        delaySource ??= retryAfter;
        // Only rate-limited failures carry a delay, defaulting to 60 seconds when none was given.
        // The value is rounded up and clamped to 1..86400: 2.3 becomes 3, and -5 becomes 1.
        int? computedRetryAfter = failure == LauncherApiFailure.RateLimited
            ? (int)Math.Clamp(Math.Ceiling(delaySource ?? 60), 1, TimeSpan.SecondsPerDay)
            : null;
        throw new LauncherApiException(failure, status, phase, code, computedRetryAfter, hasError);
    }

    /// <summary>
    /// A JSON null literal or a malformed body becomes InvalidResponse. Cancellation, including the
    /// 30-second body timeout, is not caught and propagates.
    /// </summary>
    private static async Task<T> DeserializeAsync<T>(HttpResponseMessage response, string phase, CancellationToken cancellationToken)
    {
        using var bodyTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bodyTimeout.CancelAfter(TimeSpan.FromSeconds(30));
        cancellationToken = bodyTimeout.Token;
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var value = await JsonSerializer.DeserializeAsync<T>(stream, LauncherSettingsStore.SerializerOptions, cancellationToken);
            return value ?? throw new LauncherApiException(
                LauncherApiFailure.InvalidResponse, response.StatusCode, phase, "unknown", null, false);
        }
        catch (JsonException)
        {
            throw new LauncherApiException(
                LauncherApiFailure.InvalidResponse, response.StatusCode, phase, "unknown", null, false);
        }
    }
}

/// <summary>
/// Extends HttpRequestException so existing handlers still catch it. The message reads "{phase}
/// failed: {failure} ({status}, {serverCode})", and the status may be null.
/// </summary>
public sealed class LauncherApiException : HttpRequestException
{
    public LauncherApiFailure Failure { get; }
    public string Phase { get; }
    public string ServerCode { get; }
    public int? RetryAfterSeconds { get; }
    public bool HasStructuredError { get; }

    public LauncherApiException(LauncherApiFailure failure, System.Net.HttpStatusCode? statusCode, string phase,
        string serverCode, int? retryAfterSeconds, bool structuredError)
        : base($"{phase} failed: {failure} ({(int?)statusCode}, {serverCode})", null, statusCode)
    {
        Failure = failure;
        Phase = phase;
        ServerCode = serverCode;
        RetryAfterSeconds = retryAfterSeconds;
        HasStructuredError = structuredError;
    }
}
