/*
 * Recognizes three emote audio entries that share one size and one hash inside a single archive.
 */
namespace WelleRa;

internal static class MoonwalkAudioPolicy
{
    internal const string Target="mods/bfheroes/Sound_client.zip";internal const string SoundHash="58738340617c06b3e442c8ae07a6547215c08968db59f6bacca570f9a93c9d66";
    internal static readonly string[] Members=["VO/English/West/Emotes/Moonwalk_bri.wav","VO/English/West/Emotes/Moonwalk_ger.wav","VO/Russian/West/Emotes/Moonwalk_ger.wav"];
    internal static bool IsEntry(FileInfoEntry e)=>e.Bytes==658510 && e.Sha256==SoundHash && Members.Contains(e.Path,StringComparer.Ordinal);
    /// <summary>
    /// Exactly one target with an empty Remove is required, and the count check rejects duplicate
    /// paths that SetEquals would ignore.
    /// </summary>
    internal static bool IsComplete(ResourceTarget[] targets)=>targets is [{Path:Target,Remove.Length:0} target] && target.Entries.Length==Members.Length && target.Entries.Select(e=>e.Path).ToHashSet(StringComparer.Ordinal).SetEquals(Members);
}
