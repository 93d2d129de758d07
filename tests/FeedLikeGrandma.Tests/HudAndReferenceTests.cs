/*
 * Tests, on the shared game host, of what the plug-in shows when a creature or egg is hovered and
 * of the reference YAML it writes beside the rules file. Most tests rewrite feed.yml through the
 * fixture so the plug-in reloads, then read the hover text the host command returns or the
 * reference file on disk. Updates counts the log lines that announce a reference rewrite, so tests
 * compare the count before and after a step. The host, rules file, scene prefabs and loaded
 * plug-in list are shared across the run, so each test puts back what it changed in a finally
 * block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FeedLikeGrandma;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class HudAndReferenceTests
{
    /// <summary>
    /// The boar eats raspberries daily and goes from level 1 to 2 on two raw meat and 300, which
    /// the hover shows as "RawMeat 2 300, Level 1 &gt; 2"; the first two tame values come back as
    /// the 45 s fed time and the 900 s taming time in the asserts.
    /// </summary>
    private const string Rules = "Boar:\n  consumeItems:\n    - Raspberry\n  levelUpItems:\n    1:\n      - RawMeat@2, 300\n  tame: [45, 900, false, true]\n";
    private readonly GameFixture _game;
    public HudAndReferenceTests(GameFixture game) => _game = game;

    private string Reference => Path.Combine(Path.GetDirectoryName(_game.Rules), "feed.reference.yml");
    /// <summary>
    /// The logger's lines build up over the whole run, so this count only means something as a
    /// difference between two readings.
    /// </summary>
    private static int Updates => BepInEx.Logging.Logger.Lines.Count(line => line.Contains("Updated generated FeedLikeGrandma reference YAML"));

    // A boar the player stands beside, hovered through the host's command, crouching or not.
    private string HoverBoar(float at, bool tamed, bool crouch)
    {
        // Rewriting first restores the known boar rules whatever an earlier test left there, and
        // runs the frames the reload needs.
        _game.Rewrite(_game.Rules, Rules);
        // Each caller passes its own coordinate (90, 95), so its player and boar stand apart from
        // other tests' spawns; the boar is one unit ahead on z.
        _game.Host.Player.transform.position = new Vector3(at, 0f, at);
        GameObject boar = _game.Host.Spawn("Boar", new Vector3(at, 0f, at + 1f));
        try
        {
            boar.GetComponent<Character>().SetTamed(tamed);
            // A meal with no item starts the fed timer, which the tame test then reads as full:
            // 0:45 of 0:45.
            boar.GetComponent<Tameable>().OnConsumedItem(null);
            // Holding crouch is what brings the food rows into the text, as the two hover tests
            // show.
            return _game.Host.Run(crouch ? "hover crouch" : "hover");
        }
        finally
        {
            // Cleanup undoes each step of the setup: the boar, the hover target, every control
            // (crouch included), the position, then one frame so it all takes effect before the
            // next test.
            ZNetScene.instance.Destroy(boar);
            _game.Host.Hover(null);
            _game.Host.Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            _game.Host.Player.transform.position = Vector3.zero;
            _game.Host.Step(1);
        }
    }

    // A creature prefab of the scene that eats raw meat, which the base game doesn't know.
    private GameObject AddGrumpling()
    {
        GameObject prefab = _game.Host.AddCreature("Grumpling", "$enemy_grumpling");
        // Raw meat in its consume list is what the reference later prints under consumeItems for
        // this creature.
        prefab.GetComponent<MonsterAI>().m_consumeItems.Add(ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>());
        return prefab;
    }

    private static void RemovePrefab(GameObject prefab)
    {
        ZNetScene.instance.m_prefabs.Remove(prefab);
        // The scene also keeps a private lookup from the stable hash of the name to the prefab;
        // unless it is dropped there too, GetPrefab would still find the removed creature.
        Traverse.Create(ZNetScene.instance).Field<Dictionary<int, GameObject>>("m_namedPrefabs").Value.Remove(prefab.name.GetStableHashCode());
        Object.Destroy(prefab);
    }

    [Fact]
    public void HoveringATameCreatureShowsItsFedStateAndItsFoodsAsIconRows()
    {
        // Tamed and crouching, so both the fed state and the food rows should be present.
        string hud = HoverBoar(90f, tamed: true, crouch: true);

        Assert.StartsWith("$enemy_boar (tame)", hud);
        Assert.Contains("Fed: 0:45 / 0:45", hud);
        Assert.DoesNotContain("Taming:", hud);
        Assert.Contains("FeedLikeGrandmaLevelUpFoodRow: RawMeat 2 300, Level 1 > 2", hud);
        Assert.Contains("FeedLikeGrandmaDailyFoodRow: Raspberry 1", hud);
    }

    [Fact]
    public void WithoutCrouchingTheHudShowsTheTamingStateButNoFoodRows()
    {
        string hud = HoverBoar(95f, tamed: false, crouch: false);

        Assert.Contains("Taming: 0 / 900 s", hud);
        Assert.DoesNotContain("FoodRow", hud);
    }

    [Fact]
    public void ASingleEggShowsThatItNeedsCoverOrItsTimeToHatchAndAStackShowsNeither()
    {
        GameObject egg = _game.Host.Spawn("ChickenEgg", new Vector3(300f, 0f, 300f));
        EggGrow grow = egg.GetComponent<EggGrow>();
        try
        {
            // A single fresh egg shows its name plus the orange needs-more-cover line.
            Assert.Equal("$item_chicken_egg\n<color=orange>" + FeedLocalization.Text("$flg_hover_needs_more_cover") + "</color>", grow.GetHoverText());
            // Moving the grow start 10 s back makes the hover show 0:50 as the hatching time.
            egg.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds() - 10f);
            Assert.EndsWith(FeedLocalization.Format("$flg_hover_hatching", "0:50") + "</color>", grow.GetHoverText());
            // With a stack of two the hover falls back to the bare item name.
            egg.GetComponent<ItemDrop>().m_itemData.m_stack = 2;
            Assert.Equal("$item_chicken_egg", grow.GetHoverText());
        }
        finally { Object.Destroy(egg); }
    }

    [Fact]
    public void TheReferenceGroupsCreaturesByOwnerAndIsRewrittenOnlyWhenTheGameDataChanged()
    {
        string rules = File.ReadAllText(_game.Rules);
        int updates = Updates;
        // An added comment changes the file but not the game data, so the reload must leave the
        // reference alone and the update count unchanged.
        _game.Rewrite(_game.Rules, rules + "# the same creatures\n");
        Assert.Equal(updates, Updates);
        Assert.Contains("# ===== Valheim =====\nBoar:\n", File.ReadAllText(Reference));

        // A new creature changes the game data, so the next reload writes the reference exactly
        // once more.
        GameObject grumpling = AddGrumpling();
        try
        {
            _game.Rewrite(_game.Rules, rules);
            Assert.Equal(updates + 1, Updates);
            // With no rules entry the creature lands in the untracked section, with the tame
            // values [30, 1800, false, false].
            Assert.Contains("# ===== Unknown / Untracked =====\nGrumpling:\n  consumeItems:\n    - RawMeat\n  tame: [30, 1800, false, false]\n", File.ReadAllText(Reference));
        }
        finally
        {
            RemovePrefab(grumpling);
            // Two rewrites because the text has to differ from what is loaded to trigger a reload:
            // first a changed copy, then the original, which regenerates the reference without the
            // removed creature.
            _game.Rewrite(_game.Rules, rules + "# the same creatures\n");
            _game.Rewrite(_game.Rules, rules);
        }
        Assert.DoesNotContain("Grumpling", File.ReadAllText(Reference));
    }

    [Fact]
    public void AnotherPlugInsCreaturesComeIntoTheReferenceUnderItsNameWithTheFoodsItsSettingsName()
    {
        // The loader's part: the plug-in on its object, listed among the loaded plug-ins.
        GameObject holder = new GameObject("ExternalCreatures");
        // Adding the component is the plug-in object; listing its info in the chainloader is what
        // makes it count as loaded.
        var plugin = holder.AddComponent<ExternalCreatures.ExternalCreaturesPlugin>();
        Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        try
        {
            // The command's reply includes the path of the reference it wrote.
            Assert.Contains(Reference, _game.Host.Run("flg_writereference"));
            // The section title is the plug-in's name, and the foods come from its Tusker
            // settings.
            Assert.Contains("# ===== External Creatures =====\nTusker:\n  consumeItems:\n    - Raspberry\n    - RawMeat\n  tame: [30, 1800, false, false]\n", File.ReadAllText(Reference));
            // A food taken out of its setting, with the rules read again, is no longer eaten.
            ConfigEntry<string> consumes = plugin.Config.Bind("Tusker", "Consumes", "", "");
            consumes.Value = "RawMeat";
            // The prepended comment makes the text differ so the rules are read again with the
            // shorter food list.
            _game.Rewrite(_game.Rules, "# The Tusker eats less now.\n" + Rules);
            // A fresh instance of the registered prefab shows the foods the plug-in now applies:
            // raw meat yes, raspberry no.
            GameObject tusker = Object.Instantiate(CreatureManager.Creature.registeredCreatures[0].Prefab);
            Assert.True(tusker.GetComponent<MonsterAI>().CanConsume(ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>().m_itemData));
            Assert.False(tusker.GetComponent<MonsterAI>().CanConsume(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData));
            ZNetScene.instance.Destroy(tusker);
            // Both foods go back before the clone check, which expects them again.
            consumes.Value = "RawMeat, Raspberry";
            // A prefab the plug-in made by copying another carries the clone suffix, and keeps its foods.
            CreatureManager.Creature.registeredCreatures[0].Prefab.name = "Tusker(Clone)";
            _game.Host.Run("flg_writereference");
            Assert.Contains("'Tusker(Clone)':\n  consumeItems:\n    - Raspberry\n    - RawMeat\n", File.ReadAllText(Reference));
        }
        finally
        {
            Chainloader.PluginInfos.Remove(plugin.Info.Metadata.GUID);
            Object.Destroy(holder);
            // Writing once more after the plug-in is unlisted drops its section, as the assert
            // after the finally checks.
            _game.Host.Run("flg_writereference");
        }
        Assert.DoesNotContain("Tusker", File.ReadAllText(Reference));
    }

    [Fact]
    public void AClientTakingTheServersRulesLeavesTheReferenceAlone()
    {
        // A second sync object with the plug-in's id, acting as server, whose YamlText value the
        // plug-in's own sync, switched to client, receives.
        var server = new ConfigSync("zenritor.FeedLikeGrandma") { IsServer = true };
        var serverYaml = new CustomSyncedValue<string>(server, "YamlText", string.Empty);
        FeedLikeGrandmaPlugin.ConfigSync.IsServer = false;
        GameObject grumpling = AddGrumpling();
        try
        {
            // The 900 to 600 change showing up as the boar's taming time proves the client applied
            // the server's rules, while the reference still lacks the added creature.
            serverYaml.Value = Rules.Replace("900", "600");
            Assert.Equal(600f, ZNetScene.instance.GetPrefab("Boar").GetComponent<Tameable>().m_tamingTime);
            Assert.DoesNotContain("Grumpling", File.ReadAllText(Reference));
        }
        finally
        {
            RemovePrefab(grumpling);
            FeedLikeGrandmaPlugin.ConfigSync.IsServer = true;
            FeedLikeGrandmaPlugin.ConfigSync.IsSourceOfTruth = true;
            server.IsServer = false;
            _game.Rewrite(_game.Rules, Rules);
        }
    }

    [Fact]
    public void TheExportCommandRefusesBeforeTheGameDataIsReady()
    {
        ZNetScene scene = ZNetScene.instance;
        // A null scene stands for game data not loaded yet; the finally must restore it or every
        // later test would run without a scene.
        ZNetScene.instance = null;
        try
        {
            Assert.Contains("not ready", _game.Host.Run("flg_writereference"));
        }
        finally
        {
            ZNetScene.instance = scene;
        }
    }
}
