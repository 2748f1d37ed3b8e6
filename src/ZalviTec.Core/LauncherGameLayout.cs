/*
 * Locates the Gunmen game folder and moves an installation from the older default folder "game" to
 * games/Gunmen under the portable root. ResolveGunmenDirectory keeps the configured path unless it
 * is the legacy default and nothing exists there, in which case it returns the new location.
 * Prepare makes the move only when the old folder exists and the destination does not. The old
 * folder must also be empty or look like a Unity Gunmen build, have no game process running from
 * it, and contain no reparse points. Any doubt leaves the original folder in place.
 */
using System.Diagnostics;

namespace ZalviTec.Core;

public static class LauncherGameLayout
{
    public const string GunmenRelativePath = "games/Gunmen";
    public const string BlazeMenRelativePath = "games/BlazeMen";

    private static bool UsesLegacyDefault(LauncherSettings settings) =>
        string.Equals(settings.InstallDirectory.Replace('\\', '/').TrimEnd('/'), "game",
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public static string ResolveGunmenDirectory(LauncherSettings settings)
    {
        string configured = Environment.ExpandEnvironmentVariables(settings.InstallDirectory);
        // Relative paths are anchored at the portable root, not the current working directory.
        string path = Path.GetFullPath(Path.IsPathRooted(configured)
            ? configured : Path.Combine(settings.PortableRoot, configured));
        return !UsesLegacyDefault(settings) || Directory.Exists(path) || File.Exists(path)
            ? path : Path.GetFullPath(Path.Combine(settings.PortableRoot, "games", "Gunmen"));
    }

    public static bool Prepare(LauncherSettings settings)
    {
        if (!UsesLegacyDefault(settings)) return false;
        try
        {
            string legacy = SafePaths.ResolveUnderRoot(settings.PortableRoot, "game");
            string destination = SafePaths.ResolveUnderRoot(settings.PortableRoot, GunmenRelativePath);
            if (!Directory.Exists(legacy)) return false;
            if (Directory.Exists(destination) || File.Exists(destination))
            {
                Trace.TraceWarning(
                    "Gunmen folder migration deferred: destination already exists; legacy installation retained.");
                return false;
            }
            // An empty legacy folder is still moved even though it does not look like Gunmen.
            if ((!LooksLikeGunmen(legacy) && Directory.EnumerateFileSystemEntries(legacy).Any()) ||
                GameIsRunning(legacy) || ContainsLinks(legacy)) return false;
            // Creates the games parent folder so Directory.Move has a place to put the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            Directory.Move(legacy, destination);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException ||
                                   ex is UnauthorizedAccessException)
        {
            Trace.TraceWarning("Gunmen folder migration deferred; original installation retained: {0}",
                ex.GetType().Name);
            return false;
        }
    }

    static bool LooksLikeGunmen(string root) =>
        Directory.Exists(Path.Combine(root, "GunmenProject_Data")) && (
            File.Exists(Path.Combine(root, "GunmenProject.exe")) &&
            File.Exists(Path.Combine(root, "UnityPlayer.dll")) ||
            (File.Exists(Path.Combine(root, "GunmenProject.x86_64")) ||
             File.Exists(Path.Combine(root, "GunmenProject"))) &&
            File.Exists(Path.Combine(root, "UnityPlayer.so")));

    static bool ContainsLinks(string root)
    {
        Stack<string> pending = new([root]);
        while (pending.Count > 0) foreach (string item in
            Directory.EnumerateFileSystemEntries(pending.Pop()))
        {
            FileAttributes attributes = File.GetAttributes(item);
            // Any symbolic link or junction cancels the move, and a linked directory is never
            // descended into because this check returns first.
            if ((attributes & FileAttributes.ReparsePoint) != 0) return true;
            if ((attributes & FileAttributes.Directory) != 0) pending.Push(item);
        }
        return false;
    }

    static bool GameIsRunning(string directory)
    {
        // The trailing separator keeps a sibling such as game2 from matching as a prefix of game.
        string expected = Path.GetFullPath(directory)
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Processes that exit or deny access during inspection throw and are skipped, and each
        // Process is disposed either way.
        foreach (Process process in Process.GetProcesses()) using (process) try
        {
            if (process.ProcessName.StartsWith("GunmenProject", StringComparison.OrdinalIgnoreCase) &&
                process.MainModule?.FileName is { } path &&
                path.StartsWith(expected, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception ||
                                   ex is InvalidOperationException || ex is IOException ||
                                   ex is UnauthorizedAccessException) { }
        return false;
    }
}
