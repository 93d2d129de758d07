/*
 * Locates riding-mod types by full name at runtime and, through Harmony prefixes whose Prepare
 * fails when those types or methods are absent, replaces their mount stamina checks and costs with
 * per-mount values from FeedSystem.TryGetMountStamina. When a mount has no such values, each
 * prefix returns true and lets the original method run unchanged. Accepted attacks are timed per
 * mount in a dictionary pruned on a fixed interval, and a small cache limits how often the mount
 * attack safety test runs. The player's own attack input is cleared while riding, and two dismount
 * prefixes are overridden when rider or mount is in water. Shutdown clears every cache so later
 * lookups start over.
 */
using System;
using HarmonyLib;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FeedLikeGrandma;

internal static class FeedBetterRidingCompatibility
{
    /// <summary>
    /// Full type names searched across all loaded assemblies; if one is not found, the matching
    /// patch's Prepare returns false and Harmony skips it.
    /// </summary>
    private const string BetterRidingPluginTypeName = "BetterRiding.BetterRidingPlugin";
    private const string MountStaminaSystemTypeName = "BetterRiding.Behaviour.MountStaminaSystem";
    private const string MountAttackControllerTypeName = "BetterRiding.Behaviour.MountAttackController";
    private const string BetterRidingBlockFlyingDismountPatchTypeName = "BetterRiding.Behaviour.BlockFlyingDismountPatch";
    private const string DragonRidersBlockFlyingDismountPatchTypeName = "DragonRiders.Patches.MountController.BlockFlyingDismountPatch";
    /// <summary>
    /// In seconds: pruning runs at most once per 60 s, and removes records older than 1800 s at the
    /// first pass after they expire.
    /// </summary>
    private const float AttackRecordCleanupInterval = 60f;
    private const float AttackRecordTtl = 1800f;

    /// <summary>
    /// Mount GameObject instance id mapped to the Time.time of its last accepted attack.
    /// </summary>
    private static readonly Dictionary<int, float> LastAttackTimes = new();
    /// <summary>
    /// Null results are cached too, so a missing config field is looked up only once.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<bool>?> BetterRidingBoolConfigEntries = new(StringComparer.Ordinal);
    /// <summary>
    /// Scratch list reused between passes, because keys cannot be removed from LastAttackTimes
    /// while it is being enumerated.
    /// </summary>
    private static readonly List<int> ExpiredAttackKeys = new();
    private static float _nextAttackRecordCleanupTime;
    private static bool _betterRidingPluginTypeSearched;
    private static System.Type? _betterRidingPluginType;
    private static bool _mountStaminaSystemTypeSearched;
    private static System.Type? _mountStaminaSystemType;
    private static bool _mountStaminaSaddleFieldSearched;
    private static FieldInfo? _mountStaminaSaddleField;
    /// <summary>
    /// Last mount attack safety result together with the saddle, character and frame it was
    /// computed for; it starts out allowed.
    /// </summary>
    private static int _mountAttackSafetySaddleId;
    private static int _mountAttackSafetyCharacterId;
    private static int _mountAttackSafetyFrame;
    private static bool _mountAttackSafetyAllowed = true;

    /// <summary>
    /// The searched flag is kept apart from the type so that a failed lookup is cached as null and
    /// not repeated.
    /// </summary>
    private static System.Type? BetterRidingPluginType
    {
        get
        {
            if (!_betterRidingPluginTypeSearched)
            {
                _betterRidingPluginType = FindType(BetterRidingPluginTypeName);
                _betterRidingPluginTypeSearched = true;
            }

            return _betterRidingPluginType;
        }
    }

    private static System.Type? MountStaminaSystemType
    {
        get
        {
            if (!_mountStaminaSystemTypeSearched)
            {
                _mountStaminaSystemType = FindType(MountStaminaSystemTypeName);
                _mountStaminaSystemTypeSearched = true;
            }

            return _mountStaminaSystemType;
        }
    }

    internal static bool HasBetterRiding => BetterRidingPluginType != null;

