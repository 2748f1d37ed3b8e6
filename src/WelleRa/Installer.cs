/*
 * Installs a game client into a folder the launcher claims, then checks it again on later runs.
 * LoadManifest fetches a signed envelope, and VerifyEnvelope checks it against an embedded RSA key
 * and fixed bounds; the result is kept in Manifest. Install claims the folder through a marker
 * file and checks free space. It then holds a lock file while the archive is downloaded, streams
 * each zip entry to a temporary file and checks its hash before moving it into place. Native,
 * resource and renderer steps follow, and the marker is rewritten last. VerifyCritical rehashes
 * DLLs and reapplies those later steps.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleRa;

/// <summary>
/// JsonPropertyName maps the snake_case keys; ResourceArchives may be absent, but LoadManifest
/// refuses a manifest where it is null or empty.
/// </summary>
sealed record ClientManifest(int Schema, string Version, [property: JsonPropertyName("game_executable")] string GameExecutable, ArchiveInfo Archive, FileInfoEntry[] Files, [property: JsonPropertyName("total_bytes")] long TotalBytes, [property: JsonPropertyName("resource_archives")] ResourceArchivePair[]? ResourceArchives = null);

sealed record ProgressInfo(string Message, int Percent);

sealed class Installer(Api api)
{
    /// <summary>
    /// Marker names the ownership file at the install root; Product is the tag that
    /// RequireOwnedRoot requires inside it.
    /// </summary>
    internal const string Marker = ".wellera-install.json", Product = "wellera-1126";
    /// <summary>
    /// Assigned by every LoadManifest call before its ResourceArchives check, so it can hold a
    /// manifest that call then rejected.
    /// </summary>
    internal ClientManifest? Manifest { get; private set; }

    /// <summary>
    /// Reads the embedded PEM on each call and throws if the resource is not in the assembly.
    /// </summary>
    internal static string PublicKey()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelleRaLauncher.Keys.manifest-public.pem") ?? throw new InvalidOperationException("The verification key is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The order of checks matters: the size cap comes before RSA work, and the signature check
    /// comes before any JSON parsing, so unsigned bytes are never deserialized.
    /// </summary>
    internal static ClientManifest VerifyEnvelope(Envelope envelope)
    {
        var payload = Convert.FromBase64String(envelope.Payload); var signature = Convert.FromBase64String(envelope.Signature);
        // The cap is 12 MiB, 12,582,912 decoded bytes.
        if (payload.Length > 12 * 1024 * 1024) throw new InvalidOperationException("The manifest is too large.");
        using var rsa = RSA.Create(); rsa.ImportFromPem(PublicKey());
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidOperationException("The client signature is invalid. Download stopped.");
        var manifest = JsonSerializer.Deserialize<ClientManifest>(payload, Api.Json) ?? throw new InvalidOperationException("Invalid manifest.");
        // 8L * 1024³ is 8,589,934,592 bytes; the fixed archive path and executable name accept
        // only one client build.
        if (manifest.Schema != 1 || manifest.Files.Length > 40000 || manifest.Files.Length < 1 || manifest.TotalBytes <= 0 || manifest.TotalBytes > 8L * 1024 * 1024 * 1024 || manifest.Archive.Bytes < 1 || manifest.Archive.Bytes > 8L * 1024 * 1024 * 1024 || manifest.Archive.Path != "/api/download/client-1126.zip" || manifest.GameExecutable != "BFHeroes_datapatch_meshport3660_native_soldier_gate_20260716.exe") throw new InvalidOperationException("Unsupported client build.");
        if (!ClientArchiveDownload.IsDigest(manifest.Archive.Sha256)) throw new InvalidOperationException("Invalid signed client archive.");
        // Duplicates are compared case-insensitively, so "A.dll" and "a.DLL" together fail; the
        // per-file sizes must also add up exactly to TotalBytes.
        if (manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Length || manifest.Files.Sum(f => f.Bytes) != manifest.TotalBytes) throw new InvalidOperationException("Invalid file list.");
        // SafePath is called against the temp folder only to reject malformed paths early, and its
        // result is discarded; only the hash length is checked here, not its hex content.
        foreach (var f in manifest.Files) { SafePath(Path.GetTempPath(), f.Path); if (f.Bytes < 0 || f.Sha256.Length != 64) throw new InvalidOperationException("Invalid file entry."); }
        ResourceLayout.Validate(manifest);
        return manifest;
    }

    /// <summary>
    /// Rejects drive-qualified, rooted, empty-segment and dot-segment paths, e.g. "data//x", "./x",
    /// "a/../b" or "C:x". It then requires the resolved path to stay under root.
    /// </summary>
    internal static string SafePath(string root, string relative)
    {
        relative = relative.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains(':') || relative.StartsWith('/') || relative.Split('/').Any(s => s is ".." or "" or ".")) throw new InvalidOperationException("Unsafe archive path.");
        // A trailing separator is added to root so that, with root "C:\Games", the path
        // "C:\GamesX\f" cannot pass the prefix test.
        var absolute = Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!absolute.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Paths outside the client folder are not allowed.");
        return absolute;
    }

    /// <summary>
    /// Checks the file itself, then every existing directory from the path up to the drive root;
    /// levels that do not exist yet are skipped.
    /// </summary>
    internal static void NoReparse(string path)
    {
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Choose a folder without junctions or symbolic links.");
        for (var d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent)
        {
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Choose a folder without junctions or symbolic links.");
        }
    }

    internal async Task<ClientManifest> LoadManifest(CancellationToken ct)
    {
        var manifest = Manifest = VerifyEnvelope(await api.Send<Envelope>(HttpMethod.Get, "/api/manifest", null, ct));
        return manifest.ResourceArchives is { Length: > 0 } ? manifest : throw new InvalidOperationException("The archive-only client package is not available yet. Try again later.");
    }

    /// <summary>
    /// Accepts a folder with a matching marker, or an empty folder, which gets a fresh marker with
    /// archiveCompleted false. Any other non-empty folder is refused. Unparsable marker JSON makes
    /// JsonDocument.Parse throw.
    /// </summary>
    internal static void RequireOwnedRoot(string root)
    {
        NoReparse(root); Directory.CreateDirectory(root);
        var marker = Path.Combine(root, Marker); NoReparse(marker);
        if (File.Exists(marker))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(marker));
            if (!document.RootElement.TryGetProperty("product", out var product) || product.GetString() != Product) throw new InvalidOperationException("This folder does not belong to this client.");
        }
        else if (Directory.EnumerateFileSystemEntries(root).Any()) throw new InvalidOperationException("Choose an empty folder or a client installed by this launcher.");
        else File.WriteAllText(marker, JsonSerializer.Serialize(new { product = Product, archiveCompleted = false }));
    }

    /// <summary>
    /// The size test runs first so a wrong-length file is never hashed; ToHexString returns
    /// uppercase, hence the case-insensitive compare.
    /// </summary>
    static async Task<bool> Matches(string path, long bytes, string hash, CancellationToken ct)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != bytes) return false;
        await using var stream = File.OpenRead(path);
        var actual = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(actual).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }

    internal async Task Install(string root, IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        root = Path.GetFullPath(root); RequireOwnedRoot(root); Game.EnsureNotRunning(root);
        // Requires extracted size plus archive size plus 512 MiB of headroom, e.g. 3 GiB + 2 GiB
        // needs 5.5 GiB free. It is reused as the refresh callback, so a reloaded manifest is
        // checked too.
        ClientManifest CheckSpace(ClientManifest candidate)
        {
            if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < candidate.TotalBytes + candidate.Archive.Bytes + 512L * 1024 * 1024) throw new InvalidOperationException("Not enough disk space for the archive and extracted client.");
            return candidate;
        }
        var manifest = await LoadManifest(ct);
        CheckSpace(manifest);
        var cache = Path.Combine(root, ".blaze-cache"); Directory.CreateDirectory(cache); NoReparse(cache);
        var ownershipLock = Path.Combine(cache, "client-1126-v2.download.lock"); NoReparse(ownershipLock);
        // FileShare.None keeps the lock file exclusive until Install returns, so another process
        // opening it fails while download and extraction run.
        await using var archiveOwnership = new FileStream(ownershipLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        (var archive, manifest) = await ClientArchiveDownload.GetAsync(cache, manifest, async token => CheckSpace(await LoadManifest(token)), async (spec, offset, token) =>
        {
            // Download callback: a nonzero offset sends an open-ended Range of bytes=offset-,
            // asking the server for the rest of a partial file.
            using var request = api.Request(HttpMethod.Get, spec.Path);
            if (offset > 0) request.Headers.Range = new(offset, null);
            return await api.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        }, progress, ct);
        // VerifyEnvelope has already rejected duplicate paths, so ToDictionary cannot throw here.
        var expected = manifest.Files.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var zip = ZipFile.OpenRead(archive))
        {
            // An equal count, the lookup in expected and the seen set together mean each manifest
            // file occurs exactly once.
            if (zip.Entries.Count != manifest.Files.Length) throw new InvalidOperationException("Archive contents do not match the signed manifest.");
            var done = 0;
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var relative = entry.FullName.Replace('\\', '/');
                // The upper 16 bits of ExternalAttributes carry a Unix mode, and file type 0xA000
                // marks a symbolic link.
                if (!expected.TryGetValue(relative, out var spec) || entry.Length != spec.Bytes || !seen.Add(relative) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidOperationException("The archive contains an unverified file.");
                var target = SafePath(root, relative);
                var parent = Path.GetDirectoryName(target)!; NoReparse(parent); Directory.CreateDirectory(parent);
                // A unique suffix and CreateNew keep a leftover part file from being reused; the
                // finally block deletes it whenever the move did not happen.
                var temporary = target + ".blaze-part-" + Guid.NewGuid().ToString("N");
                try
                {
                    await using (var input = entry.Open())
                    await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, useAsync: true))
                        await input.CopyToAsync(output, ct);
                    if (!await Matches(temporary, spec.Bytes, spec.Sha256, ct)) throw new InvalidOperationException("Client file verification failed.");
                    // Overwrite lets the same path repair an existing install.
                    File.Move(temporary, target, overwrite: true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                // Progress maps to the 70–100 range every 100 files, e.g. 500 of 2,000 gives 70 +
                // 15000 / 2000 = 77 by integer division.
                if (++done % 100 == 0) progress.Report(new($"Extracting and verifying: {done:N0} / {expected.Count:N0}", 70 + done * 30 / expected.Count));
            }
        }
        await NativeInstall.Apply(root, manifest, progress, ct, repair: true);
        await ApplyResources(root, manifest, progress, ct);
        await RendererCompatibility.ApplyAsync(root, manifest, ct);
        ct.ThrowIfCancellationRequested();
        FirstRunAudio.Prepare(SafePath(root, ".blaze-userdata/Documents"));
        // The marker records archiveCompleted true only after every step succeeds. The archive is
        // deleted only after that, so an earlier failure leaves it in the cache.
        File.WriteAllText(Path.Combine(root, Marker), JsonSerializer.Serialize(new { product = Product, version = manifest.Version, nativeVersion = NativeInstall.Load().Version, executable = "BFHeroes.exe", archiveCompleted = true, mode = "archives-only-v2", profileSeed = "clean-v1", firstRunAudioDefaults = true }));
        File.Delete(archive);
        progress.Report(new("Client installed and verified.", 100));
    }

    /// <summary>
    /// Needs an existing marker but does not check its product tag. RendDX9.dll is verified by
    /// RendererCompatibility instead of by its manifest hash.
    /// </summary>
    internal async Task VerifyCritical(string root, CancellationToken ct)
    {
        NoReparse(root); Game.EnsureNotRunning(root);
        if (!File.Exists(Path.Combine(root, Marker))) throw new InvalidOperationException("Install the client using this launcher first.");
        var manifest = await LoadManifest(ct);
        foreach (var f in manifest.Files.Where(f => f.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && f.Path != "EasyWeb.dll"))
        {
            if (f.Path.Equals("RendDX9.dll", StringComparison.OrdinalIgnoreCase)) { await RendererCompatibility.VerifyAsync(root, f, ct); continue; }
            if (!await Matches(SafePath(root, f.Path), f.Bytes, f.Sha256, ct)) throw new InvalidOperationException("The game executable or a DLL has changed. Click Download / repair client.");
        }
        // The repair steps run again here without progress reporting.
        await NativeInstall.Apply(root, manifest, null, ct);
        await ApplyResources(root, manifest, null, ct);
        await RendererCompatibility.ApplyAsync(root, manifest, ct);
        File.WriteAllText(Path.Combine(root, Marker), JsonSerializer.Serialize(new { product = Product, version = manifest.Version, nativeVersion = NativeInstall.Load().Version, executable = "BFHeroes.exe", archiveCompleted = true, mode = "archives-only-v2", profileSeed = "clean-v1", firstRunAudioDefaults = true }));
    }

    /// <summary>
    /// Runs a chain of ResourceUpdates passes, each starting from the manifest the previous pass
    /// produced. The first pass receives the raw envelope as its candidate. The community pass runs
    /// only when a community manifest is present. It returns the final manifest, which both callers
    /// ignore.
    /// </summary>
    internal async Task<ClientManifest> ApplyResources(string root, ClientManifest manifest, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        var updater = new ResourceUpdates(api);
        var envelope = await api.Send<Envelope>(HttpMethod.Get, "/api/resources/manifest", null, ct);
        var verified = updater.Verify(envelope);
        // Superseded targets are passed to several passes only when the verified resource envelope
        // carries a community manifest.
        var superseded = verified.CommunityManifest is null ? null : CommunityArchivePolicy.Targets;
        var resources = await updater.Apply(root, manifest, progress, ct, superseded: superseded, resourceCandidate: envelope);
        var staged = await new ResourceUpdates(api, allowWeaponMods: true).Apply(root, resources.Manifest, progress, ct, superseded: superseded);
        staged = await new ResourceUpdates(api, allowGameContent: true).Apply(root, staged.Manifest, progress, ct, resources.GameContentManifest);
        staged = await new ResourceUpdates(api, allowCosmetics: true, allowWeaponCosmetics: resources.WeaponCosmeticsManifest is not null).Apply(root, staged.Manifest, progress, ct, resources.EffectiveCosmeticsManifest, superseded: superseded);
        staged = await new ResourceUpdates(api, allowAnimations: true).Apply(root, staged.Manifest, progress, ct, resources.EffectiveAnimationManifest);
        staged = await new ResourceUpdates(api, allowMoonwalkAudio: true).Apply(root, staged.Manifest, progress, ct, resources.MoonwalkAudioManifest, superseded: superseded);
        var promoted = resources.CommunityManifest is null ? staged : await new ResourceUpdates(api, allowCommunityAssets: true).Apply(root, staged.Manifest, progress, ct, resources.CommunityManifest);
        await ResourceLayout.Apply(root, promoted.Manifest, progress, ct);
        return promoted.Manifest;
    }
}
