/*
 * Plays the Discord client's side of the local IPC socket to check that DiscordRichPresence shows
 * a running game and clears it once the handle from Play is disposed. The test points
 * XDG_RUNTIME_DIR at a temp folder, listens on discord-ipc-0 there, and trades frames through
 * DiscordRpc's helpers: the handshake, a READY dispatch, then two SET_ACTIVITY requests, each
 * answered with its own nonce. ReadActivityAsync checks each request and hands back the nonce and
 * activity.
 */
using System.Net.Sockets;
using System.Text.Json;
using Xunit;
using ZalviTec.Core;

namespace ZalviTec.Tests;

public class DiscordRichPresenceTests
{
    [Fact]
    public async Task ActivityIsShownWhileAGameRunsAndClearedAfter()
    {
        using var temp = new TempFolder();
        var previous = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // The listener binds under this folder; the finally block restores the old value so other
        // tests see their own environment.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", temp.Path);
        try
        {
            // The Discord client's side of discord-ipc-0, answering with the library's own framing.
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(Path.Combine(temp.Path, "discord-ipc-0")));
            listener.Listen();
            // Every socket wait shares this 30-second token, so a missing frame fails the test
            // instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var ct = timeout.Token;
            using var presence = new DiscordRichPresence();
            var game = presence.Play(DiscordGame.Gunmen);

            await using var client = new NetworkStream(await listener.AcceptAsync(ct), ownsSocket: true);
            var handshake = await DiscordRpc.ReadFrameAsync(client, ct);
            Assert.Equal(0, handshake.Operation);
            await DiscordRpc.WriteJsonAsync(client, 1, new { cmd = "DISPATCH", evt = "READY" }, ct);
            var (nonce, activity) = await ReadActivityAsync(client, ct);
            Assert.Equal("Gunmen", activity.GetProperty("name").GetString());

            // Echoing the request's nonce is the client's confirmation of the activity.
            await DiscordRpc.WriteJsonAsync(client, 1, new { cmd = "SET_ACTIVITY", nonce, evt = (string?)null }, ct);

            // Disposing the handle ends the game, so the next request must carry a JSON null
            // activity.
            game.Dispose();
            (nonce, activity) = await ReadActivityAsync(client, ct);
            Assert.Equal(JsonValueKind.Null, activity.ValueKind);
            await DiscordRpc.WriteJsonAsync(client, 1, new { cmd = "SET_ACTIVITY", nonce, evt = (string?)null }, ct);
            // Once the clear is confirmed the launcher hangs up.
            Assert.Equal(0, await client.ReadAsync(new byte[1], ct));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", previous);
        }
    }

    /// <summary>
    /// Reads one frame, asserts it is an operation 1 SET_ACTIVITY command, and returns its nonce
    /// for the reply and its args.activity for inspection.
    /// </summary>
    static async Task<(string Nonce, JsonElement Activity)> ReadActivityAsync(Stream client, CancellationToken ct)
    {
        var frame = await DiscordRpc.ReadFrameAsync(client, ct);
        var request = JsonDocument.Parse(frame.Payload).RootElement;
        Assert.Equal((1, "SET_ACTIVITY"), (frame.Operation, request.GetProperty("cmd").GetString()));
        return (request.GetProperty("nonce").GetString()!, request.GetProperty("args").GetProperty("activity"));
    }
}
