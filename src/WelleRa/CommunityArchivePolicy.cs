/*
 * Holds the approved community resource list, loaded once from an embedded JSON resource, and
 * checks whether a signed community update matches it exactly. Load requires exactly seven known
 * target paths and indexes each target's entries by path. IsComplete then demands every approved
 * target, the listed removals for the menu archive and none for the others, and the same entries
 * as approved.
 */
namespace WelleRa;

static class CommunityArchivePolicy
{
    internal const string Localization = "mods/bfheroes/Localization/strings.csv";
    /// <summary>
    /// IsComplete compares with SequenceEqual, so these removals must appear in exactly this order.
    /// </summary>
    static readonly string[] RemovedMenu = [
        "External/FlashMenu/images/background/logo.orig",
        "External/FlashMenu/images/background/logo1.png",
        "External/FlashMenu/images/icons/hotdeal-logo_en.old",
        "BFH_FE_Init.orig",
        "BFH_FE_Init_small.orig",
        "External/FlashMenu/images/background/header-bar-old.png",
        "External/FlashMenu/images/background/header-bar.OLD",
        "External/FlashMenu/images/background/header-bar.wrong",
        "External/FlashMenu/images/background/header-bar1.png",
        "External/FlashMenu/images/background/header-bar2.png",
        "External/FlashMenu/images/background/header-bar3.png"
    ];
    static Dictionary<string, Dictionary<string, FileInfoEntry>> Load()
    {
        using var stream = typeof(CommunityArchivePolicy).Assembly
            .GetManifestResourceStream("WelleRaLauncher.CommunityPolicy.json")
            ?? throw new InvalidOperationException("The approved community resource policy is missing.");
        var data = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, FileInfoEntry[]>>(stream, Api.Json)
            ?? throw new InvalidOperationException("Invalid community resource policy.");
        string[] required = ["mods/bfheroes/Objects/Items_server.zip", "mods/bfheroes/Objects/Items_client.zip",
            "mods/bfheroes/Objects/Weapons_server.zip", "mods/bfheroes/Objects/Weapons_client.zip",
            "mods/bfheroes/Menu_client.zip", "mods/bfheroes/Sound_client.zip", Localization];
        // The count check together with the containment check means these seven keys and no
        // others.
        if (data.Count != required.Length || required.Any(t => !data.ContainsKey(t)))
            throw new InvalidOperationException("Unexpected community target set.");
        // A duplicate entry path within one target makes ToDictionary throw, and paths match
        // case-sensitively.
        return data.ToDictionary(x => x.Key, x => x.Value.ToDictionary(e => e.Path, StringComparer.Ordinal), StringComparer.Ordinal);
    }
    /// <summary>
    /// This is initialised on first use of the class, so a missing or invalid resource surfaces as
    /// a type initialisation failure.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, FileInfoEntry>> approved = Load();
    internal static IReadOnlySet<string> Targets { get; } =
        approved.Keys.ToHashSet(StringComparer.Ordinal);

    internal static bool IsTarget(string path) => approved.ContainsKey(path);
    /// <summary>
    /// An entry counts only when its target is approved and the approved entry stored under the
    /// same path compares equal to it.
    /// </summary>
    internal static bool IsEntry(string path, FileInfoEntry e) =>
        approved.TryGetValue(path, out var expected) && expected.TryGetValue(e.Path, out var approvedEntry) && e == approvedEntry;

    internal static bool IsComplete(ResourceTarget[] targets) => targets.Length == approved.Count && targets.All(t =>
        approved.TryGetValue(t.Path, out var expected) && t.Remove.SequenceEqual(t.Path ==
            "mods/bfheroes/Menu_client.zip" ? RemovedMenu : Array.Empty<string>(), StringComparer.Ordinal)
        && t.Entries.Length == expected.Count && t.Entries.All(e => IsEntry(t.Path, e)));
}

