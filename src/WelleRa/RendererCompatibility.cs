/*
 * Holds two helpers used while installing a game client. ResourceArchivePatch copies a ZIP,
 * replaces or deletes entries through ZipArchive, then on non-Windows hosts reopens both files. It
 * walks their central directories and rewrites one byte in selected headers. RendererCompatibility
 * checks a renderer file's name, length and SHA-256 against a manifest baseline, then applies
 * three single-byte edits. The result is written to a staging file, and the target is replaced
 * only after both files are rehashed.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace WelleRa;

internal static class ResourceArchivePatch
{
    /// <summary>
    /// The destination must not already exist. Names in entries replace same-named entries, names
    /// in removed are deleted, and missing names are ignored. Writing entries in ordinal key order,
    /// all with one timestamp, gives the same output for the same input.
    /// </summary>
    internal static void Rewrite(string source, string destination,
        IReadOnlyDictionary<string, byte[]> entries, string[] removed,
        DateTimeOffset timestamp, CancellationToken ct)
    {
        File.Copy(source, destination, overwrite: false);
        using (var archive = ZipFile.Open(destination, ZipArchiveMode.Update))
        {
            // Rejects more than 40,000 entries, and any names that differ only by case, so each
            // name used with GetEntry refers to one entry.
            if (archive.Entries.Count > 40_000 || archive.Entries
                .Select(entry => entry.FullName)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != archive.Entries.Count)
            {
                throw new InvalidDataException("Ambiguous resource archive.");
            }
            foreach (var name in removed) archive.GetEntry(name)?.Delete();
            foreach (var (name, bytes) in entries.OrderBy(static x => x.Key, StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                // Deleting first keeps the replacement from becoming a second entry with the same
                // name.
                archive.GetEntry(name)?.Delete();
                var created = archive.CreateEntry(name, CompressionLevel.Optimal);
                created.LastWriteTime = timestamp;
                if (!OperatingSystem.IsWindows()) created.ExternalAttributes = 0;
                using var stream = created.Open();
                stream.Write(bytes);
            }
        }
        // The archive is disposed before this point, so its central directory is already written
        // when the raw bytes are read.
        if (!OperatingSystem.IsWindows())
        {
            UsePublisherZipPlatform(source, destination,
                entries.Keys, removed, ct);
        }
    }

    /// <summary>
    /// Chooses which patched headers to change. If the central directory start moved, all of them
    /// change. Otherwise, changed headers are those for added names and those whose local offset is
    /// at or beyond the earliest original offset of a deleted or replaced name. For example, if a
    /// replaced entry sat at offset 1,000, every patched entry from offset 1,000 on is changed.
    /// </summary>
    private static void UsePublisherZipPlatform(
        string source, string destination, IEnumerable<string> added,
        string[] removed, CancellationToken ct)
    {
        using var original = File.OpenRead(source);
        using var patched = new FileStream(destination, FileMode.Open,
            FileAccess.ReadWrite, FileShare.None);
        var before = CentralDirectory(original);
        var after = CentralDirectory(patched);
        var addedNames = added.ToHashSet(StringComparer.Ordinal);
        // Stays at MaxValue when the start moved or no name matched, so the offset test then
        // selects nothing.
        long firstDeleted = long.MaxValue;
        if (before.Start == after.Start)
        {
            var deletions = removed.Concat(addedNames)
                .ToHashSet(StringComparer.Ordinal);
            ReadHeaders(original, before, (name, _, offset) =>
            {
                if (deletions.Contains(name)) firstDeleted = Math.Min(firstDeleted, offset);
            }, ct);
        }
        ReadHeaders(patched, after, (name, header, offset) =>
        {
            if (before.Start != after.Start || addedNames.Contains(name) || offset >= firstDeleted)
            {
                // Offset 5 is the upper byte of the version-made-by field, which ZIP uses for the
                // host system. It is set to 0.
                patched.Position = header + 5;
                patched.WriteByte(0);
            }
        }, ct);
    }

    private static (long Start, long CentralEnd, int Count) CentralDirectory(FileStream file)
    {
        // The end record is 22 bytes plus a comment of up to 65,535 bytes, so this tail always
        // contains it. A 1,000-byte file is read whole.
        var tail = new byte[(int)Math.Min(file.Length, 22 + ushort.MaxValue)];
        file.Position = file.Length - tail.Length;
        file.ReadExactly(tail);
        // Scans backward and accepts a candidate only if the signature matches and its comment
        // length makes the record end exactly at the end of the file.
        for (int i = tail.Length - 22; i >= 0; i--)
        {
            var record = tail.AsSpan(i);
            if (BinaryPrimitives.ReadUInt32LittleEndian(record) != 0x06054b50
                || BinaryPrimitives.ReadUInt16LittleEndian(record[20..]) != record.Length - 22)
            {
                continue;
            }
            var count = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
            long offset = BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
            // Rejects nonzero disk numbers, disagreeing entry counts, more than 40,000 entries,
            // and a directory that does not end exactly where the end record starts. Break goes
            // straight to the throw rather than trying an earlier candidate.
            if (BinaryPrimitives.ReadUInt32LittleEndian(record[4..]) != 0
                || BinaryPrimitives.ReadUInt16LittleEndian(record[8..]) != count
                || count > 40_000 || offset + size != file.Length - record.Length) break;
            return (offset, offset + size, count);
        }
        throw new InvalidDataException("Invalid resource ZIP directory.");
    }

    private static void ReadHeaders(FileStream file,
        (long Start, long CentralEnd, int Count) directory,
        Action<string, long, long> visit, CancellationToken ct)
    {
        // This is the fixed 46-byte part of a central directory header. The name, extra field and
        // comment follow it.
        Span<byte> header = stackalloc byte[46];
        long position = directory.Start;
        for (int i = 0; i < directory.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (position + header.Length > directory.CentralEnd)
            {
                throw new InvalidDataException("Truncated resource ZIP directory.");
            }
            file.Position = position;
            file.ReadExactly(header);
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x02014b50)
            {
                throw new InvalidDataException("Invalid resource ZIP header.");
            }
            var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(header[28..]);
            var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(header[30..]);
            var commentLength = BinaryPrimitives.ReadUInt16LittleEndian(header[32..]);
            var next = position + header.Length + nameLength + extraLength + commentLength;
            if (next > directory.CentralEnd)
            {
                throw new InvalidDataException("Invalid resource ZIP entry size.");
            }
            var name = new byte[nameLength];
            file.ReadExactly(name);
            // The name is always decoded as UTF-8. The third argument is the local header offset
            // stored at byte 42.
            visit(Encoding.UTF8.GetString(name), position,
                BinaryPrimitives.ReadUInt32LittleEndian(header[42..]));
            position = next;
        }
        // After Count headers, the walk must land exactly on CentralEnd, with no gap or leftover
        // bytes.
        if (position != directory.CentralEnd)
        {
            throw new InvalidDataException("Invalid resource ZIP directory size.");
        }
    }
}

internal static class RendererCompatibility
{
    /// <summary>
    /// The two hashes are uppercase hex, matching Convert.ToHexString, so ordinal comparisons with
    /// Digest output work.
    /// </summary>
    internal const string Name = "RendDX9.dll", Stock = "3092DF25991E60E74EE5E206D028A33679AC328DCF0AD87B3079298F9B72D02F", Fixed = "9B353683B68D23EA62F79D3ED64BB54ACD482CDC54AB8B1F1CCB77FF4C6E597D";
    private const int Bytes = 4_784_128;
    /// <summary>
    /// Each edit gives an offset, the byte expected before the change and the byte written.
    /// </summary>
    private static readonly (int Offset, byte StockByte, byte FixedByte)[] Edits =
    [
        (1_367_547, 0x01, 0x00),
        (1_022_127, 0x8A, 0x30),
        (1_022_128, 0x00, 0xC0),
    ];
    private static string Digest(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Checks only the baseline's fields and the file's length. Hashing the actual file is left to
    /// callers.
    /// </summary>
    private static string Target(string root, FileInfoEntry baseline)
    {
        if (!baseline.Path.Equals(Name, StringComparison.OrdinalIgnoreCase)
            || baseline.Bytes != Bytes
            || !baseline.Sha256.Equals(Stock, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The signed BlazeMen renderer baseline is unsupported.");
        }
        var target = Installer.SafePath(root, Name);
        Installer.NoReparse(target);
        if (new FileInfo(target).Length != Bytes)
        {
            throw new InvalidOperationException("Unexpected BlazeMen renderer length.");
        }
        return target;
    }

    /// <summary>
    /// Accepts both the stock and the fixed hash, so it passes before and after ApplyAsync.
    /// </summary>
    internal static async Task VerifyAsync(string root, FileInfoEntry baseline, CancellationToken ct)
    {
        var digest = Digest(await File.ReadAllBytesAsync(Target(root, baseline), ct));
        if (digest != Stock && digest != Fixed)
        {
            throw new InvalidOperationException("The BlazeMen renderer has changed. Close the game and "
                + "use Download / repair client.");
        }
    }

    internal static async Task ApplyAsync(string root, ClientManifest manifest,
        CancellationToken ct)
    {
        Installer.RequireOwnedRoot(root);
        // Single throws unless the manifest lists exactly one file with this name.
        var target = Target(root, manifest.Files.Single(f => f.Path.Equals(Name,
            StringComparison.OrdinalIgnoreCase)));
        var data = await File.ReadAllBytesAsync(target, ct);
        var digest = Digest(data);
        // Returning here when the file is already fixed makes repeated calls harmless.
        if (digest == Fixed) return;
        if (digest != Stock || Edits.Any(e => data[e.Offset] != e.StockByte))
        {
            throw new InvalidOperationException("Unexpected BlazeMen renderer bytes; no change made.");
        }
        foreach (var edit in Edits) data[edit.Offset] = edit.FixedByte;
        // Checks in memory that the edits produce the fixed hash before anything is written to
        // disk.
        if (Digest(data) != Fixed)
        {
            throw new InvalidOperationException("BlazeMen renderer output hash mismatch.");
        }
        var staged = target + ".blaze-renderer-next-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write,
                FileShare.None)) await stream.WriteAsync(data, ct);
            // Rereads both files so that a change to either one since the first read stops the
            // replacement.
            if (Digest(await File.ReadAllBytesAsync(staged, ct)) != Fixed
                || Digest(await File.ReadAllBytesAsync(target, ct)) != Stock)
            {
                throw new InvalidOperationException("The BlazeMen renderer changed during staging.");
            }
            ct.ThrowIfCancellationRequested();
            Game.EnsureNotRunning(root);
            // If the move does not happen, the finally block removes the staging file.
            File.Move(staged, target, overwrite: true);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }
}

internal sealed record ResourceArchivePair(string Directory, string Archive);
