/*
 * Holds launcher settings in a form suited to System.Text.Json. PortableRoot and the computed
 * ExpandedInstallDirectory are excluded from serialization, and the latter is resolved from this
 * instance by LauncherGameLayout.
 */
using System.Text.Json.Serialization;

namespace ZalviTec.Core;

public sealed class LauncherSettings
{
    public string GatewayBaseUrl { get; set; } = "http://192.168.1.106:4100";

    public string ReleasesBaseUrl { get; set; } = "http://192.168.1.106:4100/api/releases";

    public string Channel { get; set; } = "latest";

    public string Platform { get; set; } = "win64";

    public string InstallDirectory { get; set; } = "game";

    [JsonIgnore]
    public string PortableRoot { get; set; } = AppContext.BaseDirectory;

    [JsonIgnore]
    public string ExpandedInstallDirectory => LauncherGameLayout.ResolveGunmenDirectory(this);

    public string BootstrapperFileName { get; set; } = LauncherEntryPoint.FileName;
}
