namespace ZalviTec.Core;

/// <summary>
/// Joins local and remote paths so that no relative part can leave its root.
/// </summary>
public static class SafePaths
{
    static StringComparison Comparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static string ResolveUnderRoot(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new InvalidDataException("Path must be relative: " + relative);
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string path = Path.GetFullPath(Path.Combine(fullRoot, relative));
        // The separator stops a sibling such as root2 from counting as inside root.
        if (!path.StartsWith(fullRoot + Path.DirectorySeparatorChar, Comparison))
            throw new InvalidDataException("Path leaves its root: " + relative);
        return path;
    }

    public static Uri Combine(Uri baseUri, params string[] segments)
    {
        string text = baseUri.AbsoluteUri.TrimEnd('/');
        foreach (string segment in segments)
        {
            if (segment is "" or "." or ".." || segment.Contains('/') || segment.Contains('\\'))
                throw new InvalidDataException("Invalid path segment: " + segment);
            text += "/" + Uri.EscapeDataString(segment);
        }
        return new Uri(text);
    }

    /// <summary>
    /// A manifest path such as linux64/Data/a.bin is split at its slashes and each part escaped.
    /// </summary>
    public static Uri CombineManifestPath(Uri repository, string channel, string path) =>
        Combine(repository, [channel, .. path.Split('/')]);
}
