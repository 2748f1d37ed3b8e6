/*
 * Drives the launcher's HTTP client against an in-memory message handler. Sign-in sends the
 * credentials as JSON and returns the token, and each failing answer maps to a failure kind and a
 * retry delay. A connection session on the primary gateway moves to the reserve after repeated
 * connection failures, but not on wrong credentials or for a custom profile. StubHandler answers
 * each request through a function and records its path, and TempFolder gives the other test
 * classes a scratch directory that is removed on dispose.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;
using ZalviTec.Core;

namespace ZalviTec.Tests;

public class LauncherApiTests
{
    /// <summary>
    /// These base addresses are never reached, because every request goes to the stub handler. Only
    /// their paths count, so the login is expected under the gateway's /gw prefix.
    /// </summary>
    static readonly LauncherSettings Custom = new()
    {
        GatewayBaseUrl = "http://127.0.0.1:9/gw", ReleasesBaseUrl = "http://127.0.0.1:9/api/releases", Platform = "linux64",
    };

    [Fact]
    public async Task SignInPostsCredentialsAndReturnsToken()
    {
        string? body = null;
        var handler = new StubHandler(request =>
        {
            // The body is read synchronously because the handler function is not async. The
            // captured text is then compared character for character with the expected JSON.
            body = request.Content!.ReadAsStringAsync().Result;
            return request.RequestUri!.AbsolutePath == "/gw/api/login"
                ? StubHandler.Json(HttpStatusCode.OK, new { token = "t-1" }) : new(HttpStatusCode.NotFound);
        });
        Assert.Equal("t-1", await new LauncherApiClient(new HttpClient(handler)).LoginAsync(Custom, "ann", "pw", default));
        Assert.Equal("""{"username":"ann","password":"pw"}""", body);
    }

    /// <summary>
    /// The columns are status, body, Retry-After header seconds, expected failure and expected
    /// delay. A body value of 12.2 is expected as 13, a header of 5 wins over a body value of 100,
    /// and an empty 429 falls back to 60. A 403 with no error code counts as a block, not a refused
    /// login, and a 200 with a blank token counts as an invalid response.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error":"invalid_credentials"}""", null, LauncherApiFailure.InvalidCredentials, null)]
    [InlineData(403, """{"error":"login_not_allowed"}""", null, LauncherApiFailure.LoginNotAllowed, null)]
    [InlineData(403, "", null, LauncherApiFailure.AccessBlocked, null)]
    [InlineData(409, """{"error":"account_already_playing"}""", null, LauncherApiFailure.AccountPlaying, null)]
    [InlineData(503, "<html>", null, LauncherApiFailure.ServiceUnavailable, null)]
    [InlineData(400, "{}", null, LauncherApiFailure.RequestRejected, null)]
    [InlineData(200, """{"token":" "}""", null, LauncherApiFailure.InvalidResponse, null)]
    [InlineData(429, """{"error":"login_rate_limited","retryAfter":12.2}""", null, LauncherApiFailure.RateLimited, 13)]
    [InlineData(429, """{"retryAfter":100}""", 5, LauncherApiFailure.RateLimited, 5)]
    [InlineData(429, "", null, LauncherApiFailure.RateLimited, 60)]
    public async Task SignInFailuresHaveTheirKindAndDelay(int status, string body, int? header, LauncherApiFailure failure, int? retryAfter)
    {
        var handler = new StubHandler(_ =>
        {
            // Every row is labelled JSON, even the HTML and empty bodies, so the failure kind has
            // to come from the status and the body's content.
            var response = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            // Only rows with a header value set Retry-After, so the other rows test the body
            // alone.
            if (header is { } seconds) response.Headers.RetryAfter = new(TimeSpan.FromSeconds(seconds));
            return response;
        });
        var error = await Assert.ThrowsAsync<LauncherApiException>(
            () => new LauncherApiClient(new HttpClient(handler)).LoginAsync(Custom, "ann", "pw", default));
        // The tuple checks kind, delay and status together. StatusCode is asserted non-null
        // because every row produces a response.
        Assert.Equal((failure, retryAfter, (HttpStatusCode)status), (error.Failure, error.RetryAfterSeconds, error.StatusCode!.Value));
    }

    [Fact]
    public async Task OnlineProfileFallsBackToReserveAfterRepeatedConnectionFailures()
    {
        // Starting on the primary gateway makes this an online profile, which may move to the
        // reserve.
        var online = new LauncherSettings { GatewayBaseUrl = LauncherConnectionSession.PrimaryGateway, ReleasesBaseUrl = "https://gateway.example/api/releases" };
        var hosts = new List<string>();
        // Every request to the primary host fails with 502 and any other host returns a token, so
        // the recorded hosts show exactly when the switch happened.
        var handler = new StubHandler(request =>
        {
            hosts.Add(request.RequestUri!.Host);
            return request.RequestUri.Host == "gateway.example"
                ? new(HttpStatusCode.BadGateway) : StubHandler.Json(HttpStatusCode.OK, new { token = "reserve" });
        });
        var delays = new List<TimeSpan>();
        // The injected wait records each delay and returns at once, so the retries take no real
        // time.
        var session = new LauncherConnectionSession(online, (delay, _) => { delays.Add(delay); return Task.CompletedTask; });
        var api = new LauncherApiClient(new HttpClient(handler));
        // The game's releases follow the channel: the main gateway's until the switch.
        await Assert.ThrowsAsync<LauncherApiException>(() => api.GetGameManifestAsync(session.ActiveSettings, "t", default));

        Assert.Equal("reserve", await session.LoginAsync(api, "ann", "pw", default));
        Assert.True(session.UsingReserve);
        Assert.Equal(LauncherConnectionSession.ReserveGateway, session.ActiveSettings.GatewayBaseUrl);
        // Six tries at the primary need five waits between them, each RetryInterval long.
        Assert.Equal(Enumerable.Repeat(LauncherConnectionSession.RetryInterval, 5), delays);
        // Seven primary requests are expected: one from the manifest call above and six from the
        // sign-in. A single request to the reserve then succeeds.
        Assert.Equal([.. Enumerable.Repeat("gateway.example", 7), new Uri(LauncherConnectionSession.ReserveGateway).Host], hosts);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task WrongCredentialsOrCustomProfileNeverFallBack(bool online)
    {
        var settings = online
            ? new LauncherSettings { GatewayBaseUrl = LauncherConnectionSession.PrimaryGateway, ReleasesBaseUrl = "https://gateway.example/api/releases" }
            : Custom;
        int calls = 0;
        var handler = new StubHandler(_ =>
        {
            calls++;
            // The online profile gets a 401 with invalid_credentials. The custom profile gets a
            // 502, the kind of failure that makes an online profile retry in the test above.
            return online ? StubHandler.Json(HttpStatusCode.Unauthorized, new { error = "invalid_credentials" }) : new(HttpStatusCode.BadGateway);
        });
        var session = new LauncherConnectionSession(settings, (_, _) => Task.CompletedTask);

        await Assert.ThrowsAsync<LauncherApiException>(() => session.LoginAsync(new LauncherApiClient(new HttpClient(handler)), "ann", "pw", default));
        // There is one call in both cases. Wrong credentials are not retried, and a custom profile
        // neither retries nor offers a channel choice.
        Assert.Equal((1, false, online), (calls, session.UsingReserve, session.CanSelectChannel));
    }
}

/// <summary>
/// An in-process HTTP server: answers each request with the given function and records its address.
/// </summary>
sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Paths is locked in SendAsync because the client may send several requests at once.
    /// </summary>
    public List<string> Paths { get; } = [];

    /// <summary>
    /// Serves the files by their absolute path, 404 for any other.
    /// </summary>
    public static StubHandler Files(Dictionary<string, byte[]> files) => new(request =>
        files.TryGetValue(request.RequestUri!.AbsolutePath, out var bytes)
            ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
            : new(HttpStatusCode.NotFound));

    /// <summary>
    /// The settings store's serializer options are used, so the test payloads have the same
    /// property naming as the launcher's own JSON.
    /// </summary>
    public static HttpResponseMessage Json(HttpStatusCode status, object value) =>
        new(status) { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, LauncherSettingsStore.SerializerOptions)) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Paths) Paths.Add(request.RequestUri!.AbsolutePath);
        return Task.FromResult(respond(request));
    }
}

/// <summary>
/// A fresh folder under the temp directory, deleted on dispose.
/// </summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zalvitec-tests-").FullName;

    public string Write(string relative, byte[] content)
    {
        // System.IO.Path is written out in full because the Path property hides the class inside
        // this type.
        var path = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// The delete is recursive, so everything the tests wrote goes with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
