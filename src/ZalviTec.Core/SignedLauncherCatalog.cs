/*
 * Verifies a signed launcher catalogue and returns the package manifest for one platform. The JSON
 * envelope holds a base64 payload and signature. The signature is checked with the PEM public key
 * before the payload is read as release metadata. The release and both of its packages are then
 * validated. Any failed check throws InvalidDataException, and malformed base64 or JSON throws
 * from the parser instead.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalviTec.Core;

internal static class SignedLauncherCatalog
{
    internal static LauncherManifest Verify(byte[] envelope, string publicKey, string platform)
    {
        var options = LauncherSettingsStore.SerializerOptions;
        var signed = JsonSerializer.Deserialize<Envelope>(envelope, options);
        if (signed?.Payload is null || signed.Signature is null) throw new InvalidDataException("Invalid signed launcher catalogue.");
        var payload = Convert.FromBase64String(signed.Payload);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey.AsSpan());
        // The signature covers the raw decoded payload bytes, so release fields are only trusted
        // after this check passes.
        if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("Launcher catalogue signature is invalid.");
        var release = JsonSerializer.Deserialize<Release>(payload, options);
        if (release is not { Schema: 1, Product: "gunmen-blazemen-launcher" } || !Version.TryParse(release.Version, out var parsed) || parsed.Build < 0 || parsed.Revision >= 0 || release.Version != parsed.ToString() || release.Platforms?.Count != 2) throw new InvalidDataException("Invalid launcher release metadata.");
        CheckPackage(release, "win64", $"ZalviTec-{parsed}-win64.zip", "ZalviTec.exe");
        CheckPackage(release, "linux64", $"launcher-{parsed}-linux64.zip", "ZalviTec.AvaloniaMockup");
        // Both keys were checked above and the count is two, so only win64 or linux64 returns a
        // manifest.
        return release.Platforms.TryGetValue(platform, out var manifest) ? manifest : throw new InvalidDataException("Launcher platform is unsupported.");
    }

    /// <summary>
    /// Sha256 must be exactly 64 hex characters, the hex length of a SHA-256 digest.
    /// </summary>
    private static void CheckPackage(Release release, string platform, string archive, string executable)
    {
        // The archive path is the version folder plus the file name, such as
        // 1.4.2/ZalviTec-1.4.2-win64.zip, and the size is capped at 512 MiB.
        if (!release.Platforms.TryGetValue(platform, out var package) || package is null || package.Version != release.Version || package.Archive != release.Version + "/" + archive || package.Executable != executable || package.Size is <= 0 or > 512 * 1024 * 1024 || package.Sha256 is not { Length: 64 } || !package.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid launcher package metadata.");
    }

    private sealed record Envelope(string Payload, string Signature);
    private sealed record Release(int Schema, string Product, string Version, Dictionary<string, LauncherManifest> Platforms);
}
