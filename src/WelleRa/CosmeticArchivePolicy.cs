/*
 * Decides which entries a signed cosmetics update may place in the two item archives, and checks
 * their bytes after extraction. IsEntry accepts Items.xml, a Weapons.xml with one of two fixed
 * digests when weapon cosmetics are on, and otherwise only per-part templates (.con, server
 * archive) and textures (.tga, client archive) whose paths fit Member. HasDependencies requires
 * that templates come with Items.xml and their textures. ValidateData rechecks the weapon catalog
 * by digest, Items.xml as XML under a database root, and each template against a fixed
 * five-command shape.
 */
using System.Text.RegularExpressions;

namespace WelleRa;

static class CosmeticArchivePolicy
{
    const string Server = "mods/bfheroes/Objects/Items_server.zip";
    const string Client = "mods/bfheroes/Objects/Items_client.zip";
    internal const string StockWeapons = "9a1098af9ff22f97448b6e6339d19cfc3e063e2931350d784cbfaa4ffdb63bdc";
    internal const string CandidateWeapons = "e8e52db823bd8d9149e642b360c2569610bbd5f1d375d251f63a89a080207169";
    /// <summary>
    /// A matching path is British/bri_m_body_x/bri_m_body_x.con: a faction folder, then a folder
    /// and a file sharing one name, with 1 to 70 of a-z, 0-9 or underscore after the part, in any
    /// case. The timeout bounds matching time.
    /// </summary>
    static readonly Regex Member = new(@"\A(?<faction>British|German)/(?<name>(?:bri|ger)_m_(?<part>body|hands|legs|feet)[a-z0-9_]{1,70})/\k<name>\.(?<ext>con|tga)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// The comparison is case-sensitive, so a digest matches only in lower case.
    /// </summary>
    static bool KnownWeapons(string sha) => sha is StockWeapons or CandidateWeapons;

    internal static bool IsTarget(string path) => path is Server or Client;
    static System.Text.RegularExpressions.Match MatchMember(string path) => Member.Match(path);

    internal static bool IsEntry(string archive, FileInfoEntry entry, bool weaponCosmetics = false)
    {
        // Items.xml may be 1 byte to 4 MiB; ValidateData checks its content.
        if (archive == Server && entry.Path == "Items.xml")
            return entry.Bytes is > 0 and <= 4_194_304;
        if (archive == Server && entry.Path == "Weapons.xml")
            return weaponCosmetics && entry.Bytes is > 0 and <= 4_194_304 && KnownWeapons(entry.Sha256);
        var match = MatchMember(entry.Path);
        if (!match.Success) return false;
        var british = match.Groups["faction"].Value.Equals("British", StringComparison.OrdinalIgnoreCase);
        // A name prefixed for the other faction is refused, for example
        // British/ger_m_legs1/ger_m_legs1.con.
        if (match.Groups["name"].Value.StartsWith(british ? "ger_" : "bri_", StringComparison.OrdinalIgnoreCase)) return false;
        var ext = match.Groups["ext"].Value.ToLowerInvariant();
        // Templates are at most 4 KiB and belong only in the server archive. Textures are at most
        // 16 MiB and belong only in the client archive.
        return archive switch
        {
            Server => ext == "con" && entry.Bytes is > 0 and <= 4096,
            Client => ext == "tga" && entry.Bytes is > 0 and <= 16_777_216,
            _ => false
        };
    }

    internal static bool HasDependencies(ResourceTarget[] targets)
    {
        // SingleOrDefault throws if the server archive is listed twice.
        var server = targets.SingleOrDefault(t => t.Path == Server);
        if (server is null) return true;
        var members = server.Entries.Where(e => e.Path.EndsWith(".con", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Without templates there is nothing to depend on.
        if (members.Length == 0) return true;
        var textures = targets.SingleOrDefault(t => t.Path == Client)?.Entries.Select(e => e.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        // Each template needs Items.xml beside it and, in the client archive, a texture with the
        // same path ending in .tga, compared without regard to case.
        return server.Entries.Any(e => e.Path == "Items.xml") &&
            members.All(e => textures.Contains(Path.ChangeExtension(e.Path, ".tga")));
    }

    internal static void ValidateData(string archive, string path, byte[] bytes, bool weaponCosmetics = false)
    {
        // Client textures pass on their signed size and digest alone.
        if (archive != Server) return;
        if (path == "Weapons.xml")
        {
            if (!weaponCosmetics || bytes.Length is <= 0 or > 4_194_304 ||
                !KnownWeapons(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes))))
                throw new InvalidOperationException("Unapproved signed weapon catalog.");
            return;
        }
        if (path == "Items.xml")
        {
            try
            {
                using var input = new MemoryStream(bytes);
                // DTDs are refused and no resolver is used. Reading to the end makes any
                // well-formedness error surface as XmlException.
                var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 4_194_304, CloseInput = true };
                using var reader = System.Xml.XmlReader.Create(input, settings);
                if (reader.MoveToContent() != System.Xml.XmlNodeType.Element || reader.Name != "database")
                    throw new System.Xml.XmlException("Unexpected root.");
                while (reader.Read()) { }
            }
            catch (System.Xml.XmlException ex) { throw new InvalidOperationException("Invalid signed appearance catalog.", ex); }
            return;
        }
        var match = MatchMember(path);
        if (!match.Success) throw new InvalidOperationException("Invalid signed appearance template path.");
        var name = match.Groups["name"].Value;
        var part = match.Groups["part"].Value.ToLowerInvariant();
        // A template must be exactly these five lines in order, ignoring case, blank lines and
        // surrounding spaces. For British/bri_m_legs1/bri_m_legs1.con the second line is
        // geometryTemplate.itemType CIT_Legs, and the third names
        // Objects/Items/British/bri_m_legs1/bri_m_legs1.tga.
        string[] expected = [
            $"GeometryTemplate.create SoldierTextureItem {name}",
            $"geometryTemplate.itemType CIT_{char.ToUpperInvariant(part[0])}{part[1..]}",
            $"geometryTemplate.fileName Objects/Items/{Path.ChangeExtension(path, ".tga")}",
            "geometryTemplate.setCoordinate 0/0",
            $"ObjectTemplate.create KitPart {name}"
        ];
        var actual = System.Text.Encoding.ASCII.GetString(bytes).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!actual.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("The signed appearance template contains unexpected commands.");
    }
}
