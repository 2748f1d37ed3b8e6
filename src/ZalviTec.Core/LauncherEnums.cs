/*
 * Declares plain enumerations for launcher channels, key inputs, Discord games and launcher API
 * failure kinds, each numbered from zero in declaration order.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalviTec.Core;

public enum LauncherChannel { Primary, Reserve }

/// <summary>
/// Other comes first, so it is the zero default.
/// </summary>
public enum KonamiKey { Other, Up, Down, Left, Right, B, A, Enter }

public enum DiscordGame { Gunmen, BlazeMen }

public enum LauncherApiFailure
{
    InvalidCredentials, RateLimited, AccountPlaying, LoginNotAllowed, AccessBlocked,
    ServiceUnavailable, SessionExpired, RequestRejected, InvalidResponse,
}
