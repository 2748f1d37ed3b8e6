/*
 * Writes a default high sound quality Audio.con into the game's Documents folder, but only when
 * that folder is missing or empty. The file is written under a random temporary name and then
 * moved into place, so a half-written target never appears.
 */
namespace WelleRa;

internal static class FirstRunAudio
{
    internal static void Prepare(string documents)
    {
        var folder = Path.Combine(documents, "Battlefield Heroes");
        Installer.NoReparse(folder);
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any()) return;
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, "Audio.con");
        var temporary = Path.Combine(folder, ".blaze-audio-" + Guid.NewGuid().ToString("N"));
        var wrote = false;
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { wrote = true; stream.Write("AudioSettings.setSoundQuality \"High\"\r\n"u8); }
            // If another writer already placed Audio.con, the failed move is ignored and the
            // finally step removes the temporary file.
            try { File.Move(temporary, target); }
            catch (IOException) when (File.Exists(target)) { }
        }
        finally { if (wrote) File.Delete(temporary); }
    }
}
