/*
 * Cleans up expanded resource folders that sit beside their archives. For each folder that exists,
 * it first checks the archive's hash and looks for links anywhere inside. It then deletes each
 * file whose size and SHA-256 match an archive entry at the same relative path, and moves every
 * other file into a timestamped receipt folder under .blaze-cache. Apply runs Validate before
 * touching the disk. It returns the receipt's root-relative path only when files were moved.
 */
using System.IO.Compression;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelleRa;

static class ResourceLayout
{
    internal static void Validate(ClientManifest manifest)
    {
        var pairs = manifest.ResourceArchives ?? [];
        // Rejects more than 256 pairs, or two pairs whose directories differ only by letter case.
        if (pairs.Length > 256 ||
            pairs.Select(x => x.Directory).Distinct(StringComparer.OrdinalIgnoreCase).Count() != pairs.Length) throw new InvalidOperationException("Invalid resource archive layout.");
        var files = manifest.Files.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pairs)
        {
            // The returned paths are discarded; these calls exist only for the checks SafePath
            // makes on the relative strings.
            Installer.SafePath(Path.GetTempPath(), pair.Directory);
            Installer.SafePath(Path.GetTempPath(), pair.Archive);
            // Each directory must sit under the case-sensitive prefix mods/bfheroes/, and its
            // archive must be the directory plus ".zip" (mods/bfheroes/x gives
            // mods/bfheroes/x.zip). That archive must be a manifest file. No manifest file may lie
            // inside the directory, and no pair may be nested inside another pair's directory.
            if (!pair.Directory.StartsWith("mods/bfheroes/", StringComparison.Ordinal) || pair.Archive != pair.Directory + ".zip" || !files.ContainsKey(pair.Archive) ||
                files.Keys.Any(x=>x.StartsWith(pair.Directory+"/",StringComparison.OrdinalIgnoreCase)) || pairs.Any(x=>x!=pair && pair.Directory.StartsWith(x.Directory+"/",StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Expanded resources must not accompany their authoritative archives.");
        }
    }

    internal static async Task<string?> Apply(string root, ClientManifest manifest, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        Validate(manifest); root=Path.GetFullPath(root); Installer.RequireOwnedRoot(root);
        // Pairs whose folder is absent are skipped; with none left, nothing is done and null is
        // returned.
        var pairs=(manifest.ResourceArchives??[]).Where(x=>Directory.Exists(Installer.SafePath(root,x.Directory))).ToArray(); if(pairs.Length==0)return null;
        // This first pass only checks; it finishes for every pair before any file is deleted or
        // moved. Single throws unless exactly one manifest file has the archive's exact path.
        foreach(var pair in pairs){ct.ThrowIfCancellationRequested();var folder=Installer.SafePath(root,pair.Directory);Installer.NoReparse(folder);var f=manifest.Files.Single(x=>x.Path==pair.Archive);if(!await NativeInstall.Matches(Installer.SafePath(root,pair.Archive),f,ct))throw new InvalidOperationException("A resource archive is missing or modified. Click Download / repair client before updating the resource layout.");
            // Iterative depth-first walk that rejects a junction or link at any depth.
            var stack=new Stack<string>(); stack.Push(folder); while(stack.Count>0){ct.ThrowIfCancellationRequested();foreach(var cur in Directory.EnumerateFileSystemEntries(stack.Pop())){var attr=File.GetAttributes(cur);if((attr&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("A legacy resource folder contains a junction or symbolic link. No folders were moved.");if((attr&FileAttributes.Directory)!=0)stack.Push(cur);}}}
        // The UTC timestamp plus a GUID keeps repeated runs from reusing a receipt folder.
        var receiptRelative=".blaze-cache/legacy-resources-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"); var receiptFolder=Installer.SafePath(root,receiptRelative);Installer.NoReparse(receiptFolder); var moved=new List<string>(); int removed=0;
        // Directory entries are dropped and names are normalized to forward slashes. A lookup is
        // used because an archive can hold several entries with the same name. The finally block
        // writes receipt.json whenever the receipt folder exists, so a failure after some moves
        // still records them.
        try{foreach(var pair in pairs){ct.ThrowIfCancellationRequested();var folder=Installer.SafePath(root,pair.Directory);Installer.NoReparse(folder);using var archive=ZipFile.OpenRead(Installer.SafePath(root,pair.Archive));var entries=archive.Entries.Where(x=>!x.FullName.EndsWith('/')).ToLookup(x=>x.FullName.Replace('\\','/').TrimStart('/'),StringComparer.OrdinalIgnoreCase);
            // The local file is hashed once, and only if some same-named entry has an equal
            // length. It is then compared against each such entry until one matches.
            foreach(var localPath in Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories)){ct.ThrowIfCancellationRequested();Installer.NoReparse(localPath);if(!Path.GetFullPath(localPath).StartsWith(folder+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Unsafe resource cleanup target.");string rel=Path.GetRelativePath(folder,localPath).Replace('\\','/');long bytes=new FileInfo(localPath).Length;bool duplicate=false;var candidates=entries[rel].Where(x=>x.Length==bytes).ToArray();if(candidates.Length>0){byte[] local;await using(var stream=File.OpenRead(localPath))local=await SHA256.HashDataAsync(stream,ct); foreach(var candidate in candidates){await using var source=candidate.Open();if(local.SequenceEqual(await SHA256.HashDataAsync(source,ct))){duplicate=true;break;}}}
                // A moved file keeps its root-relative path inside the receipt folder, and that
                // path is what moved records.
                if(duplicate){File.Delete(localPath);removed++;continue;}string zipPath=pair.Directory+"/"+rel;string target=Installer.SafePath(receiptFolder,zipPath);Installer.NoReparse(target);Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Move(localPath,target);moved.Add(zipPath);}
            // Longest paths first means children are removed before parents: a/b/c is checked
            // before a/b, so a chain of empty folders disappears in one pass.
            foreach(var dir in Directory.EnumerateDirectories(folder,"*",SearchOption.AllDirectories).OrderByDescending(x=>x.Length)){Installer.NoReparse(dir);if(!Directory.EnumerateFileSystemEntries(dir).Any())Directory.Delete(dir);}if(!Directory.EnumerateFileSystemEntries(folder).Any())Directory.Delete(folder);}
        }finally{if(Directory.Exists(receiptFolder))File.WriteAllText(Path.Combine(receiptFolder,"receipt.json"),JsonSerializer.Serialize(new{romVersion="wellera-1126",root,movedFiles=moved,removedVerifiedDuplicates=removed}));}
        progress?.Report(new($"Archive-only resources ready. Removed {removed} verified duplicates; preserved {moved.Count} changed or unknown files.",98));
        // If files were only deleted and none moved, null is returned even though a cleanup took
        // place.
        return moved.Count>0?receiptRelative:null;
    }
}
