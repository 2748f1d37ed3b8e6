/*
 * Shows the launcher's current game as Discord Rich Presence. Active games are kept in a stack.
 * Play pushes a session and disposing the returned scope removes it; each change signals a
 * one-slot channel. A single background worker starts on the first Play, connects, completes the
 * handshake, and sends SET_ACTIVITY whenever the top of the stack changes. When the stack empties,
 * it sends a clear and waits for Discord to confirm it before closing. Connection failures are
 * traced and retried after eight seconds or on the next change. _games, _worker and _disposed are
 * shared under _gate, and _shutdown is disposed by whichever of the worker or Dispose is last to
 * hold it.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;

namespace ZalviTec.Core;

/// <summary>Discord activity owned by one launcher process.</summary>
public sealed class DiscordRichPresence : IDisposable
{
    /// <summary>
    /// Sent as client_id in the handshake frame written by PublishAsync.
    /// </summary>
    private const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    private const string LogoRoot = "https://presence.example/discord-presence/";
    /// <summary>
    /// Bounds the handshake, each SET_ACTIVITY write and the wait for a clear to be confirmed, each
    /// through its own linked token source.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Guards _games, _worker and _disposed, which are touched by callers and by the background
    /// worker.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Used as a stack: the last entry is shown, and earlier entries reappear when later ones are
    /// removed. Entries are matched by reference, so the same game may appear twice.
    /// </summary>
    private readonly List<Session> _games = [];
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Capacity one with DropOldest merges bursts of changes into one pending wake-up. The byte
    /// value is ignored, and readers re-read CurrentGame instead.
    /// </summary>
    private readonly Channel<byte> _changes = Channel.CreateBounded<byte>(
        new BoundedChannelOptions(1)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest,
        });
    /// <summary>
    /// Created by the first Play and never replaced, so at most one worker runs.
    /// </summary>
    private Task? _worker;
    private bool _disposed;

    /// <summary>Shows the selected game until the returned scope is disposed.</summary>
    public IDisposable Play(DiscordGame game)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Elapsed time counts from this Play call, not from when a connection succeeds.
            var session = new Session(game, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _games.Add(session);
            _worker ??= Task.Run(() => RunAsync(_shutdown.Token));
            // With DropOldest this write succeeds even when a signal is already pending.
            _changes.Writer.TryWrite(0);
            return new GameActivity(this, session);
        }
    }

    private void Remove(Session session)
    {
        lock (_gate)
        {
            // A reference match means disposing one of two scopes for the same game removes only
            // its own entry.
            var index = _games.FindIndex(game => ReferenceEquals(game, session));
            // A second Dispose of the same scope finds nothing and sends no signal.
            if (index < 0)
            {
                return;
            }

            _games.RemoveAt(index);
            _changes.Writer.TryWrite(0);
        }
    }

    private Session? CurrentGame()
    {
        // The top of the stack, or null when nothing is playing.
        lock (_gate) return _games.Count == 0 ? null : _games[^1];
    }

    private async Task RunAsync(CancellationToken stopping)
    {
        try
        {
            // Cancellation makes this throw rather than return false, so shutdown leaves through
            // the outer catch.
            while (await _changes.Reader.WaitToReadAsync(stopping))
            {
                // Consumes the signal so that the next wait blocks until a new change arrives.
                _changes.Reader.TryRead(out _);
                // Keeps reconnecting for as long as something should be shown.
                while (CurrentGame() is not null)
                {
                    try
                    {
                        using var stream = await DiscordRpc.ConnectAsync(stopping)
                            .ConfigureAwait(false);
                        // A null stream counts as a failed attempt and falls through to the retry
                        // wait.
                        if (stream is not null)
                        {
                            await PublishAsync(stream, stopping).ConfigureAwait(false);
                        }
                    }
                    catch (Exception error) when (
                        error is IOException or InvalidDataException
                            or JsonException or UnauthorizedAccessException
                            or SocketException or TimeoutException
                            or OperationCanceledException &&
                        !stopping.IsCancellationRequested)
                    {
                        // Only expected connection failures land here. Any of them during shutdown
                        // is excluded so that it ends the worker instead.
                        Trace.TraceInformation(
                            "Discord Rich Presence connection ended: {0}",
                            error.GetType().Name);
                    }

                    // If the stack emptied while disconnected, there is nothing to publish or
                    // clear, so the worker waits at the outer loop.
                    if (CurrentGame() is null)
                    {
                        break;
                    }

                    // A change still wakes immediately; otherwise the timeout
                    // starts a fresh connection attempt.
                    using var retry = CancellationTokenSource
                        .CreateLinkedTokenSource(stopping);
                    retry.CancelAfter(TimeSpan.FromSeconds(8));
                    try
                    {
                        // Consumes the signal that woke it, so the outer WaitToReadAsync does not
                        // fire again for the same change.
                        await _changes.Reader.ReadAsync(retry.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                        when (!stopping.IsCancellationRequested)
                    {
                        // The retry deadline expired; fall through to the
                        // next fresh connection attempt.
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Launcher shutdown requested.
        }
        finally
        {
            // Runs after Dispose has cancelled the token, so disposal happens once the worker no
            // longer uses it.
            _shutdown.Dispose();
        }
    }

    private async Task PublishAsync(Stream stream, CancellationToken stopping)
    {
        // Cancelled in the finally block so that the read and wait still pending at exit are
        // abandoned with the connection.
        using var connection = CancellationTokenSource
            .CreateLinkedTokenSource(stopping);
        try
        {
            using var handshake = CancellationTokenSource
                .CreateLinkedTokenSource(connection.Token);
            // The handshake write and the READY read share one four-second deadline.
            handshake.CancelAfter(ResponseTimeout);
            await DiscordRpc.WriteJsonAsync(
                    stream,
                    0,
                    new { v = 1, client_id = ApplicationId },
                    handshake.Token)
                .ConfigureAwait(false);
            var ready = await DiscordRpc.ReadFrameAsync(stream, handshake.Token)
                .ConfigureAwait(false);
            using (var document = JsonDocument.Parse(ready.Payload))
            {
                // Anything other than a data frame carrying evt READY ends this connection as
                // InvalidDataException.
                if (ready.Operation != DiscordRpc.Data ||
                    !HasString(document.RootElement, "evt", "READY"))
                {
                    throw new InvalidDataException(
                        "Discord did not accept the Rich Presence handshake.");
                }
            }

            // Starts as null, so if the stack emptied before the connection, nothing is sent and
            // the loop exits without a clear.
            Session? sent = null;
            string? nonce = null;
            // One read and one change wait stay outstanding across iterations and are replaced
            // only after they complete, so no frame is consumed twice.
            var incoming = DiscordRpc.ReadFrameAsync(stream, connection.Token);
            var changed = _changes.Reader.WaitToReadAsync(connection.Token).AsTask();
            while (true)
            {
                var game = CurrentGame();
                // Example: with stack [A] and sent A, Play(B) sends B. Disposing B then makes A
                // the top again, and A is resent with its original Started.
                if (!ReferenceEquals(game, sent))
                {
                    nonce = await SetActivityAsync(
                            stream,
                            game,
                            connection.Token)
                        .ConfigureAwait(false);
                    sent = game;
                }

                // Reaching here with null means a clear was just sent, and the connection closes
                // once Discord confirms it.
                if (game is null)
                {
                    // Null when nothing was ever published on this connection, so there is no
                    // reply to wait for.
                    if (nonce is not null)
                    {
                        await ConfirmClearAsync(
                                stream,
                                incoming,
                                nonce,
                                connection.Token)
                            .ConfigureAwait(false);
                    }

                    break;
                }

                // Either task or both may be complete after this, so both are checked below.
                await Task.WhenAny(changed, incoming).ConfigureAwait(false);
                if (incoming.IsCompleted)
                {
                    var response = await incoming.ConfigureAwait(false);
                    if (await DiscordRpc.HandleControlAsync(
                            stream,
                            response,
                            connection.Token)
                        .ConfigureAwait(false))
                    {
                        // An ERROR reply throws here, which ends the connection and leads to a
                        // retry. A reply with a non-matching nonce is ignored.
                        CheckActivity(response, nonce, sent);
                    }

                    incoming = DiscordRpc.ReadFrameAsync(stream, connection.Token);
                }

                if (changed.IsCompleted)
                {
                    // Surfaces cancellation of the wait before the signal is drained.
                    await changed.ConfigureAwait(false);
                    // Drains the signal so that the next wait blocks until another change.
                    _changes.Reader.TryRead(out _);
                    changed = _changes.Reader.WaitToReadAsync(connection.Token)
                        .AsTask();
                }
            }
        }
        finally
        {
            await connection.CancelAsync().ConfigureAwait(false);
        }
    }

    private static async Task<string> SetActivityAsync(
        Stream stream,
        Session? game,
        CancellationToken cancellationToken)
    {
        // A fresh nonce per update lets CheckActivity tie a reply to this exact request.
        var nonce = Guid.NewGuid().ToString("N");
        // A null activity asks Discord to clear the presence.
        object? activity = game is null
            ? null
            : new
            {
                name = game.Title,
                type = 0,
                timestamps = new
                {
                    // The elapsed time always belongs to the game most
                    // recently placed on the stack.
                    start = game.Started,
                },
                assets = new
                {
                    large_image = game.Logo,
                    small_text = game.Title,
                },
            };
        using var send = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        send.CancelAfter(ResponseTimeout);
        await DiscordRpc.WriteJsonAsync(
                stream,
                DiscordRpc.Data,
                new
                {
                    cmd = "SET_ACTIVITY",
                    nonce,
                    args = new
                    {
                        pid = Environment.ProcessId,
                        activity,
                    },
                },
                send.Token)
            .ConfigureAwait(false);
        return nonce;
    }

    private static async Task ConfirmClearAsync(
        Stream stream,
        Task<DiscordRpc.Frame> incoming,
        string nonce,
        CancellationToken cancellationToken)
    {
        // The whole confirmation must finish within four seconds. Otherwise the resulting
        // cancellation is treated by RunAsync as the end of the connection.
        using var check = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        check.CancelAfter(ResponseTimeout);
        while (true)
        {
            var response = await incoming.WaitAsync(check.Token)
                .ConfigureAwait(false);
            if (await DiscordRpc.HandleControlAsync(
                    stream,
                    response,
                    check.Token)
                .ConfigureAwait(false) &&
                CheckActivity(response, nonce, null))
            {
                return;
            }

            // Keeps reading later frames until the reply carrying this nonce arrives.
            incoming = DiscordRpc.ReadFrameAsync(stream, check.Token);
        }
    }

    private static bool CheckActivity(
        DiscordRpc.Frame frame,
        string? nonce,
        Session? session)
    {
        using var document = JsonDocument.Parse(frame.Payload);
        var response = document.RootElement;
        // Replies to other requests or to superseded updates return false and are skipped.
        if (nonce is null ||
            !HasString(response, "nonce", nonce) ||
            !HasString(response, "cmd", "SET_ACTIVITY"))
        {
            return false;
        }

        // The requested event may arrive after an intervening host event, but
        // its nonce proves which update Discord accepted or rejected.
        if (HasString(response, "evt", "ERROR"))
        {
            throw new InvalidDataException(
                "Discord rejected the Rich Presence update.");
        }

        // A null session means the reply confirms a clear.
        if (session is null)
        {
            Trace.TraceInformation("Discord Rich Presence cleared.");
        }
        else
        {
            Trace.TraceInformation(
                "Discord Rich Presence accepted for {0}.",
                session.Title);
        }

        return true;
    }

    /// <summary>
    /// Returns false rather than throwing when the element is not an object or the property is
    /// missing or not a string.
    /// </summary>
    private static bool HasString(
        JsonElement element,
        string property,
        string expected) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        value.ValueEquals(expected);

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated Dispose calls return here, so _shutdown is cancelled and disposed only
            // once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _games.Clear();
            // Cancellation stops the worker directly, and no clear is sent on this path.
            _shutdown.Cancel();
            // A running worker owns disposal through its finally block. If
            // Play was never used there is no such worker to dispose later.
            if (_worker is null)
            {
                _shutdown.Dispose();
            }
        }
    }

    /// <summary>
    /// Started holds Unix seconds, the form sent in timestamps.start.
    /// </summary>
    private sealed record Session(DiscordGame Game, long Started)
    {
        public string Title => Game.ToString();

        /// <summary>
        /// Gunmen gets its own image, and every other game value uses the blazemen image.
        /// </summary>
        public string Logo =>
            $"{LogoRoot}{(Game == DiscordGame.Gunmen ? "gunmen-v2.png" : "blazemen-v2.png")}";
    }

    private sealed class GameActivity : IDisposable
    {
        private DiscordRichPresence? _owner;
        private readonly Session _session;

        public GameActivity(DiscordRichPresence owner, Session session)
        {
            _owner = owner;
            _session = session;
        }

        /// <summary>
        /// Disposing the scope removes only this session, and repeated calls find nothing to
        /// remove.
        /// </summary>
        public void Dispose() => _owner!.Remove(_session);
    }
}
