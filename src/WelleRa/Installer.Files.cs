using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace WelleRa;

static class ClientArchiveDownload
{
    internal const string LegacyName = "client-1126-v2.zip.partial";
    const string Prefix = "client-1126-v2-", Suffix = ".zip.partial";
    sealed class ArchiveMismatchException : IOException;
    /// <summary>
    /// Accepts exactly 64 hex digits of either case, the text length of a SHA-256 digest.
    /// </summary>
    internal static bool IsDigest(string value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    internal static async Task<(string Path, ClientManifest Manifest)> GetAsync(string cache, ClientManifest manifest,
        Func<CancellationToken, Task<ClientManifest>> refreshManifest, Func<ArchiveInfo, long, CancellationToken,
        Task<HttpResponseMessage>> request, IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        // The unhashed partial name is always removed, since it cannot be checked against any
        // manifest digest.
        DeleteCacheFile(Path.Combine(cache, LegacyName));
        for (var attempt = 0; attempt < 2; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var spec = manifest.Archive;
            if (!IsDigest(spec.Sha256) || spec.Bytes <= 0) throw new InvalidOperationException("Invalid signed client archive.");
            // The digest is part of the file name, so a new manifest never resumes onto bytes of a
            // different archive.
            var name = Prefix + spec.Sha256.ToLowerInvariant() + Suffix;
            var path = Path.Combine(cache, name);
            foreach (var old in Directory.EnumerateFiles(cache, "client-1126-v2-*.zip.partial"))
            {
                var oldName = Path.GetFileName(old);
                // Only names of the exact hashed form are deleted, so an unrelated file that
                // happens to match the wildcard is left alone, and the current archive's file is
                // kept whatever the case of its hex.
                if (oldName.Length == Prefix.Length + 64 + Suffix.Length && oldName.StartsWith(Prefix, StringComparison.Ordinal)
                    && oldName.EndsWith(Suffix, StringComparison.Ordinal) && IsDigest(oldName[Prefix.Length..^Suffix.Length])
                    && !oldName.Equals(name, StringComparison.OrdinalIgnoreCase)) DeleteCacheFile(old);
            }
            Installer.NoReparse(path);
            var offset = File.Exists(path) ? new FileInfo(path).Length : 0L;
            // A partial larger than the signed size cannot be a prefix of this archive, so it is
            // dropped and the download restarts at zero.
            if (offset > spec.Bytes) { DeleteCacheFile(path); offset = 0; }
            var mismatch = false;
            try
            {
                // When the partial already has the full length it is not fetched again, and only
                // the hash decides whether it is kept.
                if (offset < spec.Bytes) await DownloadAsync(path, spec, offset, request, progress, ct);
                progress.Report(new("Verifying archive SHA-256…", 70));
                await using (var stream = File.OpenRead(path))
                {
                    if (stream.Length != spec.Bytes || !Convert.ToHexString(
                        await SHA256.HashDataAsync(stream, ct)).Equals(spec.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new ArchiveMismatchException();
                }
                return (path, manifest);
            }
            catch (ArchiveMismatchException) { mismatch = true; }
            // A mismatch deletes the file and fetches a new manifest once; a second mismatch ends
            // the loop with an error, while other exceptions propagate with the partial file still
            // in place.
            if (mismatch)
            {
                DeleteCacheFile(path);
                if (attempt == 1) throw new InvalidOperationException(
                    "The downloaded client failed verification after an automatic retry. No game files were replaced.");
                progress.Report(new("Client package changed or failed verification. Retrying from the start…", 0));
                manifest = await refreshManifest(ct);
            }
        }
        throw new InvalidOperationException("Client download did not complete.");
    }

    static async Task DownloadAsync(string path, ArchiveInfo spec, long offset,
        Func<ArchiveInfo, long, CancellationToken, Task<HttpResponseMessage>> request,
        IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        using var response = await request(spec, offset, ct);
        // A 416 on a resume means the server no longer has the range it had, so the partial file
        // is treated as stale and discarded instead of failing outright.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && offset > 0)
            throw new ArchiveMismatchException();
        response.EnsureSuccessStatusCode();
        // A 200 reply carries the whole file, so the partial file is overwritten from the start
        // even when a resume was asked for.
        if (response.StatusCode == System.Net.HttpStatusCode.OK) offset = 0;
        else if (!(response.StatusCode == System.Net.HttpStatusCode.PartialContent && offset != 0
            && response.Content.Headers.ContentRange is { Unit: "bytes", From: { } first, To: {} last, Length: { } total }
            && first == offset && last == spec.Bytes - 1 && total == spec.Bytes))
            throw new ArchiveMismatchException();
        if (response.Content.Headers.ContentLength is { } length && length != spec.Bytes - offset)
            throw new ArchiveMismatchException();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(path, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 131072, true);
        var buffer = new byte[262144];
        var written = offset;
        // Reads until the stream ends, counting bytes before each write so an oversized body is
        // rejected before anything past spec.Bytes lands in the file.
        while (await input.ReadAsync(buffer, ct) is > 0 and var n)
        {
            written += n;
            if (written > spec.Bytes) throw new ArchiveMismatchException();
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            // Download takes 0 to 70 of the progress scale and verification reports 70; for
            // example 350 MiB of 700 MiB reports 35.
            progress.Report(new($"Downloading client: {written / 1048576:N0} / {spec.Bytes / 1048576:N0} MiB", (int)(written * 70 / spec.Bytes)));
        }
        // A short body ends the loop without a mismatch, so the partial file is kept and the next
        // call resumes from its length.
        if (written != spec.Bytes) throw new IOException("The client download was interrupted. Retry to resume it.");
    }

    static void DeleteCacheFile(string path)
    {
        Installer.NoReparse(path);
        File.Delete(path);
    }
}

static class CommunityArchivePolicy
{
    internal const string Localization = "mods/bfheroes/Localization/strings.csv";
    static readonly string[] RemovedMenu = [
        "External/FlashMenu/images/background/logo.orig",
        "External/FlashMenu/images/background/logo1.png",
        "External/FlashMenu/images/icons/hotdeal-logo_en.old",
        "BFH_FE_Init.orig",
        "BFH_FE_Init_small.orig",
        "External/FlashMenu/images/background/header-bar-old.png",
        "External/FlashMenu/images/background/header-bar.OLD",
        "External/FlashMenu/images/background/header-bar.wrong",
        "External/FlashMenu/images/background/header-bar1.png",
        "External/FlashMenu/images/background/header-bar2.png",
        "External/FlashMenu/images/background/header-bar3.png"
    ];
    static Dictionary<string, Dictionary<string, FileInfoEntry>> Load()
    {
        using var stream = typeof(CommunityArchivePolicy).Assembly
            .GetManifestResourceStream("WelleRaLauncher.CommunityPolicy.json")
            ?? throw new InvalidOperationException("The approved community resource policy is missing.");
        var data = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, FileInfoEntry[]>>(stream, Api.Json)
            ?? throw new InvalidOperationException("Invalid community resource policy.");
        string[] required = ["mods/bfheroes/Objects/Items_server.zip", "mods/bfheroes/Objects/Items_client.zip",
            "mods/bfheroes/Objects/Weapons_server.zip", "mods/bfheroes/Objects/Weapons_client.zip",
            "mods/bfheroes/Menu_client.zip", "mods/bfheroes/Sound_client.zip", Localization];
        // The embedded policy must name exactly these seven targets, no more and no fewer, or
        // loading throws and the class cannot be used.
        if (data.Count != required.Length || required.Any(t => !data.ContainsKey(t)))
            throw new InvalidOperationException("Unexpected community target set.");
        return data.ToDictionary(x => x.Key, x => x.Value.ToDictionary(e => e.Path, StringComparer.Ordinal), StringComparer.Ordinal);
    }
    static readonly Dictionary<string, Dictionary<string, FileInfoEntry>> approved = Load();
    internal static IReadOnlySet<string> Targets { get; } =
        approved.Keys.ToHashSet(StringComparer.Ordinal);

    internal static bool IsTarget(string path) => approved.ContainsKey(path);
    /// <summary>
    /// An entry must equal the approved record as a whole, so path, size and hash all have to
    /// match.
    /// </summary>
    internal static bool IsEntry(string path, FileInfoEntry e) =>
        approved.TryGetValue(path, out var expected) && expected.TryGetValue(e.Path, out var approvedEntry) && e == approvedEntry;

    /// <summary>
    /// A target set is complete only when every target is present once, each has exactly the
    /// approved entries, and only the menu archive lists the fixed removals, in that order.
    /// </summary>
    internal static bool IsComplete(ResourceTarget[] targets) => targets.Length == approved.Count && targets.All(t =>
        approved.TryGetValue(t.Path, out var expected) && t.Remove.SequenceEqual(t.Path ==
            "mods/bfheroes/Menu_client.zip" ? RemovedMenu : Array.Empty<string>(), StringComparer.Ordinal)
        && t.Entries.Length == expected.Count && t.Entries.All(e => IsEntry(t.Path, e)));
}

static class CosmeticArchivePolicy
{
    const string Server = "mods/bfheroes/Objects/Items_server.zip";
    const string Client = "mods/bfheroes/Objects/Items_client.zip";
    internal const string StockWeapons = "9a1098af9ff22f97448b6e6339d19cfc3e063e2931350d784cbfaa4ffdb63bdc";
    internal const string CandidateWeapons = "e8e52db823bd8d9149e642b360c2569610bbd5f1d375d251f63a89a080207169";
    /// <summary>
    /// The folder and file name must be identical, and the one second timeout bounds matching time
    /// on long input.
    /// </summary>
    static readonly Regex Member = new(@"\A(?<faction>British|German)/(?<name>(?:bri|ger)_m_(?<part>body|hands|legs|feet)[a-z0-9_]{1,70})/\k<name>\.(?<ext>con|tga)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    static bool KnownWeapons(string sha) => sha is StockWeapons or CandidateWeapons;

    internal static bool IsTarget(string path) => path is Server or Client;
    static System.Text.RegularExpressions.Match MatchMember(string path) => Member.Match(path);

    internal static bool IsEntry(string archive, FileInfoEntry entry, bool weaponCosmetics = false)
    {
        if (archive == Server && entry.Path == "Items.xml")
            return entry.Bytes is > 0 and <= 4_194_304;
        if (archive == Server && entry.Path == "Weapons.xml")
            return weaponCosmetics && entry.Bytes is > 0 and <= 4_194_304 && KnownWeapons(entry.Sha256);
        var match = MatchMember(entry.Path);
        if (!match.Success) return false;
        var british = match.Groups["faction"].Value.Equals("British", StringComparison.OrdinalIgnoreCase);
        // A British folder may not hold a ger_ name and a German folder may not hold a bri_ name.
        if (match.Groups["name"].Value.StartsWith(british ? "ger_" : "bri_", StringComparison.OrdinalIgnoreCase)) return false;
        var ext = match.Groups["ext"].Value.ToLowerInvariant();
        return archive switch
        {
            Server => ext == "con" && entry.Bytes is > 0 and <= 4096,
            Client => ext == "tga" && entry.Bytes is > 0 and <= 16_777_216,
            _ => false
        };
    }

    /// <summary>
    /// With no server archive, or no templates in it, there is nothing to depend on; otherwise
    /// Items.xml must be present and each .con needs a .tga at the same path in the client archive.
    /// </summary>
    internal static bool HasDependencies(ResourceTarget[] targets)
    {
        var server = targets.SingleOrDefault(t => t.Path == Server);
        if (server is null) return true;
        var members = server.Entries.Where(e => e.Path.EndsWith(".con", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (members.Length == 0) return true;
        var textures = targets.SingleOrDefault(t => t.Path == Client)?.Entries.Select(e => e.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        return server.Entries.Any(e => e.Path == "Items.xml") &&
            members.All(e => textures.Contains(Path.ChangeExtension(e.Path, ".tga")));
    }

    internal static void ValidateData(string archive, string path, byte[] bytes, bool weaponCosmetics = false)
    {
        if (archive != Server) return;
        if (path == "Weapons.xml")
        {
            if (!weaponCosmetics || bytes.Length is <= 0 or > 4_194_304 ||
                !KnownWeapons(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes))))
                throw new InvalidOperationException("Unapproved signed weapon catalog.");
            return;
        }
        if (path == "Items.xml")
        {
            try
            {
                using var input = new MemoryStream(bytes);
                // DTDs and external resolution are off and the size is capped, so the catalog is
                // only checked for being well-formed with a database root.
                var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 4_194_304, CloseInput = true };
                using var reader = System.Xml.XmlReader.Create(input, settings);
                if (reader.MoveToContent() != System.Xml.XmlNodeType.Element || reader.Name != "database")
                    throw new System.Xml.XmlException("Unexpected root.");
                // Reading to the end makes any malformed XML throw, even past the root element.
                while (reader.Read()) { }
            }
            catch (System.Xml.XmlException ex) { throw new InvalidOperationException("Invalid signed appearance catalog.", ex); }
            return;
        }
        var match = MatchMember(path);
        if (!match.Success) throw new InvalidOperationException("Invalid signed appearance template path.");
        var name = match.Groups["name"].Value;
        var part = match.Groups["part"].Value.ToLowerInvariant();
        // A template must hold exactly these five commands in this order, once blank lines are
        // dropped; for example a legs part gives the item type CIT_Legs.
        string[] expected = [
            $"GeometryTemplate.create SoldierTextureItem {name}",
            $"geometryTemplate.itemType CIT_{char.ToUpperInvariant(part[0])}{part[1..]}",
            $"geometryTemplate.fileName Objects/Items/{Path.ChangeExtension(path, ".tga")}",
            "geometryTemplate.setCoordinate 0/0",
            $"ObjectTemplate.create KitPart {name}"
        ];
        // Bytes outside ASCII decode to '?', so they can never match an expected line.
        var actual = System.Text.Encoding.ASCII.GetString(bytes).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!actual.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("The signed appearance template contains unexpected commands.");
    }
}
