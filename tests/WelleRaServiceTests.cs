/*
 * Tests the launcher service pieces against fakes: sign-in with session renewal, resumed client
 * download, path confinement, game language arguments and native file cleanup. The sign-in test
 * answers through BlazeService.Special and an in-memory session store, then checks the request
 * order in the service log. The download test drives ClientArchiveDownload through callbacks that
 * count manifest refreshes and record the requested offsets.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using WelleRa;
using Xunit;

namespace ZalviTec.Tests;

public class WelleRaServiceTests
{
    /// <summary>
    /// Keeps the saved session in memory so the test can read the refresh token that a remembered
    /// login stores.
    /// </summary>
    sealed class Store : IDeviceSessionStore
    {
        internal SavedSession? Saved;
        public SavedSession? Load() => Saved;
        public void Save(SavedSession session) => Saved = session;
        public void Clear() => Saved = null;
    }

    [Fact]
    public async Task SignInRefusesAWrongPasswordAndRenewsTheSessionAfterA401()
    {
        string? valid = null, refresh = null;
        // Each call mints a new random token and makes it the only one /api/heroes accepts.
        string Issue() => valid = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=');
        HttpResponseMessage Session(string? refreshToken) => new(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new { account = new { id = 7, username = "ann" }, access_token = Issue(), expires_utc = DateTimeOffset.UtcNow.AddHours(1),
                refresh_token = refreshToken, remember_expires_utc = DateTimeOffset.UtcNow.AddDays(30) }),
        };
        var service = new BlazeService
        {
            Special = (request, path) =>
            {
                JsonElement? body = request.Content is null ? null : JsonDocument.Parse(request.Content.ReadAsStringAsync().Result).RootElement;
                return path switch
                {
                    "/api/login" => body!.Value.GetProperty("password").GetString() == "secret" ? Session(refresh = Issue()) : new(HttpStatusCode.Unauthorized),
                    "/api/launcher/refresh" => body!.Value.GetProperty("refresh_token").GetString() == refresh ? Session(null) : new(HttpStatusCode.Unauthorized),
                    "/api/heroes" => request.Headers.Authorization?.Parameter == valid
                        ? new(HttpStatusCode.OK) { Content = JsonContent.Create(new { heroes = new[] { new { id = 1, name = "Made", team = 2, kit = 1, level = 3 } } }) }
                        : new(HttpStatusCode.Unauthorized),
                    _ => null,
                };
            },
        };
        var store = new Store();
        var api = new Api(service, store);
        // The 401 for a wrong password surfaces as an InvalidOperationException with this message.
        var refused = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => api.Login("ann", "wrong", default, remember: true));
        Assert.Equal("Invalid credentials or expired session.", refused.Message);
        Assert.Equal("ann", (await api.Login("ann", "secret", default, remember: true)).Username);
        Assert.Equal(refresh, store.Saved?.RefreshToken);

        // The service ends the access token; the next call renews it once and is retried.
        valid = null;
        var heroes = await api.Send<HeroList>(HttpMethod.Get, "/api/heroes", null, default);
        Assert.Equal("Made", heroes.Heroes.Single().Name);
        Assert.Equal(valid, api.Token);
        // One refresh sits between the failed and the retried heroes call, which shows the 401
        // triggers a single renewal and the request is sent again.
        Assert.Equal(["POST /api/login", "POST /api/login", "GET /api/heroes", "POST /api/launcher/refresh", "GET /api/heroes"], service.Log);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK)]
    [InlineData(HttpStatusCode.PartialContent)]
    [InlineData(HttpStatusCode.RequestedRangeNotSatisfiable)]
    public async Task AResumedDownloadTakesAWholeBodyARangeOrStartsAgainAfter416(HttpStatusCode status)
    {
        var data = RandomNumberGenerator.GetBytes(5000);
        var archive = BlazeService.Describe(BlazeService.ClientZip, data);
        var manifest = new ClientManifest(1, BlazeService.Version, NativeInstall.LegacyGameName, archive, [], data.Length);
        var cache = Directory.CreateTempSubdirectory("wellera-cache-").FullName;
        // A 200 overwrites whatever the partial held; a 206 appends to a true prefix.
        File.WriteAllBytes(Path.Combine(cache, $"client-1126-v2-{archive.Sha256}.zip.partial"), status == HttpStatusCode.OK ? new byte[1200] : data[..1200]);
        var (refreshed, offsets) = (0, new List<long>());
        // The first callback counts manifest refreshes; the second records every requested offset
        // and serves the response for the case.
        var (path, _) = await ClientArchiveDownload.GetAsync(cache, manifest, _ => { refreshed++; return Task.FromResult(manifest); }, (_, offset, _) =>
        {
            offsets.Add(offset);
            // Offset zero or the 200 case gets the whole body; 206 gets the bytes from offset on,
            // e.g. 3800 bytes from 1200; 416 gets no body.
            HttpResponseMessage response = offset == 0 || status == HttpStatusCode.OK ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) }
                : status == HttpStatusCode.PartialContent ? new(status) { Content = new ByteArrayContent(data, (int)offset, data.Length - (int)offset) } : new(status);
            if (response.StatusCode == HttpStatusCode.PartialContent) response.Content.Headers.ContentRange = new(offset, data.Length - 1, data.Length);
            return Task.FromResult(response);
        }, new Progress<ProgressInfo>(), default);
        Assert.Equal(data, File.ReadAllBytes(path));
        // After 416 the download refreshes the manifest once and asks again from offset 0;
        // otherwise only the resume at 1200 is requested.
        Assert.Equal(status == HttpStatusCode.RequestedRangeNotSatisfiable ? [1200L, 0L] : [1200L], offsets);
        Assert.Equal(status == HttpStatusCode.RequestedRangeNotSatisfiable ? 1 : 0, refreshed);
    }

    [Theory]
    [InlineData(@"mods\bfheroes\a.zip", true)]
    [InlineData("mods/../../a.zip", false)]
    public void SafePathKeepsEveryPathInsideTheClientFolder(string relative, bool safe)
    {
        var root = Directory.CreateTempSubdirectory("wellera-").FullName;
        // Backslashes are accepted as separators, while a path climbing out of the root with .. is
        // refused.
        if (safe) Assert.Equal(Path.Combine(root, "mods", "bfheroes", "a.zip"), Installer.SafePath(root, relative));
        else Assert.Equal("Unsafe archive path.", Assert.Throws<InvalidOperationException>(() => Installer.SafePath(root, relative)).Message);
    }

    [Theory]
    [InlineData("de", "GER_DE")]
    [InlineData("xx", "ENG_US")]
    public void TheGameGetsTheLanguageKeyOfTheLauncherLanguage(string? language, string key)
    {
        var start = new ProcessStartInfo("game") { WorkingDirectory = Path.GetTempPath() };
        // The language key is read as the argument after +lang; an unknown code such as xx gets
        // ENG_US.
        Game.AddArguments(start, "Made", false, false, language);
        Assert.Equal(key, start.ArgumentList[start.ArgumentList.IndexOf("+lang") + 1]);
    }

    [Fact]
    public void CleanupCutsTheNativeLogToItsNewestPartAndRetiresOnlyAMatchingFile()
    {
        var root = Directory.CreateTempSubdirectory("wellera-").FullName;
        var log = Path.Combine(root, VerifiedCleanup.NativeLog);
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // The log exceeds NativeLogLimit by 10 bytes, so BoundNativeLog has to cut it down to its
        // last NativeLogKept bytes.
        var text = RandomNumberGenerator.GetBytes((int)VerifiedCleanup.NativeLogLimit + 10);
        File.WriteAllBytes(log, text);
        VerifiedCleanup.BoundNativeLog(root);
        Assert.Equal(text[^(int)VerifiedCleanup.NativeLogKept..], File.ReadAllBytes(log));

        var legacy = Path.Combine(root, NativeInstall.LegacyGameName);
        File.WriteAllText(legacy, "changed");
        // The entry expects length 4 and the digest of made, so the file holding changed does not
        // match and is kept.
        VerifiedCleanup.Retire(root, NativeInstall.LegacyGameName, [new(NativeInstall.LegacyGameName, 4, BlazeService.Digest(BlazeService.Text("made")))]);
        Assert.True(File.Exists(legacy));
        File.WriteAllText(legacy, "made");
        VerifiedCleanup.Retire(root, NativeInstall.LegacyGameName, [new(NativeInstall.LegacyGameName, 4, BlazeService.Digest(BlazeService.Text("made")))]);
        Assert.False(File.Exists(legacy));
    }
}
