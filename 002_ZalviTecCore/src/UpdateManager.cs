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
