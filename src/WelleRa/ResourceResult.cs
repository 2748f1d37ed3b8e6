using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Media;
using ZalviTec.Core;

namespace WelleRa;

/// <summary>Selected launcher asset manifests for one CAT realm build.</summary>
/// <param name="Manifest">The selected product manifest.</param>
/// <param name="Revision">The manifest realm revision.</param>
/// <param name="GameContentManifest">Optional current game-content archive manifest.</param>
/// <param name="CosmeticsManifest">Optional legacy cosmetics archive manifest.</param>
/// <param name="AnimationManifest">Optional full animation archive manifest.</param>
/// <param name="EmoteLayoutManifest">Optional small emote-layout archive manifest.</param>
/// <param name="MoonwalkAudioManifest">Optional Moonwalk audio archive manifest.</param>
/// <param name="WeaponCosmeticsManifest">Optional weapon-port archive manifest.</param>
/// <param name="CommunityManifest">Optional community-content archive manifest.</param>
internal sealed record ResourceResult(
    ClientManifest Manifest,
    long Revision,
    ArchiveInfo? GameContentManifest = null,
    ArchiveInfo? CosmeticsManifest = null,
    ArchiveInfo? AnimationManifest = null,
    ArchiveInfo? EmoteLayoutManifest = null,
    ArchiveInfo? MoonwalkAudioManifest = null,
    ArchiveInfo? WeaponCosmeticsManifest = null,
    ArchiveInfo? CommunityManifest = null)
{
    /// <summary>
    /// Prefers the small emote-layout archive and falls back to the full animation archive only
    /// when no emote layout was selected; null when neither is present.
    /// </summary>
    internal ArchiveInfo? EffectiveAnimationManifest => EmoteLayoutManifest ?? AnimationManifest;
    /// <summary>
    /// Prefers the weapon-port archive over the legacy cosmetics archive; the legacy one is used
    /// only when the weapon archive is null, and the result is null when both are.
    /// </summary>
    internal ArchiveInfo? EffectiveCosmeticsManifest => WeaponCosmeticsManifest ?? CosmeticsManifest;
}
