/*
 * Tests the client installer against BlazeService, a message handler that serves the client files,
 * a zip of them, and manifests signed with RSA-PSS using the repository's key and
 * description.json, all keyed by request path. Publish stores each body under its address and
 * returns its size and digest. Target and Resources build resource manifests whose expected
 * results come from the launcher's own archive rewrite, and SendAsync serves everything with range
 * support, a request log and an optional one-time cut. One test installs through a broken
 * download, resumes it, and continues until the renderer step is refused. The other refuses a
 * tampered manifest or an unlisted archive entry.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelleRa;
using Xunit;

namespace ZalviTec.Tests;

/// <summary>
/// Signed BlazeMen data made like the stand-in service's, served to Api through its message handler.
/// The embedded native manifest and community policy name the stand-in's legacy executable,
/// EasyWeb.dll and community entries by digest, so those texts come from its description.json.
/// </summary>
sealed class BlazeService : HttpMessageHandler
{
    /// <summary>
    /// These are the client zip's address and the build that every manifest declares.
    /// </summary>
    internal const string ClientZip = "/api/download/client-1126.zip", Version = "1126.2";
    /// <summary>
    /// Resolved once, by walking up from the test output folder to the solution file.
    /// </summary>
    internal static readonly string Repository = Walk(AppContext.BaseDirectory);
    internal static readonly JsonNode StandIn = JsonNode.Parse(File.ReadAllText(Path.Combine(Repository, "stubs", "BlazeMenService", "description.json")))!;
    /// <summary>
    /// A fixed zip timestamp makes rewritten archives byte-for-byte reproducible, so their digests
    /// can be computed in advance.
    /// </summary>
    static readonly DateTimeOffset Time = new(2026, 7, 16, 12, 0, 0, TimeSpan.Zero);
    readonly RSA key = RSA.Create();
    /// <summary>
    /// Client holds the client files by relative path as they should end up on disk. Published
    /// holds every response body by request path. Both compare keys ordinally, so paths must match
    /// exactly.
    /// </summary>
    internal readonly Dictionary<string, byte[]> Client = new(StringComparer.Ordinal), Published = new(StringComparer.Ordinal);
    internal readonly List<string> Log = [];
    /// <summary>When set, the next client download breaks off after this many bytes.</summary>
    internal int? Cut;
    /// <summary>
    /// Special is consulted before the published files, and a non-null answer replaces the normal
    /// response for that request.
    /// </summary>
    internal Func<HttpRequestMessage, string, HttpResponseMessage?>? Special;

    internal BlazeService()
    {
        key.ImportFromPem(File.ReadAllText(Path.Combine(Repository, "stubs", "keys", "manifest-private.pem")));
        Client[NativeInstall.LegacyGameName] = Text((string)StandIn["client"]!["files"]![NativeInstall.LegacyGameName]!);
        Client[NativeInstall.EasyWebName] = Text((string)StandIn["client"]!["files"]![NativeInstall.EasyWebName]!);
        // The renderer and the font archive are built here, and the fonts zip is the one the
        // manifest lists under resource_archives.
        Client["RendDX9.dll"] = Text("made renderer\n");
        Client["mods/bfheroes/Fonts.zip"] = Zip(("font.dds", "font\n"));
    }

    /// <summary>
    /// TrimEnd drops the base directory's trailing separator, so GetDirectoryName moves up to the
    /// parent instead of returning the same folder.
    /// </summary>
    static string Walk(string folder) => File.Exists(Path.Combine(folder, "ZalviTec.slnx")) ? folder : Walk(Path.GetDirectoryName(folder.TrimEnd('/'))!);
    internal static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);
    internal static string Digest(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    internal static string FileDigest(string file) => Digest(File.ReadAllBytes(file));
    internal static Dictionary<string, byte[]> Entries(params (string Name, string Text)[] entries) => entries.ToDictionary(x => x.Name, x => Text(x.Text));
    /// <summary>
    /// Size and lower-case hex SHA-256 are given in the shape the manifests use.
    /// </summary>
    internal static ArchiveInfo Describe(string path, byte[] data) => new(path, data.LongLength, Digest(data));
    internal static byte[] Zip(params (string Name, string Text)[] files) => Zip(files.ToDictionary(x => x.Name, x => Text(x.Text)));

    internal static byte[] Zip(IReadOnlyDictionary<string, byte[]> files)
    {
        using var buffer = new MemoryStream();
        // The archive is disposed before ToArray so its central directory is written. leaveOpen
        // keeps the buffer open for that read.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in files)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        return buffer.ToArray();
    }

    internal Envelope Sign(object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Api.Json);
        // The signature covers exactly the serialized bytes carried in the payload. PublishClient
        // shows this round-trips through the installer's own verification.
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    internal ArchiveInfo Publish(string address, object body) =>
        Describe(address, Published[address] = body as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(body, Api.Json));

    /// <summary>
    /// A target that turns the client file into its rewrite with these entries, its result
    /// computed by the launcher's own archive rewrite.
    /// </summary>
    internal object Target(string path, IReadOnlyDictionary<string, byte[]> entries, string[]? remove = null)
    {
        // For a plain file the result is the first entry's bytes, or empty when there are none.
        // For a zip it is the rewrite of the current client archive.
        byte[] result = entries.Values.FirstOrDefault() ?? [];
        if (path.EndsWith(".zip"))
        {
            var folder = Directory.CreateTempSubdirectory("wellera-target-");
            try
            {
                File.WriteAllBytes(Path.Combine(folder.FullName, "source"), Client[path]);
                // The rewrite uses the fixed timestamp, so the installer's rewrite of the same
                // archive on disk can reach the same digest.
                ResourceArchivePatch.Rewrite(Path.Combine(folder.FullName, "source"), Path.Combine(folder.FullName, "result"), entries, remove ?? [], Time, default);
                result = File.ReadAllBytes(Path.Combine(folder.FullName, "result"));
            }
            finally { folder.Delete(true); }
        }
        // accepted_sha256 lists the client file's current digest. The payload's address uses the
        // count of bodies published so far, read before this Publish adds one, so each target gets
        // its own name: with three bodies published it becomes payload-3.zip.
        return new
        {
            path, bytes = result.LongLength, sha256 = Digest(result), accepted_sha256 = new[] { Digest(Client[path]) }, zip_timestamp = Time,
            archive = Publish($"/api/resources/payload-{Published.Count}.zip", Zip(entries)),
            entries = entries.Select(x => Describe(x.Key, x.Value)), remove = remove ?? [],
        };
    }

    internal ArchiveInfo Resources(string address, string kind, object[] targets, Dictionary<string, ArchiveInfo>? named = null)
    {
        // Schema, kind, product, build and revision head every resource manifest.
        var manifest = new JsonObject
        {
            ["schema"] = 1, ["kind"] = kind, ["product"] = Installer.Product, ["client_build"] = Version, ["revision"] = 3,
            ["targets"] = JsonSerializer.SerializeToNode(targets, Api.Json),
        };
        // Each named sub-manifest becomes a property holding its address, size and digest.
        foreach (var (name, info) in named ?? []) manifest[name] = JsonSerializer.SerializeToNode(info, Api.Json);
        return Publish(address, Sign(manifest));
    }

    /// <summary>Publishes the client archive (of other files when given) and its signed manifest listing the client files.</summary>
    internal ClientManifest PublishClient(IReadOnlyDictionary<string, byte[]>? archived = null)
    {
        // The archive may hold other files than Client, but the signed file list is always built
        // from Client, which lets a test make the archive differ from it.
        var archive = Publish(ClientZip, Zip(archived ?? Client));
        var files = Client.Select(x => Describe(x.Key, x.Value)).ToArray();
        Publish("/api/manifest", Sign(new
        {
            schema = 1, version = Version, game_executable = NativeInstall.LegacyGameName, archive, files, total_bytes = files.Sum(x => x.Bytes),
            resource_archives = new[] { new { directory = "mods/bfheroes/Fonts", archive = "mods/bfheroes/Fonts.zip" } },
        }));
        // Decoding the envelope back through the installer's check confirms that signing and
        // verification agree.
        return Installer.VerifyEnvelope(JsonSerializer.Deserialize<Envelope>(Published["/api/manifest"], Api.Json)!);
    }

    /// <summary>An owned client folder holding the client files as the archive would leave them.</summary>
    internal string Root()
    {
        var root = Directory.CreateTempSubdirectory("wellera-").FullName;
        // The installer's ownership check runs on the empty folder before the client files are
        // written.
        Installer.RequireOwnedRoot(root);
        foreach (var (path, data) in Client)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllBytes(Path.Combine(root, path), data);
        }
        return root;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Requests arrive under /service, and the prefix is cut off so the path matches the
        // published keys.
        var path = request.RequestUri!.AbsolutePath["/service".Length..];
        // The log line holds method, path and Range. TrimEnd drops the trailing space when there
        // is no Range, giving lines such as GET /api/manifest.
        lock (Log) Log.Add($"{request.Method} {path} {request.Headers.Range}".TrimEnd());
        if (Special?.Invoke(request, path) is { } special) return Task.FromResult(special);
        if (request.Method != HttpMethod.Get || !Published.TryGetValue(path, out var body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        // A single range is expected, and only its start is used. The body is served from there to
        // its end.
        var from = (int)(request.Headers.Range?.Ranges.Single().From ?? 0);
        // A start at or past the end of the body gets 416.
        if (from >= body.Length) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable));
        // A resumed request gets 206 with a Content-Range. A start of 100, for example, covers
        // byte 100 through the last byte and states the total length.
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new ByteArrayContent(body, from, body.Length - from) };
        if (from > 0) response.Content.Headers.ContentRange = new(from, body.Length - 1, body.Length);
        // The cut applies once. With Cut set to 100 on a fresh request, 100 bytes are sent while
        // Content-Length announces the whole body, and then the stream fails.
        if (path == ClientZip && Cut is { } cut)
        {
            Cut = null;
            response.Content = new StreamContent(new Broken(body[from..(from + cut)]));
            response.Content.Headers.ContentLength = body.Length - from;
        }
        return Task.FromResult(response);
    }

    /// <summary>A body that breaks off where its bytes end, like a dropped connection.</summary>
    sealed class Broken(byte[] data) : MemoryStream(data)
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            await base.ReadAsync(buffer, ct) is > 0 and var n ? n : throw new IOException("Connection reset.");
    }
}

public class WelleRaInstallTests
{
    /// <summary>
    /// These are two client archives that resource manifests rewrite: one through the main
    /// manifest, one through game content.
    /// </summary>
    const string Common = "mods/bfheroes/Common_client.zip", Level = "mods/bfheroes/Levels/made/server.zip";

    /// <summary>
    /// The stand-in's data: a first-stage and a game-content target, and the community targets
    /// with the entries the embedded community policy approves.
    /// </summary>
    static (BlazeService Service, Dictionary<string, string> Results) CommunityData()
    {
        var service = new BlazeService();
        // The common archive gets one entry to update and one to remove.
        service.Client[Common] = BlazeService.Zip(("Common/made.con", "rem old\n"), ("Common/obsolete.con", "rem gone\n"));
        service.Client[Level] = BlazeService.Zip(("Init.con", "rem old level\n"));
        var community = BlazeService.StandIn["resources"]!["manifests"]!["community_manifest"]!["targets"]!.AsArray();
        // Each community target's client file starts as stock content, a small zip for .zip paths
        // and a line of text otherwise, so every target has something to rewrite.
        foreach (var target in community)
            service.Client[(string)target!["path"]!] = ((string)target["path"]!).EndsWith(".zip") ? BlazeService.Zip(("stock.txt", "stock\n")) : BlazeService.Text("key,text\n");
        // Each target's entries and optional removals are taken from description.json.
        var targets = community.Select(x => service.Target((string)x!["path"]!, x["entries"]!.AsObject().ToDictionary(e => e.Key, e => BlazeService.Text((string)e.Value!)),
            x["remove"]?.AsArray().Select(r => (string)r!).ToArray())).ToArray();
        object level = service.Target(Level, BlazeService.Entries(("Init.con", "rem new level\n"))), common = service.Target(Common, BlazeService.Entries(("Common/made.con", "rem new\n")), ["Common/obsolete.con"]);
        // The sub-manifests are published first, while the arguments are evaluated, and the main
        // manifest embeds their address, size and digest.
        service.Resources("/api/resources/manifest", "resources", [common], new()
        {
            ["game_content_manifest"] = service.Resources("/api/resources/game-content.json", "game-content", [level]),
            ["community_manifest"] = service.Resources("/api/resources/community.json", "community", targets),
        });
        // Expected digests are collected by path for every target, read back through JSON because
        // the targets are anonymous objects.
        return (service, targets.Append(level).Append(common).Select(x => JsonSerializer.SerializeToNode(x, Api.Json)!)
            .ToDictionary(x => (string)x["path"]!, x => (string)x["sha256"]!));
    }

    [Fact]
    public async Task InstallResumesACutDownloadAndReachesTheRendererWithEveryEarlierStepOnDisk()
    {
        var (service, results) = CommunityData();
        service.PublishClient();
        // The first client download breaks off after 100 bytes.
        service.Cut = 100;
        var root = Path.Combine(Directory.CreateTempSubdirectory("wellera-").FullName, "client");
        var installer = new Installer(new Api(service));
        var progress = new Progress<ProgressInfo>();
        // The first install fails on the reset and keeps the 100 bytes it received in a partial
        // file in the cache.
        await Assert.ThrowsAsync<IOException>(() => installer.Install(root, progress, default));
        Assert.Equal(100, new FileInfo(Directory.GetFiles(Path.Combine(root, ".blaze-cache"), "client-1126-v2-*.zip.partial").Single()).Length);

        // The second install resumes from byte 100 and runs through every earlier step until the
        // renderer step is refused.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.Install(root, progress, default));
        Assert.Equal("The signed BlazeMen renderer baseline is unsupported.", error.Message);
        Assert.Contains("GET " + BlazeService.ClientZip + " bytes=100-", service.Log);
        // Every file in the native manifest must be on disk with its digest, and the legacy
        // executable must be gone.
        foreach (var file in NativeInstall.Load().Files) Assert.Equal(file.Sha256, BlazeService.FileDigest(Path.Combine(root, file.Path)), ignoreCase: true);
        Assert.False(File.Exists(Path.Combine(root, NativeInstall.LegacyGameName)));
        foreach (var (path, sha) in results) Assert.Equal(sha, BlazeService.FileDigest(Path.Combine(root, path)));
        // No resource journal may be left, and the marker still records the archive as not
        // completed.
        Assert.False(File.Exists(Path.Combine(root, ResourceUpdates.Journal)));
        using var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, Installer.Marker)));
        Assert.False(marker.RootElement.GetProperty("archiveCompleted").GetBoolean());
    }

    [Theory]
    [InlineData("signature", "The client signature is invalid. Download stopped.")]
    [InlineData("entry", "The archive contains an unverified file.")]
    public async Task InstallRefusesATamperedManifestOrAnUnlistedEntry(string fault, string message)
    {
        var service = new BlazeService();
        if (fault == "signature")
        {
            service.PublishClient();
            var envelope = JsonSerializer.Deserialize<Envelope>(service.Published["/api/manifest"], Api.Json)!;
            var payload = Convert.FromBase64String(envelope.Payload);
            payload[^2] ^= 1;
            service.Publish("/api/manifest", envelope with { Payload = Convert.ToBase64String(payload) });
        }
        else
        {
            // The same number of files, one under a name the signed list does not hold.
            var archived = new Dictionary<string, byte[]>(service.Client) { ["unlisted.dll"] = service.Client["RendDX9.dll"] };
            archived.Remove("RendDX9.dll");
            service.PublishClient(archived);
        }
        var root = Path.Combine(Directory.CreateTempSubdirectory("wellera-").FullName, "client");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new Installer(new Api(service)).Install(root, new Progress<ProgressInfo>(), default));
        Assert.Equal(message, error.Message);
        // Neither refusal may leave the game executable in the client folder.
        Assert.False(File.Exists(Path.Combine(root, NativeInstall.GameName)));
    }
}
