using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FeedLikeGrandma;
using HarmonyLib;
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

    private static ItemDrop.ItemData Item(GameHost host, string name)
    {
        GameObject prefab = host.AddItem(name, "$" + name, 10);
        ObjectDB.instance.UpdateRegisters();
        return prefab.GetComponent<ItemDrop>().m_itemData.Clone();
    }

    private static void RemovePrefab(string name)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        ObjectDB.instance.m_items.Remove(prefab);
        ObjectDB.instance.UpdateRegisters();
        ZNetScene.instance.m_prefabs.Remove(prefab);
        Traverse.Create(ZNetScene.instance).Field<Dictionary<int, GameObject>>("m_namedPrefabs").Value.Remove(name.GetStableHashCode());
        Object.Destroy(prefab);
    }

    // What the game's equip does: the hand item on the player and in the player's ZDO.
    private static void Equip(Player player, ItemDrop.ItemData item)
    {
        Traverse.Create(player).Field("m_rightItem").SetValue(item);
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_rightItem, item == null ? 0 : item.m_dropPrefab.name.GetStableHashCode());
        zdo.SetPosition(player.transform.position);
    }

    [Fact]
    public void CuisineMilkRequestGoesFromClientToServerAndOwnerAndGrantsTheMilk()
    {
        GameHost host = _game.Host;
        Player player = host.Player;
        ItemDrop.ItemData bucket = Item(host, "VC_MilkinBucket");
        Item(host, "VC_LoxMilk");
        host.AddCreature("Lox", "$enemy_lox");
        GameObject cuisine = CuisineStandIn.Load();
        GameObject lox = host.Spawn("Lox", player.transform.position + Vector3.right);
        try
        {
            Restart();
            Assert.True(GameFixture.Logged("ValheimCuisine 1.0.0: compatible milking API found"));
            lox.GetComponent<Character>().SetTamed(true);
            ZDO loxZdo = lox.GetComponent<ZNetView>().GetZDO();
            loxZdo.Set("LoxBirthCount", 1);
            Equip(player, bucket);
            host.Hover(lox);

            PressMilkingKey(host);
            Assert.Equal(5, player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$VC_LoxMilk").Sum(i => i.m_stack));
            Assert.StartsWith("1|", loxZdo.GetString("flg.vc.milk.v1"));
            Assert.Equal(0, CuisineStandIn.LocalMilkings);

            // The server refuses a second milking while the stored cooldown runs.
            host.Step(1, 1f);
            PressMilkingKey(host);
            Assert.Equal(5, player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$VC_LoxMilk").Sum(i => i.m_stack));
            Assert.Equal(FeedLocalization.Format("$flg_cuisine_milk_cooldown"), player.LastMessage);
        }
        finally
        {
            player.GetInventory().GetAllItems().RemoveAll(i => i.m_shared.m_name == "$VC_LoxMilk");
            host.Hover(null);
            Equip(player, null);
            ZNetScene.instance.Destroy(lox);
            host.Stop();
            CuisineStandIn.Unload(cuisine);
            foreach (string prefab in new[] { "Lox", "VC_MilkinBucket", "VC_LoxMilk" }) RemovePrefab(prefab);
            host.StartPlugin();
        }
    }

    private static void PressMilkingKey(GameHost host)
    {
        ZInput.SetButton(CuisineStandIn.Key.ToString(), true);
        host.Step(1);
        ZInput.SetButton(CuisineStandIn.Key.ToString(), false);
    }

    [Fact]
    public void CuisineWithoutItsMilkingPatchesIsRefusedWithOneReason()
    {
        GameObject cuisine = CuisineStandIn.Load();
        new Harmony(CuisineStandIn.Guid).UnpatchSelf();
        try
        {
            Restart();
            Assert.True(GameFixture.Logged("ValheimCuisine 1.0.0 compatibility unavailable; Lox Orb transactions are blocked: System.InvalidOperationException: ValheimCuisine milking patches are not installed."));
            Assert.False(FeedCuisineCompatibility.Ready);
        }
        finally
        {
            _game.Host.Stop();
            CuisineStandIn.Unload(cuisine);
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
        foreach (string guid in standalone) Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        try
        {
            Restart();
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
            foreach (string guid in standalone) Chainloader.PluginInfos.Remove(guid);
            Restart();
        }
    }

    [Fact]
    public void EpicLootStackingWithAnUnknownReplacementBodyIsRefusedWithOneReason()
    {
        Harmony epic = EpicLoot.MagicItemData.Patch();
        try
        {
            Restart();
            Assert.True(GameFixture.Logged("Feed barrel drop protection does not cover EpicLoot stacking: Unsupported EpicLoot Feed Barrel contract: unrecognized relevant method body EpicLoot.MagicItemData+ItemDrop_AutoStackItems_Patch.Prefix"));
            Assert.False(FeedEpicLootStackCompatibility.IsInstalled);
        }
        finally
        {
            epic.UnpatchSelf();
            Restart();
        }
    }

    [Fact]
    public void ItemDataStackingWithAnUnknownProviderBodyIsRefusedWithOneReason()
    {
        Harmony epic = EpicLoot.MagicItemData.Patch();
        Harmony data = ItemDataManager.ItemInfo.Patch();
        try
        {
            Restart();
            Assert.True(GameFixture.Logged("Feed barrel drop protection does not cover EpicLoot stacking: Unsupported ItemDataManager stack contract: unrecognized relevant method body ItemDataManager.ItemInfo.HandleAutostackableItems"));
            Assert.False(FeedEpicLootStackCompatibility.IsInstalled);
        }
        finally
        {
            data.UnpatchSelf();
            epic.UnpatchSelf();
            Restart();
        }
    }

    [Fact]
    public void CreatureLevelControlTraitsStayWhenFeedingRaisesTheLevel()
    {
        GameHost host = _game.Host;
        _game.Rewrite(_game.Rules, "Boar:\n  consumeItems:\n    - Raspberry\n  levelUpItems:\n    1:\n      - RawMeat, 5000\n");
        GameObject cllc = new GameObject("CreatureLevelControl");
        cllc.AddComponent<CreatureLevelControl.CreatureLevelControlPlugin>();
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

// Stand-in for the cooking plug-in: its milking settings, and its own milking key and hover postfixes.
[BepInPlugin(Guid, "ValheimCuisine", "1.0.0")]
public class CuisineStandIn : BaseUnityPlugin
{
    public const string Guid = "XutzBR.ValheimCuisine";
    public const KeyCode Key = (KeyCode)101;
    private static ConfigEntry<float> CooldownDuration;
    private static ConfigEntry<int> MilkAmount;
    private static ConfigEntry<bool> RequireBreeding;
    private static ConfigEntry<KeyboardShortcut> MilkingKey;
    public static int LocalMilkings;

    public static GameObject Load()
    {
        GameObject holder = new GameObject("ValheimCuisine");
        CuisineStandIn plugin = holder.AddComponent<CuisineStandIn>();
        Chainloader.PluginInfos[Guid] = plugin.Info;
        return holder;
    }

    public static void Unload(GameObject holder)
    {
        Chainloader.PluginInfos.Remove(Guid);
        Object.Destroy(holder);
    }

    private void Awake()
    {
        CooldownDuration = Config.Bind("Milking", "Cooldown Duration", 600f, "Seconds between two milkings of a Lox.");
        MilkAmount = Config.Bind("Milking", "Milk Amount", 5, "Milk per milking.");
        RequireBreeding = Config.Bind("Milking", "Require Breeding", true, "Only a Lox that has bred gives milk.");
        MilkingKey = Config.Bind("Milking", "Milking Key", new KeyboardShortcut(Key), "Key that milks the hovered Lox.");
        Harmony harmony = new Harmony(Guid);
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Player), "Update"), postfix: new HarmonyMethod(typeof(LoxMilkingUpdatePatch), nameof(LoxMilkingUpdatePatch.Postfix)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(Tameable), nameof(Tameable.GetHoverText)), postfix: new HarmonyMethod(typeof(LoxMilkingHoverTextPatch), nameof(LoxMilkingHoverTextPatch.Postfix)));
    }

    private void OnDestroy() => new Harmony(Guid).UnpatchSelf();

    private static class LoxMilkingUpdatePatch
    {
        internal static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Input.GetKeyDown(MilkingKey.Value.MainKey)) return;
            Tameable tameable = __instance.GetHoverObject() ? __instance.GetHoverObject().GetComponentInParent<Tameable>() : null;
            if (tameable != null) MilkLox(__instance, tameable.GetComponent<Character>(), tameable);
        }

        // Cuisine's own, local milking: the milk straight into the player's inventory.
        internal static void MilkLox(Player player, Character lox, Tameable tameable)
        {
            LocalMilkings++;
            ItemDrop.ItemData milk = ObjectDB.instance.GetItemPrefab("VC_LoxMilk").GetComponent<ItemDrop>().m_itemData.Clone();
            milk.m_stack = MilkAmount.Value;
            player.GetInventory().AddItem(milk);
        }
    }

    private static class LoxMilkingHoverTextPatch
    {
        internal static void Postfix(Tameable __instance, ref string __result)
        {
            if (__instance.IsTamed()) __result += "\n[" + MilkingKey.Value.MainKey + "] Milk";
        }
    }
}

