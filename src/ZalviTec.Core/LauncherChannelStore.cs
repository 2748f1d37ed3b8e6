/*
 * Persists the launcher's channel choice as a small JSON file carrying a schema number. LoadAsync
 * reads the current directory first and tries older folders only when that file is absent.
 * SaveAsync writes a uniquely named temporary file and then moves it over the destination, so
 * readers see either the whole old file or the whole new one.
 */
using System.Text.Json;
using static System.Text.Json.JsonSerializer;

namespace ZalviTec.Core;

public sealed class LauncherChannelStore(string directory, params string[] legacyDirectories)
{
    readonly string _directory = Path.GetFullPath(directory);

    public async Task<LauncherChannel> LoadAsync(CancellationToken cancellationToken)
    {
        string path = Path.Combine(_directory, "channel.json");
        if (File.Exists(path))
            return await ReadPreferenceAsync(path, cancellationToken) ?? LauncherChannel.Primary;
        foreach (string file in legacyDirectories.Select(folder => Path.Combine(folder, "channel.json"))
            .OrderByDescending(File.GetLastWriteTimeUtc)) {
            LauncherChannel? channel = await ReadPreferenceAsync(file, cancellationToken);
            if (channel is not null) return channel.Value;
        }
        return LauncherChannel.Primary;
    }

    static async Task<LauncherChannel?> ReadPreferenceAsync(
        string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        try {
            await using FileStream input = File.OpenRead(path);
            Preference? preference = await DeserializeAsync<Preference>(
                input, cancellationToken: cancellationToken);
            // Only schema 1 with exactly "reserve" or "primary" counts, and anything else is
            // treated as no preference.
            return preference is { Schema: 1 } ? preference.Channel switch {
                "reserve" => LauncherChannel.Reserve,
                "primary" => LauncherChannel.Primary,
                _ => null
            } : null;
        } catch (JsonException) {
            return null;
        }
    }

    public async Task SaveAsync(LauncherChannel channel, CancellationToken cancellationToken)
    {
        if (channel is not (LauncherChannel.Primary or LauncherChannel.Reserve))
            throw new ArgumentOutOfRangeException(nameof(channel));
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(_directory);
        string destination = Path.Combine(_directory, "channel.json");
        string temporary = Path.Combine(_directory,
            "channel-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await SerializeAsync(output, new Preference(1,
                    channel == LauncherChannel.Reserve ? "reserve" : "primary"),
                    cancellationToken: cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, destination, true);
        } finally {
            // Removes the temporary file when serialization or the move failed or was cancelled,
            // because after a successful move it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    sealed record Preference(int Schema, string Channel);
}
