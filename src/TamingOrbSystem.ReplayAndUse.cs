/*
 * Manages the taming orb's transaction records, its item state and creature data. On the server,
 * recorded capture and release requests are resolved against the journal: a stored result is
 * replayed when it is the same request and its outcome can be trusted, a request is refused when
 * another record blocks that orb, and false is returned so normal processing can go ahead. On the
 * client, a pending marker in the orb's custom data holds a snapshot of the orb taken before a
 * transaction starts. Later calls must begin, update and finish that marker in order, and each
 * call checks the orb identity, the snapshot and the request data again. Using an orb, by
 * targeting a creature or by the player's own use action, leads to capture or release after local
 * checks. Creature state is copied into a payload on capture and written back onto the spawned
 * creature on release.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Keeps DurableCaptureTargets mapped from target id to the transaction that holds it while
        /// a capture is Reserved or Committing. Entries that are not captures, or whose request
        /// data cannot be read, are ignored.
        /// </summary>
        private static void UpdateDurableCaptureTarget(TamingOrbJournal.Entry entry)
        {
            OrbCaptureRequest request;
            if (entry.Kind != TamingOrbJournal.Capture ||
                !OrbCaptureRequest.TryRead(new ZPackage(entry.RequestData), out request) || request == null)
                return;
            if (entry.State == TamingOrbJournal.Reserved || entry.State == TamingOrbJournal.Committing)
            {
                // The indexer replaces any transaction already mapped to this target, so the
                // latest reserving entry owns it.
                DurableCaptureTargets[request.TargetId] = entry.TransactionId;
            }
            else
            {
                string transaction;
                // An entry in any other state removes the mapping only while the mapping still
                // names its own transaction. A finishing older entry therefore cannot drop a newer
                // transaction's reservation of the same target.
                if (DurableCaptureTargets.TryGetValue(request.TargetId, out transaction) &&
                    transaction == entry.TransactionId)
                    DurableCaptureTargets.Remove(request.TargetId);
            }
        }

        /// <summary>
        /// Any state other than CompletedSuccess counts as usable, as does a success finalized
        /// during this session. A success from an earlier session can be confirmed only for a
        /// release, by looking up its recovered spawn and checking it against the recorded request.
        /// Earlier-session capture successes return false.
        /// </summary>
        private static bool CanUseStoredOutcome(TamingOrbJournal.Entry entry)
        {
            if (entry.State != TamingOrbJournal.CompletedSuccess ||
                SessionFinalOrbTransactions.Contains(entry.TransactionId))
                return true;
            if (entry.Kind == TamingOrbJournal.Release)
            {
                OrbReleaseRequest request;
                if (!OrbReleaseRequest.TryRead(new ZPackage(entry.RequestData), out request) || request == null)
                    return false;
                // The recovery index for this transaction is refreshed before RecoveredReleaseIds
                // is read on the next lines.
                RefreshReleaseRecoveryIndex(entry.TransactionId);
                ZDOID releaseId;
                return RecoveredReleaseIds.TryGetValue(entry.TransactionId, out releaseId) &&
                    IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(releaseId), request);
            }
            return false;
        }

        /// <summary>
        /// Returns true when this method has answered or deliberately ignored the request. Returns
        /// false only when the journal is available, holds no entry for this transaction and holds
        /// no blocking action for this orb, so the caller goes on with a normal capture.
        /// </summary>
        private static bool HandleRecordedCaptureRequest(long peer, OrbCaptureRequest request)
        {
            // Without a journal the request is refused outright rather than processed with nothing
            // recorded.
            if (!EnsureOrbJournal())
            {
                SendCapturePreparedToPeer(peer,
                    OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                LogOrbFailure("capture_journal_unavailable", request.OrbId, request.TransactionId);
                return true;
            }
            TamingOrbJournal.Entry existing;
            if (_orbJournal.TryGet(request.TransactionId, out existing) && existing != null)
            {
                // A replay needs the resent request to serialize to exactly the stored base64
                // text, a stored result, and a usable outcome. If any of these fails, the peer
                // gets no reply and only a throttled warning is logged.
                if (existing.RequestData == request.Write().GetBase64() &&
                    !string.IsNullOrEmpty(existing.ResultData) && CanUseStoredOutcome(existing))
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, CaptureResultClientRpc, new object[]
                    {
                        new ZPackage(existing.ResultData)
                    });
                else
                    LogOrbFailure("recorded_capture_unresolved", request.OrbId, request.TransactionId);
                return true;
            }
            TamingOrbJournal.Entry blocker;
            // Another journal action on the same orb blocks a new capture, even though this
            // transaction id is new.
            if (!_orbJournal.TryGetBlockingAction(request.OrbId, TamingOrbJournal.Capture, out blocker))
                return false;
            OrbCapturePrepared blocked = OrbCapturePrepared.Failure(
                request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked"));
            // The refusal tells the client whether the empty orb's identity can be recovered,
            // based on the orb id.
            blocked.RecoverEmptyOrb = CanRecoverEmptyOrbIdentity(request.OrbId);
            SendCapturePreparedToPeer(peer, blocked);
            LogOrbFailure("capture_blocked_by_record", request.OrbId, request.TransactionId);
            return true;
        }

        /// <summary>
        /// Follows the same three steps as the capture handler. It differs when another record
        /// blocks the orb: if that record is a confirmed successful release of the same payload,
        /// the handler answers with success instead of refusing.
        /// </summary>
        private static bool HandleRecordedReleaseRequest(long peer, OrbReleaseRequest request)
        {
            if (!EnsureOrbJournal())
            {
                SendReleaseApprovalToPeer(peer,
                    OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                LogOrbFailure("release_journal_unavailable", request.OrbId, request.TransactionId);
                return true;
            }
            TamingOrbJournal.Entry existing;
            if (_orbJournal.TryGet(request.TransactionId, out existing) && existing != null)
            {
                if (existing.RequestData == request.Write().GetBase64() &&
                    !string.IsNullOrEmpty(existing.ResultData) && CanUseStoredOutcome(existing))
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReleaseResultClientRpc, new object[]
                    {
                        new ZPackage(existing.ResultData)
                    });
                else
                    LogOrbFailure("recorded_release_unresolved", request.OrbId, request.TransactionId);
                return true;
            }
            TamingOrbJournal.Entry blocker;
            if (!_orbJournal.TryGetBlockingAction(request.OrbId, TamingOrbJournal.Release, out blocker))
                return false;
            // Only a successful release counts as completed; any other blocking record is a plain
            // block.
            bool completed = blocker != null && blocker.Kind == TamingOrbJournal.Release &&
                blocker.State == TamingOrbJournal.CompletedSuccess;
            bool resultIsConfirmed = completed && CanUseStoredOutcome(blocker);
            OrbReleaseRequest recordedRequest;
            OrbReleaseResult recordedResult;
            // For example, a retry arrives under a new transaction id after the first release
            // already spawned the creature. If the payload and manager state match the recorded
            // request, the peer gets a success result for the new request that carries the
            // recorded SpawnedId, so no second creature is spawned.
            if (resultIsConfirmed &&
                OrbReleaseRequest.TryRead(new ZPackage(blocker.RequestData), out recordedRequest) &&
                recordedRequest != null &&
                recordedRequest.Payload == request.Payload &&
                recordedRequest.CreatureManagerState == request.CreatureManagerState &&
                OrbReleaseResult.TryRead(new ZPackage(blocker.ResultData), out recordedResult) &&
                recordedResult != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReleaseResultClientRpc, new object[]
                {
                    OrbReleaseResult.SuccessResult(request, recordedResult.SpawnedId).Write()
                });
            }
            else
            {
                SendReleaseApprovalToPeer(peer,
                    OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                // The reason is chosen in order. A record that is not completed gives
                // release_blocked_by_record. A completed one whose outcome cannot be confirmed
                // gives release_outcome_unconfirmed. A confirmed one whose request differs, or
                // whose data cannot be read, gives release_record_mismatch.
                LogOrbFailure(
                    !completed ? "release_blocked_by_record" :
                        !resultIsConfirmed ? "release_outcome_unconfirmed" : "release_record_mismatch",
                    request.OrbId, request.TransactionId);
                // Only completed blockers are passed to the server report, together with whether
                // their outcome was confirmed.
                if (completed)
                    OrbServerReport.Observe(request, blocker, resultIsConfirmed);
            }
            return true;
        }

        internal static void SetOrbServerDiagnosticsEnabled(bool enabled)
        {
            OrbServerReport.SetEnabled(enabled);
        }

        private static void ResetOrbDiagnosticSession()
        {
            OrbServerReport.Reset();
            OrbFailureLogTimes.Clear();
        }

        /// <summary>
        /// Throttles warnings per reason: a reason already logged less than
        /// OrbPrepareTimeoutSeconds ago is dropped. With a timeout of T seconds, a reason logged at
        /// 100 s stays silent until 100 + T s. Ids pass through GuidText, and any exception is
        /// swallowed so logging cannot break the handler that calls it.
        /// </summary>
        private static void LogOrbFailure(string reason, string orbId = "", string transactionId = "")
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                float last;
                if (OrbFailureLogTimes.TryGetValue(reason, out last) && now - last < OrbPrepareTimeoutSeconds)
                    return;
                // The timestamp is updated only when a warning is actually written, so the window
                // counts from the last emitted line, not from the last suppressed attempt.
                OrbFailureLogTimes[reason] = now;
                FeedLikeGrandmaPlugin.Log.LogWarning(
                    "[OrbFailure] reason=" + reason + " world=" + OrbWorldUid() +
                    " orb=" + OrbServerReport.GuidText(orbId) +
                    " transaction=" + OrbServerReport.GuidText(transactionId) + "; contents protected");
            }
            catch (Exception) { }
        }

        private static bool HasPendingOrbItem(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData.ContainsKey(PendingOrbItemKey);
        }

        /// <summary>
        /// Returns false for a null item, a missing marker or data that fails to deserialize; in
        /// the first two cases state stays null.
        /// </summary>
        private static bool TryReadPendingOrbItem(ItemDrop.ItemData item, out OrbPendingItemState state)
        {
            state = null;
            string data;
            return item != null && item.m_customData.TryGetValue(PendingOrbItemKey, out data) &&
                OrbPendingItemState.TryDeserialize(data, out state);
        }

        /// <summary>
        /// Records whether each key existed separately from its value, so an absent key and a key
        /// holding an empty string can be told apart when restoring. The item must not be null.
        /// </summary>
        private static OrbItemSnapshot CaptureOrbItemSnapshot(ItemDrop.ItemData item)
        {
            string payload; bool hadPayload = item.m_customData.TryGetValue(PayloadKey, out payload);
            string manager; bool hadManager = item.m_customData.TryGetValue(CreatureManagerStateKey, out manager);
            return new OrbItemSnapshot
            {
                HadPayload = hadPayload, Payload = payload ?? string.Empty,
                HadCreatureManagerState = hadManager, CreatureManagerState = manager ?? string.Empty,
                Variant = item.m_variant, Stack = item.m_stack
            };
        }

        /// <summary>
        /// Writes the marker only when all of these hold: the item has no marker yet, the state is
        /// still in Preparing, the orb identity matches, and the item as it is now equals the
        /// snapshot in the state. The stored snapshot therefore always describes the item at the
        /// moment it was marked.
        /// </summary>
        private static bool TryBeginPendingOrbItem(ItemDrop.ItemData item, OrbPendingItemState state)
        {
            string serialized;
            if (item == null || state == null || HasPendingOrbItem(item) ||
                state.Phase != OrbPendingPhase.Preparing || !HasOrbItemIdentity(item, state.OrbId) ||
                !CaptureOrbItemSnapshot(item).Matches(state.Previous) ||
                !state.TrySerialize(out serialized))
                return false;
            item.m_customData[PendingOrbItemKey] = serialized;
            return true;
        }

        /// <summary>
        /// Replaces the stored state only as a forward step. Identity, snapshot and request data
        /// must stay the same. The phase may leave Preparing, but any other phase may only be
        /// rewritten with itself. PreparedData and SpawnedId cannot change once set. For example, a
        /// stored Preparing state with empty PreparedData accepts an update that adds PreparedData,
        /// and a later update with different PreparedData is refused.
        /// </summary>
        private static bool TryUpdatePendingOrbItem(ItemDrop.ItemData item, OrbPendingItemState state)
        {
            OrbPendingItemState stored; string serialized;
            if (state == null || !TryReadPendingOrbItem(item, out stored) || stored == null ||
                !stored.MatchesIdentity(state) || !HasOrbItemIdentity(item, state.OrbId) ||
                !stored.Previous.Matches(state.Previous) ||
                !stored.RequestData.Equals(state.RequestData, StringComparison.Ordinal) ||
                (stored.Phase != OrbPendingPhase.Preparing && stored.Phase != state.Phase) ||
                (!string.IsNullOrEmpty(stored.PreparedData) &&
                    !stored.PreparedData.Equals(state.PreparedData, StringComparison.Ordinal)) ||
                (!string.IsNullOrEmpty(stored.SpawnedId) &&
                    !stored.SpawnedId.Equals(state.SpawnedId, StringComparison.Ordinal)) ||
                !state.TrySerialize(out serialized))
                return false;
            item.m_customData[PendingOrbItemKey] = serialized;
            return true;
        }

        /// <summary>
        /// Returns null when no item carries this orb id, or when two or more do, so an ambiguous
        /// duplicate is never chosen. The single match must also carry a pending state for the same
        /// world, transaction and orb. The inventory must not be null.
        /// </summary>
        private static ItemDrop.ItemData FindPendingOrbItem(
            Inventory inventory, string transactionId, string orbId, long worldUid)
        {
            ItemDrop.ItemData match = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!HasOrbItemIdentity(item, orbId)) continue;
                if (match != null) return null;
                match = item;
            }
            OrbPendingItemState state;
            if (match == null || !TryReadPendingOrbItem(match, out state) || state == null ||
                state.WorldUid != worldUid || !state.TransactionId.Equals(transactionId, StringComparison.Ordinal) ||
                !state.OrbId.Equals(orbId, StringComparison.Ordinal))
                return null;
            return match;
        }

        /// <summary>
        /// Recovers an orb from a capture interrupted while Preparing, before any prepared data or
        /// spawn was recorded. The orb must have been empty before, with no payload, no manager
        /// state, a stack of 1 and variant 0, and must be unchanged since. It then gets a fresh
        /// identity and loses its marker, leaving a plain empty orb under a new id.
        /// </summary>
        private static bool TryRenewEmptyOrbIdentity(
            Inventory inventory, string txId, string orbId, long worldUid, string requestData)
        {
            ItemDrop.ItemData match = FindPendingOrbItem(inventory, txId, orbId, worldUid);
            OrbPendingItemState state;
            if (match == null || !TryReadPendingOrbItem(match, out state) || state == null ||
                state.Action != OrbPendingAction.Capture || state.Phase != OrbPendingPhase.Preparing ||
                state.RequestData != requestData || state.PreparedData.Length != 0 || state.SpawnedId.Length != 0 ||
                state.Previous.HadPayload || state.Previous.HadCreatureManagerState || state.Previous.Stack != 1 ||
                state.Previous.Variant != 0 || !CaptureOrbItemSnapshot(match).Matches(state.Previous))
                return false;
            // The "N" format gives 32 hex digits with no hyphens.
            string newIdentity = Guid.NewGuid().ToString("N");
            match.m_customData[OrbIdentityKey] = newIdentity;
            match.m_customData.Remove(PendingOrbItemKey);
            return true;
        }

        /// <summary>
        /// Ends a pending state in one of three ways: restorePrevious rolls the item back to its
        /// snapshot, clearContents empties the item, and neither flag keeps the item's current
        /// contents. Asking for both is refused, and clearContents is accepted only for a release.
        /// The phase is not checked here.
        /// </summary>
        private static bool TryFinishPendingOrbItem(
            ItemDrop.ItemData item, OrbPendingItemState expected, bool restorePrevious, bool clearContents)
        {
            OrbPendingItemState stored;
            if (expected == null || (restorePrevious && clearContents) ||
                !TryReadPendingOrbItem(item, out stored) || stored == null ||
                !stored.MatchesIdentity(expected) || !HasOrbItemIdentity(item, expected.OrbId) ||
                !stored.Previous.Matches(expected.Previous) ||
                !stored.RequestData.Equals(expected.RequestData, StringComparison.Ordinal) ||
                (clearContents && stored.Action != OrbPendingAction.Release))
                return false;
            if (restorePrevious)
            {
                OrbItemSnapshot previous = stored.Previous;
                // Keys that did not exist before the transaction are removed rather than left as
                // empty strings.
                RestoreCustomData(item, PayloadKey, previous.HadPayload, previous.Payload);
                RestoreCustomData(item, CreatureManagerStateKey, previous.HadCreatureManagerState,
                    previous.CreatureManagerState);
                item.m_variant = previous.Variant;
                item.m_stack = previous.Stack;
            }
            else if (clearContents)
            {
                item.m_customData.Remove(PayloadKey);
                item.m_customData.Remove(CreatureManagerStateKey);
                // The emptied orb gets a new identity, so identity checks against the old orb id
                // no longer match this item.
                item.m_customData[OrbIdentityKey] = Guid.NewGuid().ToString("N");
                item.m_variant = 0;
            }
            // The marker is removed on all three paths, and only after the item's contents are
            // settled.
            item.m_customData.Remove(PendingOrbItemKey);
            return true;
        }

        private static void RestoreCustomData(
            ItemDrop.ItemData item, string key, bool hadValue, string previousValue)
        {
            // A key that existed before keeps existing, stored as an empty string if the saved
            // value is null.
            if (hadValue) item.m_customData[key] = previousValue ?? string.Empty;
            else item.m_customData.Remove(key);
        }

        /// <summary>
        /// A null or empty orbId never matches, and the comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool HasOrbItemIdentity(ItemDrop.ItemData item, string orbId)
        {
            string value;
            return item != null && !string.IsNullOrEmpty(orbId) && item.m_customData.TryGetValue(OrbIdentityKey, out value) &&
                value.Equals(orbId, StringComparison.Ordinal);
        }

        internal static void RegisterNetworkRpcs()
        {
            RegisterOrbNetworkRpcsCore();
        }

        /// <summary>
        /// Clears the transactions and the icon pipeline first, then drops both shared-data caches.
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
        /// Removes any recipe named RecipeName before anything else, so repeated calls never leave
        /// duplicates. The prefab is registered whether or not the orb is enabled, but the recipe
        /// is added back only when it is enabled. Disabling therefore removes the recipe on the
        /// next call while existing orb items can still be loaded.
        /// </summary>
        internal static void RegisterPrefabsAndRecipes(ObjectDB objectDb = null)
        {
            if (objectDb is null) objectDb = ObjectDB.instance;
            if (objectDb is null) return;
            objectDb.m_recipes.RemoveAll(recipe => recipe != null && recipe.name == RecipeName);
            GameObject prefab = RegisterPersistentPrefabCore(objectDb);
            if (prefab is null) return;
            if (IsEnabled()) RegisterRecipe(objectDb, prefab);
        }

        /// <summary>
        /// Registers only the prefab and leaves recipes as they are; it does nothing when no
        /// ObjectDB is available.
        /// </summary>
        internal static void RegisterPersistentPrefab(ObjectDB objectDb = null)
        {
            if (objectDb is null) objectDb = ObjectDB.instance;
            if (!(objectDb is null)) RegisterPersistentPrefabCore(objectDb);
        }

        private static GameObject RegisterPersistentPrefabCore(ObjectDB objectDb)
        {
            var prefab = EnsurePrefab();
            if (prefab is null) return null;
            RegisterWithObjectDb(objectDb, prefab);
            // Registration with ZNetScene is skipped when no scene exists yet.
            if (!(ZNetScene.instance is null)) RegisterWithZNetScene(ZNetScene.instance, prefab);
            return prefab;
        }

        /// <summary>
        /// Returns false only for items that are not orbs, leaving those to normal handling. Every
        /// orb use returns true, including use by something other than a player. The order of
        /// checks is: pending orb, local block, disabled, full orb released, and only then capture
        /// of the targeted creature.
        /// </summary>
        internal static bool TryHandleTameableUseItem(Tameable tameable, Humanoid user, ItemDrop.ItemData item)
        {
            if (!IsTamingOrb(item)) return false;
            Player player = user as Player;
            if (player is null) return true;
            if (TryHandlePendingOrb(player, item) || IsOrbUseBlockedLocally(player)) return true;
            if (!IsEnabled())
            {
                FeedLocalization.Message(player, "$flg_taming_orb_disabled");
                return true;
            }
            // An orb that already holds a payload releases its creature, even when used on another
            // creature.
            if (item.m_customData.ContainsKey(PayloadKey))
            {
                TryRelease(player, item);
                return true;
            }
            Character creature = tameable.GetComponentInParent<Character>();
            if (creature == null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_cannot_capture");
                return true;
            }
            TryCapture(player, creature, item);
            return true;
        }

        /// <summary>
        /// The player-side counterpart of the tameable handler. It finds the creature through the
        /// hovered object's parent Character, and asks for the hover creature only when nothing is
        /// hovered. A hovered object with no Character parent therefore gives the "use on tamed"
        /// message.
        /// </summary>
        internal static bool TryHandlePlayerUseItem(Player player, ItemDrop.ItemData item)
        {
            if (player == null || !IsTamingOrb(item)) return false;
            if (TryHandlePendingOrb(player, item) || IsOrbUseBlockedLocally(player)) return true;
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
            GameObject hoverObject = player.GetHoverObject();
            Character creature = hoverObject ? hoverObject.GetComponentInParent<Character>() : player.GetHoverCreature();
            if (creature == null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_use_on_tamed");
                return true;
            }
            TryCapture(player, creature, item);
            return true;
        }

        /// <summary>
        /// Blocks a new use in two cases: when OrbUses refuses this peer at this time, or when any
        /// client capture or release transaction started within the last OrbPrepareTimeoutSeconds.
        /// Without a routed RPC instance nothing is blocked.
        /// </summary>
        private static bool IsOrbUseBlockedLocally(Player player)
        {
            if (ZRoutedRpc.instance == null) return false;
            long peer = GameAccess.PeerId(ZRoutedRpc.instance);
            double requestTime = Time.realtimeSinceStartupAsDouble;
            if (!OrbUses.CanStart(peer, requestTime))
            {
                FeedLocalization.Message(player, OrbBlockToken(peer, requestTime));
                return true;
            }
            // For example, with a timeout of T seconds at time 200, a transaction started at 195
            // still blocks if T is greater than 5. Older transactions before the cutoff are
            // ignored.
            float cutoff = Time.realtimeSinceStartup - OrbPrepareTimeoutSeconds;
            if (!ClientCaptureTransactions.Values.Any(tx => tx.StartedRealtime > cutoff) &&
                !ClientReleaseTransactions.Values.Any(tx => tx.StartedRealtime > cutoff))
                return false;
            FeedLocalization.Message(player, "$flg_taming_orb_pending");
            return true;
        }

        /// <summary>
        /// Adds nothing in the crafting view. The recovery hint for a pending orb comes first,
        /// followed by exactly one of three descriptions: captured creature, unreadable payload, or
        /// empty orb.
        /// </summary>
        internal static void AppendTooltip(ItemDrop.ItemData item, bool crafting, ref string tooltip)
        {
            if (crafting || !IsTamingOrb(item)) return;
            if (HasPendingOrbItem(item))
                tooltip += "\n\n" + FeedLocalization.Text("$flg_taming_orb_recovery_hint");
            CapturedTamePayload payload;
            if (TryReadPayload(item, out payload, true))
            {
                string name = GetPayloadDisplayName(payload);
                tooltip += "\n\n" +
                    FeedLocalization.Format("$flg_taming_orb_tooltip_captured", name) + "\n" +
                    FeedLocalization.Format("$flg_taming_orb_tooltip_level",
                        payload.Level.ToString(CultureInfo.InvariantCulture)) + "\n" +
                    FeedLocalization.Format("$flg_taming_orb_tooltip_hp",
                        payload.Health.ToString("0.#", CultureInfo.InvariantCulture),
                        payload.MaxHealth.ToString("0.#", CultureInfo.InvariantCulture)) + "\n" +
                    FeedLocalization.Text("$flg_taming_orb_tooltip_release");
            }
            else if (item.m_customData.ContainsKey(PayloadKey))
            {
                // The payload key is present but its data could not be read.
                tooltip += "\n\n" + FeedLocalization.Text("$flg_taming_orb_tooltip_invalid");
            }
            else
            {
                tooltip += "\n\n" + FeedLocalization.Text("$flg_taming_orb_tooltip_empty") + "\n" +
                    FeedLocalization.Text("$flg_taming_orb_tooltip_capture");
            }
        }

        /// <summary>
        /// Changes the hover text only for a dropped orb whose payload can be read, adding the
        /// creature's name in parentheses.
        /// </summary>
        internal static string AugmentDroppedItemHoverText(ItemDrop itemDrop, string originalText)
        {
            if (itemDrop is null || !IsTamingOrb(itemDrop.m_itemData)) return originalText;
            CapturedTamePayload payload;
            if (!TryReadPayload(itemDrop.m_itemData, out payload, true)) return originalText;
            return originalText + " (" + GetPayloadDisplayName(payload) + ")";
        }

        /// <summary>
        /// A pending orb returns true, meaning handled. Each rejected check returns false after
        /// showing a message. The checks run in this order: eligibility, distance, prefab name,
        /// ward. nview cannot be null at the final line, because GetCaptureEligibility returns
        /// Invalid for a null view.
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
            string failureMessage = null;
            switch (eligibility)
            {
                case CaptureEligibility.Dead: failureMessage = "$flg_taming_orb_dead"; break;
                case CaptureEligibility.PlayerSpawned: failureMessage = "$flg_taming_orb_player_spawned"; break;
                case CaptureEligibility.NotTamed: failureMessage = "$flg_taming_orb_only_tamed"; break;
                case CaptureEligibility.Allowed: break;
                default: failureMessage = "$flg_taming_orb_cannot_capture"; break;
            }
            if (eligibility != CaptureEligibility.Allowed)
            {
                FeedLocalization.Message(player, failureMessage);
                return false;
            }
            // The same 5-unit reach limits the release raycast in GetReleaseTransform.
            if (Vector3.Distance(player.transform.position, character.transform.position) > CaptureRange)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_too_far");
                return false;
            }
            string creaturePrefabName;
            if (!TryGetPrefabName(character.gameObject, out creaturePrefabName))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_prefab_missing");
                return false;
            }
            if (!FeedWardCompatibility.IsAllowed(player, character.transform.position))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_ward_denied");
                return false;
            }
            return BeginNetworkCapture(player, item, nview.GetZDO().m_uid, creaturePrefabName);
        }

        /// <summary>
        /// The order of checks sets the result. An invalid view wins over everything, and death is
        /// checked before faction or taming, so a dead tamed creature gives Dead rather than
        /// Allowed.
        /// </summary>
        private static CaptureEligibility GetCaptureEligibility(Character character, ZNetView nview)
        {
            if (character is null || nview is null || !nview.IsValid())
                return CaptureEligibility.Invalid;
            if (character.IsDead()) return CaptureEligibility.Dead;
            if (character.m_faction == Character.Faction.PlayerSpawned)
                return CaptureEligibility.PlayerSpawned;
            return character.IsTamed() ? CaptureEligibility.Allowed : CaptureEligibility.NotTamed;
        }

        /// <summary>
        /// The payload is read before the pending check, so a pending orb with unreadable data
        /// reports invalid data rather than pending. The creature prefab is looked up by the
        /// payload's saved name. The ward check uses the computed spawn point, not the player's
        /// position.
        /// </summary>
        private static bool TryRelease(Player player, ItemDrop.ItemData item)
        {
            CapturedTamePayload payload;
            if (!TryReadPayload(item, out payload, true))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_data_invalid");
                return false;
            }
            if (HasPendingOrbItem(item))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_pending");
                return true;
            }
            if (ZNetScene.instance is null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_prefab_database_not_ready");
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(payload.Prefab);
            if (prefab is null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_prefab_named_missing", payload.Prefab);
                return false;
            }
            Vector3 spawnPosition;
            Quaternion spawnRotation;
            GetReleaseTransform(player, out spawnPosition, out spawnRotation);
            if (!FeedWardCompatibility.IsAllowed(player, spawnPosition))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_ward_denied");
                return false;
            }
            string managerState;
            // A missing manager key is sent as an empty string, which matches the empty value a
            // snapshot records for an absent key.
            if (!item.m_customData.TryGetValue(CreatureManagerStateKey, out managerState)) managerState = string.Empty;
            return BeginNetworkRelease(player, item, payload, managerState, prefab, spawnPosition, spawnRotation);
        }

        /// <summary>
        /// The orb counts as enabled exactly when the recipe setting is not blank.
        /// </summary>
        private static bool IsEnabled() { return !string.IsNullOrWhiteSpace(FeedLikeGrandmaPlugin.TamingOrbRecipe.Value); }

        /// <summary>
        /// Time stamps are saved as ages measured against server time, so they can be shifted to a
        /// new time on release. For example, with now = 1,000,000 ticks and lastFeeding = 400,000,
        /// LastFedAgeTicks is 600,000. A release at 5,000,000 then writes 4,400,000. A missing
        /// stamp gives an age of 0, which RestorePayload skips. GrowthElapsed defaults to -1 and
        /// SaddleStamina is -1 without a saddle; both are read as absent on restore.
        /// </summary>
        private static CapturedTamePayload CapturePayload(
            Character character, Tameable tameable, ZNetView nview, string creaturePrefabName)
        {
            ZDO zdo = nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long lastFeeding = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            long spawnTime = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
            string cllcInfusion;
            string cllcExtraEffect;
            FeedCreatureModifierCompatibility.CaptureCllcModifiers(character, out cllcInfusion, out cllcExtraEffect);
            return new CapturedTamePayload
            {
                Prefab = creaturePrefabName,
                Name = zdo.GetString(ZDOVars.s_tamedName, string.Empty),
                Level = Mathf.Max(1, character.GetLevel()),
                Health = Mathf.Max(1f, character.GetHealth()),
                MaxHealth = Mathf.Max(1f, character.GetMaxHealth()),
                HasSaddle = tameable != null && GameAccess.HaveSaddle(tameable),
                Inventory = CaptureInventoryData(zdo),
                LastFedAgeTicks = lastFeeding > 0L ? Math.Max(0L, now - lastFeeding) : 0L,
                SpawnAgeTicks = spawnTime > 0L ? Math.Max(0L, now - spawnTime) : 0L,
                StarProgress = Mathf.Max(0f, zdo.GetFloat(FeedSystem.StarProgressHash, 0f)),
                GrowthElapsed = zdo.GetFloat(FeedSystem.GrowthElapsedHash, -1f),
                CllcEffect = zdo.GetInt(CllcEffectKey, 0),
                CllcInfusion = cllcInfusion,
                CllcExtraEffect = cllcExtraEffect,
                CuisineState = FeedCuisineCompatibility.CaptureState(character, nview),
                OdinHorseHasArmor = LooksLikeOdinHorse(tameable) &&
                    zdo.GetBool(OdinHorseHaveArmorHash, false),
                SaddleStamina = TryGetSaddle(character, tameable, out var existingSaddle) ?
                    Mathf.Clamp(existingSaddle.GetStamina(), 0f, existingSaddle.GetMaxStamina()) : -1f
            };
        }

        /// <summary>
        /// Returns the base64 text of the inventory bytes, or an empty string when there are none.
        /// An inventory stored only as a string throws, and the exception leaves CapturePayload
        /// instead of silently dropping the items.
        /// </summary>
        private static string CaptureInventoryData(ZDO zdo)
        {
            byte[] inventory = zdo.GetByteArray(ZDOVars.s_items);
            if (inventory == null &&
                !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_items, string.Empty)))
                throw new InvalidOperationException(
                    "Creature inventory is not stored in the Valheim 1.0 byte-array format.");
            return inventory == null ? string.Empty : Convert.ToBase64String(inventory);
        }

        /// <summary>
        /// Writes the payload back onto a newly spawned creature. Each ZDO value is set only when
        /// the payload holds a real value: a non-zero effect, a non-empty inventory, positive ages,
        /// positive star progress, or growth of at least 0. Otherwise the spawned defaults stay.
        /// inventory must not be null. Health is clamped between 1 and the restored maximum.
        /// </summary>
        private static void RestorePayload(CapturedTamePayload payload, byte[] inventory, Character character, Tameable tameable, ZNetView nview)
        {
            ZDO zdo = nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            if (payload.CllcEffect != 0) zdo.Set(CllcEffectKey, payload.CllcEffect);
            if (inventory.Length > 0) zdo.Set(ZDOVars.s_items, inventory);
            if (payload.LastFedAgeTicks > 0L) zdo.Set(ZDOVars.s_tameLastFeeding, now - payload.LastFedAgeTicks);
            if (payload.SpawnAgeTicks > 0L) zdo.Set(ZDOVars.s_spawnTime, now - payload.SpawnAgeTicks);
            if (payload.StarProgress > 0f) zdo.Set(FeedSystem.StarProgressHash, payload.StarProgress);
            if (payload.GrowthElapsed >= 0f)
            {
                zdo.Set(FeedSystem.GrowthElapsedHash, payload.GrowthElapsed);
                // The last growth evaluation is stamped with the release time, together with the
                // saved elapsed growth.
                zdo.Set(FeedSystem.GrowthLastEvalHash, now);
            }
            FeedCuisineCompatibility.RestoreState(payload.CuisineState, character, nview);
            character.SetTamed(true);
            character.SetLevel(Mathf.Max(1, payload.Level));
            character.SetMaxHealth(Mathf.Max(1f, payload.MaxHealth));
            character.SetHealth(Mathf.Clamp(payload.Health, 1f, Mathf.Max(1f, payload.MaxHealth)));
            FeedCreatureModifierCompatibility.RestoreCllcModifiers(character, payload.CllcInfusion, payload.CllcExtraEffect);
            if (tameable != null)
            {
                // The name is applied only when it is not blank, using sender 0 and an empty
                // second argument.
                if (!string.IsNullOrWhiteSpace(payload.Name)) GameAccess.RPC_SetName(tameable, 0L, payload.Name, string.Empty);
                if (payload.HasSaddle)
                {
                    // The saddle is recorded both in the ZDO flag and through the tameable.
                    zdo.Set(ZDOVars.s_haveSaddleHash, true);
                    GameAccess.SetSaddle(tameable, true);
                }
                RestoreOdinHorseArmor(payload, tameable, nview, zdo);
            }
            Sadle saddle;
            // Saved stamina is clamped to the maximum of the saddle found now. The -1 sentinel
            // skips this step.
            if (payload.SaddleStamina >= 0f && TryGetSaddle(character, tameable, out saddle))
                zdo.Set(ZDOVars.s_stamina, Mathf.Clamp(payload.SaddleStamina, 0f, saddle.GetMaxStamina()));
        }

        /// <summary>
        /// Aims along the camera's forward direction, or the player's when there is no camera, and
        /// casts 5 units from the eye against ReleaseRaycastMask. A hit at (10, 0, 3) spawns at
        /// (10, 1, 3). A miss spawns one unit ahead of the player's feet and one unit up. Rotation
        /// is always identity.
        /// </summary>
        private static void GetReleaseTransform(Player player, out Vector3 position, out Quaternion rotation)
        {
            Camera camera = !(GameCamera.instance is null) ? GameAccess.GameCameraComponent(GameCamera.instance) : null;
            Vector3 forward = !(camera is null) ? camera.transform.forward : player.transform.forward;
            RaycastHit hit;
            position = Physics.Raycast(player.GetEyePoint(), forward, out hit, ReleaseAimRange, ReleaseRaycastMask)
                ? hit.point + Vector3.up
                : player.transform.position + forward + Vector3.up;
            rotation = Quaternion.identity;
        }

        private static void DestroySpawnedRelease(GameObject spawned)
        {
            ZNetView view = spawned.GetComponent<ZNetView>();
            // A networked spawn has its ownership claimed before the network destroy; an object
            // without a valid view is removed with a plain Unity destroy.
            if (view != null && view.IsValid()) { view.ClaimOwnership(); view.Destroy(); }
            else Object.Destroy(spawned);
        }

        /// <summary>
        /// Uses the tameable's own saddle reference first, and searches the character's children
        /// only when that is missing.
        /// </summary>
        private static bool TryGetSaddle(Character character, Tameable tameable, out Sadle saddle)
        {
            saddle = null;
            if (tameable != null && tameable.m_saddle != null)
            {
                saddle = tameable.m_saddle;
                return true;
            }
            Sadle child = character.GetComponentInChildren<Sadle>();
            if (child is null) return false;
            saddle = child;
            return true;
        }
    }
}
