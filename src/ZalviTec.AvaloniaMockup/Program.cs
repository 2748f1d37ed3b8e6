/*
 * Entry point with two modes. The smoke-test mode writes the result of checking the embedded
 * package to a file and exits without a window. Otherwise the Avalonia desktop app starts, using
 * X11 software rendering if that flag is on the command line.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.X11;
using ZalviTec.App;

namespace ZalviTec.AvaloniaMockup;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The smoke mode runs only with exactly these two arguments. The output file gets the
        // check's text on success or the exception message on failure, and a failure also sets
        // exit code 1.
        if (args is ["--native-overlay-smoke", var output])
        {
            try
            {
                System.IO.File.WriteAllText(output, WelleRa.NativeInstall.VerifyEmbeddedPackage());
            }
            catch (Exception ex)
            {
                System.IO.File.WriteAllText(output, ex.Message);
                Environment.ExitCode = 1;
            }

            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UsePlatformDetect();

        // BuildAvaloniaApp receives no args, so it reads the process command line, where the flag
        // may appear in any position.
        if (!Array.Exists(Environment.GetCommandLineArgs(), x => x == "--software-rendering"))
            return builder;

        return builder.With(new X11PlatformOptions
        {
            RenderingMode = [X11RenderingMode.Software],
        });
    }
}
