/*
 * When ValheimCuisine is loaded, Initialize reads its config entries by reflection, replaces its
 * Lox milking input and hover postfixes with this class's own under the same Harmony owner and
 * ordering, and prefixes its milking helper so every attempt becomes a network request. A request
 * runs from client to server to the animal's owner. The client first gets a session cookie through
 * a hello exchange, and the server then validates the request and locks the target. The owner
 * writes a cooldown record carrying the request id into the Lox ZDO, and the server reports
 * success only after it sees that record. CaptureState and RestoreState turn the record into a
 * compact Orb state string and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma
{
    // Optional integration with ValheimCuisine.
    //
    // Cuisine's milking input and hover postfixes are replaced by this adapter,
    // which reuses the config Cuisine resolved at startup and routes every
    // milking attempt through a server-validated, owner-applied request.
    // If the private contract is unavailable, the adapter disables itself;
    // FeedLikeGrandma still catches and refuses unsupported Lox Orb captures.
    internal static class FeedCuisineCompatibility
    {
        /// <summary>
        /// Key used to look up ValheimCuisine in Chainloader.PluginInfos; if it is absent,
        /// Initialize returns and the adapter stays inactive.
        /// </summary>
        internal const string PluginGuid = "XutzBR.ValheimCuisine";
        /// <summary>
        /// ZDO string key holding the record "1|untilTicks|requestId"; an empty value means the Lox
        /// has never been milked through this adapter.
        /// </summary>
        private const string StateKey = "flg.vc.milk.v1";
        /// <summary>
        /// 7200 seconds at 10,000,000 DateTime ticks per second, which matches the upper clamp of
        /// CooldownSeconds; it bounds the remaining cooldown stored in Orb state.
        /// </summary>
        private const long MaxCooldownTicks = 72000000000L;
        /// <summary>
        /// Cuisine's own config entries, read by reflection so this adapter follows whatever values
        /// Cuisine loaded; Shutdown sets them back to null.
        /// </summary>
        private static ConfigEntry<float> _cooldown;
        private static ConfigEntry<int> _amount;
        private static ConfigEntry<bool> _breeding;
        private static ConfigEntry<KeyboardShortcut> _key;
        /// <summary>
        /// Set once Cuisine is found, even if setup later fails. Installed with Ready false makes
        /// CaptureState and RestoreState throw for Lox, which blocks Orb transactions.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Time of the last accepted milking key press, used for a 0.5 second debounce in
        /// OnPlayerUpdate.
        /// </summary>
        private static float _lastInputTime;
        /// <summary>
        /// Cuisine's original postfix records, kept so their owner, priority and before/after lists
        /// can be copied to the replacements and restored later.
        /// </summary>
        private static Patch _originalUpdatePatch;
        private static Patch _originalHoverPatch;
        private static MethodBase _playerUpdate;
        private static MethodBase _tameableHover;
        /// <summary>
        /// Cuisine's MilkLox helper, prefixed by RouteMilk; remembered so the prefix can be removed
        /// on failure or shutdown.
        /// </summary>
        private static MethodBase _milkHelper;
        /// <summary>
        /// Harmony instance passed to Initialize, reused by Shutdown to remove this class's
        /// patches.
        /// </summary>
        private static Harmony _compatHarmony;

        /// <summary>
        /// True only after every reflection lookup and patch in Initialize has succeeded; each
        /// patch handler checks it first, so clearing it turns them into no-ops.
        /// </summary>
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Clamped to 60..7200 seconds, falling back to 1800 when the entry is missing or NaN. For
        /// example, a config value of 10 gives 60 and a value of 9000 gives 7200.
        /// </summary>
        internal static float CooldownSeconds
        {
            get { return Math.Max(60f, Math.Min(7200f, _cooldown != null && !float.IsNaN(_cooldown.Value) ? _cooldown.Value : 1800f)); }
        }

        /// <summary>
        /// Clamped to 1..20 with a default of 5, so a config value of 0 gives 1 and a value of 50
        /// gives 20.
        /// </summary>
        internal static int MilkAmount { get { return Math.Max(1, Math.Min(20, _amount?.Value ?? 5)); } }
        internal static bool RequireBreeding { get { return _breeding?.Value ?? true; } }

        internal static void Initialize(Harmony harmony)
        {
            // The steps run in order: read config, resolve Cuisine's exact methods, confirm its
            // postfixes are installed, swap them out, and prefix the helper. Any throw lands in
            // the catch, which undoes whatever was done so far.
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out info)) return;
            _installed = true;
            _compatHarmony = harmony;
            try
            {
                // Cuisine's config lives in static ConfigEntry fields on its plugin's runtime
                // type, so that type is the starting point for every lookup.
                Type main = info.Instance.GetType();
                _cooldown = ReadConfig<float>(main, "CooldownDuration");
                _amount = ReadConfig<int>(main, "MilkAmount");
                _breeding = ReadConfig<bool>(main, "RequireBreeding");
                _key = ReadConfig<KeyboardShortcut>(main, "MilkingKey");

                Type input = main.GetNestedType("LoxMilkingUpdatePatch", BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingMemberException(main.FullName, "LoxMilkingUpdatePatch");
                Type hover = main.GetNestedType("LoxMilkingHoverTextPatch", BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingMemberException(main.FullName, "LoxMilkingHoverTextPatch");
                MethodInfo inputPostfix = ReadMilkingMethod(input, "Postfix", typeof(Player));
                MethodInfo hoverPostfix = ReadMilkingMethod(hover, "Postfix", typeof(Tameable), typeof(string).MakeByRefType());
                MethodInfo helper = ReadMilkingMethod(input, "MilkLox", typeof(Player), typeof(Character), typeof(Tameable));
                _milkHelper = helper;

                _playerUpdate = AccessTools.DeclaredMethod(typeof(Player), "Update");
                _tameableHover = AccessTools.DeclaredMethod(typeof(Tameable), nameof(Tameable.GetHoverText));
                // Both postfixes must already be present on the game methods. Otherwise there is
                // nothing to replace, and continuing would leave Cuisine's handlers and these ones
                // running side by side.
                _originalUpdatePatch = FindPostfix(_playerUpdate, inputPostfix);
                _originalHoverPatch = FindPostfix(_tameableHover, hoverPostfix);
                if (_originalUpdatePatch == null || _originalHoverPatch == null)
                    throw new InvalidOperationException("ValheimCuisine milking patches are not installed.");
                // Unpatching by patch method removes just Cuisine's two postfixes from
                // Player.Update and Tameable.GetHoverText and leaves other patches on those
                // methods in place.
                harmony.Unpatch(_playerUpdate, inputPostfix);
                harmony.Unpatch(_tameableHover, hoverPostfix);
                // The replacement is registered under Cuisine's Harmony id with the same priority
                // and ordering, so it sits where Cuisine's postfix sat among other mods'
                // postfixes.
                new Harmony(_originalUpdatePatch.owner).Patch(_playerUpdate,
                    postfix: Replacement(nameof(OnPlayerUpdate), _originalUpdatePatch));
                new Harmony(_originalHoverPatch.owner).Patch(_tameableHover,
                    postfix: Replacement(nameof(OnHoverText), _originalHoverPatch));
                // The prefix goes on Cuisine's helper under this plugin's Harmony, so any other
                // Cuisine code path that calls MilkLox is also turned into a network request.
                harmony.Patch(helper, prefix: new HarmonyMethod(
                    typeof(FeedCuisineCompatibility), nameof(RouteMilk)));
                Ready = true;

                FeedLikeGrandmaPlugin.Log.LogInfo(
                    "ValheimCuisine " + info.Metadata.Version + ": compatible milking API found; " +
                    "persistent, owner-validated Lox milking enabled.");
            }
            catch (Exception ex)
            {
                // On failure Ready stays false while _installed is true, so Lox Orb capture and
                // restore throw instead of running without a working milking adapter.
                FeedLikeGrandmaPlugin.Log.LogError(
                    "ValheimCuisine " + info.Metadata.Version + " compatibility unavailable; " +
                    "Lox Orb transactions are blocked: " + ex);
                // Each removal only acts when the target method was resolved before the failure.
                // RestorePostfixes then puts back any Cuisine postfix that is no longer present.
                RemoveReplacement(harmony, _playerUpdate, nameof(OnPlayerUpdate));
                RemoveReplacement(harmony, _tameableHover, nameof(OnHoverText));
                RemoveReplacement(harmony, _milkHelper, nameof(RouteMilk));
                RestorePostfixes();
            }
        }

        /// <summary>
        /// Accepts only a static field whose type is exactly ConfigEntry&lt;T&gt; and whose value
        /// is non-null; any other shape throws, which aborts Initialize.
        /// </summary>
        private static ConfigEntry<T> ReadConfig<T>(Type type, string name)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field == null || !field.IsStatic || field.FieldType != typeof(ConfigEntry<T>))
                throw new MissingFieldException(type.FullName, name);
            return field.GetValue(null) as ConfigEntry<T> ?? throw new InvalidOperationException("ValheimCuisine config " + name + " is not initialized.");
        }

        // Require Cuisine's exact static void method with the given parameters.
        // A same-named future method must never be patched blindly.
        private static MethodInfo ReadMilkingMethod(Type type, string name,
            params Type[] parameters)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null || !method.IsStatic || method.ContainsGenericParameters || method.ReturnType != typeof(void))
                throw new MissingMethodException(type.FullName, name);
            // After DeclaredMethod's lookup, the parameter list is compared again one entry at a
            // time. The method is accepted only when the count and every parameter type match
            // exactly.
            ParameterInfo[] actual = method.GetParameters();
            if (actual.Length != parameters.Length)
                throw new MissingMethodException(type.FullName, name);
            for (int i = 0; i < actual.Length; i++)
                if (actual[i].ParameterType != parameters[i])
                    throw new MissingMethodException(type.FullName, name);
            return method;
        }

        /// <summary>
        /// Finds the postfix whose PatchMethod is exactly the given method, or returns null when
        /// the original has no patch info or no such postfix.
        /// </summary>
        private static Patch FindPostfix(MethodBase original, MethodInfo method)
        {
            Patches info = Harmony.GetPatchInfo(original);
            if (info != null)
                foreach (Patch patch in info.Postfixes)
                    if (patch.PatchMethod == method) return patch;
            return null;
        }

        /// <summary>
        /// Builds a HarmonyMethod for one of this class's handlers that copies the priority and
        /// before/after lists from Cuisine's patch, so postfix ordering stays the same.
        /// </summary>
        private static HarmonyMethod Replacement(string name, Patch patch)
        {
            return new HarmonyMethod(typeof(FeedCuisineCompatibility), name)
            {
                priority = patch.priority,
                before = patch.before,
                after = patch.after
            };
        }

        /// <summary>
        /// Does nothing when the original was never resolved. This lets failure cleanup and
        /// Shutdown call it regardless of how far Initialize got.
        /// </summary>
        private static void RemoveReplacement(Harmony harmony,
            MethodBase original, string name)
        {
            if (original != null)
                harmony.Unpatch(original, AccessTools.DeclaredMethod(
                    typeof(FeedCuisineCompatibility), name));
        }

        /// <summary>
        /// Each restore has its own try block, so a failure on the input patch still lets the hover
        /// patch be restored. The saved records are cleared afterwards, which makes a second call
        /// do nothing.
        /// </summary>
        private static void RestorePostfixes()
        {
            try { RestorePostfix(_playerUpdate, _originalUpdatePatch); }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogError(
                    "Could not restore Cuisine input patch: " + ex);
            }
            try { RestorePostfix(_tameableHover, _originalHoverPatch); }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogError(
                    "Could not restore Cuisine hover patch: " + ex);
            }
            _originalHoverPatch = null;
            _originalUpdatePatch = null;
        }

        /// <summary>
        /// Skips the restore when the postfix is still installed, for example when Initialize
        /// failed before unpatching. Otherwise it re-adds the postfix under its original owner with
        /// the original ordering.
        /// </summary>
        private static void RestorePostfix(MethodBase original, Patch patch)
        {
            if (original == null || patch == null || FindPostfix(original, patch.PatchMethod) != null)
                return;
            new Harmony(patch.owner).Patch(original, postfix: new HarmonyMethod(patch.PatchMethod)
            {
                priority = patch.priority, before = patch.before, after = patch.after
            });
        }

        internal static void Shutdown()
        {
            // Ready is cleared first so that any handler running during teardown returns at once.
            Ready = false;
            EndNetworkSession();
            if (_compatHarmony != null)
            {
                RemoveReplacement(_compatHarmony, _playerUpdate, nameof(OnPlayerUpdate));
                RemoveReplacement(_compatHarmony, _tameableHover, nameof(OnHoverText));
                RemoveReplacement(_compatHarmony, _milkHelper, nameof(RouteMilk));
            }
            RestorePostfixes();
            _installed = false;
            _cooldown = null;
            _amount = null;
            _breeding = null;
            _key = null;
            _compatHarmony = null;
            _lastInputTime = -1f;
        }

        /// <summary>
        /// Runs as a Player.Update postfix and only reacts for the local player. The press is
        /// recorded before the bucket check, so a press without a bucket still starts the 0.5
        /// second debounce.
        /// </summary>
        private static void OnPlayerUpdate(Player __instance)
        {
            if (!Ready || __instance != Player.m_localPlayer) return;
            if (_key == null || !IsMilkingKeyDown(_key.Value) ||
                Time.unscaledTime - _lastInputTime < 0.5f) return;
            _lastInputTime = Time.unscaledTime;
            if (!HasBucket(__instance)) return;

            // The hovered object may be a child collider, so the Tameable is found in its parents.
            // The Character must sit on the same object as the Tameable.
            GameObject hover = __instance.GetHoverObject();
            Tameable lox = hover == null ? null : hover.GetComponentInParent<Tameable>();
            Character character = lox == null ? null : lox.GetComponent<Character>();
            if (character != null && IsLox(character) && character.IsTamed() &&
                Vector3.Distance(__instance.transform.position, character.transform.position) <= 3f)
                RequestMilk(__instance, character);
        }

        /// <summary>
        /// Prefix on Cuisine's MilkLox, with the player and character read from its first two
        /// arguments. Returning false while Ready skips Cuisine's local milking, and returning true
        /// when not Ready lets it run unchanged.
        /// </summary>
        private static bool RouteMilk(Player __0, Character __1)
        {
            if (Ready && __0 == Player.m_localPlayer) RequestMilk(__0, __1);
            return !Ready;
        }

        /// <summary>
        /// A bucket is recognized by the name of the drop prefab of the item in the right hand.
        /// </summary>
        private static bool HasBucket(Player player)
        {
            return player.RightItem?.m_dropPrefab != null &&
                player.RightItem.m_dropPrefab.name == "VC_MilkinBucket";
        }

        /// <summary>
        /// Requires the main key's down event this frame and every modifier held. A shortcut whose
        /// main key is None never triggers.
        /// </summary>
        private static bool IsMilkingKeyDown(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None || !Input.GetKeyDown(key.MainKey)) return false;
            foreach (KeyCode modifier in key.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// Runs as a GetHoverText postfix and adds one status line for a tamed Lox while the local
        /// player holds a bucket. It reads the same ZDO record the owner writes.
        /// </summary>
        private static void OnHoverText(Tameable __instance, ref string __result)
        {
            if (!Ready || _key == null || Player.m_localPlayer == null || !HasBucket(Player.m_localPlayer)) return;
            Character character = __instance.GetComponent<Character>();
            if (character == null || !IsLox(character) || !character.IsTamed()) return;
            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view?.GetZDO();
            if (zdo == null) return;
            long until = ReadCooldownUntil(zdo);
            // The checks run in this order: missing breeding history, then a corrupt record
            // (reported as long.MaxValue), then an active cooldown, and finally the ready action.
            // Only the ready action shows the key, and it shows the main key alone without
            // modifiers.
            string action = RequireBreeding && !HasBreedingEligibility(zdo) ? "$lox_milking_hover_nobaby" :
                until == long.MaxValue ? "$flg_cuisine_milk_unavailable" :
                until > WorldNowTicks() ? "$lox_milking_hover_cooldown" : "$lox_milking_hover_action";
            __result += action == "$lox_milking_hover_action"
                ? "\n[<color=yellow><b>" + _key.Value.MainKey + "</b></color>] " + FeedLocalization.Text(action)
                : "\n<color=orange>" + FeedLocalization.Text(action) + "</color>";
        }

        /// <summary>
        /// Matches on the instance or prefab name prefix, so a spawned "Lox(Clone)" and the "Lox"
        /// prefab both pass.
        /// </summary>
        internal static bool IsLox(Character character)
        {
            return character.name.StartsWith("Lox", StringComparison.Ordinal);
        }
        /// <summary>
        /// Any one of these is enough: a recorded birth, an active pregnancy timer or the
        /// has-been-pregnant flag.
        /// </summary>
        internal static bool HasBreedingEligibility(ZDO zdo)
        {
            return zdo.GetInt("LoxBirthCount", 0) > 0 ||
                zdo.GetFloat("pregnant", 0f) > 0f ||
                zdo.GetBool("LoxHasBeenPregnant", false);
        }
        /// <summary>
        /// Returns world time as DateTime ticks (10,000,000 per second), or 0 when no ZNet exists.
        /// </summary>
        internal static long WorldNowTicks()
        {
            return ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks;
        }

        private static readonly CultureInfo Invariant =
            CultureInfo.InvariantCulture;
        /// <summary>
        /// Compared with the right-item hash stored in a player's ZDO, which lets the server check
        /// the bucket without a live Player instance.
        /// </summary>
        private static readonly int MilkBucketHash =
            StringExtensionMethods.GetStableHashCode("VC_MilkinBucket");
        private const string MilkHelloServerRpc = "FLG_CuisineHelloServer_v1";
        private const string MilkHelloClientRpc = "FLG_CuisineHelloClient_v1";
        private const string MilkRequestServerRpc = "FLG_CuisineMilkServer_v1";
        private const string MilkApplyOwnerRpc = "FLG_CuisineMilkOwner_v1";
        private const string MilkResultServerRpc = "FLG_CuisineResultServer_v1";
        private const string MilkResultClientRpc = "FLG_CuisineResultClient_v1";
        /// <summary>
        /// Real-time seconds after which a client stops resending, or after which the server stops
        /// polling for the owner's write.
        /// </summary>
        private const float MilkRequestTimeout = 30f;
        /// <summary>
        /// Caps the number of concurrent target locks and is also reused as the byte limit for
        /// incoming request, apply and result packages.
        /// </summary>
        private const int MaxMilkLocks = 512;

        /// <summary>
        /// An empty record parses as success with until 0, meaning the Lox can be milked now.
        /// Otherwise it needs exactly three '|' parts, version "1", an unsigned digits-only until
        /// and a receipt of at most 160 characters.
        /// </summary>
        private static bool TryParseRecord(string record, out long until, out string receipt)
        {
            until = 0L;
            receipt = string.Empty;
            if (record.Length == 0) return true;
            string[] parts = record.Split('|');
            if (parts.Length != 3 || parts[0] != "1" ||
                !long.TryParse(parts[1], NumberStyles.None, Invariant, out until) ||
                until < 0L || parts[2].Length > 160) return false;
            receipt = parts[2];
            return true;
        }

        /// <summary>
        /// A corrupt record becomes long.MaxValue, so every "until &gt; now" check treats the Lox
        /// as unavailable rather than ready.
        /// </summary>
        internal static long ReadCooldownUntil(ZDO zdo)
        {
            string record = zdo.GetString(StateKey, "");
            long until;
            string receipt;
            return TryParseRecord(record, out until, out receipt) ? until : long.MaxValue;
        }

        /// <summary>
        /// Returns the id of the request that last wrote the cooldown. The owner and server compare
        /// it with the current request id to detect a write that was already applied.
        /// </summary>
        internal static string ReadLastMilkRequest(ZDO zdo)
        {
            string record = zdo.GetString(StateKey, "");
            long until;
            string receipt;
            return TryParseRecord(record, out until, out receipt) ? receipt : string.Empty;
        }

        /// <summary>
        /// A '|' in the id would split the record into more than three parts and make it
        /// unreadable. For example, until 123 with id "abc" is stored as "1|123|abc".
        /// </summary>
        internal static void WriteMilkCooldown(ZDO zdo, long until, string requestId)
        {
            if (until < 0L || requestId.Length > 160 || requestId.IndexOf('|') >= 0)
                throw new ArgumentException("Invalid Cuisine cooldown record.");
            zdo.Set(StateKey, "1|" + until.ToString(Invariant) + "|" + requestId);
        }

        /// <summary>
        /// Throws unless this peer owns a valid Lox view whose record parses. Callers use the throw
        /// to refuse both milking and capture on a corrupt record.
        /// </summary>
        internal static void EnsureMilkState(Character character, ZNetView view)
        {
            if (!view.IsValid() || !view.IsOwner() || !IsLox(character))
                throw new InvalidOperationException("Milking state access requires the Lox owner.");
            long until;
            string request;
            if (!TryParseRecord(view.GetZDO().GetString(StateKey, ""), out until, out request))
                throw new InvalidOperationException("Corrupt Cuisine cooldown record; milking/capture refused.");
        }

        internal static bool IsValidState(string text)
        {
            long remaining;
            int births;
            bool bred;
            return TryParseState(text, out remaining, out births, out bred);
        }

        /// <summary>
        /// Orb state is "1|remainingTicks|births|bred", at most 80 characters, with remaining in
        /// 0..MaxCooldownTicks, births non-negative and bred "0" or "1". An empty string is valid
        /// and means no milking data; null is rejected.
        /// </summary>
        private static bool TryParseState(string text, out long remaining, out int births, out bool bred)
        {
            remaining = 0L; births = 0; bred = false;
            if (text == string.Empty) return true;
            if (text == null || text.Length > 80) return false;
            string[] parts = text.Split('|');
            if (parts.Length != 4 || parts[0] != "1" ||
                !long.TryParse(parts[1], NumberStyles.None, Invariant, out remaining) ||
                remaining < 0L || remaining > MaxCooldownTicks ||
                !int.TryParse(parts[2], NumberStyles.None, Invariant, out births) ||
                births < 0 || (parts[3] != "0" && parts[3] != "1")) return false;
            bred = parts[3] == "1";
            return true;
        }
        /// <summary>
        /// Returns empty for a non-Lox. When Cuisine is missing, it also returns empty for a Lox
        /// with no record. When Ready, the caller must own the Lox and its record must parse.
        /// </summary>
        internal static string CaptureState(Character character, ZNetView view)
        {
            if (!IsLox(character)) return string.Empty;
            if (_installed && !Ready)
                throw new InvalidOperationException("Unsupported Cuisine milking contract.");
            ZDO zdo = view.GetZDO();
            if (Ready)
            {
                EnsureMilkState(character, view);
            }
            else if (zdo.GetString(StateKey, "").Length == 0)
            {
                return string.Empty;
            }
            long until;
            string receipt;
            if (!TryParseRecord(zdo.GetString(StateKey, ""), out until, out receipt))
                throw new InvalidOperationException("Invalid Cuisine cooldown.");
            // Stores the time left rather than the absolute time, so it survives a change in world
            // time. For example, until = now + 5,000,000,000 gives 5,000,000,000 (500 s), and a
            // past until gives 0.
            long remaining = Math.Max(0L, Math.Min(MaxCooldownTicks, until - WorldNowTicks()));
            return "1|" + remaining.ToString(Invariant) + "|" +
                Math.Max(0, zdo.GetInt("LoxBirthCount", 0)).ToString(Invariant) + "|" +
                (zdo.GetBool("LoxHasBeenPregnant", false) || zdo.GetFloat("pregnant", 0f) > 0f ? "1" : "0");
        }

        /// <summary>
        /// Validates the string before looking at the creature. Data for a non-Lox is rejected, and
        /// an empty state is ignored only when Cuisine is not installed.
        /// </summary>
        internal static void RestoreState(string state, Character character, ZNetView view)
        {
            long cooldown;
            int births;
            bool bred;
            if (!TryParseState(state, out cooldown, out births, out bred))
                throw new InvalidOperationException("Invalid Cuisine Orb state.");
            if (!IsLox(character))
            {
                if (state.Length != 0) throw new InvalidOperationException("Cuisine state on a non-Lox payload.");
                return;
            }
            if (_installed && !Ready)
                throw new InvalidOperationException("Unsupported Cuisine milking contract.");
            if (state.Length == 0 && !Ready) return;
            if (!view.IsValid() || !view.IsOwner())
                throw new InvalidOperationException("Lox restore requires ownership.");
            ZDO zdo = view.GetZDO();
            // The cooldown is set again relative to the current world time; an empty state writes
            // until = now, which leaves the Lox ready at once. The receipt is cleared, and
            // overflow throws because the addition is checked.
            WriteMilkCooldown(zdo, checked(WorldNowTicks() + cooldown), string.Empty);
            if (state.Length != 0)
            {
                // Breeding data is written only from a non-empty state, so an empty restore leaves
                // the existing birth fields alone.
                zdo.Set("LoxBirthCount", births);
                zdo.Set("LoxHasBeenPregnant", bred);
            }
        }

        internal static void ShowMessage(Player player, string token)
        {
            FeedLocalization.Message(player, token);
        }

        /// <summary>
        /// Hands out the amount in stacks no larger than the prefab's max stack size, with a
        /// minimum of 1. For example, 20 milk with a max stack of 10 becomes two stacks of 10. A
        /// stack that does not fit in the inventory is dropped in front of the player.
        /// </summary>
        internal static void GrantMilk(Player player, int amount, Vector3 position)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab("VC_LoxMilk");
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (item == null) throw new InvalidOperationException("ValheimCuisine milk prefab is unavailable.");
            bool dropped = false;
            for (int remaining = amount; remaining > 0;)
            {
                int stack = Math.Min(remaining, Math.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                ItemDrop.ItemData reward = item.m_itemData.Clone();
                reward.m_dropPrefab = prefab;
                reward.m_worldLevel = (byte)Game.m_worldLevel;
                reward.m_stack = stack;
                if (!player.GetInventory().AddItem(reward) && reward.m_stack > 0)
                {
                    ItemDrop.DropItem(reward, reward.m_stack,
                        player.transform.position + player.transform.forward * 0.5f + Vector3.up * 0.5f,
                        player.transform.rotation);
                    dropped = true;
                }
                remaining -= stack;
            }
            // The full-inventory notice comes before the success message, and the effects play at
            // the Lox position sent by the server.
            if (dropped) ShowMessage(player, "$lox_milking_inventory_full");
            ShowMessage(player, "$lox_milking_success");
            if (ZNetScene.instance == null) return;
            GameObject sound = ZNetScene.instance.GetPrefab("VC_sfx_LoxMilking");
            GameObject effect = ZNetScene.instance.GetPrefab("vfx_lootspawn");
            if (sound != null) UnityEngine.Object.Instantiate(sound, position, Quaternion.identity);
            if (effect != null) UnityEngine.Object.Instantiate(effect, position + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Server-side record for one sending peer: the client nonce, the cookie issued to it, its
        /// player, and the last request kept for replays.
        /// </summary>
        private sealed class MilkPeerSession
        {
            internal string Nonce = string.Empty;
            internal string Cookie = string.Empty;
            internal ZDOID PlayerId;
            internal long LastSequence;
            internal MilkServerRequest LastRequest;
        }

        /// <summary>
        /// The single in-flight request on the client. Rpc ties it to the routed RPC instance that
        /// was current when the request was created.
        /// </summary>
        private sealed class MilkClientRequest
        {
            internal string Id = string.Empty;
            internal ZDOID PlayerId;
            internal ZDOID TargetId;
            internal long Sequence;
            internal float Started;
            internal ZRoutedRpc Rpc;
        }

        /// <summary>
        /// Server-side request that doubles as the per-target lock. Until stays 0 unless the
        /// request reaches the owner, and ExpectedPrevious/ExpectedUntil hold the record the owner
        /// must still find before writing.
        /// </summary>
        private sealed class MilkServerRequest
        {
            internal string Id = string.Empty;
            internal ZDOID PlayerId;
            internal ZDOID TargetId;
            internal long Sequence;
            internal long Sender;
            internal string Cookie = string.Empty;
            internal long Owner;
            internal long Until;
            internal long ExpectedUntil;
            internal string ExpectedPrevious = string.Empty;
            internal int Amount;
            internal Vector3 Position;
            internal bool Complete;
            internal bool Success;
            internal string Reason = string.Empty;
            internal ZRoutedRpc Rpc;
        }

        /// <summary>
        /// Sessions keyed by the sender's peer id, capped at 256 entries in
        /// ReceiveMilkHelloOnServer.
        /// </summary>
        private static readonly Dictionary<long, MilkPeerSession> MilkSessions =
            new Dictionary<long, MilkPeerSession>();
        /// <summary>
        /// At most one unfinished request per Lox ZDO; a newer request for the same target is
        /// refused as busy.
        /// </summary>
        private static readonly Dictionary<ZDOID, MilkServerRequest> MilkLocks =
            new Dictionary<ZDOID, MilkServerRequest>();
        /// <summary>
        /// The routed RPC instance the handlers were registered on. When it changes, the old
        /// session state belongs to a previous connection and is discarded.
        /// </summary>
        private static ZRoutedRpc _milkRpcInstance;
        private static string _milkClientNonce = string.Empty;
        private static string _milkCookie = string.Empty;
        private static long _milkSequence;
        private static MilkClientRequest _pendingMilk;

        /// <summary>
        /// Runs again on every request, but only does work when ZRoutedRpc.instance is new. It then
        /// resets the session state and creates a fresh client nonce.
        /// </summary>
        internal static void RegisterNetworkRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || _milkRpcInstance == rpc) return;
            EndNetworkSession();
            RegisterMilkRpc(rpc, MilkHelloServerRpc, ReceiveMilkHelloOnServer);
            RegisterMilkRpc(rpc, MilkHelloClientRpc, ReceiveMilkHelloOnClient);
            RegisterMilkRpc(rpc, MilkRequestServerRpc, ReceiveMilkRequestOnServer);
            RegisterMilkRpc(rpc, MilkApplyOwnerRpc, ReceiveMilkApplyOnOwner);
            RegisterMilkRpc(rpc, MilkResultServerRpc, ReceiveMilkResultOnServer);
            RegisterMilkRpc(rpc, MilkResultClientRpc, ReceiveMilkResultOnClient);
            _milkRpcInstance = rpc;
            _milkClientNonce = Guid.NewGuid().ToString("N");
        }

        private static void RegisterMilkRpc(ZRoutedRpc rpc, string name,
            Action<long, ZPackage> handler)
        {
            // A handler is registered only if no handler with that name's stable hash is already
            // present, so registering twice on the same instance is avoided.
            if (!GameAccess.RpcHandlers(rpc).Contains(StringExtensionMethods.GetStableHashCode(name)))
                rpc.Register(name, handler);
        }

        internal static void EndNetworkSession()
        {
            _pendingMilk = null;
            _milkCookie = string.Empty;
            _milkClientNonce = string.Empty;
            _milkSequence = 0L;
            MilkSessions.Clear();
            MilkLocks.Clear();
            _milkRpcInstance = null;
        }

        /// <summary>
        /// Client entry point used by both the key handler and the MilkLox prefix. Only one request
        /// may be in flight, and invalid targets or a missing bucket return silently.
        /// </summary>
        internal static void RequestMilk(Player player, Character lox)
        {
            if (player == null || player != Player.m_localPlayer) return;
            RegisterNetworkRpcs();
            if (!Ready || _milkRpcInstance == null || GameAccess.GetServerPeerID(_milkRpcInstance) == 0L)
            {
                ShowMessage(player, "$flg_cuisine_milk_unavailable");
                return;
            }
            if (_pendingMilk != null) { ShowMessage(player, "$flg_cuisine_milk_busy"); return; }
            ItemDrop.ItemData right = player.RightItem;
            if (lox == null || !IsLox(lox) || !lox.IsTamed() || lox.IsDead() || player.IsDead() ||
                right?.m_dropPrefab == null || right.m_dropPrefab.name != "VC_MilkinBucket") return;
            if (Vector3.Distance(player.transform.position, lox.transform.position) > 3f)
            {
                ShowMessage(player, "$flg_cuisine_milk_too_far");
                return;
            }

            // A random id and an increasing sequence number identify this attempt, so the server
            // can match retries to it and ignore older ones.
            MilkClientRequest request = new MilkClientRequest
            {
                Id = Guid.NewGuid().ToString("N"), PlayerId = player.GetZDOID(),
                TargetId = lox.GetZDOID(), Sequence = ++_milkSequence,
                Started = Time.realtimeSinceStartup, Rpc = _milkRpcInstance
            };
            _pendingMilk = request;
            SendMilkClientRequest(request);
            FeedLikeGrandmaPlugin.Instance.StartCoroutine(RetryMilkRequest(request));
        }

        /// <summary>
        /// Resends once per real-time second while the same request is pending on the same RPC
        /// instance. Resending is harmless because the server answers a repeat of its last sequence
        /// and id from the stored request.
        /// </summary>
        private static IEnumerator RetryMilkRequest(MilkClientRequest request)
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1f);
            while (_pendingMilk == request && _milkRpcInstance == request.Rpc)
            {
                yield return wait;
                if (_pendingMilk != request) yield break;
                Player player = Player.m_localPlayer;
                // A different or missing local player means the character changed, so the request
                // is dropped without a message.
                if (player == null || !player.GetZDOID().Equals(request.PlayerId))
                {
                    _pendingMilk = null;
                    yield break;
                }
                if (Time.realtimeSinceStartup - request.Started >= MilkRequestTimeout)
                {
                    _pendingMilk = null;
                    ShowMessage(player, "$flg_cuisine_milk_unavailable");
                    yield break;
                }
                SendMilkClientRequest(request);
            }
        }

        /// <summary>
        /// Without a cookie only the hello (player id and nonce) is sent, and the hello reply then
        /// triggers the real send. The field order of the full request must match the reads in
        /// ReceiveMilkRequestOnServer.
        /// </summary>
        private static void SendMilkClientRequest(MilkClientRequest request)
        {
            if (request.Rpc != _milkRpcInstance) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(request.PlayerId);
            pkg.Write(_milkClientNonce);
            if (_milkCookie.Length == 0)
            {
                request.Rpc.InvokeRoutedRPC(GameAccess.GetServerPeerID(request.Rpc),
                    MilkHelloServerRpc, pkg);
            }
            else
            {
                pkg.Write(_milkCookie);
                pkg.Write(request.Sequence);
                pkg.Write(request.Id);
                pkg.Write(request.TargetId);
                request.Rpc.InvokeRoutedRPC(GameAccess.GetServerPeerID(request.Rpc),
                    MilkRequestServerRpc, pkg);
            }
        }

        /// <summary>
        /// Checks the claimed player against the sender and gives out a cookie. A repeated hello
        /// with the same player and nonce gets the existing cookie back, so retries do not reset
        /// the session.
        /// </summary>
        private static void ReceiveMilkHelloOnServer(long sender, ZPackage pkg)
        {
            if (!IsMilkServer() || !Ready || pkg.Size() > 256) return;
            try
            {
                ZDOID playerId = pkg.ReadZDOID();
                string nonce = pkg.ReadString();
                if (!IsMilkGuid(nonce) || !AuthenticateMilkPlayer(sender, playerId)) return;
                MilkPeerSession session;
                if (!MilkSessions.TryGetValue(sender, out session) ||
                    !session.PlayerId.Equals(playerId) || session.Nonce != nonce)
                {
                    // When 256 sessions exist, entries whose peer no longer controls its player
                    // are pruned first. A new sender is turned away if the table is still full.
                    if (MilkSessions.Count >= 256)
                    {
                        List<long> stale = new List<long>();
                        foreach (KeyValuePair<long, MilkPeerSession> entry in MilkSessions)
                            if (!AuthenticateMilkPlayer(entry.Key, entry.Value.PlayerId))
                                stale.Add(entry.Key);
                        foreach (long key in stale) MilkSessions.Remove(key);
                        if (MilkSessions.Count >= 256 && !MilkSessions.ContainsKey(sender)) return;
                    }
                    // A new session starts with LastSequence 0, so the client's first sequence of
                    // 1 or more counts as new.
                    session = new MilkPeerSession
                    {
                        Nonce = nonce, PlayerId = playerId, Cookie = Guid.NewGuid().ToString("N")
                    };
                    MilkSessions[sender] = session;
                }
                ZPackage reply = new ZPackage();
                reply.Write(nonce);
                reply.Write(session.Cookie);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, MilkHelloClientRpc, reply);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Accepted only from the server, only while a request is pending and only for this
        /// client's nonce. Once a cookie is stored, a different one is ignored.
        /// </summary>
        private static void ReceiveMilkHelloOnClient(long sender, ZPackage pkg)
        {
            if (!IsMilkServerMessage(sender) || pkg.Size() > 256 || _pendingMilk == null) return;
            try
            {
                string nonce = pkg.ReadString();
                string cookie = pkg.ReadString();
                if (nonce != _milkClientNonce || !IsMilkGuid(cookie)) return;
                if (_milkCookie.Length != 0 && _milkCookie != cookie) return;
                _milkCookie = cookie;
                SendMilkClientRequest(_pendingMilk);
            }
            catch (Exception) { }
        }

        private static void ReceiveMilkRequestOnServer(long sender, ZPackage pkg)
        {
            // Packages over 512 bytes are dropped. Every read field must match the session created
            // by the hello.
            if (!IsMilkServer() || !Ready || pkg.Size() > MaxMilkLocks) return;
            try
            {
                ZDOID playerId = pkg.ReadZDOID();
                string nonce = pkg.ReadString();
                string cookie = pkg.ReadString();
                long sequence = pkg.ReadLong();
                string id = pkg.ReadString();
                ZDOID targetId = pkg.ReadZDOID();
                MilkPeerSession session;
                if (!AuthenticateMilkPlayer(sender, playerId) ||
                    !MilkSessions.TryGetValue(sender, out session) ||
                    session.Nonce != nonce || session.Cookie != cookie ||
                    !session.PlayerId.Equals(playerId) || sequence <= 0L ||
                    !IsMilkGuid(id) || targetId.IsNone()) return;
                // Only the exact last request (same sequence, id and target) is answered again,
                // after a fresh check of the owner's write; older sequences are ignored. A result
                // is sent again only once the request is complete.
                if (sequence <= session.LastSequence)
                {
                    MilkServerRequest replay = session.LastRequest;
                    if (replay == null || replay.Sequence != sequence ||
                        replay.Id != id || !replay.TargetId.Equals(targetId)) return;
                    TryObserveMilkWrite(replay);
                    if (replay.Complete) SendMilkResult(replay);
                    return;
                }
                MilkServerRequest request = new MilkServerRequest
                {
                    Id = id, PlayerId = playerId, TargetId = targetId,
                    Sequence = sequence, Sender = sender, Cookie = cookie,
                    Rpc = ZRoutedRpc.instance
                };
                // The request is recorded as the session's last before any check, so a retry of a
                // refused request gets the same refusal sent again.
                session.LastSequence = sequence;
                session.LastRequest = request;
                if (IsMilkBusyOnServer(targetId) || TamingOrbSystem.IsCuisineCaptureBlocked(targetId) ||
                    MilkLocks.Count >= MaxMilkLocks)
                { CompleteMilkRequest(request, false, "$flg_cuisine_milk_busy"); return; }

                ZDO target;
                string reason;
                if (!TryValidateMilkRequestOnServer(playerId, targetId, out target, out reason))
                { CompleteMilkRequest(request, false, reason); return; }
                ZDO live = target;
                long currentUntil = ReadCooldownUntil(live);
                // A corrupt record reads as long.MaxValue and is reported as unavailable rather
                // than as a normal cooldown.
                if (currentUntil > WorldNowTicks())
                {
                    CompleteMilkRequest(request, false,
                        currentUntil == long.MaxValue ? "$flg_cuisine_milk_unavailable" : "$flg_cuisine_milk_cooldown");
                    return;
                }
                if (RequireBreeding && !HasBreedingEligibility(live))
                { CompleteMilkRequest(request, false, "$flg_cuisine_milk_breeding"); return; }
                // Only the peer that owns the ZDO may write to it, so a request without an owner
                // cannot be applied.
                request.Owner = live.GetOwner();
                if (request.Owner == 0L) { CompleteMilkRequest(request, false, "$flg_cuisine_milk_unavailable"); return; }
                // Cooldown seconds become ticks. For example, 1800 s gives now + 18,000,000,000.
                request.Until = checked(WorldNowTicks() +
                    (long)(Math.Max(60f, Math.Min(7200f, CooldownSeconds)) * 10000000f));
                request.Amount = Math.Max(1, Math.Min(20, MilkAmount));
                request.Position = live.GetPosition();
                // The record the server sees now is sent along, so the owner writes only if its
                // copy is unchanged (a compare-and-set on the record).
                request.ExpectedPrevious = ReadLastMilkRequest(live);
                request.ExpectedUntil = ReadCooldownUntil(live);
                MilkLocks[targetId] = request;
                ZPackage apply = new ZPackage();
                // This field order must match the reads in ReceiveMilkApplyOnOwner.
                apply.Write(id); apply.Write(playerId); apply.Write(targetId);
                apply.Write(request.Until); apply.Write(request.ExpectedPrevious);
                apply.Write(request.ExpectedUntil); apply.Write(RequireBreeding);
                ZRoutedRpc.instance.InvokeRoutedRPC(request.Owner, MilkApplyOwnerRpc, apply);
                FeedLikeGrandmaPlugin.Instance.StartCoroutine(ObserveMilkWrite(request));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Other code uses this to ask whether a Lox has unfinished milking. It first checks for a
        /// completed write so that a lock whose write has already synced is released.
        /// </summary>
        internal static bool IsMilkBusyOnServer(ZDOID target)
        {
            MilkServerRequest request;
            if (!IsMilkServer() || !MilkLocks.TryGetValue(target, out request)) return false;
            TryObserveMilkWrite(request);
            return !request.Complete;
        }

        private static IEnumerator ObserveMilkWrite(MilkServerRequest request)
        {
            float started = Time.realtimeSinceStartup;
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.25f);
            // Observation stops after 30 seconds or when the connection changes. After a timeout
            // the request fails if the animal's owner has changed; otherwise the lock stays until
            // a later check sees the write or a failure reply completes it.
            while (!request.Complete && _milkRpcInstance == request.Rpc &&
                   Time.realtimeSinceStartup - started < MilkRequestTimeout)
            {
                TryObserveMilkWrite(request);
                if (!request.Complete) yield return wait;
            }
            // A last observation after the loop covers a write that arrived right at the timeout.
            if (request.Complete || _milkRpcInstance != request.Rpc || TryObserveMilkWrite(request)) yield break;
            ZDO live = ZDOMan.instance?.GetZDO(request.TargetId);
            if (live == null || live.GetOwner() != request.Owner)
                CompleteMilkRequest(request, false, "$flg_cuisine_milk_unavailable");
        }

        /// <summary>
        /// Runs on the peer that owns the Lox. It repeats the server's checks against the live
        /// instance before writing anything.
        /// </summary>
        private static void ReceiveMilkApplyOnOwner(long sender, ZPackage pkg)
        {
            if (!IsMilkServerMessage(sender) || !Ready || pkg.Size() > MaxMilkLocks) return;
            string id = string.Empty; ZDOID target = ZDOID.None;
            try
            {
                id = pkg.ReadString(); ZDOID playerId = pkg.ReadZDOID();
                target = pkg.ReadZDOID(); long until = pkg.ReadLong();
                string expectedPrevious = pkg.ReadString(); long expectedUntil = pkg.ReadLong();
                bool requireBreeding = pkg.ReadBool();
                if (!IsMilkGuid(id) || expectedPrevious.Length > 160) return;
                Character lox; ZNetView view; string reason;
                if (!TryValidateOwnedMilkTarget(playerId, target, out lox, out view, out reason))
                { SendMilkOwnerResult(id, target, false, reason); return; }
                ZDO live = view.GetZDO();
                // The receipt already equals this id, so the write was applied earlier. The owner
                // reports success again only if the stored until also matches, which makes
                // repeated apply messages harmless.
                if (ReadLastMilkRequest(live) == id)
                { SendMilkOwnerResult(id, target, ReadCooldownUntil(live) == until, "$flg_cuisine_milk_unavailable"); return; }
                EnsureMilkState(lox, view);
                long now = WorldNowTicks();
                if (ReadCooldownUntil(live) > now)
                { SendMilkOwnerResult(id, target, false, "$flg_cuisine_milk_cooldown"); return; }
                // The write goes ahead only if the record still matches what the server saw and
                // until lies between now and 7201 seconds ahead, one second more than the largest
                // cooldown.
                if (ReadLastMilkRequest(live) != expectedPrevious || ReadCooldownUntil(live) != expectedUntil ||
                    until <= now || until - now > 72010000000L)
                { SendMilkOwnerResult(id, target, false, "$flg_cuisine_milk_unavailable"); return; }
                if (requireBreeding && !HasBreedingEligibility(live))
                { SendMilkOwnerResult(id, target, false, "$flg_cuisine_milk_breeding"); return; }
                WriteMilkCooldown(live, until, id);
                // Pushes the changed ZDO at once, so the server's polling can see the receipt
                // sooner.
                ZDOMan.instance.ForceSendZDO(target);
                SendMilkOwnerResult(id, target, true, string.Empty);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Server-side checks that use only ZDO data, because the server may have no live
        /// instances. Missing health counts as alive, and the server allows 4 m where the client
        /// and owner use 3 m.
        /// </summary>
        private static bool TryValidateMilkRequestOnServer(ZDOID playerId, ZDOID targetId,
            out ZDO target, out string reason)
        {
            reason = "$flg_cuisine_milk_unavailable"; target = ZDOMan.instance?.GetZDO(targetId);
            ZDO player = ZDOMan.instance?.GetZDO(playerId);
            if (target == null || player == null ||
                player.GetInt(ZDOVars.s_rightItem, 0) != MilkBucketHash ||
                !target.GetBool(ZDOVars.s_tamed, false) ||
                target.GetFloat(ZDOVars.s_health, 1f) <= 0f ||
                player.GetFloat(ZDOVars.s_health, 1f) <= 0f) return false;
            // The Lox name test runs on the target's prefab, since there may be no spawned
            // Character to inspect.
            GameObject prefab = ZNetScene.instance?.GetPrefab(target.GetPrefab());
            Character lox = prefab == null ? null : prefab.GetComponent<Character>();
            if (lox == null || !IsLox(lox)) return false;
            if (Vector3.Distance(player.GetPosition(), target.GetPosition()) > 4f)
            { reason = "$flg_cuisine_milk_too_far"; return false; }
            return true;
        }

        /// <summary>
        /// Owner-side checks against the live instance. Player distance comes from the player's
        /// instance when it is loaded and from its ZDO position otherwise.
        /// </summary>
        private static bool TryValidateOwnedMilkTarget(ZDOID playerId, ZDOID targetId,
            out Character lox, out ZNetView view, out string reason)
        {
            lox = null; view = null; reason = "$flg_cuisine_milk_unavailable";
            GameObject instance = ZNetScene.instance?.FindInstance(targetId);
            if (instance == null) return false;
            lox = instance.GetComponent<Character>();
            view = instance.GetComponent<ZNetView>();
            ZDO player = ZDOMan.instance?.GetZDO(playerId);
            if (lox == null || view == null || !view.IsValid() || !view.IsOwner() ||
                !IsLox(lox) || !lox.IsTamed() || lox.IsDead() || player == null ||
                player.GetInt(ZDOVars.s_rightItem, 0) != MilkBucketHash) return false;
            Player localPlayer = ZNetScene.instance?.FindInstance(playerId)?.GetComponent<Player>();
            if (localPlayer != null && localPlayer.IsDead()) return false;
            if (Vector3.Distance(localPlayer != null ? localPlayer.transform.position : player.GetPosition(),
                lox.transform.position) > 3f)
            { reason = "$flg_cuisine_milk_too_far"; return false; }
            return true;
        }

        private static void SendMilkOwnerResult(string id, ZDOID target, bool success, string reason)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(id); pkg.Write(target); pkg.Write(success); pkg.Write(reason);
            ZRoutedRpc.instance.InvokeRoutedRPC(
                GameAccess.GetServerPeerID(ZRoutedRpc.instance), MilkResultServerRpc, pkg);
        }

        /// <summary>
        /// Accepted only from the owner the lock was sent to, and only for the current id. A
        /// success flag is never trusted here; success is taken only from the observed ZDO write.
        /// </summary>
        private static void ReceiveMilkResultOnServer(long sender, ZPackage pkg)
        {
            if (!IsMilkServer() || pkg.Size() > MaxMilkLocks) return;
            try
            {
                string id = pkg.ReadString(); ZDOID target = pkg.ReadZDOID();
                bool success = pkg.ReadBool(); string reason = pkg.ReadString();
                MilkServerRequest active;
                if (!MilkLocks.TryGetValue(target, out active) || active.Id != id || active.Owner != sender)
                    return;
                if (TryObserveMilkWrite(active)) return;
                ZDO live = ZDOMan.instance?.GetZDO(target);
                // A failure is accepted only while the sender still owns the ZDO and the receipt
                // does not already carry this id. Unknown reasons are replaced with the
                // unavailable token.
                if (!success && live != null && live.GetOwner() == sender && ReadLastMilkRequest(live) != id)
                    CompleteMilkRequest(active, false,
                        IsMilkFailureToken(reason) ? reason : "$flg_cuisine_milk_unavailable");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Success means the server's copy of the ZDO carries this request's id and until. Requests
        /// refused before reaching the owner have Until 0 and can never be marked successful here.
        /// </summary>
        private static bool TryObserveMilkWrite(MilkServerRequest request)
        {
            if (request.Complete) return request.Success;
            ZDO live = ZDOMan.instance?.GetZDO(request.TargetId);
            if (request.Until <= 0L || live == null ||
                ReadLastMilkRequest(live) != request.Id ||
                ReadCooldownUntil(live) != request.Until) return false;
            CompleteMilkRequest(request, true, string.Empty);
            return true;
        }

        /// <summary>
        /// Runs once per request. The lock is removed only if it still points to this same request
        /// object, so a newer lock on the target is kept.
        /// </summary>
        private static void CompleteMilkRequest(MilkServerRequest request, bool success, string reason)
        {
            if (request.Complete) return;
            request.Complete = true; request.Success = success; request.Reason = reason;
            MilkServerRequest active;
            if (MilkLocks.TryGetValue(request.TargetId, out active) && active == request)
                MilkLocks.Remove(request.TargetId);
            SendMilkResult(request);
        }

        /// <summary>
        /// The result goes out only if the sender still controls the player and the session still
        /// holds the cookie the request arrived with. The field order must match
        /// ReceiveMilkResultOnClient.
        /// </summary>
        private static void SendMilkResult(MilkServerRequest request)
        {
            MilkPeerSession session;
            if (!AuthenticateMilkPlayer(request.Sender, request.PlayerId) ||
                !MilkSessions.TryGetValue(request.Sender, out session) ||
                session.Cookie != request.Cookie) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(request.Cookie); pkg.Write(request.Sequence); pkg.Write(request.Id);
            pkg.Write(request.Success); pkg.Write(request.Amount);
            pkg.Write(request.Position); pkg.Write(request.Reason);
            ZRoutedRpc.instance.InvokeRoutedRPC(request.Sender, MilkResultClientRpc, pkg);
        }

        /// <summary>
        /// Accepted only from the server and only for the pending request's cookie, sequence and
        /// id. Pending is cleared before the player check, so a changed player also ends the
        /// request.
        /// </summary>
        private static void ReceiveMilkResultOnClient(long sender, ZPackage pkg)
        {
            if (!IsMilkServerMessage(sender) || pkg.Size() > MaxMilkLocks ||
                _pendingMilk == null) return;
            try
            {
                string cookie = pkg.ReadString(); long sequence = pkg.ReadLong();
                string id = pkg.ReadString(); bool success = pkg.ReadBool();
                int amount = pkg.ReadInt(); Vector3 position = pkg.ReadVector3();
                string reason = pkg.ReadString();
                MilkClientRequest request = _pendingMilk;
                if (cookie != _milkCookie || sequence != request.Sequence || id != request.Id) return;
                _pendingMilk = null;
                Player player = Player.m_localPlayer;
                if (player == null || !player.GetZDOID().Equals(request.PlayerId)) return;
                // Milk is granted only for an amount within 1..20 while the player is alive. Any
                // other result shows a known failure token, or the unavailable token in its place.
                if (success && amount >= 1 && amount <= 20 && !player.IsDead())
                    GrantMilk(player, amount, position);
                else
                    ShowMessage(player, IsMilkFailureToken(reason) ? reason : "$flg_cuisine_milk_unavailable");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// On the server, the host's own peer is checked against the local player. A remote peer
        /// must have the player as its character and must own that player's ZDO.
        /// </summary>
        private static bool AuthenticateMilkPlayer(long sender, ZDOID playerId)
        {
            if (!IsMilkServer() || sender == 0L || playerId.IsNone()) return false;
            if (sender == GameAccess.PeerId(ZRoutedRpc.instance))
                return Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID().Equals(playerId);
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO player = ZDOMan.instance?.GetZDO(playerId);
            return peer != null && peer.m_characterID.Equals(playerId) && player != null && player.GetOwner() == sender;
        }
        private static bool IsMilkServer()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null;
        }
        /// <summary>
        /// A message counts as coming from the server only when the sender is non-zero and equals
        /// the server peer id.
        /// </summary>
        private static bool IsMilkServerMessage(long sender)
        {
            return ZRoutedRpc.instance != null && sender != 0L &&
                sender == GameAccess.GetServerPeerID(ZRoutedRpc.instance);
        }
        /// <summary>
        /// Format "N" means exactly 32 hex digits without hyphens, the same format
        /// Guid.ToString("N") produces for ids, nonces and cookies.
        /// </summary>
        private static bool IsMilkGuid(string value)
        {
            Guid parsed;
            return Guid.TryParseExact(value, "N", out parsed);
        }
        /// <summary>
        /// Only these tokens are shown to players. Any other reason text from the network is
        /// replaced by the unavailable token.
        /// </summary>
        private static bool IsMilkFailureToken(string token)
        {
            return token == "$flg_cuisine_milk_busy" || token == "$flg_cuisine_milk_unavailable" ||
                token == "$flg_cuisine_milk_cooldown" || token == "$flg_cuisine_milk_breeding" ||
                token == "$flg_cuisine_milk_too_far";
        }
    }
}
