/*
 * Checks and installs a signed set of native client files that ship as embedded resources in the
 * launcher assembly. Load reads the embedded envelope, and Verify checks its RSA-PSS signature
 * before any manifest field is trusted. VerifyEmbeddedPackage and Apply then check the embedded
 * zip and each entry against the manifest's sizes and SHA-256 hashes. Apply also requires the
 * client baseline to match, refuses to overwrite unrecognised files unless repair is set, stages
 * changed files under temporary names, moves them into place, re-hashes everything and retires the
 * legacy executable. Matches is the size-then-hash test behind every file comparison.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviTec.Core;

namespace WelleRa;

internal static class NativeInstall
{
    internal const string GameName = "BFHeroes.exe";
    internal const string EasyWebName = "EasyWeb.dll";
    internal const string LegacyGameName = "BFHeroes_datapatch_meshport3660_native_soldier_gate_20260716.exe";
    internal const string ExpectedOverlayVersion = "0.3.20";
    private const string ResourcePrefix = "WelleRaLauncher.Native.";

    /// <summary>
    /// Resource names are the prefix plus the given name; a missing resource throws instead of
    /// returning null.
    /// </summary>
    private static Stream Resource(string name) =>
        (System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + name) ??
            throw new InvalidOperationException("The native connection update is missing. Download the current launcher."));

    /// <summary>
    /// The size cap runs before any RSA or JSON work, and the signature covers the decoded payload
    /// bytes, so no manifest field is read until the signature verifies. Malformed base64 in either
    /// field throws from Convert.
    /// </summary>
    internal static NativeManifest Verify(Envelope envelope)
    {
        var payload = Convert.FromBase64String(envelope.Payload);
        if (payload.Length > 32768) throw new InvalidOperationException("Invalid native update metadata.");
        using var key = RSA.Create();
        key.ImportFromPem(Installer.PublicKey());
        if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidOperationException("The native update signature is invalid.");
        var manifest = JsonSerializer.Deserialize<NativeManifest>(payload, Api.Json) ?? throw new InvalidOperationException("Invalid native update.");
        // Only schema 1, this product, the expected overlay version and the one embedded archive
        // path are accepted, with an archive of 1 byte to 16 MiB.
        if (manifest.Schema != 1 || manifest.Product != "wellera-1126" || manifest.Version != ExpectedOverlayVersion ||
            !Valid(manifest.BaseGameSha256) || !Valid(manifest.BaseEasyWebSha256) || manifest.Archive.Path != "embedded:transport-1126-v1.zip" ||
            manifest.Archive.Bytes is < 1 or > 16 * 1024 * 1024 || !Valid(manifest.Archive.Sha256) || manifest.Files.Length != 4)
            throw new InvalidOperationException("Unsupported native update.");
        // The ordinal set must equal exactly these four names. A fifth entry repeating a name
        // would still pass SetEquals, so the Length check above is what rejects it.
        var paths = manifest.Files.Select(x => x.Path).ToHashSet(StringComparer.Ordinal);
        if (!paths.SetEquals([GameName, "BlazeN.dll", "BlazeProfile.exe", EasyWebName]) ||
            manifest.Files.Any(x => x.Bytes is <= 0 or > 24 * 1024 * 1024 || !Valid(x.Sha256)))
            throw new InvalidOperationException("Invalid native update file list.");
        // Previous-release entries must number 1 to 20 and use only the four current names or the
        // legacy name. Each needs a valid size and hash, and no path and hash pair may repeat.
        if (manifest.PreviousFiles is not { Length: > 0 and <= 20 } || manifest.PreviousFiles.Any(x => x.Path != LegacyGameName && x.Path != GameName && x.Path != "BlazeN.dll" && x.Path != "BlazeProfile.exe" && x.Path != EasyWebName) ||
            manifest.PreviousFiles.Any(x => x.Bytes is <= 0 or > 24 * 1024 * 1024 || !Valid(x.Sha256)) ||
            manifest.PreviousFiles.Select(x => (x.Path, x.Sha256)).Distinct().Count() != manifest.PreviousFiles.Length)
            throw new InvalidOperationException("Invalid previous native release metadata.");
        return manifest;
    }

    internal static NativeManifest Load()
    {
        using var metadata = Resource("manifest.json");
        // Oversized metadata is rejected before it is deserialized.
        if (metadata.Length > 64 * 1024) throw new InvalidOperationException("Native metadata is too large.");
        return Verify(JsonSerializer.Deserialize<Envelope>(metadata, Api.Json) ?? throw new InvalidOperationException("Invalid native metadata."));
    }

    internal static string VerifyEmbeddedPackage()
    {
        var manifest = Load();
        using var package = Resource("transport-1126-v1.zip");
        // The whole-archive length and hash are checked first. Hashing leaves the stream at its
        // end, so Position is reset before the zip is opened.
        if (package.Length != manifest.Archive.Bytes || !Convert.ToHexString(SHA256.HashData(package))
            .Equals(manifest.Archive.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The embedded native update is corrupt.");
        package.Position = 0;
        using var zip = new ZipArchive(package, ZipArchiveMode.Read);
        // Each entry must remove its own name from this map. A repeated name therefore fails on
        // its second occurrence, and with the count check every listed file must appear exactly
        // once.
        var expected = manifest.Files.ToDictionary(x => x.Path, StringComparer.Ordinal);
        if (zip.Entries.Count != expected.Count) throw new InvalidOperationException("Unexpected native update contents.");
        foreach (var entry in zip.Entries)
        {
            // Entries whose upper external-attribute bits carry the 0xA000 file-type value are
            // rejected, as are sizes that differ from the manifest.
            if (!expected.Remove(entry.FullName, out var spec) || entry.Length != spec.Bytes || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidOperationException("Unverified native update file.");
            using var input = entry.Open();
            if (!Convert.ToHexString(SHA256.HashData(input)).Equals(spec.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Native update file verification failed.");
        }
        return manifest.Version;
    }

    /// <summary>
    /// The existence and length test runs first, so a wrong-sized file is rejected without hashing.
    /// The comparison ignores case because Convert.ToHexString produces upper-case hex.
    /// </summary>
    internal static async Task<bool> Matches(string path, FileInfoEntry spec, CancellationToken ct)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != spec.Bytes) return false;
        Installer.NoReparse(path);
        await using FileStream input = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
        return hash.Equals(spec.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task Apply(string root, ClientManifest baseManifest, IProgress<ProgressInfo> progress, CancellationToken ct, bool repair = false)
    {
        Installer.RequireOwnedRoot(root);
        var manifest = Load();
        // Single throws if the client manifest lacks either entry or lists it more than once.
        var oldBaseline = baseManifest.Files.Single(x => x.Path == LegacyGameName);
        var easyWeb = baseManifest.Files.Single(x => x.Path == EasyWebName);
        if (oldBaseline.Sha256 != manifest.BaseGameSha256 || !easyWeb.Sha256.Equals(manifest.BaseEasyWebSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This client baseline does not support the native connection update.");
        var oldPath = Installer.SafePath(root, LegacyGameName);
        Installer.NoReparse(oldPath);
        // The legacy executable counts as recognised if it matches any previous release listed
        // under its name or the client manifest's baseline entry.
        var oldSpecs = manifest.PreviousFiles
            .Where(x => x.Path == LegacyGameName)
            .Append(oldBaseline)
            .ToArray();
        var oldPresent = File.Exists(oldPath);
        var oldRecognized = false;
        if (oldPresent) foreach (var spec in oldSpecs) oldRecognized |= await Matches(oldPath, spec, ct);
        // An unrecognised legacy executable is left untouched, and the install stops before
        // anything is written.
        if (oldPresent && !oldRecognized) throw new InvalidOperationException("The old game executable is unrecognized and was preserved. Close the game and use Download / repair client.");

        foreach (var spec in manifest.Files) Installer.NoReparse(Installer.SafePath(root, spec.Path));
        var initiallyCurrent = new HashSet<string>(StringComparer.Ordinal);
        foreach (var spec in manifest.Files)
            if (await Matches(Installer.SafePath(root, spec.Path), spec, ct)) initiallyCurrent.Add(spec.Path);
        // When all four files already match, nothing is extracted and only the legacy cleanup
        // runs.
        if (initiallyCurrent.Count == manifest.Files.Length)
        {
            if (oldPresent) VerifiedCleanup.Retire(root, LegacyGameName, oldSpecs);
            return;
        }
        if (!repair)
        {
            foreach (var spec in manifest.Files)
            {
                var path = Installer.SafePath(root, spec.Path);
                // Outside repair mode, each file that is not already current must match a known
                // earlier version. Missing files are skipped, except the new game executable when
                // no legacy executable exists; then every Matches call returns false and the
                // install throws.
                if ((!File.Exists(path) && (spec.Path != GameName || oldPresent)) || initiallyCurrent.Contains(spec.Path))
                    continue;
                var matched = false;
                foreach (var candidate in manifest.PreviousFiles.Where(x => x.Path == spec.Path)) matched |= await Matches(path, candidate, ct);
                // The new game executable may still hold the legacy baseline content, and EasyWeb
                // may still be the client manifest's version.
                if (!matched && spec.Path == GameName) matched |= await Matches(path, oldBaseline, ct);
                if (!matched && spec.Path == EasyWebName) matched |= await Matches(path, easyWeb, ct);
                if (!matched) throw new InvalidOperationException("A native client file has changed. Close the game and click Download / repair client.");
            }
        }
        // At least 128 MiB must be free on the root's drive before extraction starts.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        if (drive.AvailableFreeSpace < 128L * 1024 * 1024) throw new InvalidOperationException("Not enough disk space for the native connection update.");
        progress?.Report(new ProgressInfo("Installing the signed native connection update…", 95));
        using var resource = Resource("transport-1126-v1.zip");
        if (resource.Length != manifest.Archive.Bytes || !Convert.ToHexString(await SHA256.HashDataAsync(resource, ct))
            .Equals(manifest.Archive.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The embedded native update is corrupt.");
        resource.Position = 0;
        using var zip = new ZipArchive(resource, ZipArchiveMode.Read);
        var expected = manifest.Files.ToDictionary(x => x.Path, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // This count check and the seen set below together require each manifest file to appear
        // exactly once.
        if (zip.Entries.Count != manifest.Files.Length) throw new InvalidOperationException("Unexpected native update contents.");
        var stagedPaths = new List<(string Temp, string Final)>();
        try
        {
            foreach (var entry in zip.Entries)
            {
                if (!expected.TryGetValue(entry.FullName, out var spec) || entry.Length != spec.Bytes || !seen.Add(entry.FullName) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                    throw new InvalidOperationException("Unverified native update file.");
                // Files that were already current are not restaged, so stagedPaths holds only
                // files that change.
                if (initiallyCurrent.Contains(spec.Path)) continue;
                var destination = Installer.SafePath(root, spec.Path);
                // The temporary file sits beside its target with a random suffix. CreateNew fails
                // rather than overwrite an existing file.
                var temporary = destination + ".blaze-part-" + Guid.NewGuid().ToString("N");
                stagedPaths.Add((temporary, destination));
                await using var input = entry.Open();
                await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
                {
                    var buffer = new byte[128 * 1024];
                    long total = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        total += read;
                        // The running total stops a stream longer than the declared size before
                        // the excess is written. A shorter stream is caught by the Matches check
                        // after the copy.
                        if (total > spec.Bytes) throw new InvalidOperationException("Native update size mismatch.");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    }
                }
                if (!await Matches(temporary, spec, ct)) throw new InvalidOperationException("Native update file verification failed.");
            }

            // False sorts before true, so non-.exe files are moved first and executables last. The
            // stable sort keeps staging order within each group.
            foreach (var staged in stagedPaths.OrderBy(x => x.Final.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
                File.Move(staged.Temp, staged.Final, true);
            // All four final files are re-hashed, including the ones that were never restaged.
            foreach (var spec in manifest.Files)
                if (!await Matches(Installer.SafePath(root, spec.Path), spec, ct))
                    throw new InvalidOperationException("Native update final verification failed.");
            if (oldPresent) VerifiedCleanup.Retire(root, LegacyGameName, oldSpecs);
        }
        finally
        {
            // After successful moves the temporary paths no longer exist. On failure, leftover
            // staged files are deleted, while files already moved stay in place.
            foreach (var staged in stagedPaths) if (File.Exists(staged.Temp)) File.Delete(staged.Temp);
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits of either case, the length of a SHA-256 hex string; null fails
    /// the pattern.
    /// </summary>
    internal static bool Valid(string? h) => h is { Length: 64 } && h.All(Uri.IsHexDigit);
}
