/*
 * Harmony patches that change riding: the camera tilt is skipped while the stable-camera toggle is
 * on and the player rides, saddle stamina costs are scaled, and the saddle's regen fields are
 * scaled for one UpdateStamina call and then restored. Rider encumbrance comes from a one-entry
 * cache keyed by a player's instance id, and most adjustments apply only when the saddle's
 * local-user check passes and that local player is encumbered.
 */
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma
{
    [HarmonyPatch(typeof(GameCamera), "ApplyCameraTilt")]
    internal static class GameCameraApplyCameraTiltPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the game's ApplyCameraTilt for that call.
        /// </summary>
        private static bool Prefix(Player player)
        {
            return !FeedRidingSystem.ShouldSkipMountCameraTilt(player);
        }
    }

    [HarmonyPatch(typeof(Sadle), "UseStamina")]
    internal static class SaddleUseStaminaPatch
    {
        /// <summary>
        /// The cost is rescaled by reference before the game's method uses it.
        /// </summary>
        private static void Prefix(Sadle __instance, ref float v)
        {
            FeedRidingSystem.ApplyStaminaCostMultiplier(__instance, ref v);
        }
    }

    [HarmonyPatch(typeof(Sadle), "UpdateStamina")]
    internal static class SaddleUpdateStaminaPatch
    {
        /// <summary>
        /// __state carries the unscaled regen values from this Prefix to the Finalizer below.
        /// </summary>
        private static void Prefix(Sadle __instance, ref FeedRidingSystem.StaminaRegenState __state)
        {
            FeedRidingSystem.ApplyStaminaRegenMultiplier(__instance, ref __state);
        }

        /// <summary>
        /// The Finalizer runs even when UpdateStamina throws, so the regen fields are restored
        /// either way; returning __exception passes any error on unchanged.
        /// </summary>
        private static System.Exception Finalizer(Sadle __instance, FeedRidingSystem.StaminaRegenState __state, System.Exception __exception)
        {
            FeedRidingSystem.RestoreStaminaRegen(__instance, __state);
            return __exception;
        }
    }

    internal static class FeedRidingSystem
    {
        internal readonly struct StaminaRegenState
        {
            internal bool Applied { get; init; }
            internal float Regen { get; init; }
            internal float RegenHungry { get; init; }
        }

        /// <summary>
        /// One-entry cache: a single player id and its result, refreshed only when invalid or asked
        /// about a different player, so repeated checks for the same player reuse the result until
        /// RefreshPlayerEncumbered runs again.
        /// </summary>
        private static int _encumberedPlayerId;
        private static bool _encumberedCacheValid;
        private static bool _encumberedCached;

        internal static void Shutdown()
        {
            _encumberedPlayerId = 0;
            _encumberedCacheValid = false;
            _encumberedCached = false;
        }

        internal static bool ShouldSkipMountCameraTilt(Player player)
        {
            return ToggleExtensions.IsOn(FeedLikeGrandmaPlugin.StableMountCamera.Value) &&
                   player is not null &&
                   player.IsRiding();
        }

        internal static bool IsLocalRiderEncumbered()
        {
            Player localPlayer = Player.m_localPlayer;
            return localPlayer is not null && IsPlayerEncumberedCached(localPlayer);
        }

        internal static bool IsPlayerEncumberedCached(Player player)
        {
            if (player is null)
            {
                return false;
            }

            int playerId = player.GetInstanceID();
            if (!_encumberedCacheValid || _encumberedPlayerId != playerId)
            {
                RefreshPlayerEncumbered(player);
            }

            return _encumberedPlayerId == playerId && _encumberedCached;
        }

        internal static void RefreshPlayerEncumbered(Player player)
        {
            if (player is null)
            {
                return;
            }

            _encumberedPlayerId = player.GetInstanceID();
            // Encumbered only when weight is strictly above capacity: 300 carried with 300 allowed
            // counts as not encumbered.
            _encumberedCached = player.GetInventory().GetTotalWeight() > player.GetMaxCarryWeight();
            _encumberedCacheValid = true;
        }

        /// <summary>
        /// Only when the toggle is On; the saddle is reached through the AI's Tameable, and a
        /// missing saddle gives false.
        /// </summary>
        internal static bool ShouldTreatMountAsEncumbered(Character character)
        {
            if (FeedLikeGrandmaPlugin.EncumberedMountSpeedReduction.Value != FeedLikeGrandmaPlugin.Toggle.On ||
                character is null)
            {
                return false;
            }

            BaseAI baseAI = character.GetBaseAI();
            Sadle saddle = baseAI is null ? null : GameAccess.TameableComponent(baseAI)?.m_saddle;
            return IsLocalRiderEncumbered(saddle);
        }

        /// <summary>
        /// Only the owner of a valid network view scales the cost; a negative multiplier is clamped
        /// to 0, so cost 10 with multiplier 1.5 becomes 15 and never goes below zero.
        /// </summary>
        internal static void ApplyStaminaCostMultiplier(Sadle saddle, ref float staminaCost)
        {
            if (saddle is null ||
                GameAccess.NetworkView(saddle) is null ||
                !GameAccess.NetworkView(saddle).IsValid() ||
                !GameAccess.NetworkView(saddle).IsOwner())
            {
                return;
            }

            float multiplier = IsLocalRiderEncumbered(saddle)
                ? FeedLikeGrandmaPlugin.EncumberedMountStaminaDrainMultiplier.Value
                : FeedLikeGrandmaPlugin.MountStaminaDrainMultiplier.Value;
            staminaCost *= Mathf.Max(0f, multiplier);
        }

        /// <summary>
        /// The originals are recorded before scaling so the Finalizer can restore them. With
        /// multiplier 1, factor 2 at full skill and rider skill 0.5, the lerp gives 1.5 and both
        /// regen fields grow by half.
        /// </summary>
        internal static void ApplyStaminaRegenMultiplier(Sadle saddle, ref StaminaRegenState state)
        {
            state = new StaminaRegenState
            {
                Applied = true,
                Regen = saddle.m_staminaRegen,
                RegenHungry = saddle.m_staminaRegenHungry
            };

            float multiplier = IsLocalRiderEncumbered(saddle)
                ? FeedLikeGrandmaPlugin.EncumberedMountStaminaRegenMultiplier.Value
                : FeedLikeGrandmaPlugin.MountStaminaRegenMultiplier.Value;
            float skill = Mathf.Clamp01(saddle.GetRiderSkill());
            float ridingSkillBonusFactor = Mathf.Max(1f, FeedLikeGrandmaPlugin.RidingSkillStaminaRegenMultiplierAt100.Value);
            float ridingSkillMultiplier = Mathf.Lerp(1f, ridingSkillBonusFactor, skill);
            multiplier = Mathf.Max(0f, multiplier) * ridingSkillMultiplier;
            saddle.m_staminaRegen *= multiplier;
            saddle.m_staminaRegenHungry *= multiplier;
        }

        /// <summary>
        /// A default state has Applied false, so nothing is written when the Prefix recorded
        /// nothing.
        /// </summary>
        internal static void RestoreStaminaRegen(Sadle saddle, StaminaRegenState state)
        {
            if (!state.Applied || saddle is null)
            {
                return;
            }

            saddle.m_staminaRegen = state.Regen;
            saddle.m_staminaRegenHungry = state.RegenHungry;
        }

        /// <summary>
        /// Runs only after a riding update, with the toggle On, a riding speed value of 1 and an
        /// encumbered local rider. Drain 10, skill 0.5 and dt 0.02 give 10 × 0.75 × 0.02 = 0.15
        /// stamina.
        /// </summary>
        internal static void DrainEncumberedWalkStamina(Sadle saddle, float dt, bool updatedRiding)
        {
            if (!updatedRiding ||
                FeedLikeGrandmaPlugin.EncumberedWalkStaminaDrain.Value != FeedLikeGrandmaPlugin.Toggle.On ||
                saddle is null ||
                GameAccess.RidingSpeed(saddle) != 1 ||
                !IsLocalRiderEncumbered(saddle))
            {
                return;
            }

            float skill = saddle.GetRiderSkill();
            float skillMultiplier = Mathf.Lerp(1f, 0.5f, skill);
            GameAccess.UseStamina(saddle, saddle.m_runStaminaDrain * skillMultiplier * dt);
        }

        /// <summary>
        /// Needs both the saddle's local-user check and an encumbered local player.
        /// </summary>
        private static bool IsLocalRiderEncumbered(Sadle saddle)
        {
            return saddle is not null && GameAccess.IsLocalUser(saddle) && IsLocalRiderEncumbered();
        }
    }
}