    /// <summary>
    /// Clearing the searched flags makes the next property access scan the assemblies again.
    /// </summary>
    internal static void Shutdown()
    {
        LastAttackTimes.Clear();
        BetterRidingBoolConfigEntries.Clear();
        ExpiredAttackKeys.Clear();
        _nextAttackRecordCleanupTime = 0f;
        _mountAttackSafetySaddleId = 0;
        _mountAttackSafetyCharacterId = 0;
        _mountAttackSafetyFrame = 0;
        _mountAttackSafetyAllowed = true;
        _betterRidingPluginTypeSearched = false;
        _betterRidingPluginType = null;
        _mountStaminaSystemTypeSearched = false;
        _mountStaminaSystemType = null;
        _mountStaminaSaddleFieldSearched = false;
        _mountStaminaSaddleField = null;
    }

    /// <summary>
    /// Returns the first match in assembly load order; GetType with throwOnError false yields null
    /// instead of throwing.
    /// </summary>
    private static System.Type? FindType(string typeName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(typeName, false);
            if (type != null)
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Null when the type is missing, and AccessTools.Method also returns null when the method is
    /// missing, which the Prepare checks rely on.
    /// </summary>
    internal static System.Reflection.MethodBase? GetMountStaminaSystemMethod(string methodName)
    {
        return MountStaminaSystemType is { } type
            ? AccessTools.Method(type, methodName)
            : null;
    }

    /// <summary>
    /// Not cached: each call scans every assembly, and both Prepare and TargetMethod call it.
    /// </summary>
    internal static System.Reflection.MethodBase? GetMountAttackUpdate()
    {
        var type = FindType(MountAttackControllerTypeName);
        return type == null ? null : AccessTools.Method(type, "Update");
    }

    internal static System.Reflection.MethodBase? GetBetterRidingBlockFlyingDismountPrefix()
    {
        var type = FindType(BetterRidingBlockFlyingDismountPatchTypeName);
        return type == null ? null : AccessTools.Method(type, "Prefix");
    }

    internal static System.Reflection.MethodBase? GetDragonRidersBlockFlyingDismountPrefix()
    {
        var type = FindType(DragonRidersBlockFlyingDismountPatchTypeName);
        return type == null ? null : AccessTools.Method(type, "Prefix");
    }

    /// <summary>
    /// Harmony prefix contract: returning true runs the original method, returning false skips it
    /// and uses result. Example: cooldown 2 s, last attack at 10.0, now 11.5; 1.5 &lt; 2, so the
    /// attack is refused with no stamina spent.
    /// </summary>
    internal static bool HandleMountedAttack(Humanoid humanoid, ref bool result)
    {
        if (!TryFindAttackSaddle(humanoid, out var saddle) ||
            !TryGetMountStamina(saddle, out var mountStamina) ||
            mountStamina is null)
        {
            return true;
        }

        var now = Time.time;
        CleanupAttackRecords(now);
        var mountKey = GetMountKey(saddle);
        // A key of 0 means no mount was found, so the cooldown is neither checked nor recorded.
        if (mountKey != 0 &&
            LastAttackTimes.TryGetValue(mountKey, out var lastTime) &&
            now - lastTime < mountStamina.AttackCooldown)
        {
            result = false;
            return false;
        }

        // Checked after the cooldown, so an attack refused for stamina leaves the recorded time
        // untouched.
        if (!CanUseAttackStamina(saddle, mountStamina))
        {
            result = false;
            return false;
        }

        UseAttackStamina(saddle, mountStamina);
        if (mountKey != 0)
        {
            // Time is recorded only after stamina has been spent, so only accepted attacks start
            // the cooldown.
            LastAttackTimes[mountKey] = now;
        }

        result = true;
        return false;
    }

    private static void CleanupAttackRecords(float now)
    {
        // Skips work when there are no records or the next pass is not due; example: a pass at now
        // 100 sets the next one to 160.
        if (LastAttackTimes.Count == 0 || now < _nextAttackRecordCleanupTime)
        {
            return;
        }

        _nextAttackRecordCleanupTime = now + AttackRecordCleanupInterval;
        ExpiredAttackKeys.Clear();
        foreach (var pair in LastAttackTimes)
        {
            if (now - pair.Value > AttackRecordTtl)
            {
                ExpiredAttackKeys.Add(pair.Key);
            }
        }

        foreach (var key in ExpiredAttackKeys)
        {
            LastAttackTimes.Remove(key);
        }

        ExpiredAttackKeys.Clear();
    }

    /// <summary>
    /// Clears all four attack flags while riding and cancels any bow draw in progress; off a mount
    /// the flags pass through untouched.
    /// </summary>
    internal static void SuppressPlayerAttackControlsWhileRiding(
        Player player,
        ref bool attack,
        ref bool attackHold,
        ref bool secondaryAttack,
        ref bool secondaryAttackHold)
    {
        if (player is null ||
            !player.IsRiding())
        {
            return;
        }

        attack = false;
        attackHold = false;
        secondaryAttack = false;
        secondaryAttackHold = false;
        ResetPlayerDrawAttack(player);
    }

    /// <summary>
    /// Returning false skips the original PlayerAttackInput for the whole time the player rides.
    /// </summary>
    internal static bool AllowPlayerAttackInput(Player player)
    {
        if (player is null ||
            !player.IsRiding())
        {
            return true;
        }

        ResetPlayerDrawAttack(player);
        return false;
    }

    /// <summary>
    /// The other mod's system instance is reached through its saddle field; without per-mount
    /// values the original check runs.
    /// </summary>
    internal static bool CanAttack(object? mountStaminaSystem, ref bool result)
    {
        if (!TryGetSystemSaddle(mountStaminaSystem, out var saddle) ||
            !TryGetMountStamina(saddle, out var mountStamina) ||
            mountStamina is null)
        {
            return true;
        }

        result = CanUseAttackStamina(saddle, mountStamina);
        return false;
    }

    internal static bool CanJump(object? mountStaminaSystem, ref bool result)
    {
        if (!TryGetSystemSaddle(mountStaminaSystem, out var saddle) ||
            !TryGetMountStamina(saddle, out var mountStamina) ||
            mountStamina is null)
        {
            return true;
        }

        result = CanUseJumpStamina(saddle, mountStamina);
        return false;
    }

    /// <summary>
    /// Spends attack stamina here and skips the original, so the cost comes from the per-mount
    /// value and is taken once.
    /// </summary>
    internal static bool OnAttackStart(object? mountStaminaSystem)
    {
        if (!TryGetSystemSaddle(mountStaminaSystem, out var saddle) ||
            !TryGetMountStamina(saddle, out var mountStamina) ||
            mountStamina is null)
        {
            return true;
        }

        UseAttackStamina(saddle, mountStamina);
        return false;
    }

    internal static bool OnJumpStart(object? mountStaminaSystem)
    {
        if (!TryGetSystemSaddle(mountStaminaSystem, out var saddle) ||
            !TryGetMountStamina(saddle, out var mountStamina) ||
            mountStamina is null)
        {
            return true;
        }

        UseJumpStamina(saddle, mountStamina);
        return false;
    }

    /// <summary>
    /// Runs only for the local player's current Sadle. A cached result is reused for the same
    /// saddle and character for up to 30 frames when allowed and 5 when denied: denied at frame 100
    /// is kept through frame 105 and recomputed at 106.
    /// </summary>
    internal static bool AllowMountAttackUpdate()
    {
        var player = Player.m_localPlayer;
        if (player is null ||
            player.GetDoodadController() is not Sadle saddle)
        {
            return true;
        }

        var saddleId = saddle.GetInstanceID();
        var character = saddle.GetCharacter();
        if (character is null)
        {
            return true;
        }

        var characterId = character.GetInstanceID();
        if (saddleId == _mountAttackSafetySaddleId &&
            characterId == _mountAttackSafetyCharacterId &&
            Time.frameCount - _mountAttackSafetyFrame <= (_mountAttackSafetyAllowed ? 30 : 5))
        {
            return _mountAttackSafetyAllowed;
        }

        var allowed = IsMountAttackStateSafe(character);
        _mountAttackSafetySaddleId = saddleId;
        _mountAttackSafetyCharacterId = characterId;
        _mountAttackSafetyFrame = Time.frameCount;
        _mountAttackSafetyAllowed = allowed;
        return allowed;
    }

    /// <summary>
    /// Forces the patched Prefix method to return true without running its body when rider or mount
    /// is in water; otherwise that body runs as usual.
    /// </summary>
    internal static bool AllowBlockFlyingDismount(Player? player, ref bool result)
    {
        if (!ShouldAllowWaterDismount(player))
        {
            return true;
        }

        result = true;
        return false;
    }

    /// <summary>
    /// Characters that are not Humanoid always pass; a Humanoid needs a base AI and at least two
    /// default items.
    /// </summary>
    private static bool IsMountAttackStateSafe(Character character)
    {
        return character is not Humanoid humanoid ||
            (character.GetBaseAI() is not null &&
             humanoid.m_defaultItems != null &&
             humanoid.m_defaultItems.Length >= 2);
    }

    /// <summary>
    /// True only while riding with a Sadle as doodad controller and with either the player or the
    /// mount in water.
    /// </summary>
    private static bool ShouldAllowWaterDismount(Player? player)
    {
        if (player is null ||
            !player.IsRiding())
        {
            return false;
        }

        var saddle = player.GetDoodadController() as Sadle;
        var mount = saddle?.GetCharacter();

        return saddle != null && (IsInWater(player) || IsInWater(mount));
    }

    private static bool IsInWater(Character? character)
    {
        if (character is null)
        {
            return false;
        }

        // Also counts a character as in water when the water surface is above the tar level and
        // more than 0.05 above its position: water at 30.2 with y at 30.0 gives 0.2, which counts.
        return character.InWater() ||
            (GameAccess.WaterLevel(character) > GameAccess.TarLevel(character) &&
             GameAccess.WaterLevel(character) - character.transform.position.y > 0.05f);
    }

    /// <summary>
    /// Does nothing unless a draw is under way; otherwise clears the weapon's draw animation flag
    /// and drawpercent, then zeroes the draw time through the ref GameAccess.AttackDrawTime
    /// returns.
    /// </summary>
    private static void ResetPlayerDrawAttack(Player player)
    {
        if (GameAccess.AttackDrawTime(player) <= 0f)
        {
            return;
        }

        var drawAnimationState = player.GetCurrentWeapon()?.m_shared.m_attack.m_drawAnimationState;
        if (!string.IsNullOrEmpty(drawAnimationState))
        {
            player.GetZAnim().SetBool(drawAnimationState, false);
            player.GetZAnim().SetFloat("drawpercent", 0f);
        }

        GameAccess.AttackDrawTime(player) = 0f;
    }

    private static bool CanUseAttackStamina(Sadle saddle, ResolvedMountStaminaValues mountStamina)
    {
        // When BetterRiding disables attack drain the check always passes; a missing config entry
        // counts as enabled.
        return !GetBetterRidingBoolConfig("EnableAttackStaminaDrain", true) ||
            CanUseStamina(saddle, mountStamina.AttackStaminaCost);
    }

    private static bool CanUseJumpStamina(Sadle saddle, ResolvedMountStaminaValues mountStamina)
    {
        return !GetBetterRidingBoolConfig("EnableJumpStaminaDrain", true) ||
            CanUseStamina(saddle, mountStamina.JumpStaminaCost);
    }

    private static void UseAttackStamina(Sadle saddle, ResolvedMountStaminaValues mountStamina)
    {
        if (GetBetterRidingBoolConfig("EnableAttackStaminaDrain", true))
        {
            UseStaminaDirect(saddle, mountStamina.AttackStaminaCost);
        }
    }

    private static void UseJumpStamina(Sadle saddle, ResolvedMountStaminaValues mountStamina)
    {
        if (GetBetterRidingBoolConfig("EnableJumpStaminaDrain", true))
        {
            UseStaminaDirect(saddle, mountStamina.JumpStaminaCost);
        }
    }

    /// <summary>
    /// Needs a valid net view and enough stamina, but no ownership; UseStaminaDirect additionally
    /// requires the owner.
    /// </summary>
    private static bool CanUseStamina(Sadle? saddle, float amount)
    {
        return saddle is not null &&
            GameAccess.NetworkView(saddle) is { } netView &&
            netView.IsValid() &&
            saddle.GetStamina() >= amount;
    }

    private static void UseStaminaDirect(Sadle? saddle, float amount)
    {
        // Only the net view owner writes stamina, and a zero or negative cost changes nothing.
        if (amount <= 0f ||
            saddle is null ||
            GameAccess.NetworkView(saddle) is not { } netView ||
            !netView.IsValid() ||
            !netView.IsOwner())
        {
            return;
        }

        var currentStamina = saddle.GetStamina();
        // An unaffordable cost spends nothing at all rather than draining what is left.
        if (currentStamina < amount)
        {
            return;
        }

        GameAccess.SetStamina(saddle, Mathf.Max(0f, currentStamina - amount));
    }

    /// <summary>
    /// Reads the m_saddle field of the other mod's system object by reflection; a null or non-Sadle
    /// value fails.
    /// </summary>
    private static bool TryGetSystemSaddle(object? mountStaminaSystem, out Sadle? saddle)
    {
        saddle = null;
        if (mountStaminaSystem is null)
        {
            return false;
        }

        var field = GetMountStaminaSaddleField();
        if (field == null)
        {
            return false;
        }

        saddle = field.GetValue(mountStaminaSystem) as Sadle;
        return saddle is not null;
    }

    /// <summary>
    /// Two cases: a riding Player attacker yields its own saddle; any other Humanoid must be the
    /// very mount the local player is riding.
    /// </summary>
    private static bool TryFindAttackSaddle(Humanoid humanoid, out Sadle? saddle)
    {
        saddle = null;
        if (humanoid is null)
        {
            return false;
        }

        if (humanoid is Player rider && rider.IsRiding())
        {
            saddle = rider.GetDoodadController() as Sadle;
            return saddle != null;
        }

        var local = Player.m_localPlayer;
        if (local is null ||
            !local.IsRiding())
        {
            return false;
        }

        saddle = local.GetDoodadController() as Sadle;
        var mount = saddle?.GetCharacter();
        if (mount is null || !ReferenceEquals(mount, humanoid))
        {
            saddle = null;
            return false;
        }

        return true;
    }

    private static bool TryGetMountStamina(Sadle? saddle, out ResolvedMountStaminaValues? mountStamina)
    {
        mountStamina = null;
        if (saddle is null)
        {
            return false;
        }

        var mount = saddle.GetCharacter();
        // The out value can still be null on success, so callers test it as well.
        return mount is not null && FeedSystem.TryGetMountStamina(mount, out mountStamina);
    }

    /// <summary>
    /// Uses the mount's GameObject instance id, with 0 meaning no saddle or no mount.
    /// </summary>
    private static int GetMountKey(Sadle? saddle)
    {
        if (saddle is null)
        {
            return 0;
        }

        var mount = saddle.GetCharacter();
        return mount is null ? 0 : mount.gameObject.GetInstanceID();
    }

    /// <summary>
    /// Reads a static ConfigEntry&lt;bool&gt; field of the plugin type by name; Value is read on
    /// every call, so config changes take effect at once, and fallback is used when the field is
    /// missing or of another type.
    /// </summary>
    private static bool GetBetterRidingBoolConfig(string fieldName, bool fallback)
    {
        if (!BetterRidingBoolConfigEntries.TryGetValue(fieldName, out var entry))
        {
            var type = BetterRidingPluginType;
            entry = type == null ? null : AccessTools.Field(type, fieldName)?.GetValue(null) as ConfigEntry<bool>;
            BetterRidingBoolConfigEntries[fieldName] = entry;
        }

        return entry?.Value ?? fallback;
    }

    /// <summary>
    /// Cached like the type lookups, with the searched flag holding a failed lookup as null.
    /// </summary>
    private static FieldInfo? GetMountStaminaSaddleField()
    {
        if (!_mountStaminaSaddleFieldSearched)
        {
            var type = MountStaminaSystemType;
            _mountStaminaSaddleField = type == null ? null : AccessTools.Field(type, "m_saddle");
            _mountStaminaSaddleFieldSearched = true;
        }

        return _mountStaminaSaddleField;
    }
}

/// <summary>
/// Prepare applies these input patches only when the BetterRiding plugin type is loaded.
/// </summary>
[HarmonyPatch(typeof(Player), "SetControls")]
internal static class BetterRidingSuppressPlayerAttackHoldPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.HasBetterRiding;
    }

    /// <summary>
    /// Priority.Last and HarmonyAfter order this prefix after the other prefixes on SetControls,
    /// including the one from the named Harmony id.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("Yggdrah.BetterRiding")]
    private static void Prefix(
        Player __instance,
        ref bool attack,
        ref bool attackHold,
        ref bool secondaryAttack,
        ref bool secondaryAttackHold)
    {
        FeedBetterRidingCompatibility.SuppressPlayerAttackControlsWhileRiding(
            __instance,
            ref attack,
            ref attackHold,
            ref secondaryAttack,
            ref secondaryAttackHold);
    }
}

