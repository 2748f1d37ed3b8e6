// Stands in for the Gunmen release server's data: two game versions, made at start, with their
// manifests and the xdelta3 patches from the first to the second, and the launcher packages.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalviTec.Core;

namespace GunmenServer;

public sealed class GameReleases
{
    public const string Platform = "linux64";
    public static readonly string[] Versions = ["1.0.0", "1.1.0"];

    private readonly Dictionary<string, GameManifest> _manifests = [];

    public string Root { get; }

    private GameReleases(string root) => Root = root;

    public GameManifest Manifest(string version) => _manifests[version];

    /// <summary>The folder that holds a version's files, as served under {channel}/linux64/.</summary>
    public string VersionDirectory(string version) => Path.Combine(Root, version, Platform);

    /// <summary>
    /// Writes both versions under root: the second changes part of the large asset, the launch
    /// file and the boot config, and adds a file, so the changed files arrive by delta.
    /// </summary>
    public static async Task<GameReleases> CreateAsync(string root, int assetMebibytes)
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
        var releases = new GameReleases(root);
        var template = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "GunmenProject.sh"));
        var asset = new byte[assetMebibytes * 1024 * 1024];
        new Random(7).NextBytes(asset);
        for (var index = 0; index < Versions.Length; index++)
        {
            var version = Versions[index];
            var files = new Dictionary<string, byte[]>
            {
                ["GunmenProject"] = Encoding.UTF8.GetBytes(template.Replace("@VERSION@", version)),
                ["GunmenProject_Data/boot.config"] = Encoding.UTF8.GetBytes($"gunmen-version={version}\nplatform={Platform}\n"),
                ["GunmenProject_Data/level0.assets"] = asset,
            };
            if (index > 0)
            {
                // A quarter MiB in the middle of the asset changes, and a new level appears.
                var changed = (byte[])asset.Clone();
                new Random(11).NextBytes(changed.AsSpan(changed.Length / 2, Math.Min(256 * 1024, changed.Length / 2)));
                files["GunmenProject_Data/level0.assets"] = changed;
                var level = new byte[1024 * 1024];
                new Random(13).NextBytes(level);
                files["GunmenProject_Data/level1.assets"] = level;
            }
            var manifest = new GameManifest
            {
                Version = version, Platform = Platform, DownloadDirectory = Platform, Launch = "GunmenProject",
            };
            foreach (var (path, content) in files)
            {
                var local = SafePaths.ResolveUnderRoot(releases.VersionDirectory(version), path);
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                await File.WriteAllBytesAsync(local, content);
                manifest.Files.Add(new ManifestFile
                {
                    Path = path, Size = content.Length, Hash = Convert.ToHexStringLower(SHA256.HashData(content)),
                    Executable = path == manifest.Launch,
                });
            }
            if (index > 0)
                await releases.AddDeltasAsync(manifest, releases.Manifest(Versions[index - 1]));
            releases._manifests[version] = manifest;
        }
        return releases;
    }

    /// <summary>Runs `xdelta3 -e -s old new patch` for each file the previous version has in another form.</summary>
    private async Task AddDeltasAsync(GameManifest manifest, GameManifest previous)
    {
        foreach (var file in manifest.Files)
        {
            if (previous.Files.FirstOrDefault(old => old.Path == file.Path) is not { } old || old.Hash == file.Hash)
                continue;
            var relative = $"deltas/{previous.Version}/{file.Path}.vcdiff";
            var patch = SafePaths.ResolveUnderRoot(VersionDirectory(manifest.Version), relative);
            Directory.CreateDirectory(Path.GetDirectoryName(patch)!);
            var start = new ProcessStartInfo("xdelta3") { UseShellExecute = false };
            foreach (var argument in new[] { "-e", "-f", "-s",
                         SafePaths.ResolveUnderRoot(VersionDirectory(previous.Version), file.Path),
                         SafePaths.ResolveUnderRoot(VersionDirectory(manifest.Version), file.Path), patch })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidOperationException("xdelta3 failed for " + file.Path);
            file.Deltas.Add(new GameFileDelta
            {
                BaseHash = old.Hash, TargetHash = file.Hash, RelativePath = relative, Size = new FileInfo(patch).Length,
            });
        }
    }
}
