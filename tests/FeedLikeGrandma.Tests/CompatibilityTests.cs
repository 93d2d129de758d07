/*
 * Checks how the plug-in behaves next to other plug-ins: ValheimCuisine milking, Orb diagnostics,
 * EpicLoot and ItemDataManager stacking, and CreatureLevelControl levels. Several tests load the
 * other plug-in's type with GameHost.LoadPlugin and call Restart so this plug-in starts again and
 * looks for it; they then check a log line and a public flag. The log checks compare whole
 * messages, so the wording of each refusal reason is part of what is tested. In finally the other
 * plug-in is unloaded between Stop and StartPlugin, so later tests see this plug-in running alone.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Cuisine;
using EpicLoot;
using FeedLikeGrandma;
using HarmonyLib;
using ItemDataManager;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class CompatibilityTests
{
    private readonly GameFixture _game;
    public CompatibilityTests(GameFixture game) => _game = game;

    // The loader starts the plug-in again, with the other plug-ins already loaded or gone.
    private void Restart()
    {
        _game.Host.Stop();
        _game.Host.StartPlugin();
    }

    /// <summary>
    /// Sums the milk stacks by drop prefab name; items with no drop prefab compare as null and are
    /// skipped.
    /// </summary>
    private static int Milk(Player player) => player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == "VC_LoxMilk").Sum(i => i.m_stack);

    [Fact]
    public void CuisineMilkRequestGoesFromClientToServerAndOwnerAndGrantsTheMilk()
    {
        GameHost host = _game.Host;
        Player player = host.Player;
        GameObject cuisine = GameHost.LoadPlugin(typeof(CuisinePlugin));
        GameObject lox = host.Spawn("Lox", player.transform.position + Vector3.right);
        try
        {
            Restart();
            // The restart is what lets the plug-in find Cuisine's milking API, which this log line
            // reports.
            Assert.True(GameFixture.Logged("ValheimCuisine 1.0.0: compatible milking API found"));
            lox.GetComponent<Character>().SetTamed(true);
            ZDO loxZdo = lox.GetComponent<ZNetView>().GetZDO();
            loxZdo.Set("LoxBirthCount", 1);
            host.Give("VC_MilkinBucket", 1);
            host.Run("equip VC_MilkinBucket");
            host.Hover(lox);

            // Once, not also by the plug-in's own local milking, which the layer replaces.
            host.Run("press E");
            // Five milk after one press shows the request was granted exactly once.
            Assert.Equal(5, Milk(player));
            Assert.StartsWith("1|", loxZdo.GetString("flg.vc.milk.v1"));

            // The server refuses a second milking while the stored cooldown runs.
            host.Step(1, 1f);
            host.Run("press E");
            Assert.Equal(5, Milk(player));
            // The refusal message is compared through FeedLocalization.Format, so it tracks the
            // localized text rather than a fixed string.
            Assert.Equal(FeedLocalization.Format("$flg_cuisine_milk_cooldown"), player.LastMessage);
        }
        finally
        {
            // The milk, hover and bucket are cleared before the restart, so the player starts the
            // next test with empty hands.
            player.GetInventory().GetAllItems().Clear();
            host.Hover(null);
            host.Equip(null);
            ZNetScene.instance.Destroy(lox);
            host.Stop();
            GameFixture.Unload(cuisine);
            host.StartPlugin();
        }
    }

    [Fact]
    public void CuisineWithoutItsMilkingPatchesIsRefusedWithOneReason()
    {
        GameObject cuisine = GameHost.LoadPlugin(typeof(CuisinePlugin));
        // Removing every patch Cuisine made under its Guid leaves the plug-in loaded but without
        // its milking patches.
        new Harmony(CuisinePlugin.Guid).UnpatchSelf();
        try
        {
            Restart();
            Assert.True(GameFixture.Logged("ValheimCuisine 1.0.0 compatibility unavailable; Lox Orb transactions are blocked: System.InvalidOperationException: ValheimCuisine milking patches are not installed."));
            // Ready stays false, and the single log line names the exception as the reason.
            Assert.False(FeedCuisineCompatibility.Ready);
        }
        finally
        {
            _game.Host.Stop();
            GameFixture.Unload(cuisine);
            _game.Host.StartPlugin();
        }
    }

    private static bool TraceHooked() =>
        Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains("zenritor.FeedLikeGrandma.OrbDiagnostics.Builtin"));

    private static bool ServerReportOn() =>
        Traverse.Create(typeof(TamingOrbSystem)).Type("OrbServerReport").Field("_enabled").GetValue<bool>();

    [Fact]
    public void OrbDiagnosticsSettingSwitchesTheClientTraceAndTheServerReportAtRunTime()
    {
        ConfigEntry<FeedLikeGrandmaPlugin.Toggle> setting = FeedLikeGrandmaPlugin.OrbDiagnostics;
        try
        {
            setting.Value = FeedLikeGrandmaPlugin.Toggle.On;
            // The setting is switched at run time with no restart; two steps give the plug-in time
            // to hook or unhook.
            _game.Host.Step(2);
            Assert.True(GameFixture.Logged("Orb diagnostics On: use the affected Orb normally"));
            Assert.True(TraceHooked());
            Assert.True(ServerReportOn());

            setting.Value = FeedLikeGrandmaPlugin.Toggle.Off;
            _game.Host.Step(2);
            Assert.False(TraceHooked());
            Assert.False(ServerReportOn());
        }
        finally
        {
            setting.Value = FeedLikeGrandmaPlugin.Toggle.Off;
            _game.Host.Step(2);
        }
    }

    [Fact]
    public void StandaloneOrbDiagnosticPlugInsKeepTheBuiltInTraceAndReportOffWithAWarningEach()
    {
        string[] standalone = { "zenritor.FeedLikeGrandma.OrbDiagnostics", "zenritor.FeedLikeGrandma.OrbServerDiagnostics" };
        // Fake PluginInfos entries make the Chainloader report both standalone diagnostic plug-ins
        // as installed without loading any DLL.
        foreach (string guid in standalone) Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        try
        {
            Restart();
            // Switched On after the restart, so the test shows the standalone plug-ins win over
            // the setting.
            FeedLikeGrandmaPlugin.OrbDiagnostics.Value = FeedLikeGrandmaPlugin.Toggle.On;
            _game.Host.Step(2);
            Assert.True(GameFixture.Logged("Built-in Orb client diagnostics disabled because the standalone OrbDiagnostics DLL is installed."));
            Assert.True(GameFixture.Logged("Built-in Orb server diagnostics skipped: standalone OrbServerDiagnostics is installed."));
            Assert.False(TraceHooked());
            Assert.False(ServerReportOn());
        }
        finally
        {
            FeedLikeGrandmaPlugin.OrbDiagnostics.Value = FeedLikeGrandmaPlugin.Toggle.Off;
            // The entries are removed before restarting, so the next start sees no standalone
            // plug-ins.
            foreach (string guid in standalone) Chainloader.PluginInfos.Remove(guid);
            Restart();
        }
    }

    [Fact]
    public void EpicLootStackingWithAnUnknownReplacementBodyIsRefusedWithOneReason()
    {
        GameObject epic = GameHost.LoadPlugin(typeof(EpicLootPlugin));
        try
        {
            Restart();
            Assert.True(GameFixture.Logged("Feed barrel drop protection does not cover EpicLoot stacking: Unsupported EpicLoot Feed Barrel contract: unrecognized relevant method body EpicLoot.MagicItemData+ItemDrop_AutoStackItems_Patch.Prefix"));
            // IsInstalled stays false after the refusal, so the stacking hook is not used with
            // this EpicLoot.
            Assert.False(FeedEpicLootStackCompatibility.IsInstalled);
        }
        finally
        {
            GameFixture.Unload(epic);
            Restart();
        }
    }

    [Fact]
    public void ItemDataStackingWithAnUnknownProviderBodyIsRefusedWithOneReason()
    {
        GameObject epic = GameHost.LoadPlugin(typeof(EpicLootPlugin));
        GameObject data = GameHost.LoadPlugin(typeof(ItemDataManagerPlugin));
        try
        {
            Restart();
            // With ItemDataManager loaded next to EpicLoot, its stack method is the body reported
            // as unrecognized.
            Assert.True(GameFixture.Logged("Feed barrel drop protection does not cover EpicLoot stacking: Unsupported ItemDataManager stack contract: unrecognized relevant method body ItemDataManager.ItemInfo.HandleAutostackableItems"));
            Assert.False(FeedEpicLootStackCompatibility.IsInstalled);
        }
        finally
        {
            // Unloaded in the reverse order they were loaded.
            GameFixture.Unload(data);
            GameFixture.Unload(epic);
            Restart();
        }
    }

    [Fact]
    public void CreatureLevelControlTraitsStayWhenFeedingRaisesTheLevel()
    {
        GameHost host = _game.Host;
        _game.Rewrite(_game.Rules, "Boar:\n  consumeItems:\n    - Raspberry\n  levelUpItems:\n    1:\n      - RawMeat, 5000\n");
        GameObject cllc = new GameObject("CreatureLevelControl");
        // The CreatureLevelControl plug-in is attached to a plain GameObject rather than loaded
        // through GameHost.LoadPlugin.
        cllc.AddComponent<CreatureLevelControl.CreatureLevelControlPlugin>();
        // The player stands one metre from the Boar, so the feed command targets it.
        host.Player.transform.position = new Vector3(110f, 0f, 110f);
        GameObject boar = host.Spawn("Boar", new Vector3(110f, 0f, 111f));
        try
        {
            Restart();
            Character character = boar.GetComponent<Character>();
            character.SetTamed(true);
            CreatureLevelControl.API.SetInfusionCreature(character, CreatureLevelControl.CreatureInfusion.Fire);
            host.Give("RawMeat", 1);
            host.Run("feed RawMeat");

            // One RawMeat raises the Boar from level 1 to 2, and the Fire infusion set before
            // feeding is still there.
            Assert.Equal(2, character.GetLevel());
            Assert.Equal(CreatureLevelControl.CreatureInfusion.Fire, CreatureLevelControl.API.GetInfusionCreature(character));
        }
        finally
        {
            Object.Destroy(cllc);
            ZNetScene.instance.Destroy(boar);
            host.Player.transform.position = Vector3.zero;
            host.Player.GetInventory().GetAllItems().Clear();
        }
    }
}
