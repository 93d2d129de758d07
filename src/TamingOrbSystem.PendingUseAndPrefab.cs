/*
 * Implements the taming orb item, which can capture a tamed creature into its custom data and
 * release it again. A player's use of the orb goes through TryHandleTameableUseItem or
 * TryHandlePlayerUseItem, then to TryCapture or TryRelease, which check eligibility, distance and
 * wards before passing the work to BeginNetworkCapture or BeginNetworkRelease. While a transaction
 * is in flight, the item holds a serialized pending record under PendingOrbItemKey, and the
 * helpers near the top update, look up, renew or finish that record. CapturePayload and
 * RestorePayload copy creature state between a ZDO and a CapturedTamePayload. The prefab setup
 * clones a source item once into a hidden, persistent container, caches it in _prefab and
 * registers it with ObjectDB and ZNetScene.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Overwrites the stored pending record only when the new state continues the same
        /// transaction. The identity must match, the item must still carry the orb id, and the
        /// previous snapshot and request data must be unchanged. Any mismatch or serialization
        /// failure returns false and writes nothing.
        /// </summary>
        private static bool TryUpdatePendingOrbItem(
            ItemDrop.ItemData item,
            OrbPendingItemState state)
        {
            OrbPendingItemState existing;
            // The phase may only move away from Preparing; after that it must stay equal.
            // PreparedData and SpawnedId can be filled once while empty, but a value already
            // stored must be repeated exactly. For example, a stored SpawnedId "a" with a new "b"
            // is rejected.
            if (state == null ||
                !TryReadPendingOrbItem(item, out existing) ||
                existing == null ||
                !existing.MatchesIdentity(state) ||
                !HasOrbItemIdentity(item, state.OrbId) ||
                !existing.Previous.Matches(state.Previous) ||
                !existing.RequestData.Equals(state.RequestData, StringComparison.Ordinal) ||
                (existing.Phase != OrbPendingPhase.Preparing &&
                    existing.Phase != state.Phase) ||
                (!string.IsNullOrEmpty(existing.PreparedData) &&
                    !existing.PreparedData.Equals(state.PreparedData, StringComparison.Ordinal)) ||
                (!string.IsNullOrEmpty(existing.SpawnedId) &&
                    !existing.SpawnedId.Equals(state.SpawnedId, StringComparison.Ordinal)) ||
                !state.TrySerialize(out string data))
                return false;

            // This write happens only after TrySerialize succeeded, so a failed update leaves the
            // old record intact.
            item.m_customData[PendingOrbItemKey] = data;
            return true;
        }

        /// <summary>
        /// Scans the whole inventory for items carrying orbId. The candidate's pending record must
        /// then match the world uid, transaction id and orb id exactly, otherwise the method
        /// returns null. The inventory must not be null.
        /// </summary>
        private static ItemDrop.ItemData FindPendingOrbItem(
            Inventory inventory,
            string transactionId,
            string orbId,
            long worldUid)
        {
            ItemDrop.ItemData candidate = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!HasOrbItemIdentity(item, orbId))
                    continue;
                // Two items with the same orb id make the lookup ambiguous, so the method returns
                // null instead of picking one.
                if (candidate != null)
                    return null;
                candidate = item;
            }

            return candidate != null &&
                TryReadPendingOrbItem(candidate, out OrbPendingItemState state) &&
                state != null &&
                state.WorldUid == worldUid &&
                state.TransactionId.Equals(transactionId, StringComparison.Ordinal) &&
                state.OrbId.Equals(orbId, StringComparison.Ordinal)
                    ? candidate
                    : null;
        }

        /// <summary>
        /// Gives a fresh identity only to an orb whose capture never got past Preparing. Its
        /// snapshot must show an empty orb with no manager state, stack 1 and variant 0, and the
        /// item's current state must still equal that snapshot. Any other state returns false and
        /// leaves the item untouched.
        /// </summary>
        private static bool TryRenewEmptyOrbIdentity(
            Inventory inventory,
            string txId,
            string orbId,
            long worldUid,
            string requestData)
        {
            ItemDrop.ItemData item = FindPendingOrbItem(inventory, txId, orbId, worldUid);
            if (item == null ||
                !TryReadPendingOrbItem(item, out OrbPendingItemState state) ||
                state == null ||
                state.Action != OrbPendingAction.Capture ||
                state.Phase != OrbPendingPhase.Preparing ||
                state.RequestData != requestData ||
                state.PreparedData.Length != 0 ||
                state.SpawnedId.Length != 0 ||
                state.Previous.HadPayload ||
                state.Previous.HadCreatureManagerState ||
                state.Previous.Stack != 1 ||
                state.Previous.Variant != 0 ||
                !CaptureOrbItemSnapshot(item).Matches(state.Previous))
                return false;

            // Format "N" yields 32 hex digits with no hyphens.
            string replacementId = Guid.NewGuid().ToString("N");
            item.m_customData[OrbIdentityKey] = replacementId;
            // Dropping the pending record together with the id change means later lookups by the
            // old orb id no longer find this item.
            item.m_customData.Remove(PendingOrbItemKey);
            return true;
        }

        /// <summary>
        /// Has three modes. restorePrevious rolls the item back to the snapshot. clearContents
        /// empties a released orb and gives it a new identity. Neither flag removes only the
        /// pending record and keeps the current contents. Both flags together are rejected, and
        /// clearContents is accepted only for a Release action. Unlike the update path, this method
        /// does not check the phase.
        /// </summary>
        private static bool TryFinishPendingOrbItem(
            ItemDrop.ItemData item,
            OrbPendingItemState expected,
            bool restorePrevious,
            bool clearContents)
        {
            if (expected == null ||
                (restorePrevious && clearContents) ||
                !TryReadPendingOrbItem(item, out OrbPendingItemState actual) ||
                actual == null ||
                !actual.MatchesIdentity(expected) ||
                !HasOrbItemIdentity(item, expected.OrbId) ||
                !actual.Previous.Matches(expected.Previous) ||
                !actual.RequestData.Equals(expected.RequestData, StringComparison.Ordinal) ||
                (clearContents && actual.Action != OrbPendingAction.Release))
                return false;

            if (restorePrevious)
            {
                // The snapshot comes from the stored record, not from the caller's expected state;
                // the two were just checked to match.
                OrbItemSnapshot snapshot = actual.Previous;
                // Keys that were absent when the snapshot was taken are removed, not left with
                // whatever the transaction wrote.
                RestoreCustomData(item, PayloadKey, snapshot.HadPayload, snapshot.Payload);
                RestoreCustomData(
                    item,
                    CreatureManagerStateKey,
                    snapshot.HadCreatureManagerState,
                    snapshot.CreatureManagerState);
                item.m_variant = snapshot.Variant;
                // The stack is restored too, so a rollback also undoes any stack change made
                // during the transaction.
                item.m_stack = snapshot.Stack;
            }
            else if (clearContents)
            {
                item.m_customData.Remove(PayloadKey);
                item.m_customData.Remove(CreatureManagerStateKey);
                // The emptied orb gets a new identity, so the released transaction's orb id no
                // longer matches it.
                item.m_customData[OrbIdentityKey] = Guid.NewGuid().ToString("N");
                item.m_variant = 0;
            }

            // Every successful path ends here, so the pending record is removed only after the
            // contents are settled.
            item.m_customData.Remove(PendingOrbItemKey);
            return true;
        }

        /// <summary>
        /// A recorded null value comes back as an empty string. The key stays present, as the
        /// snapshot recorded.
        /// </summary>
        private static void RestoreCustomData(
            ItemDrop.ItemData item,
            string key,
            bool hadValue,
            string previousValue)
        {
            if (hadValue)
                item.m_customData[key] = previousValue ?? string.Empty;
            else
                item.m_customData.Remove(key);
        }

        /// <summary>
        /// A null item or an empty orbId always returns false. Ids are compared ordinally, so case
        /// matters.
        /// </summary>
        private static bool HasOrbItemIdentity(ItemDrop.ItemData item, string orbId)
        {
            return item != null &&
                !string.IsNullOrEmpty(orbId) &&
                item.m_customData.TryGetValue(OrbIdentityKey, out string actualId) &&
                actualId.Equals(orbId, StringComparison.Ordinal);
        }

        internal static void RegisterNetworkRpcs()
        {
            RegisterOrbNetworkRpcsCore();
        }

        /// <summary>
        /// Shuts down transactions first, then the icon pipeline, then clears the cached
        /// shared-data references.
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
        /// Falls back to ObjectDB.instance and does nothing if neither is available. The recipe is
        /// removed by name first. When the feature is disabled, the old recipe is gone, and when
        /// enabled, RegisterRecipe starts from a list without it. The prefab is registered in both
        /// cases.
        /// </summary>
        internal static void RegisterPrefabsAndRecipes(ObjectDB objectDb = null)
        {
            if (objectDb == null)
                objectDb = ObjectDB.instance;
            if (objectDb == null)
                return;

            objectDb.m_recipes.RemoveAll(recipe =>
                recipe != null && recipe.name == RecipeName);

            GameObject prefab = RegisterPersistentPrefabCore(objectDb);
            if (prefab == null)
                return;
            if (IsEnabled())
                RegisterRecipe(objectDb, prefab);
        }

        /// <summary>
        /// Registers the prefab only and never touches recipes.
        /// </summary>
        internal static void RegisterPersistentPrefab(ObjectDB objectDb = null)
        {
            if (objectDb == null)
                objectDb = ObjectDB.instance;
            if (objectDb != null)
                RegisterPersistentPrefabCore(objectDb);
        }

        /// <summary>
        /// ZNetScene registration is skipped when no scene exists yet, so in that case only
        /// ObjectDB knows the prefab.
        /// </summary>
        private static GameObject RegisterPersistentPrefabCore(
            ObjectDB objectDb)
        {
            GameObject prefab = EnsurePrefab(objectDb);
            if (prefab == null)
                return null;

            RegisterWithObjectDb(objectDb, prefab);
            if (ZNetScene.instance != null)
                RegisterWithZNetScene(ZNetScene.instance, prefab);
            return prefab;
        }

        /// <summary>
        /// Returns false only when the item is not a taming orb, which leaves the caller's normal
        /// handling in charge. Every other path returns true and consumes the use, including
        /// non-player users, who get no action. The order is pending recovery, enabled check, then
        /// release or capture.
        /// </summary>
        internal static bool TryHandleTameableUseItem(
            Tameable tameable, Humanoid user, ItemDrop.ItemData item)
        {
            if (!IsTamingOrb(item))
                return false;

            if (!(user is Player player))
                return true;
            if (TryHandlePendingOrb(player, item))
                return true;
            if (!IsEnabled())
            {
                FeedLocalization.Message(player, "$flg_taming_orb_disabled");
                return true;
            }

            // The presence of the key alone chooses release. TryRelease then reports data it
            // cannot read.
            if (item.m_customData.ContainsKey(PayloadKey))
            {
                TryRelease(player, item);
            }
            else
            {
                // The capture target is the Character on the tameable's object or one of its
                // ancestors.
                Character character = tameable.GetComponentInParent<Character>();
                if (character == null)
                {
                    FeedLocalization.Message(player, "$flg_taming_orb_cannot_capture");
                    return true;
                }

                TryCapture(player, character, item);
            }

            return true;
        }

        /// <summary>
        /// Same order as the tameable handler, but the target is whatever the player is hovering. A
        /// null player returns false.
        /// </summary>
        internal static bool TryHandlePlayerUseItem(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !IsTamingOrb(item))
                return false;
            if (TryHandlePendingOrb(player, item))
                return true;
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

            GameObject hovered = player.GetHoverObject();
            Character hoveredCharacter = hovered == null
                ? null
                : hovered.GetComponentInParent<Character>();
            // Hovering nothing, or an object with no Character in its parents, only shows a hint.
            if (hoveredCharacter == null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_use_on_tamed");
                return true;
            }

            TryCapture(player, hoveredCharacter, item);
            return true;
        }

        /// <summary>
        /// Does nothing in the crafting view or for other items. The recovery hint comes before the
        /// contents. A readable payload lists its name, level and health. A key that cannot be
        /// parsed shows the invalid text. No key shows the empty-orb text.
        /// </summary>
        internal static void AppendTooltip(ItemDrop.ItemData item, bool crafting, ref string tooltip)
        {
            if (crafting || !IsTamingOrb(item))
                return;

            if (HasPendingOrbItem(item))
                tooltip += "\n\n" + FeedLocalization.Text("$flg_taming_orb_recovery_hint");

            if (TryReadPayload(item, out CapturedTamePayload payload))
            {
                string displayName = GetPayloadDisplayName(payload);
                tooltip += "\n\n" +
                    FeedLocalization.Format("$flg_taming_orb_tooltip_captured", displayName) +
                    "\n" + FeedLocalization.Format(
                        "$flg_taming_orb_tooltip_level",
                        payload.Level.ToString(CultureInfo.InvariantCulture)) +
                    "\n" + FeedLocalization.Format(
                        "$flg_taming_orb_tooltip_hp",
                        payload.Health.ToString("0.#", CultureInfo.InvariantCulture),
                        payload.MaxHealth.ToString("0.#", CultureInfo.InvariantCulture)) +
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
        /// Appends the creature name in parentheses only for a readable payload. Empty or invalid
        /// orbs keep the original text.
        /// </summary>
        internal static string AugmentDroppedItemHoverText(ItemDrop itemDrop, string originalText)
        {
            if (itemDrop == null || !IsTamingOrb(itemDrop.m_itemData))
                return originalText;

            if (TryReadPayload(itemDrop.m_itemData, out CapturedTamePayload payload))
                return originalText + " (" + GetPayloadDisplayName(payload) + ")";

            return originalText;
        }

        /// <summary>
        /// Returns true when a pending transaction blocks the capture, false on any rejection, and
        /// otherwise the result of BeginNetworkCapture. The pending check runs before any
        /// eligibility check.
        /// </summary>
        private static bool TryCapture(Player player, Character character, ItemDrop.ItemData item)
        {
            if (HasPendingOrbItem(item))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_pending");
                return true;
            }

            // nview may be null; GetCaptureEligibility then reports Invalid, which falls into the
            // default branch.
            ZNetView nview = character.GetComponent<ZNetView>();
            CaptureEligibility eligibility = GetCaptureEligibility(character, nview);
            string messageKey;
            switch (eligibility)
            {
                case CaptureEligibility.Dead:
                    messageKey = "$flg_taming_orb_dead";
                    break;
                case CaptureEligibility.PlayerSpawned:
                    messageKey = "$flg_taming_orb_player_spawned";
                    break;
                case CaptureEligibility.NotTamed:
                    messageKey = "$flg_taming_orb_only_tamed";
                    break;
                // Invalid, and any other value not listed, ends here with the generic message.
                default:
                    messageKey = "$flg_taming_orb_cannot_capture";
                    break;
                case CaptureEligibility.Allowed:
                    // The limit is 5 world units between transforms. A creature 5.2 units away is
                    // rejected, and one 5.0 away is accepted.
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

                    // The effect and message are shown before the network step, so they appear
                    // even if BeginNetworkCapture fails.
                    PlayActionEffect(character.GetCenterPoint(), character.transform.rotation);
                    FeedLocalization.Message(player, "$flg_taming_orb_capturing", character.GetHoverName());
                    // The creature is passed by its ZDO uid, not by object reference.
                    return BeginNetworkCapture(
                        player,
                        item,
                        nview.GetZDO().m_uid,
                        creaturePrefabName,
                        ActionDelay);
            }

            FeedLocalization.Message(player, messageKey);
            return false;
        }

        /// <summary>
        /// Checks run in order: invalid view, dead, player-spawned, not tamed. A dead tamed
        /// creature therefore reports Dead, not Allowed.
        /// </summary>
        private static CaptureEligibility GetCaptureEligibility(
            Character character, ZNetView nview)
        {
            if (character == null || nview == null || !nview.IsValid())
                return CaptureEligibility.Invalid;
            if (character.IsDead())
                return CaptureEligibility.Dead;
            if (character.m_faction == Character.Faction.PlayerSpawned)
                return CaptureEligibility.PlayerSpawned;
            if (!character.IsTamed())
                return CaptureEligibility.NotTamed;
            return CaptureEligibility.Allowed;
        }

        /// <summary>
        /// The payload must parse before the pending check. The creature prefab is looked up by the
        /// payload's prefab name. The ward is checked at the computed release point rather than at
        /// the player. Manager state is read from custom data as stored, or an empty string if the
        /// key is absent.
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
            GameObject creaturePrefab = ZNetScene.instance.GetPrefab(payload.Prefab);
            if (creaturePrefab == null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_prefab_named_missing", payload.Prefab);
                return false;
            }

            GetReleaseTransform(player, out Vector3 releasePosition, out Quaternion releaseRotation);
            if (!FeedWardCompatibility.IsAllowed(player, releasePosition))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_ward_denied");
                return false;
            }
            string creatureManagerState = item.m_customData.TryGetValue(
                CreatureManagerStateKey,
                out string managerJson) ? managerJson : string.Empty;
            PlayActionEffect(releasePosition, releaseRotation);
            FeedLocalization.Message(
                player,
                "$flg_taming_orb_releasing",
                GetPayloadDisplayName(payload));
            return BeginNetworkRelease(
                player,
                item,
                payload,
                creatureManagerState,
                creaturePrefab,
                releasePosition,
                releaseRotation,
                ActionDelay);
        }

        /// <summary>
        /// A blank or whitespace-only recipe setting turns off all capture and release.
        /// </summary>
        private static bool IsEnabled()
        {
            return !string.IsNullOrWhiteSpace(FeedLikeGrandmaPlugin.TamingOrbRecipe.Value);
        }

        /// <summary>
        /// The effect is instantiated locally with no network view. A missing prefab logs a warning
        /// on every call.
        /// </summary>
        private static void PlayActionEffect(Vector3 position, Quaternion rotation)
        {
            GameObject effect = ZNetScene.instance == null
                ? null
                : ZNetScene.instance.GetPrefab(ActionEffectPrefab);
            if (effect == null)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning(
                    "FLG_TamingOrb effect prefab 'fx_summon_start' was not found.");
                return;
            }
            UnityEngine.Object.Instantiate(effect, position, rotation);
        }

        /// <summary>
        /// Stores times as ages relative to the current world time, so a restore can re-base them
        /// on the clock at release. Missing values stay 0, GrowthElapsed defaults to -1, and
        /// SaddleStamina is -1 when there is no saddle. Level, health and max health are kept at
        /// least 1.
        /// </summary>
        private static CapturedTamePayload CapturePayload(
            Character character,
            Tameable tameable,
            ZNetView nview,
            string creaturePrefabName)
        {
            ZDO zdo = nview.GetZDO();
            // Needs ZNet.instance to be present; the method does not check it.
            long worldTicks = ZNet.instance.GetTime().Ticks;
            long lastFeeding = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            long spawnTime = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
            FeedCreatureModifierCompatibility.CaptureCllcModifiers(
                character,
                out string cllcInfusion,
                out string cllcExtra);

            return new CapturedTamePayload
            {
                Prefab = creaturePrefabName,
                Name = zdo.GetString(ZDOVars.s_tamedName, string.Empty),
                Level = Mathf.Max(1, character.GetLevel()),
                Health = Mathf.Max(1f, character.GetHealth()),
                MaxHealth = Mathf.Max(1f, character.GetMaxHealth()),
                HasSaddle = tameable != null && GameAccess.HaveSaddle(tameable),
                Inventory = CaptureInventoryData(zdo),
                LastFedAgeTicks = lastFeeding > 0 ? Math.Max(0L, worldTicks - lastFeeding) : 0L,
                SpawnAgeTicks = spawnTime > 0 ? Math.Max(0L, worldTicks - spawnTime) : 0L,
                StarProgress = Mathf.Max(0f, zdo.GetFloat(FeedSystem.StarProgressHash, 0f)),
                GrowthElapsed = zdo.GetFloat(FeedSystem.GrowthElapsedHash, -1f),
                CllcEffect = zdo.GetInt(CllcEffectKey, 0),
                CllcInfusion = cllcInfusion,
                CllcExtraEffect = cllcExtra,
                CuisineState = FeedCuisineCompatibility.CaptureState(
                    character,
                    nview),
                OdinHorseHasArmor = LooksLikeOdinHorse(tameable) &&
                    zdo.GetBool(OdinHorseHaveArmorHash, false),
                SaddleStamina = TryGetSaddle(character, tameable, out Sadle saddle)
                    ? Mathf.Clamp(saddle.GetStamina(), 0f, saddle.GetMaxStamina())
                    : -1f
            };
        }

        /// <summary>
        /// Returns the inventory bytes as base64, or an empty string if there are none. If no byte
        /// array exists but a non-empty string sits under the same key, it throws rather than
        /// silently storing an empty inventory.
        /// </summary>
        private static string CaptureInventoryData(ZDO zdo)
        {
            byte[] items = zdo.GetByteArray(ZDOVars.s_items);
            if (items == null && !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_items, string.Empty)))
            {
                throw new InvalidOperationException(
                    "Creature inventory is not stored in the Valheim 1.0 byte-array format.");
            }

            return items == null ? string.Empty : Convert.ToBase64String(items);
        }

        /// <summary>
        /// Writes only the values that were recorded: nonzero effect, non-empty inventory, positive
        /// ages and star progress, and non-negative growth. Anything else keeps the spawned
        /// creature's defaults. inventory must be non-null.
        /// </summary>
        private static void RestorePayload(
            CapturedTamePayload payload,
            byte[] inventory,
            Character character,
            Tameable tameable,
            ZNetView nview)
        {
            ZDO zdo = nview.GetZDO();
            long worldTicks = ZNet.instance.GetTime().Ticks;

            if (payload.CllcEffect != 0)
                zdo.Set(CllcEffectKey, payload.CllcEffect);
            if (inventory.Length != 0)
                zdo.Set(ZDOVars.s_items, inventory);
            if (payload.LastFedAgeTicks > 0)
                zdo.Set(ZDOVars.s_tameLastFeeding, worldTicks - payload.LastFedAgeTicks);
            if (payload.SpawnAgeTicks > 0)
                zdo.Set(ZDOVars.s_spawnTime, worldTicks - payload.SpawnAgeTicks);
            if (payload.StarProgress > 0f)
                zdo.Set(FeedSystem.StarProgressHash, payload.StarProgress);
            if (payload.GrowthElapsed >= 0f)
            {
                zdo.Set(FeedSystem.GrowthElapsedHash, payload.GrowthElapsed);
                // The growth evaluation timestamp is set to the release time along with the
                // elapsed value.
                zdo.Set(FeedSystem.GrowthLastEvalHash, worldTicks);
            }
            FeedCuisineCompatibility.RestoreState(payload.CuisineState, character, nview);

            character.SetTamed(true);
            character.SetLevel(Mathf.Max(1, payload.Level));
            character.SetMaxHealth(Mathf.Max(1f, payload.MaxHealth));
            // Health is clamped into [1, max]. Health 250 with MaxHealth 200 gives 200, and Health
            // 0 gives 1.
            character.SetHealth(Mathf.Clamp(payload.Health, 1f, Mathf.Max(1f, payload.MaxHealth)));
            FeedCreatureModifierCompatibility.RestoreCllcModifiers(
                character,
                payload.CllcInfusion,
                payload.CllcExtraEffect);

            if (tameable != null)
            {
                // The name is applied through the name RPC handler with sender 0 and an empty
                // second string.
                if (!string.IsNullOrWhiteSpace(payload.Name))
                    GameAccess.RPC_SetName(tameable, 0L, payload.Name, string.Empty);
                if (payload.HasSaddle)
                {
                    zdo.Set(ZDOVars.s_haveSaddleHash, true);
                    GameAccess.SetSaddle(tameable, true);
                }
                RestoreOdinHorseArmor(payload, tameable, nview, zdo);
            }

            // Stamina is clamped to the restored saddle's own maximum. A saved value above it is
            // cut down.
            if (payload.SaddleStamina >= 0f &&
                TryGetSaddle(character, tameable, out Sadle saddle))
                zdo.Set(
                    ZDOVars.s_stamina,
                    Mathf.Clamp(
                        payload.SaddleStamina,
                        0f,
                        saddle.GetMaxStamina()));
        }

        /// <summary>
        /// Raycasts up to 5 units from the eye along the camera's forward, or the player's forward
        /// when there is no camera. A hit places the creature 1 unit above the hit point. A miss
        /// places it 1 unit ahead of and 1 unit above the player's feet. Rotation is always
        /// identity.
        /// </summary>
        private static void GetReleaseTransform(
            Player player,
            out Vector3 position,
            out Quaternion rotation)
        {
            Camera camera = GameCamera.instance == null
                ? null
                : GameAccess.GameCameraComponent(GameCamera.instance);
            Vector3 forward = camera == null
                ? player.transform.forward
                : camera.transform.forward;
            if (Physics.Raycast(
                player.GetEyePoint(),
                forward,
                out RaycastHit hit,
                5f,
                ReleaseRaycastMask))
            {
                position = hit.point + Vector3.up * 1f;
            }
            else
            {
                position = player.transform.position + forward * 1f +
                    Vector3.up * 1f;
            }
            rotation = Quaternion.identity;
        }

        /// <summary>
        /// A valid networked object claims ownership before Destroy. Otherwise only the local
        /// object is destroyed.
        /// </summary>
        private static void DestroySpawnedRelease(GameObject spawned)
        {
            ZNetView nview = spawned.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                nview.ClaimOwnership();
                nview.Destroy();
            }
            else
            {
                UnityEngine.Object.Destroy(spawned);
            }
        }

        /// <summary>
        /// Prefers the tameable's saddle field. Otherwise it searches the character and its
        /// children, and that default search skips inactive objects.
        /// </summary>
        private static bool TryGetSaddle(
            Character character, Tameable tameable, out Sadle saddle)
        {
            saddle = null;
            if (tameable != null && tameable.m_saddle != null)
            {
                saddle = tameable.m_saddle;
                return true;
            }

            saddle = character.GetComponentInChildren<Sadle>();
            return saddle != null;
        }

        /// <summary>
        /// Does nothing unless the payload recorded armor and the tameable passes the name check.
        /// The ZDO flag is set first. The RPC is sent only if a handler for its hash is registered,
        /// and RPC failures are logged at debug level. The child objects are then toggled locally
        /// in every case.
        /// </summary>
        private static void RestoreOdinHorseArmor(
            CapturedTamePayload payload,
            Tameable tameable,
            ZNetView nview,
            ZDO zdo)
        {
            if (!payload.OdinHorseHasArmor || tameable == null || nview == null ||
                !nview.IsValid() || !LooksLikeOdinHorse(tameable))
                return;

            zdo.Set(OdinHorseHaveArmorHash, true);
            var rpcHandlers = GameAccess.RpcHandlers(nview);
            if (rpcHandlers != null && rpcHandlers.Contains(OdinHorseSetArmorRpcHash))
            {
                try
                {
                    nview.InvokeRPC(ZNetView.Everybody, "SetArmor", true);
                }
                catch (Exception exception)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug(
                        "Could not invoke OdinHorse SetArmor RPC for " +
                        tameable.name + ": " + exception.Message);
                }
            }
            TrySetOdinHorseArmorObjects(tameable, true);
        }

        /// <summary>
        /// Matches a fixed marker anywhere in the root object's name, ignoring case.
        /// </summary>
        private static bool LooksLikeOdinHorse(Tameable tameable)
        {
            return tameable != null &&
                tameable.transform.root.gameObject.name.IndexOf(
                    "rae_OdinHorse",
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Each child is toggled separately. The result is true if either was found, and an
        /// exception is logged and yields false.
        /// </summary>
        private static bool TrySetOdinHorseArmorObjects(
            Tameable tameable, bool enabled)
        {
            try
            {
                bool changedMask = TrySetChildActive(
                    tameable.transform,
                    "Horse_mask",
                    enabled);
                bool changedArmor = TrySetChildActive(
                    tameable.transform,
                    "horse_armor",
                    enabled);
                return changedMask || changedArmor;
            }
            catch (Exception exception)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug(
                    "Could not set OdinHorse armor visuals for " +
                    tameable.name + ": " + exception.Message);
                return false;
            }
        }

        private static bool TrySetChildActive(Transform root, string childName, bool enabled)
        {
            Transform child = FindChildRecursive(root, childName);
            if (child == null)
                return false;

            child.gameObject.SetActive(enabled);
            return true;
        }

        /// <summary>
        /// Depth-first search returning the first match in child order. The root's own name is
        /// never compared.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            foreach (Transform child in root)
            {
                if (child.name == childName)
                    return child;

                Transform nested = FindChildRecursive(child, childName);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// A missing or whitespace-only value returns false with a null payload. logWarnings is
        /// passed to deserialization unchanged.
        /// </summary>
        private static bool TryReadPayload(
            ItemDrop.ItemData item,
            out CapturedTamePayload payload,
            bool logWarnings = true)
        {
            payload = null;
            if (item == null || !item.m_customData.TryGetValue(PayloadKey, out string serialized) ||
                string.IsNullOrWhiteSpace(serialized))
                return false;

            return CapturedTamePayload.TryDeserialize(serialized, out payload, logWarnings);
        }

        /// <summary>
        /// Falls back from the custom name to the localized creature name, then to the raw prefab
        /// name when the scene, prefab, Character or localization is missing.
        /// </summary>
        private static string GetPayloadDisplayName(CapturedTamePayload payload)
        {
            if (!string.IsNullOrWhiteSpace(payload.Name))
                return payload.Name;

            GameObject prefab = ZNetScene.instance == null
                ? null
                : ZNetScene.instance.GetPrefab(payload.Prefab);
            Character character = prefab == null ? null : prefab.GetComponent<Character>();
            if (character != null && Localization.instance != null)
                return Localization.instance.Localize(character.m_name);
            return payload.Prefab;
        }

        /// <summary>
        /// Returns the cached prefab after the first success. Failures return null without caching,
        /// so a later call retries once the source item is available.
        /// </summary>
        private static GameObject EnsurePrefab(ObjectDB objectDb)
        {
            if (_prefab != null)
                return _prefab;

            GameObject source = FindSpawnableItemPrefab(objectDb, DefaultSourcePrefabName);
            if (source == null)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug(
                    "Could not create FLG_TamingOrb yet: source item 'DragonTear' was not found.");
                return null;
            }
            if (!HasSpawnableItemShape(source))
            {
                FeedLikeGrandmaPlugin.Log.LogDebug(
                    "Could not create FLG_TamingOrb yet: source item 'DragonTear' is not a complete spawnable item prefab.");
                return null;
            }

            // The clone is parented under the inactive container, so it is inactive in the
            // hierarchy and its components do not start running.
            GameObject prefab = UnityEngine.Object.Instantiate(source, EnsurePrefabContainer().transform);
            prefab.name = PrefabName;

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning(
                    "Could not create FLG_TamingOrb: source item has no ItemDrop component.");
                // The partly built clone is destroyed, so a failure leaves nothing under the
                // container.
                UnityEngine.Object.Destroy(prefab);
                return null;
            }

            ConfigureItemData(itemDrop);
            ConfigureVisual(prefab, itemDrop);
            _prefab = prefab;
            return _prefab;
        }

        /// <summary>
        /// The container is created once, inactive, and kept across scene loads, so the cloned
        /// prefab survives with it.
        /// </summary>
        private static GameObject EnsurePrefabContainer()
        {
            if (_prefabContainer != null)
                return _prefabContainer;

            _prefabContainer = new GameObject("FeedLikeGrandma Prefabs");
            _prefabContainer.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_prefabContainer);
            return _prefabContainer;
        }

        /// <summary>
        /// Turns the clone's shared data into a single-stack, weighted, non-durable misc item. The
        /// tinted icon is created once and reused on later calls. The shared data is recorded as
        /// the taming orb's and removed from the non-taming cache.
        /// </summary>
        private static void ConfigureItemData(ItemDrop itemDrop)
        {
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            shared.m_name = "$flg_taming_orb";
            shared.m_description = "$flg_taming_orb_description";
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_useDurability = false;
            shared.m_maxDurability = 0f;
            shared.m_canBeReparied = false;
            shared.m_destroyBroken = false;

            Sprite sourceIcon = shared.m_icons != null && shared.m_icons.Length > 0
                ? shared.m_icons[0]
                : null;
            if (_icon == null)
                _icon = CreateTintedIcon(sourceIcon, TamingOrbGreen);
            if (_icon != null)
                shared.m_icons = new[] { _icon };
            ResetIconVariants(shared);
            // Only one variant exists, so variant 0 is the only valid value. The renewal check and
            // NormalizeWorldItemVariant rely on that.
            shared.m_variants = 1;
            itemDrop.m_itemData.m_variant = 0;
            _tamingOrbSharedData = shared;
            NonTamingOrbSharedData.Remove(shared);
        }

        private static void ConfigureVisual(GameObject prefab, ItemDrop itemDrop)
        {
            EnsureRootZNetView(prefab);
            TintDragonTearCoreMeshes(prefab, TamingOrbGreen);
            // The drop prefab points at the clone itself, so a dropped orb spawns as the orb and
            // not as the source item.
            itemDrop.m_itemData.m_dropPrefab = prefab;
            itemDrop.m_itemData.m_variant = 0;
        }

        internal static void NormalizeWorldItemVariant(ItemDrop itemDrop)
        {
            if (itemDrop == null || !IsTamingOrb(itemDrop.m_itemData))
                return;

            itemDrop.m_itemData.m_variant = 0;
        }

        /// <summary>
        /// Applies only while ZNetView.m_forceDisableInit is set. It matches either by name prefix,
        /// which covers Unity's "(Clone)" suffix, or by the item data being a taming orb.
        /// </summary>
        internal static bool ShouldSkipInventoryCloneWorldAwake(Component component)
        {
            if (!ZNetView.m_forceDisableInit || component == null)
                return false;

            GameObject gameObject = component.gameObject;
            if (gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal))
                return true;

            ItemDrop itemDrop = gameObject.GetComponent<ItemDrop>();
            return itemDrop != null && IsTamingOrb(itemDrop.m_itemData);
        }

        /// <summary>
        /// Adds a persistent network view only when the clone has none at its root.
        /// </summary>
        private static void EnsureRootZNetView(GameObject prefab)
        {
            if (prefab.GetComponent<ZNetView>() != null)
                return;

            ZNetView nview = prefab.AddComponent<ZNetView>();
            nview.m_persistent = true;
            FeedLikeGrandmaPlugin.Log.LogDebug(
                "FLG_TamingOrb: added missing root ZNetView to cloned item prefab.");
        }
    }
}
