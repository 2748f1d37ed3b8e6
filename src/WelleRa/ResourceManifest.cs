/*
 * Declares immutable records for a resource manifest, a product's recorded state, and a journal
 * that pairs an envelope with per-path plans. The attributes map snake_case JSON keys onto the
 * build and optional manifest properties.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WelleRa;

/// <summary>
/// System.Text.Json binds keys to constructor parameters, so manifest keys absent from the JSON
/// leave those properties at their null defaults.
/// </summary>
internal sealed record ResourceManifest(
    int Schema,
    string Kind,
    string Product,
    [property: System.Text.Json.Serialization.JsonPropertyName("client_build")] string ClientBuild,
    long Revision,
    ResourceTarget[] Targets,
    // Optional additional manifests; null when absent.
    [property: System.Text.Json.Serialization.JsonPropertyName("game_content_manifest")]      ArchiveInfo GameContentManifest = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("cosmetics_manifest")]         ArchiveInfo CosmeticsManifest = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("animation_manifest")]         ArchiveInfo AnimationManifest = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("emote_layout_manifest")]      ArchiveInfo EmoteLayoutManifest = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("moonwalk_audio_manifest")]    ArchiveInfo MoonwalkAudioManifest = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("weapon_cosmetics_manifest")]  ArchiveInfo WeaponCosmeticsManifest = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("community_manifest")]         ArchiveInfo CommunityManifest = null);

internal sealed record ResourceState(string Product, long Revision, string Digest);

/// <summary>
/// Record equality compares all three values, so two plans for one path with different nonces are
/// unequal.
/// </summary>
internal sealed record ResourcePlan(string Path, string Nonce, string OldHash);

/// <summary>
/// Record equality compares the Plans array by reference, not element by element.
/// </summary>
internal sealed record ResourceJournal(Envelope Envelope, ResourcePlan[] Plans);
