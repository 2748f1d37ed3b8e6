/*
 * Brings a local game installation in line with a server manifest. UpdateAsync fetches and
 * validates the manifest, then hashes every listed file under the install root and queues the ones
 * that are missing or differ. Queued files are built in a per-run staging folder, either from a
 * delta against the local copy or by a full download that is checked against its SHA-256. Once all
 * of them are staged, they are moved over the installed files, the staging folder is deleted, and
 * on Linux execute bits are set. Progress moves through fixed bands: checking up to 0.2,
 * downloading up to 0.9, installing up to 1.
 */
namespace ZalviTec.Core;

public sealed partial class GameUpdateService
{
    private readonly LauncherApiClient _apiClient;

    public GameUpdateService(LauncherApiClient apiClient) => _apiClient = apiClient;

    /// <summary>
    /// Returns the manifest, the number of files replaced and the bytes credited as transferred;
    /// when nothing needs replacing both counts are zero. Manifest, hash and cancellation failures
    /// surface as exceptions.
    /// </summary>
    public async Task<GameUpdateResult> UpdateAsync(
        LauncherSettings settings,
        string token,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new("CheckUpdates", "Retrieving manifest", 0.02, 0, 0, "FetchManifest", null));
        var manifest = await _apiClient.GetGameManifestAsync(settings, token, cancellationToken);
        ValidateManifest(manifest);
        if (manifest.Platform != settings.Platform)
            throw new InvalidDataException("Game manifest belongs to another platform.");
        // Only the linux64 platform downloads from a subdirectory, and it must have the same name;
        // every other platform must use an empty directory. A mismatch is rejected before anything
        // is written.
        var expectedDirectory = manifest.Platform == "linux64" ? "linux64" : string.Empty;
        if (manifest.DownloadDirectory != expectedDirectory)
            throw new InvalidDataException("Game download directory does not match its platform.");

        var installRoot = settings.ExpandedInstallDirectory;
        Directory.CreateDirectory(installRoot);
        var deltaPatcher = GameDeltaPatcher.Create();
        var required = new List<PendingFile>();
        long requiredBytes = 0;
        for (var index = 0; index < manifest.Files.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = manifest.Files[index];
            var localPath = SafePaths.ResolveUnderRoot(installRoot, file.Path);
            // An absent file gets a null hash and is always queued; an existing file is queued
            // only when its SHA-256 differs from the manifest.
            var localHash = File.Exists(localPath)
                ? await FileIntegrity.Sha256Async(localPath, cancellationToken)
                : null;
            if (localHash is null || !FileIntegrity.FixedTimeEquals(localHash, file.Hash))
            {
                // A delta is considered only when a patcher exists and there is a local copy to
                // patch. When one is chosen, the byte total counts the delta's size in place of
                // the full file.
                var delta = deltaPatcher is not null && localHash is not null
                    ? GameFileDelta.Select(file, localHash)
                    : null;
                required.Add(new(file, localPath, delta));
                requiredBytes += delta?.Size ?? file.Size;
            }
            // Validation guarantees at least one file, so the division is safe; with 4 files the
            // second reports 0.03 + 0.17 * 2 / 4 = 0.115.
            var checkFraction = 0.03 + 0.17 * (index + 1.0) / manifest.Files.Count;
            progress?.Report(new("CheckUpdates", $"{index+1}/{manifest.Files.Count}: {file.Path}", checkFraction));
        }

        if (required.Count == 0)
        {
            ApplyExecutableModes(installRoot, manifest);
            progress?.Report(new("Ready", $"Version {manifest.Version} is up to date", 1, 0, 0, "VersionCurrent", manifest.Version));
            return new(manifest, 0, 0);
        }

