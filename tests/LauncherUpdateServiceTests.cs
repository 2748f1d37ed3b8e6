/*
 * Exercises the launcher's self-update against files served from a dictionary. A custom profile
 * reads an unsigned per-platform manifest, and an online profile reads an RSA-PSS signed
 * catalogue. Either one then downloads the archive, checks its size and SHA-256, and stages it
 * under versions with a pending record. The constructor prepares a launcher root holding the entry
 * point and a current record for 1.1.3, and the tests check exactly which names the root holds, so
 * a refused update must leave nothing behind. The last test checks which version folders cleanup
 * keeps.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;
using ZalviTec.Core;

namespace ZalviTec.Tests;

public class LauncherUpdateServiceTests : IDisposable
{
    /// <summary>
    /// Version is far above the current 1.1.3, so any published release counts as newer.
    /// </summary>
    const string Version = "900.0.0", Executable = "ZalviTec.AvaloniaMockup";
    readonly TempFolder _temp = new();
    readonly Dictionary<string, byte[]> _server = [];
    readonly RSA _key = RSA.Create();
    readonly string _publicKey;
    /// <summary>
    /// The archive holds the executable at its top level and a library in a subfolder, and both are
    /// checked after staging.
    /// </summary>
    readonly byte[] _archive = Zip(Executable, "lib/ZalviTec.Core.dll");

    public LauncherUpdateServiceTests()
    {
        // The project's key pair, found from the test assembly by walking up to the solution.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "ZalviTec.slnx"))) folder = folder.Parent!;
        // The private key signs the catalogues below, and the public key is the one the service
        // verifies them with, so the two must form a pair.
        _key.ImportFromPem(File.ReadAllText(Path.Combine(folder.FullName, "stubs", "keys", "manifest-private.pem")));
        _publicKey = File.ReadAllText(Path.Combine(folder.FullName, "src", "WelleRa", "Keys", "manifest-public.pem"));
        // The root starts with the entry point and a current record, the two names every refused
        // update must leave alone.
        _temp.Write(LauncherEntryPoint.FileName, [1]);
        _temp.Write(LauncherUpdateService.CurrentFileName, JsonSerializer.SerializeToUtf8Bytes(
            new CurrentLauncher { Version = "1.1.3", Executable = "versions/1.1.3/" + Executable }, LauncherSettingsStore.SerializerOptions));
    }

    public void Dispose()
    {
        _key.Dispose();
        _temp.Dispose();
    }

    static byte[] Zip(params string[] names)
    {
        using var output = new MemoryStream();
        // The archive is disposed before ToArray, which writes its central directory, so the bytes
        // form a complete zip.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            foreach (var name in names)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(Encoding.UTF8.GetBytes("content of " + name));
        return output.ToArray();
    }

    /// <summary>
    /// Size and lower-case hex SHA-256 are taken from the exact bytes the server will return.
    /// </summary>
    static LauncherManifest Package(string archive, string executable, byte[] content) => new()
    {
        Version = Version, Archive = archive, Executable = executable, Size = content.Length,
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(content)),
    };

    /// <summary>
    /// The signed catalogue envelope: the release as base64 JSON and its RSA-PSS SHA-256 signature.
    /// </summary>
    byte[] Catalogue(bool tampered)
    {
        var release = new
        {
            schema = 1, product = "gunmen-blazemen-launcher", version = Version,
            platforms = new Dictionary<string, LauncherManifest>
            {
                ["win64"] = Package($"{Version}/ZalviTec-{Version}-win64.zip", "ZalviTec.exe", [1]),
                ["linux64"] = Package($"{Version}/launcher-{Version}-linux64.zip", Executable, _archive),
            },
        };
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, LauncherSettingsStore.SerializerOptions);
        // The signature covers the untampered payload. A tampered catalogue replaces the version
        // text afterwards, so its signature no longer matches.
        var signature = _key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        if (tampered) payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace(Version, "900.0.1"));
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    LauncherUpdateService Service(out StubHandler handler) =>
        new(new LauncherApiClient(new HttpClient(handler = StubHandler.Files(_server))));

    static readonly LauncherSettings Custom = new()
    {
        GatewayBaseUrl = "http://127.0.0.1:9", ReleasesBaseUrl = "http://127.0.0.1:9/api/releases", Platform = "linux64",
    };

    /// <summary>
    /// Runs one update for the custom profile against the launcher root in the temp folder and
    /// reports whether anything was staged.
    /// </summary>
    Task<bool> CustomUpdateAsync() => Service(out _).DownloadAndActivateIfAvailableAsync(Custom, "token", _temp.Path, null, default, Custom);

    void AssertStaged()
    {
        var pending = JsonSerializer.Deserialize<PendingLauncherUpdate>(
            File.ReadAllBytes(Path.Combine(_temp.Path, LauncherUpdateService.PendingFileName)), LauncherSettingsStore.SerializerOptions)!;
        // The pending record names the version, the staged folder relative to the root, and the
        // executable inside that folder.
        Assert.Equal((Version, "versions/" + Version, Executable), (pending.Version, pending.StagedDirectory, pending.Executable));
        var executable = Path.Combine(_temp.Path, pending.StagedDirectory, Executable);
        // The staged executable must carry the user-execute bit.
        Assert.True(File.GetUnixFileMode(executable).HasFlag(UnixFileMode.UserExecute));
        Assert.True(File.Exists(Path.Combine(_temp.Path, pending.StagedDirectory, "lib", "ZalviTec.Core.dll")));
        AssertRootHolds(LauncherEntryPoint.FileName, LauncherUpdateService.CurrentFileName, LauncherUpdateService.PendingFileName, "versions");
    }

    void AssertRootHolds(params string[] names) =>
        Assert.Equal(names.Order(), Directory.EnumerateFileSystemEntries(_temp.Path).Select(Path.GetFileName).Order());

    [Fact]
    public async Task CustomProfileStagesTheNewerLauncherOfItsManifest()
    {
        // Before the manifest is published the server answers 404, and the update reports nothing
        // to do.
        Assert.False(await CustomUpdateAsync());
        // The custom profile looks under latest for a per-platform manifest, and the archive path
        // inside it is relative to that folder.
        _server["/api/releases/latest/manifest-launcher-linux64.json"] = JsonSerializer.SerializeToUtf8Bytes(
            Package($"launcher-{Version}-linux64.zip", Executable, _archive), LauncherSettingsStore.SerializerOptions);
        _server[$"/api/releases/latest/launcher-{Version}-linux64.zip"] = _archive;

        Assert.True(await CustomUpdateAsync());
        AssertStaged();
    }

    [Theory]
    [InlineData("tampered", "SHA-256")]
    [InlineData("../escape", "leaves its root")]
    public async Task RefusedArchiveStagesNothing(string fault, string message)
    {
        // The tampered case keeps the good archive but damages its last byte when served. The
        // escape case adds an entry whose path climbs out of the staging folder.
        var archive = fault switch
        {
            "../escape" => Zip(Executable, "../escape"),
            _ => _archive,
        };
        _server["/api/releases/latest/manifest-launcher-linux64.json"] = JsonSerializer.SerializeToUtf8Bytes(
            Package("launcher.zip", Executable, archive), LauncherSettingsStore.SerializerOptions);
        // Complementing the final byte keeps the length the same, so only the SHA-256 check can
        // catch the change.
        _server["/api/releases/latest/launcher.zip"] = fault == "tampered" ? [.. archive[..^1], (byte)~archive[^1]] : archive;

        var error = await Assert.ThrowsAsync<InvalidDataException>(CustomUpdateAsync);
        Assert.Contains(message, error.Message);
        // No versions folder or pending record may remain after a refusal.
        AssertRootHolds(LauncherEntryPoint.FileName, LauncherUpdateService.CurrentFileName);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task OnlineProfileStagesOnlyAVerifiedSignedCatalogue(bool tampered)
    {
        var online = new LauncherSettings { GatewayBaseUrl = LauncherConnectionSession.PrimaryGateway, ReleasesBaseUrl = "https://gateway.example/api/releases", Platform = "linux64" };
        var session = new LauncherConnectionSession(online);
        // The catalogue sits under latest, but the archive path inside it starts with the version,
        // so the archive is fetched from that version's folder.
        _server["/api/releases/latest/" + LauncherUpdateService.CatalogFileName] = Catalogue(tampered);
        _server[$"/api/releases/{Version}/launcher-{Version}-linux64.zip"] = _archive;
        var service = Service(out var handler);

        // The update is started but not awaited yet, so the tampered branch can await it inside
        // ThrowsAsync.
        var update = service.TrySignedUpdateAsync(session.ActiveSettings, session.InstallationSettings, _publicKey, _temp.Path, null, default);
        if (tampered)
        {
            Assert.Contains("signature", (await Assert.ThrowsAsync<InvalidDataException>(() => update)).Message);
            AssertRootHolds(LauncherEntryPoint.FileName, LauncherUpdateService.CurrentFileName);
            return;
        }
        Assert.True(await update);
        AssertStaged();
        // Two requests are expected: one for the catalogue and one for the archive, with no
        // separate manifest fetch.
        Assert.Equal(2, handler.Paths.Count);
        // A platform the catalogue does not list is refused even though the signature is valid.
        Assert.Throws<InvalidDataException>(() => SignedLauncherCatalog.Verify(Catalogue(false), _publicKey, "mac64"));
    }

    [Fact]
    public void CleanupKeepsCurrentPendingRunningAndBootstrapper()
    {
        // 1.1.30 and 1.0.5-old only share a prefix with versions that are kept, so they show
        // whether cleanup matches whole folder names.
        foreach (var version in new[] { "1.0.0", "1.1.3", "1.1.30", "1.2.0", "1.0.5", "1.0.5-old" })
            _temp.Write($"versions/{version}/{Executable}", [1]);
        _temp.Write(LauncherUpdateService.PendingFileName, JsonSerializer.SerializeToUtf8Bytes(
            new PendingLauncherUpdate { Version = "1.2.0", StagedDirectory = "versions/1.2.0", Executable = Executable }, LauncherSettingsStore.SerializerOptions));

        // The running launcher's path is given with a trailing separator, and cleanup must still
        // match it to the 1.0.5 folder.
        LauncherVersionCleanup.Run(_temp.Path, Path.Combine(_temp.Path, "versions", "1.0.5") + "/", new LauncherSettings());

        // 1.1.3 is kept as current, 1.2.0 as pending and 1.0.5 as running. 1.0.0, 1.1.30 and
        // 1.0.5-old are removed.
        Assert.Equal(["1.0.5", "1.1.3", "1.2.0"], Directory.GetDirectories(Path.Combine(_temp.Path, "versions")).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(_temp.Path, LauncherEntryPoint.FileName)));
    }
}
