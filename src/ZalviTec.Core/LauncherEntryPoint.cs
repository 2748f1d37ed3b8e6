/*
 * Names the game's launch file per platform and resolves it under an install root, treating the
 * current name and, on Windows, the legacy name as interchangeable. Linux compares names
 * case-sensitively.
 */
namespace ZalviTec.Core;

public static class LauncherEntryPoint
{
    public static string FileName =>
        OperatingSystem.IsLinux() ? "Gunmen" : "Gunmen.exe";
    public const string LegacyFileName = "GunmenBootstrap.exe";

    static StringComparison Comparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    public static bool CompatibleNames(string left, string right) =>
        string.Equals(left, right, Comparison) ||
        KnownName(left) && KnownName(right);

    static bool KnownName(string value) =>
        string.Equals(value, FileName, Comparison) ||
        OperatingSystem.IsWindows() && string.Equals(value, LegacyFileName, Comparison);

    public static string Resolve(string root, string configuredName)
    {
        // For a known name the current file wins over the legacy one, and the configured name is
        // the fallback when neither exists.
        if (KnownName(configuredName))
        {
            string preferred = SafePaths.ResolveUnderRoot(root, FileName);
            if (File.Exists(preferred)) return preferred;
            string legacy = SafePaths.ResolveUnderRoot(root, LegacyFileName);
            if (OperatingSystem.IsWindows() && File.Exists(legacy)) return legacy;
        }
        return SafePaths.ResolveUnderRoot(root, configuredName);
    }
}