namespace EpicLoot
{
    // Stand-in for the loot plug-in's item data: magic items carry their data under one key and stack only with equal data.
    public static class MagicItemData
    {
        private const string Key = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        public static Harmony Patch()
        {
            Harmony harmony = new Harmony("randyknapp.mods.epicloot");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "AutoStackItems"), prefix: new HarmonyMethod(typeof(ItemDrop_AutoStackItems_Patch), "Prefix"));
            return harmony;
        }

        internal static bool StacksWith(ItemDrop.ItemData item, ItemDrop.ItemData other) => RawOf(item) == RawOf(other);

        public static string RawOf(ItemDrop.ItemData item) => item.m_customData.TryGetValue(Key, out string raw) ? raw : string.Empty;

        private static class ItemDrop_AutoStackItems_Patch
        {
            // Magic items are left out of the game's ground stacking.
            private static bool Prefix(ItemDrop __instance, bool __runOriginal) => __runOriginal && RawOf(__instance.m_itemData).Length == 0;
        }
    }
}

namespace ItemDataManager
{
    // Stand-in for the item data library's info type: data under its own key prefix, stacking only items with equal data.
    public class ItemInfo
    {
        public static Harmony Patch()
        {
            Harmony harmony = new Harmony("org.bepinex.helpers.ItemDataManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "AutoStackItems"), transpiler: new HarmonyMethod(typeof(ItemInfo), nameof(HandleAutostackableItems)));
            return harmony;
        }

        private static IEnumerable<CodeInstruction> HandleAutostackableItems(IEnumerable<CodeInstruction> instructions, ILGenerator generator) => instructions;

        internal static string dataKey(string key) => "org.bepinex.helpers.ItemDataManager#" + key;

        private static Dictionary<string, string> IsStackable(ItemDrop.ItemData item, ItemDrop.ItemData other)
        {
            Dictionary<string, string> data = item.m_customData.Where(pair => pair.Key.StartsWith(dataKey(""))).ToDictionary(pair => pair.Key, pair => pair.Value);
            return data.All(pair => other.m_customData.TryGetValue(pair.Key, out string value) && value == pair.Value) ? data : null;
        }

        private static Dictionary<string, string> IsStackableItemDrop(ItemDrop drop, ItemDrop.ItemData item) => IsStackable(drop.m_itemData, item);

        private static void ApplyCustomItemDataStackableAutoStack(ItemDrop drop, Dictionary<string, string> data)
        {
            foreach (KeyValuePair<string, string> pair in data) drop.m_itemData.m_customData[pair.Key] = pair.Value;
        }
    }
}
