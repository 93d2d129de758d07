/*
 * Stops the local player's dragon from flying under another riding mod, either because the current
 * biome is on a restricted list or because the player is encumbered. A second class gates
 * taming-orb use against a ward mod's access API. The Harmony patches at the end hook that mod's
 * flight-toggle prefix and its player-update postfix, plus Player.SetControls,
 * Sadle.ApplyControlls, Player.AddKnownBiome and Player.StartDoodadControl, and each hook calls
 * into FeedDragonFlightRestrictionSystem. That class keeps a per-player RestrictionState and
 * cancels flight by clearing m_flying, the animator flags and the other mod's wasKeyPressed latch.
 * Foreign types, methods, fields and config entries are found by reflection and cached, misses
 * included, and Shutdown or OnRulesChanged drops those caches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace FeedLikeGrandma
{
    /// <summary>
    /// Access is granted when the ward plugin is not installed. Once the plugin is registered, any
    /// failure to reach its API denies the capture or release instead.
    /// </summary>
    internal static class FeedWardCompatibility
    {
        internal const string PluginGuid = "zenritor.STUWard";
        internal const string DeniedToken = "$flg_taming_orb_ward_denied";

        /// <summary>
        /// Remembers which plugin instance type the delegate was bound against, so the delegate is
        /// rebound only when that type changes.
        /// </summary>
        private static Type _pluginType;
        private static Func<string, long, Vector3, Vector3, bool> _check;
        /// <summary>
        /// Limits the failure warning to one log line per bound plugin type.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Uses the player's own ID and current position as the requester.
        /// </summary>
        internal static bool IsAllowed(Player player, Vector3 targetPosition)
        {
            return IsAllowed(player.GetPlayerID(), player.transform.position, targetPosition);
        }

        /// <summary>
        /// A null requester is denied. Otherwise the player ID stored on the ZDO is read, falling
        /// back to 0 when absent, together with the ZDO's position.
        /// </summary>
        internal static bool IsAllowed(ZDO requester, Vector3 targetPosition)
        {
            return requester != null &&
                IsAllowed(requester.GetLong(ZDOVars.s_playerID, 0L), requester.GetPosition(), targetPosition);
        }

        private static bool IsAllowed(long playerId, Vector3 playerPosition, Vector3 targetPosition)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginGuid, out var plugin))
                return true;
            try
            {
                Type type = plugin.Instance?.GetType();
                // The plugin is registered but has no instance object, so there is nothing to ask
                // and access is denied.
                if (type == null) return false;
                // _pluginType is set before the lookup can throw. After one failed bind, later
                // calls skip this block and return false because _check is still null, and they do
                // not retry or log again.
                if (_pluginType != type)
                {
                    _pluginType = type;
                    _check = null;
                    _warned = false;
                    MethodInfo method = type.Assembly
                        .GetType("STUWard.WardAccessApi")?
                        .GetMethod("IsItemUseAllowed",
                            BindingFlags.Public | BindingFlags.Static,
                            null,
                            new[] { typeof(string), typeof(long), typeof(Vector3), typeof(Vector3) },
                            null);
                    // Only a public static method with exactly (string, long, Vector3, Vector3)
                    // parameters and a bool return is accepted. Anything else is thrown into the
                    // catch below and treated as denial.
                    if (method?.ReturnType != typeof(bool))
                        throw new MissingMethodException("STUWard.WardAccessApi.IsItemUseAllowed");
                    _check = (Func<string, long, Vector3, Vector3, bool>)Delegate.CreateDelegate(
                        typeof(Func<string, long, Vector3, Vector3, bool>), method);
                }
                // Asks the ward API about the fixed item key "FLG_TamingOrb", passing the
                // requester's ID and position and the target position.
                return _check != null && _check("FLG_TamingOrb", playerId, playerPosition, targetPosition);
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "STUWard Orb access check failed; capture/release is blocked. " +
                        "Update both mods on server and clients. " + ex.Message);
                }
                // Any exception, whether from binding or from the ward call itself, blocks the
                // action.
                return false;
            }
        }
    }

    internal static class FeedDragonFlightRestrictionSystem
    {
        /// <summary>
        /// One cached decision per player. It only stays valid while the same mount instance is
        /// ridden in the same biome.
        /// </summary>
        private sealed class RestrictionState
        {
            public int MountId { get; init; }
            public Heightmap.Biome Biome { get; init; }
            public bool Restricted { get; init; }
        }

        private const string FlightControlsTypeName = "BetterRiding.Behaviour.FlightControls";
        private const string FlightControlsPlayerSetControlsPatchTypeName = "BetterRiding.Behaviour.FlightControls+Ygg_PlayerSetControls";
        private const string MountControllerTypeName = "BetterRiding.Behaviour.MountController";
        private const string MountControllerPlayerUpdatePatchTypeName = "BetterRiding.Behaviour.MountController+Player_Update_Patch";
        private const string ExpandWorldBiomeManagerTypeName = "ExpandWorldData.BiomeManager";
        private const string BiomeRestrictedMessage = "$flg_dragon_flight_restricted";
        private const string EncumberedRestrictedMessage = "$flg_dragon_flight_encumbered";
        /// <summary>
        /// Keyed by the player's Unity instance ID.
        /// </summary>
        private static readonly Dictionary<int, RestrictionState> PlayerStates = new();
        /// <summary>
        /// Caches only names that resolved successfully, compared case-insensitively. It is cleared
        /// on rule changes because the configured names may have changed.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> ResolvedBiomeNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This cache and the two below store null for misses, so an absent mod costs one scan and
        /// not one scan per frame.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeCache = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, MethodInfo> MethodCache = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, FieldInfo> FieldCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the ConfigEntry itself rather than its value, so a key rebound in the other mod's
        /// config is seen on the next read.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<KeyCode>> FlightKeyConfigCache = new(StringComparer.Ordinal);
        private static readonly Dictionary<KeyCode, string> JoystickButtonNameCache = new();
        /// <summary>
        /// Starts far in the past so the first restriction message is never suppressed by the
        /// one-second throttle.
        /// </summary>
        private static float _lastMessageTime = -100f;
        /// <summary>
        /// Set once the dragon-check method has been looked up, even when nothing was found, so the
        /// lookup is not repeated.
        /// </summary>
        private static bool _isDragonDelegateSearched;
        private static Func<Sadle, bool> _isDragonDelegate;
        private static MethodInfo _isDragonMethod;
        /// <summary>
        /// Shared argument array for the reflection fallback. It is cleared after each call so it
        /// does not keep a saddle alive.
        /// </summary>
        private static readonly object[] IsDragonArgs = new object[1];
        /// <summary>
        /// The default list is reparsed only when the raw config text differs by ordinal comparison
        /// from this copy.
        /// </summary>
        private static string _cachedDefaultRestrictedBiomeText = string.Empty;
        private static IReadOnlyList<string> _cachedDefaultRestrictedBiomes = Array.Empty<string>();

        /// <summary>
        /// Returns null when the other mod's nested prefix type is not loaded, and the patch's
        /// Prepare then skips patching.
        /// </summary>
        internal static MethodBase GetBetterRidingSetControlsPrefix()
        {
            return GetMethod(FlightControlsPlayerSetControlsPatchTypeName, "Prefix");
        }

        internal static MethodBase GetBetterRidingPlayerUpdatePostfix()
        {
            return GetMethod(MountControllerPlayerUpdatePatchTypeName, "Postfix");
        }

        /// <summary>
        /// Resets every cache and the searched flag, so the next use repeats all reflection lookups
        /// from scratch.
        /// </summary>
        internal static void Shutdown()
        {
            PlayerStates.Clear();
            ResolvedBiomeNames.Clear();
            TypeCache.Clear();
            MethodCache.Clear();
            FieldCache.Clear();
            FlightKeyConfigCache.Clear();
            JoystickButtonNameCache.Clear();
            _lastMessageTime = -100f;
            _isDragonDelegateSearched = false;
            _isDragonDelegate = null;
            _isDragonMethod = null;
            IsDragonArgs[0] = null;
            _cachedDefaultRestrictedBiomeText = string.Empty;
            _cachedDefaultRestrictedBiomes = Array.Empty<string>();
        }

        /// <summary>
        /// The result is the Harmony prefix verdict for the other mod's SetControls prefix, where
        /// true lets it run. It passes through when jump is already set or no toggle key went down
        /// this frame, and returns false only when the toggle was cancelled.
        /// </summary>
        internal static bool BlockFlightToggleIfRestricted(Player player, ref bool jump)
        {
            if (jump || !IsFlightToggleKeyDown())
                return true;

            return !TryCancelRestrictedFlightToggle(player);
        }

        /// <summary>
        /// A second chance after SetControls has run, catching toggles the earlier prefix let
        /// through. The result is not needed here.
        /// </summary>
        internal static void CancelFlightToggleAfterSetControls(Player player)
        {
            if (!IsFlightToggleKeyDown())
                return;

            TryCancelRestrictedFlightToggle(player);
        }

        /// <summary>
        /// Encumbrance is checked before the biome, so an encumbered rider in a restricted biome
        /// sees the encumbered message. The method returns true only when it cancelled flight.
        /// </summary>
        private static bool TryCancelRestrictedFlightToggle(Player player)
        {
            if (!TryGetRidingDragon(player, out var saddle, out var mount) || mount is null)
                return false;

            if (IsEncumberedFlightBlocked(player))
            {
                CancelFlying(mount);
                ResetBetterRidingFlightKeyState();
                ShowEncumberedRestrictedMessage(player);
                return true;
            }

            // Passes cancelFlying so a dragon already in the air comes down. The message is shown
            // below instead of inside the refresh, so it appears once.
            Heightmap.Biome biome = GetFreshBiome(player, mount);
            if (!RefreshRestrictionState(player, biome, cancelFlying: true, showWhenCanceled: false))
                return false;

            CancelFlying(mount);
            ResetBetterRidingFlightKeyState();
            ShowBiomeRestrictedMessage(player);
            return true;
        }

        /// <summary>
        /// Runs before the saddle applies controls each frame. It works only for the local player
        /// and only when this saddle is the one being ridden and is a dragon.
        /// </summary>
        internal static void EnforceRestrictedFlightBeforeSaddleControls(Sadle saddle)
        {
            Player player = Player.m_localPlayer;
            if (player is null || saddle is null || player.GetDoodadController() != saddle ||
                !IsBetterRidingDragon(saddle))
                return;

            Character mount = saddle.GetCharacter();
            if (mount is null)
                return;

            int playerId = GetInstanceId(player);
            int mountId = GetInstanceId(mount);
            Heightmap.Biome biome = player.GetCurrentBiome();
            bool restrictedDragon;
            // The cached state is reused when mount and biome match. Otherwise a refresh
            // recomputes the state without cancelling, because cancelling is decided below.
            if (playerId != 0 &&
                PlayerStates.TryGetValue(playerId, out var state) &&
                state.MountId == mountId &&
                state.Biome == biome)
            {
                restrictedDragon = state.Restricted;
            }
            else
            {
                restrictedDragon = RefreshRestrictionState(player, biome, cancelFlying: false, showWhenCanceled: false);
            }
            if (!IsEncumberedFlightBlocked(player) && !restrictedDragon)
                return;
            // Does nothing when the dragon is grounded and no toggle is held, so walking on a
            // restricted dragon is untouched. No message is shown on this path.
            if (!mount.m_flying && !IsFlightToggleKeyHeld())
                return;

            CancelFlying(mount);
            ResetBetterRidingFlightKeyState();
        }

        /// <summary>
        /// The result decides whether the other mod's player-update postfix runs this frame. The
        /// checks go in order: encumbrance first, then the case with no cached restriction, and
        /// then a cached restriction.
        /// </summary>
        internal static bool AllowBetterRidingPlayerUpdate(Player player)
        {
            if (TryGetRidingDragon(player, out _, out Character encumberedMount) &&
                encumberedMount is not null && IsEncumberedFlightBlocked(player))
            {
                if (encumberedMount.m_flying || IsFlightToggleKeyHeld())
                {
                    CancelFlying(encumberedMount);
                    ResetBetterRidingFlightKeyState();
                    ShowEncumberedRestrictedMessage(player);
                }

                // Returns false whenever an encumbered player rides a dragon, even on the ground,
                // so the other mod's update is skipped for as long as the encumbrance lasts.
                return false;
            }

            int playerId = GetInstanceId(player);
            if (playerId == 0 || !PlayerStates.TryGetValue(playerId, out var state) || !state.Restricted)
            {
                // Without a cached restriction, a fresh biome check runs only while a toggle is
                // held, so the extra cost is paid only on input.
                if (IsFlightToggleKeyHeld() && TryGetRestrictedRidingDragon(player, out Character heldMount))
                {
                    CancelFlying(heldMount);
                    ResetBetterRidingFlightKeyState();
                    ShowBiomeRestrictedMessage(player);
                    return false;
                }

                return true;
            }

            // A restriction was cached but the player no longer rides a dragon, so the stale entry
            // is dropped and the other mod runs normally.
            if (!TryGetRidingDragon(player, out _, out Character mount) || mount == null)
            {
                PlayerStates.Remove(playerId);
                return true;
            }

            bool flightToggleHeld = IsFlightToggleKeyHeld();
            if (mount.m_flying || flightToggleHeld)
            {
                CancelFlying(mount);
                ResetBetterRidingFlightKeyState();
                // A dragon found still flying is grounded silently. The message appears only when
                // the player is actively trying to toggle.
                if (flightToggleHeld)
                    ShowBiomeRestrictedMessage(player);
            }

            return false;
        }

        /// <summary>
        /// Called from the AddKnownBiome postfix with the sector's biome. It shows the message when
        /// it grounds a flying dragon.
        /// </summary>
        internal static void OnBiomeChanged(Player player, Heightmap.Biome biome)
        {
            RefreshRestrictionState(player, biome, cancelFlying: true, showWhenCanceled: true);
        }

        /// <summary>
        /// Starting to ride something other than a dragon clears any previous state for this
        /// player.
        /// </summary>
        internal static void OnStartDoodadControl(Player player)
        {
            if (!TryGetRidingDragon(player, out _, out Character mount) || mount is null)
            {
                ClearRestrictionState(player);
                return;
            }

            Heightmap.Biome biome = GetFreshBiome(player, mount);
            RefreshRestrictionState(player, biome, cancelFlying: true, showWhenCanceled: false);
        }

        internal static void ClearRestrictionState(Player player)
        {
            int playerId = GetInstanceId(player);
            if (playerId != 0)
                PlayerStates.Remove(playerId);
        }

        /// <summary>
        /// Drops cached decisions and resolved names, then re-evaluates at once when the local
        /// player is already riding.
        /// </summary>
        internal static void OnRulesChanged()
        {
            PlayerStates.Clear();
            ResolvedBiomeNames.Clear();

            Player player = Player.m_localPlayer;
            if (player is not null && player.IsRiding())
                OnStartDoodadControl(player);
        }

        /// <summary>
        /// Returns whether the biome is restricted for the current dragon and records that answer.
        /// It only grounds the dragon when the caller asks for it and the dragon is already flying.
        /// Player ID 0 or a non-dragon mount yields false.
        /// </summary>
        private static bool RefreshRestrictionState(Player player, Heightmap.Biome biome, bool cancelFlying, bool showWhenCanceled)
        {
            int playerId = GetInstanceId(player);
            if (playerId == 0)
                return false;

            if (!TryGetRidingDragon(player, out _, out Character mount) || mount is null)
            {
                PlayerStates.Remove(playerId);
                return false;
            }

            bool restricted = IsBiomeRestrictedForDragon(mount, biome);
            PlayerStates[playerId] = new RestrictionState
            {
                MountId = GetInstanceId(mount),
                Biome = biome,
                Restricted = restricted
            };

            if (restricted && cancelFlying && mount.m_flying)
            {
                CancelFlying(mount);
                ResetBetterRidingFlightKeyState();
                if (showWhenCanceled)
                    ShowBiomeRestrictedMessage(player);
            }

            return restricted;
        }

        /// <summary>
        /// Recomputes the decision from the mount's current position rather than trusting the
        /// cache, and clears the state when no dragon is ridden.
        /// </summary>
        private static bool TryGetRestrictedRidingDragon(Player player, out Character mount)
        {
            mount = null;
            if (!TryGetRidingDragon(player, out _, out mount) || mount is null)
            {
                ClearRestrictionState(player);
                return false;
            }

            Heightmap.Biome biome = GetFreshBiome(player, mount);
            return RefreshRestrictionState(player, biome, cancelFlying: true, showWhenCanceled: false);
        }

        /// <summary>
        /// Succeeds only when the player is riding, the doodad controller is a Sadle, the other mod
        /// reports it as a dragon and it has a character.
        /// </summary>
        private static bool TryGetRidingDragon(Player player, out Sadle saddle, out Character mount)
        {
            saddle = null;
            mount = null;
            if (player is null || !player.IsRiding())
                return false;

            saddle = player.GetDoodadController() as Sadle;
            if (saddle is null || !IsBetterRidingDragon(saddle))
                return false;

            mount = saddle.GetCharacter();
            return mount is not null;
        }

        /// <summary>
        /// The method is bound lazily on first use. CreateDelegate is called with
        /// throwOnBindFailure set to false, so a signature that does not fit Func&lt;Sadle,
        /// bool&gt; leaves the delegate null and the slower Invoke path is used.
        /// </summary>
        private static bool IsBetterRidingDragon(Sadle saddle)
        {
            if (!_isDragonDelegateSearched)
            {
                _isDragonMethod = GetMethod(MountControllerTypeName, "isDragon", typeof(Sadle));
                if (_isDragonMethod != null)
                    _isDragonDelegate = Delegate.CreateDelegate(typeof(Func<Sadle, bool>), _isDragonMethod, false) as Func<Sadle, bool>;

                _isDragonDelegateSearched = true;
            }

            if (_isDragonDelegate != null)
                return _isDragonDelegate(saddle);

            // The other mod is absent, so nothing counts as a dragon.
            if (_isDragonMethod == null)
                return false;

            try
            {
                IsDragonArgs[0] = saddle;
                // A non-bool return counts as not a dragon.
                return _isDragonMethod.Invoke(null, IsDragonArgs) is bool result && result;
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("BetterRiding dragon check failed: " + ex.Message);
                return false;
            }
            finally
            {
                IsDragonArgs[0] = null;
            }
        }

        private static bool IsBiomeRestrictedForDragon(Character mount, Heightmap.Biome biome)
        {
            // An empty list means the dragon is never restricted.
            var restrictedNames = GetRestrictedBiomeNames(mount);
            if (restrictedNames.Count == 0)
                return false;

            return restrictedNames.Any(name => MatchesBiome(biome, name));
        }

        /// <summary>
        /// Restrictions that FeedSystem supplies for this particular mount replace the default list
        /// entirely, rather than adding to it.
        /// </summary>
        private static IReadOnlyList<string> GetRestrictedBiomeNames(Character mount)
        {
            IReadOnlyList<string> feedRestrictions;
            if (FeedSystem.TryGetRestrictedBiomes(mount, out feedRestrictions))
                return feedRestrictions;

            return GetDefaultRestrictedBiomeNames();
        }

        private static IReadOnlyList<string> GetDefaultRestrictedBiomeNames()
        {
            // A null config value is treated as empty text, which yields an empty list.
            string text = FeedLikeGrandmaPlugin.DefaultDragonRestrictedBiomes.Value ?? string.Empty;
            if (string.Equals(_cachedDefaultRestrictedBiomeText, text, StringComparison.Ordinal))
                return _cachedDefaultRestrictedBiomes;

            _cachedDefaultRestrictedBiomeText = text;
            _cachedDefaultRestrictedBiomes = SplitBiomeList(text);
            return _cachedDefaultRestrictedBiomes;
        }

        /// <summary>
        /// Example: "[Ashlands; 'DeepNorth', ashlands]" is trimmed and loses its brackets, splits
        /// on commas and semicolons, loses quotes and spaces, and keeps the first of the
        /// case-insensitive duplicates, giving ["Ashlands", "DeepNorth"].
        /// </summary>
        private static List<string> SplitBiomeList(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new List<string>();

            return text
                .Trim()
                .Trim('[', ']')
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim().Trim('\'', '"'))
                .Where(part => part.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Tries three matches in order: a resolved enum value overlapping the current biome
        /// bitwise, then the normalized enum name, then the normalized display name from the Expand
        /// World manager.
        /// </summary>
        private static bool MatchesBiome(Heightmap.Biome currentBiome, string restrictedName)
        {
            // An unknown current biome never matches, so flight is never restricted where the
            // biome reads as None.
            if (currentBiome == Heightmap.Biome.None || string.IsNullOrWhiteSpace(restrictedName))
                return false;

            // The bitwise AND lets a name or number that resolves to combined flags restrict every
            // biome whose bit it contains.
            if (TryResolveBiomeName(restrictedName, out Heightmap.Biome restrictedBiome) &&
                restrictedBiome != Heightmap.Biome.None &&
                (currentBiome == restrictedBiome || (currentBiome & restrictedBiome) != Heightmap.Biome.None))
                return true;

            // Text fallback, e.g. "black forest" normalizes to "blackforest" and equals the
            // normalized enum name "BlackForest".
            string normalizedRestrictedName = NormalizeBiomeName(restrictedName);
            if (NormalizeBiomeName(currentBiome.ToString())
                .Equals(normalizedRestrictedName, StringComparison.OrdinalIgnoreCase))
                return true;

            return TryGetExpandWorldBiomeDisplayName(currentBiome, out string displayName) &&
                NormalizeBiomeName(displayName).Equals(normalizedRestrictedName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lookup order is the cache, a case-insensitive enum parse, a plain integer and then the
        /// Expand World lookup. Failures are not cached, so an unknown name is retried on every
        /// check.
        /// </summary>
        private static bool TryResolveBiomeName(string name, out Heightmap.Biome biome)
        {
            biome = Heightmap.Biome.None;
            string resolvedName = name.Trim();
            if (resolvedName.Length == 0)
                return false;

            if (ResolvedBiomeNames.TryGetValue(resolvedName, out biome))
                return true;

            if (Enum.TryParse(resolvedName, true, out Heightmap.Biome parsedBiome))
            {
                biome = parsedBiome;
                ResolvedBiomeNames[resolvedName] = biome;
                return true;
            }

            if (int.TryParse(resolvedName, out int rawBiome))
            {
                biome = (Heightmap.Biome)rawBiome;
                ResolvedBiomeNames[resolvedName] = biome;
                return true;
            }

            if (TryGetExpandWorldBiome(resolvedName, out biome))
            {
                ResolvedBiomeNames[resolvedName] = biome;
                return true;
            }

            return false;
        }

        private static bool TryGetExpandWorldBiome(string name, out Heightmap.Biome biome)
        {
            biome = Heightmap.Biome.None;
            Type type = FindType(ExpandWorldBiomeManagerTypeName);
            // The type lookup is cached, but this method lookup is repeated on every call.
            MethodInfo method = type == null ? null : AccessTools.Method(type, "TryGetBiome", new[] { typeof(string), typeof(Heightmap.Biome).MakeByRefType() });
            if (method == null)
                return false;

            // The out parameter comes back through args[1] after Invoke.
            object[] args = { name, Heightmap.Biome.None };
            try
            {
                if (method.Invoke(null, args) is bool success && success)
                {
                    biome = (Heightmap.Biome)args[1];
                    return true;
                }
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Expand World Data biome lookup failed for '" + name + "': " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Reports success only when Expand World returns true and a non-empty name.
        /// </summary>
        private static bool TryGetExpandWorldBiomeDisplayName(Heightmap.Biome biome, out string displayName)
        {
            displayName = string.Empty;
            Type type = FindType(ExpandWorldBiomeManagerTypeName);
            MethodInfo method = type == null ? null : AccessTools.Method(type, "TryGetDisplayName", new[] { typeof(Heightmap.Biome), typeof(string).MakeByRefType() });
            if (method == null)
                return false;

            object[] args = { biome, string.Empty };
            try
            {
                if (method.Invoke(null, args) is bool success && success)
                {
                    displayName = args[1] as string ?? string.Empty;
                    return displayName.Length > 0;
                }
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Expand World Data biome display lookup failed for '" + biome + "': " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Keeps letters and digits and lowercases them, so spacing, punctuation and case
        /// differences do not block a match.
        /// </summary>
        private static string NormalizeBiomeName(string name)
        {
            return new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Uses the biome under the mount, which may be ahead of the player's last recorded biome.
        /// If that lookup yields None, the player's current biome is used instead.
        /// </summary>
        private static Heightmap.Biome GetFreshBiome(Player player, Character mount)
        {
            Heightmap.Biome biome = Heightmap.FindBiome(mount.transform.position);
            return biome != Heightmap.Biome.None ? biome : player.GetCurrentBiome();
        }

        /// <summary>
        /// Besides clearing m_flying, resets the ascend and descend animator flags so the dragon
        /// does not stay in a climbing or diving pose.
        /// </summary>
        private static void CancelFlying(Character mount)
        {
            if (mount is null)
                return;

            mount.m_flying = false;
            Animator animator = mount.GetComponentInChildren<Animator>();
            if (animator is not null)
            {
                animator.SetBool("IsAscending", false);
                animator.SetBool("IsDescending", false);
            }
        }

        /// <summary>
        /// True only on the frame a keyboard or controller toggle key goes down.
        /// </summary>
        private static bool IsFlightToggleKeyDown()
        {
            return GetKeyDown(GetBetterRidingKey("FlightToggleKey")) ||
                GetKeyDown(GetBetterRidingKey("FlightToggleKeyController"));
        }

        /// <summary>
        /// Also true while the other mod's wasKeyPressed latch is set, so a press recorded there
        /// but not yet acted on still counts.
        /// </summary>
        private static bool IsFlightToggleKeyHeld()
        {
            return GetKey(GetBetterRidingKey("FlightToggleKey")) ||
                GetKey(GetBetterRidingKey("FlightToggleKeyController")) ||
                GetBetterRidingWasKeyPressed();
        }

        /// <summary>
        /// A missing field or an entry of another type is cached as null and read as KeyCode.None,
        /// which GetKey and GetKeyDown report as not pressed.
        /// </summary>
        private static KeyCode GetBetterRidingKey(string fieldName)
        {
            if (!FlightKeyConfigCache.TryGetValue(fieldName, out var entry))
            {
                entry = GetField(FlightControlsTypeName, fieldName)?.GetValue(null) as ConfigEntry<KeyCode>;
                FlightKeyConfigCache[fieldName] = entry;
            }

            return entry == null ? KeyCode.None : entry.Value;
        }

        private static bool GetKeyDown(KeyCode keyCode)
        {
            if (keyCode == KeyCode.None)
                return false;

            // Joystick codes are read through named ZInput buttons. Keyboard codes are checked
            // through both Unity Input and ZInput.
            if (IsJoystickButton(keyCode))
                return ZInput.GetButtonDown(GetJoystickButtonName(keyCode));

            return Input.GetKeyDown(keyCode) || ZInput.GetKeyDown(keyCode, true);
        }

        private static bool GetKey(KeyCode keyCode)
        {
            if (keyCode == KeyCode.None)
                return false;

            if (IsJoystickButton(keyCode))
                return ZInput.GetButton(GetJoystickButtonName(keyCode));

            return Input.GetKey(keyCode) || ZInput.GetKey(keyCode, true);
        }

        /// <summary>
        /// Codes from 330 to 509 inclusive are treated as joystick buttons.
        /// </summary>
        private static bool IsJoystickButton(KeyCode keyCode)
        {
            int code = (int)keyCode;
            return code >= 330 && code <= 509;
        }

        /// <summary>
        /// Example: a code whose name ends in "Button3" parses to 3 and maps to "JoyUse", and the
        /// result is cached per KeyCode.
        /// </summary>
        private static string GetJoystickButtonName(KeyCode keyCode)
        {
            if (JoystickButtonNameCache.TryGetValue(keyCode, out string cachedName))
                return cachedName;

            int buttonNumber = GetButtonNumber(keyCode);
            string resolvedName;
            if (buttonNumber >= 0)
            {
                switch (buttonNumber)
                {
                    case 0: resolvedName = "JoyJump"; break;
                    case 1: resolvedName = "JoyAttack"; break;
                    case 2: resolvedName = "JoyBlock"; break;
                    case 3: resolvedName = "JoyUse"; break;
                    case 4: resolvedName = "JoyLTrigger"; break;
                    case 5: resolvedName = "JoyRTrigger"; break;
                    case 6: resolvedName = "JoyMap"; break;
                    case 7: resolvedName = "JoyMenu"; break;
                    case 8: resolvedName = "JoyLStick"; break;
                    case 9: resolvedName = "JoyRStick"; break;
                    case 10: resolvedName = "JoyDPadLeft"; break;
                    case 11: resolvedName = "JoyDPadRight"; break;
                    case 12: resolvedName = "JoyDPadUp"; break;
                    case 13: resolvedName = "JoyDPadDown"; break;
                    // Numbers above 13 get a generic "JoyButton" name built from the number.
                    default: resolvedName = $"JoyButton{buttonNumber}"; break;
                }
            }
            else
            {
                // A joystick code whose name has no parsable button number falls back to
                // "JoyJump".
                resolvedName = "JoyJump";
            }

            JoystickButtonNameCache[keyCode] = resolvedName;
            return resolvedName;
        }

        private static int GetButtonNumber(KeyCode keyCode)
        {
            string name = keyCode.ToString();
            int buttonIndex = name.LastIndexOf("Button", StringComparison.OrdinalIgnoreCase);
            if (buttonIndex < 0)
                return -1;

            // "Button" is six characters long, so the substring holds the trailing digits, e.g.
            // "Joystick2Button13" gives 13. Anything non-numeric yields -1.
            return int.TryParse(name.Substring(buttonIndex + 6), out int buttonNumber) ? buttonNumber : -1;
        }

        private static bool GetBetterRidingWasKeyPressed()
        {
            return GetBetterRidingWasKeyPressedField()?.GetValue(null) is bool value && value;
        }

        /// <summary>
        /// Clears the other mod's pending toggle so it cannot start flight on a later frame after
        /// this cancellation.
        /// </summary>
        private static void ResetBetterRidingFlightKeyState()
        {
            GetBetterRidingWasKeyPressedField()?.SetValue(null, false);
        }

        private static FieldInfo GetBetterRidingWasKeyPressedField()
        {
            return GetField(MountControllerPlayerUpdatePatchTypeName, "wasKeyPressed");
        }

        /// <summary>
        /// Requires the config toggle to be On and relies on FeedRidingSystem's cached encumbrance
        /// result.
        /// </summary>
        private static bool IsEncumberedFlightBlocked(Player player)
        {
            return FeedLikeGrandmaPlugin.BlockEncumberedDragonFlight.Value == FeedLikeGrandmaPlugin.Toggle.On &&
                player is not null &&
                FeedRidingSystem.IsPlayerEncumberedCached(player);
        }

        private static void ShowBiomeRestrictedMessage(Player player)
        {
            ShowRestrictedMessage(player, BiomeRestrictedMessage);
        }

        private static void ShowEncumberedRestrictedMessage(Player player)
        {
            ShowRestrictedMessage(player, EncumberedRestrictedMessage);
        }

        /// <summary>
        /// Both message kinds share one timestamp, so at most one restriction message appears per
        /// second.
        /// </summary>
        private static void ShowRestrictedMessage(Player player, string message)
        {
            if (player is null || Time.time - _lastMessageTime < 1f)
                return;

            _lastMessageTime = Time.time;
            FeedLocalization.Message(player, message);
        }

        /// <summary>
        /// Returns 0 for null, and callers read 0 as no player. The C# "is null" test bypasses
        /// Unity's overloaded equality, so a destroyed object still yields its ID.
        /// </summary>
        private static int GetInstanceId(Object obj)
        {
            return obj is null ? 0 : obj.GetInstanceID();
        }

        /// <summary>
        /// Returns the first loaded assembly's type with this full name. A miss is cached as null
        /// and is not rescanned after other assemblies load, until Shutdown clears the cache.
        /// </summary>
        private static Type FindType(string typeName)
        {
            if (TypeCache.TryGetValue(typeName, out Type type))
                return type;

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, false);
                if (type != null)
                {
                    TypeCache[typeName] = type;
                    return type;
                }
            }

            TypeCache[typeName] = null;
            return null;
        }

        /// <summary>
        /// When parameter types are given, their full names go into the key so overloads get
        /// separate cache entries. Without them the first method found by name is used.
        /// </summary>
        private static MethodInfo GetMethod(string typeName, string methodName, params Type[] parameterTypes)
        {
            string cacheKey = parameterTypes.Length == 0
                ? typeName + "." + methodName
                : typeName + "." + methodName + "(" + string.Join(",", parameterTypes.Select(type => type.FullName)) + ")";
            if (MethodCache.TryGetValue(cacheKey, out MethodInfo cachedMethod))
                return cachedMethod;

            Type type = FindType(typeName);
            MethodInfo method = type == null
                ? null
                : parameterTypes.Length == 0
                    ? AccessTools.Method(type, methodName)
                    : AccessTools.Method(type, methodName, parameterTypes);

            MethodCache[cacheKey] = method;
            return method;
        }

        private static FieldInfo GetField(string typeName, string fieldName)
        {
            string cacheKey = typeName + "." + fieldName;
            if (FieldCache.TryGetValue(cacheKey, out FieldInfo cachedField))
                return cachedField;

            Type type = FindType(typeName);
            FieldInfo field = type == null ? null : AccessTools.Field(type, fieldName);
            FieldCache[cacheKey] = field;
            return field;
        }
    }

    /// <summary>
    /// Patches the other mod's own SetControls prefix method. Priority.First makes this prefix run
    /// ahead of other patches on that method.
    /// </summary>
    [HarmonyPatch]
    internal static class BetterRidingFlightToggleRestrictionPatch
    {
        private static bool Prepare()
        {
            return FeedDragonFlightRestrictionSystem.GetBetterRidingSetControlsPrefix() != null;
        }

        private static MethodBase TargetMethod()
        {
            return FeedDragonFlightRestrictionSystem.GetBetterRidingSetControlsPrefix();
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __0, ref bool jump)
        {
            return FeedDragonFlightRestrictionSystem.BlockFlightToggleIfRestricted(__0, ref jump);
        }
    }

    /// <summary>
    /// Runs as a prefix on the other mod's player-update postfix, so returning false skips that
    /// postfix for one frame.
    /// </summary>
    [HarmonyPatch]
    internal static class BetterRidingPlayerUpdateFlightRestrictionPatch
    {
        private static bool Prepare()
        {
            return FeedDragonFlightRestrictionSystem.GetBetterRidingPlayerUpdatePostfix() != null;
        }

        private static MethodBase TargetMethod()
        {
            return FeedDragonFlightRestrictionSystem.GetBetterRidingPlayerUpdatePostfix();
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __0)
        {
            return FeedDragonFlightRestrictionSystem.AllowBetterRidingPlayerUpdate(__0);
        }
    }

    /// <summary>
    /// Placed last and after the other mod's patch, so it sees the toggle after that mod's
    /// SetControls prefix has run.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class PlayerSetControlsDragonFlightRestrictionPatch
    {
        private static bool Prepare()
        {
            return FeedBetterRidingCompatibility.HasBetterRiding;
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("modauthor.BetterRiding")]
        private static void Prefix(Player __instance)
        {
            FeedDragonFlightRestrictionSystem.CancelFlightToggleAfterSetControls(__instance);
        }
    }

    /// <summary>
    /// Runs first and before the other mod, so the dragon is grounded before the saddle's controls
    /// are applied this frame.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    internal static class SaddleApplyControlsDragonFlightRestrictionPatch
    {
        private static bool Prepare()
        {
            return FeedBetterRidingCompatibility.HasBetterRiding;
        }

        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("modauthor.BetterRiding")]
        private static void Prefix(Sadle __instance)
        {
            FeedDragonFlightRestrictionSystem.EnforceRestrictedFlightBeforeSaddleControls(__instance);
        }
    }

    /// <summary>
    /// Fires each time a biome sector is added as known and hands its biome to the restriction
    /// check.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome), typeof(BiomeSector))]
    internal static class PlayerAddKnownBiomeDragonFlightRestrictionPatch
    {
        private static bool Prepare()
        {
            return FeedBetterRidingCompatibility.HasBetterRiding;
        }

        private static void Postfix(Player __instance, BiomeSector biome)
        {
            FeedDragonFlightRestrictionSystem.OnBiomeChanged(__instance, biome.Biome);
        }
    }

    /// <summary>
    /// Evaluates the restriction as soon as the player starts controlling a doodad, so a dragon
    /// mounted in a restricted biome is grounded at once.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
    internal static class PlayerStartDoodadControlDragonFlightRestrictionPatch
    {
        private static bool Prepare()
        {
            return FeedBetterRidingCompatibility.HasBetterRiding;
        }

        private static void Postfix(Player __instance)
        {
            FeedDragonFlightRestrictionSystem.OnStartDoodadControl(__instance);
        }
    }
}
