// Stands in for the launcher releases on the Gunmen release server: a newer launcher's archives,
// made at start from a folder the run names (e.g. the built program), its manifest and the signed
// catalogue, signed with the project's private key in stubs/keys.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ZalviTec.Core;

namespace GunmenServer;

public sealed class LauncherPackages
{
    private readonly Dictionary<string, LauncherManifest> _manifests = [];

    public string Root { get; }
    public string Version { get; }

    /// <summary>The signed catalogue: {"payload": base64 of the release JSON, "signature": base64 RSA-PSS SHA-256}.</summary>
    public byte[] Catalogue { get; private set; } = [];

    private LauncherPackages(string root, string version) => (Root, Version) = (root, version);

    public LauncherManifest Manifest(string platform) => _manifests[platform];

    /// <summary>The archive for a path such as 1.2.0/launcher-1.2.0-linux64.zip, or null.</summary>
    public string? ArchivePath(string relative) =>
        _manifests.Values.FirstOrDefault(manifest => manifest.Archive == relative) is { } manifest
            ? SafePaths.ResolveUnderRoot(Root, manifest.Archive) : null;

    public static LauncherPackages Create(string root, string version, string source, string privateKeyPath)
    {
        var packages = new LauncherPackages(root, version);
        foreach (var (platform, archive, executable) in new[]
                 {
                     ("linux64", $"launcher-{version}-linux64.zip", "ZalviTec.AvaloniaMockup"),
                     ("win64", $"ZalviTec-{version}-win64.zip", "ZalviTec.exe"),
                 })
        {
            var relative = version + "/" + archive;
            var path = SafePaths.ResolveUnderRoot(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (File.Exists(path)) File.Delete(path);
            ZipFile.CreateFromDirectory(source, path);
            packages._manifests[platform] = new LauncherManifest
            {
                Version = version, Archive = relative, Executable = executable,
                Size = new FileInfo(path).Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))),
            };
        }
        var options = LauncherSettingsStore.SerializerOptions;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1, product = "gunmen-blazemen-launcher", version, platforms = packages._manifests,
        }, options);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(privateKeyPath));
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        packages.Catalogue = JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature),
        }, options);
        return packages;
    }
}
