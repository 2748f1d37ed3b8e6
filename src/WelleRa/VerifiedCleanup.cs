using System.Security.Cryptography;

namespace WelleRa;

/// <summary>
/// Trims or removes files of the client folder only after checking them, never through a link.
/// </summary>
internal static class VerifiedCleanup
{
    internal const string NativeLog = ".blaze-userdata/native-transport.log";
    internal const long NativeLogLimit = 1024 * 1024, NativeLogKept = 256 * 1024;

    /// <summary>
    /// Keeps the native transport log (the game's BLAZE_NATIVE_STATUS_PATH) within 1 MiB before a
    /// start: a longer log is cut to its newest 256 KiB through a staged copy.
    /// </summary>
    internal static void BoundNativeLog(string root)
    {
        var log = Installer.SafePath(root, NativeLog);
        Installer.NoReparse(log);
        if (!File.Exists(log) || new FileInfo(log).Length <= NativeLogLimit) return;
        var temporary = log + ".blaze-part-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var input = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.Seek(-NativeLogKept, SeekOrigin.End);
                input.CopyTo(output);
            }
            File.Move(temporary, log, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Deletes the retired file only when its size and SHA-256 match one of the given specs; any
    /// other content is left where it is.
    /// </summary>
    internal static void Retire(string root, string name, FileInfoEntry[] specs)
    {
        var path = Installer.SafePath(root, name);
        Installer.NoReparse(path);
        if (!File.Exists(path)) return;
        var bytes = new FileInfo(path).Length;
        string digest;
        using (var input = File.OpenRead(path)) digest = Convert.ToHexString(SHA256.HashData(input));
        if (specs.Any(spec => spec.Bytes == bytes && digest.Equals(spec.Sha256, StringComparison.OrdinalIgnoreCase))) File.Delete(path);
    }
}
