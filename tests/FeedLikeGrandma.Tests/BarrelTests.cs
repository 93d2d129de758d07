/*
 * Exercises the feed barrel piece in the shared game: its build recipe and container size, how
 * setting changes reach the prefab and placed barrels, feeding a nearby creature from its
 * inventory, and the marking of items dropped when it breaks. Each test places objects at its own
 * distant coordinates, changes settings or the rules file, advances the host with Step and undoes
 * its changes in finally, so later tests in the "Game" collection see the defaults. Barrel and
 * Item build a placed barrel holding a cloned stack. StartAzuAutoStore and StopAzuAutoStore wrap a
 * restart of this plug-in around loading and unloading AzuAutoStore. The last two tests run a
 * separate host process from command lines and read its printed output.
 */
using System.IO;
using System.Linq;
using AzuAutoStore;
using AzuAutoStore.Managers;
using AzuAutoStore.Util;
using FeedLikeGrandma;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Being in the "Game" collection keeps xUnit from running these tests in parallel with the other
/// classes that change the same static settings and scene.
/// </summary>
[Collection("Game")]
public class BarrelTests
{
    /// <summary>
    /// Rules text written over the rules file so a Boar accepts Raspberry; each test that writes it
    /// reads the old file first and writes it back in finally.
    /// </summary>
    private const string BoarRule = "Boar:\n  consumeItems:\n    - Raspberry\n  tame: [45, 900, false, true]\n";
    private readonly GameFixture _game;
    public BarrelTests(GameFixture game) => _game = game;

    [Fact]
    public void TheBarrelIsABuildablePieceWithItsRecipeTokensAndSize()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(FeedBarrelSystem.PrefabName);
        Piece piece = prefab.GetComponent<Piece>();
        // The barrel is buildable only while its prefab sits in the Hammer's piece table; being
        // registered in ZNetScene is not enough.
        Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        Assert.True(piece.m_enabled);
        Assert.Equal("$flg_feed_barrel", piece.m_name);
        Assert.Equal("$flg_feed_barrel_description", piece.m_description);
        // Resources are compared in order as "name:amount", so a recipe with the same items in
        // another order also fails.
        Assert.Equal(new[] { "BarrelRings:1", "Ectoplasm:3", "RoundLog:6", "ElderBark:9" }, piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        Container container = prefab.GetComponent<Container>();
        // Six columns by two rows; the two rows match the FeedBarrelContainerRows value the next
        // test restores.
        Assert.Equal((6, 2), (container.m_width, container.m_height));
    }

    [Fact]
    public void TheBarrelTakesItsIconAndSizeFromTheSettings()
    {
        // Placed before the settings change, so the test shows that an existing barrel follows the
        // new row count, not just the prefab.
        GameObject barrel = _game.Host.Place(FeedBarrelSystem.PrefabName, new Vector3(-60f, 0f, -60f));
        GameObject prefab = ZNetScene.instance.GetPrefab(FeedBarrelSystem.PrefabName);
        FeedLikeGrandmaPlugin.FeedBarrelMaterialStyle.Value = FeedLikeGrandmaPlugin.FeedBarrelMaterial.Default;
        FeedLikeGrandmaPlugin.FeedBarrelContainerRows.Value = 3;
        try
        {
            // The plug-in applies changed settings during the frames that Step runs, not when the
            // Value is set.
            _game.Host.Step(3);
            Assert.Equal("plainIcon", prefab.GetComponent<Piece>().m_icon.name);
            Assert.Equal(3, prefab.GetComponent<Container>().m_height);
            Inventory inventory = barrel.GetComponent<Container>().GetInventory();
            Assert.Equal(3, inventory.GetHeight());
            // Fewer rows keep a row that still holds food, so nothing in it is hidden.
            inventory.AddItem(Item("Raspberry", 1), 1, 0, 2, false);
            FeedLikeGrandmaPlugin.FeedBarrelContainerRows.Value = 2;
            _game.Host.Step(3);
            // Row 2 is occupied, so the placed barrel keeps three rows even though the setting now
            // asks for two.
            Assert.Equal(3, inventory.GetHeight());
        }
        finally
        {
            FeedLikeGrandmaPlugin.FeedBarrelMaterialStyle.Value = FeedLikeGrandmaPlugin.FeedBarrelMaterial.Ectoplasm;
            FeedLikeGrandmaPlugin.FeedBarrelContainerRows.Value = 2;
            // The settings are stepped back in before the barrel is destroyed, so the prefab is
            // back to the Ectoplasm icon and two rows for the next test.
            _game.Host.Step(3);
            ZNetScene.instance.Destroy(barrel);
        }
    }

