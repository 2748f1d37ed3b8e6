/*
 * Computes a file's SHA-256 digest by streaming it, opening the file read-only while still
 * allowing other handles to read or delete it.
 */
using System.Security.Cryptography;

namespace ZalviTec.Core;

public static class LauncherBootstrapRefresh
{
    private const string LegacySha256 = "FACFAD8627085436B6E4D469C394C68B66453E0888F5628A14F6D8C203B77DF9";

    private static async Task<byte[]> FileIntegrityHash(string path)
    {
        await using var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return await SHA256.HashDataAsync(input);
    }
}
