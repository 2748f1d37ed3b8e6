using System.Text.Json;

namespace ZalviTec.Core;

/// <summary>
/// Removes launcher folders under versions/ that are neither current.json's, pending.json's nor
/// the running one's; the bootstrapper is never removed.
/// </summary>
public static class LauncherVersionCleanup
{
    public static void Run(string root, string baseDirectory, LauncherSettings settings)
    {
        var versions = Path.GetFullPath(Path.Combine(root, LauncherUpdateService.VersionsDirectory));
        if (!Directory.Exists(versions)) return;
        var current = Read<CurrentLauncher>(root, LauncherUpdateService.CurrentFileName);
        // Without a current version no folder is known to be unused.
        if (string.IsNullOrEmpty(current?.Version)) return;
        var pending = Read<PendingLauncherUpdate>(root, LauncherUpdateService.PendingFileName);
        var kept = new List<string>
        {
            Path.Combine(versions, current.Version),
            Path.Combine(root, current.Executable),
            baseDirectory,
            LauncherEntryPoint.Resolve(root, settings.BootstrapperFileName),
        };
        if (!string.IsNullOrEmpty(pending?.StagedDirectory)) kept.Add(Path.Combine(root, pending.StagedDirectory));
        foreach (var folder in Directory.GetDirectories(versions))
        {
            if (!kept.Any(path => Within(path, folder))) Directory.Delete(folder, true);
        }
    }

    private static T? Read<T>(string root, string name) where T : class
    {
        var path = Path.Combine(root, name);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), LauncherSettingsStore.SerializerOptions)
            : null;
    }

    /// <summary>
    /// The separator stops a sibling such as 1.1.30 from counting as inside 1.1.3.
    /// </summary>
    private static bool Within(string path, string folder)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return full == folder || full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}