[HarmonyPatch(typeof(Player), "PlayerAttackInput")]
internal static class BetterRidingSuppressPlayerAttackInputPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.HasBetterRiding;
    }

    private static bool Prefix(Player __instance)
    {
        return FeedBetterRidingCompatibility.AllowPlayerAttackInput(__instance);
    }
}

/// <summary>
/// Prepare and TargetMethod resolve the same method, so the patch is skipped when that method is
/// absent.
/// </summary>
[HarmonyPatch]
internal static class BetterRidingHandleMountedAttackPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("HandleMountedAttack") != null;
    }

    private static System.Reflection.MethodBase? TargetMethod()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("HandleMountedAttack");
    }

    /// <summary>
    /// The parameter is named instance rather than __instance, so Harmony binds it by name to the
    /// target method's own parameter of that name.
    /// </summary>
    private static bool Prefix(Humanoid instance, ref bool __result)
    {
        return FeedBetterRidingCompatibility.HandleMountedAttack(instance, ref __result);
    }
}

[HarmonyPatch]
internal static class BetterRidingCanAttackPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("CanAttack") != null;
    }

    private static System.Reflection.MethodBase? TargetMethod()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("CanAttack");
    }

    private static bool Prefix(object __instance, ref bool __result)
    {
        return FeedBetterRidingCompatibility.CanAttack(__instance, ref __result);
    }
}

