/*
 * Tests the resource update flow against a fake service: applying signed archive targets, refusing
 * each stage whose rules a target breaks, and recovering an interrupted replacement from its
 * journal. Every test starts from Service(), which publishes a stock zip for each archive path,
 * and from a fresh client folder made by Root(). Targets built with Target() are listed by
 * Resources() under a manifest path. PublishClient() then supplies the client manifest that Apply
 * or ApplyResources reads. Assertions compare each file's digest on disk with the sha256 the
 * target reports.
 */
using System.Text.Json;
using WelleRa;
using Xunit;
using static ZalviTec.Tests.BlazeService;

namespace ZalviTec.Tests;

public class WelleRaResourceTests
{
    /// <summary>
    /// Archive paths are relative to the client folder; Texture is an entry name inside
    /// Items_client.zip, and Level is the archive the game-content stage sees edited by hand.
    /// </summary>
    const string Common = "mods/bfheroes/Common_client.zip", Level = "mods/bfheroes/Levels/made/server.zip", Weapons = "mods/bfheroes/Objects/Weapons_server.zip",
        Items = "mods/bfheroes/Objects/Items_server.zip", ItemsClient = "mods/bfheroes/Objects/Items_client.zip", Texture = "British/bri_m_body_made/bri_m_body_made.tga";
    /// <summary>
    /// An appearance template the cosmetics stage accepts; its fileName points at the same body
    /// texture as Texture, under Objects/Items.
    /// </summary>
    const string Template = "GeometryTemplate.create SoldierTextureItem bri_m_body_made\ngeometryTemplate.itemType CIT_Body\n" +
        "geometryTemplate.fileName Objects/Items/British/bri_m_body_made/bri_m_body_made.tga\ngeometryTemplate.setCoordinate 0/0\nObjectTemplate.create KitPart bri_m_body_made\n";

    /// <summary>
    /// Reads the sha256 member of a target as serialized with Api.Json, the digest the installed
    /// archive must end up with.
    /// </summary>
    static string Sha(object target) => (string)JsonSerializer.SerializeToNode(target, Api.Json)!["sha256"]!;

    /// <summary>
    /// Every archive a test may touch, including the animation and audio policy targets, starts as
    /// a stock zip holding one stock.txt whose text names its own path, so each starting file has
    /// its own digest.
    /// </summary>
    static BlazeService Service()
    {
        var service = new BlazeService();
        foreach (var path in new[] { Common, Level, Weapons, Items, ItemsClient, AnimationArchivePolicy.Target, MoonwalkAudioPolicy.Target })
            service.Client[path] = BlazeService.Zip(("stock.txt", "stock " + path + "\n"));
        return service;
    }

    [Fact]
    public async Task WeaponModsAndCosmeticsApplyWhenNoCommunityPartSupersedesThem()
    {
        var service = Service();
        // The items target also names stock.txt, the one entry every stock archive holds.
        object weapons = service.Target(Weapons, Entries(("Weapons/made.con", "rem weapon mod\n"))),
            items = service.Target(Items, Entries(("Items.xml", "<database><item/></database>\n"), ("British/bri_m_body_made/bri_m_body_made.con", Template)), ["stock.txt"]),
            textures = service.Target(ItemsClient, Entries((Texture, "made texture\n")));
        // Weapons sit in the main manifest, while the cosmetic targets are published under a
        // second path and linked through cosmetics_manifest, so ApplyResources has to follow that
        // link to install them.
        service.Resources("/api/resources/manifest", "resources", [weapons],
            new() { ["cosmetics_manifest"] = service.Resources("/api/resources/cosmetics.json", "cosmetics", [items, textures]) });
        var root = service.Root();
        var updated = await new Installer(new Api(service)).ApplyResources(root, service.PublishClient(), null, default);
        // Each archive is checked twice: its bytes on disk and the Sha256 recorded for it in the
        // returned file list.
        foreach (var (path, target) in new[] { (Weapons, weapons), (Items, items), (ItemsClient, textures) })
        {
            Assert.Equal(Sha(target), FileDigest(Path.Combine(root, path)));
            Assert.Equal(Sha(target), updated.Files.Single(f => f.Path == path).Sha256);
        }
    }

