// Stand-in for the CreatureLevelControl plug-in (creature infusions and extra effects, and the API that reads
// and sets them), which can't be had here. It keeps a creature's traits in its ZDO, rolls them when the creature
// spawns and anew whenever its level is set, each by a chance in its settings, and shows them in its hover text.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CreatureLevelControl
{
    public enum CreatureInfusion { None, Lightning, Fire, Frost, Poison, Spirit }
    public enum CreatureExtraEffect { None, Aggressive, Quick, Regenerating, Curious, Splitting, Armored }

    public static class API
    {
        private static ZDO Zdo(Character character) => character.GetComponent<ZNetView>()?.GetZDO();
        public static CreatureInfusion GetInfusionCreature(Character character) => (CreatureInfusion)(Zdo(character)?.GetInt("CL&LC infusion") ?? 0);
        public static CreatureExtraEffect GetExtraEffectCreature(Character character) => (CreatureExtraEffect)(Zdo(character)?.GetInt("CL&LC effect") ?? 0);
        public static void SetInfusionCreature(Character character, CreatureInfusion infusion) => Zdo(character)?.Set("CL&LC infusion", (int)infusion);
        public static void SetExtraEffectCreature(Character character, CreatureExtraEffect effect) => Zdo(character)?.Set("CL&LC effect", (int)effect);
    }

    [BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "Creature Level and Loot Control", "1.0.0")]
    public class CreatureLevelControlPlugin : BaseUnityPlugin
    {
        private static readonly Random Dice = new Random();
        private static ConfigEntry<float> InfusionChance;
        private static ConfigEntry<float> ExtraEffectChance;
        private readonly Harmony _harmony = new Harmony("org.bepinex.plugins.creaturelevelcontrol");

        private void Awake()
        {
            InfusionChance = Config.Bind("Creatures", "Infusion Chance", 10f, "Percent chance that a creature has an infusion.");
            ExtraEffectChance = Config.Bind("Creatures", "Extra Effect Chance", 10f, "Percent chance that a creature has an extra effect.");
            _harmony.PatchAll(typeof(CreatureLevelControlPlugin).Assembly);
        }

        private void OnDestroy() => _harmony.UnpatchSelf();

        // Each trait by its chance, one of its kinds other than none.
        internal static void RollTraits(Character character)
        {
            API.SetInfusionCreature(character, Roll<CreatureInfusion>(InfusionChance.Value));
            API.SetExtraEffectCreature(character, Roll<CreatureExtraEffect>(ExtraEffectChance.Value));
        }

        private static T Roll<T>(float chance) where T : struct, Enum
        {
            T[] kinds = Enum.GetValues<T>().Skip(1).ToArray();
            return Dice.NextDouble() * 100 < chance ? kinds[Dice.Next(kinds.Length)] : default;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class RollTraitsOnSpawn
    {
        private static void Postfix(Character __instance)
        {
            if (__instance is not Player) CreatureLevelControlPlugin.RollTraits(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
    internal static class RollTraitsOnLevel
    {
        private static void Postfix(Character __instance) => CreatureLevelControlPlugin.RollTraits(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    internal static class ShowTraits
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (API.GetInfusionCreature(__instance) is var infusion && infusion != CreatureInfusion.None) __result += "\nInfusion: " + infusion;
            if (API.GetExtraEffectCreature(__instance) is var effect && effect != CreatureExtraEffect.None) __result += "\nExtra effect: " + effect;
        }
    }
}
