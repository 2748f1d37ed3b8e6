/*
 * Replaces the menu archive under root with an embedded copy when the archive's SHA-256 matches
 * one of three accepted hashes, and skips a file already at the Chooser hash. The copy is written
 * to a staging file and rehashed. It is moved over the target only if both hashes still check out,
 * and the finally block removes any leftover staging file.
 */
using System.Reflection;
using System.Security.Cryptography;
namespace WelleRa;

internal static class MenuCompatibility
{
    internal const string RelativePath = "mods/bfheroes/Menu_server.zip";
    internal const string Stock = "22D9867680752ED681D03888995C14C8744328BADAC5A1B208B088A56DCB68D0";
    internal const string Save="DC56710F07F2B4DA4250014A635EE133847F30CC15E2420ED66ABFDFE720ACE4";
    internal const string PreviousChooser="42294AC0187466A5C8EC44B6BABF76BF0A8C88BCE85C10EF77262CB88E34EDEE";
    internal const string Chooser="1DF714FFEE86699A85EC5B137332CAE3400045C8BC33EEF52B3D2D5B3E8B7AEE";
    internal static async Task ApplyAsync(string root,CancellationToken ct)
    {
        Installer.RequireOwnedRoot(root);Game.EnsureNotRunning(root);
        var target=Installer.SafePath(root,RelativePath);Installer.NoReparse(target);
        // The hex is uppercase, like the constants, so plain ordinal equality works, and an
        // already converted menu returns without a write.
        var source=await HashAsync(target,ct);if(source==Chooser)return;
        if(source!=Stock && source!=Save && source!=PreviousChooser)throw new InvalidOperationException("This BlazeMen menu does not support hero selection. Close the game and use Repair client.");
        // A fresh GUID suffix in the target's directory keeps separate runs apart, and CreateNew
        // below fails rather than reuse an existing name.
        var staged=target+".blaze-menu-next-"+Guid.NewGuid().ToString("N");
        try{
            using var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("WelleRaLauncher.Menu.chooser.zip")??throw new InvalidOperationException("The verified BlazeMen menu is missing.");
            await using(var output=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None))await input.CopyToAsync(output,ct);
            // Rehashing the target catches a change made during the copy, so a file that no longer
            // matches its checked hash is not overwritten.
            if(await HashAsync(staged,ct)!=Chooser || await HashAsync(target,ct)!=source)throw new InvalidOperationException("BlazeMen menu verification failed; the existing archive was preserved.");
            ct.ThrowIfCancellationRequested();Game.EnsureNotRunning(root);File.Move(staged,target,true);
        }finally{if(File.Exists(staged))File.Delete(staged);}    
    }
    private static async Task<string> HashAsync(string path,CancellationToken ct){using var stream=File.OpenRead(path);return Convert.ToHexString(await SHA256.HashDataAsync(stream,ct));
    }
}
