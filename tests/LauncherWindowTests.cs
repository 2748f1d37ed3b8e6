/*
 * Tests the launcher window under Avalonia's headless session. One test runs the built program
 * with its self-test and preview flags. The others create MainWindow on the session's thread and
 * drive it through RunOperation, raised key events and its controls. Private fields such as the
 * init flag, the connection session and the channel store are replaced by reflection through Set,
 * and Until polls a condition while the window's asynchronous work finishes. The class sits in a
 * named xUnit collection, so its tests run one after another.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using ZalviTec.App.Localization;
using ZalviTec.AvaloniaMockup;
using ZalviTec.Core;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ZalviTec.AvaloniaMockup.App))]

namespace ZalviTec.Tests;

[Collection(nameof(MainWindow))]
public sealed class LauncherWindowTests
{
    [Fact]
    public async Task BuiltProgramPassesItsSelfTestAndRendersThePreview()
    {
        // The window needs a display: CI runs the suite under xvfb-run, so a missing one is a failure.
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "No X display: run the tests under xvfb-run.");
        // A fresh folder holds the report and the preview, and finally removes it even when an
        // assertion fails.
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            string report = Path.Combine(directory.FullName, "self-test.json"), preview = Path.Combine(directory.FullName, "preview.png");
            // The test starts the program copied next to the test assembly, not the test process
            // itself.
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ZalviTec.AvaloniaMockup"))
            { UseShellExecute = false, RedirectStandardError = true };
            foreach (var argument in new[] { "--self-test", report, "--render-preview", preview, "--exit-after-render" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            // Standard error is read while the program runs, so a full pipe cannot stall it. Its
            // text becomes the failure message on a non-zero exit.
            var errors = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // After 90 seconds the wait throws instead of hanging the suite.
            await process.WaitForExitAsync(timeout.Token);
            Assert.True(process.ExitCode == 0, await errors);

            using var json = JsonDocument.Parse(File.ReadAllText(report));
            var root = json.RootElement;
            // The program must list the same language codes, in the same order, as the store.
            Assert.Equal(LauncherLanguageStore.Options.Select(option => option.Code),
                root.GetProperty("languages").EnumerateArray().Select(code => code.GetString()));
            Assert.Equal(510, root.GetProperty("width").GetDouble());
            Assert.Equal(830, root.GetProperty("height").GetDouble());
            Assert.True(root.GetProperty("bitmapTextLayers").GetInt32() > 0);
            Assert.True(root.GetProperty("systemIcon").GetBoolean());
            // The first four bytes must be the PNG file signature.
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(preview)[..4]);
        }
        finally { directory.Delete(true); }
    }

    [Fact]
    public void EveryKeyHasADrawableTextInEveryLanguage()
    {
        var localization = new LauncherLocalization();
        // RunOperation shows an API failure by its name, so each name must be a key.
        Assert.Subset(LauncherLocalization.Keys.ToHashSet(), Enum.GetNames<LauncherApiFailure>().ToHashSet());
        foreach (var option in LauncherLanguageStore.Options)
        {
            localization.SetLanguage(option.Code);
            Assert.Equal(option.Code, localization.LanguageCode);
            // The language's own name is shown in the picker, so it too must be drawable by
            // BitmapLabel.
            Assert.True(BitmapLabel.CanRender(option.Name), option.Name);
            foreach (var key in LauncherLocalization.Keys)
            {
                // Sample arguments fill any placeholders, so formatted texts are checked as they
                // would appear.
                var text = localization.Text(key, "1.1.3", 2);
                Assert.False(string.IsNullOrWhiteSpace(text), $"{option.Code} {key}");
                Assert.True(BitmapLabel.CanRender(text), $"{option.Code} {key}: {text}");
            }
        }
        Assert.Throws<ArgumentOutOfRangeException>(() => localization.SetLanguage("xx"));
    }

    [Fact]
    public async Task OperationFailuresAreShownAndARateLimitCountsDown()
    {
        await OnWindowThread(async () =>
        {
            var window = new MainWindow();
            // As the program's start leaves it, else the Login button stays disabled.
            Set(window, "_initialized", true);
            var texts = new LauncherLocalization();
            // Runs one failing operation to its end and returns the status text it left behind.
            async Task<string?> Fail(Exception error)
            {
                await window.RunOperation(_ => Task.FromException(error));
                return window.StatusText.Text;
            }

            Assert.Equal(texts.Text("InvalidCredentials"), await Fail(new LauncherApiException(
                LauncherApiFailure.InvalidCredentials, HttpStatusCode.Unauthorized, "login", "unknown", null, false)));
            Assert.Equal(texts.Text("Cancelled"), await Fail(new OperationCanceledException()));
            // An exception that is neither an API failure nor a cancellation shows its own
            // message.
            Assert.Equal("disk full", await Fail(new IOException("disk full")));
            Assert.True(window.PrimaryButton.IsEnabled);

            // A one-second delay puts the count into the text, and the button stays disabled until
            // the countdown runs out.
            Assert.Equal(texts.Text("RateLimited", 1), await Fail(new LauncherApiException(
                LauncherApiFailure.RateLimited, HttpStatusCode.TooManyRequests, "login", "rate_limited", 1, true)));
            // Gunmen sign-in waits for the countdown.
            Assert.False(window.PrimaryButton.IsEnabled);
            // Two and a half seconds leave a margin over the one-second countdown before the
            // status returns to the sign-in prompt.
            await Task.Delay(TimeSpan.FromSeconds(2.5));
            Assert.Equal(texts.Text("EnterCredentials"), window.StatusText.Text);
            Assert.True(window.PrimaryButton.IsEnabled);
        });
    }

    [Fact]
    public Task ARelativeRootIsRefusedWithAMessage() => OnWindowThread(async () =>
    {
        // A relative --root is rejected at startup, with the reason placed inside the
        // settings-error text.
        var window = new MainWindow(["--root", "relative"]);
        window.Show();
        // The close runs in finally, so a timeout does not leave the window open for the next
        // test.
        try { await Until(() => window.StatusText.Text == new LauncherLocalization().Text("SettingsError", "Use an absolute launcher directory.")); }
        finally { window.Close(); }
    });

    [Fact]
    public Task LanguageListClosesWithItsPopup() => OnWindowThread(() =>
    {
        var window = new MainWindow(["--design-preview"]);
        window.Show();
        window.LanguagePicker.IsDropDownOpen = true;
        // The drop-down's popup is found in the visual tree, and Single fails if there is none or
        // more than one.
        var popup = window.LanguagePicker.GetVisualDescendants().OfType<Popup>().Single();
        Assert.True(popup.IsOpen);
        // As a click outside the list closes it.
        popup.Close();
        Assert.False(window.LanguagePicker.IsDropDownOpen);
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public Task KeySequenceDuringAnOperationCancelsItAndSwitchesToTheReserve() => OnWindowThread(async () =>
    {
        using var temp = new TempFolder();
        var window = new MainWindow();
        // An online session on the primary gateway and a channel store in a temp folder replace
        // the window's own, so the switch can be seen and its saved state read back.
        Set(window, "_connection", new LauncherConnectionSession(new LauncherSettings
        {
            GatewayBaseUrl = LauncherConnectionSession.PrimaryGateway, ReleasesBaseUrl = "https://gateway.example/api/releases",
        }));
        Set(window, "_channelStore", new LauncherChannelStore(temp.Path));
        Set(window, "_initialized", true);
        // The operation is not awaited yet. It waits until its token is cancelled, and the key
        // sequence has to do that.
        var signIn = window.RunOperation(ct => Task.Delay(Timeout.Infinite, ct));
        foreach (var key in new[] { Key.Up, Key.Up, Key.Down, Key.Down, Key.Left, Key.Right, Key.Left, Key.Right, Key.B, Key.A, Key.Enter })
        {
            // Each key is sent as a press followed by a release.
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
            window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = key });
        }
        // This completes once the sequence has cancelled the operation. RunOperation turns a
        // cancellation into a status text, as the failure test shows, so awaiting it does not
        // throw.
        await signIn;
        await Until(() => window.EndpointText.Text == "backup relay");
        // A fresh store reading the same folder proves the choice was written to disk.
        Assert.Equal(LauncherChannel.Reserve, await new LauncherChannelStore(temp.Path).LoadAsync(default));
    });

    internal static void Set(MainWindow window, string field, object value) =>
        typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, value);

    internal static async Task Until(Func<Task<bool>> condition)
    {
        var clock = Stopwatch.StartNew();
        // The condition is checked before each 20 ms wait, so a condition that is already true
        // returns at once. After eight seconds the assertion fails.
        while (!await condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(8), "The window did not get there in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Wraps a synchronous check for the polling loop.
    /// </summary>
    internal static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    /// <summary>
    /// Runs a test on the window's thread to its end. The session is shared: StartNew can hand back
    /// one whose Dispose fails. A Func&lt;Task&gt; would bind to Dispatch&lt;Task&gt;, which returns
    /// at the test's first await, so the test's end is returned as a value.
    /// </summary>
    internal static Task OnWindowThread(Func<Task> test) => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(LauncherWindowTests).Assembly)
        .Dispatch(async () => { await test(); return true; }, CancellationToken.None);
}
