/*
 * Records for an account, its heroes and a login result; the login result maps its token and
 * expiry properties to snake_case JSON names.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WelleRa;

internal sealed record Account(ulong Id, string Username);
internal sealed record Hero(ulong Id, string Name, int Team, int Kit, int Level) {
    /// <summary>
    /// Team 2 shows as Royal and any other value as National; Kit is clamped to 0–2, so Kit 7 shows
    /// Gunner and Kit -1 shows Commando.
    /// </summary>
    public override string ToString() => $"{Name}  ·  {(Team == 2 ? "Royal" : "National")} {new[] { "Commando", "Soldier", "Gunner" }[Math.Clamp(Kit, 0, 2)]}  ·  LVL {Level}";
}

internal sealed record LoginResult(Account Account, [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("expires_utc")] DateTimeOffset Expires = default,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken = null,
    [property: JsonPropertyName("remember_expires_utc")] DateTimeOffset RememberExpires = default);

internal sealed record HeroList(Hero[] Heroes);
