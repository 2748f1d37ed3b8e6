/*
 * Downloads the signed client archive into the cache under a file name built from its SHA-256 and
 * returns the path only once the file's length and digest match the manifest. GetAsync makes at
 * most two attempts. Each attempt removes stale partials, resumes from the bytes already on disk
 * and calls DownloadAsync to stream the response onto the file. Any mismatch deletes the file,
 * fetches a fresh manifest through refreshManifest and starts again from zero.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace WelleRa;

static class ClientArchiveDownload
{
    internal const string LegacyName = "client-1126-v2.zip.partial";
    const string Prefix = "client-1126-v2-", Suffix = ".zip.partial";
    /// <summary>
    /// GetAsync catches only this type, so other IOExceptions, such as an interrupted body, leave
    /// the partial file in place for a later resume.
    /// </summary>
    sealed class ArchiveMismatchException : IOException;
    internal static bool IsDigest(string value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    internal static async Task<(string Path, ClientManifest Manifest)> GetAsync(string cache, ClientManifest manifest,
        Func<CancellationToken, Task<ClientManifest>> refreshManifest, Func<ArchiveInfo, long, CancellationToken,
        Task<HttpResponseMessage>> request, IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        DeleteCacheFile(Path.Combine(cache, LegacyName));
        for (var attempt = 0; attempt < 2; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var spec = manifest.Archive;
            // The digest becomes part of the file name, so it is checked before it is used in a
            // path.
            if (!IsDigest(spec.Sha256) || spec.Bytes <= 0) throw new InvalidOperationException("Invalid signed client archive.");
            var name = Prefix + spec.Sha256.ToLowerInvariant() + Suffix;
            var path = Path.Combine(cache, name);
            foreach (var old in Directory.EnumerateFiles(cache, "client-1126-v2-*.zip.partial"))
            {
                var oldName = Path.GetFileName(old);
                // Only names made of the prefix, exactly 64 hex digits and the suffix are deleted,
                // and the current archive's file is kept in any letter case so its bytes can be
                // resumed.
                if (oldName.Length == Prefix.Length + 64 + Suffix.Length && oldName.StartsWith(Prefix, StringComparison.Ordinal)
                    && oldName.EndsWith(Suffix, StringComparison.Ordinal) && IsDigest(oldName[Prefix.Length..^Suffix.Length])
                    && !oldName.Equals(name, StringComparison.OrdinalIgnoreCase)) DeleteCacheFile(old);
            }
            Installer.NoReparse(path);
            // The resume offset is the partial file's length. A file longer than the signed size
            // cannot be a prefix of the archive, so it is discarded.
            var offset = File.Exists(path) ? new FileInfo(path).Length : 0L;
            if (offset > spec.Bytes) { DeleteCacheFile(path); offset = 0; }
            var mismatch = false;
            try
            {
                // When the file already holds the full size, no request is made and only the hash
                // check runs.
                if (offset < spec.Bytes) await DownloadAsync(path, spec, offset, request, progress, ct);
                progress.Report(new("Verifying archive SHA-256…", 70));
                await using (var stream = File.OpenRead(path))
                {
                    if (stream.Length != spec.Bytes || !Convert.ToHexString(
                        await SHA256.HashDataAsync(stream, ct)).Equals(spec.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new ArchiveMismatchException();
                }
                return (path, manifest);
            }
            catch (ArchiveMismatchException) { mismatch = true; }
            if (mismatch)
            {
                // The retry downloads from the start. A second mismatch ends the download here.
                DeleteCacheFile(path);
                if (attempt == 1) throw new InvalidOperationException(
                    "The downloaded client failed verification after an automatic retry. No game files were replaced.");
                progress.Report(new("Client package changed or failed verification. Retrying from the start…", 0));
                manifest = await refreshManifest(ct);
            }
        }
        throw new InvalidOperationException("Client download did not complete.");
    }

    static async Task DownloadAsync(string path, ArchiveInfo spec, long offset,
        Func<ArchiveInfo, long, CancellationToken, Task<HttpResponseMessage>> request,
        IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        using var response = await request(spec, offset, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && offset > 0)
            throw new ArchiveMismatchException();
        response.EnsureSuccessStatusCode();
        // A 200 response carries the whole file, so the file is recreated. A 206 is accepted only
        // for a resume whose range runs from the offset to the last signed byte: with 1000 signed
        // bytes and 400 on disk, it must be bytes 400-999/1000.
        if (response.StatusCode == System.Net.HttpStatusCode.OK) offset = 0;
        else if (!(response.StatusCode == System.Net.HttpStatusCode.PartialContent && offset != 0
            && response.Content.Headers.ContentRange is { Unit: "bytes", From: { } first, To: {} last, Length: { } total }
            && first == offset && last == spec.Bytes - 1 && total == spec.Bytes))
            throw new ArchiveMismatchException();
        // A declared length must equal the missing bytes, 600 in the example above.
        if (response.Content.Headers.ContentLength is { } length && length != spec.Bytes - offset)
            throw new ArchiveMismatchException();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(path, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 131072, true);
        var buffer = new byte[262144];
        var written = offset;
        while (await input.ReadAsync(buffer, ct) is > 0 and var n)
        {
            written += n;
            if (written > spec.Bytes) throw new ArchiveMismatchException();
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            // The percentage is scaled to 0..70: 350 of 1000 bytes reports 24.
            progress.Report(new($"Downloading client: {written / 1048576:N0} / {spec.Bytes / 1048576:N0} MiB", (int)(written * 70 / spec.Bytes)));
        }
        if (written != spec.Bytes) throw new IOException("The client download was interrupted. Retry to resume it.");
    }

    static void DeleteCacheFile(string path)
    {
        Installer.NoReparse(path);
        File.Delete(path);
    }
}
