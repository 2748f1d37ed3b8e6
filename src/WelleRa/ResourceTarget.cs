/*
 * Immutable records for a signed payload and for archive and file entries; a file's hash may be
 * null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleRa;

internal sealed record Envelope(string Payload, string Signature);
internal sealed record ArchiveInfo(string Path, long Bytes, string Sha256);
internal sealed record FileInfoEntry(string Path, long Bytes, string? Sha256);
