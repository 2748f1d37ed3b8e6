/*
 * Loading streams the file through the shared serializer options and gives a fresh default
 * settings object when the file is absent or holds the JSON literal null.
 */
using System.Text.Json;

namespace ZalviTec.Core;

/// <summary>
/// Reads launcher-settings.json from a folder; what the file leaves out keeps its default.
/// </summary>
public static class LauncherSettingsStore
{
    public const string FileName = "launcher-settings.json";

    /// <summary>
    /// Web defaults read camelCase names without regard to case; the launcher update and version
    /// cleanup code reuse these options for pending.json and current.json.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new(JsonSerializerDefaults.Web);

    public static async Task<LauncherSettings> LoadAsync(string directory, CancellationToken cancellationToken)
    {
        string path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) return new LauncherSettings();
        await using FileStream input = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<LauncherSettings>(input, SerializerOptions, cancellationToken)
            ?? new LauncherSettings();
    }
}
