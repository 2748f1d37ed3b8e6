/*
 * Runs a Windows game client under Wine, keeping its state in a profile folder under root.
 * FindExecutable locates the wine binary. PrepareAsync runs a probe program that creates the Wine
 * prefix and Documents folder, and it should finish before Launch starts the client. Both calls
 * build their process through StartInfo, which sets the shared environment and strips inherited
 * token variables. Launch then adds the session tokens itself.
 */
using System.Diagnostics;
using System.Linq;

namespace ZalviTec.AvaloniaMockup;

/// <summary>BlazeMen's own Win32 client through Its sealed Wine prefix.</summary>
internal sealed class WineGame(string executable, string root)
{
    private string Profile => Path.Combine(root, ".blaze-userdata");
    /// <summary>
    /// A non-blank override variable is used only if it is a fully qualified path to an existing
    /// file. Otherwise the result is null, with no PATH fallback. Without the override, the result
    /// is the first fully qualified PATH entry that contains a "wine" file, and relative entries
    /// are skipped.
    /// </summary>
    internal static string? FindExecutable() =>
        Environment.GetEnvironmentVariable("GUNMEN_PILOT_WINE") is { } requested && !string.IsNullOrWhiteSpace(requested) ?
            Path.IsPathFullyQualified(requested) && File.Exists(requested) ? requested : null :
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Where(Path.IsPathFullyQualified).Select(x => Path.Combine(x, "wine")).FirstOrDefault(File.Exists);

    /// <summary>
    /// Maps a Unix path onto Wine's Z: drive: "/home/a/x" becomes "Z:\home\a\x".
    /// </summary>
    private static string WinePath(string path) => "Z:" + path.Replace('/', '\\');

    private ProcessStartInfo StartInfo(string file)
    {
        var info = new ProcessStartInfo(executable) { WorkingDirectory = root, UseShellExecute = false };
        info.ArgumentList.Add(WelleRa.Installer.SafePath(root, file));
        info.Environment["WINEPREFIX"] = Path.Combine(Profile, "wine");
        info.Environment["BLAZE_NATIVE_DOCUMENTS"] = WinePath(Path.Combine(Profile, "Documents"));
        info.Environment["BLAZE_NATIVE_STATUS_PATH"] = WinePath(Path.Combine(Profile, "native-transport.log"));
        // These inherited variables are removed so the parent's values never reach Wine. Launch
        // sets the token and route variables explicitly when it needs them.
        foreach (var name in new[]
                 { "GUNMEN_TOKEN", "BLAZE_NATIVE_TICKET", "BLAZE_FINDER_TOKEN", "BLAZE_WARROOM_TOKEN",
                   "BLAZE_NATIVE_ROUTE", "WINEARCH" })
            info.Environment.Remove(name);
        return info;
    }

    internal async Task PrepareAsync(CancellationToken ct)
    {
        WelleRa.Game.EnsureNotRunning(root);
        WelleRa.VerifiedCleanup.BoundNativeLog(root);
        var documents = Path.Combine(Profile, "Documents");
        var prefix = Path.Combine(Profile, "wine");
        WelleRa.Installer.NoReparse(documents);
        WelleRa.Installer.NoReparse(prefix);
        // Paths of 260 or more characters are rejected, because the Windows client receives the
        // Documents folder as this Z: path.
        if (WinePath(documents).Length >= 260)
            throw new InvalidOperationException("The BlazeMen profile path is too long. Use a shorter XDG_DATA_HOME.");
        Directory.CreateDirectory(documents);

        var probeStart = StartInfo("BlazeProfile.exe");
        probeStart.RedirectStandardOutput = true;
        // This check runs before the probe starts, because the probe creates drive_c. A first boot
        // gets 5 minutes; later runs get 2.
        var firstBoot = !Directory.Exists(Path.Combine(prefix, "drive_c"));
        using var probe = Process.Start(probeStart) ??
            throw new InvalidOperationException("Could not start Wine.");
        // The linked source ends the wait either when the caller cancels or when the deadline
        // passes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(firstBoot ? 5 : 2));
        try
        {
            var output = await probe.StandardOutput.ReadToEndAsync(deadline.Token);
            await probe.WaitForExitAsync(deadline.Token);
            // Success requires exit code 0 and output that is exactly "BlazeProfile ready" after
            // trimming.
            if (probe.ExitCode != 0 || !output.Trim().Equals("BlazeProfile ready", StringComparison.Ordinal))
                throw new InvalidOperationException("Wine could not prepare the BlazeMen profile. Check 32-bit game support in Wine.");
            ct.ThrowIfCancellationRequested();
            WelleRa.FirstRunAudio.Prepare(documents);
        }
        finally
        {
            // On a timeout, a cancellation or a failed read, the probe may still be running, so it
            // is killed here rather than left behind.
            if (!probe.HasExited)
                probe.Kill();
        }
    }

    /// <summary>Starts one reviewed BlazeMen instance with Its live account state in Its environment.</summary>
    internal Process Launch(WelleRa.GameSession session, bool reserve, string? language = null)
    {
        if (string.IsNullOrWhiteSpace(session.BootstrapHero))
            throw new InvalidOperationException("The server did not provide an account entry hero.");
        var start = StartInfo("BFHeroes.exe");
        // A null token is skipped, except the native ticket, which is required. Any value given
        // must be exactly 43 characters of ASCII letters, digits, '-' or '_'.
        void SetToken(string name, string? value)
        {
            if (value is null && name != "BLAZE_NATIVE_TICKET")
                return;
            if (value is null || value.Length != 43 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
                throw new InvalidOperationException("Invalid BlazeMen session ticket.");
            start.Environment[name] = value;
        }
        SetToken("BLAZE_NATIVE_TICKET", session.Ticket);
        SetToken("BLAZE_FINDER_TOKEN", session.FinderToken);
        SetToken("BLAZE_WARROOM_TOKEN", session.WarRoomToken);
        if (reserve) start.Environment["BLAZE_NATIVE_ROUTE"] = "reserve";
        // The fourth argument tells AddArguments whether a war-room token was supplied.
        WelleRa.Game.AddArguments(start, session.BootstrapHero, true, session.WarRoomToken is not null, language);
        return Process.Start(start) ?? throw new InvalidOperationException("Could not start BlazeMen in Wine.");
    }
}
