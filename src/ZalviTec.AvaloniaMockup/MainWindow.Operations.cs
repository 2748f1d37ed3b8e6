/*
 * Runs the launcher window's long operations and keeps its controls in step with them: sign-in,
 * the shared launcher self-update, installing or verifying and then launching the BlazeMen client,
 * watching a running game, and switching channels. Each operation passes through RunOperation. It
 * keeps one CancellationTokenSource in _cancellation and the running task in _operation, turns
 * failures into status messages and ends with SetBusy(false). SetBusy and SetStatus record state
 * in _busy, _status, _statusArgs and _error, and both end in ApplyLocalization, which redraws
 * texts and colours from those fields. The flags _busy, _switching and _game gate the click, key
 * and close handlers, and a rate-limit countdown in _retrySeconds, _retryClock and _retryTimer
 * disables the primary button while the Gunmen project is selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform;
using ZalviTec.App.Localization;
using ZalviTec.Core;
using System.Text.Json;
using System.Diagnostics;
using System.Net.Http.Json;

namespace ZalviTec.AvaloniaMockup;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns false without contacting anything unless this is a managed installation, the
    /// connection allows channel selection and no game is running. When the signed update is
    /// applied it shows the restart status and closes the window, and returns true so the caller
    /// stops.
    /// </summary>
    async Task<bool> TrySharedLauncherUpdateAsync(CancellationToken ct)
    {
        if (!_managedInstallation || _connection?.CanSelectChannel != true || _game is not null) return false;
        if (!await new LauncherUpdateService(new LauncherApiClient(_http))
            .TrySignedUpdateAsync(_connection.ActiveSettings, _connection.InstallationSettings, WelleRa.Installer.PublicKey(), _root,
                new Progress<UpdateProgress>(ShowProgress), ct))
            return false;
        SetStatus("RestartUpdate");
        // Clearing busy before Close matters: MainWindowClosing refuses to close while _busy is
        // set, so without this the window would stay open.
        SetBusy(false);
        Close();
        return true;
    }

    /// <summary>
    /// Signs in when needed, gives the launcher update a chance, then installs or verifies the
    /// client. With launch false it only checks for heroes; with launch true it prepares Wine and
    /// starts the game. Passing repair as true forces a full install even when the completion
    /// marker says the archive finished.
    /// </summary>
    async Task BlazeAsync(string username, string password, bool launch, CancellationToken ct, bool repair = false)
    {
        // The Api instance is reused across calls until ResetSessions disposes it; its second
        // argument is true only on the Reserve channel.
        var api = _blaze ??= new WelleRa.Api(null, _channel == LauncherChannel.Reserve);
        if (api.NeedsPasswordLogin)
        {
            SetStatus("SigningIn");
            await api.Login(username, password, ct, false);
            await RememberAccountAsync(username, password, ct);
        }
        // The update check runs after sign-in; when it closes the window, nothing more may run
        // here.
        if (await TrySharedLauncherUpdateAsync(ct)) return;
        var installer = new WelleRa.Installer(api);
        // Wine is looked up before any install work, so a missing runtime fails at once instead of
        // after a long download.
        var wine = launch ? WineGame.FindExecutable() : null;
        if (launch && wine is null) { Error("Message", "BlazeMen needs Wine with 32-bit game support. Install Wine or set GUNMEN_PILOT_WINE to its absolute path."); return; }
        SetStatus("Message", "Verifying the signed BlazeMen client…");
        var markerPath = Path.Combine(BlazeRoot, ".wellera-install.json");
        WelleRa.Installer.NoReparse(markerPath);
        var installComplete = File.Exists(markerPath);
        if (installComplete)
        {
            using var marker = JsonDocument.Parse(await File.ReadAllTextAsync(markerPath, ct));
            // Only a marker whose "archiveCompleted" property is the JSON value true counts; a
            // missing property, false or any other type leads to a full install.
            installComplete = marker.RootElement.TryGetProperty("archiveCompleted", out var complete)
                              && complete.ValueKind == JsonValueKind.True;
        }
        // A completed marker without repair only runs VerifyCritical; any other case runs the full
        // Install. Both run on the thread pool so the window stays responsive.
        if (installComplete && !repair) await Task.Run(() => installer.VerifyCritical(BlazeRoot, ct), ct);
        else
        {
            // Progress<T> posts each report to the UI thread it was created on. Reports that
            // arrive after cancellation are dropped so they cannot overwrite the "Cancelled"
            // status that RunOperation sets.
            var progress = new Progress<WelleRa.ProgressInfo>(value =>
            {
                if (ct.IsCancellationRequested) return;
                UpdateProgress.Value = Math.Clamp(value.Percent, 0, 100);
                SetStatus("Message", value.Message);
            });
            await Task.Run(() => installer.Install(BlazeRoot, progress, ct), ct);
        }
        if (!launch)
        {
            var heroes = await api.Send<WelleRa.HeroList>(HttpMethod.Get, "/api/heroes", null, ct);
            // The client counts as ready only when the account has at least one hero.
            _blazeReady = heroes.Heroes.Length > 0;
            UpdateProgress.Value = 100;
            SetStatus("Message", _blazeReady
                ? "BlazeMen verified. Wine support is experimental; the game may exit before its menu."
                : "Client verified. Create a BlazeMen hero before playing.");
            return;
        }
        var runtime = new WineGame(wine!, BlazeRoot);
        await WelleRa.MenuCompatibility.ApplyAsync(BlazeRoot, ct);
        SetStatus("Message", "Preparing the BlazeMen Wine profile…");
        await runtime.PrepareAsync(ct);
        // The play session is opened on the server before launch. If Launch or WatchGame throws,
        // the session is ended before the exception is rethrown, so it is not left open.
        var session = await api.Send<WelleRa.GameSession>(HttpMethod.Post, "/api/play", new { }, ct);
        try { WatchGame(runtime.Launch(session, _channel == LauncherChannel.Reserve, _localization.LanguageCode), "BlazeMen", api); }
        catch { await EndBlazeSessionAsync(api); throw; }
    }
    /// <summary>
    /// Does nothing when this username is already recorded. Credentials are saved only when the box
    /// is checked and the store is available. An IOException only sets a tooltip, so a failed save
    /// never fails the sign-in.
    /// </summary>
    async Task RememberAccountAsync(string username, string password, CancellationToken ct)
    {
        if (_account == username) return;
        _account = username;
        if (RememberBox.IsChecked == true && _accountStore?.Available == true)
        {
            try { await _accountStore.Save(username, password, ct); }
            catch (IOException) { ToolTip.SetTip(RememberBox, _localization.Text("SecureStorageUnavailable")); }
        }
    }
    /// <summary>
    /// Setting _game blocks sign-out, repair, channel switching and window closing until the game
    /// exits. Exit handling runs without being awaited.
    /// </summary>
    void WatchGame(Process? process, string name, WelleRa.Api? blaze = null)
    {
        _game = process;
        SetStatus("Message", $"{name} is running.");
        _ = OnGameExitAsync(process!, name, blaze);
    }
    /// <summary>
    /// The presence scope stays open for as long as the process runs. After exit, a BlazeMen
    /// session is ended and a non-zero exit code is shown as an error. The finally block clears
    /// _game and calls SetBusy with the current flag, so the controls re-enable.
    /// </summary>
    async Task OnGameExitAsync(Process process, string name, WelleRa.Api? blaze)
    {
        try
        {
            using (_discord.Play(blaze is null ? DiscordGame.Gunmen : DiscordGame.BlazeMen))
                await process.WaitForExitAsync();
            if (blaze is not null) await EndBlazeSessionAsync(blaze);
            if (process.ExitCode != 0) Error("LaunchError", $"{name} exited with code {process.ExitCode}.");
            else SetStatus(nameof(Ready));
        }
        finally { process.Dispose(); _game = null; SetBusy(_busy); }
    }
    static async Task EndBlazeSessionAsync(WelleRa.Api api)
    {
        // The 8-second deadline is separate from any operation token, so the session is still
        // ended after the user has cancelled.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // Only these failure types are swallowed, so cleanup on exit or after a failed launch does
        // not throw for them.
        try { await api.Send<JsonElement>(HttpMethod.Delete, "/api/play", null, deadline.Token); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or OperationCanceledException) { }
    }
    /// <summary>
    /// Publishes the token source and the task so that Cancel, window closing and channel switching
    /// can cancel and await the operation. It maps rate limits, other API failures, cancellation
    /// and any other exception to status messages.
    /// </summary>
    internal async Task RunOperation(Func<CancellationToken, Task> action)
    {
        using var cancel = new CancellationTokenSource();
        _cancellation = cancel;
        SetBusy(true);
        // The action starts only after SetBusy(true), so its synchronous part already sees the
        // busy controls.
        var operation = action(cancel.Token);
        _operation = operation;
        try { await operation; }
        catch (LauncherApiException ex) when (ex.Failure == LauncherApiFailure.RateLimited)
        {
            // The countdown that RefreshRetry shows each second, until RetryAfterSeconds pass.
            _retrySeconds = ex.RetryAfterSeconds.GetValueOrDefault();
            // Example: RetryAfterSeconds of 30 makes RefreshRetry show 30, 29 and so on, and end
            // at 0. A missing value gives 0, which ends the countdown on the first tick.
            _retryClock = Stopwatch.StartNew();
            _retryTimer.Start();
            Error(nameof(LauncherApiFailure.RateLimited), _retrySeconds);
        }
        catch (LauncherApiException ex) { Error(ex.Failure.ToString()); }
        catch (OperationCanceledException) { SetStatus("Cancelled"); }
        catch (Exception ex) { Error("Message", ex.Message); }
        finally { _operation = null; _cancellation = null; SetBusy(false); }
    }

    async void ProjectChanged(object? sender, RoutedEventArgs e)
    {
        // StatusText is null while the window is still being built; an unchecked radio button also
        // raises this event and is ignored.
        if (StatusText is null || sender is not RadioButton { IsChecked: true } || _busy || _switching) return;
        // The selection is stored only after initialization and outside preview. The progress and
        // status are then reset, and the newly selected project is prepared.
        _blazeSelected = sender == BlazeMenProject;
        if (_initialized && !Preview) LauncherProjectStore.SaveSelection(StateDirectory, _blazeSelected);
        UpdateProgress.Value = Ready ? 100 : 0;
        TransferText.Text = "";
        SetStatus(Ready ? nameof(Ready) : "EnterCredentials");
        SetBusy(false);
        await PrepareSelectedAsync();
    }
    async Task PrepareSelectedAsync()
    {
        // Preparation needs a recorded account, a non-empty password and a project that is not yet
        // ready. It never launches, and the Gunmen path is skipped while a rate-limit countdown is
        // running.
        if (Preview || !_initialized || _account is not { } user || PasswordBox.Text is not { Length: > 0 } password || Ready) return;
        if (_blazeSelected || _retryClock is null)
            await RunOperation(ct => _blazeSelected
                ? BlazeAsync(user, password, false, ct)
                : GunmenAsync(user, password, false, ct));
    }
    async void SignOutClick(object? sender, RoutedEventArgs e)
    {
        if (_busy || _switching || _game is not null) return;
        await RunOperation(async ct =>
        {
            // The finally block clears the local session, the fields and the stored credentials
            // even when Logout throws or is cancelled.
            try { if (_blaze is not null) await _blaze.Logout(ct); }
            finally
            {
                ResetSessions();
                _account = null;
                UsernameBox.Text = PasswordBox.Text = "";
                RememberBox.IsChecked = false;
                if (_accountStore?.Available == true) await _accountStore.Forget();
                SetStatus("EnterCredentials");
            }
        });
    }
    async void RepairClick(object? sender, RoutedEventArgs e)
    {
        // Repair applies only to BlazeMen with a signed-in account and a password, and runs
        // BlazeAsync with launch false and repair true.
        if (_busy || _switching || _game is not null || !_blazeSelected || _account is not { } user
            || PasswordBox.Text is not { Length: > 0 } password) return;
        await RunOperation(ct => BlazeAsync(user, password, false, ct, true));
    }
    /// <summary>
    /// Disposing and dropping _blaze makes the next BlazeAsync create a fresh Api for the current
    /// channel.
    /// </summary>
    void ResetSessions() { _token = null; _ready = null; _blaze?.Dispose(); _blaze = null; _blazeReady = false; UpdateProgress.Value = 0; TransferText.Text = ""; }

    async void ChannelKeyDown(object? sender, KeyEventArgs e)
    {
        // Add returns false for a key that is already held, which marks auto-repeat.
        // MainWindowKeyUp and OnMainWindowDeactivated remove keys from the set.
        var repeated = !_heldKeys.Add(e.Key);
        if (InstallationSettingsOverlay.IsVisible)
        {
            // While the settings overlay is open, only Escape is handled, and it closes the
            // overlay.
            if (e.Key == Key.Escape) { HideInstallationSettings(); e.Handled = true; }
            return;
        }
        if (_switching || _game is not null || (!Preview && _connection?.CanSelectChannel != true) || LanguagePicker.IsKeyboardFocusWithin) { _konami.Reset(); return; }
        var key = e.PhysicalKey switch
        {
            var value when value == PhysicalKey.ArrowUp => KonamiKey.Up,
            var value when value == PhysicalKey.ArrowDown => KonamiKey.Down,
            var value when value == PhysicalKey.ArrowLeft => KonamiKey.Left,
            var value when value == PhysicalKey.ArrowRight => KonamiKey.Right,
            var value when value == PhysicalKey.B => KonamiKey.B,
            var value when value == PhysicalKey.A => KonamiKey.A,
            var value when value == PhysicalKey.Enter => KonamiKey.Enter,
            _ => KonamiKey.Other
        };
        // The physical key position is tried first; the logical Key is used only when the position
        // maps to Other.
        key = key is not KonamiKey.Other ? key : e.Key switch
        {
            Key.Up => KonamiKey.Up,
            Key.Down => KonamiKey.Down,
            Key.Left => KonamiKey.Left,
            Key.Right => KonamiKey.Right,
            Key.B => KonamiKey.B,
            Key.A => KonamiKey.A,
            Key.Return => KonamiKey.Enter,
            _ => KonamiKey.Other
        };
        // The tracker gets a monotonic timestamp, whether the press is a repeat and whether any
        // modifier is held. Its result decides whether the event is marked handled.
        var result = _konami.Push(key, Stopwatch.GetElapsedTime(0), repeated, e.KeyModifiers != KeyModifiers.None);
        if (result.Consume) e.Handled = true;
        if (!result.Completed) return;
        // Each completed sequence toggles between the Primary and Reserve channels.
        var target = EffectiveReserve ? LauncherChannel.Primary : LauncherChannel.Reserve;
        var changed = false;
        // Setting _switching before the first await makes the other handlers and SetBusy treat the
        // window as busy for the whole switch.
        _switching = true;
        try
        {
            _cancellation?.Cancel();
            // Waits for the cancelled operation to unwind before the channel changes, so no
            // sign-in or install keeps running against the old channel's sessions.
            // RunOperation reports how it ended, so only its end is awaited here.
            if (_operation is not null) await Task.WhenAny(_operation);
            if (!Preview)
            {
                // The channel is saved before it is selected, so a failed save leaves both the
                // connection and _channel unchanged and shows ChannelSaveError.
                await _channelStore.SaveAsync(target, CancellationToken.None);
                _connection!.SelectChannel(target);
            }
            _channel = target;
            ResetSessions();
            SetStatus("EnterCredentials");
            if (!Preview) PlayChannelSound();
            changed = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error("ChannelSaveError"); }
        finally { _switching = false; SetBusy(false); }
        // This runs after the finally block, so _switching is already false and the controls
        // reflect the new channel.
        if (changed) await PrepareSelectedAsync();
    }

    void PlayChannelSound()
    {
        // Only the first player that exists is started, even if starting it fails. The process is
        // not awaited; disposing it only releases the handle.
        foreach (var player in new[] { "/usr/bin/pw-play", "/usr/bin/paplay", "/usr/bin/aplay" })
        {
            if (!File.Exists(player)) continue;
            try
            {
                var start = new ProcessStartInfo { FileName = player, UseShellExecute = false };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SettingsShotgun.wav"));
                using var process = Process.Start(start);
            }
            catch (System.ComponentModel.Win32Exception) { }
            break;
        }
    }

    /// <summary>
    /// Example: 5242880 of 10485760 bytes gives "5.0 / 10.0 MiB". A phase without a localization
    /// key falls back to CheckUpdates.
    /// </summary>
    void ShowProgress(UpdateProgress progress)
    {
        UpdateProgress.Value = Math.Clamp(progress.Fraction * 100, 0, 100);
        SetStatus(LauncherLocalization.Keys.Contains(progress.Phase) ? progress.Phase : "CheckUpdates");
        TransferText.Text = progress.TotalBytes > 0 ? $"{progress.CompletedBytes / 1048576.0:F1} / {progress.TotalBytes / 1048576.0:F1} MiB" : "";
    }

    void SetBusy(bool value)
    {
        _busy = value;
        // The window counts as idle only when nothing is busy, no channel switch is running and no
        // game is running. Credentials become read-only once an account is recorded.
        var idle = !value && !_switching && _game is null;
        UsernameBox.IsReadOnly = PasswordBox.IsReadOnly = !idle || _account is not null;
        ProjectSelector.IsEnabled = idle && (_initialized || Preview);
        LanguagePicker.IsEnabled = !value;
        RememberBox.IsEnabled = idle && _account is null && (Preview || _accountStore?.Available == true);
        // The rate-limit countdown disables the button only for Gunmen, because BlazeMen does not
        // use that gate.
        PrimaryButton.IsEnabled = idle && (_initialized || Preview) && (_blazeSelected || _retryClock is null);
        SignOutButton.IsVisible = _account is not null;
        SignOutButton.IsEnabled = idle;
        RepairButton.IsVisible = _blazeSelected && _account is not null;
        RepairButton.IsEnabled = idle;
        CancelButton.IsVisible = value;
        ApplyLocalization();
    }

    void SetStatus(string key, params object[] values)
    {
        // The key "Message" means the first value is shown as raw text, without lookup.
        _status = key;
        _statusArgs = values;
        _error = false;
        ApplyLocalization();
    }

    void Error(string key, params object[] values)
    {
        // SetStatus clears _error, so the flag is set again afterwards and the texts are redrawn.
        SetStatus(key, values);
        _error = true;
        ApplyLocalization();
    }

    void RefreshRetry()
    {
        // Example: _retrySeconds of 30 with 12.7 seconds elapsed gives 30 - 12 = 18 remaining. The
        // status is changed only while Gunmen is selected and idle, so a running operation's
        // message is not overwritten.
        var remaining = Math.Max(0, _retrySeconds - (int)(_retryClock?.Elapsed.TotalSeconds ?? 0));
        if (remaining > 0)
        {
            if (!_blazeSelected && !_busy) SetStatus("RateLimited", remaining);
            return;
        }
        _retryTimer.Stop();
        _retryClock = null;
        if (!_blazeSelected && !_busy)
            SetStatus("EnterCredentials");
        // When the countdown ends, this re-enables the primary button.
        SetBusy(_busy);
    }

    void CancelClick(object? sender, RoutedEventArgs e) => _cancellation?.Cancel();
    async void RememberChanged(object? sender, RoutedEventArgs e)
    {
        // Only unchecking the box acts here: it forgets the stored credentials. Checking it takes
        // effect at the next sign-in.
        if (!_initialized || _busy || Preview || RememberBox.IsChecked == true || _accountStore?.Available != true) return;
        try { await _accountStore.Forget(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error("RememberError"); }
    }
    void ApplyLocalization()
    {
        // Returns while the controls are not yet assigned during construction.
        if (AccessHeading is null) return;
        string T(string key) => _localization.Text(key);
        AccessHeading.Text = T(Ready ? "HeadingReady" : _busy ? "HeadingUpdating" : "HeadingLogin");
        PrimaryButton.Content = T(_busy ? "Downloading" : Ready ? "Play" : "Login");
        UsernameLabel.Text = T("Username");
        PasswordLabel.Text = T("Password");
        LanguageLabel.Text = T("Language");
        RememberBox.Content = T("RememberMe");
        CancelButton.Content = T("Cancel");
        ChannelText.Text = "ONLINE";
        VersionText.Text = _localization.Text("LauncherVersion", LauncherUpdateService.CurrentVersion);

        var status = _status == "Message" ? (string)_statusArgs[0]! : _localization.Text(_status, _statusArgs);
        // The reserve gateway's host name is replaced by "backup relay" in every status text,
        // ignoring case.
        StatusText.Text = status.Replace(new Uri(LauncherConnectionSession.ReserveGateway).Host, "backup relay", StringComparison.OrdinalIgnoreCase);
        StatusText.Height = 72;
        StatusText.Foreground = new SolidColorBrush(_error ? Color.Parse("#972B20") : Color.Parse("#354B39"));
        ChannelBadge.Background = new SolidColorBrush(Color.Parse(EffectiveReserve ? "#292046" : "#405742"));
        EndpointText.Text = EffectiveReserve ? "backup relay" : (_blazeSelected ? WelleRa.Api.Origin.Host : "game-server.example");
    }

    void OpenInstallationSettings(object? sender, RoutedEventArgs e)
        => ShowInstallationSettings(_settings?.ExpandedInstallDirectory,
            _settings is null ? null : BlazeRoot);

    void ShowInstallationSettings(string? gunmen, string? blazeMen)
    {
        // Opening the overlay resets the key sequence, disables the main surface and moves focus
        // to the close button.
        _konami.Reset();
        GunmenInstallPath.Text = gunmen ?? "Path unavailable";
        BlazeMenInstallPath.Text = blazeMen ?? "Path unavailable";
        InstallationSettingsOverlay.IsVisible = true;
        LauncherSurface.IsEnabled = false;
        SettingsCloseButton.Focus();
    }

    void CloseInstallationSettings(object? sender, RoutedEventArgs e) => HideInstallationSettings();

    void HideInstallationSettings()
    {
        InstallationSettingsOverlay.IsVisible = false;
        LauncherSurface.IsEnabled = true;
        // Focus goes back to the button that opened the overlay.
        SettingsButton.Focus();
    }

    void OnMainWindowDeactivated(object? sender, EventArgs args)
    {
        // Key-up events can be missed while another window has focus, so the held keys are
        // cleared; otherwise the next press would count as a repeat.
        _konami.Reset();
        _heldKeys.Clear();
    }

    void MainWindowKeyUp(object? sender, KeyEventArgs e) => _heldKeys.Remove(e.Key);

    async void OnMainWindowOpened(object? sender, EventArgs args)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is not null)
        {
            // Shrinks the window to fit the working area and never enlarges it. Example: a working
            // height of 900 at scaling 1.5 is 600, minus 32 is 568; against a Height of 710 that
            // gives 0.8. When the width ratio is larger, both dimensions are multiplied by 0.8.
            var scale = Math.Min(1, Math.Min((screen.WorkingArea.Height / screen.Scaling - 32) / Height,
                (screen.WorkingArea.Width / screen.Scaling - 32) / Width));
            if (scale > 0) { Width *= scale; Height *= scale; }
        }
        if (!Preview) await InitializeRuntime();
        else Dispatcher.UIThread.Post(ExportPreview, DispatcherPriority.Background);
    }

    void MainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing is refused while an operation, a switch or a game is running. A running
        // operation is cancelled, but a running game is left alone.
        if (!_busy && !_switching && _game is null) return;
        _cancellation?.Cancel();
        e.Cancel = true;
    }

    void MainWindowClosed(object? sender, EventArgs args)
    {
        // Marks the window as closed, then stops the timer and disposes the resources the window
        // holds.
        _closed = true;
        _discord.Dispose();
        _retryTimer.Stop();
        _instanceLock?.Dispose();
        _blaze?.Dispose();
        _http.Dispose();
    }

    void RetryTimerTick(object? sender, EventArgs args) => RefreshRetry();
}