[HarmonyPatch]
internal static class BetterRidingCanJumpPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("CanJump") != null;
    }

    private static System.Reflection.MethodBase? TargetMethod()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("CanJump");
    }

    private static bool Prefix(object __instance, ref bool __result)
    {
        return FeedBetterRidingCompatibility.CanJump(__instance, ref __result);
    }
}

[HarmonyPatch]
internal static class BetterRidingOnAttackStartPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("OnAttackStart") != null;
    }

    private static System.Reflection.MethodBase? TargetMethod()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("OnAttackStart");
    }

    private static bool Prefix(object __instance)
    {
        return FeedBetterRidingCompatibility.OnAttackStart(__instance);
    }
}

[HarmonyPatch]
internal static class BetterRidingOnJumpStartPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("OnJumpStart") != null;
    }

    private static System.Reflection.MethodBase? TargetMethod()
    {
        return FeedBetterRidingCompatibility.GetMountStaminaSystemMethod("OnJumpStart");
    }

    private static bool Prefix(object __instance)
    {
        return FeedBetterRidingCompatibility.OnJumpStart(__instance);
    }
}

/// <summary>
/// Returning false skips the other mod's Update for the frame.
/// </summary>
[HarmonyPatch]
internal static class BetterRidingMountAttackSafetyPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.GetMountAttackUpdate() != null;
    }

    private static System.Reflection.MethodBase? TargetMethod()
    {
        return FeedBetterRidingCompatibility.GetMountAttackUpdate();
    }

    private static bool Prefix()
    {
        return FeedBetterRidingCompatibility.AllowMountAttackUpdate();
    }
}

