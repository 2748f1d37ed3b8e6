/*
 * Saves one username and password pair per gateway in the Linux Secret Service by running
 * secret-tool, and keeps a local flag file saying whether a saved pair should be used. Save stores
 * the secret first and then sets the flag to true. Load reads the flag and only then looks up the
 * secret and parses it as JSON. Forget sets the flag to false and then clears the secret.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalviTec.Core;
namespace ZalviTec.AvaloniaMockup;

// Linux Secret Service adapter — local-only, never a launcher account API.
internal sealed class LinuxAccountStore
{
    private readonly string directory; private readonly string gateway;
    public LinuxAccountStore(string directory, string gateway) { this.directory = directory; this.gateway = gateway; }
    public bool Available => OperatingSystem.IsLinux() && File.Exists("/usr/bin/secret-tool") && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"));
    /// <summary>
    /// Each gateway gets its own flag file, named by the lowercase hex SHA-256 of its UTF-8 text.
    /// </summary>
    private string Preference => SafePaths.ResolveUnderRoot(directory, "accounts/linux-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(gateway))) + ".json");
    private async Task Remember(bool value)
    {
        var path = Preference; Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary file is moved over the flag with overwrite, and the finally block
        // deletes it if the write or move fails.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllTextAsync(temporary, value ? "true" : "false"); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private async Task<string?> Run(string action, string? secret = null, CancellationToken cancellationToken = default)
    {
        if (!Available) return null;
        var info = new ProcessStartInfo("/usr/bin/secret-tool") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(action);
        if (action == "store") info.ArgumentList.Add("--label=Gunmen / BlazeMen Launcher");
        // The same two attributes are used for lookup, store and clear, so each gateway maps to
        // one stored item.
        foreach (var item in new[] { "application", "ZalviTec", "gateway", gateway }) info.ArgumentList.Add(item);
        using var process = Process.Start(info)!;
        if (secret != null) await process.StandardInput.WriteLineAsync(secret);
        // Closing stdin ends the secret input, so secret-tool does not wait for more.
        process.StandardInput.Close();
        // Both streams are read before waiting, so a full pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync(); var errors = process.StandardError.ReadToEndAsync();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // After 20 seconds the process is killed and null is returned, but a cancellation from the
        // caller is rethrown instead.
        try { await process.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException) { if (!process.HasExited) process.Kill(); cancellationToken.ThrowIfCancellationRequested(); return null; }
        await errors;
        var result = await output;
        return process.ExitCode == 0 ? result.TrimEnd('\r', '\n') : null;
    }

    public async Task<Account?> Load()
    {
        // Only the exact text "true" counts, so a missing or false flag skips secret-tool.
        if (!File.Exists(Preference) || await File.ReadAllTextAsync(Preference) != "true") return null;
        var raw = await Run("lookup"); if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonSerializer.Deserialize<Account>(raw); } catch (JsonException) { return null; }
    }
    public async Task Save(string user, string password, CancellationToken cancellationToken = default)
    {
        if (await Run("store", JsonSerializer.Serialize(new Account(user, password)), cancellationToken) == null) throw new IOException("secret_service_unavailable");
        await Remember(true);
    }
    /// <summary>
    /// The flag is cleared first, so Load returns null even if the clear call fails.
    /// </summary>
    public async Task Forget() { await Remember(false); await Run("clear"); }
    public sealed record Account(string Username, string Password) { public override string ToString() => "Account [redacted]"; }
}
