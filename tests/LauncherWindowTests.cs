using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Avalonia.Headless;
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
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            string report = Path.Combine(directory.FullName, "self-test.json"), preview = Path.Combine(directory.FullName, "preview.png");
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ZalviTec.AvaloniaMockup"))
            { UseShellExecute = false, RedirectStandardError = true };
            foreach (var argument in new[] { "--self-test", report, "--render-preview", preview, "--exit-after-render" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            var errors = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            await process.WaitForExitAsync(timeout.Token);
            Assert.True(process.ExitCode == 0, await errors);

            using var json = JsonDocument.Parse(File.ReadAllText(report));
            var root = json.RootElement;
            Assert.Equal(LauncherLanguageStore.Options.Select(option => option.Code),
                root.GetProperty("languages").EnumerateArray().Select(code => code.GetString()));
            Assert.Equal(510, root.GetProperty("width").GetDouble());
            Assert.Equal(830, root.GetProperty("height").GetDouble());
            Assert.True(root.GetProperty("bitmapTextLayers").GetInt32() > 0);
            Assert.True(root.GetProperty("systemIcon").GetBoolean());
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
            Assert.True(BitmapLabel.CanRender(option.Name), option.Name);
            foreach (var key in LauncherLocalization.Keys)
            {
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
            typeof(MainWindow).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, true);
            var texts = new LauncherLocalization();
            async Task<string?> Fail(Exception error)
            {
                await window.RunOperation(_ => Task.FromException(error));
                return window.StatusText.Text;
            }

            Assert.Equal(texts.Text("InvalidCredentials"), await Fail(new LauncherApiException(
                LauncherApiFailure.InvalidCredentials, HttpStatusCode.Unauthorized, "login", "unknown", null, false)));
            Assert.Equal(texts.Text("Cancelled"), await Fail(new OperationCanceledException()));
            Assert.Equal("disk full", await Fail(new IOException("disk full")));
            Assert.True(window.PrimaryButton.IsEnabled);

            Assert.Equal(texts.Text("RateLimited", 1), await Fail(new LauncherApiException(
                LauncherApiFailure.RateLimited, HttpStatusCode.TooManyRequests, "login", "rate_limited", 1, true)));
            // Gunmen sign-in waits for the countdown.
            Assert.False(window.PrimaryButton.IsEnabled);
            await Task.Delay(TimeSpan.FromSeconds(2.5));
            Assert.Equal(texts.Text("EnterCredentials"), window.StatusText.Text);
            Assert.True(window.PrimaryButton.IsEnabled);
        });
    }

    /// <summary>
    /// Runs a test on the window's thread to its end. The session is shared: StartNew can hand back
    /// one whose Dispose fails. A Func&lt;Task&gt; would bind to Dispatch&lt;Task&gt;, which returns
    /// at the test's first await, so the test's end is returned as a value.
    /// </summary>
    internal static Task OnWindowThread(Func<Task> test) => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(LauncherWindowTests).Assembly)
        .Dispatch(async () => { await test(); return true; }, CancellationToken.None);
}
