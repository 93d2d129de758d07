/*
 * Runs the server-authoritative tail of the orb capture flow and the whole release flow on both
 * the client and the server. For a release, the client builds a request, marks the orb item as
 * pending, and sends the request to the server. A coroutine resends it every second until the
 * transaction leaves ClientReleaseTransactions. The server authenticates and checks the request,
 * journals a reservation, takes the orb lock and approves; the client then spawns the creature,
 * tags its ZDO and reports back. The server verifies that ZDO, journals the outcome, settles the
 * use counters and answers, and the client resolves the orb item. Client state lives in
 * ClientCaptureTransactions and ClientReleaseTransactions keyed by transaction id; server state
 * lives in the server transaction maps plus ServerCaptureLocks (keyed by target) and
 * ServerOrbActionLocks (keyed by orb id).
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        #region Owner capture authority and receipts

        private static void ReceiveCaptureResultOnServer(long sender, ZPackage package)
        {
            // The message is dropped silently unless this is the server and the transaction is
            // known and in the Committing phase. The sender must be one of its commit owners, and
            // the target id and expected prefab must match; the prefab is compared
            // case-insensitively.
            if (!IsOrbServer() || !OrbCaptureResult.TryRead(package, out OrbCaptureResult result) || result == null
                || !ServerCaptureTransactions.TryGetValue(result.TransactionId, out ServerCaptureTransaction transaction)
                || transaction.Phase != OrbCaptureServerPhase.Committing
                || !transaction.CommitOwnerPeerIds.Contains(sender)
                || !result.TargetId.Equals(transaction.Request.TargetId)
                || !result.ExpectedPrefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A retry answer clears OwnerPeerId only when it comes from the current owner, so a
            // stale peer cannot unseat a newer one. With a single commit owner, CommitForwarded is
            // cleared as well.
            if (result.RetryOwner)
            {
                if (transaction.OwnerPeerId == sender)
                {
                    transaction.OwnerPeerId = 0L;
                    if (transaction.CommitOwnerPeerIds.Count == 1)
                    {
                        transaction.CommitForwarded = false;
                    }
                }
                transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
                return;
            }

            // Once a success is parked, failures from other commit owners are ignored, so a later
            // failure cannot override a success.
            if (transaction.PendingResult != null && !result.Success)
            {
                return;
            }

            // A success whose target ZDO still exists is parked in PendingResult instead of being
            // completed here. Only a success whose target is already gone, or a failure, reaches
            // completion.
            if (result.Success && ZDOMan.instance.GetZDO(transaction.Request.TargetId) != null)
            {
                transaction.PendingResult = result;
                return;
            }

            CompleteCaptureResult(transaction, result);
        }

        private static void CompleteCaptureResult(
            ServerCaptureTransaction transaction,
            OrbCaptureResult result)
        {
            // The journal write comes first. If it fails, nothing in memory changes and nothing is
            // sent, so memory never runs ahead of the journal.
            if (!PersistCapture(
                transaction,
                result.Success ? TamingOrbJournal.CompletedSuccess : TamingOrbJournal.CompletedFailure,
                result))
            {
                return;
            }

            transaction.Result = result;
            transaction.Phase = OrbCaptureServerPhase.Completed;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            ReleaseCaptureLock(transaction);
            // Recovering transactions skip the use counters and the visual effect; only the result
            // message is resent.
            if (!transaction.Recovering)
            {
                if (result.Success)
                {
                    OrbUses.Succeed(transaction.RequesterPeerId, Time.realtimeSinceStartupAsDouble);
                }
                else
                {
                    OrbUses.Fail(transaction.RequesterPeerId, Time.realtimeSinceStartupAsDouble);
                }
            }
            SendCaptureResultToClient(transaction);
            if (result.Success && !transaction.Recovering)
            {
                SendOrbEffect(
                    transaction.RequesterPeerId,
                    result.TransactionId,
                    true,
                    transaction.EffectPosition,
                    transaction.EffectPrefab);
            }
        }

        private static void ReceiveCaptureResultOnClient(long sender, ZPackage package)
        {
            // Results that are not from the server, belong to no local transaction or name a
            // different target are ignored.
            if (!IsOrbMessageFromServer(sender)
                || !OrbCaptureResult.TryRead(package, out OrbCaptureResult result) || result == null
                || !ClientCaptureTransactions.TryGetValue(result.TransactionId, out ClientCaptureTransaction transaction)
                || !result.TargetId.Equals(transaction.Request.TargetId))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (!result.Success)
            {
                FinishCaptureClientFailure(transaction, result.Message);
                return;
            }

            // The transaction is removed before the item is resolved, so a duplicate result
            // message finds nothing and is dropped.
            ClientCaptureTransactions.Remove(result.TransactionId);
            // On a host the server side already recorded this success in CompleteCaptureResult, so
            // only a remote client counts it here.
            if (transaction.Prepared != null && !IsOrbServer())
            {
                OrbUses.Succeed(GameAccess.PeerId(ZRoutedRpc.instance), transaction.StartedRealtime);
            }
            // The orb item is resolved with the Prepared data as base64, or with an empty string
            // when there is none.
            ResolveOrbItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId,
                true,
                transaction.Prepared?.Write().GetBase64() ?? string.Empty);
            // The capture message is shown only if the prepared payload still deserializes,
            // because it needs the creature's display name.
            if (player != null
                && transaction.Prepared != null
                && CapturedTamePayload.TryDeserialize(transaction.Prepared.Payload, out CapturedTamePayload capturedPayload, false)
                && capturedPayload != null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_captured", GetPayloadDisplayName(capturedPayload));
            }
        }

        #endregion

        #region Client requests

        /// <summary>
        /// Returns false without side effects when no server route exists or the item cannot be
        /// marked pending; true means the request was sent and a retry loop may be running.
        /// </summary>
        private static bool BeginNetworkRelease(
            Player player,
            ItemDrop.ItemData item,
            CapturedTamePayload payload,
            string creatureManagerState,
            GameObject creaturePrefab,
            Vector3 spawnPosition,
            Quaternion spawnRotation)
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            // A server peer id of zero means no route, and it is treated the same as a missing RPC
            // instance.
            long serverPeerId = routedRpc != null ? GameAccess.GetServerPeerID(routedRpc) : 0L;
            if (routedRpc == null || serverPeerId == 0L)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_network_unavailable");
                return false;
            }

            // The orb gets a persistent id on first use, which ties server locks and journal
            // entries to this exact item.
            string orbId = GetOrCreateOrbIdentity(item, player.GetInventory());
            OrbReleaseRequest request = new OrbReleaseRequest
            {
                TransactionId = Guid.NewGuid().ToString("N"),
                RequesterId = player.GetZDOID(),
                OrbId = orbId,
                Payload = payload.Serialize(),
                CreatureManagerState = creatureManagerState,
                SpawnPosition = spawnPosition,
                SpawnRotation = spawnRotation,
            };
            ClientReleaseTransaction transaction = new ClientReleaseTransaction
            {
                Request = request,
                Item = item,
                Payload = payload,
                CreaturePrefab = creaturePrefab,
                StartedRealtime = Time.realtimeSinceStartup,
                LastSentRealtime = Time.realtimeSinceStartup,
            };
            // The transaction is registered before the item is marked, and unregistered if marking
            // fails, so no orphan entry remains.
            ClientReleaseTransactions[request.TransactionId] = transaction;
            if (!BeginOrbItemTransaction(
                item,
                request.OrbId,
                request.TransactionId,
                OrbPendingAction.Release,
                request.Write()))
            {
                ClientReleaseTransactions.Remove(request.TransactionId);
                return false;
            }
            PlayOrbUseEffect(
                player,
                request.TransactionId,
                payload.Prefab,
                spawnPosition,
                null);
            // The inventory is flagged as changed so the pending marker written into the item is
            // picked up.
            GameAccess.Changed(player.GetInventory());
            routedRpc.InvokeRoutedRPC(serverPeerId, ReleaseRequestServerRpc, request.Write());
            // The transaction may already be finished by the time the send returns; the retry loop
            // starts only while it is still registered.
            if (ClientReleaseTransactions.ContainsKey(request.TransactionId))
            {
                FeedLikeGrandmaPlugin.Instance.StartCoroutine(RetryReleaseTransaction(request.TransactionId));
            }
            return true;
        }

        /// <summary>
        /// Wakes every real-time second and ends as soon as the transaction is no longer
        /// registered. Before a spawn attempt it gives up after OrbPrepareTimeoutSeconds. After a
        /// spawn attempt it never times out, because a creature may exist and the server must still
        /// learn the outcome.
        /// </summary>
        private static IEnumerator RetryReleaseTransaction(string transactionId)
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(OrbNetworkRetrySeconds);
            while (true)
            {
                if (!ClientReleaseTransactions.TryGetValue(transactionId, out ClientReleaseTransaction transaction))
                {
                    break;
                }

                yield return wait;
                // Checked again after the wait because a result or approval may have finished the
                // transaction in the meantime.
                if (!ClientReleaseTransactions.TryGetValue(transactionId, out transaction))
                {
                    yield break;
                }
                // A missing local player, or a different character than the one that made the
                // request, drops the transaction quietly.
                if (Player.m_localPlayer == null
                    || !Player.m_localPlayer.GetZDOID().Equals(transaction.Request.RequesterId))
                {
                    ClientReleaseTransactions.Remove(transactionId);
                    yield break;
                }
                // For example, a request started at time 10 with no spawn attempt by time 10 plus
                // the timeout is abandoned with a recovery message. Once spawning has been tried
                // this branch can no longer fire.
                if (!transaction.SpawnAttempted
                    && Time.realtimeSinceStartup - transaction.StartedRealtime >= OrbPrepareTimeoutSeconds)
                {
                    ClientReleaseTransactions.Remove(transactionId);
                    LogOrbFailure("release_approval_timeout", transaction.Request.OrbId, transactionId);
                    FeedLocalization.Message(Player.m_localPlayer, "$flg_taming_orb_recovery_blocked");
                    yield break;
                }
                if (Time.realtimeSinceStartup - transaction.LastSentRealtime >= OrbNetworkRetrySeconds)
                {
                    transaction.LastSentRealtime = Time.realtimeSinceStartup;
                    // The flag is read before the resend. If the resend's approval is handled
                    // before the call returns, any spawn it triggers sends its own result, and
                    // this loop does not report it a second time.
                    bool spawnAttempted = transaction.SpawnAttempted;
                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                        ReleaseRequestServerRpc,
                        transaction.Request.Write());
                    // After a spawn attempt the stored result is resent alongside the request, in
                    // case the earlier result message was lost.
                    if (spawnAttempted
                        && ClientReleaseTransactions.ContainsKey(transactionId)
                        && transaction.Result != null)
                    {
                        SendReleaseResultToServer(transaction.Result);
                    }
                }
            }
        }

        #endregion

        #region Server approval

        private static void ReceiveReleaseRequestOnServer(long sender, ZPackage package)
        {
            // Malformed or oversized requests, and senders whose peer does not own the named
            // requester character, get no answer at all.
            if (!IsOrbServer()
                || !OrbReleaseRequest.TryRead(package, out OrbReleaseRequest request) || request == null
                || !IsValidReleaseRequest(request)
                || !AuthenticateOrbPlayer(sender, request.RequesterId))
            {
                return;
            }

            // Records a rejection in the use counters before answering. The disabled, capacity and
            // use-blocked answers below bypass this helper and are not recorded as rejections.
            void RejectRelease(string token)
            {
                OrbUses.Reject(sender, request.TransactionId, Time.realtimeSinceStartupAsDouble);
                SendReleaseApprovalToPeer(sender, OrbReleaseApproval.Failure(
                    request,
                    OrbRejectionText(token)));
            }

            CleanupOrbServerTransactions();

            // A retry of a known transaction must match it exactly, or it is ignored. A match
            // refreshes the peer id, so a reconnected client gets the stored result, or the
            // approval again if there is no result yet.
            if (ServerReleaseTransactions.TryGetValue(
                    request.TransactionId,
                    out ServerReleaseTransaction existing))
            {
                if (!existing.Request.Matches(request))
                {
                    return;
                }
                existing.RequesterPeerId = sender;
                if (existing.Result != null)
                {
                    SendReleaseResultToClient(existing);
                }
                else
                {
                    SendReleaseApprovalToClient(existing);
                }
                return;
            }

            if (!IsEnabled())
            {
                SendReleaseApprovalToPeer(sender, OrbReleaseApproval.Failure(
                    request,
                    FeedLocalization.Text("$flg_taming_orb_disabled")));
                return;
            }
            // Caps the number of open release transactions on the server; new requests are refused
            // with a pending message while the map is full.
            if (ServerReleaseTransactions.Count >= MaxOrbServerTransactions)
            {
                SendReleaseApprovalToPeer(sender, OrbReleaseApproval.Failure(
                    request,
                    "$flg_taming_orb_pending"));
                return;
            }
            // A true return means the request was already answered from recorded state, so nothing
            // new is reserved.
            if (HandleRecordedReleaseRequest(sender, request))
            {
                return;
            }
            if (OrbUseBlocked(sender, request.TransactionId, out string releaseBlockedMessage))
            {
                SendReleaseApprovalToPeer(sender, OrbReleaseApproval.Failure(
                    request,
                    releaseBlockedMessage));
                return;
            }
            // Another transaction holding this orb's lock blocks the release, while the same
            // transaction id may pass, which keeps retries working.
            if (ServerOrbActionLocks.TryGetValue(request.OrbId, out string orbLockOwner)
                && !orbLockOwner.Equals(request.TransactionId, StringComparison.Ordinal))
            {
                RejectRelease("$flg_taming_orb_pending");
                return;
            }

            ZDO requester = ZDOMan.instance.GetZDO(request.RequesterId);
            // The spawn point must be within 8 units of the requester's ZDO. For example, a
            // requester at (0,0,0) and a spawn at (6,0,6) gives about 8.49, which is rejected.
            if (requester == null || Vector3.Distance(requester.GetPosition(), request.SpawnPosition) > 8f)
            {
                RejectRelease("$flg_taming_orb_release_failed");
                return;
            }
            if (!FeedWardCompatibility.IsAllowed(requester, request.SpawnPosition))
            {
                RejectRelease("$flg_taming_orb_ward_denied");
                return;
            }

            ServerReleaseTransaction transaction = new ServerReleaseTransaction
            {
                Request = request,
                RequesterPeerId = sender,
                UpdatedAtTicks = OrbNetworkTimeTicks(),
            };
            // The reservation, with no result yet, is journaled before any in-memory lock or
            // reservation exists; on a write failure the request is rejected and nothing is held.
            if (!PersistReleaseResult(transaction, null))
            {
                LogOrbFailure("release_reservation_write_failed", request.OrbId, request.TransactionId);
                RejectRelease("$flg_taming_orb_recovery_blocked");
                return;
            }
            ServerReleaseTransactions[request.TransactionId] = transaction;
            // The orb lock and the use reservation are taken only after the journal write, and are
            // released on failure in ReceiveReleaseResultOnServer.
            ServerOrbActionLocks[request.OrbId] = request.TransactionId;
            OrbUses.Reserve(sender, request.TransactionId, Time.realtimeSinceStartupAsDouble);
            SendReleaseApprovalToClient(transaction);
        }

        #endregion

        #region Client authenticated release

        private static void ReceiveReleaseApprovalOnClient(long sender, ZPackage package)
        {
            // Approvals not from the server, for unknown transactions or for a different orb are
            // ignored.
            if (!IsOrbMessageFromServer(sender)
                || !OrbReleaseApproval.TryRead(package, out OrbReleaseApproval approval) || approval == null
                || !ClientReleaseTransactions.TryGetValue(approval.TransactionId, out ClientReleaseTransaction transaction)
                || !approval.OrbId.Equals(transaction.Request.OrbId, StringComparison.Ordinal))
            {
                return;
            }

            if (!approval.Success)
            {
                // After a spawn attempt a late failure approval is ignored; the outcome has been
                // reported and the server's result decides.
                if (transaction.SpawnAttempted)
                {
                    return;
                }
                FinishReleaseClient(transaction, false, approval.Message);
                return;
            }

            TryExecuteReleaseOnClient(transaction);
        }

        private static void TryExecuteReleaseOnClient(ClientReleaseTransaction transaction)
        {
            // Approvals may arrive many times because of retries; this flag limits spawning to at
            // most one attempt per transaction.
            if (transaction.SpawnAttempted)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // The item is looked up again by transaction and orb id, and the stored reference is
            // refreshed when it is found.
            ItemDrop.ItemData item = FindTransactionItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId);
            if (item != null)
            {
                transaction.Item = item;
            }
            // The spawn goes ahead only if the item still carries the same serialized payload and
            // orb id as the request. Any mismatch is reported as a failure, and marking the spawn
            // as attempted prevents a later spawn.
            if (player == null
                || item == null
                || !TryReadPayload(transaction.Item, out CapturedTamePayload payload, false)
                || payload == null
                || !payload.Serialize().Equals(transaction.Request.Payload, StringComparison.Ordinal)
                || !transaction.Item.m_customData.TryGetValue(OrbIdentityKey, out string orbId)
                || !orbId.Equals(transaction.Request.OrbId, StringComparison.Ordinal))
            {
                transaction.SpawnAttempted = true;
                transaction.Result = OrbReleaseResult.Failure(
                    transaction.Request,
                    FeedLocalization.Text("$flg_taming_orb_data_changed"));
                SendReleaseResultToServer(transaction.Result);
                return;
            }

            // The ward is checked again on the client at spawn time, on top of the server's check
            // at approval.
            if (!FeedWardCompatibility.IsAllowed(player, transaction.Request.SpawnPosition))
            {
                transaction.SpawnAttempted = true;
                transaction.Result = OrbReleaseResult.Failure(
                    transaction.Request,
                    FeedLocalization.Text("$flg_taming_orb_ward_denied"));
                SendReleaseResultToServer(transaction.Result);
                return;
            }

            // If the pending state cannot be read or updated, this returns without marking a spawn
            // attempt, so a later approval from a retry can try again.
            if (!TryReadPendingOrbItem(item, out OrbPendingItemState pendingState) || pendingState == null)
            {
                return;
            }
            // The item records the Spawning phase before anything is instantiated, so it shows
            // that a creature may exist.
            pendingState.Phase = OrbPendingPhase.Spawning;
            if (!TryUpdatePendingOrbItem(item, pendingState))
            {
                return;
            }
            // Set before instantiating, so neither an exception nor a repeated approval can cause
            // a second spawn.
            transaction.SpawnAttempted = true;
            GameObject spawned = null;
            try
            {
                GameAccess.Changed(player.GetInventory());
                byte[] inventory = transaction.Payload.DecodeInventory();
                spawned = UnityEngine.Object.Instantiate(
                    transaction.CreaturePrefab,
                    transaction.Request.SpawnPosition,
                    transaction.Request.SpawnRotation);
                Character character = spawned.GetComponent<Character>();
                Tameable tameable = spawned.GetComponent<Tameable>();
                ZNetView nview = spawned.GetComponent<ZNetView>();
                if (character == null || nview == null || !nview.IsValid())
                {
                    throw new InvalidOperationException("Released prefab is not a valid networked creature.");
                }

                // These tags go on the spawned creature's ZDO, which the server reads back through
                // IsVerifiedReleasedCreature before it accepts a success.
                nview.GetZDO().Set(ReleaseTransactionHash, transaction.Request.TransactionId);
                nview.GetZDO().Set(ReleaseOrbHash, transaction.Request.OrbId);
                nview.GetZDO().Set(ReleaseOriginHash, transaction.Request.SpawnPosition);
                RestorePayload(
                    transaction.Payload,
                    inventory,
                    character,
                    tameable,
                    nview);
                // Blank CreatureManager state is skipped; otherwise a failed restore throws and
                // takes the cleanup path below.
                if (!string.IsNullOrWhiteSpace(transaction.Request.CreatureManagerState)
                    && !FeedCreatureModifierCompatibility.RestoreCreatureManagerModifierState(
                        character,
                        transaction.Request.CreatureManagerState))
                {
                    throw new InvalidOperationException("CreatureManager state could not be restored.");
                }

                transaction.Spawned = spawned;
                // The success result is set before ReleaseReadyHash and the forced ZDO send. After
                // this point an exception still reports success, because the creature is complete.
                transaction.Result = OrbReleaseResult.SuccessResult(transaction.Request, nview.GetZDO().m_uid);
                nview.GetZDO().Set(ReleaseReadyHash, 1, false);
                ZDOMan.instance.ForceSendZDO(nview.GetZDO().m_uid);
                ItemDrop.ItemData pendingItem = FindTransactionItem(
                    transaction.Request.TransactionId,
                    transaction.Request.OrbId);
                if (pendingItem != null
                    && TryReadPendingOrbItem(pendingItem, out OrbPendingItemState spawnedState)
                    && spawnedState != null)
                {
                    ZDOID spawn = nview.GetZDO().m_uid;
                    // The spawned id is stored as "UserID:ID"; for example, UserID 12345 and ID 67
                    // give "12345:67".
                    spawnedState.SpawnedId = spawn.UserID.ToString(CultureInfo.InvariantCulture)
                        + ":"
                        + spawn.ID.ToString(CultureInfo.InvariantCulture);
                    if (TryUpdatePendingOrbItem(pendingItem, spawnedState))
                    {
                        GameAccess.Changed(player.GetInventory());
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception after the success result was set only logs, and the success is
                // still sent below.
                if (transaction.Result?.Success ?? false)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "Orb release " + transaction.Request.TransactionId + " completion will be retried: " + exception.Message);
                }
                else if (spawned != null)
                {
                    // A creature spawned without a success result is destroyed. No result is sent,
                    // so the transaction stays registered and the retry loop keeps resending the
                    // request until the server answers.
                    try
                    {
                        DestroySpawnedRelease(spawned);
                    }
                    catch (Exception destroyException)
                    {
                        FeedLikeGrandmaPlugin.Log.LogWarning(
                            "Orb release cleanup is unresolved: " + destroyException.Message);
                    }
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "Orb release " + transaction.Request.TransactionId + " requires recovery after spawn failure: " + exception.Message);
                    return;
                }
                else
                {
                    // When nothing was spawned, the exception becomes an ordinary failure result
                    // for the server.
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "FLG_TamingOrb failed to release " + transaction.Payload.Prefab + ": " + exception.Message);
                    transaction.Result = OrbReleaseResult.Failure(
                        transaction.Request,
                        FeedLocalization.Text("$flg_taming_orb_release_failed"));
                }
            }

            SendReleaseResultToServer(transaction.Result);
        }

        #endregion

        #region Server completion and client finish

        private static void ReceiveReleaseResultOnServer(long sender, ZPackage package)
        {
            // Only the peer currently recorded for the transaction, authenticated as its requester
            // and naming the same orb, can complete it.
            if (!IsOrbServer()
                || !OrbReleaseResult.TryRead(package, out OrbReleaseResult result) || result == null
                || !ServerReleaseTransactions.TryGetValue(result.TransactionId, out ServerReleaseTransaction transaction)
                || transaction.RequesterPeerId != sender
                || !result.OrbId.Equals(transaction.Request.OrbId, StringComparison.Ordinal)
                || !AuthenticateOrbPlayer(sender, transaction.Request.RequesterId))
            {
                return;
            }

            // A repeated result is answered with the stored one, so a client that missed the reply
            // gets it without a second journal write.
            if (transaction.Result != null)
            {
                SendReleaseResultToClient(transaction);
                return;
            }
            Vector3 spawnedPosition = default(Vector3);
            int spawnedPrefab = 0;
            if (result.Success)
            {
                ZDO spawned = ZDOMan.instance.GetZDO(result.SpawnedId);
                // A success is accepted only if the spawned ZDO passes verification against the
                // request. Otherwise the message is dropped unanswered, and the client's resend is
                // checked again later.
                if (!IsVerifiedReleasedCreature(spawned, transaction.Request))
                {
                    return;
                }
                spawnedPosition = spawned.GetPosition();
                spawnedPrefab = spawned.GetPrefab();
            }
            // The journal write again comes before any change in memory, the counters or any
            // message.
            if (!PersistReleaseResult(transaction, result))
            {
                return;
            }

            transaction.Result = result;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            // The reservation taken at approval is cancelled and the use is counted. Only a
            // failure frees the orb lock here; after a success the lock stays held by this
            // transaction.
            OrbUses.Cancel(sender, result.TransactionId);
            if (result.Success)
            {
                OrbUses.Succeed(sender, Time.realtimeSinceStartupAsDouble);
            }
            else
            {
                OrbUses.Fail(sender, Time.realtimeSinceStartupAsDouble);
                ReleaseReleaseLock(transaction);
            }
            SendReleaseResultToClient(transaction);
            if (result.Success)
            {
                // The effect uses the position and prefab read from the verified ZDO, not the
                // values the client supplied.
                SendOrbEffect(
                    transaction.RequesterPeerId,
                    result.TransactionId,
                    false,
                    spawnedPosition,
                    spawnedPrefab);
            }
        }

        private static void ReceiveReleaseResultOnClient(long sender, ZPackage package)
        {
            if (!IsOrbMessageFromServer(sender)
                || !OrbReleaseResult.TryRead(package, out OrbReleaseResult result) || result == null
                || !ClientReleaseTransactions.TryGetValue(result.TransactionId, out ClientReleaseTransaction transaction)
                || !result.OrbId.Equals(transaction.Request.OrbId, StringComparison.Ordinal))
            {
                return;
            }

            // On failure, a creature this client spawned is destroyed so that no unrecorded copy
            // remains.
            if (!result.Success && transaction.Spawned != null)
            {
                DestroySpawnedRelease(transaction.Spawned);
                transaction.Spawned = null;
            }
            // The success is counted locally only when it matches the creature this client
            // spawned, and not on the host, which counted it on the server side.
            if (result.Success
                && transaction.Result?.Success == true
                && transaction.Result.SpawnedId.Equals(result.SpawnedId)
                && !IsOrbServer())
            {
                OrbUses.Succeed(GameAccess.PeerId(ZRoutedRpc.instance), transaction.StartedRealtime);
            }
            FinishReleaseClient(transaction, result.Success, result.Message);
        }

        private static void FinishReleaseClient(
            ClientReleaseTransaction transaction,
            bool success,
            string message)
        {
            // Removing the transaction also ends its retry loop at the next check. With no local
            // player the item is left unresolved.
            ClientReleaseTransactions.Remove(transaction.Request.TransactionId);
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (success)
            {
                // The released message is shown only if the item was actually resolved.
                if (ResolveOrbItem(
                        transaction.Request.TransactionId,
                        transaction.Request.OrbId,
                        true,
                        string.Empty))
                {
                    FeedLocalization.Message(
                        player,
                        "$flg_taming_orb_released",
                        GetPayloadDisplayName(transaction.Payload));
                }
            }
            else
            {
                ResolveOrbItem(
                    transaction.Request.TransactionId,
                    transaction.Request.OrbId,
                    false,
                    string.Empty);
                // A blank server message falls back to the generic release-failed text.
                ShowOrbRejection(
                    player,
                    string.IsNullOrWhiteSpace(message)
                        ? FeedLocalization.Text("$flg_taming_orb_release_failed")
                        : message);
            }
        }

        private static void FinishCaptureClientFailure(ClientCaptureTransaction transaction, string message)
        {
            // The transaction is removed even when there is no player. A rejection is shown only
            // for a non-blank message.
            ClientCaptureTransactions.Remove(transaction.Request.TransactionId);
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                ResolveOrbItem(
                    transaction.Request.TransactionId,
                    transaction.Request.OrbId,
                    false,
                    string.Empty);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    ShowOrbRejection(player, message);
                }
            }
        }

        #endregion

        #region Shared helpers

        private static void SetOrRemoveCustomData(ItemDrop.ItemData item, string key, string value)
        {
            // A null, empty or whitespace value deletes the key instead of storing an empty entry.
            if (string.IsNullOrWhiteSpace(value))
            {
                item.m_customData.Remove(key);
            }
            else
            {
                item.m_customData[key] = value;
            }
        }

        private static string GetOrCreateOrbIdentity(ItemDrop.ItemData item, Inventory inventory)
        {
            // An existing id is reused only if it parses as a 32-hex-digit "N" GUID. Anything else
            // is replaced and the inventory is flagged as changed.
            if (item.m_customData.TryGetValue(OrbIdentityKey, out string existing)
                && Guid.TryParseExact(existing, "N", out _))
            {
                return existing;
            }

            string identity = Guid.NewGuid().ToString("N");
            item.m_customData[OrbIdentityKey] = identity;
            GameAccess.Changed(inventory);
            return identity;
        }

        private static bool AuthenticateOrbPlayer(long sender, ZDOID playerId)
        {
            // Always false off the server, for sender zero or for an empty player id.
            if (!IsOrbServer() || sender == 0L || playerId.IsNone())
            {
                return false;
            }
            // On a host the local peer has no entry in the peer list, so its own player's ZDOID is
            // compared instead.
            if (sender == GameAccess.PeerId(ZRoutedRpc.instance))
            {
                Player localPlayer = Player.m_localPlayer;
                return localPlayer != null && localPlayer.GetZDOID().Equals(playerId);
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_characterID.Equals(playerId);
        }

        private static bool IsOrbServer()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null;
        }

        private static bool IsOrbMessageFromServer(long sender)
        {
            return ZRoutedRpc.instance != null && sender != 0L
                && sender == GameAccess.GetServerPeerID(ZRoutedRpc.instance);
        }

        /// <summary>
        /// Uses the ZDO's recorded owner first. If the ZDO is unowned but the local instance
        /// reports ownership, the local peer id is returned. The result is false when neither holds
        /// or the ZDO is unknown.
        /// </summary>
        private static bool TryResolveOrbTargetOwner(ZDOID targetId, out long ownerPeerId)
        {
            ownerPeerId = 0L;
            ZDO target = ZDOMan.instance?.GetZDO(targetId);
            if (target == null)
            {
                return false;
            }
            ownerPeerId = target.GetOwner();
            if (ownerPeerId != 0L)
            {
                return true;
            }
            GameObject instance = ZNetScene.instance?.FindInstance(targetId);
            ZNetView view = instance?.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                ownerPeerId = GameAccess.PeerId(ZRoutedRpc.instance);
            }
            return ownerPeerId != 0L;
        }

        /// <summary>
        /// True only for a live, valid, locally owned instance with a Character; the Tameable may
        /// still be null.
        /// </summary>
        private static bool TryFindOwnedOrbTarget(ZDOID targetId, out Character character, out Tameable tameable, out ZNetView nview)
        {
            GameObject instance = ZNetScene.instance?.FindInstance(targetId);
            character = instance?.GetComponent<Character>();
            tameable = instance?.GetComponent<Tameable>();
            nview = instance?.GetComponent<ZNetView>();
            return character != null && nview != null && nview.IsValid() && nview.IsOwner();
        }

        private static bool IsValidCaptureRequest(OrbCaptureRequest request)
        {
            // Both ids must be 32-hex-digit "N" GUIDs, and the expected prefab must be non-blank
            // and at most 256 characters.
            return Guid.TryParseExact(request.TransactionId, "N", out _)
                && Guid.TryParseExact(request.OrbId, "N", out _)
                && !request.RequesterId.IsNone()
                && !request.TargetId.IsNone()
                && !string.IsNullOrWhiteSpace(request.ExpectedPrefab)
                && request.ExpectedPrefab.Length <= 256;
        }

        private static bool IsValidReleaseRequest(OrbReleaseRequest request)
        {
            // Payload and CreatureManager state are each capped at 1048576 characters before the
            // payload is deserialized as a final check.
            if (!Guid.TryParseExact(request.TransactionId, "N", out _)
                || !Guid.TryParseExact(request.OrbId, "N", out _)
                || request.RequesterId.IsNone()
                || request.Payload.Length > 1048576
                || request.CreatureManagerState.Length > 1048576)
            {
                return false;
            }
            return CapturedTamePayload.TryDeserialize(request.Payload, out _, false);
        }

        private static long OrbNetworkTimeTicks()
        {
            // Falls back to UTC wall-clock ticks when no network instance exists.
            return ZNet.instance != null
                ? ZNet.instance.GetTime().Ticks
                : DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Journals a failure, sends a failed Prepared answer and frees the locks. Unlike
        /// CompleteCaptureResult, it then removes the server transaction entirely; on a journal
        /// failure it leaves everything in place.
        /// </summary>
        private static void FailCaptureBeforeCommit(ServerCaptureTransaction transaction, string message)
        {
            OrbCaptureResult failure = new OrbCaptureResult
            {
                TransactionId = transaction.Request.TransactionId,
                TargetId = transaction.Request.TargetId,
                ExpectedPrefab = transaction.Request.ExpectedPrefab,
                Message = message,
            };
            if (!PersistCapture(transaction, TamingOrbJournal.CompletedFailure, failure))
            {
                return;
            }

            transaction.Prepared = OrbCapturePrepared.Failure(transaction.Request, message);
            if (!transaction.Recovering)
            {
                OrbUses.Fail(transaction.RequesterPeerId, Time.realtimeSinceStartupAsDouble);
            }
            SendCapturePreparedToClient(transaction);
            ReleaseCaptureLock(transaction);
            ServerCaptureTransactions.Remove(transaction.Request.TransactionId);
        }

        private static void SendCapturePreparedToClient(ServerCaptureTransaction transaction)
        {
            // Nothing is sent until a Prepared answer exists.
            if (transaction.Prepared != null)
            {
                SendCapturePreparedToPeer(transaction.RequesterPeerId, transaction.Prepared);
            }
        }

        private static void SendCapturePreparedToPeer(long peerId, OrbCapturePrepared prepared)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                peerId,
                CapturePreparedClientRpc,
                prepared.Write());
        }

        private static void SendCaptureResultToServer(OrbCaptureResult result)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                CaptureResultServerRpc,
                result.Write());
        }

        private static void SendCaptureResultToClient(ServerCaptureTransaction transaction)
        {
            if (transaction.Result != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    transaction.RequesterPeerId,
                    CaptureResultClientRpc,
                    transaction.Result.Write());
            }
        }

        /// <summary>
        /// Builds a failure result from the request's ids and runs it through the normal completion
        /// path, including journaling and lock release.
        /// </summary>
        private static void CompleteUndispatchedCaptureFailure(
            ServerCaptureTransaction transaction,
            string message)
        {
            OrbCaptureResult failure = new OrbCaptureResult
            {
                TransactionId = transaction.Request.TransactionId,
                TargetId = transaction.Request.TargetId,
                ExpectedPrefab = transaction.Request.ExpectedPrefab,
                Message = message,
            };
            CompleteCaptureResult(transaction, failure);
        }

        private static void ReleaseCaptureLock(ServerCaptureTransaction transaction)
        {
            // Cancels the use reservation, then removes the target lock and the orb lock only
            // where this transaction owns them, so another transaction's lock is never removed.
            OrbUses.Cancel(transaction.RequesterPeerId, transaction.Request.TransactionId);
            if (ServerCaptureLocks.TryGetValue(transaction.Request.TargetId, out string lockOwner)
                && lockOwner.Equals(transaction.Request.TransactionId, StringComparison.Ordinal))
            {
                ServerCaptureLocks.Remove(transaction.Request.TargetId);
            }
            if (ServerOrbActionLocks.TryGetValue(transaction.Request.OrbId, out string orbLockOwner)
                && orbLockOwner.Equals(transaction.Request.TransactionId, StringComparison.Ordinal))
            {
                ServerOrbActionLocks.Remove(transaction.Request.OrbId);
            }
        }

        private static void SendReleaseApprovalToClient(ServerReleaseTransaction transaction)
        {
            // No approval is sent when the journal is unavailable; the client's retry brings the
            // request back later.
            if (!EnsureOrbJournal())
            {
                return;
            }
            SendReleaseApprovalToPeer(
                transaction.RequesterPeerId,
                OrbReleaseApproval.SuccessResult(transaction.Request));
        }

        private static void SendReleaseApprovalToPeer(
            long peerId,
            OrbReleaseApproval approval)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                peerId,
                ReleaseApprovedClientRpc,
                approval.Write());
        }

        private static void SendReleaseResultToServer(OrbReleaseResult result)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                ReleaseResultServerRpc,
                result.Write());
        }

        private static void SendReleaseResultToClient(ServerReleaseTransaction transaction)
        {
            if (transaction.Result != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    transaction.RequesterPeerId,
                    ReleaseResultClientRpc,
                    transaction.Result.Write());
            }
        }

        private static void ReleaseReleaseLock(ServerReleaseTransaction transaction)
        {
            // Frees only this transaction's hold on the orb lock and leaves the use counters
            // untouched.
            if (ServerOrbActionLocks.TryGetValue(transaction.Request.OrbId, out string lockOwner)
                && lockOwner.Equals(transaction.Request.TransactionId, StringComparison.Ordinal))
            {
                ServerOrbActionLocks.Remove(transaction.Request.OrbId);
            }
        }

        #endregion
    }
}
