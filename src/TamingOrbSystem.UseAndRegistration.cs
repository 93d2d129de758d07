/*
 * Implements the taming orb item: it clones an existing item into a persistent prefab, registers
 * it and its recipe with ObjectDB and ZNetScene, and turns item use into capturing a tamed
 * creature or releasing a stored one. Both use entry points check in the same order: pending
 * recovery, then the enabled flag, then whether a payload key is present (release) or absent
 * (capture). Capture and release each validate, play a local effect and hand off to the network
 * begin methods with ActionDelay. The payload is serialized into item custom data and drives the
 * tooltip and hover text. Cached state (_prefab, _prefabContainer, _icon, _tamingOrbSharedData) is
 * shared across calls, and Shutdown clears the shared-data tracking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// True only when the item exists, orbId is non-empty and the stored identity matches orbId
        /// exactly with a case-sensitive ordinal compare. A missing identity key yields false.
        /// </summary>
        private static bool HasOrbItemIdentity(ItemDrop.ItemData item, string orbId)
        {
            return item != null && !string.IsNullOrEmpty(orbId) && item.m_customData.TryGetValue(OrbIdentityKey, out string value) && value.Equals(orbId, StringComparison.Ordinal);
        }

        internal static void RegisterNetworkRpcs()
        {
            RegisterOrbNetworkRpcsCore();
        }

        /// <summary>
        /// Transactions are shut down before the icon pipeline. Afterwards the shared-data set is
        /// emptied and the cached taming-orb shared data reference is dropped.
        /// </summary>
        internal static void Shutdown()
        {
            ShutdownOrbTransactions();
            ShutdownIconPipeline();
            NonTamingOrbSharedData.Clear();
            _tamingOrbSharedData = null;
        }

        internal static void OnGameDataChanged()
        {
            ResetIconFailures();
        }

        /// <summary>
        /// Falls back to ObjectDB.instance when no database is passed, and does nothing if neither
        /// exists. The prefab is registered before the enabled check, so existing orbs still
        /// resolve while crafting is disabled.
        /// </summary>
        internal static void RegisterPrefabsAndRecipes(ObjectDB objectDb = null)
        {
            if (objectDb == null)
            {
                objectDb = ObjectDB.instance;
            }

            if (objectDb == null)
            {
                return;
            }

            // The stale recipe is removed before any early return, so disabling the orb through a
            // blank recipe setting leaves no craftable recipe behind.
            objectDb.m_recipes.RemoveAll(recipe => recipe != null && recipe.name == RecipeName);
            GameObject prefab = RegisterPersistentPrefabCore(objectDb);
            if (prefab == null)
            {
                return;
            }

            if (!IsEnabled())
            {
                return;
            }

            RegisterRecipe(objectDb, prefab);
        }

        /// <summary>
        /// Registers only the prefab and leaves recipes untouched. It uses the same
        /// ObjectDB.instance fallback and silently does nothing without a database.
        /// </summary>
        internal static void RegisterPersistentPrefab(ObjectDB objectDb = null)
        {
            if (objectDb == null)
            {
                objectDb = ObjectDB.instance;
            }

            if (objectDb != null)
            {
                RegisterPersistentPrefabCore(objectDb);
            }
        }

        /// <summary>
        /// Returns null when the prefab cannot be built yet. ZNetScene registration is skipped when
        /// no scene exists, so a later call is needed to add it there.
        /// </summary>
        private static GameObject RegisterPersistentPrefabCore(ObjectDB objectDb)
        {
            GameObject prefab = EnsurePrefab(objectDb);
            if (prefab == null)
            {
                return null;
            }

            RegisterWithObjectDb(objectDb, prefab);
            if (ZNetScene.instance != null)
            {
                RegisterWithZNetScene(ZNetScene.instance, prefab);
            }

            return prefab;
        }

        /// <summary>
        /// The return value means "handled". It is false only when the item is not an orb, so any
        /// orb use on a tameable is consumed even when nothing happens.
        /// </summary>
        internal static bool TryHandleTameableUseItem(Tameable tameable, Humanoid user, ItemDrop.ItemData item)
        {
            if (!IsTamingOrb(item))
            {
                return false;
            }

            // Non-player users are swallowed without a message.
            if (!(user is Player player))
            {
                return true;
            }

            // The pending check runs before the enabled check, so an orb stuck mid-transaction can
            // still be recovered after the feature is disabled.
            if (TryHandlePendingOrb(player, item))
            {
                return true;
            }

            if (!IsEnabled())
            {
                FeedLocalization.Message(player, "$flg_taming_orb_disabled");
                return true;
            }

            // Only the key's presence is tested here. A corrupt payload still routes to
            // TryRelease, which reports the data as invalid instead of attempting a capture.
            if (item.m_customData.ContainsKey(PayloadKey))
            {
                TryRelease(player, item);
                return true;
            }

            // Searches parents because the Tameable can sit on a child of the Character's object.
            Character character = tameable.GetComponentInParent<Character>();
            if (character == null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_cannot_capture");
                return true;
            }

            TryCapture(player, character, item);
            return true;
        }

        /// <summary>
        /// Same order as the tameable path, but the target comes from the player's hover object,
        /// and a null player is treated as not handled.
        /// </summary>
        internal static bool TryHandlePlayerUseItem(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !IsTamingOrb(item))
            {
                return false;
            }

            if (TryHandlePendingOrb(player, item))
            {
                return true;
            }

            if (!IsEnabled())
            {
                FeedLocalization.Message(player, "$flg_taming_orb_disabled");
                return true;
            }

            if (item.m_customData.ContainsKey(PayloadKey))
            {
                TryRelease(player, item);
                return true;
            }

            GameObject hover = player.GetHoverObject();
            Character character = hover == null ? null : hover.GetComponentInParent<Character>();
            if (character == null)
            {
                // Reached when nothing with a Character is hovered, so the player is told to aim
                // at a tamed creature.
                FeedLocalization.Message(player, "$flg_taming_orb_use_on_tamed");
                return true;
            }

            TryCapture(player, character, item);
            return true;
        }

        /// <summary>
        /// Crafting previews get no extra lines. The recovery hint is added on top of, not instead
        /// of, the captured, invalid or empty text.
        /// </summary>
        internal static void AppendTooltip(ItemDrop.ItemData item, bool crafting, ref string tooltip)
        {
            if (crafting || !IsTamingOrb(item))
            {
                return;
            }

            if (HasPendingOrbItem(item))
            {
                tooltip += "\n\n" + FeedLocalization.Text("$flg_taming_orb_recovery_hint");
            }

            // Three outcomes: a readable payload shows details, a present but unreadable payload
            // shows the invalid text, and no payload shows the empty capture hint.
            if (TryReadPayload(item, out CapturedTamePayload payload))
            {
                string pendingName = GetPayloadDisplayName(payload);
                // HP uses the "0.#" format, so 42.0 prints as "42" and 42.56 as "42.6". Level uses
                // invariant culture so the digits do not vary by locale.
                tooltip += "\n\n" + FeedLocalization.Format("$flg_taming_orb_tooltip_captured", pendingName) +
                    "\n" + FeedLocalization.Format("$flg_taming_orb_tooltip_level", payload.Level.ToString(CultureInfo.InvariantCulture)) +
                    "\n" + FeedLocalization.Format("$flg_taming_orb_tooltip_hp", payload.Health.ToString("0.#", CultureInfo.InvariantCulture), payload.MaxHealth.ToString("0.#", CultureInfo.InvariantCulture)) +
                    "\n" + FeedLocalization.Text("$flg_taming_orb_tooltip_release");
            }
            else if (item.m_customData.ContainsKey(PayloadKey))
            {
                tooltip += "\n\n" + FeedLocalization.Text("$flg_taming_orb_tooltip_invalid");
            }
            else
            {
                tooltip += "\n\n" + FeedLocalization.Text("$flg_taming_orb_tooltip_empty") +
                    "\n" + FeedLocalization.Text("$flg_taming_orb_tooltip_capture");
            }
        }

        /// <summary>
        /// Only orbs with a readable payload change the text. For example, "Orb" with a payload
        /// named Bob becomes "Orb (Bob)"; otherwise the original text is returned unchanged.
        /// </summary>
        internal static string AugmentDroppedItemHoverText(ItemDrop itemDrop, string originalText)
        {
            if (itemDrop == null || !IsTamingOrb(itemDrop.m_itemData))
            {
                return originalText;
            }

            if (!TryReadPayload(itemDrop.m_itemData, out CapturedTamePayload payload))
            {
                return originalText;
            }

            return originalText + " (" + GetPayloadDisplayName(payload) + ")";
        }

        /// <summary>
        /// Checks run in this order: pending orb, eligibility, distance, prefab name, ward. A
        /// pending orb returns true, and a successful path returns whatever the network capture
        /// start reports.
        /// </summary>
        private static bool TryCapture(Player player, Character character, ItemDrop.ItemData item)
        {
            if (HasPendingOrbItem(item))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_pending");
                return true;
            }

            ZNetView nview = character.GetComponent<ZNetView>();
            CaptureEligibility eligibility = GetCaptureEligibility(character, nview);
            // Unknown enum values fall through to the Invalid message together with Invalid.
            switch (eligibility)
            {
                case CaptureEligibility.Dead:
                    FeedLocalization.Message(player, "$flg_taming_orb_dead");
                    return false;
                case CaptureEligibility.PlayerSpawned:
                    FeedLocalization.Message(player, "$flg_taming_orb_player_spawned");
                    return false;
                case CaptureEligibility.NotTamed:
                    FeedLocalization.Message(player, "$flg_taming_orb_only_tamed");
                    return false;
                case CaptureEligibility.Invalid:
                default:
                    FeedLocalization.Message(player, "$flg_taming_orb_cannot_capture");
                    return false;
                case CaptureEligibility.Allowed:
                    break;
            }

            // The limit is 5 world units, and a distance of exactly 5 is still allowed.
            if (Vector3.Distance(player.transform.position, character.transform.position) > 5f)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_too_far");
                return false;
            }

            if (!TryGetPrefabName(character.gameObject, out string creaturePrefabName))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_prefab_missing");
                return false;
            }

            if (!FeedWardCompatibility.IsAllowed(player, character.transform.position))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_ward_denied");
                return false;
            }

            PlayActionEffect(character.GetCenterPoint(), character.transform.rotation);
            FeedLocalization.Message(player, "$flg_taming_orb_capturing", character.GetHoverName());
            // The ZNetView is non-null and valid here, because eligibility returns Allowed only
            // after checking both.
            return BeginNetworkCapture(player, item, nview.GetZDO().m_uid, creaturePrefabName, ActionDelay);
        }

        /// <summary>
        /// The order decides the reported reason. A dead creature reports Dead even if it is also
        /// player-spawned or untamed, and a living player-spawned creature reports PlayerSpawned
        /// before the tamed check runs.
        /// </summary>
        private static CaptureEligibility GetCaptureEligibility(Character character, ZNetView nview)
        {
            if (character == null || nview == null || !nview.IsValid())
            {
                return CaptureEligibility.Invalid;
            }

            if (character.IsDead())
            {
                return CaptureEligibility.Dead;
            }

            if (character.m_faction == Character.Faction.PlayerSpawned)
            {
                return CaptureEligibility.PlayerSpawned;
            }

            if (!character.IsTamed())
            {
                return CaptureEligibility.NotTamed;
            }

            return CaptureEligibility.Allowed;
        }

        /// <summary>
        /// The payload is parsed before the pending check, so an orb with unreadable data reports
        /// invalid data even while a transaction is pending.
        /// </summary>
        private static bool TryRelease(Player player, ItemDrop.ItemData item)
        {
            if (!TryReadPayload(item, out CapturedTamePayload payload))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_data_invalid");
                return false;
            }

            if (HasPendingOrbItem(item))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_pending");
                return true;
            }

            if (ZNetScene.instance == null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_prefab_database_not_ready");
                return false;
            }

            // The creature prefab is resolved by the name stored at capture. If that prefab no
            // longer exists in the scene, the release stops with the name shown to the player.
            GameObject prefab = ZNetScene.instance.GetPrefab(payload.Prefab);
            if (prefab == null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_prefab_named_missing", payload.Prefab);
                return false;
            }

            // The ward check uses the computed release point, not the player's position.
            GetReleaseTransform(player, out Vector3 position, out Quaternion rotation);
            if (!FeedWardCompatibility.IsAllowed(player, position))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_ward_denied");
                return false;
            }

            // A missing creature-manager state is passed on as an empty string rather than null.
            string stateJson = item.m_customData.TryGetValue(CreatureManagerStateKey, out string capturedState)
                ? capturedState
                : string.Empty;

            PlayActionEffect(position, rotation);
            FeedLocalization.Message(player, "$flg_taming_orb_releasing", GetPayloadDisplayName(payload));
            // The effect and the message already fire before this call, even if the network
            // release then fails to start.
            if (!BeginNetworkRelease(player, item, payload, stateJson, prefab, position, rotation, ActionDelay))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The feature counts as disabled whenever the recipe setting is null, empty or whitespace.
        /// </summary>
        private static bool IsEnabled()
        {
            return !string.IsNullOrWhiteSpace(FeedLikeGrandmaPlugin.TamingOrbRecipe.Value);
        }

        /// <summary>
        /// The effect is instantiated locally with plain Unity Instantiate. A missing effect
        /// prefab, or no ZNetScene at all, logs a warning and skips the effect.
        /// </summary>
        private static void PlayActionEffect(Vector3 position, Quaternion rotation)
        {
            GameObject effect = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(ActionEffectPrefab);
            if (effect == null)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrb effect prefab 'fx_summon_start' was not found.");
                return;
            }

            UnityEngine.Object.Instantiate(effect, position, rotation);
        }

        /// <summary>
        /// Times are stored as ages relative to the network time at capture, so restoring can
        /// rebuild them against the release time. Level and health are floored at 1. GrowthElapsed
        /// keeps -1 when the key is absent, and SaddleStamina is -1 when no saddle is found;
        /// restore uses both values as "do not write".
        /// </summary>
        private static CapturedTamePayload CapturePayload(Character character, Tameable tameable, ZNetView nview, string creaturePrefabName)
        {
            ZDO zdo = nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            // A stored value of 0 means the creature was never fed or has no spawn time, so the
            // age stays 0 instead of becoming the whole current time.
            long lastFedTime = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            long spawnTime = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
            FeedCreatureModifierCompatibility.CaptureCllcModifiers(character, out string cllcInfusion, out string cllcExtraEffect);
            return new CapturedTamePayload
            {
                Prefab = creaturePrefabName,
                Name = zdo.GetString(ZDOVars.s_tamedName, string.Empty),
                Level = Mathf.Max(1, character.GetLevel()),
                Health = Mathf.Max(1f, character.GetHealth()),
                MaxHealth = Mathf.Max(1f, character.GetMaxHealth()),
                HasSaddle = tameable != null && GameAccess.HaveSaddle(tameable),
                Inventory = CaptureInventoryData(zdo),
                LastFedAgeTicks = lastFedTime > 0L ? Math.Max(0L, now - lastFedTime) : 0L,
                SpawnAgeTicks = spawnTime > 0L ? Math.Max(0L, now - spawnTime) : 0L,
                StarProgress = Mathf.Max(0f, zdo.GetFloat(FeedSystem.StarProgressHash, 0f)),
                GrowthElapsed = zdo.GetFloat(FeedSystem.GrowthElapsedHash, -1f),
                CllcEffect = zdo.GetInt(CllcEffectKey, 0),
                CllcInfusion = cllcInfusion,
                CllcExtraEffect = cllcExtraEffect,
                CuisineState = FeedCuisineCompatibility.CaptureState(character, nview),
                OdinHorseHasArmor = LooksLikeOdinHorse(tameable) && zdo.GetBool(OdinHorseHaveArmorHash, false),
                SaddleStamina = TryGetSaddle(character, tameable, out Sadle saddle)
                    ? Mathf.Clamp(saddle.GetStamina(), 0f, saddle.GetMaxStamina())
                    : -1f
            };
        }

        /// <summary>
        /// Only the byte-array form of the inventory is accepted. If the items key holds a
        /// non-empty string instead, this throws rather than losing the inventory. No inventory
        /// yields an empty string.
        /// </summary>
        private static string CaptureInventoryData(ZDO zdo)
        {
            byte[] inventory = zdo.GetByteArray(ZDOVars.s_items, null);
            if (inventory == null && !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_items, string.Empty)))
            {
                throw new InvalidOperationException("Creature inventory is not stored in the Valheim 1.0 byte-array format.");
            }

            return inventory == null ? string.Empty : Convert.ToBase64String(inventory);
        }

        /// <summary>
        /// Each ZDO value is written only when the payload carries one, so the freshly spawned
        /// creature keeps its defaults otherwise. The inventory array must be non-null because its
        /// Length is read. Ages are converted back to absolute times: with now at 5000 ticks and a
        /// spawn age of 1000, the spawn time becomes 4000.
        /// </summary>
        private static void RestorePayload(CapturedTamePayload payload, byte[] inventory, Character character, Tameable tameable, ZNetView nview)
        {
            ZDO zdo = nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            if (payload.CllcEffect != 0)
            {
                zdo.Set(CllcEffectKey, payload.CllcEffect);
            }
            if (inventory.Length > 0)
            {
                zdo.Set(ZDOVars.s_items, inventory);
            }
            if (payload.LastFedAgeTicks > 0L)
            {
                zdo.Set(ZDOVars.s_tameLastFeeding, now - payload.LastFedAgeTicks);
            }
            if (payload.SpawnAgeTicks > 0L)
            {
                zdo.Set(ZDOVars.s_spawnTime, now - payload.SpawnAgeTicks);
            }
            if (payload.StarProgress > 0f)
            {
                zdo.Set(FeedSystem.StarProgressHash, payload.StarProgress);
            }
            // A non-negative GrowthElapsed is restored together with an evaluation stamp of the
            // current time. The -1 sentinel from capture skips both writes.
            if (payload.GrowthElapsed >= 0f)
            {
                zdo.Set(FeedSystem.GrowthElapsedHash, payload.GrowthElapsed);
                zdo.Set(FeedSystem.GrowthLastEvalHash, now);
            }
            FeedCuisineCompatibility.RestoreState(payload.CuisineState, character, nview);

            // The ZDO values above are written before taming, level and health are applied to the
            // Character.
            character.SetTamed(true);
            character.SetLevel(Mathf.Max(1, payload.Level));
            character.SetMaxHealth(Mathf.Max(1f, payload.MaxHealth));
            // Health is kept between 1 and the restored maximum. With MaxHealth 80, a stored 0.5
            // becomes 1 and a stored 120 becomes 80.
            character.SetHealth(Mathf.Clamp(payload.Health, 1f, Mathf.Max(1f, payload.MaxHealth)));
            FeedCreatureModifierCompatibility.RestoreCllcModifiers(character, payload.CllcInfusion, payload.CllcExtraEffect);

            if (tameable != null)
            {
                if (!string.IsNullOrWhiteSpace(payload.Name))
                {
                    // The name is applied through the tameable's name RPC handler, called directly
                    // with sender 0.
                    GameAccess.RPC_SetName(tameable, 0L, payload.Name, string.Empty);
                }

                if (payload.HasSaddle)
                {
                    // The saddle flag is written to the ZDO and also applied through SetSaddle on
                    // the live tameable.
                    zdo.Set(ZDOVars.s_haveSaddleHash, true);
                    GameAccess.SetSaddle(tameable, true);
                }

                RestoreOdinHorseArmor(payload, tameable, nview, zdo);
            }

            // Stamina is clamped to the saddle's current maximum, which may differ from the
            // maximum at capture time.
            if (payload.SaddleStamina >= 0f && TryGetSaddle(character, tameable, out Sadle restoredSaddle))
            {
                zdo.Set(ZDOVars.s_stamina, Mathf.Clamp(payload.SaddleStamina, 0f, restoredSaddle.GetMaxStamina()));
            }
        }

        /// <summary>
        /// Casts up to 5 units from the eye along the camera's forward vector, or the player's
        /// forward when there is no camera. A hit places the creature 1 unit above the hit point; a
        /// miss places it 1 unit ahead of the player and 1 unit up. Rotation is always identity.
        /// </summary>
        private static void GetReleaseTransform(Player player, out Vector3 position, out Quaternion rotation)
        {
            Camera gameCamera = GameCamera.instance != null ? GameAccess.GameCameraComponent(GameCamera.instance) : null;
            Vector3 forward = (gameCamera != null ? gameCamera.transform : player.transform).forward;
            if (Physics.Raycast(player.GetEyePoint(), forward, out RaycastHit hit, 5f, ReleaseRaycastMask))
            {
                position = hit.point + Vector3.up;
            }
            else
            {
                position = player.transform.position + forward * 1f + Vector3.up;
            }

            rotation = Quaternion.identity;
        }

        /// <summary>
        /// A valid networked object is claimed before being destroyed through its ZNetView, which
        /// removes it over the network. Anything else is destroyed locally.
        /// </summary>
        private static void DestroySpawnedRelease(GameObject spawned)
        {
            ZNetView spawnedNview = spawned.GetComponent<ZNetView>();
            if (spawnedNview != null && spawnedNview.IsValid())
            {
                spawnedNview.ClaimOwnership();
                spawnedNview.Destroy();
            }
            else
            {
                UnityEngine.Object.Destroy(spawned);
            }
        }

        /// <summary>
        /// Prefers the tameable's assigned saddle and falls back to the first Sadle found in the
        /// character's children. Without a tameable, only the child search runs.
        /// </summary>
        private static bool TryGetSaddle(Character character, Tameable tameable, out Sadle saddle)
        {
            saddle = null;
            if (tameable != null && tameable.m_saddle != null)
            {
                saddle = tameable.m_saddle;
                return true;
            }

            Sadle foundSaddle = character.GetComponentInChildren<Sadle>();
            if (foundSaddle == null)
            {
                return false;
            }

            saddle = foundSaddle;
            return true;
        }

        /// <summary>
        /// Does nothing unless the payload recorded armor and the tameable passes the horse name
        /// check. The ZDO flag is always set, the SetArmor RPC is invoked only if a handler for it
        /// is registered, and RPC errors are logged at debug level. The armor visuals are then
        /// toggled directly either way.
        /// </summary>
        private static void RestoreOdinHorseArmor(CapturedTamePayload payload, Tameable tameable, ZNetView nview, ZDO zdo)
        {
            if (!payload.OdinHorseHasArmor || tameable == null || nview == null || !nview.IsValid() || !LooksLikeOdinHorse(tameable))
            {
                return;
            }

            zdo.Set(OdinHorseHaveArmorHash, true);

            if (GameAccess.RpcHandlers(nview) != null && GameAccess.RpcHandlers(nview).Contains(OdinHorseSetArmorRpcHash))
            {
                try
                {
                    nview.InvokeRPC(ZNetView.Everybody, "SetArmor", true);
                }
                catch (Exception exception)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug("Could not invoke OdinHorse SetArmor RPC for " + tameable.name + ": " + exception.Message);
                }
            }

            TrySetOdinHorseArmorObjects(tameable, true);
        }

        /// <summary>
        /// The check is a case-insensitive substring match on the root object's name, so renamed
        /// clones still match as long as the substring remains.
        /// </summary>
        private static bool LooksLikeOdinHorse(Tameable tameable)
        {
            if (tameable == null)
            {
                return false;
            }

            return tameable.transform.root.gameObject.name.IndexOf("rae_OdinHorse", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true if either the mask or the armor child was found. Exceptions are logged at
        /// debug level and reported as false.
        /// </summary>
        private static bool TrySetOdinHorseArmorObjects(Tameable tameable, bool enabled)
        {
            try
            {
                bool changedMask = TrySetChildActive(tameable.transform, "Horse_mask", enabled);
                bool changedArmor = TrySetChildActive(tameable.transform, "horse_armor", enabled);
                return changedMask || changedArmor;
            }
            catch (Exception exception)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not set OdinHorse armor visuals for " + tameable.name + ": " + exception.Message);
                return false;
            }
        }

        private static bool TrySetChildActive(Transform root, string childName, bool enabled)
        {
            Transform child = FindChildRecursive(root, childName);
            if (child == null)
            {
                return false;
            }

            child.gameObject.SetActive(enabled);
            return true;
        }

        /// <summary>
        /// Depth-first search in child order that returns the first match, so a matching name
        /// deeper in an earlier branch wins over a later direct child.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            foreach (Transform child in root)
            {
                if (child.name == childName)
                {
                    return child;
                }

                Transform nested = FindChildRecursive(child, childName);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false for a null item or a missing or whitespace payload without calling the
        /// deserializer. Otherwise the deserializer's result decides, and it can be asked not to
        /// log warnings.
        /// </summary>
        private static bool TryReadPayload(ItemDrop.ItemData item, out CapturedTamePayload payload, bool logWarnings = true)
        {
            payload = null;
            if (item == null || !item.m_customData.TryGetValue(PayloadKey, out string raw) || string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            return CapturedTamePayload.TryDeserialize(raw, out payload, logWarnings);
        }

        /// <summary>
        /// Uses the custom name if it is set, then the localized Character name from the prefab,
        /// and finally the raw prefab name when the scene, prefab, Character or Localization is
        /// unavailable.
        /// </summary>
        private static string GetPayloadDisplayName(CapturedTamePayload payload)
        {
            if (!string.IsNullOrWhiteSpace(payload.Name))
            {
                return payload.Name;
            }

            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(payload.Prefab);
            Character character = prefab == null ? null : prefab.GetComponent<Character>();
            return character != null && Localization.instance != null
                ? Localization.instance.Localize(character.m_name)
                : payload.Prefab;
        }

        /// <summary>
        /// The built prefab is cached, so later calls return the same object. A missing or
        /// incomplete source returns null with a debug log, leaving a later call free to retry.
        /// </summary>
        private static GameObject EnsurePrefab(ObjectDB objectDb)
        {
            if (_prefab != null)
            {
                return _prefab;
            }

            GameObject source = FindSpawnableItemPrefab(objectDb, DefaultSourcePrefabName);
            if (source == null)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not create " + PrefabName + " yet: source item '" + DefaultSourcePrefabName + "' was not found.");
                return null;
            }

            if (!HasSpawnableItemShape(source))
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not create " + PrefabName + " yet: source item '" + DefaultSourcePrefabName + "' is not a complete spawnable item prefab.");
                return null;
            }

            // The clone is parented under an inactive container, so it is inactive in the
            // hierarchy and its components do not wake as a live world object.
            GameObject clone = UnityEngine.Object.Instantiate(source, EnsurePrefabContainer().transform);
            clone.name = PrefabName;

            ItemDrop itemDrop = clone.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("Could not create " + PrefabName + ": source item has no ItemDrop component.");
                // The half-built clone is destroyed, and the cache stays empty, so a later call
                // tries again.
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            ConfigureItemData(itemDrop);
            ConfigureVisual(clone, itemDrop);

            _prefab = clone;
            return _prefab;
        }

        private static GameObject EnsurePrefabContainer()
        {
            if (_prefabContainer != null)
            {
                return _prefabContainer;
            }

            // The container is inactive and survives scene loads through DontDestroyOnLoad, which
            // keeps the template prefab alive between worlds.
            _prefabContainer = new GameObject("FeedLikeGrandma Prefabs");
            _prefabContainer.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_prefabContainer);
            return _prefabContainer;
        }

        private static void ConfigureItemData(ItemDrop itemDrop)
        {
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            shared.m_name = "$flg_taming_orb";
            shared.m_description = "$flg_taming_orb_description";
            // A stack size of 1 keeps each payload on its own item.
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_useDurability = false;
            shared.m_maxDurability = 0f;
            shared.m_canBeReparied = false;
            shared.m_destroyBroken = false;

            Sprite sourceIcon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            // The tinted icon is made once and reused. If tinting yields null, the source icons
            // are left in place.
            if (_icon == null)
            {
                _icon = CreateTintedIcon(sourceIcon, TamingOrbGreen);
            }
            if (_icon != null)
            {
                shared.m_icons = new[] { _icon };
            }
            ResetIconVariants(shared);
            shared.m_variants = 1;
            itemDrop.m_itemData.m_variant = 0;
            // The configured shared data becomes the taming-orb reference and is removed from the
            // non-orb set, so lookups keyed on it treat it as an orb.
            _tamingOrbSharedData = shared;
            NonTamingOrbSharedData.Remove(shared);
        }

        /// <summary>
        /// Points the drop prefab at the clone itself, so dropping an orb spawns the orb rather
        /// than the source item.
        /// </summary>
        private static void ConfigureVisual(GameObject prefab, ItemDrop itemDrop)
        {
            EnsureRootZNetView(prefab);
            TintDragonTearCoreMeshes(prefab, TamingOrbGreen);
            itemDrop.m_itemData.m_dropPrefab = prefab;
            itemDrop.m_itemData.m_variant = 0;
        }

        /// <summary>
        /// Forces variant 0 on world orbs, since the configured item has a single variant.
        /// </summary>
        internal static void NormalizeWorldItemVariant(ItemDrop itemDrop)
        {
            if (itemDrop == null || !IsTamingOrb(itemDrop.m_itemData))
            {
                return;
            }

            itemDrop.m_itemData.m_variant = 0;
        }

        /// <summary>
        /// Applies only while ZNetView.m_forceDisableInit is set. The prefix match also catches
        /// instance names that carry a suffix after PrefabName, and the ItemDrop check catches orbs
        /// under other names.
        /// </summary>
        internal static bool ShouldSkipInventoryCloneWorldAwake(Component component)
        {
            if (!ZNetView.m_forceDisableInit || component == null)
            {
                return false;
            }

            GameObject gameObject = component.gameObject;
            if (gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal))
            {
                return true;
            }

            ItemDrop itemDrop = gameObject.GetComponent<ItemDrop>();
            return itemDrop != null && IsTamingOrb(itemDrop.m_itemData);
        }

        private static void EnsureRootZNetView(GameObject prefab)
        {
            if (prefab.GetComponent<ZNetView>() != null)
            {
                return;
            }

            // The added view is marked persistent so dropped orbs are saved with the world.
            ZNetView nview = prefab.AddComponent<ZNetView>();
            nview.m_persistent = true;
            FeedLikeGrandmaPlugin.Log.LogDebug("FLG_TamingOrb: added missing root ZNetView to cloned item prefab.");
        }

        /// <summary>
        /// Repeated calls are idempotent. The list gets the prefab only if no entry has its name,
        /// and an existing hash entry is replaced only when it is null or already this prefab's
        /// name, so a different item sharing the hash is not overwritten.
        /// </summary>
        private static void RegisterWithObjectDb(ObjectDB objectDb, GameObject prefab)
        {
            int prefabHash = StringExtensionMethods.GetStableHashCode(PrefabName);
            if (objectDb.m_items.All(item => item == null || item.name != PrefabName))
            {
                objectDb.m_items.Add(prefab);
            }

            if (!GameAccess.ItemHashes(objectDb).ContainsKey(prefabHash))
            {
                GameAccess.ItemHashes(objectDb).Add(prefabHash, prefab);
            }
            else if (GameAccess.ItemHashes(objectDb)[prefabHash] == null || GameAccess.ItemHashes(objectDb)[prefabHash].name == PrefabName)
            {
                GameAccess.ItemHashes(objectDb)[prefabHash] = prefab;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                // Maps the shared item data to the prefab, replacing any earlier mapping for the
                // same shared data.
                GameAccess.ItemDataPrefabs(objectDb)[itemDrop.m_itemData.m_shared] = prefab;
            }
        }

        /// <summary>
        /// Which list receives the prefab depends on whether it has a ZNetView. The named-prefab
        /// dictionary follows the same insert-or-replace rule as the ObjectDB hashes.
        /// </summary>
        private static void RegisterWithZNetScene(ZNetScene zNetScene, GameObject prefab)
        {
            int prefabHash = StringExtensionMethods.GetStableHashCode(PrefabName);
            if (prefab.GetComponent<ZNetView>() != null)
            {
                if (zNetScene.m_prefabs.All(existing => existing == null || existing.name != PrefabName))
                {
                    zNetScene.m_prefabs.Add(prefab);
                }
            }
            else if (zNetScene.m_nonNetViewPrefabs.All(existing => existing == null || existing.name != PrefabName))
            {
                zNetScene.m_nonNetViewPrefabs.Add(prefab);
            }

            if (!GameAccess.NamedPrefabs(zNetScene).ContainsKey(prefabHash))
            {
                GameAccess.NamedPrefabs(zNetScene).Add(prefabHash, prefab);
            }
            else if (GameAccess.NamedPrefabs(zNetScene)[prefabHash] == null || GameAccess.NamedPrefabs(zNetScene)[prefabHash].name == PrefabName)
            {
                GameAccess.NamedPrefabs(zNetScene)[prefabHash] = prefab;
            }
        }

        private static void RegisterRecipe(ObjectDB objectDb, GameObject prefab)
        {
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return;
            }

            // The recipe is removed again so direct calls also never leave duplicates.
            objectDb.m_recipes.RemoveAll(recipe => recipe != null && recipe.name == RecipeName);

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = RecipeName;
            recipe.m_enabled = true;
            recipe.m_amount = 1;
            recipe.m_item = itemDrop;
            recipe.m_resources = BuildRequirements(objectDb, FeedLikeGrandmaPlugin.TamingOrbRecipe.Value).ToArray();

            // If the station setting cannot be resolved, the recipe has no station and no minimum
            // level.
            if (TryResolveCraftingStation(FeedLikeGrandmaPlugin.TamingOrbCraftingStation.Value, out CraftingStation station, out int minLevel))
            {
                recipe.m_craftingStation = station;
                recipe.m_minStationLevel = minLevel;
            }

            objectDb.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Lazy iterator that is consumed by ToArray in RegisterRecipe. Unknown item names are
        /// skipped with a warning, so a recipe whose items are all unknown ends up with no
        /// requirements. Amounts do not scale per level, and nothing is recovered on
        /// deconstruction.
        /// </summary>
        private static IEnumerable<Piece.Requirement> BuildRequirements(ObjectDB objectDb, string recipeText)
        {
            foreach (ParsedResourceRequirement required in ParseResources(recipeText))
            {
                ItemDrop item = ResolveItem(objectDb, required.Name);
                if (item == null)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrbRecipe skipped unknown item '" + required.Name + "'.");
                    continue;
                }

                yield return new Piece.Requirement
                {
                    m_amount = required.Amount,
                    m_amountPerLevel = 0,
                    m_recover = false,
                    m_resItem = item
                };
            }
        }

    }
}
