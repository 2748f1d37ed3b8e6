using System;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelleRa;

/// <summary>
/// Refresh token and account kept together with the moment the saved session stops being usable.
/// </summary>
internal sealed record SavedSession(string RefreshToken, Account Account, DateTimeOffset Expires);

/// <summary>
/// Keeps the device's saved session between runs.
/// </summary>
internal interface IDeviceSessionStore
{
    SavedSession? Load();
    void Save(SavedSession session);
    void Clear();
}
