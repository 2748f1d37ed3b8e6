/*
 * Tracks which gateway the launcher uses and retries login, switching to a reserve gateway when
 * the primary cannot be reached. Fallback is enabled only when the installation settings name
 * exactly the public primary gateway and its releases URL, and other profiles log in once with no
 * per-attempt deadline. ActiveSettings starts as a copy of the installation settings, and
 * SelectChannel always rebuilds it from that copy, so switches never pile up. LoginAsync relies on
 * IsConnectionFailure to decide which errors are network trouble worth retrying or falling back
 * from.
 */
using System.Net;
using System.Net.Http;

namespace ZalviTec.Core;

public sealed class LauncherConnectionSession
{
    public const string PrimaryGateway = "https://gateway.example";
    /// <summary>
    /// ZALVITEC_RESERVE_GATEWAY, when set, is the base URL that takes the place of this address and
    /// of its releases under /api/releases, so runs reach a server on this machine; without it it
    /// stands.
    /// </summary>
    public static readonly string ReserveGateway = Environment.GetEnvironmentVariable("ZALVITEC_RESERVE_GATEWAY") is { Length: > 0 } reserve ? reserve.TrimEnd('/') : "https://203.0.113.10";
    public const int AdditionalPrimaryAttempts = 5;
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(8);

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _attemptTimeout;
    private readonly bool _canFallback;

    public LauncherSettings InstallationSettings { get; }
    public LauncherSettings ActiveSettings { get; private set; }
    public bool UsingReserve { get; private set; }
    public bool CanSelectChannel => _canFallback;

    /// <summary>
    /// The trailing slash makes relative paths resolved against this URI extend the releases path
    /// instead of replacing its last segment.
    /// </summary>
    internal static Uri GameRepository(LauncherSettings settings) => new(settings.ReleasesBaseUrl.TrimEnd('/') + "/");

    public void SelectChannel(LauncherChannel channel)
    {
        if (!_canFallback) throw new InvalidOperationException(
            "Channel selection is limited to the online profile.");
        if (channel is not (LauncherChannel.Primary or LauncherChannel.Reserve))
            throw new ArgumentOutOfRangeException(nameof(channel));
        // Rebuilding from the installation copy means that selecting Primary undoes any earlier
        // switch to Reserve.
        LauncherSettings settings = Copy(InstallationSettings);
        if (channel == LauncherChannel.Reserve) {
            settings.GatewayBaseUrl = ReserveGateway;
            settings.ReleasesBaseUrl = ReserveGateway + "/api/releases";
        }
        ActiveSettings = settings;
        UsingReserve = channel == LauncherChannel.Reserve;
    }

    public LauncherConnectionSession(
        LauncherSettings installationSettings,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? attemptTimeout = null)
    {
        InstallationSettings = Copy(installationSettings);
        ActiveSettings = Copy(installationSettings);
        _delay = delay ?? Task.Delay;
        _attemptTimeout = attemptTimeout ?? DefaultAttemptTimeout;
        // A zero timeout would cancel every attempt immediately, so only positive values are
        // accepted.
        if (_attemptTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(attemptTimeout));
        _canFallback = IsPublicProfile(installationSettings);
    }

    public async Task<string> LoginAsync(
        LauncherApiClient api,
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        // With fallback on the primary channel, 1 + 5 = 6 attempts run with a 3-second wait
        // between them before switching. Otherwise there is a single attempt.
        int attempts = _canFallback && !UsingReserve ? 1 + AdditionalPrimaryAttempts : 1;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { return await LoginOnceAsync(api, username, password, cancellationToken); }
            catch (Exception ex) when (_canFallback && !UsingReserve &&
                                       !cancellationToken.IsCancellationRequested &&
                                       IsConnectionFailure(ex))
            {
                // After the sixth failed primary attempt there is no wait: the session switches to
                // Reserve and the loop ends.
                if (attempt + 1 < attempts) await _delay(RetryInterval, cancellationToken);
                else
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    SelectChannel(LauncherChannel.Reserve);
                }
            }
        }
        // Reached only after the switch to Reserve, since every other failure leaves the loop by
        // throwing. Errors from this reserve attempt go straight to the caller.
        return await LoginOnceAsync(api, username, password, cancellationToken);
    }

    private async Task<string> LoginOnceAsync(
        LauncherApiClient api, string username, string password,
        CancellationToken cancellationToken)
    {
        if (!_canFallback)
            return await api.LoginAsync(ActiveSettings, username, password, cancellationToken);
        using CancellationTokenSource deadline = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        // The deadline is linked to the caller's token, so a timeout surfaces as
        // OperationCanceledException, which IsConnectionFailure counts. LoginAsync's filter still
        // excludes cancellation requested by the caller.
        deadline.CancelAfter(_attemptTimeout);
        return await api.LoginAsync(ActiveSettings, username, password, deadline.Token);
    }

    /// <summary>
    /// Connection failures are unstructured 403 access blocks at login, 502, 503 and 504, the
    /// 520–530 range, an HttpRequestException with no status (no response at all), and any
    /// cancellation.
    /// </summary>
    public static bool IsConnectionFailure(Exception error) => error switch
    {
        LauncherApiException { Phase: "login", ServerCode: "unknown" } api =>
            api.Failure == LauncherApiFailure.AccessBlocked &&
            api.StatusCode == HttpStatusCode.Forbidden && !api.HasStructuredError ||
            api.StatusCode is HttpStatusCode.BadGateway or
                HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout ||
            (int?)api.StatusCode is >= 520 and <= 530,
        HttpRequestException { StatusCode: null } => true,
        OperationCanceledException => true,
        _ => false
    };

    private static bool IsPublicProfile(LauncherSettings settings) =>
        SameEndpoint(settings.GatewayBaseUrl, PrimaryGateway) &&
        SameEndpoint(settings.ReleasesBaseUrl, "https://gateway.example/api/releases");
    private static bool SameEndpoint(string left, string right) =>
        Uri.TryCreate(left.TrimEnd('/'), UriKind.Absolute, out Uri? a) &&
        Uri.TryCreate(right, UriKind.Absolute, out Uri? b) && a == b;
    private static LauncherSettings Copy(LauncherSettings source) => new() {
        GatewayBaseUrl = source.GatewayBaseUrl,
        ReleasesBaseUrl = source.ReleasesBaseUrl,
        Channel = source.Channel,
        Platform = source.Platform,
        InstallDirectory = source.InstallDirectory,
        BootstrapperFileName = source.BootstrapperFileName,
        PortableRoot = source.PortableRoot
    };
}