    [Theory]
    [InlineData("animations", "The signed resource update is not approved for this launcher. No resources were changed.")]
    [InlineData("moonwalk-audio", "The signed resource update is not approved for this launcher. No resources were changed.")]
    [InlineData("community", "The signed resource update is not approved for this launcher. No resources were changed.")]
    [InlineData("cosmetics", "The signed resource update is not approved for this launcher. No resources were changed.")]
    [InlineData("template", "The signed appearance template contains unexpected commands.")]
    [InlineData("game-content", "server.zip has changed, so the resource update left every file as it was. Click Download / repair client.")]
    public async Task EachStageRefusesWhatItsRulesDoNotAllowAndChangesNothing(string stage, string message)
    {
        var service = Service();
        var api = new Api(service);
        // Each case builds an updater that allows only its own stage and hands it targets which
        // that stage's rules refuse.
        var (updater, targets) = stage switch
        {
            // Made entries can never carry the real game's fixed digests.
            "animations" => (new ResourceUpdates(api, allowAnimations: true), new[] { service.Target(AnimationArchivePolicy.Target, Entries((AnimationArchivePolicy.BeatChest, "made"), (AnimationArchivePolicy.Horse, "made"))) }),
            "moonwalk-audio" => (new ResourceUpdates(api, allowMoonwalkAudio: true), [service.Target(MoonwalkAudioPolicy.Target, MoonwalkAudioPolicy.Members.ToDictionary(x => x, x => BlazeService.Text("made")))]),
            "community" => (new ResourceUpdates(api, allowCommunityAssets: true), [service.Target(MoonwalkAudioPolicy.Target, Entries(("VO/English/made.wav", "made")))]),
            "cosmetics" => (new ResourceUpdates(api, allowCosmetics: true, allowWeaponCosmetics: true), [service.Target(Items, Entries(("Weapons.xml", "<database/>")))]),
            "template" => (new ResourceUpdates(api, allowCosmetics: true), [service.Target(Items, Entries(("Items.xml", "<database/>"), ("British/bri_m_body_made/bri_m_body_made.con", "rem made\n"))),
                service.Target(ItemsClient, Entries((Texture, "made texture\n")))]),
            _ => (new ResourceUpdates(api, allowGameContent: true), [service.Target(Items, Entries(("Items.xml", "<database/>"))), service.Target(Level, Entries(("Init.con", "rem made\n")))]),
        };
        // The template case is published under the cosmetics name, because the template is checked
        // as part of a cosmetics update.
        var archive = service.Resources("/api/resources/stage.json", stage == "template" ? "cosmetics" : stage, targets);
        var root = service.Root();
        // Editing server.zip by hand is what the game-content stage refuses; every other stage is
        // still expected to report its own refusal message.
        File.WriteAllBytes(Path.Combine(root, Level), BlazeService.Zip(("Init.con", "rem changed by hand\n")));
        // Snapshots the digest of every file so the final check also catches files that were
        // added, removed or left aside.
        var before = Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(x => x, FileDigest);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => updater.Apply(root, service.PublishClient(), null, default, archive));
        Assert.Equal(message, error.Message);
        Assert.Equal(before, Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(x => x, FileDigest));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnInterruptedReplacementIsFinishedOrRolledBackFromTheJournal(bool staged)
    {
        var service = Service();
        object common = service.Target(Common, Entries(("Common/made.con", "rem new\n"))), level = service.Target(Level, Entries(("Init.con", "rem new level\n")));
        service.Resources("/api/resources/manifest", "resources", [common, level]);
        var api = new Api(service);
        var manifest = service.PublishClient();
        var done = service.Root();
        // A full apply into a separate folder yields the finished archives that serve as the
        // already replaced and the staged results.
        await new ResourceUpdates(api).Apply(done, manifest, null, default);
        // The run stopped between moves: the first target is replaced, the second is moved aside
        // with its staged result present or lost.
        var root = service.Root();
        // Each plan gets a random nonce, and its old hash is the digest of the stock archive,
        // which a rollback must restore.
        var plans = new[] { Common, Level }.Select(path => new ResourcePlan(path, Guid.NewGuid().ToString("N"), BlazeService.Digest(service.Client[path]))).ToArray();
        var file = plans.Select(p => Path.Combine(root, p.Path)).ToArray();
        // The first target is moved aside under its Previous name and the new archive is put in
        // its place, as if its move had completed.
        File.Move(file[0], file[0] + ResourceUpdates.Previous + plans[0].Nonce);
        File.Copy(Path.Combine(done, Common), file[0]);
        File.Move(file[1], file[1] + ResourceUpdates.Previous + plans[1].Nonce);
        // The second target is only moved aside; with staged set, its new archive waits under its
        // Next name.
        if (staged) File.Copy(Path.Combine(done, Level), file[1] + ResourceUpdates.Next + plans[1].Nonce);
        var envelope = JsonSerializer.Deserialize<Envelope>(service.Published["/api/resources/manifest"], Api.Json)!;
        Directory.CreateDirectory(Path.Combine(root, ".blaze-cache"));
        // The journal records the published envelope together with both plans, which is all that
        // Recover is given.
        File.WriteAllBytes(Path.Combine(root, ResourceUpdates.Journal), JsonSerializer.SerializeToUtf8Bytes(new ResourceJournal(envelope, plans), Api.Json));

        await new ResourceUpdates(api).Recover(root, default);
        // With the staged result present, both targets are finished to their new digests; without
        // it, both are rolled back, including the first, which was already replaced.
        Assert.Equal(staged ? Sha(common) : plans[0].OldHash, FileDigest(file[0]));
        Assert.Equal(staged ? Sha(level) : plans[1].OldHash, FileDigest(file[1]));
        Assert.False(File.Exists(Path.Combine(root, ResourceUpdates.Journal)));
        // No aside or staged copy matching the resource suffix may be left behind.
        Assert.Empty(Directory.GetFiles(root, "*.blaze-resource-*", SearchOption.AllDirectories));
    }
}
