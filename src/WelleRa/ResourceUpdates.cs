/*
 * Verifies a signed resource manifest and rewrites the client files it names so that an
 * interruption can be finished or rolled back. Apply runs Recover on any leftover journal, gets
 * the stage's envelope, and checks it with Verify and Approve. It refuses everything if a current
 * file is neither the signed result nor an accepted digest. It then extracts and checks the
 * entries, stages each new file beside its target under a nonce, journals the plans with the
 * envelope, swaps the files through Previous copies and deletes the copies and the journal.
 * Finally it records the revision and returns the client manifest with the new sizes and digests.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelleRa;

/// <summary>
/// Applies one stage of the signed resource updates to the client's files. Without an archive
/// flag the stage reads the resource manifest itself (the first stage takes every target but the
/// weapon mods, the weapon-mod stage only those); every other stage reads the signed manifest that
/// the resource manifest names, under its own policy.
/// </summary>
sealed class ResourceUpdates(Api api, bool allowWeaponMods = false, bool allowGameContent = false, bool allowCosmetics = false,
    bool allowWeaponCosmetics = false, bool allowAnimations = false, bool allowMoonwalkAudio = false, bool allowCommunityAssets = false)
{
    /// <summary>
    /// A nonce is appended to these suffixes, so Recover finds a target's staged and kept files
    /// from the journal alone.
    /// </summary>
    internal const string Journal = ".blaze-cache/resource-journal.json", Next = ".blaze-resource-next-", Previous = ".blaze-resource-prev-";
    const string WeaponMods = "mods/bfheroes/Objects/Weapons_";
    /// <summary>
    /// True for the first stage and the weapon-mod stage; the weapon flags do not change it.
    /// </summary>
    bool Main => !(allowGameContent || allowCosmetics || allowAnimations || allowMoonwalkAudio || allowCommunityAssets);
    /// <summary>
    /// The kind that the stage's signed manifest must declare; the first stage and the weapon-mod
    /// stage share the resource manifest.
    /// </summary>
    string Kind => allowGameContent ? "game-content" : allowCosmetics ? "cosmetics" : allowAnimations ? "animations"
        : allowMoonwalkAudio ? "moonwalk-audio" : allowCommunityAssets ? "community" : "resources";

    /// <summary>
    /// Checks the RSA-PSS SHA-256 signature over the raw payload against the built-in public key,
    /// then the structure. Kind and ClientBuild are matched against the stage by Apply, not here.
    /// </summary>
    internal ResourceManifest Verify(Envelope envelope)
    {
        var payload = Convert.FromBase64String(envelope.Payload);
        // The size cap applies before the signature is checked or any JSON is parsed.
        if (payload.Length > 12 * 1024 * 1024) throw new InvalidOperationException("The resource manifest is too large.");
        using var rsa = RSA.Create(); rsa.ImportFromPem(Installer.PublicKey());
        if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidOperationException("The resource signature is invalid. No resources were changed.");
        var manifest = JsonSerializer.Deserialize<ResourceManifest>(payload, Api.Json) ?? throw new InvalidOperationException("Invalid resource manifest.");
        // Target paths must be unique ignoring case.
        if (manifest.Schema != 1 || manifest.Product != Installer.Product || manifest.Kind is null || manifest.ClientBuild is null || manifest.Targets is not { Length: <= 256 } ||
            manifest.Targets.Select(t => t.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Targets.Length)
            throw new InvalidOperationException("Unsupported resource manifest.");
        // Named stage manifests are only shape-checked here; Verify checks each one's signature
        // when Apply is later given it.
        foreach (var named in new[] { manifest.GameContentManifest, manifest.CosmeticsManifest, manifest.AnimationManifest, manifest.EmoteLayoutManifest,
            manifest.MoonwalkAudioManifest, manifest.WeaponCosmeticsManifest, manifest.CommunityManifest })
            if (named is not null) Check(named, 16L * 1024 * 1024);
        foreach (var t in manifest.Targets)
        {
            // The returned path is discarded; only SafePath's checks on the relative path matter
            // here.
            Installer.SafePath(Path.GetTempPath(), t.Path);
            // A target is an archive under mods/bfheroes/ or the community string table, which is
            // replaced whole by its single entry.
            if (!t.Path.StartsWith("mods/bfheroes/", StringComparison.Ordinal) || !(t.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || t.Path == CommunityArchivePolicy.Localization) ||
                t.Bytes is < 1 or > 8L * 1024 * 1024 * 1024 || !NativeInstall.Valid(t.Sha256) || t.AcceptedSha256 is not { Length: > 0 and <= 20 } || !t.AcceptedSha256.All(NativeInstall.Valid) ||
                t.Entries is null || t.Remove is null || t.Entries.Length + t.Remove.Length > 40_000 ||
                t.Entries.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != t.Entries.Length ||
                t.Entries.Any(e => e.Bytes is < 0 or > 256 * 1024 * 1024 || !NativeInstall.Valid(e.Sha256)) ||
                (t.Path == CommunityArchivePolicy.Localization && (t.Entries.Length != 1 || t.Remove.Length != 0)))
                throw new InvalidOperationException("Invalid resource target.");
            foreach (var name in t.Entries.Select(e => e.Path).Concat(t.Remove)) Installer.SafePath(Path.GetTempPath(), name);
            // A target with no entries only removes names, so it needs no payload archive.
            if (t.Entries.Length > 0) Check(t.Archive, 4L * 1024 * 1024 * 1024);
        }
        return manifest;
    }

    static void Check(ArchiveInfo? info, long limit)
    {
        // A null info or a null path fails. The size runs from 1 byte to the caller's limit.
        if (info?.Path is null || !info.Path.StartsWith("/api/resources/", StringComparison.Ordinal) || info.Bytes < 1 || info.Bytes > limit || !NativeInstall.Valid(info.Sha256))
            throw new InvalidOperationException("Invalid signed resource archive.");
    }

    internal async Task<ResourceResult> Apply(string root, ClientManifest manifest, IProgress<ProgressInfo>? progress, CancellationToken ct,
        ArchiveInfo? archive = null, IReadOnlySet<string>? superseded = null, Envelope? resourceCandidate = null)
    {
        root = Path.GetFullPath(root); Installer.RequireOwnedRoot(root);
        var cache = Installer.SafePath(root, ".blaze-cache"); Installer.NoReparse(cache); Directory.CreateDirectory(cache);
        // An update interrupted after its journal was written is finished or rolled back first.
        await Recover(root, ct);
        Envelope envelope;
        // A non-main stage without a named manifest returns the client manifest unchanged with
        // revision 0. The fetched stage manifest file is deleted even when parsing fails.
        if (archive is not null)
        {
            Check(archive, 16L * 1024 * 1024);
            var path = await Fetch(archive, cache, ct);
            try { envelope = JsonSerializer.Deserialize<Envelope>(await File.ReadAllBytesAsync(path, ct), Api.Json) ?? throw new InvalidOperationException("Invalid resource manifest."); }
            finally { File.Delete(path); }
        }
        else if (Main) envelope = resourceCandidate ?? await api.Send<Envelope>(HttpMethod.Get, "/api/resources/manifest", null, ct);
        else return new(manifest, 0);
        var resources = Verify(envelope);
        // A validly signed envelope for another stage or client build is still refused.
        if (resources.Kind != Kind || resources.ClientBuild != manifest.Version) throw new InvalidOperationException("The signed resource update does not belong to this client build.");
        Approve(resources.Targets);
        // Ordinal keys mean a target must name a client file with exactly the same case.
        var files = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Targets already in their signed state are kept here too, so the returned manifest
        // reflects all of them.
        var results = new Dictionary<string, ResourceTarget>(StringComparer.Ordinal);
        var pending = new List<(ResourceTarget Target, string File, string OldHash)>();
        // Every target is checked before anything is staged, so a refusal leaves all files as they
        // were. Superseded targets are left to the community stage.
        foreach (var t in resources.Targets.Where(t => superseded?.Contains(t.Path) != true && (!Main || t.Path.StartsWith(WeaponMods, StringComparison.Ordinal) == allowWeaponMods)))
        {
            if (!files.ContainsKey(t.Path)) throw new InvalidOperationException("A resource update names a file that is not part of the client.");
            var file = Installer.SafePath(root, t.Path);
            results[t.Path] = t;
            // A file that already matches needs no staging, so reapplying an update changes no
            // files.
            if (await NativeInstall.Matches(file, Result(t), ct)) continue;
            var present = await Hash(file, ct);
            // present is the uppercase hex digest that the journal stores as OldHash.
            if (present is null || !t.AcceptedSha256.Contains(present, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{Path.GetFileName(t.Path)} has changed, so the resource update left every file as it was. Click Download / repair client.");
            pending.Add((t, file, present));
        }
        var plans = new List<(ResourcePlan Plan, string File)>();
        // Payloads are shared by archive digest, so one archive is fetched once for several
        // targets.
        var payloads = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var journaled = false;
        try
        {
            foreach (var (t, file, old) in pending)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new($"Updating game resources: {Path.GetFileName(t.Path)}", 96));
                var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                if (t.Entries.Length > 0)
                {
                    if (!payloads.TryGetValue(t.Archive.Sha256, out var payload)) payloads[t.Archive.Sha256] = payload = await Fetch(t.Archive, cache, ct);
                    using var zip = ZipFile.OpenRead(payload);
                    foreach (var e in t.Entries)
                    {
                        // Each entry is taken by its signed name and checked by size and digest
                        // before it is written anywhere.
                        var entry = zip.GetEntry(e.Path);
                        if (entry is null || entry.Length != e.Bytes) throw new InvalidOperationException("The resource archive does not match its signed list.");
                        // The length is capped at 256 MiB by Verify. ReadExactlyAsync throws if
                        // the entry yields fewer bytes.
                        var bytes = new byte[e.Bytes];
                        await using (var input = entry.Open()) await input.ReadExactlyAsync(bytes, ct);
                        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(e.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The resource archive does not match its signed list.");
                        if (allowCosmetics) CosmeticArchivePolicy.ValidateData(t.Path, e.Path, bytes, allowWeaponCosmetics);
                        entries[e.Path] = bytes;
                    }
                }
                // The 32-hex-digit form is what Recover accepts.
                var nonce = Guid.NewGuid().ToString("N");
                plans.Add((new(t.Path, nonce, old), file));
                // The string table is written from its single entry. Other targets are rebuilt
                // from the current file, the entries and the Remove list.
                if (t.Path == CommunityArchivePolicy.Localization) await File.WriteAllBytesAsync(file + Next + nonce, entries.Values.Single(), ct);
                else ResourceArchivePatch.Rewrite(file, file + Next + nonce, entries, t.Remove, t.ZipTimestamp, ct);
                // A staged file with the wrong size or digest is caught before any journal exists.
                if (!await NativeInstall.Matches(file + Next + nonce, Result(t), ct))
                    throw new InvalidOperationException($"The update of {Path.GetFileName(t.Path)} did not give its signed result. No resources were changed.");
            }
            if (plans.Count > 0)
            {
                // The plans are journaled with their envelope before any file moves; each old file
                // is kept beside its target until every replacement is in place.
                var journal = Installer.SafePath(root, Journal);
                // Writing under a unique name and then moving it means the journal name only ever
                // holds a complete write.
                var temporary = journal + ".blaze-part-" + Guid.NewGuid().ToString("N");
                await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(new ResourceJournal(envelope, plans.Select(p => p.Plan).ToArray()), Api.Json), ct);
                File.Move(temporary, journal, overwrite: true);
                journaled = true;
                // If the game is running, the journal and the staged files stay for the next
                // Recover to finish.
                Game.EnsureNotRunning(root);
                // If this stops midway, each file is either in place, staged, or kept under its
                // Previous name.
                foreach (var (plan, file) in plans) { File.Move(file, file + Previous + plan.Nonce); File.Move(file + Next + plan.Nonce, file); }
                // Old copies go only after every replacement is in place, and the journal goes
                // last.
                foreach (var (plan, file) in plans) File.Delete(file + Previous + plan.Nonce);
                File.Delete(journal);
            }
        }
        finally
        {
            foreach (var payload in payloads.Values) File.Delete(payload);
            // Unjournaled staged files have no record, so they are removed here.
            if (!journaled) foreach (var (plan, file) in plans) if (File.Exists(file + Next + plan.Nonce)) File.Delete(file + Next + plan.Nonce);
        }
        // Written even when no file changed, keyed by stage, with the digest of the verified
        // payload bytes.
        var state = Installer.SafePath(root, $".blaze-cache/resource-state-{Kind}{(allowWeaponMods ? "-weapon-mods" : "")}.json");
        File.WriteAllBytes(state, JsonSerializer.SerializeToUtf8Bytes(new ResourceState(resources.Product, resources.Revision,
            Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(envelope.Payload)))), Api.Json));
        // Later stages and ResourceLayout verify the archives against the updated entries.
        var updated = manifest.Files.Select(f => results.TryGetValue(f.Path, out var t) ? f with { Bytes = t.Bytes, Sha256 = t.Sha256 } : f).ToArray();
        // The revision and the named stage manifests from the verified payload let the caller run
        // later stages.
        return new(manifest with { Files = updated, TotalBytes = updated.Sum(f => f.Bytes) }, resources.Revision, resources.GameContentManifest, resources.CosmeticsManifest,
            resources.AnimationManifest, resources.EmoteLayoutManifest, resources.MoonwalkAudioManifest, resources.WeaponCosmeticsManifest, resources.CommunityManifest);
    }

    /// <summary>
    /// The flags choose what the stage may touch: each archive stage's targets must pass its policy
    /// as a whole, while weapon mods and game content follow the general rules of Verify.
    /// </summary>
    void Approve(ResourceTarget[] targets)
    {
        // Stages with none of these flags pass here. The cosmetics stage needs every target and
        // entry allowed plus the template dependencies.
        var approved = allowAnimations ? AnimationArchivePolicy.IsComplete(targets) && targets.All(t => t.Entries.All(AnimationArchivePolicy.IsEntry))
            : allowMoonwalkAudio ? MoonwalkAudioPolicy.IsComplete(targets) && targets.All(t => t.Entries.All(MoonwalkAudioPolicy.IsEntry))
            : allowCommunityAssets ? CommunityArchivePolicy.IsComplete(targets)
            : !allowCosmetics || (targets.All(t => CosmeticArchivePolicy.IsTarget(t.Path) && t.Entries.All(e => CosmeticArchivePolicy.IsEntry(t.Path, e, allowWeaponCosmetics)))
                && CosmeticArchivePolicy.HasDependencies(targets));
        if (!approved) throw new InvalidOperationException("The signed resource update is not approved for this launcher. No resources were changed.");
    }

    /// <summary>
    /// Finishes the journaled replacements when every target has its signed result in place or
    /// staged beside it; otherwise puts every target back to its old content.
    /// </summary>
    internal async Task Recover(string root, CancellationToken ct)
    {
        var journal = Installer.SafePath(root, Journal); Installer.NoReparse(journal);
        if (!File.Exists(journal)) return;
        var record = JsonSerializer.Deserialize<ResourceJournal>(await File.ReadAllBytesAsync(journal, ct), Api.Json) ?? throw new InvalidOperationException("Invalid resource journal.");
        // Plan paths are looked up only among the re-verified targets.
        var targets = Verify(record.Envelope).Targets.ToDictionary(t => t.Path, StringComparer.Ordinal);
        // Only signed targets and 32-digit nonces are accepted, so the journal cannot name any
        // other file.
        var steps = record.Plans.Select(p => targets.TryGetValue(p.Path, out var t) && p.Nonce is { Length: 32 } && p.Nonce.All(char.IsAsciiHexDigit)
            ? (Plan: p, Target: t, File: Installer.SafePath(root, p.Path)) : throw new InvalidOperationException("Invalid resource journal.")).ToArray();
        var forward = true;
        // If one target is neither in place nor staged, every target rolls back. For example, with
        // the first replaced and the second's staged file gone, both return to OldHash.
        foreach (var (plan, target, file) in steps) forward &= await NativeInstall.Matches(file, Result(target), ct) || await NativeInstall.Matches(file + Next + plan.Nonce, Result(target), ct);
        Game.EnsureNotRunning(root);
        foreach (var (plan, target, file) in steps)
        {
            // Going forward, files already in place stay and the others take their staged file.
            if (forward) { if (!await NativeInstall.Matches(file, Result(target), ct)) File.Move(file + Next + plan.Nonce, file, overwrite: true); }
            else if (!string.Equals(await Hash(file, ct), plan.OldHash, StringComparison.OrdinalIgnoreCase))
            {
                // A file already at OldHash stays. Otherwise its kept copy must hash to OldHash,
                // or recovery stops with the journal kept.
                if (!string.Equals(await Hash(file + Previous + plan.Nonce, ct), plan.OldHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("An interrupted resource update could not be rolled back. Click Download / repair client.");
                File.Move(file + Previous + plan.Nonce, file, overwrite: true);
            }
            // Leftover staged and kept copies are deleted whichever way the target went.
            foreach (var left in new[] { file + Next + plan.Nonce, file + Previous + plan.Nonce }) if (File.Exists(left)) File.Delete(left);
        }
        // Deleting the journal last means a failure midway repeats Recover on the next call.
        File.Delete(journal);
    }

    static FileInfoEntry Result(ResourceTarget target) => new(target.Path, target.Bytes, target.Sha256);

    /// <summary>
    /// Returns the uppercase hex SHA-256, or null for a missing file.
    /// </summary>
    static async Task<string?> Hash(string path, CancellationToken ct)
    {
        Installer.NoReparse(path);
        if (!File.Exists(path)) return null;
        await using var input = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
    }

    /// <summary>
    /// Downloads a signed file under /api/resources/ into the cache and keeps it only when its
    /// size and SHA-256 match.
    /// </summary>
    async Task<string> Fetch(ArchiveInfo info, string cache, CancellationToken ct)
    {
        // The digest and a fresh GUID give each download its own file, and CreateNew refuses an
        // existing one.
        var path = Path.Combine(cache, "resource-" + info.Sha256.ToLowerInvariant() + ".blaze-part-" + Guid.NewGuid().ToString("N"));
        // Any failure, including cancellation, deletes the partial file before rethrowing.
        try
        {
            using var request = api.Request(HttpMethod.Get, info.Path);
            // Headers-only completion lets the body stream to disk rather than being buffered.
            using var response = await api.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, useAsync: true))
                await input.CopyToAsync(output, ct);
            if (!await NativeInstall.Matches(path, new(info.Path, info.Bytes, info.Sha256), ct)) throw new InvalidOperationException("A resource download failed verification. No resources were changed.");
            return path;
        }
        catch { if (File.Exists(path)) File.Delete(path); throw; }
    }
}
