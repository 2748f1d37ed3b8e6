/*
 * Checks that the launcher's small preference stores round-trip and tolerate bad files: the
 * channel with its legacy folders, the language with its code list, and the project choice.
 * Further tests check that an old game folder is moved only when it holds the game, and that the
 * key-sequence detector completes, tolerates overlap and resets. Each test gets its own
 * TempFolder, which the class's Dispose removes afterwards.
 */
using Xunit;
using ZalviTec.Core;

namespace ZalviTec.Tests;

public class LauncherStoreTests : IDisposable
{
    readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ChannelIsSavedRestoredAndReadFromTheNewestLegacyFolder()
    {
        // The newer legacy folder is written through the store itself. The older one gets a
        // hand-written file dated a day back, so the store has to choose by write time, not by
        // argument order.
        string state = Path.Combine(_temp.Path, "state"), older = Path.Combine(_temp.Path, "a"), newer = Path.Combine(_temp.Path, "b");
        await new LauncherChannelStore(newer).SaveAsync(LauncherChannel.Reserve, default);
        File.SetLastWriteTimeUtc(_temp.Write("a/channel.json", """{"Schema":1,"Channel":"primary"}"""u8.ToArray()), DateTime.UtcNow.AddDays(-1));
        var store = new LauncherChannelStore(state, older, newer);
        Assert.Equal(LauncherChannel.Reserve, await store.LoadAsync(default));

        await store.SaveAsync(LauncherChannel.Primary, default);
        Assert.Equal(LauncherChannel.Primary, await store.LoadAsync(default));
        // A state file with an unknown schema is expected to read as Primary, not as the legacy
        // Reserve, so the legacy folders are not consulted again once state exists.
        _temp.Write("state/channel.json", """{"Schema":2,"Channel":"reserve"}"""u8.ToArray());
        Assert.Equal(LauncherChannel.Primary, await store.LoadAsync(default));
        // Saving must leave only channel.json in the state folder, with no side files.
        Assert.Single(Directory.GetFiles(state));
    }

    [Fact]
    public async Task LanguageIsSavedAndRestoredAndUnknownCodesLoadAsEnglish()
    {
        Assert.Equal("en", await LauncherLanguageStore.LoadAsync(_temp.Path, default));
        await LauncherLanguageStore.SaveAsync(_temp.Path, "br", default);
        Assert.Equal("br", await LauncherLanguageStore.LoadAsync(_temp.Path, default));
        // An unknown code is refused on save but only ignored on load. On load it reads as
        // English, as a truncated file does.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => LauncherLanguageStore.SaveAsync(_temp.Path, "xx", default));
        _temp.Write("language.json", """{"Schema":1,"Language":"xx"}"""u8.ToArray());
        Assert.Equal("en", await LauncherLanguageStore.LoadAsync(_temp.Path, default));
        _temp.Write("language.json", "{"u8.ToArray());
        Assert.Equal("en", await LauncherLanguageStore.LoadAsync(_temp.Path, default));
        // There are eleven languages, and no code is listed twice.
        Assert.Equal(11, LauncherLanguageStore.Options.Select(option => option.Code).Distinct().Count());
    }

    [Fact]
    public void ProjectChoiceIsSavedAndRestored()
    {
        Assert.False(LauncherProjectStore.LoadBlazeSelection(_temp.Path));
        LauncherProjectStore.SaveSelection(_temp.Path, true);
        Assert.True(LauncherProjectStore.LoadBlazeSelection(_temp.Path));
        LauncherProjectStore.SaveSelection(_temp.Path, false);
        Assert.False(LauncherProjectStore.LoadBlazeSelection(_temp.Path));
        _temp.Write("project.json", "not json"u8.ToArray());
        Assert.False(LauncherProjectStore.LoadBlazeSelection(_temp.Path));
    }

    [Theory]
    [InlineData("GunmenProject", true)]
    [InlineData("notes.txt", false)]
    public void LegacyGameFolderMovesToGamesGunmenOnlyWhenItHoldsTheGame(string file, bool moves)
    {
        _temp.Write("game/" + file, [1]);
        _temp.Write("game/UnityPlayer.so", [1]);
        if (moves) Directory.CreateDirectory(Path.Combine(_temp.Path, "game", "GunmenProject_Data"));
        var settings = new LauncherSettings { PortableRoot = _temp.Path };

        // Prepare reports whether it moved the folder and points the settings' install directory
        // at wherever the game ended up.
        Assert.Equal(moves, LauncherGameLayout.Prepare(settings));
        var expected = Path.Combine(_temp.Path, moves ? LauncherGameLayout.GunmenRelativePath : "game");
        Assert.Equal(expected, settings.ExpandedInstallDirectory);
        Assert.True(File.Exists(Path.Combine(expected, file)));
    }

    [Fact]
    public void KonamiSequenceCompletesWithOverlapAndResetsOnTimeoutOrModifiers()
    {
        KonamiKey[] sequence = [KonamiKey.Up, KonamiKey.Up, KonamiKey.Down, KonamiKey.Down, KonamiKey.Left, KonamiKey.Right,
            KonamiKey.Left, KonamiKey.Right, KonamiKey.B, KonamiKey.A, KonamiKey.Enter];
        var code = new KonamiCode();
        var time = TimeSpan.Zero;
        // Each key advances the clock by one second, so any larger gap has to be added by the test
        // itself.
        KonamiResult Push(KonamiKey key, bool repeat = false, bool modifiers = false) =>
            code.Push(key, time += TimeSpan.FromSeconds(1), repeat, modifiers);
        KonamiResult Enter(IEnumerable<KonamiKey> keys) => keys.Select(key => Push(key)).ToList()[^1];

        // A stray Up before the sequence still completes it, since the third Up ends a prefix of
        // two.
        Assert.Equal(new(true, true), Enter([KonamiKey.Up, .. sequence]));
        // A lone Up starts a new attempt without completing it, and a held-key repeat changes
        // nothing. The rest of the sequence then completes from those two Ups.
        Assert.Equal(new(false, true), Push(KonamiKey.Up));
        Assert.Equal(new(false, true), Push(KonamiKey.Up, repeat: true));
        Assert.Equal(new(true, true), Enter(sequence.Skip(1)));

        // A key outside the sequence gives the default result.
        Assert.Equal(default, Push(KonamiKey.Other));
        Enter(sequence.Take(5));
        // Together with the next push's own second, the gap after the fifth key exceeds
        // KeyTimeout, so the second half alone does not complete.
        time += KonamiCode.KeyTimeout;
        Assert.False(Enter(sequence.Skip(5)).Completed);
        Assert.True(Enter(sequence).Completed);
        Enter(sequence.Take(10));
        // A modified Enter after ten correct keys resets progress, so even a plain Enter
        // afterwards gives the default result.
        Push(KonamiKey.Enter, modifiers: true);
        Assert.Equal(default, Push(KonamiKey.Enter));
    }
}
