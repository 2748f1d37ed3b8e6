/*
 * Keeps a second copy of the game from running out of the same folder, and launches the game with
 * a private profile. Launch first runs the BlazeProfile helper under a redirected home, temp and
 * Documents environment and waits for its ready line. It then seeds the audio settings and starts
 * the requested executable with the same redirection, plus any session tokens and the command-line
 * arguments. SetEnvironment builds both environments, so the helper and the game see the same
 * folders, while the tokens reach only the game.
 */
using System.Diagnostics;

namespace WelleRa;

internal static class Game
{
    internal static void EnsureNotRunning(string root)
    {
        // The path is made absolute so it can be compared against the full paths of running
        // processes.
        root = Path.GetFullPath(root);
        if (OperatingSystem.IsLinux())
        {
            foreach (var process in Process.GetProcessesByName("BFHeroes.exe"))
            using (process)
            {
                // A process that exits or cannot be read during the scan is skipped and does not
                // block the launch.
                try
                {
                    var executable = Path.Combine(root, "BFHeroes.exe");
                    // Each line of /proc/<id>/maps ends with the mapped file's path after a space,
                    // so only a process that has this folder's BFHeroes.exe mapped counts as
                    // running from the root.
                    var runsFromRoot = File.ReadLines($"/proc/{process.Id}/maps")
                        .Any(line => line.EndsWith(" " + executable, StringComparison.Ordinal));
                    if (runsFromRoot) throw new InvalidOperationException("Close BlazeMen before updating or launching it again.");
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
            // On Linux the module-path check below is not run.
            return;
        }
        // Process names carry no extension, so each executable is looked up by its bare name and
        // then matched by full path, ignoring case.
        foreach (var exe in new[] { "BFHeroes.exe", "BFHeroes_datapatch_meshport3660_native_soldier_gate_20260716.exe" })
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        using (p)
        {
            // An access denial arrives as Win32Exception and becomes a retryable IOException. An
            // InvalidOperationException is swallowed only once the process has exited, so the
            // close-window error for a live process still escapes.
            try
            {
                if (string.Equals(p.MainModule?.FileName, Path.Combine(root, exe), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Close this game's window before updating or launching it again. No other process was stopped.");
            }
            catch (System.ComponentModel.Win32Exception)
            { throw new IOException("A game process could not be checked. Close its window and retry; no process was stopped."); }
            catch (InvalidOperationException) when (p.HasExited) { }
        }
    }

    internal static async Task<Process> Launch(string root, string executable, string hero, CancellationToken ct,
        string? nativeTicket = null, string? finderToken = null, string? warRoomToken = null,
        bool useRelay = false, string? language = null)
    {
        // The checks run before any folder is created: the root must not be a reparse point, no
        // copy may run from it, and the native log is bounded.
        root = Path.GetFullPath(root);
        Installer.NoReparse(root);
        EnsureNotRunning(root);
        VerifiedCleanup.BoundNativeLog(root);
        var user = Path.Combine(root, ".blaze-userdata");
        var documents = Path.Combine(user, "Documents");
        Installer.NoReparse(documents);
        Directory.CreateDirectory(documents);
        // A Documents path at or beyond the classic 260-character Windows MAX_PATH is refused.
        if (documents.Length >= 260) throw new InvalidOperationException("The client folder path is too long for this legacy game. Choose a shorter client folder.");
        // A one-byte probe proves that Documents is writable; DeleteOnClose removes it when the
        // stream closes.
        var write = Path.Combine(documents, ".blaze-write-" + Guid.NewGuid().ToString("N"));
        using (var probe = new FileStream(write, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
        { probe.WriteByte(0); }
        var temp = Path.Combine(user, "Temp");
        Installer.NoReparse(temp);
        Directory.CreateDirectory(temp);
        // The helper runs hidden with its stdout captured, under the same redirected folders but
        // without tokens, because gameProcess is false.
        var info = new ProcessStartInfo(Installer.SafePath(root, "BlazeProfile.exe"))
        { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        SetEnvironment(info, false, useRelay, nativeTicket, finderToken, warRoomToken, user, temp, documents);
        using (var process = Process.Start(info) ?? throw new InvalidOperationException("Could not verify the Documents folder."))
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The linked source keeps the caller's cancellation and adds a 15-second limit
            // covering both the output read and the exit wait.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            // A cancellation not caused by the caller means the deadline fired, and it is reported
            // as a timeout. The finally step kills a helper that is still running.
            try
            {
                // Success needs exit code 0 and trimmed output exactly equal to the ready line.
                var actual = (await process.StandardOutput.ReadToEndAsync(deadline.Token)).Trim();
                await process.WaitForExitAsync(deadline.Token);
                if (process.ExitCode != 0 || actual != "BlazeProfile ready")
                    throw new InvalidOperationException($"Client profile preparation failed (code {process.ExitCode}). Click Download / repair client; no Windows folders or settings were changed.");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new InvalidOperationException("Client profile preparation timed out. No Windows folders or settings were changed."); }
            finally { if (!process.HasExited) { process.Kill(); await process.WaitForExitAsync(CancellationToken.None); } }
        }
        // Stops before writing settings or starting the game if the caller cancelled after the
        // helper finished.
        ct.ThrowIfCancellationRequested();
        FirstRunAudio.Prepare(documents);
        info = new ProcessStartInfo(Installer.SafePath(root, executable)) { WorkingDirectory = root, UseShellExecute = false };
        SetEnvironment(info, true, useRelay, nativeTicket, finderToken, warRoomToken, user, temp, documents);
        // A native session is signalled by the presence of a ticket, and the War Room by its
        // token.
        AddArguments(info, hero, nativeTicket is not null, warRoomToken is not null, language);
        return Process.Start(info) ?? throw new InvalidOperationException("Could not start the client.");
    }

    internal static void AddArguments(ProcessStartInfo start, string hero, bool nativeSession, bool warRoom, string? language = null)
    {
        // Native sessions reach the API origin over https; otherwise the game uses plain http to
        // 127.0.0.1.
        string[] arguments =
        [
            "+sessionId", "client", "+soldierName", hero, "+magma", "1",
            "+magmaProtocol", nativeSession ? "https" : "http",
            "+magmaHost", nativeSession ? Api.Origin.Host : "127.0.0.1",
            "+punkbuster", "0", "+developer", "1", "+windowed", "1",
            "+szx", "1280", "+szy", "720"
        ];
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.ArgumentList.Add("+lang");
        // For example, language de yields +lang GER_DE, and null or an unknown code yields ENG_US.
        start.ArgumentList.Add(GameLanguage.Resolve(start.WorkingDirectory, language));
        // The site host is added only when both a native session and a War Room token are present.
        if (nativeSession && warRoom) { start.ArgumentList.Add("+webSiteHostName"); start.ArgumentList.Add(Api.Origin.Host); }
    }

    private static void SetEnvironment(ProcessStartInfo info, bool gameProcess, bool useRelay,
        string? nativeTicket, string? finderToken, string? warRoomToken, string user, string temp, string documents)
    {
        // Profile variables all point into the private user folder, so lookups through them land
        // there.
        info.Environment["USERPROFILE"] = user;
        info.Environment["HOME"] = user;
        var drive = Path.GetPathRoot(user)!;
        info.Environment["HOMEDRIVE"] = drive.TrimEnd('\\');
        // For a user folder of C:\g\.blaze-userdata the root is C:\, giving HOMEDRIVE C: and
        // HOMEPATH \g\.blaze-userdata.
        info.Environment["HOMEPATH"] = @"\" + user[drive.Length..];
        info.Environment["APPDATA"] = Path.Combine(user, "AppData", "Roaming");
        info.Environment["LOCALAPPDATA"] = Path.Combine(user, "AppData", "Local");
        info.Environment["TEMP"] = info.Environment["TMP"] = temp;
        info.Environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = Path.Combine(user, "dotnet-bundle");
        info.Environment["BLAZE_NATIVE_DOCUMENTS"] = documents;
        // Inherited BLAZE variables are cleared first, so only the values passed in this call
        // reach the child; the helper ends up with none of them.
        info.Environment.Remove("BLAZE_NATIVE_TICKET");
        info.Environment.Remove("BLAZE_NATIVE_STATUS_PATH"); info.Environment.Remove("BLAZE_FINDER_TOKEN");
        info.Environment.Remove("BLAZE_WARROOM_TOKEN");
        info.Environment.Remove("BLAZE_NATIVE_ROUTE");
        if (gameProcess && useRelay) info.Environment["BLAZE_NATIVE_ROUTE"] = "reserve";
        if (gameProcess && nativeTicket is not null)
        {
            info.Environment["BLAZE_NATIVE_TICKET"] = nativeTicket;
            // The status log path is set only together with a ticket.
            info.Environment["BLAZE_NATIVE_STATUS_PATH"] = Path.Combine(user, "native-transport.log");
        }
        if (gameProcess && finderToken is not null)
        {
            // A token must be exactly 43 letters, digits, underscores or hyphens, the shape of
            // unpadded base64url for 32 bytes; anything else stops the game from being started.
            if (finderToken.Length != 43 || finderToken.Any(p => !char.IsAsciiLetterOrDigit(p) && p is not ('_' or '-')))
                throw new InvalidOperationException("Invalid Finder session.");
            info.Environment["BLAZE_FINDER_TOKEN"] = finderToken;
        }
        if (gameProcess && warRoomToken is not null)
        {
            if (warRoomToken.Length != 43 || warRoomToken.Any(p => !char.IsAsciiLetterOrDigit(p) && p is not ('_' or '-')))
                throw new InvalidOperationException("Invalid War Room session.");
            info.Environment["BLAZE_WARROOM_TOKEN"] = warRoomToken;
        }
        // Both AppData folders are checked for reparse points before they are created.
        Installer.NoReparse(info.Environment["APPDATA"]!);
        Installer.NoReparse(info.Environment["LOCALAPPDATA"]!);
        Directory.CreateDirectory(info.Environment["APPDATA"]!);
        Directory.CreateDirectory(info.Environment["LOCALAPPDATA"]!);
    }
}
