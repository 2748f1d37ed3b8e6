namespace ZalviTec.Core;

/// <summary>
/// A patch at RelativePath (under the release's download folder) that turns the file whose hash
/// is BaseHash into the file whose hash is TargetHash.
/// </summary>
public sealed class GameFileDelta
{
    public string BaseHash { get; set; } = string.Empty;

    public string TargetHash { get; set; } = string.Empty;

    public string RelativePath { get; set; } = string.Empty;

    public long Size { get; set; }

    /// <summary>
    /// The delta that patches the installed file into the manifest's file, or null when none does.
    /// </summary>
    public static GameFileDelta? Select(ManifestFile file, string localHash) =>
        file.Deltas.FirstOrDefault(delta =>
            FileIntegrity.FixedTimeEquals(delta.BaseHash, localHash) &&
            FileIntegrity.FixedTimeEquals(delta.TargetHash, file.Hash));
}
