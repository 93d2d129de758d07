/*
 * Tests of the taming orb: its item and workbench recipe installed from the TamingOrbRecipe
 * setting, capturing a tame creature and releasing it beside the player, refusals, ward and
 * CreatureManager compatibility, recovery when an RPC reply is lost, diagnostics reports, and the
 * client-side look and icon cache checked in separate host processes. The in-process tests share
 * one pattern: OrbAndBoar sets a recipe and crafts an orb, Use hovers a target or nothing, uses
 * the orb and runs frames for the RPC round trip, and a finally removes the orb and restores the
 * recipe. The orb's state is read from two custom-data keys, flg.tame.payload for a held creature
 * and flg.tame.pending for an exchange still waiting on its reply.
 */
using DateTime = System.DateTime;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using FeedLikeGrandma;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class OrbTests
{
    private readonly GameFixture _game;
    public OrbTests(GameFixture game) => _game = game;

    /// <summary>
    /// Null when the recipe isn't installed, which the blank-recipe test relies on; the truth test
    /// skips destroyed entries.
    /// </summary>
    private Recipe OrbRecipe => ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.name == "Recipe_FLG_TamingOrb");

    private void SetRecipe(string text)
    {
        // Three frames give the plug-in time to apply the new setting before anything reads the
        // item or recipe.
        FeedLikeGrandmaPlugin.TamingOrbRecipe.Value = text;
        _game.Host.Step(3);
    }

    [Fact]
    public void ASetRecipeInstallsTheOrbItemAndItsRecipeAndTheHostCraftsOne()
    {
        string old = FeedLikeGrandmaPlugin.TamingOrbRecipe.Value;
        try
        {
            // "Raspberry:2" reads as item and amount, which the single resource below checks:
            // Raspberry, 2.
            SetRecipe("Raspberry:2");
            GameObject prefab = ObjectDB.instance.GetItemPrefab("FLG_TamingOrb");
            Assert.NotNull(prefab);
            Assert.Same(prefab, ZNetScene.instance.GetPrefab("FLG_TamingOrb"));
            Assert.Equal("$flg_taming_orb", prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.Equal("$flg_taming_orb_description", prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_description);
            Assert.Equal("Raspberry", OrbRecipe.m_resources.Single().m_resItem.name);
            Assert.Equal(2, OrbRecipe.m_resources.Single().m_amount);
            Assert.Equal(("piece_workbench", 1), (OrbRecipe.m_craftingStation.name, OrbRecipe.m_minStationLevel));

            // The crafted orb is the last inventory item; removing it leaves the inventory as it
            // was.
            Assert.Equal("Crafted Taming Orb.", _game.Host.Run("orb_craft"));
            ItemDrop.ItemData orb = _game.Host.Player.GetInventory().GetAllItems().Last();
            _game.Host.Player.GetInventory().RemoveItem(orb, 1);
        }
        finally { SetRecipe(old); }
    }

    [Fact]
    public void ABlankRecipeRemovesTheRecipeButKeepsTheItemForOrbsAlreadyMade()
    {
        string old = FeedLikeGrandmaPlugin.TamingOrbRecipe.Value;
        try
        {
            SetRecipe("Raspberry:2");
            Assert.NotNull(OrbRecipe);
            // Whitespace alone counts as blank.
            SetRecipe(" ");
            Assert.Null(OrbRecipe);
            // The item prefab stays so orbs already in inventories still resolve.
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("FLG_TamingOrb"));
        }
        finally { SetRecipe(old); }
    }

    // The player uses the orb as the game does: on the hovered creature, or with nothing hovered.
    // An orb crafted by a recipe the test sets, and a boar in front of the player.
    private Character OrbAndBoar(out string oldRecipe, out ItemDrop.ItemData orb)
    {
        oldRecipe = FeedLikeGrandmaPlugin.TamingOrbRecipe.Value;
        SetRecipe("Raspberry:2");
        orb = _game.Host.CraftOrb();
        // The boar spawns two units in front of the player, within reach for Use.
        return _game.Host.Spawn("Boar", _game.Host.Player.transform.position + Vector3.forward * 2f).GetComponent<Character>();
    }

    private ItemDrop.ItemData Use(ItemDrop.ItemData orb, Character target)
    {
        // Nothing hovered makes the use a release; a hovered creature makes it a capture.
        _game.Host.Hover(target ? target.gameObject : null);
        _game.Host.Player.UseItem(_game.Host.Player.GetInventory(), orb, false);
        // Sixty frames of 0.1 s let the request and its reply both complete.
        _game.Host.Step(60, 0.1f);
        return orb;
    }

    [Fact]
    public void AnOrbCapturesATameCreatureOverRpcAndReleasesItBesideThePlayer()
    {
        Character boar = OrbAndBoar(out string old, out ItemDrop.ItemData orb);
        boar.SetTamed(true);
        boar.SetLevel(2);
        // A name and a carried inventory, as the game keeps them in the creature's ZDO.
        boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamedName, "Grunt");
        boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, new byte[] { 1, 2, 3 });
        GameObject released = null;
        try
        {
            Assert.Contains(FeedLocalization.Text("$flg_taming_orb_tooltip_empty"), ItemDrop.ItemData.GetTooltip(orb, 1, false, 0f));
            Use(orb, boar);
            // A destroyed Unity object tests false, so this checks the boar left the world.
            Assert.False(boar);
            Assert.True(orb.m_customData.ContainsKey("flg.tame.payload"));
            // No pending key means the exchange got its reply and closed.
            Assert.False(orb.m_customData.ContainsKey("flg.tame.pending"));
            Assert.Contains(FeedLocalization.Format("$flg_taming_orb_tooltip_captured", "Grunt"), ItemDrop.ItemData.GetTooltip(orb, 1, false, 0f));
            // Dropped on the ground, the orb's hover carries the captured creature's name.
            ItemDrop dropped = ItemDrop.DropItem(orb, 1, Vector3.one * 50f, Quaternion.identity);
            Assert.Equal("$flg_taming_orb (Grunt)", dropped.GetHoverText());
            Object.Destroy(dropped.gameObject);

            Use(orb, null);
            Assert.False(orb.m_customData.ContainsKey("flg.tame.payload"));
            // The newest boar in the world is the released one.
            released = Character.GetAllCharacters().LastOrDefault(c => c && c.name.StartsWith("Boar"))?.gameObject;
            Assert.True(released.GetComponent<Character>().IsTamed());
            Assert.Equal(2, released.GetComponent<Character>().GetLevel());
            ZDO zdo = released.GetComponent<ZNetView>().GetZDO();
            Assert.Equal("Grunt", zdo.GetString(ZDOVars.s_tamedName));
            Assert.Equal(new byte[] { 1, 2, 3 }, zdo.GetByteArray(ZDOVars.s_items));
            // Released within five units of the player.
            Assert.True(Vector3.Distance(released.transform.position, _game.Host.Player.transform.position) <= 5f);
        }
        finally
        {
            if (boar) Object.Destroy(boar.gameObject);
            if (released) Object.Destroy(released);
            _game.Host.Player.GetInventory().RemoveItem(orb, 1);
            SetRecipe(old);
        }
    }

    [Fact]
    public void AWildADeadAndAPlayerSpawnedCreatureAreRefusedWithTheirMessagesAndStayInTheWorld()
    {
        // Each case pairs a setup of the boar with the message token the refusal must show:
        // untamed, tamed but at zero health, and tamed with the PlayerSpawned faction.
        var cases = new (System.Action<Character> make, string message)[]
        {
            (boar => { }, "$flg_taming_orb_only_tamed"),
            (boar => { boar.SetTamed(true); boar.SetHealth(0f); }, "$flg_taming_orb_dead"),
            (boar => { boar.SetTamed(true); boar.m_faction = Character.Faction.PlayerSpawned; }, "$flg_taming_orb_player_spawned"),
        };
        foreach (var (make, message) in cases)
        {
            Character boar = OrbAndBoar(out string old, out ItemDrop.ItemData orb);
            make(boar);
            try
            {
                Use(orb, boar);
                // The refused creature still exists and the orb holds nothing.
                Assert.True(boar);
                Assert.Equal(FeedLocalization.Text(message), _game.Host.Player.LastMessage);
                Assert.False(orb.m_customData.ContainsKey("flg.tame.payload"));
            }
            finally
            {
                Object.Destroy(boar.gameObject);
                _game.Host.Player.GetInventory().RemoveItem(orb, 1);
                SetRecipe(old);
            }
        }
    }

    [Fact]
    public void WithSTUWardLoadedACaptureInsideAWardThatDoesNotPermitThePlayerIsRefusedAndTheCreatureStays()
    {
        // STUWard is loaded in-process and a guard stone placed five units ahead, between the
        // player and where the boar stands.
        GameObject stuWard = GameHost.LoadPlugin(typeof(STUWard.STUWardPlugin));
        GameObject ward = _game.Host.Spawn("guard_stone", _game.Host.Player.transform.position + Vector3.forward * 5f);
        Character boar = OrbAndBoar(out string old, out ItemDrop.ItemData orb);
        boar.SetTamed(true);
        try
        {
            Use(orb, boar);
            Assert.True(boar);
            // The refusal uses the plug-in's ward-denied message.
            Assert.Equal(FeedLocalization.Text(FeedWardCompatibility.DeniedToken), _game.Host.Player.LastMessage);
            Assert.False(orb.m_customData.ContainsKey("flg.tame.payload"));
        }
        finally
        {
            // Unloading takes the plug-in off the loaded list so later tests run without the ward
            // compatibility.
            GameFixture.Unload(stuWard);
            ZNetScene.instance.Destroy(ward);
            Object.Destroy(boar.gameObject);
            _game.Host.Player.GetInventory().RemoveItem(orb, 1);
            SetRecipe(old);
        }
    }

    // Two modifiers, where a creature's spawn gives it one, so only the orb carries them to the released creature.
    [Fact]
    public void CreatureManagersModifiersGoWithTheCreatureThroughTheOrbsCaptureAndRelease()
    {
        GameObject creatureManager = GameHost.LoadPlugin(typeof(CreatureManager.CreatureManagerPlugin));
        // The plug-in is stopped and started again so it starts with CreatureManager among the
        // loaded plug-ins.
        _game.Host.Stop();
        _game.Host.StartPlugin();
        Character boar = OrbAndBoar(out string old, out ItemDrop.ItemData orb);
        boar.SetTamed(true);
        Character released = null;
        try
        {
            // The state string is applied to the boar before capture; true means it was accepted.
            Assert.True(CreatureManager.CreatureManagerModifierApi.RestoreModifierState(boar, "modifiers:Swift,Giant"));
            Use(orb, boar);
            Use(orb, null);
            released = Character.GetAllCharacters().LastOrDefault(c => c && c.name.StartsWith("Boar"));
            // Reading the released creature's state gives back the same string, so capture and
            // release carried it across.
            Assert.Equal("modifiers:Swift,Giant", CreatureManager.CreatureManagerModifierApi.CaptureModifierState(released));
        }
        finally
        {
            GameFixture.Unload(creatureManager);
            if (boar) Object.Destroy(boar.gameObject);
            if (released) Object.Destroy(released.gameObject);
            _game.Host.Player.GetInventory().RemoveItem(orb, 1);
            SetRecipe(old);
        }
    }

    private static string _dropped;
    /// <summary>
    /// As a Harmony prefix, returning false skips the original call; Harmony fills methodName from
    /// the patched method's parameter of that name, so only the RPC named in _dropped is lost and
    /// every other call goes through.
    /// </summary>
    private static bool Drop(string methodName) => methodName != _dropped;

    // Uses the orb while the given reply is lost on the way, then restarts the plug-in and uses it again.
    private void UseCutOffThenRestartAndUseAgain(ItemDrop.ItemData orb, Character target, string lostReply)
    {
        var harmony = new HarmonyLib.Harmony("test.OrbReplyLost");
        // Static because the prefix is a static method and has no other way to learn which reply
        // to drop.
        _dropped = lostReply;
        harmony.Patch(HarmonyLib.AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.InvokeRoutedRPC), new[] { typeof(long), typeof(string), typeof(object[]) }),
            prefix: new HarmonyLib.HarmonyMethod(typeof(OrbTests), nameof(Drop)));
        try { Use(orb, target); }
        finally { harmony.UnpatchAll(harmony.Id); }
        // With its reply lost, the orb is left marked as waiting.
        Assert.True(orb.m_customData.ContainsKey("flg.tame.pending"));
        _game.Host.Stop();
        // The restart stands in for a new session, so the second use has to work from the pending
        // mark alone.
        _game.Host.StartPlugin();
        Use(orb, null);
    }

    private static Character[] TameBoars() => Character.GetAllCharacters().Where(c => c && c.name.StartsWith("Boar") && c.IsTamed()).ToArray();

    [Fact]
    public void AReleaseCutOffBeforeItsResultIsRecoveredAfterARestartWithOneCreature()
    {
        Character boar = OrbAndBoar(out string old, out ItemDrop.ItemData orb);
        boar.SetTamed(true);
        try
        {
            // A normal capture first, so only the release reply is the one lost.
            Use(orb, boar);
            UseCutOffThenRestartAndUseAgain(orb, null, "FLG_OrbReleaseResultClient_v3");
            // The second use recovers the release, clears both keys, and exactly one tame boar
            // exists, not two.
            Assert.Equal(FeedLocalization.Text("$flg_taming_orb_recovered"), _game.Host.Player.LastMessage);
            Assert.False(orb.m_customData.ContainsKey("flg.tame.pending"));
            Assert.False(orb.m_customData.ContainsKey("flg.tame.payload"));
            Assert.Single(TameBoars());
        }
        finally
        {
            foreach (Character tame in TameBoars()) Object.Destroy(tame.gameObject);
            _game.Host.Player.GetInventory().RemoveItem(orb, 1);
            SetRecipe(old);
        }
    }

    // A capture finished on the server in an earlier session can't be confirmed, so the orb stays blocked rather than hold a second copy.
    [Fact]
    public void ACaptureCutOffBeforeItsResultStaysBlockedAfterARestartAndTheCreatureIsNotDuplicated()
    {
        Character boar = OrbAndBoar(out string old, out ItemDrop.ItemData orb);
        boar.SetTamed(true);
        try
        {
            UseCutOffThenRestartAndUseAgain(orb, boar, "FLG_OrbCaptureResultClient_v3");
            Assert.Equal(FeedLocalization.Text("$flg_taming_orb_recovery_blocked"), _game.Host.Player.LastMessage);
            Assert.True(orb.m_customData.ContainsKey("flg.tame.pending"));
            // No tame boar is in the world: the captured one neither came back nor got a copy.
            Assert.Empty(TameBoars());
        }
        finally
        {
            _game.Host.Player.GetInventory().RemoveItem(orb, 1);
            SetRecipe(old);
        }
    }

    [Fact]
    public void WithOrbDiagnosticsOnACaptureWritesItsTraceToTheReport()
    {
        // Reports go to a diagnostics folder next to the rules file.
        string reports = System.IO.Path.Combine(_game.Host.Folder, "config", "FeedLikeGrandma", "diagnostics");
        Character boar = OrbAndBoar(out string old, out ItemDrop.ItemData orb);
        boar.SetTamed(true);
        try
        {
            // Three frames after each toggle let the plug-in apply it, so only the capture between
            // them is traced.
            FeedLikeGrandmaPlugin.OrbDiagnostics.Value = FeedLikeGrandmaPlugin.Toggle.On;
            _game.Host.Step(3);
            Use(orb, boar);
            FeedLikeGrandmaPlugin.OrbDiagnostics.Value = FeedLikeGrandmaPlugin.Toggle.Off;
            _game.Host.Step(3);

            // Reads the last report the directory listing returns and looks for the capture's
            // entry line.
            string report = System.IO.Directory.GetFiles(reports, "*.txt").Select(System.IO.File.ReadAllText).Last();
            Assert.Contains("TamingOrbSystem.TryCapture enter", report);
        }
        finally
        {
            FeedLikeGrandmaPlugin.OrbDiagnostics.Value = FeedLikeGrandmaPlugin.Toggle.Off;
            if (boar) Object.Destroy(boar.gameObject);
            _game.Host.Player.GetInventory().RemoveItem(orb, 1);
            SetRecipe(old);
        }
    }

    // Clients with a screen, each in a host process of its own on the folder: capture, release, and capture again, then drop the orb.
    private static string Capture(string folder, params string[] more) =>
        GameFixture.RunHost(folder, "graphics", new[] { "spawn Boar 2 0", "tame", "orb_craft", "use FLG_TamingOrb", "step 60", "state", "look" }.Concat(more).ToArray());

    [Fact]
    public void OnAClientAFilledOrbShowsItsCreatureAndCaptureAndReleasePlayTheirEffects()
    {
        GameFixture.InNewFolder(folder =>
        {
            // After the capture: release, capture again, then drop the orb and look at it on the
            // ground.
            string[] replies = Capture(folder, "use FLG_TamingOrb", "step 60", "look", "use FLG_TamingOrb", "step 60", "drop FLG_TamingOrb", "step 30", "look").Split('\n');
            // The reply line that reports the capture also shows the orb with its creature icon.
            Assert.Contains("FLG_TamingOrb x1 icon FLG_TamingOrb_Creature_Icon", replies.First(r => r.Contains("$enemy_boar captured.")));
            Assert.Contains("effect orb_capture(Clone) plays capture0", replies);
            Assert.Contains("effect orb_release(Clone) plays release0", replies);
            // On the ground the orb shows a miniature of the creature it holds.
            Assert.Contains("item FLG_TamingOrb(Clone) x1 holding FLG Miniature Boar", replies);
        });
    }

    [Fact]
    public void ACreaturesIconIsRenderedOnceThenTakenFromTheIconCache()
    {
        GameFixture.InNewFolder(folder =>
        {
            Capture(folder);
            // After one run the cache holds exactly one icon file.
            string icon = Assert.Single(Directory.GetFiles(Path.Combine(folder, "save", "FeedLikeGrandma", "cache", "v1", "icons")));
            // The stored portrait becomes opaque white, with its checksum; a new render would write blank pixels over it.
            byte[] file = File.ReadAllBytes(icon);
            // 128 by 128 pixels of four bytes each, all 255: 65536 bytes that fill the end of the
            // file, with the 32-byte SHA-256 of them written just before.
            byte[] pixels = Enumerable.Repeat((byte)255, 128 * 128 * 4).ToArray();
            SHA256.HashData(pixels).CopyTo(file, file.Length - pixels.Length - 32);
            pixels.CopyTo(file, file.Length - pixels.Length);
            File.WriteAllBytes(icon, file);
            // Backdating by 30 days lets the test see whether the second run touches the file.
            File.SetLastWriteTimeUtc(icon, DateTime.UtcNow.AddDays(-30));

            // The second run still shows the icon, leaves the bytes as written (no new render) and
            // moves the last write time to within the last day.
            Assert.Contains("icon FLG_TamingOrb_Creature_Icon", Capture(folder));
            Assert.Equal(file, File.ReadAllBytes(icon));
            Assert.True(File.GetLastWriteTimeUtc(icon) > DateTime.UtcNow.AddDays(-1));
        });
    }
}
