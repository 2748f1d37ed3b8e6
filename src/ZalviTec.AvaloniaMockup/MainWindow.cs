/*
 * Runs a Linux launcher window. The constructor wires the key, sizing and closing handlers. When
 * the window opens, it either prepares the runtime or, when a preview argument is present, runs a
 * scripted self-test and render export. InitializeRuntime resolves and locks a per-user root and
 * loads settings, channel, language and any remembered account. It then runs an update check
 * before trying a remembered sign-in. PrimaryClick and RestoreRememberedLoginAsync both go through
 * RunOperation to the BlazeMen or Gunmen path. The flags _busy and _switching, and a non-null
 * _game, block new sign-ins and hold the window open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WelleRa;
using ZalviTec.App.Localization;
using ZalviTec.Core;

namespace ZalviTec.AvaloniaMockup;

public sealed partial class MainWindow : Window
{
    private bool _closed;
    private readonly string[] _args;
    /// <summary>
    /// Redirects are not followed, so a redirect response comes back to the caller unchanged. The
    /// ten-minute limit applies to each request, and the client is disposed only when the window
    /// closes.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
    private readonly LauncherLocalization _localization = new();
    private readonly KonamiCode _konami = new();
    /// <summary>
    /// Any one of these three flags puts the window in preview mode. In that mode InitializeRuntime
    /// never runs and the primary button only shows PreviewReady.
    /// </summary>
    private bool Preview => _args.Any(a => a is "--design-preview" or "--render-preview" or "--self-test");
    /// <summary>
    /// Holds the keys that are currently down. A key is removed on key-up, and the whole set is
    /// cleared when the window loses focus.
    /// </summary>
    private readonly HashSet<Key> _heldKeys = [];
    /// <summary>
    /// Calls RefreshRetry once a second while running, and is stopped when the window closes.
    /// </summary>
    private readonly DispatcherTimer _retryTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private CancellationTokenSource? _cancellation;
    private LauncherConnectionSession? _connection;
    private LauncherSettings? _settings;
    private LauncherChannelStore? _channelStore;
    private LinuxAccountStore? _accountStore;
    private FileStream? _instanceLock;
    /// <summary>
    /// Set to the Gunmen manifest after a successful update. While it is non-null, the next primary
    /// click launches the game instead of updating.
    /// </summary>
    private GameManifest? _ready;
    private Api? _blaze;
    private Process? _game;
    private readonly DiscordRichPresence _discord = new();
    private Task? _operation;
    private string? _account, _token;
    private string _root = "", _status = "EnterCredentials";
    private object?[] _statusArgs = [];
    private LauncherChannel _channel = LauncherChannel.Primary;
    private bool _busy, _switching, _initialized, _error, _blazeSelected, _blazeReady, _managedInstallation;
    /// <summary>
    /// While this is non-null, a Gunmen primary click is ignored.
    /// </summary>
    private Stopwatch? _retryClock;
    private int _retrySeconds;

    public MainWindow() : this([]) { }

    public MainWindow(string[] args)
    {
        _args = args;
        InitializeComponent();
        LanguagePicker.ItemsSource = LauncherLanguageStore.Options;
        LanguagePicker.SelectedIndex = 0;
        SetBusy(false);
        // Tunnel routing with handledEventsToo set lets the window see each key before the focused
        // text box does. The self-test relies on this: the channel key sequence must be handled
        // here and must never reach the credential fields.
        AddHandler(InputElement.KeyDownEvent, ChannelKeyDown, RoutingStrategies.Tunnel, true);
        // Clearing on deactivation keeps a sequence from spanning a focus loss. It also stops a
        // key released in another window from staying marked as held.
        Deactivated += (_, _) => { _konami.Reset(); _heldKeys.Clear(); };
        AddHandler(InputElement.KeyUpEvent, (_, e) => _heldKeys.Remove(e.Key), RoutingStrategies.Tunnel, true);
        Opened += async (_, _) =>
        {
            if ((Screens.ScreenFromWindow(this) ?? Screens.Primary) is { } screen)
            {
                // Shrinks the window to fit the screen's working area in logical pixels, with a
                // 32-pixel margin, and never enlarges it. Example: 1040 physical pixels of height
                // at scaling 2 is 520 logical. With Height 830 that gives (520 - 32) / 830 ≈
                // 0.588, and the smaller of the height and width ratios wins.
                var scale = Math.Min(1d, Math.Min((screen.WorkingArea.Height / screen.Scaling - 32) / Height,
                    (screen.WorkingArea.Width / screen.Scaling - 32) / Width));
                // A working area smaller than the margin gives a zero or negative scale, and the
                // size is then left unchanged.
                if (scale > 0)
                {
                    Width *= scale;
                    Height *= scale;
                }
            }

            // Posting at Background priority lets queued layout and render work run before the
            // preview is measured and captured.
            if (!Preview)
                await InitializeRuntime();
            else
                Dispatcher.UIThread.Post(ExportPreview, DispatcherPriority.Background);
        };
        Closing += (_, e) =>
        {
            // The close goes ahead only when idle. Otherwise the current operation is cancelled
            // and this close is refused, so the window stays open until the user closes it again.
            if (!_busy && !_switching && _game is null) return;
            _cancellation?.Cancel();
            e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            // Async work that resumes after the close checks this flag.
            _closed = true;
            _discord.Dispose();
            _retryTimer.Stop();
            // Disposing the stream releases the exclusive root lock taken in InitializeRuntime.
            _instanceLock?.Dispose();
            _blaze?.Dispose();
            _http.Dispose();
        };
        _retryTimer.Tick += (_, _) => RefreshRetry();
    }

#nullable disable
    internal Grid MockupRoot, LauncherSurface, ProjectSelector, InstallationSettingsOverlay;
    internal Button SettingsButton, RepairButton, SignOutButton, PrimaryButton, CancelButton, SettingsCloseButton;
    internal RadioButton GunmenProject, BlazeMenProject;
    internal BitmapLabel AccessHeading, UsernameLabel, PasswordLabel, LanguageLabel;
    internal Border ChannelBadge;
    internal TextBlock ChannelText, StatusText, TransferText, VersionText, EndpointText, GunmenInstallPath, BlazeMenInstallPath;
    internal TextBox UsernameBox, PasswordBox;
    internal ComboBox LanguagePicker;
    internal CheckBox RememberBox;
    internal ProgressBar UpdateProgress;
#nullable restore

    /// <summary>
    /// Builds the window in code and then picks the named controls out of the scope that
    /// PopulateLayout attaches.
    /// </summary>
    private void InitializeComponent()
    {
        PopulateLayout(new LayoutServices(this), this);
        var scope = NameScope.GetNameScope(this)!;
        T Find<T>(string name) where T : class => scope.Find<T>(name)!;
        MockupRoot = Find<Grid>(nameof(MockupRoot));
        LauncherSurface = Find<Grid>(nameof(LauncherSurface));
        ProjectSelector = Find<Grid>(nameof(ProjectSelector));
        InstallationSettingsOverlay = Find<Grid>(nameof(InstallationSettingsOverlay));
        SettingsButton = Find<Button>(nameof(SettingsButton));
        RepairButton = Find<Button>(nameof(RepairButton));
        SignOutButton = Find<Button>(nameof(SignOutButton));
        PrimaryButton = Find<Button>(nameof(PrimaryButton));
        CancelButton = Find<Button>(nameof(CancelButton));
        SettingsCloseButton = Find<Button>(nameof(SettingsCloseButton));
        GunmenProject = Find<RadioButton>(nameof(GunmenProject));
        BlazeMenProject = Find<RadioButton>(nameof(BlazeMenProject));
        AccessHeading = Find<BitmapLabel>(nameof(AccessHeading));
        UsernameLabel = Find<BitmapLabel>(nameof(UsernameLabel));
        PasswordLabel = Find<BitmapLabel>(nameof(PasswordLabel));
        LanguageLabel = Find<BitmapLabel>(nameof(LanguageLabel));
        ChannelBadge = Find<Border>(nameof(ChannelBadge));
        ChannelText = Find<TextBlock>(nameof(ChannelText));
        StatusText = Find<TextBlock>(nameof(StatusText));
        TransferText = Find<TextBlock>(nameof(TransferText));
        VersionText = Find<TextBlock>(nameof(VersionText));
        EndpointText = Find<TextBlock>(nameof(EndpointText));
        GunmenInstallPath = Find<TextBlock>(nameof(GunmenInstallPath));
        BlazeMenInstallPath = Find<TextBlock>(nameof(BlazeMenInstallPath));
        UsernameBox = Find<TextBox>(nameof(UsernameBox));
        PasswordBox = Find<TextBox>(nameof(PasswordBox));
        LanguagePicker = Find<ComboBox>(nameof(LanguagePicker));
        RememberBox = Find<CheckBox>(nameof(RememberBox));
        UpdateProgress = Find<ProgressBar>(nameof(UpdateProgress));
    }

    /// <summary>
    /// What the deferred template factory asks of its caller: the root object and the parents whose
    /// resources the templates see (the window, then the application). It offers no name scope, so
    /// each template gets a scope of its own.
    /// </summary>
    private sealed class LayoutServices(MainWindow window) : IServiceProvider,
        Avalonia.Markup.Xaml.IRootObjectProvider,
        Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlParentStackProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        /// <summary>
        /// The window comes first and then the application, so window resources are searched before
        /// application resources. Only the window is listed when no Application exists.
        /// </summary>
        public IEnumerable<object> Parents => Application.Current is { } application ? [window, application] : [window];
        /// <summary>
        /// Returns this provider for any interface it implements and null for every other request.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    private async Task RestoreRememberedLoginAsync(bool rememberedAccountLoaded)
    {
        // The remembered sign-in runs only once initialization is complete. No operation, switch
        // or game may be active, an account must have come from the store with Remember still
        // ticked, nobody may be signed in yet, and both fields must be filled.
        if (Preview || _closed || !_initialized || _busy || _switching || _game is not null ||
            !rememberedAccountLoaded || RememberBox.IsChecked != true || _account is not null ||
            string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrEmpty(PasswordBox.Text))
            return;
        string username = UsernameBox.Text.Trim(), password = PasswordBox.Text;
        // The Gunmen path gets launch set to false, so restoring a login signs in and updates but
        // never starts the game.
        await RunOperation(ct => _blazeSelected
            ? BlazeAsync(username, password, false, ct, false)
            : GunmenAsync(username, password, false, ct));
    }

    private async void SelectLanguage(object? sender, SelectionChangedEventArgs e)
    {
        if (LanguagePicker.SelectedItem is not LauncherLanguageOption option) return;
        _localization.SetLanguage(option.Code);
        ApplyLocalization();
        // InitializeRuntime sets the picker before _initialized is true, so applying the stored
        // language does not write it back to disk.
        if (!_initialized || Preview) return;
        try
        {
            // Passes no cancellation token, so the save cannot be cancelled.
            await LauncherLanguageStore.SaveAsync(LauncherLanguageStore.PreferencesDirectory, option.Code, default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error("LanguageError", ex.Message);
        }
    }

    private void DragHeader(object? sender, PointerPressedEventArgs e)
    {
        // Drags start only with the left button, and only from something other than a Button, so
        // header buttons still receive their clicks.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.Source is not Button)
            BeginMoveDrag(e);
    }

    private void MinimizeWindow(object? sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void CloseWindow(object? sender, RoutedEventArgs e) => Close();

    private void ExportPreview()
    {
        // The self-test runs only when a report path follows the flag.
        var i = Array.IndexOf(_args, "--self-test");
        if (i >= 0 && i + 1 < _args.Length)
        {
            // Selects each language in turn and checks that the language name and every label can
            // be drawn from bitmap glyphs. The first text that cannot be drawn aborts the test.
            foreach (var option in LauncherLanguageStore.Options)
            {
                LanguagePicker.SelectedItem = option;
                foreach (string text in new[] { option.Name, AccessHeading.Text ?? "", UsernameLabel.Text ?? "", PasswordLabel.Text ?? "", LanguageLabel.Text ?? "" })
                    if (!BitmapLabel.CanRender(text)) throw new InvalidOperationException($"Missing bitmap glyph: {text}");
            }
            LanguagePicker.SelectedIndex = 0;
            UsernameBox.Focus();
            UsernameBox.Text = "pilot-test";
            PasswordBox.Text = "test-placeholder";
            // The same key sequence is sent twice. The first pass must switch to the reserve
            // channel and the second must switch back. Every key-down has to be handled before
            // reaching the username box, and the matching key-up clears the held-key state.
            foreach (var reserve in new[] { true, false })
            {
                foreach (var key in new[] { Key.Up, Key.Up, Key.Down, Key.Down, Key.Left, Key.Right, Key.Left, Key.Right, Key.B, Key.A, Key.Enter })
                {
                    var keyDown = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key };
                    UsernameBox.RaiseEvent(keyDown);
                    if (!keyDown.Handled)
                        throw new InvalidOperationException("k-code must not reach credentials or submit login.");
                    UsernameBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = key });
                }
                if (EffectiveReserve != reserve)
                    throw new InvalidOperationException("Two-way channel switch failed.");
                (reserve ? BlazeMenProject : GunmenProject).IsChecked = true;
                // Switching project must keep the channel, both credential values and the password
                // mask.
                if (_blazeSelected != reserve || EffectiveReserve != reserve || UsernameBox.Text != "pilot-test" ||
                    PasswordBox.Text != "test-placeholder" || PasswordBox.PasswordChar == 0)
                    throw new InvalidOperationException("Project switch must retain the channel and masked credentials.");
            }
            UsernameBox.Text = PasswordBox.Text = "";
            if (_args.Contains("--blaze-preview")) BlazeMenProject.IsChecked = true;
            // Writes the JSON report. Several of its fields are fixed values, and the others
            // record the layout size, the bitmap label count and whether an icon is set.
            File.WriteAllText(Path.GetFullPath(_args[i + 1]), JsonSerializer.Serialize(new
            {
                languages = LauncherLanguageStore.Options.Select(l => l.Code),
                languageBitmaps = true,
                selector = 0,
                knownConnection = false,
                selfHeld = true,
                selfConnection = true,
                width = MockupRoot.Bounds.Width,
                height = MockupRoot.Bounds.Height,
                bitmapTextLayers = MockupRoot.GetVisualDescendants().OfType<BitmapLabel>().Count(),
                systemIcon = Icon is not null
            }));
        }
        var settingsRoot = Array.IndexOf(_args, "--preview-settings-root");
        if (settingsRoot >= 0 && settingsRoot + 1 < _args.Length)
        {
            var root = Path.GetFullPath(_args[settingsRoot + 1]);
            ShowInstallationSettings(Path.Combine(root, "games", "Gunmen"), Path.Combine(root, "games", "BlazeMen"));
        }
        var render = Array.IndexOf(_args, "--render-preview");
        if (render >= 0 && render + 1 < _args.Length)
        {
            // Layout is brought up to date first so the 510×830 render at 96 DPI captures the
            // final arrangement.
            MockupRoot.UpdateLayout();
            using var bitmap = new RenderTargetBitmap(new PixelSize(510, 830), new Vector(96, 96));
            bitmap.Render(MockupRoot);
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            // A stream shorter than 32 bytes is treated as a failed render.
            if (stream.Length < 32) throw new InvalidDataException("Preview renderer produced no PNG.");
            File.WriteAllBytes(Path.GetFullPath(_args[render + 1]), stream.ToArray());
        }
        if (_args.Contains("--exit-after-render")) Close();
    }

    private string StateDirectory => Path.Combine(_root, ".launcher-state");
    private string BlazeRoot => Path.Combine(_root, "games", "BlazeMen");
    private bool Ready => _blazeSelected ? _blazeReady : _ready is not null;
    /// <summary>
    /// Reserve counts as active when it was chosen explicitly, or when Gunmen is selected and the
    /// connection has fallen back to reserve.
    /// </summary>
    private bool EffectiveReserve => _channel == LauncherChannel.Reserve || (!_blazeSelected && (_connection?.UsingReserve ?? false));

    private async Task InitializeRuntime()
    {
        try
        {
            _settings = await LauncherSettingsStore.LoadAsync(AppContext.BaseDirectory, CancellationToken.None);
            // Runs only on Linux with a settings platform of "linux64". Anything else becomes a
            // settings error in the catch below.
            if (!OperatingSystem.IsLinux() || _settings.Platform != "linux64") throw new InvalidDataException("Linux x64 profile required.");
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An unset or empty XDG_DATA_HOME falls back to ~/.local/share, as the XDG
            // base-directory rules define.
            if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            var i = Array.IndexOf(_args, "--root");
            // A "--root" argument overrides the default, but only when a value follows it, and
            // that value must be an absolute path.
            string requested = i >= 0 && i + 1 < _args.Length ? _args[i + 1] : Path.Combine(data, "ZalviTec", "online");
            if (!Path.IsPathFullyQualified(requested)) throw new InvalidDataException("Use an absolute launcher directory.");
            _root = Path.GetFullPath(requested);
            Installer.NoReparse(_root);
            // On Unix a newly created root is readable, writable and searchable only by its owner.
            Directory.CreateDirectory(_root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // FileShare.None makes a second launcher on the same root fail here with an
            // IOException, which is reported as a settings error.
            _instanceLock = new FileStream(SafePaths.ResolveUnderRoot(_root, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _settings.PortableRoot = _root;
            LauncherGameLayout.Prepare(_settings);
            Installer.NoReparse(_settings.ExpandedInstallDirectory);
            // The installation counts as managed only when both current.json and Gunmen exist
            // directly under the root. Only then are old versions cleaned up and launcher
            // self-updates allowed.
            _managedInstallation = File.Exists(Path.Combine(_root, "current.json")) &&
                File.Exists(Path.Combine(_root, "Gunmen"));
            if (_managedInstallation) LauncherVersionCleanup.Run(_root, AppContext.BaseDirectory, _settings);
            _connection = new LauncherConnectionSession(_settings);
            _channelStore = new(StateDirectory, [Path.Combine(LauncherLanguageStore.PreferencesDirectory, "online")]);
            // The stored channel is only loaded and applied when the connection allows choosing a
            // channel. Otherwise Primary is kept.
            if (_connection.CanSelectChannel)
            {
                _channel = await _channelStore.LoadAsync(CancellationToken.None);
                _connection.SelectChannel(_channel);
            }
            string language = await LauncherLanguageStore.LoadAsync(LauncherLanguageStore.PreferencesDirectory, CancellationToken.None);
            // First throws if the stored code is not among the options; the catch below reports
            // that as a settings error.
            LanguagePicker.SelectedItem = LauncherLanguageStore.Options.First(l => l.Code == language);
            _accountStore = new LinuxAccountStore(LauncherLanguageStore.PreferencesDirectory, _settings.GatewayBaseUrl);
            // The tooltip explains why remembering may not work when secure storage is
            // unavailable, and it is cleared otherwise.
            ToolTip.SetTip(RememberBox, _accountStore.Available
                ? null
                : _localization.Text("SecureStorageUnavailable"));
            bool rememberedAccountLoaded = false;
            if (await _accountStore.Load() is { } account)
            {
                UsernameBox.Text = account.Username;
                PasswordBox.Text = account.Password;
                RememberBox.IsChecked = true;
                rememberedAccountLoaded = true;
            }
            if (LauncherProjectStore.LoadBlazeSelection(StateDirectory))
                BlazeMenProject.IsChecked = true;
            // Set only after everything has loaded. Until then primary clicks are ignored and
            // language changes are not saved.
            _initialized = true;
            bool restarting = false, updateChecked = false;
            // When the shared update staged a restart, the sign-in prompt is not restored and no
            // remembered login is attempted.
            await RunOperation(async ct =>
            {
                restarting = await TrySharedLauncherUpdateAsync(ct);
                ct.ThrowIfCancellationRequested();
                updateChecked = true;
                // A check that staged nothing gives the sign-in prompt back.
                if (!restarting) { SetStatus("EnterCredentials"); UpdateProgress.Value = 0; }
            });
            if (updateChecked && !restarting)
                await RestoreRememberedLoginAsync(rememberedAccountLoaded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException or InvalidDataException)
        {
            Error("SettingsError", ex.Message);
            SetBusy(false);
        }
    }

    private async void PrimaryClick(object? sender, RoutedEventArgs args)
    {
        if (Preview) { SetStatus("PreviewReady"); UpdateProgress.Value = 100; return; }
        // Clicks are ignored while work, a switch or a game is active, during a Gunmen retry
        // countdown, or before initialization finishes.
        if (_busy || _switching || _game is not null || (!_blazeSelected && _retryClock is not null) || !_initialized) return;
        string username = UsernameBox.Text?.Trim() ?? "", password = PasswordBox.Text ?? "";
        if (username.Length == 0 || string.IsNullOrEmpty(password)) { Error("MissingCredentials"); return; }
        // The launch flag is true when the game is already up to date, so the click after a
        // successful update starts the game.
        await RunOperation(ct => _blazeSelected
            ? BlazeAsync(username, password, _blazeReady, ct)
            : GunmenAsync(username, password, _ready is not null, ct));
    }

    private async Task GunmenAsync(string username, string password, bool launch, CancellationToken ct)
    {
        SetStatus("SigningIn");
        var api = new LauncherApiClient(_http);
        _token = await _connection!.LoginAsync(api, username, password, ct);
        await RememberAccountAsync(username, password, ct);
        // When a shared launcher update is found, the method returns at once without launching or
        // updating the game.
        if (await TrySharedLauncherUpdateAsync(ct)) return;
        if (launch)
        {
            var settings = _connection.ActiveSettings;
            // The executable comes from the manifest's Launch entry and is resolved under the
            // install directory.
            var info = new ProcessStartInfo(SafePaths.ResolveUnderRoot(settings.ExpandedInstallDirectory, _ready!.Launch))
            { WorkingDirectory = settings.ExpandedInstallDirectory, UseShellExecute = false };
            // The token travels in the environment, not the argument list, so it is not among the
            // process arguments.
            info.Environment["GUNMEN_TOKEN"] = _token;
            info.ArgumentList.Add("-user"); info.ArgumentList.Add(username);
            info.ArgumentList.Add("-gateway"); info.ArgumentList.Add(settings.GatewayBaseUrl);
            info.ArgumentList.Add("-language"); info.ArgumentList.Add(_localization.LanguageCode);
            WatchGame(Process.Start(info) ?? throw new InvalidOperationException("Could not start Gunmen."), "Gunmen");
            return;
        }
        // A launcher self-update is tried only for a managed installation whose connection offers
        // no channel choice. If the update is activated, the window closes.
        if (_managedInstallation && !_connection.CanSelectChannel &&
            await new LauncherUpdateService(api).DownloadAndActivateIfAvailableAsync(
                _connection.ActiveSettings, _token, _root,
                new Progress<UpdateProgress>(ShowProgress), ct, _settings))
        {
            // Busy is cleared before closing, because the Closing handler refuses to close while
            // _busy is set.
            SetBusy(false);
            Close();
            return;
        }
        // Progress reports are posted to the window's thread and can arrive after the update
        // returned; those are dropped so they do not overwrite the final status.
        var updated = false;
        var update = await new GameUpdateService(api).UpdateAsync(_connection.ActiveSettings, _token,
            new Progress<UpdateProgress>(progress => { if (!ct.IsCancellationRequested && !updated) ShowProgress(progress); }), ct);
        // Set after the update returns, so progress reports arriving later are ignored.
        updated = true;
        _ready = update.Manifest;
        // For example, version 1.4 with 12 downloaded files reports VersionReady with those two
        // values, and the bar is set to full.
        UpdateProgress.Value = 100; SetStatus("VersionReady", update.Manifest.Version, update.DownloadedFileCount);
    }

}
