using System.Diagnostics;

namespace ZalviTec.Core;

/// <summary>
/// Applies a VCDIFF patch with Debian's xdelta3 program.
/// </summary>
public sealed class GameDeltaPatcher
{
    private readonly string _program;

    private GameDeltaPatcher(string program) => _program = program;

    /// <summary>
    /// Null when no xdelta3 is installed, so every changed file takes the full download.
    /// </summary>
    public static GameDeltaPatcher? Create()
    {
        var found = (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, "xdelta3"))
            .FirstOrDefault(File.Exists);
        return found is null ? null : new GameDeltaPatcher(found);
    }

    /// <summary>
    /// Writes the patched file to output; false when xdelta3 refuses the patch or the base.
    /// </summary>
    public async Task<bool> ApplyAsync(string basePath, string patchPath, string output, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(_program) { UseShellExecute = false, RedirectStandardError = true };
        foreach (var argument in new[] { "-d", "-f", "-s", basePath, patchPath, output })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start xdelta3.");
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill();
            throw;
        }
        await errors;
        return process.ExitCode == 0;
    }
}

public sealed partial class GameUpdateService
{
    /// <summary>
    /// Downloads the patch, applies it to the installed file into the staging path and checks the
    /// result against the manifest hash; false lets the caller take the full file instead.
    /// </summary>
    private async Task<bool> TryStageDeltaAsync(
        GameDeltaPatcher patcher,
        PendingFile pending,
        Uri uri,
        string token,
        string deltaRoot,
        string localPath,
        IProgress<long> progress,
        CancellationToken cancellationToken)
    {
        var delta = pending.Delta!;
        var patchPath = Path.Combine(deltaRoot, Guid.NewGuid().ToString("N") + ".vcdiff");
        try
        {
            await _apiClient.DownloadAsync(uri, token, patchPath, delta.Size, progress, cancellationToken);
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            if (!await patcher.ApplyAsync(pending.LocalPath, patchPath, localPath, cancellationToken))
                return false;
            var hash = await FileIntegrity.Sha256Async(localPath, cancellationToken);
            return FileIntegrity.FixedTimeEquals(hash, pending.File.Hash);
        }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested &&
                                      error is HttpRequestException or IOException or InvalidDataException
                                          or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Trace.TraceWarning("Delta patch failed for {0}: {1}", pending.File.Path, error.GetType().Name);
            return false;
        }
        finally
        {
            if (File.Exists(patchPath)) File.Delete(patchPath);
        }
    }
}
