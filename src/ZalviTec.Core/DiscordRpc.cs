/*
 * Finds a listening local Discord client socket and exchanges length-prefixed frames with it.
 * ConnectAsync returns the stream. WriteJsonAsync serializes an object into one frame,
 * ReadFrameAsync reads one frame back, and HandleControlAsync sorts a read frame into ping, close
 * or data.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json;

namespace ZalviTec.Core;

/// <summary>
/// The local Discord client's IPC: frames of a little-endian opcode and length followed by a JSON
/// payload, on the socket discord-ipc-0 to 9.
/// </summary>
internal static class DiscordRpc
{
    /// <summary>
    /// Opcode values as written in the first four header bytes. HandleControlAsync returns false
    /// for Pong and for any opcode not named here, so those frames are skipped.
    /// </summary>
    internal const int Data = 1, Close = 2, Ping = 3, Pong = 4;

    internal sealed record Frame(int Operation, byte[] Payload);

    /// <summary>
    /// The first socket that accepts, or null when no Discord client listens.
    /// </summary>
    public static async Task<Stream?> ConnectAsync(CancellationToken cancellationToken)
    {
        var folders = new[] { Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR"),
            Environment.GetEnvironmentVariable("TMPDIR"), "/tmp" };
        // Empty variables are dropped, and Distinct tries a folder such as /tmp only once when
        // TMPDIR also names it. Folders are tried in the listed order, with indexes 0 to 9 inside
        // each.
        foreach (var folder in folders.Where(folder => !string.IsNullOrEmpty(folder)).Distinct())
        {
            for (var index = 0; index < 10; index++)
            {
                var path = Path.Combine(folder!, "discord-ipc-" + index);
                if (!File.Exists(path)) continue;
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), cancellationToken);
                    // The stream owns the socket, so disposing the stream closes the connection.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (SocketException)
                {
                    socket.Dispose();
                }
            }
        }
        return null;
    }

    public static Task WriteJsonAsync(Stream stream, int opcode, object value, CancellationToken cancellationToken) =>
        WriteFrameAsync(stream, opcode, JsonSerializer.SerializeToUtf8Bytes(value), cancellationToken);

    private static async Task WriteFrameAsync(Stream stream, int opcode, byte[] payload, CancellationToken cancellationToken)
    {
        // The header takes 8 bytes: the opcode at 0 to 3 and the payload length at 4 to 7. For
        // example, a 20-byte payload makes a 28-byte frame with 14 00 00 00 in bytes 4 to 7.
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), payload.Length);
        payload.CopyTo(frame, 8);
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<Frame> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var operation = BinaryPrimitives.ReadInt32LittleEndian(header);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // A negative length would make the payload allocation fail, so it is reported as bad data
        // instead.
        if (length < 0)
            throw new InvalidDataException("Discord frame length is out of range.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        return new(operation, payload);
    }

    /// <summary>
    /// Answers a ping and throws on close; true only for a data frame that the caller reads.
    /// </summary>
    public static async Task<bool> HandleControlAsync(Stream stream, Frame frame, CancellationToken cancellationToken)
    {
        switch (frame.Operation)
        {
            case Ping:
                // The pong carries the ping's payload back unchanged.
                await WriteFrameAsync(stream, Pong, frame.Payload, cancellationToken);
                return false;
            case Close:
                throw new IOException("Discord closed the connection.");
            default:
                return frame.Operation == Data;
        }
    }
}
