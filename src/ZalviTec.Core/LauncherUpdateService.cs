using System.IO.Compression;
using System.Reflection;
using System.Text.Json;

namespace ZalviTec.Core;

/// <summary>
/// Stages a newer launcher of a managed installation into versions/{version} under the root and
/// records it in pending.json, which the bootstrapper starts next; current.json names the
/// launcher it starts now.
/// </summary>
public sealed class LauncherUpdateService
{
    public const string CurrentFileName = "current.json";
    public const string PendingFileName = "pending.json";
    public const string VersionsDirectory = "versions";
    /// <summary>
    /// The signed catalogue sits in the channel folder of the releases; its archive paths, such as
    /// 1.4.2/launcher-1.4.2-linux64.zip, are relative to the releases base.
    /// </summary>
    public const string CatalogFileName = "launcher-catalog.json";

    private readonly LauncherApiClient _apiClient;

    public LauncherUpdateService(LauncherApiClient apiClient) => _apiClient = apiClient;

    /// <summary>
    /// The running launcher's version in three parts, such as 1.1.3, from the program's assembly.
    /// </summary>
    public static string CurrentVersion { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The custom profile's launcher manifest; its archive path is relative to the channel folder
    /// that holds the manifest. True when a newer launcher was staged.
    /// </summary>
    public async Task<bool> DownloadAndActivateIfAvailableAsync(
        LauncherSettings activeSettings,
        string token,
        string root,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken,
        LauncherSettings installationSettings)
    {
        progress?.Report(new("CheckUpdates", "Retrieving launcher manifest", 0.02));
        var manifest = await _apiClient.GetLauncherManifestAsync(activeSettings, token, cancellationToken);
        if (manifest is null || !IsNewer(manifest.Version)) return false;
        var archive = SafePaths.CombineManifestPath(LauncherConnectionSession.GameRepository(activeSettings), activeSettings.Channel, manifest.Archive);
        await StageAsync(manifest, archive, token, root, progress, cancellationToken);
        return true;
    }

    /// <summary>
    /// The online profile's signed catalogue, verified for the installation's platform. True when a
    /// newer launcher was staged.
    /// </summary>
    public async Task<bool> TrySignedUpdateAsync(
        LauncherSettings activeSettings,
        LauncherSettings installationSettings,
        string publicKeyPem,
        string root,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new("CheckUpdates", "Retrieving launcher catalogue", 0.02));
        var releases = LauncherConnectionSession.GameRepository(activeSettings);
        var catalog = await _apiClient.ReadLauncherCatalogAsync(
            SafePaths.Combine(releases, activeSettings.Channel, CatalogFileName), cancellationToken);
        var manifest = SignedLauncherCatalog.Verify(catalog, publicKeyPem, installationSettings.Platform);
        if (!IsNewer(manifest.Version)) return false;
        await StageAsync(manifest, SafePaths.Combine(releases, manifest.Archive.Split('/')), null, root, progress, cancellationToken);
        return true;
    }

    private static bool IsNewer(string version) =>
        Version.TryParse(version, out var offered)
            ? offered > Version.Parse(CurrentVersion)
            : throw new InvalidDataException("Invalid launcher version: " + version);

    /// <summary>
    /// Downloads and unpacks beside the root first, so a download that fails its checks leaves the
    /// installation as it was.
    /// </summary>
    private async Task StageAsync(LauncherManifest manifest, Uri archive, string? token, string root,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        var download = SafePaths.ResolveUnderRoot(root, ".launcher-" + Guid.NewGuid().ToString("N") + ".zip");
        var staging = SafePaths.ResolveUnderRoot(root, ".launcher-" + Guid.NewGuid().ToString("N"));
        var target = SafePaths.ResolveUnderRoot(root, VersionsDirectory + "/" + manifest.Version);
        try
        {
            await _apiClient.DownloadAsync(archive, token, download, manifest.Size,
                new GameUpdateService.DownloadProgress(received => progress?.Report(new("DownloadFiles",
                    manifest.Archive, 0.05 + 0.8 * received / Math.Max(manifest.Size, received), received, manifest.Size))),
                cancellationToken);
            if (!FileIntegrity.FixedTimeEquals(await FileIntegrity.Sha256Async(download, cancellationToken), manifest.Sha256))
                throw new InvalidDataException("Launcher archive SHA-256 mismatch: " + manifest.Archive);
            progress?.Report(new("InstallFiles", manifest.Version, 0.9));
            await using (var zip = await ZipFile.OpenReadAsync(download, cancellationToken))
            {
                foreach (var entry in zip.Entries)
                {
                    // Entries that leave the staging folder are refused by ResolveUnderRoot.
                    var path = SafePaths.ResolveUnderRoot(staging, entry.FullName);
                    if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await entry.ExtractToFileAsync(path, cancellationToken);
                }
            }
            var executable = SafePaths.ResolveUnderRoot(staging, manifest.Executable);
            if (OperatingSystem.IsLinux())
                File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
            // Written aside and moved in one step, so the bootstrapper never reads half a record.
            var pending = new PendingLauncherUpdate
            {
                Version = manifest.Version,
                StagedDirectory = Path.GetRelativePath(root, target),
                Executable = manifest.Executable,
            };
            var temporary = download + ".json";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(pending, LauncherSettingsStore.SerializerOptions));
            File.Move(temporary, Path.Combine(root, PendingFileName), true);
            progress?.Report(new("InstallFiles", manifest.Version, 1));
        }
        finally
        {
            if (File.Exists(download)) File.Delete(download);
            if (File.Exists(download + ".json")) File.Delete(download + ".json");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
