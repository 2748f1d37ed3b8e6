/*
 * Loads and saves the launcher language code, checking it against Options in both directions.
 * LoadAsync falls back to "en" for a missing file, unreadable JSON, a schema other than 1 or an
 * unknown code. Errors other than JsonException, such as a failed read, reach the caller.
 * SaveAsync rejects an unknown code before it writes anything.
 */
using System.Text.Json;
using static System.Text.Json.JsonSerializer;

namespace ZalviTec.Core;

/// <summary>
/// Persists the launcher language as language.json; a missing or unknown code loads as English.
/// </summary>
public static class LauncherLanguageStore
{
    public static IReadOnlyList<LauncherLanguageOption> Options { get; } =
    [
        new("en", "English"), new("de", "Deutsch"), new("fr", "Français"), new("it", "Italiano"),
        new("pl", "Polski"), new("pt", "Português"), new("ru", "Русский"), new("es", "Español"),
        new("tr", "Türkçe"), new("nl", "Nederlands"), new("br", "Português (Brasil)"),
    ];

    public static string PreferencesDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ZalviTec");

    public static async Task<string> LoadAsync(string directory, CancellationToken cancellationToken)
    {
        string path = Path.Combine(directory, "language.json");
        if (!File.Exists(path)) return "en";
        try {
            await using FileStream input = File.OpenRead(path);
            Preference? preference = await DeserializeAsync<Preference>(
                input, cancellationToken: cancellationToken);
            // A null Language matches no option, so it also loads as "en".
            return preference is { Schema: 1 } && Options.Any(option => option.Code == preference.Language)
                ? preference.Language : "en";
        } catch (JsonException) {
            return "en";
        }
    }

    public static async Task SaveAsync(string directory, string code, CancellationToken cancellationToken)
    {
        if (Options.All(option => option.Code != code))
            throw new ArgumentOutOfRangeException(nameof(code));
        Directory.CreateDirectory(directory);
        // The random name keeps concurrent saves from sharing a temporary file. The finally block
        // removes the file whenever the move did not happen.
        string temporary = Path.Combine(directory, "language-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            // Written aside and moved in one step, like channel.json.
            await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await SerializeAsync(output, new Preference(1, code), cancellationToken: cancellationToken);
            // A cancellation that arrives after writing stops the save before the move, so the
            // existing language.json is left as it was.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, Path.Combine(directory, "language.json"), true);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    sealed record Preference(int Schema, string Language);
}
