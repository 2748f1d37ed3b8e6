// Stand-in for the BlazeMen service's published data: the client archive and its signed manifest,
// the signed resource manifests with their payload archives, and the launcher library's embedded
// native update, chooser and community policy. Everything is made from description.json and signed
// with the project's private key (RSA-PSS, SHA-256); every size and digest is computed here.
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BlazeMenService;

sealed record Spec(string Path, long Bytes, string Sha256);

sealed class StandIn
{
    const string Product = "wellera-1126", LegacyName = "BFHeroes_datapatch_meshport3660_native_soldier_gate_20260716.exe";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // The launcher's own rewrite (internal to its library) gives each target's expected result.
    static readonly MethodInfo Rewrite = Type.GetType("WelleRa.ResourceArchivePatch, WelleRa", true)!
        .GetMethod("Rewrite", BindingFlags.Static | BindingFlags.NonPublic)!;
    readonly RSA key = RSA.Create();
    readonly DateTimeOffset time;
    readonly string version;
    readonly Dictionary<string, byte[]> client;
    internal JsonNode Description { get; }
    /// <summary>Every published body by its address under /service, e.g. "/api/manifest".</summary>
    internal Dictionary<string, byte[]> Published { get; } = new(StringComparer.Ordinal);

    internal StandIn(string descriptionPath, string keyPath)
    {
        Description = JsonNode.Parse(File.ReadAllText(descriptionPath))!;
        key.ImportFromPem(File.ReadAllText(keyPath));
        time = Description["zipTimestamp"]!.GetValue<DateTimeOffset>();
        var description = Description["client"]!;
        version = description["version"]!.GetValue<string>();
        client = Files(description["files"]!);
        var archive = Zip(client);
        Published["/api/download/client-1126.zip"] = archive;
        var files = client.Select(x => Describe(x.Key, x.Value)).ToArray();
        Published["/api/manifest"] = Sign(new
        {
            schema = 1, version, game_executable = LegacyName, archive = Describe("/api/download/client-1126.zip", archive),
            files, total_bytes = files.Sum(x => x.Bytes),
            resource_archives = description["resourceArchives"]!.AsArray().Select(x => new { directory = (string)x!, archive = x + ".zip" }),
        });
        var resources = Description["resources"]!;
        var named = new Dictionary<string, Spec>();
        foreach (var (name, manifest) in resources["manifests"]!.AsObject())
        {
            var address = $"/api/resources/{name}.json";
            Published[address] = Sign(Manifest(manifest!, []));
            named[name] = Describe(address, Published[address]);
        }
        Published["/api/resources/manifest"] = Sign(Manifest(resources, named));
    }

    JsonObject Manifest(JsonNode description, Dictionary<string, Spec> named)
    {
        var manifest = new JsonObject
        {
            ["schema"] = 1, ["kind"] = (string?)description["kind"], ["product"] = Product, ["client_build"] = version,
            ["revision"] = (long)Description["resources"]!["revision"]!,
            ["targets"] = new JsonArray(description["targets"]!.AsArray().Select(x => Target(x!)).ToArray()),
        };
        foreach (var (name, spec) in named) manifest[name] = JsonSerializer.SerializeToNode(spec, Json);
        return manifest;
    }

    JsonNode Target(JsonNode description)
    {
        var path = (string)description["path"]!;
        var original = client[path];
        var entries = Files(description["entries"]!);
        var remove = description["remove"]?.AsArray().Select(x => (string)x!).ToArray() ?? [];
        var payload = Zip(entries);
        var address = $"/api/resources/payload-{Published.Count}.zip";
        Published[address] = payload;
        // A file that is not an archive (the localization table) becomes its single entry.
        var result = path.EndsWith(".zip", StringComparison.Ordinal) ? Rewritten(original, entries, remove) : entries.Single().Value;
        return JsonSerializer.SerializeToNode(new
        {
            path, bytes = result.LongLength, sha256 = Digest(result), accepted_sha256 = new[] { Digest(original) }, zip_timestamp = time,
            archive = Describe(address, payload), entries = entries.Select(x => Describe(x.Key, x.Value)), remove,
        }, Json)!;
    }

    byte[] Rewritten(byte[] original, Dictionary<string, byte[]> entries, string[] remove)
    {
        var folder = Directory.CreateTempSubdirectory("blazemen-standin-");
        try
        {
            var source = Path.Combine(folder.FullName, "source.zip");
            File.WriteAllBytes(source, original);
            Rewrite.Invoke(null, [source, Path.Combine(folder.FullName, "result.zip"), entries, remove, time, CancellationToken.None]);
            return File.ReadAllBytes(Path.Combine(folder.FullName, "result.zip"));
        }
        finally { folder.Delete(true); }
    }

    /// <summary>Writes the library's embedded resources: native update, blank chooser, community policy.</summary>
    internal void WriteLibraryResources(string library)
    {
        var native = Files(Description["native"]!);
        var transport = Zip(native);
        Directory.CreateDirectory(Path.Combine(library, "Native"));
        Directory.CreateDirectory(Path.Combine(library, "Menu"));
        File.WriteAllBytes(Path.Combine(library, "Native", "transport-1126-v1.zip"), transport);
        File.WriteAllBytes(Path.Combine(library, "Native", "manifest.json"), Sign(new
        {
            schema = 1, product = Product, version = "0.3.20",
            base_game_sha256 = Digest(client[LegacyName]), base_easyweb_sha256 = Digest(client["EasyWeb.dll"]),
            archive = Describe("embedded:transport-1126-v1.zip", transport), files = native.Select(x => Describe(x.Key, x.Value)),
            previous_files = new[] { Describe(LegacyName, client[LegacyName]) },
        }));
        File.WriteAllBytes(Path.Combine(library, "Menu", "chooser.zip"), Zip([]));
        var community = Description["resources"]!["manifests"]!["community_manifest"]!["targets"]!.AsArray();
        File.WriteAllText(Path.Combine(library, "CommunityPolicy.json"), new JsonObject(community.Select(x => KeyValuePair.Create(
            (string)x!["path"]!, JsonSerializer.SerializeToNode(Files(x["entries"]!).Select(e => Describe(e.Key, e.Value)), Json)))).ToJsonString(new(Json) { WriteIndented = true }) + "\n");
    }

    /// <summary>A string is a file's text; an object is a zip archive of its members, in order.</summary>
    Dictionary<string, byte[]> Files(JsonNode description) => description.AsObject()
        .ToDictionary(x => x.Key, x => x.Value is JsonObject members ? Zip(Files(members)) : Encoding.UTF8.GetBytes((string)x.Value!), StringComparer.Ordinal);

    byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in files)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = time;
                using var stream = entry.Open();
                stream.Write(data);
            }
        return buffer.ToArray();
    }

    byte[] Sign(object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(bytes),
            signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) }, Json);
    }

    static string Digest(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    static Spec Describe(string path, byte[] data) => new(path, data.LongLength, Digest(data));
}
