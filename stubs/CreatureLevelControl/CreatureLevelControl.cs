// Stand-in for the CreatureLevelControl plug-in (creature infusions and extra effects, and the API that reads
// and sets them), which can't be had here. It keeps a creature's traits in its ZDO and rolls them anew, to
// none, whenever the creature's level is set, as the plug-in does on a level change.
using BepInEx;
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
        private readonly Harmony _harmony = new Harmony("org.bepinex.plugins.creaturelevelcontrol");
        private void Awake() => _harmony.PatchAll(typeof(CreatureLevelControlPlugin).Assembly);
        private void OnDestroy() => _harmony.UnpatchSelf();
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
    internal static class RollTraitsOnLevel
    {
        private static void Postfix(Character __instance)
        {
            API.SetInfusionCreature(__instance, CreatureInfusion.None);
            API.SetExtraEffectCreature(__instance, CreatureExtraEffect.None);
        }
    }
}
