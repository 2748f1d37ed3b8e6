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
}
