using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalviTec.App.Localization;
using ZalviTec.AvaloniaMockup;
using ZalviTec.Core;
using Xunit;

namespace ZalviTec.Tests;

/// <summary>
/// Gunmen sign-in, install and play through a headless window, clicked as a user would, with its sign-in and
/// downloads going to a release server this test runs on 127.0.0.1.
/// </summary>
[Collection(nameof(MainWindow))]
public sealed class GunmenWindowTests : IDisposable
{
    const string Repository = "/api/releases/latest/";
    /// <summary>
    /// The game: records its token and arguments, runs until told to stop, then exits with code 3.
    /// </summary>
    const string Game = """
        #!/bin/sh
        printf '%s\n' "$GUNMEN_TOKEN" "$@" > arguments.part && mv arguments.part arguments
        while [ ! -e stop ]; do sleep 0.05; done
        exit 3
        """;
    readonly TempFolder _temp = new();
    readonly HttpListener _listener = new();
    readonly Dictionary<string, byte[]> _files = [];
    readonly CancellationTokenSource _stop = new();
    readonly TaskCompletionSource _stalled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly string _gateway;
    string? _stallPath, _token;

    public GunmenWindowTests()
    {
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        _gateway = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        _listener.Prefixes.Add(_gateway + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
        _temp.Dispose();
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    /// <summary>
    /// Login gives a fresh token; files are served by path, and the stalled one only halfway.
    /// </summary>
    async Task AnswerAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var response = context.Response;
        try
        {
            byte[]? bytes;
            if (path == "/api/login") bytes = JsonSerializer.SerializeToUtf8Bytes(new { token = _token = "token-" + Guid.NewGuid().ToString("N") });
            else if (!_files.TryGetValue(path, out bytes)) { response.StatusCode = 404; response.Close(); return; }
            response.ContentLength64 = bytes.Length;
            if (path == _stallPath)
            {
                await response.OutputStream.WriteAsync(bytes.AsMemory(0, bytes.Length / 2));
                await response.OutputStream.FlushAsync();
                _stalled.TrySetResult();
                await Task.Delay(Timeout.Infinite, _stop.Token);
            }
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or OperationCanceledException or ObjectDisposedException) { response.Abort(); }
    }

    void Publish(string version, params (string Path, string Text)[] files)
    {
        var manifest = new GameManifest
        {
            Version = version, Platform = "linux64", DownloadDirectory = "linux64", Launch = files[0].Path,
            Files = [.. files.Select(file =>
            {
                var bytes = _files[Repository + "linux64/" + file.Path] = Encoding.UTF8.GetBytes(file.Text);
                return new ManifestFile { Path = file.Path, Size = bytes.Length, Hash = Convert.ToHexStringLower(SHA256.HashData(bytes)) };
            })],
        };
        _files[Repository + "manifest-linux64.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, LauncherSettingsStore.SerializerOptions);
    }

    string Installed(string path) => Path.Combine(_temp.Path, "Gunmen", path);

    LinuxAccountStore Accounts() => new(Path.Combine(_temp.Path, "preferences"), _gateway);

    /// <summary>
    /// A window as the program's start leaves it, but with a custom profile pointing at this test's
    /// server and the remembered-account flag kept in the temp folder; the credentials typed in.
    /// </summary>
    MainWindow Start(string language = "en")
    {
        var window = new MainWindow();
        window.LanguagePicker.SelectedItem = LauncherLanguageStore.Options.Single(option => option.Code == language);
        LauncherWindowTests.Set(window, "_connection", new LauncherConnectionSession(new LauncherSettings
        {
            GatewayBaseUrl = _gateway, ReleasesBaseUrl = _gateway + "/api/releases", Platform = "linux64", InstallDirectory = Installed(""),
        }));
        LauncherWindowTests.Set(window, "_accountStore", Accounts());
        LauncherWindowTests.Set(window, "_initialized", true);
        window.UsernameBox.Text = "ann";
        window.PasswordBox.Text = "secret";
        return window;
    }

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Clicks and waits until the operation the click started has ended.
    /// </summary>
    static async Task ClickAndWait(MainWindow window, Button button)
    {
        Click(button);
        await LauncherWindowTests.Until(() => !window.CancelButton.IsVisible);
    }

    [Fact]
    public Task SignInInstallsTheGameAndACancelledUpdateLeavesItAsItWas() => LauncherWindowTests.OnWindowThread(async () =>
    {
        var texts = new LauncherLocalization();
        Publish("1.0", ("GunmenProject", Game), ("GunmenProject_Data/level.bin", "level one"));
        var window = Start();
        await ClickAndWait(window, window.PrimaryButton);
        // Progress reports arriving after the update must not overwrite the final status.
        await Task.Delay(100);
        Assert.Equal(texts.Text("VersionReady", "1.0", 2), window.StatusText.Text);
        Assert.Equal((100d, texts.Text("Play")), (window.UpdateProgress.Value, window.PrimaryButton.Content));
        Assert.EndsWith(" MiB", window.TransferText.Text);
        Assert.Equal("level one", File.ReadAllText(Installed("GunmenProject_Data/level.bin")));

        // At the next start version 2.0 is out; its level stalls halfway and the user cancels.
        Publish("2.0", ("GunmenProject", Game), ("GunmenProject_Data/level.bin", new string('2', 4096)));
        _stallPath = Repository + "linux64/GunmenProject_Data/level.bin";
        window = Start();
        Click(window.PrimaryButton);
        await _stalled.Task.WaitAsync(TimeSpan.FromSeconds(8));
        await ClickAndWait(window, window.CancelButton);
        Assert.Equal(texts.Text("Cancelled"), window.StatusText.Text);
        Assert.Equal("level one", File.ReadAllText(Installed("GunmenProject_Data/level.bin")));
        var staging = Installed(".launcher-staging");
        Assert.False(Directory.Exists(staging) && Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Any());
    });

    [Fact]
    public Task PlayStartsTheGameWithItsTokenAndArgumentsAndShowsItsExitCode() => LauncherWindowTests.OnWindowThread(async () =>
    {
        var texts = new LauncherLocalization();
        texts.SetLanguage("de");
        Publish("1.0", ("GunmenProject", Game));
        var window = Start("de");
        await ClickAndWait(window, window.PrimaryButton);
        await ClickAndWait(window, window.PrimaryButton);
        await LauncherWindowTests.Until(() => File.Exists(Installed("arguments")));
        Assert.Equal([_token!, "-user", "ann", "-gateway", _gateway, "-language", "de"], File.ReadAllLines(Installed("arguments")));
        // Locked while the game runs.
        Assert.Equal("Gunmen is running.", window.StatusText.Text);
        Assert.False(window.PrimaryButton.IsEnabled || window.SignOutButton.IsEnabled || window.ProjectSelector.IsEnabled);

        File.WriteAllText(Installed("stop"), "");
        await LauncherWindowTests.Until(() => window.PrimaryButton.IsEnabled);
        Assert.Equal(texts.Text("LaunchError", "Gunmen exited with code 3."), window.StatusText.Text);
    });

    /// <summary>
    /// What secret-tool finds for this server in the Secret Service, or null.
    /// </summary>
    async Task<string?> SecretAsync()
    {
        using var lookup = Process.Start(new ProcessStartInfo("secret-tool", ["lookup", "application", "ZalviTec", "gateway", _gateway]) { RedirectStandardOutput = true })!;
        var output = await lookup.StandardOutput.ReadToEndAsync();
        await lookup.WaitForExitAsync();
        return lookup.ExitCode == 0 ? output : null;
    }

    [Fact]
    public Task RememberedAccountIsKeptInTheSecretServiceUntilSignOutOrUnchecking() => LauncherWindowTests.OnWindowThread(async () =>
    {
        // CI runs the suite on a D-Bus session with an unlocked gnome-keyring, so a missing one is a failure.
        Assert.True(Accounts().Available, "No Secret Service: run the tests as .ci/run does, inside dbus-run-session with gnome-keyring.");
        Publish("1.0", ("GunmenProject", Game));
        var window = Start();
        async Task SignInRemembered()
        {
            window.RememberBox.IsChecked = true;
            await ClickAndWait(window, window.PrimaryButton);
            // What the next start loads and signs in with.
            Assert.Equal(new("ann", "secret"), await Accounts().Load());
        }
        await SignInRemembered();

        await ClickAndWait(window, window.SignOutButton);
        Assert.Equal(("", "", false), (window.UsernameBox.Text, window.PasswordBox.Text, window.RememberBox.IsChecked));
        Assert.Equal((false, false, new LauncherLocalization().Text("Login")), (window.SignOutButton.IsVisible, window.UsernameBox.IsReadOnly, window.PrimaryButton.Content));
        Assert.Null(await Accounts().Load());
        Assert.Null(await SecretAsync());

        window.UsernameBox.Text = "ann";
        window.PasswordBox.Text = "secret";
        await SignInRemembered();
        // The next start shows it checked; unchecking forgets it.
        var next = Start();
        next.RememberBox.IsChecked = true;
        next.RememberBox.IsChecked = false;
        await LauncherWindowTests.Until(async () => await SecretAsync() is null);
        Assert.Null(await Accounts().Load());
    });
}