    [Fact]
    public void ABlankRecipeTakesTheBarrelOffTheHammer()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(FeedBarrelSystem.PrefabName);
        string recipe = FeedLikeGrandmaPlugin.FeedBarrelRecipe.Value;
        // An empty recipe removes the piece from the Hammer and disables it; the old value is
        // saved first so finally can put it back.
        FeedLikeGrandmaPlugin.FeedBarrelRecipe.Value = "";
        try
        {
            _game.Host.Step(3);
            Assert.DoesNotContain(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.False(prefab.GetComponent<Piece>().m_enabled);
        }
        finally
        {
            FeedLikeGrandmaPlugin.FeedBarrelRecipe.Value = recipe;
            // Stepping after the restore puts the barrel back on the Hammer before the next test
            // reads it.
            _game.Host.Step(3);
        }
    }

    [Fact]
    public void AFilledBarrelFeedsAHungryTameCreatureNearIt()
    {
        Vector3 at = new Vector3(-80f, 0f, 80f);
        string rules = File.ReadAllText(_game.Rules);
        _game.Rewrite(_game.Rules, BoarRule);
        GameObject barrel = Barrel(at, "Raspberry", 3);
        // Three metres from the barrel, within the five-metre area the last assert checks for
        // leftover food.
        GameObject boar = _game.Host.Spawn("Boar", at + new Vector3(3f, 0f, 0f));
        boar.GetComponent<Character>().SetTamed(true);
        try
        {
            _game.Host.Step(30, 0.5f);
            Assert.False(boar.GetComponent<Tameable>().IsHungry());
            // One Raspberry was used: 3 - 1 = 2, still kept as a single stack in the barrel.
            Assert.Equal(2, barrel.GetComponent<Container>().GetInventory().GetAllItems().Single().m_stack);
            // The barrel hands food out onto the ground, so an empty area shows the handed-out
            // Raspberry was eaten and not left lying.
            Assert.Empty(_game.Host.Around<ItemDrop>(at, 5f));
        }
        finally
        {
            ZNetScene.instance.Destroy(boar);
            ZNetScene.instance.Destroy(barrel);
            _game.Rewrite(_game.Rules, rules);
        }
    }

    [Fact]
    public void DropsFromABrokenBarrelAreMarkedAndStackingNeverTakesThem()
    {
        Vector3 at = new Vector3(-40f, 0f, -40f);
        GameObject barrel = Barrel(at, "Raspberry", 5);
        // Breaking the barrel through WearNTear spills its five Raspberries as a drop.
        barrel.GetComponent<WearNTear>().Destroy();
        // An ordinary drop at the same spot serves as the control that must stay unmarked.
        ItemDrop loose = ItemDrop.DropItem(Item("Raspberry", 1), 1, at + Vector3.up, Quaternion.identity);
        _game.Host.Step(2);
        // The drops are collected before try, so finally removes both even when an assert fails.
        ItemDrop[] drops = _game.Host.Around<ItemDrop>(at, 3f).ToArray();
        try
        {
            ItemDrop dropped = Assert.Single(drops, d => d != loose);
            Assert.True(FeedBarrelDropProtection.IsProtected(dropped));
            Assert.False(FeedBarrelDropProtection.IsProtected(loose));
            // The stacks are still 5 and 1, so the marked drop and the loose one were not merged
            // into 6 although they lie side by side.
            Assert.Equal((5, 1), (dropped.m_itemData.m_stack, loose.m_itemData.m_stack));
        }
        finally
        {
            foreach (ItemDrop drop in drops) ZNetScene.instance.Destroy(drop.gameObject);
        }
    }

