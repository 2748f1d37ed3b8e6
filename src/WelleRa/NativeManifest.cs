/*
 * A manifest record bound from JSON, where three properties take snake_case names through
 * attributes and the rest follow the serializer's naming options.
 */
using System.Text.Json.Serialization;
namespace WelleRa;

internal sealed record NativeManifest(int Schema,string Product,string Version,
    [property:JsonPropertyName("base_game_sha256")]string BaseGameSha256,
    [property:JsonPropertyName("base_easyweb_sha256")]string BaseEasyWebSha256,
    ArchiveInfo Archive,FileInfoEntry[] Files,
    [property:JsonPropertyName("previous_files")]FileInfoEntry[] PreviousFiles);
