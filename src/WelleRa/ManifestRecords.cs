/*
 * Declares a manifest record describing one resource target: its path, size, accepted hashes,
 * archive, entries and removals.
 */
using System.Text.Json.Serialization;

namespace WelleRa;

sealed record ResourceTarget(string Path,long Bytes,string Sha256,[property: JsonPropertyName("accepted_sha256")] string[] AcceptedSha256,[property: JsonPropertyName("zip_timestamp")] DateTimeOffset ZipTimestamp,ArchiveInfo Archive,FileInfoEntry[] Entries,string[] Remove);
