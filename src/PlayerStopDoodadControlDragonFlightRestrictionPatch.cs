/*
 * Clears the player's dragon flight restriction state just before they stop controlling a doodad,
 * patched in only when the riding compatibility check passes.
 */
using HarmonyLib;

namespace FeedLikeGrandma
{
    [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
    internal static class PlayerStopDoodadControlDragonFlightRestrictionPatch
    {
        /// <summary>
        /// Harmony applies none of this patch when Prepare returns false.
        /// </summary>
        private static bool Prepare()
        {
            return FeedBetterRidingCompatibility.HasBetterRiding;
        }

        /// <summary>
        /// A void prefix, so the original method still runs afterwards.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            FeedDragonFlightRestrictionSystem.ClearRestrictionState(__instance);
        }
    }
}
