namespace ZalviTec.Core;

/// <summary>
/// Fraction is the overall progress. The byte counts stay 0 when a phase has none to report.
/// </summary>
public sealed record UpdateProgress(
    string Phase,
    string Detail,
    double Fraction,
    long CompletedBytes = 0,
    long TotalBytes = 0,
    string? DetailKey = null,
    string? DetailValue = null);

public sealed record GameUpdateResult(
    GameManifest Manifest,
    int DownloadedFileCount,
    long DownloadedBytes);

/// <summary>
/// Executable is the file name inside StagedDirectory; empty Version and directory mean nothing is
/// staged.
/// </summary>
public sealed class PendingLauncherUpdate
{
    public string Version { get; set; } = string.Empty;

    public string StagedDirectory { get; set; } = string.Empty;

    public string Executable { get; set; } = "ZalviTec.exe";
}

public sealed class CurrentLauncher
{
    public string Version { get; set; } = string.Empty;

    public string Executable { get; set; } = string.Empty;
}

/// <summary>
/// Files are relative to the install folder; DownloadDirectory is the server folder that holds
/// them for this platform.
/// </summary>
public sealed class GameManifest
{
    public string Version { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;

    public string DownloadDirectory { get; set; } = string.Empty;

    public string Launch { get; set; } = string.Empty;

    public List<ManifestFile> Files { get; set; } = [];
}

/// <summary>
/// Hash is the hex SHA-256 of the file; Deltas are the patches that produce it from older
/// versions.
/// </summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Hash { get; set; } = string.Empty;

    public bool Executable { get; set; }

    public List<GameFileDelta> Deltas { get; set; } = [];
}

public sealed class LauncherManifest
{
    public string Version { get; set; } = string.Empty;

    public string Archive { get; set; } = string.Empty;

    public string Executable { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;
}

public sealed record LoginResponse(string Token);
