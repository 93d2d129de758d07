/*
 * Keeps server-side Orb capture and release transactions in a per-world journal file, and lets a
 * client holding a pending Orb item ask the server for the recorded outcome before the item can be
 * used again. EnsureOrbJournal opens the journal lazily and caches it. Every write goes through
 * SaveOrbRecord, which also updates the in-memory DurableCaptureTargets and
 * SessionFinalOrbTransactions sets. TryHandlePendingOrb sends a recovery query at most every two
 * seconds per transaction. ReceiveOrbRecoveryOnServer repairs or reads the record through
 * RecoverOrbRecord and replies with a state. ReceiveOrbRecoveryOnClient then applies that state to
 * the inventory item through ResolveOrbItem; an outcome that cannot be proven is answered as
 * unknown and leaves the item pending.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        // ---------------------
        // Orb Transaction Journal
        // ---------------------
        // Orb actions cross inventory, routed-RPC, and ZDO persistence boundaries.
        // Each mutation is appended to a file-backed journal before it becomes
        // authoritative. A forced process loss cannot be intercepted, so recovery
        // uses the last durable request/result record before permitting more work.
        // Legacy migration keeps stale actions blocked fail-closed when authority
        // is not recovery-safe.
        // ---------------------

        private static bool EnsureOrbJournal()
        {
            // Only a server with a nonzero world id keeps a journal. Clients, and a world whose
            // uid is 0, get false, which callers such as SaveOrbRecord and
            // HasUnresolvedCaptureForTarget treat as blocking.
            if (!IsOrbServer() || OrbWorldUid() == 0L)
            {
                return false;
            }

            // After the first successful open, the cached instance answers through its IsHealthy
            // flag. A journal that later becomes unhealthy therefore blocks without being
            // reopened.
            if (_orbJournal != null)
            {
                return _orbJournal.IsHealthy;
            }

            // Do not rehash the same captured payloads on every interaction after a
            // storage fault. The owning setup path reports the failure and later
            // explicitly retries with the same fail-closed state transition.
            if (_orbJournalError != null)
            {
                return false;
            }

            // error is set either by TryOpenShared's out parameter or by the catch block, so it
            // has a value on every path that reaches the failure logging below.
            string error;
            try
            {
                long worldUid = OrbWorldUid();
                // Journal files live under the game's local save data path. An empty or whitespace
                // path aborts setup through the catch below instead of writing somewhere
                // unexpected.
                string localSaveDirectory = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
                if (string.IsNullOrWhiteSpace(localSaveDirectory))
                {
                    throw new InvalidOperationException("Valheim local save path is unavailable.");
                }

                // GetFullPath normalises both folders. The primary folder sits under the save data
                // path and the legacy folder under the BepInEx config path, and both use the same
                // per-world file name.
                string primaryDirectory = Path.GetFullPath(Path.Combine(localSaveDirectory, "FeedLikeGrandma", "orb-transactions"));
                string legacyDirectory = Path.GetFullPath(Path.Combine(Paths.ConfigPath, "FeedLikeGrandma", "orb-transactions"));
                // Invariant culture keeps the file name independent of the machine's culture
                // settings; for example, uid 12345 always becomes "12345.journal".
                string fileName = worldUid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".journal";
                // Both paths are stored before opening, so the failure log below can print them
                // even when TryOpenShared fails.
                _orbJournalPath = Path.Combine(primaryDirectory, fileName);
                _orbLegacyJournalPath = Path.Combine(legacyDirectory, fileName);
                // On success, TryOpenShared fills the cached journal and a status text. The info
                // log is wrapped so that a logging exception cannot turn a successful open into a
                // failure.
                if (TamingOrbJournal.TryOpenShared(primaryDirectory, legacyDirectory, worldUid, out _orbJournal, out _orbJournalStorageStatus, out error))
                {
                    try { FeedLikeGrandmaPlugin.Log.LogInfo("Orb journal " + _orbJournalStorageStatus + ": world=" + worldUid + " path=\"" + _orbJournal.FilePath + "\" legacy=\"" + _orbLegacyJournalPath + "\"."); } catch (Exception) { }
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = "Orb journal storage could not be initialized: " + ex.Message;
            }

            // Every failure path ends here. The status becomes "unavailable", and the stored error
            // makes later calls return false at the check above without another open attempt in
            // this method.
            _orbJournalStorageStatus = "unavailable";
            _orbJournalError = error;
            FeedLikeGrandmaPlugin.Log.LogError(
                "Orb journal unavailable; this world's Orb transactions are blocked. " +
                "path=\"" + _orbJournalPath + "\" legacy=\"" + _orbLegacyJournalPath + "\": " + error);
            return false;
        }

        private static bool SaveOrbRecord(TamingOrbJournal.Entry entry)
        {
            // Writes one record through the shared journal. False means nothing was saved, and the
            // caller must keep the transaction unresolved.
            if (!EnsureOrbJournal())
            {
                return false;
            }

            string error;
            if (_orbJournal.TrySave(entry, out error))
            {
                // The in-memory indexes change only after the write succeeded, so
                // DurableCaptureTargets and SessionFinalOrbTransactions never get ahead of what
                // the journal holds.
                UpdateDurableCaptureTarget(entry);
                // A final state written in this session is remembered, so CanUseStoredOutcome
                // trusts it later without recomputing the released-creature proof.
                if (entry.State == "CompletedSuccess" || entry.State == "CompletedFailure")
                {
                    SessionFinalOrbTransactions.Add(entry.TransactionId);
                }
                return true;
            }

            FeedLikeGrandmaPlugin.Log.LogError(
                "Orb journal write failed; transaction " + entry.TransactionId + " remains unresolved: " + error);
            return false;
        }

        private static bool PersistCapture(ServerCaptureTransaction tx, string state, OrbCaptureResult result = null)
        {
            // Builds a capture record from the transaction. The request is always serialized,
            // prepared data only when the prepare succeeded, and the result only when one is
            // passed; missing parts are stored as empty strings. The caller chooses the state,
            // e.g. RecoverOrbRecord passes "CompletedFailure".
            return SaveOrbRecord(new TamingOrbJournal.Entry
            {
                TransactionId = tx.Request.TransactionId,
                OrbId = tx.Request.OrbId,
                Kind = "capture",
                State = state,
                RequestData = tx.Request.Write().GetBase64(),
                PreparedData = tx.Prepared != null && tx.Prepared.Success ? tx.Prepared.Write().GetBase64() : string.Empty,
                ResultData = result == null ? string.Empty : result.Write().GetBase64()
            });
        }

        private static bool PersistReleaseResult(ServerReleaseTransaction tx, OrbReleaseResult result)
        {
            // Release records derive their state from the result: null gives "Reserved", a
            // successful result "CompletedSuccess", and a failed one "CompletedFailure". No
            // prepared data is stored for releases.
            return SaveOrbRecord(new TamingOrbJournal.Entry
            {
                TransactionId = tx.Request.TransactionId,
                OrbId = tx.Request.OrbId,
                Kind = "release",
                State = result == null ? "Reserved" : (result.Success ? "CompletedSuccess" : "CompletedFailure"),
                RequestData = tx.Request.Write().GetBase64(),
                ResultData = result == null ? string.Empty : result.Write().GetBase64()
            });
        }

        private static bool BeginOrbItemTransaction(
            ItemDrop.ItemData item,
            string orbId,
            string txId,
            OrbPendingAction action,
            ZPackage request)
        {
            // Marks the inventory item as pending in the Preparing phase. The marker records the
            // current world uid, the request as base64, and a snapshot of the item taken before
            // any change, which recovery later compares against.
            return TryBeginPendingOrbItem(item, new OrbPendingItemState
            {
                OrbId = orbId,
                TransactionId = txId,
                WorldUid = OrbWorldUid(),
                Action = action,
                Phase = OrbPendingPhase.Preparing,
                RequestData = request.GetBase64(),
                Previous = CaptureOrbItemSnapshot(item)
            });
        }

        private static ItemDrop.ItemData FindTransactionItem(string txId, string orbId)
        {
            // Searches only the local player's inventory, matching transaction, orb and current
            // world uid. With no local player the result is null, so callers report the item as
            // unresolved.
            Player player = Player.m_localPlayer;
            return player == null ? null : FindPendingOrbItem(player.GetInventory(), txId, orbId, OrbWorldUid());
        }

        private static bool ResolveOrbItem(string txId, string orbId, bool success, string preparedData = "")
        {
            // Applies a server-confirmed outcome to the local pending item, then has
            // TryFinishPendingOrbItem retire the pending marker. The checks before the capture
            // write return false without touching the item.
            ItemDrop.ItemData item = FindTransactionItem(txId, orbId);
            OrbPendingItemState state;
            if (item == null || !TryReadPendingOrbItem(item, out state) || state == null)
            {
                return false;
            }

            bool capture = state.Action == OrbPendingAction.Capture;
            // A failed outcome while still Preparing is accepted only if the current snapshot
            // matches the stored Previous snapshot. Any other change means the item was altered,
            // so it stays pending.
            if (!success && state.Phase == OrbPendingPhase.Preparing && !CaptureOrbItemSnapshot(item).Matches(state.Previous))
            {
                return false;
            }

            if (capture && success)
            {
                // Prepared data from the reply takes precedence. An empty argument falls back to
                // the copy kept in the pending state; recovery replies supply the journal's
                // PreparedData here.
                string payloadText = string.IsNullOrEmpty(preparedData) ? state.PreparedData : preparedData;
                OrbCapturePrepared prepared;
                // The prepared block must parse, report success and name this same transaction, so
                // a prepared payload from another capture can never fill this Orb.
                if (string.IsNullOrEmpty(payloadText) ||
                    !OrbCapturePrepared.TryRead(new ZPackage(payloadText), out prepared) ||
                    prepared == null ||
                    !prepared.Success ||
                    prepared.TransactionId != txId)
                {
                    return false;
                }

                string payloadKey;
                // An Orb that already holds a payload must hold exactly this one. A different
                // payload means other contents and nothing is overwritten, while an absent payload
                // key passes.
                if (item.m_customData.TryGetValue(PayloadKey, out payloadKey) &&
                    payloadKey != prepared.Payload)
                {
                    return false;
                }

                // This is the only path that writes item data before finalization.
                // SetOrRemoveCustomData receives the prepared manager state, and the variant is
                // reset to 0 together with the payload.
                item.m_customData[PayloadKey] = prepared.Payload;
                SetOrRemoveCustomData(item, CreatureManagerStateKey, prepared.CreatureManagerState);
                item.m_variant = 0;
            }

            if (!capture && success)
            {
                string payload;
                string manager;
                // A successful release must find the Orb still holding exactly the payload and
                // manager state recorded in Previous. A missing manager key is compared as an
                // empty string, matching how CaptureOrbItemSnapshot records it.
                if (!item.m_customData.TryGetValue(PayloadKey, out payload) ||
                    payload != state.Previous.Payload ||
                    (!item.m_customData.TryGetValue(CreatureManagerStateKey, out manager) ? string.Empty : manager) != state.Previous.CreatureManagerState)
                {
                    return false;
                }
            }

            // A committed capture may stop after irreversibly writing payload and removing
            // temporary markers, but before the durable pending phase can advance.
            // Preserve no partial payload change when the stored prepared fingerprint
            // proves that exact completed outcome; once proven, atomic finalization may
            // safely retire whatever phase/request marker was lost.
            bool recoveringCommittedCapture =
                capture && !success && state.Phase == OrbPendingPhase.Committing;
            // Proof is needed only when the item differs from Previous. An unchanged item in
            // Committing skips this check, and the flag is passed on as it is.
            if (recoveringCommittedCapture && !CaptureOrbItemSnapshot(item).Matches(state.Previous))
            {
                OrbCapturePrepared prepared;
                string payload;
                string manager;
                // The changed item must agree with the stored prepared data. A payload key, if
                // present, must equal the prepared payload, and the manager state, with missing
                // counted as empty, must equal it exactly. Any other change keeps the Orb pending.
                if (!OrbCapturePrepared.TryRead(new ZPackage(state.PreparedData), out prepared) ||
                    prepared == null ||
                    ((item.m_customData.TryGetValue(PayloadKey, out payload) && payload != prepared.Payload) ||
                     ((item.m_customData.TryGetValue(CreatureManagerStateKey, out manager) ? manager : string.Empty) != prepared.CreatureManagerState)))
                {
                    return false;
                }
            }

            // The third argument flags recovery of a committed capture, and the fourth is true
            // only for a successful release. TryFinishPendingOrbItem decides what to clear, and
            // its failure leaves the item pending.
            if (!TryFinishPendingOrbItem(
                    item,
                    state,
                    recoveringCommittedCapture,
                    !capture && success))
            {
                return false;
            }

            // The inventory change is signalled only after finalization succeeded, so a failed
            // resolve leaves no inventory update.
            GameAccess.Changed(Player.m_localPlayer.GetInventory(), false, false);
            return true;
        }

        // ---------------------
        // Resilient Orb RPC Flow
        // ---------------------
        // Clients stay pending until the same-client delayed check can prove a
        // durable capture outcome or a completed release has the exact orb, world,
        // request, and baseline. Uncertainty never rolls back or clones an Orb.
        // ---------------------

        private static bool TryHandlePendingOrb(Player player, ItemDrop.ItemData item)
        {
            // Returns true for every pending item, even when no request is sent, so the caller
            // knows the item was handled here; non-pending items return false.
            if (!HasPendingOrbItem(item))
            {
                return false;
            }

            OrbPendingItemState state;
            // An unreadable state, or one from another world, cannot be recovered. The player is
            // told recovery is blocked, and the item stays pending.
            if (!TryReadPendingOrbItem(item, out state) || state == null || state.WorldUid != OrbWorldUid())
            {
                LogOrbFailure(state == null ? "pending_unreadable" : "pending_world_mismatch", state == null ? string.Empty : state.OrbId, state == null ? string.Empty : state.TransactionId);
                FeedLocalization.Message(player, "$flg_taming_orb_recovery_blocked");
                return true;
            }

            ClientReleaseTransaction releaseTx;
            // A client release entry is dropped if it belongs to another player object, or if a
            // spawn was attempted more than OrbPrepareTimeoutSeconds ago. Dropping it lets the
            // transaction fall through to a server recovery query.
            if (ClientReleaseTransactions.TryGetValue(state.TransactionId, out releaseTx))
            {
                if (!releaseTx.Request.RequesterId.Equals(player.GetZDOID()) ||
                    (releaseTx.SpawnAttempted && Time.realtimeSinceStartup - releaseTx.StartedRealtime > OrbPrepareTimeoutSeconds))
                {
                    ClientReleaseTransactions.Remove(state.TransactionId);
                }
            }

            ClientCaptureTransaction captureTx;
            // Capture entries are dropped only on a requester mismatch. A capture by this player
            // keeps waiting, with no timeout applied here.
            if (ClientCaptureTransactions.TryGetValue(state.TransactionId, out captureTx) &&
                !captureTx.Request.RequesterId.Equals(player.GetZDOID()))
            {
                ClientCaptureTransactions.Remove(state.TransactionId);
            }

            // An in-flight client transaction for this id means the normal RPC flow is still
            // running, so only a pending message is shown.
            if (ClientCaptureTransactions.ContainsKey(state.TransactionId) || ClientReleaseTransactions.ContainsKey(state.TransactionId))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_pending");
                return true;
            }

            // Without a routed RPC instance or a known server peer id there is nobody to ask. The
            // item stays pending with no message.
            if (ZRoutedRpc.instance == null || GameAccess.GetServerPeerID(ZRoutedRpc.instance) == 0L)
            {
                return true;
            }

            float last;
            // Per-transaction throttle: a query within 2 seconds of the last one is skipped. For
            // example, queries at 10.0 s and 11.5 s send one request, and a query at 12.1 s sends
            // again.
            if (OrbRecoveryRequests.TryGetValue(state.TransactionId, out last) &&
                Time.realtimeSinceStartup - last < 2.0f)
            {
                return true;
            }
            // The timestamp is stored before sending. Its key also acts as the ticket that
            // ReceiveOrbRecoveryOnClient requires before accepting a reply.
            OrbRecoveryRequests[state.TransactionId] = Time.realtimeSinceStartup;

            // The field order must match the reads in ReceiveOrbRecoveryOnServer: requester, world
            // uid, transaction, orb, request data, spawned id.
            ZPackage pkg = new ZPackage();
            pkg.Write(player.GetZDOID());
            pkg.Write(state.WorldUid);
            pkg.Write(state.TransactionId);
            pkg.Write(state.OrbId);
            pkg.Write(state.RequestData);
            pkg.Write(state.SpawnedId);
            ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(ZRoutedRpc.instance), OrbRecoveryServerRpc, new object[] { pkg });
            return true;
        }

        private static bool TryRecoverEmptyOrbOnClient(string txId, string orbId, string requestData)
        {
            // Renews an empty Orb's identity after the server confirmed its release. Returns
            // false, leaving everything in place, whenever local work on the same orb could still
            // be running.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            // A capture on the same orb blocks renewal unless it is this very transaction, still
            // waiting for the server's prepare with nothing prepared. That one is removed below.
            foreach (ClientCaptureTransaction active in ClientCaptureTransactions.Values)
            {
                if (active.Request.OrbId == orbId)
                {
                    if (active.Request.TransactionId != txId ||
                        active.Phase != OrbCaptureClientPhase.AwaitServerPrepare ||
                        active.Prepared != null)
                    {
                        return false;
                    }
                }
            }

            // Any client release on this orb blocks renewal, whatever its transaction id.
            foreach (ClientReleaseTransaction active in ClientReleaseTransactions.Values)
            {
                if (active.Request.OrbId == orbId)
                {
                    return false;
                }
            }

            // TryRenewEmptyOrbIdentity performs the inventory change. Only after it succeeds are
            // the client transaction and the recovery ticket dropped.
            if (!TryRenewEmptyOrbIdentity(player.GetInventory(), txId, orbId, OrbWorldUid(), requestData))
            {
                return false;
            }

            ClientCaptureTransactions.Remove(txId);
            OrbRecoveryRequests.Remove(txId);
            GameAccess.Changed(player.GetInventory(), false, false);
            FeedLocalization.Message(player, "$flg_taming_orb_recovered");
            return true;
        }

        private static bool CanRecoverEmptyOrbIdentity(string orbId)
        {
            TamingOrbJournal.Entry entry;
            // Allowed only when the journal holds a blocking release for this orb that
            // OrbReleaseResult accepts as a completed release for an empty Orb.
            if (!EnsureOrbJournal() || !_orbJournal.TryGetBlockingRelease(orbId, out entry) || entry == null || !OrbReleaseResult.IsCompletedReleaseForEmptyOrb(entry, orbId))
            {
                return false;
            }

            // A final failure result needs no world mutation, and an active lock proves
            // one surviving participant. Either object remains authoritative.
            string activeLock;
            // A server lock held by another transaction blocks recovery. A lock held by the
            // release's own transaction is tolerated.
            if (ServerOrbActionLocks.TryGetValue(orbId, out activeLock) && activeLock != entry.TransactionId)
            {
                return false;
            }

            // Any unfinished server capture, or any release without a result, on the same orb also
            // blocks, so renewal never overlaps live server work.
            foreach (ServerCaptureTransaction active in ServerCaptureTransactions.Values)
            {
                if (active.Request.OrbId == orbId && active.Phase != OrbCaptureServerPhase.Completed)
                {
                    return false;
                }
            }

            foreach (ServerReleaseTransaction active in ServerReleaseTransactions.Values)
            {
                if (active.Request.OrbId == orbId && active.Result == null)
                {
                    return false;
                }
            }

            return true;
        }

        private static void ReceiveOrbRecoveryOnServer(long sender, ZPackage pkg)
        {
            // Only the server answers; other peers ignore the request.
            if (!IsOrbServer())
            {
                return;
            }

            try
            {
                // Reads must follow the order written by TryHandlePendingOrb. A short or malformed
                // package throws and is handled by the catch below.
                ZDOID requesterId = pkg.ReadZDOID();
                long worldUid = pkg.ReadLong();
                string txId = pkg.ReadString();
                string orbId = pkg.ReadString();
                string requestData = pkg.ReadString();
                string savedSpawnedId = pkg.ReadString();
                Guid parsedGuid;
                // The request is dropped without a reply unless the sender owns the requester id,
                // the world matches, both ids are 32-digit GUIDs in format "N", and both strings
                // are within their length limits. The client simply asks again after its throttle.
                if (!AuthenticateOrbPlayer(sender, requesterId) || worldUid != OrbWorldUid() ||
                    !Guid.TryParseExact(txId, "N", out parsedGuid) ||
                    !Guid.TryParseExact(orbId, "N", out parsedGuid) ||
                    requestData.Length > 8388608 || savedSpawnedId.Length > CreatureIconSize)
                {
                    return;
                }

                // The default reply is "unknown" with no prepared data, which the client logs as
                // unconfirmed.
                string state = "unknown";
                string recordedRequest = string.Empty;
                TamingOrbJournal.Entry entry;
                // A matching journal record is first repaired by RecoverOrbRecord. Its state is
                // reported only if CanUseStoredOutcome accepts it, and its PreparedData is sent so
                // the client can fill the Orb.
                if (EnsureOrbJournal() && _orbJournal.TryGet(txId, out entry) && entry != null && entry.OrbId == orbId)
                {
                    entry = RecoverOrbRecord(entry, savedSpawnedId);
                    state = CanUseStoredOutcome(entry) ? entry.State : "unknown";
                    recordedRequest = entry.PreparedData;
                }
                else
                {
                    OrbCaptureRequest legacyCapture;
                    TamingOrbJournal.Entry missingRecord;
                    // With no record for this transaction, a valid capture request for the same
                    // ids that CanRecoverEmptyOrbIdentity approves tells the client to renew its
                    // empty Orb. The client's own request is echoed back for that renewal.
                    if (EnsureOrbJournal() && !_orbJournal.TryGet(txId, out missingRecord) &&
                        OrbCaptureRequest.TryRead(new ZPackage(requestData), out legacyCapture) &&
                        legacyCapture != null && IsValidCaptureRequest(legacyCapture) &&
                        legacyCapture.TransactionId == txId && legacyCapture.OrbId == orbId &&
                        CanRecoverEmptyOrbIdentity(orbId))
                    {
                        state = EmptyReleasedOrbRecovery;
                        recordedRequest = requestData;
                    }
                    else
                    {
                        // Releases made by older releases remain recoverable only when the ZDO is
                        // exactly-once marked and its request matches the stored legacy transition.
                        TamingOrbJournal.Entry legacyRelease;
                        OrbReleaseRequest serverRelease;
                        OrbReleaseRequest storedRelease;
                        // This branch needs a verified CompletedSuccess release for the orb, and
                        // the client's request must be a release for the same ids whose payload
                        // and manager state equal the stored request. No prepared data is
                        // returned, since a release resolve does not use it.
                        if (EnsureOrbJournal() && _orbJournal.TryGetBlockingRelease(orbId, out legacyRelease) && legacyRelease != null && legacyRelease.State == "CompletedSuccess" && CanUseStoredOutcome(legacyRelease) &&
                            OrbReleaseRequest.TryRead(new ZPackage(requestData), out serverRelease) &&
                            serverRelease != null && serverRelease.TransactionId == txId &&
                            serverRelease.OrbId == orbId &&
                            OrbReleaseRequest.TryRead(new ZPackage(legacyRelease.RequestData), out storedRelease) &&
                            storedRelease != null && serverRelease.Payload == storedRelease.Payload &&
                            serverRelease.CreatureManagerState == storedRelease.CreatureManagerState)
                        {
                            state = "CompletedSuccess";
                        }
                    }
                }

                // The reply repeats world, transaction and orb so the client can match it, and it
                // is sent even when the state is unknown.
                ZPackage reply = new ZPackage();
                reply.Write(worldUid);
                reply.Write(txId);
                reply.Write(orbId);
                reply.Write(state);
                reply.Write(recordedRequest);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, OrbRecoveryClientRpc, new object[] { reply });
                // Unknown outcomes are also passed to OrbServerReport after the reply is sent.
                if (state == "unknown")
                {
                    OrbServerReport.ObserveUnknownRecovery(txId, orbId);
                }
            }
            catch (Exception ex)
            {
                // A rejected package is only logged, and no reply is sent.
                FeedLikeGrandmaPlugin.Log.LogWarning("Orb recovery request rejected: " + ex.Message);
            }
        }

        private static void ReceiveOrbRecoveryOnClient(long sender, ZPackage pkg)
        {
            // Replies from anyone but the server are ignored.
            if (!IsOrbMessageFromServer(sender))
            {
                return;
            }

            try
            {
                long worldUid = pkg.ReadLong();
                string txId = pkg.ReadString();
                string orbId = pkg.ReadString();
                string state = pkg.ReadString();
                string durablePrepared = pkg.ReadString();
                // Replies for another world, or for a transaction this client holds no ticket for,
                // are ignored.
                if (worldUid != OrbWorldUid() || !OrbRecoveryRequests.ContainsKey(txId))
                {
                    return;
                }

                // The empty-orb branch always returns. If renewal fails, the player sees the
                // blocked message and the ticket stays, so a later interaction can ask again.
                if (state == EmptyReleasedOrbRecovery)
                {
                    if (TryRecoverEmptyOrbOnClient(txId, orbId, durablePrepared))
                    {
                        return;
                    }

                    LogOrbFailure("empty_identity_recovery_unresolved", orbId, txId);
                    if (Player.m_localPlayer != null)
                    {
                        FeedLocalization.Message(Player.m_localPlayer, "$flg_taming_orb_recovery_blocked");
                    }
                    return;
                }

                // Only the two final states resolve the item. Any other state, such as "unknown",
                // "Reserved" or "Committing", skips ResolveOrbItem and is logged as unconfirmed.
                bool success = state == "CompletedSuccess";
                bool resolved = (success || state == "CompletedFailure") &&
                    ResolveOrbItem(txId, orbId, success, durablePrepared);
                // Local transaction entries and the ticket are cleared only after the item was
                // actually resolved.
                if (resolved)
                {
                    ClientCaptureTransactions.Remove(txId);
                    ClientReleaseTransactions.Remove(txId);
                    OrbRecoveryRequests.Remove(txId);
                }
                else
                {
                    LogOrbFailure(
                        success || state == "CompletedFailure" ? "recovery_item_unresolved" : "recovery_outcome_unconfirmed",
                        orbId,
                        txId);
                }

                if (Player.m_localPlayer != null)
                {
                    FeedLocalization.Message(Player.m_localPlayer, resolved ? "$flg_taming_orb_recovered" : "$flg_taming_orb_recovery_blocked");
                }
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("Orb recovery reply rejected: " + ex.Message);
            }
        }

        private static TamingOrbJournal.Entry RecoverOrbRecord(TamingOrbJournal.Entry entry, string savedSpawnedId)
        {
            // Final records are returned unchanged; only non-final records are examined.
            if (entry.State == "CompletedSuccess" || entry.State == "CompletedFailure")
            {
                return entry;
            }

            OrbReleaseRequest release;
            if (entry.Kind == "release" &&
                OrbReleaseRequest.TryRead(new ZPackage(entry.RequestData), out release) &&
                release != null)
            {
                // The client may report the spawned creature as "user:uid"; for example, "123:45"
                // becomes ZDOID(123, 45). A malformed id returns the record untouched and skips
                // the index refresh.
                if (!string.IsNullOrEmpty(savedSpawnedId))
                {
                    string[] parts = savedSpawnedId.Split(':');
                    long user;
                    uint uid;
                    if (parts.Length != 2 ||
                        !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user) ||
                        !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uid))
                    {
                        return entry;
                    }

                    ZDOID savedZdo = new ZDOID(user, uid);
                    // The reported id is cached only if that object proves it was spawned by this
                    // release.
                    if (IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(savedZdo), release))
                    {
                        RecoveredReleaseIds[entry.TransactionId] = savedZdo;
                    }
                }

                // The refresh may rebuild the cache from world data, so the cached id is verified
                // again before a success result is written.
                RefreshReleaseRecoveryIndex(entry.TransactionId);
                ZDOID recoveredId;
                if (RecoveredReleaseIds.TryGetValue(entry.TransactionId, out recoveredId) &&
                    IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(recoveredId), release))
                {
                    ServerReleaseTransaction tx = new ServerReleaseTransaction { Request = release };
                    var success = OrbReleaseResult.SuccessResult(release, recoveredId);
                    // The success result is journaled first. The live transaction and the returned
                    // record change only if that write succeeded; otherwise the original record is
                    // returned.
                    if (PersistReleaseResult(tx, success))
                    {
                        ServerReleaseTransaction active;
                        if (ServerReleaseTransactions.TryGetValue(entry.TransactionId, out active))
                        {
                            active.Result = success;
                        }
                        TamingOrbJournal.Entry updated;
                        if (_orbJournal.TryGet(entry.TransactionId, out updated) && updated != null)
                        {
                            entry = updated;
                        }
                    }
                }
            }
            else if (entry.Kind == "capture")
            {
                OrbCaptureRequest request;
                // A capture still Reserved at recovery is closed as a failure. The result carries
                // only transaction, target and prefab, and any stored prepared data is kept in the
                // record.
                if (entry.State == "Reserved" &&
                    OrbCaptureRequest.TryRead(new ZPackage(entry.RequestData), out request) &&
                    request != null)
                {
                    ServerCaptureTransaction tx = new ServerCaptureTransaction { Request = request };
                    OrbCapturePrepared prepared;
                    if (!string.IsNullOrEmpty(entry.PreparedData) &&
                        OrbCapturePrepared.TryRead(new ZPackage(entry.PreparedData), out prepared))
                    {
                        tx.Prepared = prepared;
                    }

                    var result = new OrbCaptureResult
                    {
                        TransactionId = request.TransactionId,
                        TargetId = request.TargetId,
                        ExpectedPrefab = request.ExpectedPrefab
                    };
                    // After the failure is journaled, a live server transaction is marked
                    // Completed and its lock is released, which frees the orb for new actions.
                    if (PersistCapture(tx, "CompletedFailure", result))
                    {
                        ServerCaptureTransaction active;
                        if (ServerCaptureTransactions.TryGetValue(entry.TransactionId, out active))
                        {
                            active.Result = result;
                            active.Phase = OrbCaptureServerPhase.Completed;
                            ReleaseCaptureLock(active);
                        }
                        TamingOrbJournal.Entry updated;
                        if (_orbJournal.TryGet(entry.TransactionId, out updated) && updated != null)
                        {
                            entry = updated;
                        }
                    }
                }
                else if (entry.State == "Committing")
                {
                    ServerCaptureTransaction active;
                    if (ServerCaptureTransactions.TryGetValue(entry.TransactionId, out active) && active.Phase == OrbCaptureServerPhase.Committing)
                    {
                        ForwardCaptureCommit(active);
                    }
                }
            }

            return entry;
        }

        private static bool IsVerifiedReleasedCreature(ZDO zdo, OrbReleaseRequest request)
        {
            Vector3 releasedAt;
            // Proof requires all of the following: the ready flag is 1, the transaction and orb
            // ids match, the stored origin lies within 0.1 units of the requested spawn position
            // (squared distance below 0.01), and the object's prefab hash equals the payload
            // prefab's stable hash.
            if (zdo != null && zdo.GetInt(ReleaseReadyHash, 0) == 1 && zdo.GetString(ReleaseTransactionHash, string.Empty) == request.TransactionId && zdo.GetString(ReleaseOrbHash, string.Empty) == request.OrbId && zdo.GetVec3(ReleaseOriginHash, out releasedAt) && (releasedAt - request.SpawnPosition).sqrMagnitude < 0.01f)
            {
                CapturedTamePayload capturedPayload;
                // A payload that does not deserialize makes the check fail.
                if (CapturedTamePayload.TryDeserialize(request.Payload, out capturedPayload, false) && capturedPayload != null)
                {
                    return zdo.GetPrefab() == capturedPayload.Prefab.GetStableHashCode();
                }
            }
            return false;
        }

        private static bool CanCaptureReleasedCreature(ZDO zdo)
        {
            // A creature without both release markers is capturable. A marked creature is
            // capturable only once its release is journaled as CompletedSuccess, and an
            // unavailable journal blocks it.
            string txId = zdo.GetString(ReleaseTransactionHash, string.Empty);
            if (string.IsNullOrEmpty(txId) || string.IsNullOrEmpty(zdo.GetString(ReleaseOrbHash, string.Empty)))
            {
                return true;
            }

            TamingOrbJournal.Entry entry;
            return EnsureOrbJournal() && _orbJournal.TryGet(txId, out entry) && entry != null && entry.Kind == "release" && entry.State == "CompletedSuccess";
        }

        private static bool HasUnresolvedCaptureForTarget(ZDOID target)
        {
            // With no journal, every target counts as unresolved, so captures stay blocked.
            if (!EnsureOrbJournal())
            {
                return true;
            }

            // Targets of Reserved or Committing records saved in this session are known from
            // memory without touching the world.
            if (DurableCaptureTargets.ContainsKey(target))
            {
                return true;
            }

            // Otherwise the target's own capture marker is looked up. Any capture record not ended
            // in CompletedFailure counts as unresolved, CompletedSuccess included, while a missing
            // object or marker counts as resolved.
            ZDO zdo = ZDOMan.instance.GetZDO(target);
            string txId = zdo == null ? string.Empty : zdo.GetString(CaptureTransactionHash, string.Empty);
            TamingOrbJournal.Entry entry;
            return txId.Length > 0 && _orbJournal.TryGet(txId, out entry) && entry != null &&
                   entry.Kind == "capture" && entry.State != "CompletedFailure";
        }

        private static void RefreshReleaseRecoveryIndex(string txId)
        {
            ZDOID cachedId;
            // A cached id whose object still exists is kept without scanning.
            if (RecoveredReleaseIds.TryGetValue(txId, out cachedId) && ZDOMan.instance.GetZDO(cachedId) != null)
            {
                return;
            }

            // Full scans run at most once every 10 seconds. Within that window a stale or missing
            // entry stays as it is.
            if (Time.realtimeSinceStartup - _lastReleaseRecoveryScan < 10f)
            {
                return;
            }

            _lastReleaseRecoveryScan = Time.realtimeSinceStartup;
            // The cache is rebuilt from every object carrying a release transaction string. If two
            // objects carry the same id, the later one in iteration order wins.
            RecoveredReleaseIds.Clear();
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, ReleaseTransactionHash))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null)
                {
                    RecoveredReleaseIds[zdo.GetString(ReleaseTransactionHash, string.Empty)] = id;
                }
            }
        }

        private static void UpdateDurableCaptureTarget(TamingOrbJournal.Entry entry)
        {
            OrbCaptureRequest request;
            // Only capture records with a readable request affect the target index.
            if (entry.Kind != "capture" || !OrbCaptureRequest.TryRead(new ZPackage(entry.RequestData), out request) || request == null)
            {
                return;
            }

            // Reserved and Committing records claim the target for this transaction.
            if (entry.State == "Reserved" || entry.State == "Committing")
            {
                DurableCaptureTargets[request.TargetId] = entry.TransactionId;
                return;
            }

            string transaction;
            // Any other state frees the target only if this same transaction holds it, so a
            // finishing older record cannot free a newer claim.
            if (DurableCaptureTargets.TryGetValue(request.TargetId, out transaction) && transaction == entry.TransactionId)
            {
                DurableCaptureTargets.Remove(request.TargetId);
            }
        }

        private static bool CanUseStoredOutcome(TamingOrbJournal.Entry entry)
        {
            // Before this release any uncertain persisted write blocked the whole
            // world. If a completed record predates this session's no-reset
            // initialization guarantee, recompute its object-specific proof now.
            if (entry.State != "CompletedSuccess" ||
                SessionFinalOrbTransactions.Contains(entry.TransactionId))
            {
                // Every state other than CompletedSuccess passes straight through, as do successes
                // written in this session.
                return true;
            }

            // A release success from before this session is trusted only while a world object
            // still proves it through IsVerifiedReleasedCreature.
            if (entry.Kind == "release")
            {
                OrbReleaseRequest release;
                if (!OrbReleaseRequest.TryRead(new ZPackage(entry.RequestData), out release) || release == null)
                {
                    return false;
                }

                RefreshReleaseRecoveryIndex(entry.TransactionId);
                ZDOID releaseZdo;
                return RecoveredReleaseIds.TryGetValue(entry.TransactionId, out releaseZdo) &&
                    IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(releaseZdo), release);
            }

            // Capture successes from before this session are not trusted.
            return false;
        }

        private static bool HandleRecordedCaptureRequest(long peer, OrbCaptureRequest request)
        {
            // Returns true when the request was answered or rejected here, and false when the
            // caller may start a new capture. With no journal, the peer receives a blocked
            // failure.
            if (!EnsureOrbJournal())
            {
                SendCapturePreparedToPeer(peer, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                LogOrbFailure("capture_journal_unavailable", request.OrbId, request.TransactionId);
                return true;
            }

            TamingOrbJournal.Entry entry;
            if (_orbJournal.TryGet(request.TransactionId, out entry) && entry != null)
            {
                // A repeated request is answered with the stored result only if its serialization
                // equals the recorded request exactly and a result exists. Otherwise the peer
                // receives nothing, and only a log line is written.
                if (entry.RequestData == request.Write().GetBase64() &&
                    !string.IsNullOrEmpty(entry.ResultData) &&
                    CanUseStoredOutcome(entry))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, CaptureResultClientRpc, new object[] { new ZPackage(entry.ResultData) });
                }
                else
                {
                    LogOrbFailure("recorded_capture_unresolved", request.OrbId, request.TransactionId);
                }
                return true;
            }

            TamingOrbJournal.Entry blocking;
            // A blocking record of another action on this orb rejects the capture. RecoverEmptyOrb
            // tells the client whether it may ask for identity renewal.
            if (!_orbJournal.TryGetBlockingAction(request.OrbId, "capture", out blocking))
            {
                return false;
            }

            OrbCapturePrepared prepared = OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked"));
            prepared.RecoverEmptyOrb = CanRecoverEmptyOrbIdentity(request.OrbId);
            SendCapturePreparedToPeer(peer, prepared);
            LogOrbFailure("capture_blocked_by_record", request.OrbId, request.TransactionId);
            return true;
        }

        private static bool HandleRecordedReleaseRequest(long peer, OrbReleaseRequest request)
        {
            // Same contract as the capture handler: true means handled here, false lets a new
            // release proceed.
            if (!EnsureOrbJournal())
            {
                SendReleaseApprovalToPeer(peer, OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                LogOrbFailure("release_journal_unavailable", request.OrbId, request.TransactionId);
                return true;
            }

            TamingOrbJournal.Entry entry;
            if (_orbJournal.TryGet(request.TransactionId, out entry) && entry != null)
            {
                // Replays are exact: the serialized request must equal the stored one, and a
                // result must be recorded and usable.
                if (entry.RequestData == request.Write().GetBase64() &&
                    !string.IsNullOrEmpty(entry.ResultData) &&
                    CanUseStoredOutcome(entry))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReleaseResultClientRpc, new object[] { new ZPackage(entry.ResultData) });
                }
                else
                {
                    LogOrbFailure("recorded_release_unresolved", request.OrbId, request.TransactionId);
                }
                return true;
            }

            TamingOrbJournal.Entry blocking;
            if (!_orbJournal.TryGetBlockingAction(request.OrbId, "release", out blocking))
            {
                return false;
            }

            // A blocking completed release is replayed as success for this new request only when
            // it is trusted and its payload and manager state match. The reply reuses the stored
            // spawned id.
            bool completedLegacy = blocking != null && blocking.Kind == "release" && blocking.State == "CompletedSuccess";
            bool trustedLegacy = completedLegacy && CanUseStoredOutcome(blocking);
            OrbReleaseRequest storedRelease;
            OrbReleaseResult legacyResult;
            if (trustedLegacy &&
                OrbReleaseRequest.TryRead(new ZPackage(blocking.RequestData), out storedRelease) &&
                storedRelease != null && storedRelease.Payload == request.Payload &&
                storedRelease.CreatureManagerState == request.CreatureManagerState &&
                OrbReleaseResult.TryRead(new ZPackage(blocking.ResultData), out legacyResult) &&
                legacyResult != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReleaseResultClientRpc, new object[] {
                    OrbReleaseResult.SuccessResult(request, legacyResult.SpawnedId).Write()
                });
            }
            else
            {
                SendReleaseApprovalToPeer(peer, OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                // The reason names the first check that failed: no completed release, an unproven
                // outcome, or a mismatched request.
                LogOrbFailure(
                    !completedLegacy ? "release_blocked_by_record" :
                    !trustedLegacy ? "release_outcome_unconfirmed" :
                    "release_record_mismatch",
                    request.OrbId,
                    request.TransactionId);
                // Only completed releases are passed to OrbServerReport, together with whether
                // they were trusted.
                if (completedLegacy)
                {
                    OrbServerReport.Observe(request, blocking, trustedLegacy);
                }
            }
            return true;
        }

        // ---------------------
        // Orb Transaction Diagnostics
        // ---------------------

        internal static void SetOrbServerDiagnosticsEnabled(bool enabled)
        {
            // Diagnostics state is owned by OrbServerReport; this only forwards the switch.
            OrbServerReport.SetEnabled(enabled);
        }

        private static void ResetOrbDiagnosticSession()
        {
            // Clears both the report and the per-reason throttle, so each reason is logged again
            // in the new session.
            OrbServerReport.Reset();
            OrbFailureLogTimes.Clear();
        }

        private static void LogOrbFailure(string reason, string orbId = "", string transactionId = "")
        {
            try
            {
                // Each reason is logged at most once per OrbPrepareTimeoutSeconds. The throttle is
                // keyed by reason, not by orb, so other orbs failing for the same reason inside
                // that window are not logged.
                float now = Time.realtimeSinceStartup;
                float last;
                if (OrbFailureLogTimes.TryGetValue(reason, out last) && now - last < OrbPrepareTimeoutSeconds)
                {
                    return;
                }
                OrbFailureLogTimes[reason] = now;
                // Only the world uid and the ids formatted by OrbServerReport are logged, never
                // payloads. Any exception is swallowed so that logging cannot interrupt the Orb
                // flow.
                FeedLikeGrandmaPlugin.Log.LogWarning(
                    "[OrbFailure] reason=" + reason +
                    " world=" + OrbWorldUid() +
                    " orb=" + OrbServerReport.GuidText(orbId) +
                    " transaction=" + OrbServerReport.GuidText(transactionId) +
                    "; contents protected");
            }
            catch (Exception) { }
        }

        // ---------------------
        // Pending Orb Item Authority
        // ---------------------
        // A temporary custom-data state lets the server-side Orb and linked
        // serialized creature become one transaction. The phase persists first,
        // the irreversible Orb write is transactional, and recovery uses the exact
        // request/prepared fingerprints to confirm or restore local memory.
        // ---------------------

        private static bool HasPendingOrbItem(ItemDrop.ItemData item)
        {
            // The key's presence alone marks the item pending, even when its value cannot be read.
            return item != null && item.m_customData.ContainsKey(PendingOrbItemKey);
        }

        private static bool TryReadPendingOrbItem(ItemDrop.ItemData item, out OrbPendingItemState state)
        {
            state = null;
            string text;
            // False for a null item, a missing key, or text that fails to deserialize. State stays
            // null when the item or the key is missing.
            return item != null && item.m_customData.TryGetValue(PendingOrbItemKey, out text) && OrbPendingItemState.TryDeserialize(text, out state);
        }

        private static OrbItemSnapshot CaptureOrbItemSnapshot(ItemDrop.ItemData item)
        {
            string payload;
            // Absent keys are stored as a false flag plus an empty string, so a missing key and an
            // empty value stay distinguishable. Variant and stack are captured too, for Matches to
            // compare.
            bool hadPayload = item.m_customData.TryGetValue(PayloadKey, out payload);
            string manager;
            bool hadManager = item.m_customData.TryGetValue(CreatureManagerStateKey, out manager);
            return new OrbItemSnapshot
            {
                HadPayload = hadPayload,
                Payload = payload ?? string.Empty,
                HadCreatureManagerState = hadManager,
                CreatureManagerState = manager ?? string.Empty,
                Variant = item.m_variant,
                Stack = item.m_stack
            };
        }

        private static bool TryBeginPendingOrbItem(ItemDrop.ItemData item, OrbPendingItemState state)
        {
            string text;
            // A marker is written only for an item that is not already pending, starts in
            // Preparing, carries the expected orb identity, still matches the state's snapshot,
            // and serializes. A second begin on the same item therefore fails.
            if (item == null || state == null || HasPendingOrbItem(item) ||
                state.Phase != OrbPendingPhase.Preparing ||
                !HasOrbItemIdentity(item, state.OrbId) ||
                !CaptureOrbItemSnapshot(item).Matches(state.Previous) ||
                !state.TrySerialize(out text))
            {
                return false;
            }

            item.m_customData[PendingOrbItemKey] = text;
            return true;
        }
    }
}