        // Each run stages into a fresh GUID-named folder, and the delta folder sits inside it, so
        // the finally block removes both together.
        var stagingRoot = Path.Combine(installRoot, ".launcher-staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        var deltaRoot = Path.Combine(stagingRoot, ".delta-" + Guid.NewGuid().ToString("N"));
        var repository = LauncherConnectionSession.GameRepository(settings);
        // When the download directory is set, it becomes a path prefix for every remote file and
        // delta.
        var prefix = manifest.DownloadDirectory.Length is 0 ? "" : manifest.DownloadDirectory + "/";
        long completedBytes = 0;
        try
        {
            for (var index = 0; index < required.Count; index++)
            {
                var pending = required[index];
                var file = pending.File;
                var localPath = SafePaths.ResolveUnderRoot(stagingRoot, file.Path);
                Uri Remote(string path) => SafePaths.CombineManifestPath(repository, settings.Channel, prefix + path);
                if (pending.Delta is { } delta && deltaPatcher is not null)
                {
                    long deltaBytes = 0;
                    // Keeps the last received count, so bytes already transferred are credited to
                    // completedBytes whether or not the patch is used.
                    var deltaProgress = new DownloadProgress(received =>
                    {
                        deltaBytes = received;
                        Report(received);
                    });
                    var usedDelta = await TryStageDeltaAsync(
                        deltaPatcher, pending, Remote(delta.RelativePath),
                        token, deltaRoot, localPath, deltaProgress, cancellationToken);
                    completedBytes += deltaBytes;
                    if (usedDelta)
                        continue;
                    // After a failed delta, the total grows by the full file minus the part of the
                    // delta that never arrived. For a 1000-byte file with a 100-byte delta of
                    // which 40 bytes arrived, requiredBytes rises by 1000 - 60 = 940, and the 40
                    // bytes stay counted as completed.
                    requiredBytes += file.Size - (delta.Size - deltaBytes);
                    Report(0);
                }
                await _apiClient.DownloadAsync(Remote(file.Path), token, localPath, file.Size,
                    new DownloadProgress(Report),
                    cancellationToken);
                // Every full download is rehashed, and a mismatch throws; the finally block then
                // discards the staging area.
                var hash = await FileIntegrity.Sha256Async(localPath, cancellationToken);
                if (!FileIntegrity.FixedTimeEquals(hash, file.Hash))
                    throw new InvalidDataException("SHA-256 mismatch: " + file.Path);
                completedBytes += file.Size;

                // Captures this iteration's index and file. It maps the transfer fraction onto the
                // 0.2–0.9 band and treats a zero total as finished.
                void Report(long received)
                {
                    var currentBytes = completedBytes + received;
                    var transferFraction = requiredBytes == 0 ? 1 : (double)currentBytes / requiredBytes;
                    progress?.Report(new UpdateProgress("DownloadFiles",
                        $"{index+1}/{required.Count}: {file.Path}", 0.2 + 0.7 * transferFraction, currentBytes, requiredBytes));
                }
            }

            // No installed file is replaced until the download loop has staged every queued file.
            for (var index = 0; index < required.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = required[index].File;
                var source = SafePaths.ResolveUnderRoot(stagingRoot, file.Path);
                var destination = SafePaths.ResolveUnderRoot(installRoot, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(source, destination, overwrite: true);
                var fraction = 0.9 + 0.1 * (index + 1.0) / required.Count;
                progress?.Report(new("InstallFiles", file.Path, fraction, completedBytes, requiredBytes));
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike, and deletes only this run's GUID
            // folder, not the shared .launcher-staging parent.
            if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true);
        }

        ApplyExecutableModes(installRoot, manifest);
        return new(manifest, required.Count, completedBytes);
    }

    /// <summary>
    /// On Linux, adds the owner execute bit to each file flagged executable and to the launch file,
    /// keeping the other mode bits; on any other system it returns at once.
    /// </summary>
    private static void ApplyExecutableModes(string root, GameManifest manifest)
    {
        if (!OperatingSystem.IsLinux()) return;
        foreach (var file in manifest.Files.Where(file => file.Executable || file.Path == manifest.Launch))
        {
            var path = SafePaths.ResolveUnderRoot(root, file.Path);
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        }
    }

    private static void ValidateManifest(GameManifest manifest)
    {
        // Rejects a manifest with no version, launch path or files, and any entry with a blank
        // path, a negative size or a hash whose length is not 64. The progress divisions in
        // UpdateAsync rely on the file list being non-empty.
        if (string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Launch) || manifest.Files.Count is 0)
            throw new InvalidDataException("Game manifest is incomplete.");
        foreach (var file in manifest.Files)
        {
            if (string.IsNullOrWhiteSpace(file.Path) || file.Size < 0 || file.Hash.Length != 64)
                throw new InvalidDataException("Invalid manifest entry: " + file.Path);
        }
    }

    /// <summary>
    /// A queued file, paired with its chosen delta, or null when it needs a full download.
    /// </summary>
    private sealed record PendingFile(ManifestFile File, string LocalPath, GameFileDelta? Delta);

    /// <summary>
    /// Adapts a delegate to IProgress&lt;long&gt; by calling it directly on the reporting thread.
    /// </summary>
    internal sealed class DownloadProgress : IProgress<long>
    {
        private readonly Action<long> _report;

        public DownloadProgress(Action<long> report) => _report = report;

        public void Report(long value) => _report(value);
    }
}
