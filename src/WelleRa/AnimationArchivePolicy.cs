/*
 * Recognizes known versions of the emote and soldier-layout entries in the server soldiers archive
 * by comparing path, byte size and SHA-256 hex against fixed constants. IsEntry judges a single
 * FileInfoEntry, while IsComplete judges a whole ResourceTarget array and accepts only specific
 * combinations of those hashes.
 */
namespace WelleRa;

/// <summary>The emote and soldier-layout entries of the server soldiers archive that an animation update may change.</summary>
static class AnimationArchivePolicy {
    internal const string Target = "mods/bfheroes/Objects/Soldiers_server.zip";
    internal const string BeatChest = "british_male_soldier/Animations/Common/emote_BeatChest.baf";
    internal const string Horse = "british_male_soldier/Animations/Common/emote_Im_on_a_Horse.baf";
    internal const string RoyalLayout = "british_male_soldier/AnimationSystem3p.inc";
    internal const string NationalLayout = "german_male_soldier/AnimationSystem3p.inc";
    const string BeatOriginal
        = "20a156dfd1cb1b0e4894038b4a5106fdb1e9f7fe24ff63b2ad5766411ece4c27";
    const string HorseOriginal
        = "1e5d29d2669e82e49d240819d8ef81ec4ab39c9cbab4e0265c1e43c300b92e96";
    const string BeatPrevious
        = "3354061a6b673e1b2f848044095b6fdc56bbd499d4bd9ac55efa91706bb859f9";
    const string HorsePrevious
        = "a1d74f32be68479a386a5c7f0f67a863b3ca29379086bdcaf74b703baf158c4e";
    const string RoyalHorse
        = "32e6d504185f59779c0c6a5bef8dc89eacd1febbc8f76ee68e982c41359a7af0";
    const string NationalHorse
        = "6e97f7ae46ca167f8541bf65ffcb25f132b0acd24af5999355b49cfd9229bf59";
    const string RoyalPrevious
        = "ea2c7b49279ac9dd9918fffbc006da08bfd0db5c12366cef8f69c35a33b7793a";
    const string NationalPrevious
        = "58158ac0b240f4a89ca3ce503c23c4c857e8c57063c48311f15b08d51aad471e";
    /// <summary>
    /// An entry counts only if its path, size and hash all match one listed triple, so a hash that
    /// is valid for one path fails under another, for example BeatOriginal on the Horse path.
    /// </summary>
    internal static bool IsEntry(FileInfoEntry e) {
        var knownEntry = (e.Path, e.Bytes, e.Sha256) switch {
            (BeatChest, 30615, BeatOriginal)
            or (BeatChest, 166151, BeatPrevious)
            or (Horse, 34031, HorseOriginal)
            or (Horse, 149491, HorsePrevious)
            or (RoyalLayout, 56661, RoyalPrevious)
            or (NationalLayout, 55204, NationalPrevious) => true,
            _ => false
        };
        // The horse variants of both layout files are accepted alongside the triples above, each
        // tied to its own path and size.
        bool horseLayout = (e.Path == RoyalLayout && e.Bytes == 56668
                && e.Sha256 == RoyalHorse)
            || (e.Path == NationalLayout && e.Bytes == 55211 && e.Sha256 == NationalHorse);
        return knownEntry || horseLayout;
    }
    internal static bool IsComplete(ResourceTarget[] targets) {
        // The list pattern needs exactly one target, which must be the soldiers archive with
        // nothing to remove; an empty array or two targets return false.
        if (targets is not [{ Path: Target, Remove.Length: 0 } t]) return false;
        var shas = t.Entries.Select(x => x.Sha256)
            .ToHashSet(StringComparer.Ordinal);
        // Two entries must be one emote pair, both original or both previous; four entries add a
        // matching layout pair to the original emotes. Duplicate hashes shrink the set, so two
        // identical entries fail SetEquals.
        return t.Entries.Length switch {
            2 => shas.SetEquals([BeatOriginal, HorseOriginal])
                || shas.SetEquals([BeatPrevious, HorsePrevious]),
            4 => shas.SetEquals([BeatOriginal, HorseOriginal,
                RoyalHorse, NationalHorse])
                || shas.SetEquals([BeatOriginal, HorseOriginal,
                    RoyalPrevious, NationalPrevious]),
            _ => false
        };
    }
}
