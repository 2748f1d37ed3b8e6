namespace WelleRa;

internal static class GameLanguage
{
    /// <summary>
    /// Maps each game language key to its short code; keys are compared case-sensitively.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Codes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ENG_US"] = "en", ["GER_DE"] = "de", ["FRE_FR"] = "fr", ["ITA_IT"] = "it",
            ["POL_PL"] = "pl", ["POR_PT"] = "pt", ["RUS_RU"] = "ru", ["SPA_ES"] = "es",
            ["TUR_TR"] = "tr", ["DUT_NL"] = "nl", ["POR_BR"] = "br"
        };

    /// <summary>
    /// Gives the game's key for a launcher language code through the table, e.g. de gives GER_DE;
    /// ENG_US when no code is given or the table does not know it.
    /// </summary>
    internal static string Resolve(string workingDirectory, string? language) =>
        Codes.Where(x => x.Value == language).Select(x => x.Key).FirstOrDefault() ?? "ENG_US";
}