    [Fact]
    public void AzuAutoStoreStoresLooseDropsButNeverBarrelDrops()
    {
        Vector3 at = new Vector3(2f, 0f, -2f);
        // Loaded before the barrel is broken, so the plug-in already knows about AzuAutoStore when
        // the drop appears.
        GameObject azu = StartAzuAutoStore();
        GameObject chest = _game.Host.Place("piece_chest_wood", at + Vector3.right * 2f);
        // The chest starts with one Raspberry, so the stored total can be read as 1 plus whatever
        // AzuAutoStore moves in.
        chest.GetComponent<Container>().GetInventory().AddItem(Item("Raspberry", 1));
        GameObject barrel = Barrel(at, "Raspberry", 5);
        barrel.GetComponent<WearNTear>().Destroy();
        // Single holds here because the loose drop is created on the next line.
        ItemDrop dropped = _game.Host.Around<ItemDrop>(at, 3f).Single();
        ItemDrop loose = ItemDrop.DropItem(Item("Raspberry", 1), 1, at + Vector3.forward * 2f, Quaternion.identity);
        try
        {
            _game.Host.Step(60);
            Assert.True(GameFixture.Logged("AzuAutoStore Feed Barrel protection enabled"));
            // 1 seeded + 1 loose = 2; storing the barrel's five as well would have made 7.
            Assert.Equal(2, chest.GetComponent<Container>().GetInventory().GetAllItems().Single().m_stack);
            // Unity's bool conversion is false for a destroyed object, which shows the loose drop
            // was taken off the ground into the chest.
            Assert.False(loose);
            Assert.Equal(5, dropped.m_itemData.m_stack);
        }
        finally
        {
            foreach (GameObject left in new[] { chest, dropped.gameObject }) ZNetScene.instance.Destroy(left);
            StopAzuAutoStore(azu);
        }
    }

    [Fact]
    public void AnAzuAutoStoreRouteTheBridgeCannotVouchForPausesBarrelFeeding()
    {
        Vector3 at = new Vector3(-80f, 0f, -80f);
        // A second Harmony owner puts an empty prefix on AzuAutoStore's store routine before it
        // starts, so the plug-in finds a patch it cannot account for.
        Harmony other = new Harmony("someone.else");
        other.Patch(AccessTools.Method(typeof(Functions), nameof(Functions.CheckItemDropInstanceAndStore)), prefix: new HarmonyMethod(typeof(BarrelTests), nameof(Nothing)));
        GameObject azu = StartAzuAutoStore();
        string rules = File.ReadAllText(_game.Rules);
        _game.Rewrite(_game.Rules, BoarRule);
        GameObject barrel = Barrel(at, "Raspberry", 3);
        GameObject boar = _game.Host.Spawn("Boar", at + new Vector3(3f, 0f, 0f));
        try
        {
            _game.Host.Step(30, 0.5f);
            Assert.True(GameFixture.Logged("AzuAutoStore Feed Barrel protection unavailable"));
            // With protection unavailable the barrel hands nothing out: the Boar stays hungry and
            // the stack stays at 3.
            Assert.True(boar.GetComponent<Tameable>().IsHungry());
            Assert.Equal(3, barrel.GetComponent<Container>().GetInventory().GetAllItems().Single().m_stack);
        }
        finally
        {
            // Unpatched before StopAzuAutoStore restarts the plug-in, so the next start finds no
            // foreign owner.
            other.UnpatchSelf();
            foreach (GameObject left in new[] { boar, barrel }) ZNetScene.instance.Destroy(left);
            StopAzuAutoStore(azu);
            _game.Rewrite(_game.Rules, rules);
        }
    }

