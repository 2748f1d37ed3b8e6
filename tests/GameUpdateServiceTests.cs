/*
 * Runs GameUpdateService against an in-memory release server. Publish writes a manifest and file
 * bytes into a path-keyed dictionary, StubHandler.Files serves that dictionary, and UpdateAsync
 * runs one update into a temp install folder and returns the result together with the handler, so
 * a test can check which paths were requested. The cases cover an install that already matches the
 * manifest, an xdelta3 patch that either applies or falls back to the full file, and a hash
 * mismatch that must leave the install untouched. Requests go to the stub handler, not to the
 * configured port 9.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;
using ZalviTec.Core;

namespace ZalviTec.Tests;

public class GameUpdateServiceTests : IDisposable
{
    const string Repository = "/api/releases/latest/";
    readonly TempFolder _temp = new();
    readonly Dictionary<string, byte[]> _server = [];
    readonly LauncherSettings _settings;

    public GameUpdateServiceTests() => _settings = new()
    {
        GatewayBaseUrl = "http://127.0.0.1:9", ReleasesBaseUrl = "http://127.0.0.1:9/api/releases",
        Platform = "linux64", InstallDirectory = Path.Combine(_temp.Path, "install"),
    };

    public void Dispose() => _temp.Dispose();

    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Bytes("game") is 4 characters repeated 200 times, 800 bytes; Bytes("not a vcdiff", 3) is 12
    /// characters repeated 3 times, 36 bytes.
    /// </summary>
    static byte[] Bytes(string text, int repeat = 200) => Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(text, repeat)));

    /// <summary>
    /// Publishes a release of these files on the stand-in server; the first is the launch target.
    /// </summary>
    GameManifest Publish(params (string Path, byte[] Content, GameFileDelta? Delta)[] files)
    {
        // Size and hash come from each file's content, so a test can overwrite a served file
        // afterwards to make it disagree with the manifest.
        var manifest = new GameManifest
        {
            Version = "2.0", Platform = "linux64", DownloadDirectory = "linux64", Launch = files[0].Path,
            Files = [.. files.Select(file => new ManifestFile
            {
                Path = file.Path, Size = file.Content.Length, Hash = Hash(file.Content), Deltas = file.Delta is null ? [] : [file.Delta],
            })],
        };
        // Only the full files are served here; a delta's bytes must be added to _server
        // separately.
        foreach (var file in files) _server[Repository + "linux64/" + file.Path] = file.Content;
        _server[Repository + "manifest-linux64.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, LauncherSettingsStore.SerializerOptions);
        return manifest;
    }

    async Task<(GameUpdateResult Result, StubHandler Handler)> UpdateAsync()
    {
        var handler = StubHandler.Files(_server);
        var progress = new List<UpdateProgress>();
        var result = await new GameUpdateService(new LauncherApiClient(new HttpClient(handler)))
            .UpdateAsync(_settings, "token", new SynchronousProgress(progress.Add), default);
        // The last report must reach 1 even when nothing is downloaded; SynchronousProgress puts
        // every report in the list before the update returns.
        Assert.Equal(1, progress[^1].Fraction);
        return (result, handler);
    }

    string Installed(string path) => Path.Combine(_settings.ExpandedInstallDirectory, path);

    [Fact]
    public async Task InstalledFilesThatMatchTheManifestAreUpToDate()
    {
        Publish(("GunmenProject", Bytes("game"), null), ("GunmenProject_Data/level.bin", Bytes("level"), null));
        _temp.Write("install/GunmenProject", Bytes("game"));
        _temp.Write("install/GunmenProject_Data/level.bin", Bytes("level"));

        var (result, handler) = await UpdateAsync();
        Assert.Equal(0, result.DownloadedFileCount);
        // Matching installed files cause no file request at all, only the manifest fetch.
        Assert.Equal([Repository + "manifest-linux64.json"], handler.Paths);
        // The launch target gets its executable bit even when nothing was downloaded.
        Assert.True(File.GetUnixFileMode(Installed("GunmenProject")).HasFlag(UnixFileMode.UserExecute));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DeltaPatchesTheInstalledFileOrFallsBackToTheFullFile(bool goodPatch)
    {
        byte[] old = Bytes("old data "), updated = Bytes("new data ");
        var installed = _temp.Write("install/GunmenProject", old);
        // A bad patch is 36 bytes of plain text that xdelta3 cannot apply.
        var patch = goodPatch ? MakePatch(installed, updated) : Bytes("not a vcdiff", 3);
        _server[Repository + "linux64/deltas/GunmenProject.vcdiff"] = patch;
        Publish(("GunmenProject", updated, new GameFileDelta
        {
            BaseHash = Hash(old), TargetHash = Hash(updated), RelativePath = "deltas/GunmenProject.vcdiff", Size = patch.Length,
        }));

        var (result, handler) = await UpdateAsync();
        Assert.Equal(updated, File.ReadAllBytes(installed));
        // Good patch: only the patch is counted. Bad patch: the patch and then the full file, e.g.
        // 36 + 1800 bytes ("new data " is 9 characters repeated 200 times).
        Assert.Equal(goodPatch ? patch.Length : patch.Length + updated.Length, result.DownloadedBytes);
        Assert.Equal(!goodPatch, handler.Paths.Contains(Repository + "linux64/GunmenProject"));
    }

    byte[] MakePatch(string basePath, byte[] target)
    {
        var targetPath = _temp.Write("target.bin", target);
        var patchPath = Path.Combine(_temp.Path, "patch.vcdiff");
        // Needs xdelta3 on the PATH; -e encodes and -s names the installed file as the source the
        // patch is made against.
        using var xdelta = Process.Start("xdelta3", ["-e", "-s", basePath, targetPath, patchPath]);
        xdelta.WaitForExit();
        Assert.Equal(0, xdelta.ExitCode);
        return File.ReadAllBytes(patchPath);
    }

    [Fact]
    public async Task HashMismatchLeavesTheInstallationUntouched()
    {
        var old = _temp.Write("install/GunmenProject", Bytes("old"));
        Publish(("GunmenProject", Bytes("new"), null), ("readme.txt", Bytes("text"), null));
        // The served readme has the manifest's length but not its hash, so its download fails
        // verification.
        _server[Repository + "linux64/readme.txt"] = Bytes("txet");

        var error = await Assert.ThrowsAsync<InvalidDataException>(UpdateAsync);
        Assert.Contains("readme.txt", error.Message);
        // No file may be replaced, not even GunmenProject, which was served correctly.
        Assert.Equal(Bytes("old"), File.ReadAllBytes(old));
        Assert.False(File.Exists(Installed("readme.txt")));
    }
}

/// <summary>
/// Reports at once on the calling thread, so a test sees every report before the call returns.
/// </summary>
sealed class SynchronousProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => report(value);
}
