/*
 * Saving writes a versioned record to a uniquely named temporary file and moves it over
 * project.json; loading gives true only for a readable schema-1 record naming blazemen, and false
 * when the file is missing, malformed or names gunmen.
 */
using System.Text.Json;
using static System.Text.Json.JsonSerializer;

namespace ZalviTec.Core;

/// <summary>
/// Persists the chosen game (Gunmen or BlazeMen) as project.json.
/// </summary>
public static class LauncherProjectStore
{
    public static bool LoadBlazeSelection(string directory)
    {
        string path = Path.Combine(directory, "project.json");
        if (!File.Exists(path)) return false;
        try {
            return Deserialize<Preference>(File.ReadAllText(path)) is { Schema: 1, Project: "blazemen" };
        } catch (JsonException) {
            return false;
        }
    }

    public static void SaveSelection(string directory, bool blaze)
    {
        Directory.CreateDirectory(directory);
        string temporary = Path.Combine(directory, "project-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            File.WriteAllText(temporary, Serialize(new Preference(1, blaze ? "blazemen" : "gunmen")));
            // Replacing by move means a reader finds the whole old or new record; the finally
            // deletes the temporary file only when the move did not happen.
            File.Move(temporary, Path.Combine(directory, "project.json"), true);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    sealed record Preference(int Schema, string Project);
}