    /// <summary>
    /// A void prefix lets the original method run, so the patch adds an owner without changing what
    /// the routine does.
    /// </summary>
    private static void Nothing() { }

    // The loader lists AzuAutoStore before this plug-in starts, so the plug-in is started again.
    private GameObject StartAzuAutoStore()
    {
        // The returned object hosts the loaded plug-in and is what GameFixture.Unload takes back.
        GameObject azu = GameHost.LoadPlugin(typeof(AzuAutoStorePlugin));
        _game.Host.Stop();
        _game.Host.StartPlugin();
        return azu;
    }

    private void StopAzuAutoStore(GameObject azu)
    {
        // Removes AzuAutoStore's drop managers at the origin and empties its static drop buffer
        // and container list, so nothing from this test stays in them when it is loaded again.
        foreach (AzuAutoStoreItemDropManager manager in _game.Host.Around<AzuAutoStoreItemDropManager>(Vector3.zero, 1f)) Object.Destroy(manager.gameObject);
        AzuAutoStoreItemDropManager.DropBuffer.Clear();
        Boxes.Containers.Clear();
        GameFixture.Unload(azu);
        // Restarted after unloading, so the plug-in runs without AzuAutoStore for the tests that
        // follow.
        _game.Host.Stop();
        _game.Host.StartPlugin();
    }

    // AzuAutoStore in a host's plug-in folder: the Raspberry the player drops goes into the chest near it, while the
    // food the barrel hands out, which lies in the chest's range too, stays on the ground until the Boar has eaten it.
    [Fact]
    public void WithAzuAutoStoreTheBarrelsFoodStaysForTheBoarWhileADroppedItemIsStored()
    {
        // The commands run in order in the other process: barrel and Boar at x 6, the chest at x 3
        // holding one Raspberry, then one Raspberry dropped by the player.
        string output = GameFixture.RunHostWithPlugin("AzuAutoStore", null,
            "place FLG_FeedBarrel 6 0", "fill Raspberry 5", "spawn Boar 6 -4", "tame", "place piece_chest_wood 3 0", "fill Raspberry 1",
            "give Raspberry 1", "drop Raspberry", "step 700", "look");
        // Only the text after the last "Time " is checked, which is the report of the final look
        // command.
        string look = output.Substring(output.LastIndexOf("Time "));
        // x2 is the chest's seeded Raspberry plus the one the player dropped; none of the barrel's
        // five went in.
        Assert.Contains("holds $item_raspberries x2", look);
        Assert.Contains("creature Boar fed", look);
    }

    // A client with a screen, in a host process of its own.
    [Fact]
    public void OnAClientTheBarrelShowsWhatItHoldsInTheMaterialTheSettingsGive()
    {
        GameFixture.InNewFolder(folder =>
        {
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            // The config file is written before the host starts, so the plug-in reads Default as
            // its material at startup.
            File.WriteAllText(Path.Combine(folder, "config", "zenritor.FeedLikeGrandma.cfg"), "[01 - General]\nFeed Barrel Material = Default\n");
            string output = GameFixture.RunHost(folder, "graphics", "place FLG_FeedBarrel 3 3", "fill Raspberry 5", "fill RawMeat 2", "step 5", "look");
            Assert.Contains("made of wood", output);
            // The barrel shows one clone for each item prefab it holds, in the order they were
            // filled.
            Assert.Contains("shows Raspberry(Clone), RawMeat(Clone)", output);
        });
    }

    private GameObject Barrel(Vector3 at, string food, int count)
    {
        GameObject barrel = _game.Host.Place(FeedBarrelSystem.PrefabName, at);
        // The whole stack is added in one call, so the barrel starts with a single stack of count
        // items.
        barrel.GetComponent<Container>().GetInventory().AddItem(Item(food, count));
        return barrel;
    }

    private static ItemDrop.ItemData Item(string name, int count)
    {
        // Cloning keeps the stack change off the prefab's own item data, which every later Item
        // call also reads.
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = count;
        return item;
    }
}
