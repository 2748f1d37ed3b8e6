/*
 * Builds an HTTP handler whose new connections all go through Connect, which checks the request
 * and endpoint against the origin before opening a direct IPv4 TCP socket. The handler applies TLS
 * 1.2 or 1.3 on top of the returned stream. Status is static, so every handler's connection
 * attempts write to the same progress text.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace WelleRa;

internal static class PlayConnection
{
    /// <summary>
    /// Concurrent connections overwrite each other, so this holds whichever stage was written last.
    /// </summary>
    internal static string Status { get; private set; } = "Not attempted";
    /// <summary>
    /// The proxy is off because Allowed requires the endpoint host to be the origin host itself.
    /// Redirects are off, so a response cannot send the request elsewhere.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler(Uri origin) => new()
    {
        AllowAutoRedirect = false, UseCookies = false, UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(15), PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.None,
        ConnectCallback = (context, ct) => Connect(origin, context, ct),
        SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 },
    };

    /// <summary>
    /// The path test is an ordinal prefix match: with origin path "/api", both "/api/x" and "/apix"
    /// pass. Host comparisons ignore case.
    /// </summary>
    internal static bool Allowed(Uri origin, Uri? uri, DnsEndPoint endpoint) => uri is not null
        && uri.Scheme == Uri.UriSchemeHttps && uri is { Port: 443 }
        && uri.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.StartsWith(origin.AbsolutePath, StringComparison.Ordinal)
        && endpoint.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase) && endpoint.Port == 443;

    private static async ValueTask<Stream> Connect(
        Uri origin, SocketsHttpConnectionContext context, CancellationToken ct)
    {
        // The pool calls this only when it opens a new connection, so this check covers the
        // request that triggered that connection.
        if (!Allowed(origin, context.InitialRequestMessage.RequestUri, context.DnsEndPoint))
        {
            throw new InvalidOperationException(
                "The game-session connection must use the protected stand address.");
        }
        Status = "Resolving direct IPv4 game-session connection";
        Socket? socket = null;
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(
                context.DnsEndPoint.Host, AddressFamily.InterNetwork, ct);
            // An empty lookup is turned into HostNotFound so the SocketException branch reports
            // it.
            if (addresses.Length == 0) throw new SocketException(
                (int)SocketError.HostNotFound);
            socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct);
            Status = "Direct IPv4 TCP connected; HTTPS certificate validation remains enabled";
            // The stream owns the socket, so disposing the stream closes it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (SocketException exception)
        {
            // Nothing owns the socket yet at this point, so it is disposed here before rethrowing.
            socket?.Dispose();
            Status = "Direct IPv4 connection failed: " + exception.SocketErrorCode;
            throw;
        }
        catch
        {
            socket?.Dispose();
            Status = "Direct IPv4 connection cancelled or unavailable";
            throw;
        }
    }
}