[HarmonyPatch]
internal static class BetterRidingBlockFlyingDismountWaterPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.GetBetterRidingBlockFlyingDismountPrefix() != null;
    }

    private static System.Reflection.MethodBase? TargetMethod()
    {
        return FeedBetterRidingCompatibility.GetBetterRidingBlockFlyingDismountPrefix();
    }

    /// <summary>
    /// VeryHigh priority runs this before other prefixes on the same target; __0 binds to the
    /// target's first argument by position.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool Prefix(Player? __0, ref bool __result)
    {
        return FeedBetterRidingCompatibility.AllowBlockFlyingDismount(__0, ref __result);
    }
}

[HarmonyPatch]
internal static class DragonRidersBlockFlyingDismountWaterPatch
{
    private static bool Prepare()
    {
        return FeedBetterRidingCompatibility.GetDragonRidersBlockFlyingDismountPrefix() != null;
    }

    private static System.Reflection.MethodBase? TargetMethod()
    {
        return FeedBetterRidingCompatibility.GetDragonRidersBlockFlyingDismountPrefix();
    }

    [HarmonyPriority(Priority.VeryHigh)]
    private static bool Prefix(Player? __0, ref bool __result)
    {
        return FeedBetterRidingCompatibility.AllowBlockFlyingDismount(__0, ref __result);
    }
}
