/*
 * Keeps a per-world durable journal of orb capture and release transactions on the server. It uses
 * that journal, together with a pending-state record stored in the orb item's custom data on the
 * client, to settle transactions whose outcome reply was lost. The server opens the journal
 * lazily, writes each state change through it, and mirrors open capture targets and this session's
 * finished transactions into in-memory collections. A client holding a pending orb sends a
 * throttled recovery request; the server consults the journal, may close stale records, and
 * replies with a state. The client then commits, restores or empties the item, or gives an empty
 * orb a new identity, gated on the item still matching its recorded snapshot or prepared data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Returns whether the journal is usable, opening it at most once: only on the orb server
        /// with a nonzero world uid. A cached instance reports its health, and a failed open is
        /// remembered in _orbJournalError so later calls fail at once without retrying or logging
        /// again. Callers treat false as "block this transaction".
        /// </summary>
        private static bool EnsureOrbJournal()
        {
            if (!IsOrbServer() || OrbWorldUid() == 0L)
            {
                return false;
            }
            if (_orbJournal != null)
            {
                return _orbJournal.IsHealthy;
            }
            if (_orbJournalError != null)
            {
                return false;
            }
            if (TamingOrbJournal.TryOpen(Path.Combine(Paths.ConfigPath, "FeedLikeGrandma", "orb-transactions"), OrbWorldUid(), out _orbJournal, out string error))
            {
                return true;
            }
            _orbJournalError = error;
            FeedLikeGrandmaPlugin.Log.LogError("Orb journal unavailable; transactions are blocked: " + error);
            return false;
        }

        /// <summary>
        /// Writes an entry through the journal and, only when the write succeeds, updates the
        /// in-memory mirrors: the durable capture-target map and, for terminal states, the set of
        /// transactions finalized in this session. On failure neither mirror changes and the
        /// transaction stays unresolved.
        /// </summary>
        private static bool SaveOrbRecord(TamingOrbJournal.Entry entry)
        {
            if (!EnsureOrbJournal())
            {
                return false;
            }
            if (_orbJournal.TrySave(entry, out string error))
            {
                UpdateDurableCaptureTarget(entry);
                if (entry.State == "CompletedSuccess" || entry.State == "CompletedFailure")
                {
                    // Membership here lets CanUseStoredOutcome report a success recorded during
                    // this session without verifying the world again.
                    SessionFinalOrbTransactions.Add(entry.TransactionId);
                }
                return true;
            }
            FeedLikeGrandmaPlugin.Log.LogError("Orb journal write failed; transaction " + entry.TransactionId + " remains unresolved: " + error);
            return false;
        }

        /// <summary>
        /// Builds a capture entry from the server transaction. PreparedData is stored only when
        /// preparation succeeded, and ResultData stays empty until a result is passed, so an early
        /// Reserved record carries only the request.
        /// </summary>
        private static bool PersistCapture(ServerCaptureTransaction tx, string state, OrbCaptureResult result = null)
        {
            return SaveOrbRecord(new TamingOrbJournal.Entry
            {
                TransactionId = tx.Request.TransactionId,
                OrbId = tx.Request.OrbId,
                Kind = "capture",
                State = state,
                RequestData = tx.Request.Write().GetBase64(),
                PreparedData = tx.Prepared?.Success == true ? tx.Prepared.Write().GetBase64() : string.Empty,
                ResultData = result?.Write().GetBase64() ?? string.Empty
            });
        }

        /// <summary>
        /// The release state is derived from the result: no result means Reserved, otherwise
        /// CompletedSuccess or CompletedFailure according to result.Success.
        /// </summary>
        private static bool PersistReleaseResult(ServerReleaseTransaction tx, OrbReleaseResult result)
        {
            return SaveOrbRecord(new TamingOrbJournal.Entry
            {
                TransactionId = tx.Request.TransactionId,
                OrbId = tx.Request.OrbId,
                Kind = "release",
                State = result == null ? "Reserved" : (result.Success ? "CompletedSuccess" : "CompletedFailure"),
                RequestData = tx.Request.Write().GetBase64(),
                ResultData = result?.Write().GetBase64() ?? string.Empty
            });
        }

        /// <summary>
        /// Marks the orb item as pending in the Preparing phase, storing the serialized request and
        /// a snapshot of the item's payload, creature state, variant and stack, so resolution can
        /// later detect outside changes or restore the item.
        /// </summary>
        private static bool BeginOrbItemTransaction(ItemDrop.ItemData item, string orbId, string txId, OrbPendingAction action, ZPackage request)
        {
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

        /// <summary>
        /// Looks only in the local player's inventory; null when there is no local player or no
        /// unique pending match.
        /// </summary>
        private static ItemDrop.ItemData FindTransactionItem(string txId, string orbId)
        {
            Player player = Player.m_localPlayer;
            return player == null ? null : FindPendingOrbItem(player.GetInventory(), txId, orbId, OrbWorldUid());
        }

        /// <summary>
        /// Applies a server outcome to the pending item. A capture success writes the prepared
        /// payload and creature state after checking the transaction id and any existing payload. A
        /// release success requires the original contents to still be present. A capture failure in
        /// Committing restores the snapshot. TryFinishPendingOrbItem then clears the pending
        /// marker, and also empties the orb after a release success. Returns false as soon as any
        /// check fails.
        /// </summary>
        private static bool ResolveOrbItem(string txId, string orbId, bool success, string preparedData = "")
        {
            ItemDrop.ItemData item = FindTransactionItem(txId, orbId);
            if (item == null || !TryReadPendingOrbItem(item, out OrbPendingItemState state) || state == null)
            {
                return false;
            }
            bool capture = state.Action == OrbPendingAction.Capture;
            // A failure while still Preparing leaves nothing to undo, so it is accepted only if
            // the item is unchanged since the snapshot.
            if (!success && state.Phase == OrbPendingPhase.Preparing && !CaptureOrbItemSnapshot(item).Matches(state.Previous))
            {
                return false;
            }
            if (capture && success)
            {
                // Prepared data from the server reply wins over the copy kept in the pending
                // state; an empty argument means use the stored one.
                string data = string.IsNullOrEmpty(preparedData) ? state.PreparedData : preparedData;
                if (string.IsNullOrEmpty(data) || !OrbCapturePrepared.TryRead(new ZPackage(data), out OrbCapturePrepared prepared) || prepared == null || !prepared.Success || prepared.TransactionId != txId)
                {
                    return false;
                }
                // An item already holding a different payload is left alone; an identical payload
                // makes a repeated resolution write the same values again.
                if (item.m_customData.TryGetValue(PayloadKey, out string currentPayload) && currentPayload != prepared.Payload)
                {
                    return false;
                }
                item.m_customData[PayloadKey] = prepared.Payload;
                SetOrRemoveCustomData(item, CreatureManagerStateKey, prepared.CreatureManagerState);
                item.m_variant = 0;
            }
            // A release success empties the orb, so it is allowed only while the payload is
            // present and both payload and creature state (missing counted as empty) still equal
            // the snapshot.
            if (!capture && success &&
                (!item.m_customData.TryGetValue(PayloadKey, out string current) || current != state.Previous.Payload ||
                 (item.m_customData.TryGetValue(CreatureManagerStateKey, out string currentCreatureState) ? currentCreatureState : string.Empty) != state.Previous.CreatureManagerState))
            {
                return false;
            }
            // A capture that failed after reaching Committing may already have written the
            // creature into the item, so the snapshot has to be put back.
            bool restorePrevious = capture && !success && state.Phase == OrbPendingPhase.Committing;
            // If the item no longer matches the snapshot, restoring is allowed only when its
            // contents are exactly this transaction's prepared capture. A missing payload passes,
            // but the creature state, with missing counted as empty, must equal the prepared one.
            if (restorePrevious && !CaptureOrbItemSnapshot(item).Matches(state.Previous))
            {
                if (!OrbCapturePrepared.TryRead(new ZPackage(state.PreparedData), out OrbCapturePrepared prepared) || prepared == null ||
                    (item.m_customData.TryGetValue(PayloadKey, out string committedPayload) && committedPayload != prepared.Payload) ||
                    ((item.m_customData.TryGetValue(CreatureManagerStateKey, out string committedCreatureState) ? committedCreatureState : string.Empty) != prepared.CreatureManagerState))
                {
                    return false;
                }
            }
            // The last flag asks for the orb to be emptied and given a fresh identity, which
            // applies only to a successful release.
            if (!TryFinishPendingOrbItem(item, state, restorePrevious, !capture && success))
            {
                return false;
            }
            GameAccess.Changed(Player.m_localPlayer.GetInventory(), false, false);
            return true;
        }

        /// <summary>
        /// Returns true whenever the item is pending, so the caller does not use it as a normal
        /// orb; false only for an item without a pending marker. A call either shows a blocked or
        /// pending message, silently does nothing, or sends one recovery request to the server.
        /// </summary>
        private static bool TryHandlePendingOrb(Player player, ItemDrop.ItemData item)
        {
            if (!HasPendingOrbItem(item))
            {
                return false;
            }
            // Unreadable pending data, or a record from another world, cannot be recovered in this
            // world.
            if (!TryReadPendingOrbItem(item, out OrbPendingItemState state) || state == null || state.WorldUid != OrbWorldUid())
            {
                FeedLocalization.Message(player, "$flg_taming_orb_recovery_blocked");
                return true;
            }
            if (ClientReleaseTransactions.TryGetValue(state.TransactionId, out ClientReleaseTransaction releasePending))
            {
                // Drops a client release that belongs to another requester, or whose spawn was
                // attempted more than OrbPrepareTimeoutSeconds ago, so recovery can start instead
                // of waiting indefinitely.
                if (!releasePending.Request.RequesterId.Equals(player.GetZDOID()) || (releasePending.SpawnAttempted && Time.realtimeSinceStartup - releasePending.StartedRealtime > OrbPrepareTimeoutSeconds))
                {
                    ClientReleaseTransactions.Remove(state.TransactionId);
                }
            }
            if (ClientCaptureTransactions.TryGetValue(state.TransactionId, out ClientCaptureTransaction pending))
            {
                // A capture from a different requester is dropped; the player's own live captures
                // stay and keep the item reported as pending.
                if (!pending.Request.RequesterId.Equals(player.GetZDOID()))
                {
                    ClientCaptureTransactions.Remove(state.TransactionId);
                }
            }
            if (ClientCaptureTransactions.ContainsKey(state.TransactionId) || ClientReleaseTransactions.ContainsKey(state.TransactionId))
            {
                FeedLocalization.Message(player, "$flg_taming_orb_pending");
                return true;
            }
            // Without a server peer the item simply stays blocked.
            if (ZRoutedRpc.instance == null || GameAccess.GetServerPeerID(ZRoutedRpc.instance) == 0L)
            {
                return true;
            }
            // Recovery requests are throttled to one per transaction every 2 seconds of real time;
            // for example, a call 1.5 s after the last send returns true without sending.
            if (OrbRecoveryRequests.TryGetValue(state.TransactionId, out float lastRequest) && Time.realtimeSinceStartup - lastRequest < 2f)
            {
                return true;
            }
            OrbRecoveryRequests[state.TransactionId] = Time.realtimeSinceStartup;
            // Field order must match what ReceiveOrbRecoveryOnServer reads: requester, world uid,
            // transaction id, orb id, request data, saved spawned id.
            ZPackage request = new ZPackage();
            request.Write(player.GetZDOID());
            request.Write(state.WorldUid);
            request.Write(state.TransactionId);
            request.Write(state.OrbId);
            request.Write(state.RequestData);
            request.Write(state.SpawnedId);
            ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(ZRoutedRpc.instance), OrbRecoveryServerRpc, request);
            return true;
        }

        /// <summary>
        /// Handles the server's empty-released-orb reply. It refuses if any live client transaction
        /// touches this orb, except the same capture still Preparing with no prepared data, and
        /// refuses any client release on it. Otherwise TryRenewEmptyOrbIdentity gives the item a
        /// new orb id, and the transaction and its throttle entry are discarded.
        /// </summary>
        private static bool TryRecoverEmptyOrbOnClient(string txId, string orbId, string requestData)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }
            foreach (ClientCaptureTransaction pending in ClientCaptureTransactions.Values)
            {
                if (pending.Request.OrbId == orbId && (pending.Request.TransactionId != txId || pending.Phase != OrbCaptureClientPhase.Preparing || pending.Prepared != null))
                {
                    return false;
                }
            }
            foreach (ClientReleaseTransaction release in ClientReleaseTransactions.Values)
            {
                if (release.Request.OrbId == orbId)
                {
                    return false;
                }
            }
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

        /// <summary>
        /// Server-side test that an orb whose capture was never journaled may get a new identity.
        /// The orb's blocking journal record must be a completed release that left it empty. No
        /// action lock may name a different transaction, and no in-memory capture or release on the
        /// orb may still be open.
        /// </summary>
        private static bool CanRecoverEmptyOrbIdentity(string orbId)
        {
            if (!EnsureOrbJournal() || !_orbJournal.TryGetBlockingRelease(orbId, out TamingOrbJournal.Entry releaseEntry) ||
                releaseEntry == null || !OrbReleaseResult.IsCompletedReleaseForEmptyOrb(releaseEntry, orbId))
            {
                return false;
            }
            if (ServerOrbActionLocks.TryGetValue(orbId, out string lockId) && lockId != releaseEntry.TransactionId)
            {
                return false;
            }
            foreach (ServerCaptureTransaction capture in ServerCaptureTransactions.Values)
            {
                if (capture.Request.OrbId == orbId && capture.Phase != OrbCaptureServerPhase.Completed)
                {
                    return false;
                }
            }
            foreach (ServerReleaseTransaction release in ServerReleaseTransactions.Values)
            {
                if (release.Request.OrbId == orbId && release.Result == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Answers a client recovery request with a state and prepared data. A matching journal
        /// entry is first advanced by RecoverOrbRecord and its state is sent only if
        /// CanUseStoredOutcome accepts it. An unjournaled valid capture on an eligible empty orb
        /// gets EmptyReleasedOrbRecovery. A release matching the payload of the orb's verified
        /// completed release gets CompletedSuccess. Anything else is "unknown", and malformed
        /// packets are logged and dropped.
        /// </summary>
        private static void ReceiveOrbRecoveryOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer())
            {
                return;
            }
            try
            {
                ZDOID requester = pkg.ReadZDOID();
                long worldUid = pkg.ReadLong();
                string txId = pkg.ReadString();
                string orbId = pkg.ReadString();
                string requestData = pkg.ReadString();
                string savedSpawnedId = pkg.ReadString();
                // Drops requests whose sender is not the requester, from another world, with ids
                // that are not 32-digit hex GUIDs, with request data over 8 * 1024 * 1024 =
                // 8,388,608 characters, or with a saved spawn id longer than CreatureIconSize.
                if (!AuthenticateOrbPlayer(sender, requester) || worldUid != OrbWorldUid() || !Guid.TryParseExact(txId, "N", out _) || !Guid.TryParseExact(orbId, "N", out _) || requestData.Length > 8 * 1024 * 1024 || savedSpawnedId.Length > CreatureIconSize)
                {
                    return;
                }
                // "unknown" matches neither terminal state, so the client keeps the item blocked.
                string state = "unknown";
                string preparedData = string.Empty;
                if (EnsureOrbJournal())
                {
                    if (_orbJournal.TryGet(txId, out TamingOrbJournal.Entry entry) && entry != null && entry.OrbId == orbId)
                    {
                        entry = RecoverOrbRecord(entry, savedSpawnedId);
                        state = CanUseStoredOutcome(entry) ? entry.State : "unknown";
                        preparedData = entry.PreparedData;
                    }
                    else if (!_orbJournal.TryGet(txId, out TamingOrbJournal.Entry any) &&
                        OrbCaptureRequest.TryRead(new ZPackage(requestData), out OrbCaptureRequest notSent) && notSent != null && IsValidCaptureRequest(notSent) &&
                        notSent.TransactionId == txId && notSent.OrbId == orbId && CanRecoverEmptyOrbIdentity(orbId))
                    {
                        state = EmptyReleasedOrbRecovery;
                        // The request data is echoed back so the client can compare it with its
                        // pending state before renewing the orb id.
                        preparedData = requestData;
                    }
                    else if (_orbJournal.TryGetBlockingRelease(orbId, out TamingOrbJournal.Entry releaseEntry) && releaseEntry != null &&
                        releaseEntry.State == "CompletedSuccess" && CanUseStoredOutcome(releaseEntry) &&
                        OrbReleaseRequest.TryRead(new ZPackage(requestData), out OrbReleaseRequest requestedRelease) && requestedRelease != null &&
                        requestedRelease.TransactionId == txId && requestedRelease.OrbId == orbId &&
                        OrbReleaseRequest.TryRead(new ZPackage(releaseEntry.RequestData), out OrbReleaseRequest committedRelease) && committedRelease != null &&
                        requestedRelease.Payload == committedRelease.Payload && requestedRelease.CreatureManagerState == committedRelease.CreatureManagerState)
                    {
                        // A lost client response is safe only while the released creature still carries this transaction fingerprint.
                        state = "CompletedSuccess";
                    }
                }
                // Field order must match what ReceiveOrbRecoveryOnClient reads.
                ZPackage response = new ZPackage();
                response.Write(worldUid);
                response.Write(txId);
                response.Write(orbId);
                response.Write(state);
                response.Write(preparedData);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, OrbRecoveryClientRpc, response);
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("Orb recovery request rejected: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts only server replies for this world and for a transaction this client asked
        /// about. An empty-orb reply goes to TryRecoverEmptyOrbOnClient, and a terminal state is
        /// applied by ResolveOrbItem. Only a successful resolution removes the client transactions
        /// and throttle entry, so an unresolved item can be retried by a later request.
        /// </summary>
        private static void ReceiveOrbRecoveryOnClient(long sender, ZPackage pkg)
        {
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
                string preparedData = pkg.ReadString();
                if (worldUid != OrbWorldUid() || !OrbRecoveryRequests.ContainsKey(txId))
                {
                    return;
                }
                if (state == EmptyReleasedOrbRecovery)
                {
                    if (TryRecoverEmptyOrbOnClient(txId, orbId, preparedData))
                    {
                        return;
                    }
                    if (Player.m_localPlayer != null)
                    {
                        FeedLocalization.Message(Player.m_localPlayer, "$flg_taming_orb_recovery_blocked");
                    }
                    return;
                }
                // Any state other than the two terminal ones is left unresolved and produces the
                // blocked message.
                bool success = state == "CompletedSuccess";
                bool resolved = (state == "CompletedSuccess" || state == "CompletedFailure") &&
                    ResolveOrbItem(txId, orbId, success, preparedData);
                if (resolved)
                {
                    ClientCaptureTransactions.Remove(txId);
                    ClientReleaseTransactions.Remove(txId);
                    OrbRecoveryRequests.Remove(txId);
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

        /// <summary>
        /// Tries to move a non-terminal journal record to a terminal one and returns the newest
        /// entry. A release becomes CompletedSuccess only when a creature carrying its release
        /// markers is found, via the client's saved spawn id or the recovery index. A Reserved
        /// capture is recorded as CompletedFailure and its live transaction completed. A live
        /// capture in Committing has its commit forwarded again instead.
        /// </summary>
        private static TamingOrbJournal.Entry RecoverOrbRecord(TamingOrbJournal.Entry entry, string savedSpawnedId)
        {
            if (entry.State == "CompletedSuccess" || entry.State == "CompletedFailure")
            {
                return entry;
            }
            if (entry.Kind == "release" && OrbReleaseRequest.TryRead(new ZPackage(entry.RequestData), out OrbReleaseRequest request) && request != null)
            {
                if (!string.IsNullOrEmpty(savedSpawnedId))
                {
                    // The saved id is parsed as "user:id"; for example "123:45" gives ZDOID(123,
                    // 45). Any other shape returns the entry unchanged, skipping the index lookup.
                    string[] parts = savedSpawnedId.Split(':');
                    if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long idUser) ||
                        !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint idId))
                    {
                        return entry;
                    }
                    ZDOID client = new ZDOID(idUser, idId);
                    if (IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(client), request))
                    {
                        RecoveredReleaseIds[entry.TransactionId] = client;
                    }
                }
                // Refreshes the transaction-to-creature map unless its cached creature still
                // exists or a scan ran less than 10 seconds ago.
                RefreshReleaseRecoveryIndex(entry.TransactionId);
                if (RecoveredReleaseIds.TryGetValue(entry.TransactionId, out ZDOID spawnId) && IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(spawnId), request))
                {
                    ServerReleaseTransaction recovered = new ServerReleaseTransaction { Request = request };
                    OrbReleaseResult result = OrbReleaseResult.SuccessResult(request, spawnId);
                    // The active server transaction is updated and the entry reread only after the
                    // success result is durably written.
                    if (PersistReleaseResult(recovered, result))
                    {
                        if (ServerReleaseTransactions.TryGetValue(entry.TransactionId, out ServerReleaseTransaction active))
                        {
                            active.Result = result;
                        }
                        if (_orbJournal.TryGet(entry.TransactionId, out TamingOrbJournal.Entry recordedRelease) && recordedRelease != null)
                        {
                            entry = recordedRelease;
                        }
                    }
                }
            }
            else if (entry.Kind == "capture")
            {
                // A capture still Reserved is closed as a failure with a result naming only the
                // transaction, target and expected prefab.
                if (entry.State == "Reserved" && OrbCaptureRequest.TryRead(new ZPackage(entry.RequestData), out OrbCaptureRequest captureRequest) && captureRequest != null)
                {
                    ServerCaptureTransaction recovered = new ServerCaptureTransaction { Request = captureRequest };
                    if (!string.IsNullOrEmpty(entry.PreparedData) && OrbCapturePrepared.TryRead(new ZPackage(entry.PreparedData), out OrbCapturePrepared prepared))
                    {
                        recovered.Prepared = prepared;
                    }
                    OrbCaptureResult result = new OrbCaptureResult { TransactionId = captureRequest.TransactionId, TargetId = captureRequest.TargetId, ExpectedPrefab = captureRequest.ExpectedPrefab };
                    if (PersistCapture(recovered, "CompletedFailure", result))
                    {
                        if (ServerCaptureTransactions.TryGetValue(entry.TransactionId, out ServerCaptureTransaction active))
                        {
                            active.Result = result;
                            active.Phase = OrbCaptureServerPhase.Completed;
                            // Completing the live transaction also hands it to ReleaseCaptureLock.
                            ReleaseCaptureLock(active);
                        }
                        if (_orbJournal.TryGet(entry.TransactionId, out TamingOrbJournal.Entry recordedCapture) && recordedCapture != null)
                        {
                            entry = recordedCapture;
                        }
                    }
                }
                else if (ServerCaptureTransactions.TryGetValue(entry.TransactionId, out ServerCaptureTransaction active) && active.Phase == OrbCaptureServerPhase.Committing)
                {
                    ForwardCaptureCommit(active);
                }
            }
            return entry;
        }

        /// <summary>
        /// A creature counts as this release's result only if it is marked release-ready, carries
        /// the same transaction and orb ids, and has its recorded origin within 0.1 units of the
        /// requested spawn (squared distance under 0.01). Its prefab hash must also equal the
        /// stable hash of the payload's prefab.
        /// </summary>
        private static bool IsVerifiedReleasedCreature(ZDO zdo, OrbReleaseRequest request)
        {
            if (zdo != null && zdo.GetInt(ReleaseReadyHash) == 1 &&
                zdo.GetString(ReleaseTransactionHash, string.Empty) == request.TransactionId &&
                zdo.GetString(ReleaseOrbHash, string.Empty) == request.OrbId &&
                zdo.GetVec3(ReleaseOriginHash, out Vector3 origin) &&
                (origin - request.SpawnPosition).sqrMagnitude < 0.01f &&
                CapturedTamePayload.TryDeserialize(request.Payload, out CapturedTamePayload payload, false) && payload != null)
            {
                return zdo.GetPrefab() == payload.Prefab.GetStableHashCode();
            }
            return false;
        }

        /// <summary>
        /// Creatures lacking either release marker can be captured freely. A marked creature can be
        /// captured only once its release is journaled as CompletedSuccess, and never while the
        /// journal is unavailable.
        /// </summary>
        private static bool CanCaptureReleasedCreature(ZDO zdo)
        {
            string txId = zdo.GetString(ReleaseTransactionHash, string.Empty);
            if (string.IsNullOrEmpty(txId) || string.IsNullOrEmpty(zdo.GetString(ReleaseOrbHash, string.Empty)))
            {
                return true;
            }
            return EnsureOrbJournal() && _orbJournal.TryGet(txId, out TamingOrbJournal.Entry entry) &&
                entry != null && entry.Kind == "release" && entry.State == "CompletedSuccess";
        }

        /// <summary>
        /// Reports true when the journal is unavailable, when the target is in the durable capture
        /// map, or when the creature's capture marker names a journaled capture in any state but
        /// CompletedFailure, so a completed successful capture also blocks the target.
        /// </summary>
        private static bool HasUnresolvedCaptureForTarget(ZDOID target)
        {
            if (!EnsureOrbJournal())
            {
                return true;
            }
            if (DurableCaptureTargets.ContainsKey(target))
            {
                return true;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(target);
            string txId = zdo?.GetString(CaptureTransactionHash, string.Empty) ?? string.Empty;
            return txId.Length > 0 && _orbJournal.TryGet(txId, out TamingOrbJournal.Entry entry) &&
                entry != null && entry.Kind == "capture" && entry.State != "CompletedFailure";
        }

        /// <summary>
        /// Rebuilds RecoveredReleaseIds from every ZDO that has a release transaction string. It
        /// skips when the cached creature still resolves, and scans at most once per 10 seconds of
        /// real time; a scan at 100 s blocks rescans until 110 s. A rebuild clears every cached id,
        /// including ones learned from saved spawn ids.
        /// </summary>
        private static void RefreshReleaseRecoveryIndex(string txId)
        {
            if (RecoveredReleaseIds.TryGetValue(txId, out ZDOID cached) && ZDOMan.instance.GetZDO(cached) != null)
            {
                return;
            }
            if (Time.realtimeSinceStartup - _lastReleaseRecoveryScan < 10f)
            {
                return;
            }
            _lastReleaseRecoveryScan = Time.realtimeSinceStartup;
            RecoveredReleaseIds.Clear();
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, ReleaseTransactionHash))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null)
                {
                    // If two creatures carry the same transaction id, the one enumerated last
                    // wins.
                    RecoveredReleaseIds[zdo.GetString(ReleaseTransactionHash, string.Empty)] = id;
                }
            }
        }

        /// <summary>
        /// Keeps DurableCaptureTargets mapping each target to its open capture. Reserved or
        /// Committing sets the mapping, and any other state removes it only if the map still names
        /// this transaction, so an older capture finishing never clears a newer one on the same
        /// target.
        /// </summary>
        private static void UpdateDurableCaptureTarget(TamingOrbJournal.Entry entry)
        {
            if (entry.Kind != "capture" || !OrbCaptureRequest.TryRead(new ZPackage(entry.RequestData), out OrbCaptureRequest request) || request == null)
            {
                return;
            }
            if (entry.State == "Reserved" || entry.State == "Committing")
            {
                DurableCaptureTargets[request.TargetId] = entry.TransactionId;
            }
            else if (DurableCaptureTargets.TryGetValue(request.TargetId, out string durableTx) && durableTx == entry.TransactionId)
            {
                DurableCaptureTargets.Remove(request.TargetId);
            }
        }

        /// <summary>
        /// States other than CompletedSuccess, and successes finalized in this session, can be
        /// reported as stored. An older release success needs its creature found again via the
        /// index and verified, and an older capture success is never reported.
        /// </summary>
        private static bool CanUseStoredOutcome(TamingOrbJournal.Entry entry)
        {
            if (entry.State != "CompletedSuccess" || SessionFinalOrbTransactions.Contains(entry.TransactionId))
            {
                return true;
            }
            if (entry.Kind == "release")
            {
                if (!OrbReleaseRequest.TryRead(new ZPackage(entry.RequestData), out OrbReleaseRequest request) || request == null)
                {
                    return false;
                }
                RefreshReleaseRecoveryIndex(entry.TransactionId);
                return RecoveredReleaseIds.TryGetValue(entry.TransactionId, out ZDOID id) &&
                    IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(id), request);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the journal has dealt with the request and normal processing must
        /// stop. An unavailable journal gets a failure reply. A known transaction replays its
        /// stored result only if the request is identical and the outcome usable, and otherwise
        /// gets no reply. An orb blocked by another record gets a failure flagged RecoverEmptyOrb
        /// when eligible. False means the request is new and unblocked.
        /// </summary>
        private static bool HandleRecordedCaptureRequest(long peer, OrbCaptureRequest request)
        {
            if (!EnsureOrbJournal())
            {
                SendCapturePreparedToPeer(peer, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                return true;
            }
            if (_orbJournal.TryGet(request.TransactionId, out TamingOrbJournal.Entry entry) && entry != null)
            {
                // Comparing the base64 of the re-serialized request means a reused transaction id
                // with different contents never receives the stored result.
                if (entry.RequestData == request.Write().GetBase64() && !string.IsNullOrEmpty(entry.ResultData) && CanUseStoredOutcome(entry))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, CaptureResultClientRpc, new ZPackage(entry.ResultData));
                }
                return true;
            }
            if (!_orbJournal.TryGetBlockingAction(request.OrbId, "capture", out TamingOrbJournal.Entry _))
            {
                return false;
            }
            OrbCapturePrepared prepared = OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked"));
            prepared.RecoverEmptyOrb = CanRecoverEmptyOrbIdentity(request.OrbId);
            SendCapturePreparedToPeer(peer, prepared);
            return true;
        }

        /// <summary>
        /// Follows the capture handler's contract, with one difference. A new release on an orb
        /// blocked by a verified release success with the same payload and creature state is
        /// answered with a success carrying the stored spawned id, so a client that lost the reply
        /// can finish. Every other block gets a failure reply.
        /// </summary>
        private static bool HandleRecordedReleaseRequest(long peer, OrbReleaseRequest request)
        {
            if (!EnsureOrbJournal())
            {
                SendReleaseApprovalToPeer(peer, OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                return true;
            }
            if (_orbJournal.TryGet(request.TransactionId, out TamingOrbJournal.Entry entry) && entry != null)
            {
                if (entry.RequestData == request.Write().GetBase64() && !string.IsNullOrEmpty(entry.ResultData) && CanUseStoredOutcome(entry))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReleaseResultClientRpc, new ZPackage(entry.ResultData));
                }
                return true;
            }
            // A changed request cannot finish the open transaction, but older
            // successful terminal states may still serve exact client recovery.
            if (!_orbJournal.TryGetBlockingAction(request.OrbId, "release", out TamingOrbJournal.Entry blocking))
            {
                return false;
            }
            if (blocking != null && blocking.Kind == "release" && blocking.State == "CompletedSuccess" && CanUseStoredOutcome(blocking) &&
                OrbReleaseRequest.TryRead(new ZPackage(blocking.RequestData), out OrbReleaseRequest committed) && committed != null &&
                committed.Payload == request.Payload &&
                committed.CreatureManagerState == request.CreatureManagerState &&
                OrbReleaseResult.TryRead(new ZPackage(blocking.ResultData), out OrbReleaseResult storedResult) && storedResult != null)
            {
                // The reply is built from the incoming request combined with the spawned creature
                // id from the stored result.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReleaseResultClientRpc, OrbReleaseResult.SuccessResult(request, storedResult.SpawnedId).Write());
            }
            else
            {
                SendReleaseApprovalToPeer(peer, OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
            }
            return true;
        }

        /// <summary>
        /// An item counts as pending whenever PendingOrbItemKey is present, even if its value
        /// cannot be parsed.
        /// </summary>
        private static bool HasPendingOrbItem(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData.ContainsKey(PendingOrbItemKey);
        }

        private static bool TryReadPendingOrbItem(ItemDrop.ItemData item, out OrbPendingItemState state)
        {
            state = null;
            return item != null && item.m_customData.TryGetValue(PendingOrbItemKey, out string data) &&
                OrbPendingItemState.TryDeserialize(data, out state);
        }

        /// <summary>
        /// Missing keys are recorded with their Had flag false and an empty string.
        /// </summary>
        private static OrbItemSnapshot CaptureOrbItemSnapshot(ItemDrop.ItemData item)
        {
            bool hadPayload = item.m_customData.TryGetValue(PayloadKey, out string payload);
            bool hadCreatureManagerState = item.m_customData.TryGetValue(CreatureManagerStateKey, out string creatureState);
            return new OrbItemSnapshot
            {
                HadPayload = hadPayload,
                Payload = payload ?? string.Empty,
                HadCreatureManagerState = hadCreatureManagerState,
                CreatureManagerState = creatureState ?? string.Empty,
                Variant = item.m_variant,
                Stack = item.m_stack
            };
        }

        /// <summary>
        /// Refuses an item already pending, a state not in Preparing, an item lacking this orb
        /// identity, or an item that changed since state.Previous was taken, so one orb never
        /// carries two transactions.
        /// </summary>
        private static bool TryBeginPendingOrbItem(ItemDrop.ItemData item, OrbPendingItemState state)
        {
            if (item == null || state == null || HasPendingOrbItem(item) || state.Phase != OrbPendingPhase.Preparing || !HasOrbItemIdentity(item, state.OrbId) ||
                !CaptureOrbItemSnapshot(item).Matches(state.Previous) || !state.TrySerialize(out string serialized))
            {
                return false;
            }
            item.m_customData[PendingOrbItemKey] = serialized;
            return true;
        }

        /// <summary>
        /// Allows rewriting the pending state only for the same transaction, orb, snapshot and
        /// request. The phase may change only from Preparing, and prepared data or a spawned id,
        /// once set, cannot change.
        /// </summary>
        private static bool TryUpdatePendingOrbItem(ItemDrop.ItemData item, OrbPendingItemState state)
        {
            if (state == null || !TryReadPendingOrbItem(item, out OrbPendingItemState current) || current == null ||
                !current.MatchesIdentity(state) || !HasOrbItemIdentity(item, state.OrbId) || !current.Previous.Matches(state.Previous) ||
                !current.RequestData.Equals(state.RequestData, StringComparison.Ordinal) ||
                (current.Phase != OrbPendingPhase.Preparing && current.Phase != state.Phase) ||
                (!string.IsNullOrEmpty(current.PreparedData) && !current.PreparedData.Equals(state.PreparedData, StringComparison.Ordinal)) ||
                (!string.IsNullOrEmpty(current.SpawnedId) && !current.SpawnedId.Equals(state.SpawnedId, StringComparison.Ordinal)) || !state.TrySerialize(out string serialized))
            {
                return false;
            }
            item.m_customData[PendingOrbItemKey] = serialized;
            return true;
        }

        /// <summary>
        /// Returns the item only when exactly one inventory item has this orb identity and its
        /// pending state names the same world, transaction and orb. Duplicate identities yield
        /// null, so recovery never has to choose between copies.
        /// </summary>
        private static ItemDrop.ItemData FindPendingOrbItem(Inventory inventory, string transactionId, string orbId, long worldUid)
        {
            ItemDrop.ItemData match = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!HasOrbItemIdentity(item, orbId))
                {
                    continue;
                }
                if (match != null)
                {
                    return null;
                }
                match = item;
            }
            return match != null && TryReadPendingOrbItem(match, out OrbPendingItemState state) && state != null &&
                state.WorldUid == worldUid && state.TransactionId.Equals(transactionId, StringComparison.Ordinal) &&
                state.OrbId.Equals(orbId, StringComparison.Ordinal) ? match : null;
        }

        /// <summary>
        /// Applies only to a capture still Preparing with no prepared data or spawned id, whose
        /// snapshot was a single empty orb of variant 0 that is unchanged. The item gets a new
        /// random orb id and loses its pending marker, detaching it from the old id's journal
        /// records.
        /// </summary>
        private static bool TryRenewEmptyOrbIdentity(Inventory inventory, string txId, string orbId, long worldUid, string requestData)
        {
            ItemDrop.ItemData item = FindPendingOrbItem(inventory, txId, orbId, worldUid);
            if (item == null || !TryReadPendingOrbItem(item, out OrbPendingItemState state) || state == null ||
                state.Action != OrbPendingAction.Capture || state.Phase != OrbPendingPhase.Preparing ||
                state.RequestData != requestData || state.PreparedData.Length != 0 || state.SpawnedId.Length != 0 ||
                state.Previous.HadPayload || state.Previous.HadCreatureManagerState || state.Previous.Stack != 1 ||
                state.Previous.Variant != 0 || !CaptureOrbItemSnapshot(item).Matches(state.Previous))
            {
                return false;
            }
            string newOrbId = Guid.NewGuid().ToString("N");
            item.m_customData[OrbIdentityKey] = newOrbId;
            item.m_customData.Remove(PendingOrbItemKey);
            return true;
        }

        /// <summary>
        /// Requires the stored state to match the expected identity, snapshot and request. It
        /// rejects a request to restore and clear at once, and a clear for anything but a release.
        /// Restoring reapplies the snapshot's custom data, variant and stack, while clearing
        /// removes the contents and assigns a new orb id. Either way the pending marker is removed
        /// last.
        /// </summary>
        private static bool TryFinishPendingOrbItem(ItemDrop.ItemData item, OrbPendingItemState expected, bool restorePrevious, bool clearContents)
        {
            if (expected == null || (restorePrevious && clearContents) || !TryReadPendingOrbItem(item, out OrbPendingItemState state) || state == null ||
                !state.MatchesIdentity(expected) || !HasOrbItemIdentity(item, expected.OrbId) || !state.Previous.Matches(expected.Previous) ||
                !state.RequestData.Equals(expected.RequestData, StringComparison.Ordinal) ||
                (clearContents && state.Action != OrbPendingAction.Release))
            {
                return false;
            }
            if (restorePrevious)
            {
                OrbItemSnapshot snapshot = state.Previous;
                RestoreCustomData(item, PayloadKey, snapshot.HadPayload, snapshot.Payload);
                RestoreCustomData(item, CreatureManagerStateKey, snapshot.HadCreatureManagerState, snapshot.CreatureManagerState);
                item.m_variant = snapshot.Variant;
                item.m_stack = snapshot.Stack;
            }
            else if (clearContents)
            {
                item.m_customData.Remove(PayloadKey);
                item.m_customData.Remove(CreatureManagerStateKey);
                // The new identity stops the emptied orb from matching journal records kept under
                // the released orb's id.
                item.m_customData[OrbIdentityKey] = Guid.NewGuid().ToString("N");
                item.m_variant = 0;
            }
            item.m_customData.Remove(PendingOrbItemKey);
            return true;
        }

    }
}
