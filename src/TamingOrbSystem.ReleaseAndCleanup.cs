/*
 * Runs the networked release of a creature from a taming orb as a two-sided transaction. The
 * client records a ClientReleaseTransaction and marks the orb item pending. The server validates
 * the request, journals it, locks the orb and approves. The client spawns the creature only once
 * both that approval and a local delay have arrived, then reports an OrbReleaseResult; the server
 * verifies it against the spawned ZDO, persists it and echoes it back so the client can resolve
 * the orb item. Server state sits in ServerReleaseTransactions and ServerOrbActionLocks, keyed by
 * transaction id and orb id, and is aged out by retention windows and a count cap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Starts a release on the client and returns false when no server peer is reachable or the
        /// orb item cannot be marked pending. The transaction is registered before
        /// BeginOrbItemTransaction and removed again if that fails. Only after the item is pending
        /// is the request sent and the two coroutines started. Both coroutines look the transaction
        /// up by id and stop or do nothing once it is gone, so the dictionary entry must exist
        /// before they run.
        /// </summary>
        private static bool BeginNetworkRelease(
            Player player,
            ItemDrop.ItemData item,
            CapturedTamePayload payload,
            string creatureManagerState,
            GameObject creaturePrefab,
            Vector3 spawnPosition,
            Quaternion spawnRotation,
            float delay)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // A missing routed RPC instance and a server peer id of 0 both mean there is nowhere
            // to send the request, so the release is refused before any state is created.
            long serverPeerId = rpc != null ? GameAccess.GetServerPeerID(rpc) : 0L;
            if (rpc == null || serverPeerId == 0L)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_network_unavailable");
                return false;
            }

            // The orb identity is read from the item or created and stored on it, so the request,
            // the pending item state and the server's orb lock all share one id.
            string orbId = GetOrCreateOrbIdentity(item, player.GetInventory());
            // The transaction id is a fresh GUID in the 32-hex-digit "N" form, which is the only
            // form IsValidReleaseRequest accepts on the server.
            OrbReleaseRequest request = new OrbReleaseRequest
            {
                TransactionId = Guid.NewGuid().ToString("N"),
                RequesterId = player.GetZDOID(),
                OrbId = orbId,
                Payload = payload.Serialize(),
                CreatureManagerState = creatureManagerState,
                SpawnPosition = spawnPosition,
                SpawnRotation = spawnRotation
            };
            // StartedRealtime anchors the prepare timeout and LastSentRealtime the one-second
            // resend spacing in RetryReleaseTransaction; both use realtimeSinceStartup, so game
            // time scaling does not stretch them.
            ClientReleaseTransaction transaction = new ClientReleaseTransaction
            {
                Request = request,
                Item = item,
                Payload = payload,
                CreaturePrefab = creaturePrefab,
                StartedRealtime = Time.realtimeSinceStartup,
                LastSentRealtime = Time.realtimeSinceStartup
            };
            ClientReleaseTransactions[request.TransactionId] = transaction;

            // The serialized request is stored with the pending item state, so the orb item
            // carries the whole transaction. If that write fails, the client entry is dropped and
            // nothing is sent.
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

            GameAccess.Changed(player.GetInventory());
            // The first send goes out immediately; RetryReleaseTransaction resends only after at
            // least a second has passed since LastSentRealtime.
            rpc.InvokeRoutedRPC(
                serverPeerId,
                ReleaseRequestServerRpc,
                request.Write());
            // Both coroutines run on the plugin instance and know the transaction only by its id,
            // so removing the id from ClientReleaseTransactions ends both.
            FeedLikeGrandmaPlugin.Instance.StartCoroutine(
                CompleteReleaseDelay(request.TransactionId, delay));
            FeedLikeGrandmaPlugin.Instance.StartCoroutine(
                RetryReleaseTransaction(request.TransactionId));
            return true;
        }

        /// <summary>
        /// Waits out the release delay in scaled game time, then sets DelayElapsed and tries to
        /// spawn. Spawning needs both this flag and server approval, so whichever of the two
        /// arrives second triggers TryExecuteReleaseOnClient. If the transaction was finished or
        /// dropped during the wait, nothing happens.
        /// </summary>
        private static IEnumerator CompleteReleaseDelay(
            string transactionId,
            float delay)
        {
            yield return new WaitForSeconds(delay);
            if (ClientReleaseTransactions.TryGetValue(
                    transactionId,
                    out ClientReleaseTransaction transaction))
            {
                transaction.DelayElapsed = true;
                TryExecuteReleaseOnClient(transaction);
            }
        }

        /// <summary>
        /// Resends the release request about once per realtime second until the transaction is
        /// removed. It drops the transaction when the local player is gone or changed, and gives up
        /// with a recovery message if no spawn was attempted within OrbPrepareTimeoutSeconds. After
        /// a spawn attempt it keeps going and also resends any stored result, so a lost message in
        /// either direction is eventually recovered.
        /// </summary>
        private static IEnumerator RetryReleaseTransaction(string transactionId)
        {
            // One wait object is reused for every iteration; realtime waiting keeps the loop
            // running at a steady pace even when game time is scaled.
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1f);
            while (true)
            {
                // The transaction is checked both before and after the wait, because it may be
                // finished while the coroutine is suspended.
                if (!ClientReleaseTransactions.TryGetValue(
                        transactionId,
                        out ClientReleaseTransaction transaction))
                {
                    yield break;
                }

                yield return wait;
                if (!ClientReleaseTransactions.TryGetValue(
                        transactionId,
                        out transaction))
                {
                    yield break;
                }

                // A missing local player or a different player ZDOID means the requester is no
                // longer this client, so the transaction is dropped silently.
                if (Player.m_localPlayer == null ||
                    !Player.m_localPlayer.GetZDOID().Equals(
                        transaction.Request.RequesterId))
                {
                    ClientReleaseTransactions.Remove(transactionId);
                    yield break;
                }

                // The timeout applies only before a spawn attempt; once a creature may exist, the
                // loop keeps retrying rather than abandoning it. For example, with StartedRealtime
                // 10 and a timeout of 30 seconds, this fires on the first tick at or after
                // realtime 40.
                if (!transaction.SpawnAttempted &&
                    Time.realtimeSinceStartup - transaction.StartedRealtime >=
                    OrbPrepareTimeoutSeconds)
                {
                    ClientReleaseTransactions.Remove(transactionId);
                    FeedLocalization.Message(
                        Player.m_localPlayer,
                        "$flg_taming_orb_recovery_blocked");
                    yield break;
                }

                // Keeps resends at least one second apart, measured from the last actual send
                // rather than from the loop tick.
                if (Time.realtimeSinceStartup - transaction.LastSentRealtime <
                    1f)
                {
                    continue;
                }

                transaction.LastSentRealtime = Time.realtimeSinceStartup;
                // The request is resent even after spawning, because the server answers a repeated
                // transaction id by resending its stored result or its approval.
                bool resendResult = transaction.SpawnAttempted;
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                    ReleaseRequestServerRpc,
                    transaction.Request.Write());
                // Result can still be null after a spawn attempt, when a spawned creature was
                // destroyed after a failure; then only the request is resent.
                if (resendResult &&
                    ClientReleaseTransactions.ContainsKey(transactionId) &&
                    transaction.Result != null)
                {
                    SendReleaseResultToServer(transaction.Result);
                }
            }
        }

        /// <summary>
        /// Server handler for release requests. Requests that are malformed, invalid or
        /// unauthenticated are dropped without reply. A repeat of a known transaction id re-sends
        /// the stored result or the approval. A new request must pass, in order, the enabled check,
        /// the transaction cap, recorded-release handling, the orb lock, a distance check and a
        /// ward check, each answered with a failure approval. Only then is it journaled, stored,
        /// locked and approved.
        /// </summary>
        private static void ReceiveReleaseRequestOnServer(
            long sender,
            ZPackage pkg)
        {
            if (!IsOrbServer() ||
                !OrbReleaseRequest.TryRead(pkg, out OrbReleaseRequest request) ||
                request == null ||
                !IsValidReleaseRequest(request) ||
                !AuthenticateOrbPlayer(sender, request.RequesterId))
            {
                return;
            }

            // Expired transactions are pruned first, so the cap check below counts only entries
            // that are still kept.
            CleanupOrbServerTransactions();
            if (ServerReleaseTransactions.TryGetValue(
                    request.TransactionId,
                    out ServerReleaseTransaction transaction))
            {
                // A repeated id whose content Matches rejects is ignored, so one transaction id
                // cannot be reused for a different request.
                if (!transaction.Request.Matches(request))
                {
                    return;
                }

                // The peer id is refreshed so that replies go to the peer that sent the latest
                // copy of the request.
                transaction.RequesterPeerId = sender;
                if (transaction.Result != null)
                {
                    SendReleaseResultToClient(transaction);
                }
                else
                {
                    SendReleaseApprovalToClient(transaction);
                }

                return;
            }

            // The enabled check comes after the known-transaction branch, so transactions already
            // in flight still get answers after the feature is turned off.
            if (!IsEnabled())
            {
                SendReleaseApprovalToPeer(
                    sender,
                    OrbReleaseApproval.Failure(
                        request,
                        FeedLocalization.Text("$flg_taming_orb_disabled")));
                return;
            }

            // The cap counts every stored transaction, pending or completed. A full table refuses
            // new releases with the pending message until cleanup frees room.
            if (ServerReleaseTransactions.Count >= MaxOrbServerTransactions)
            {
                SendReleaseApprovalToPeer(
                    sender,
                    OrbReleaseApproval.Failure(
                        request,
                        FeedLocalization.Text("$flg_taming_orb_pending")));
                return;
            }

            // When HandleRecordedReleaseRequest reports that it handled the request, nothing else
            // is done here.
            if (HandleRecordedReleaseRequest(sender, request))
            {
                return;
            }

            // An orb locked by another transaction is busy. A lock that already holds this same
            // transaction id is let through.
            if (ServerOrbActionLocks.TryGetValue(
                    request.OrbId,
                    out string lockedTransactionId) &&
                !lockedTransactionId.Equals(
                    request.TransactionId,
                    StringComparison.Ordinal))
            {
                SendReleaseApprovalToPeer(
                    sender,
                    OrbReleaseApproval.Failure(
                        request,
                        FeedLocalization.Text("$flg_taming_orb_pending")));
                return;
            }

            // The requester's ZDO must be within 8 units of the requested spawn point. For
            // example, a requester at (0,0,0) and a spawn at (6,0,6) are about 8.49 apart, so the
            // request fails. A missing ZDO fails the same way.
            ZDO requester = ZDOMan.instance.GetZDO(request.RequesterId);
            if (requester == null ||
                Vector3.Distance(
                    requester.GetPosition(),
                    request.SpawnPosition) > 8f)
            {
                SendReleaseApprovalToPeer(
                    sender,
                    OrbReleaseApproval.Failure(
                        request,
                        FeedLocalization.Text("$flg_taming_orb_release_failed")));
                return;
            }

            // Ward permission is checked here against the requester's ZDO, and again on the client
            // against the player before spawning.
            if (!FeedWardCompatibility.IsAllowed(
                    requester,
                    request.SpawnPosition))
            {
                SendReleaseApprovalToPeer(
                    sender,
                    OrbReleaseApproval.Failure(
                        request,
                        FeedLocalization.Text("$flg_taming_orb_ward_denied")));
                return;
            }

            // The transaction is journaled without a result before it is stored. If persistence
            // fails, the release is refused and no lock is taken.
            ServerReleaseTransaction recoverable =
                new ServerReleaseTransaction
                {
                    Request = request,
                    RequesterPeerId = sender,
                    UpdatedAtTicks = OrbNetworkTimeTicks()
                };
            if (!PersistReleaseResult(recoverable, null))
            {
                SendReleaseApprovalToPeer(
                    sender,
                    OrbReleaseApproval.Failure(
                        request,
                        FeedLocalization.Text(
                            "$flg_taming_orb_recovery_blocked")));
                return;
            }
            // The transaction is stored and the orb lock taken only after persistence succeeded,
            // and the approval is sent last.
            ServerReleaseTransactions[request.TransactionId] = recoverable;
            ServerOrbActionLocks[request.OrbId] = request.TransactionId;
            SendReleaseApprovalToClient(recoverable);
        }

        /// <summary>
        /// Accepts approvals only from the server peer, and only for a known transaction whose orb
        /// id matches. A failure before any spawn attempt ends the transaction and restores the
        /// orb. Once a spawn was attempted, a failure approval is ignored, because the outcome then
        /// rests on the result exchange.
        /// </summary>
        private static void ReceiveReleaseApprovalOnClient(
            long sender,
            ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) ||
                !OrbReleaseApproval.TryRead(
                    pkg,
                    out OrbReleaseApproval approval) ||
                approval == null ||
                !ClientReleaseTransactions.TryGetValue(
                    approval.TransactionId,
                    out ClientReleaseTransaction transaction) ||
                !approval.OrbId.Equals(
                    transaction.Request.OrbId,
                    StringComparison.Ordinal))
            {
                return;
            }

            if (!approval.Success)
            {
                if (transaction.SpawnAttempted)
                {
                    return;
                }

                FinishReleaseClient(transaction, false, approval.Message);
                return;
            }

            // Repeated approvals are harmless: SpawnAttempted blocks a second spawn.
            transaction.Approved = true;
            TryExecuteReleaseOnClient(transaction);
        }

        /// <summary>
        /// Spawns the creature once the delay has elapsed and the server has approved. It runs at
        /// most once per transaction, because SpawnAttempted is set before instantiation. It
        /// re-reads the orb item and requires that its payload and identity still match the
        /// request; a mismatch or a ward refusal becomes a failure result sent to the server. On
        /// success the spawned ZDO is tagged, the payload restored, the ready flag set and the ZDO
        /// force-sent before the success result goes out.
        /// </summary>
        private static void TryExecuteReleaseOnClient(
            ClientReleaseTransaction transaction)
        {
            // Whichever of the delay coroutine and the approval handler calls second gets past
            // this guard.
            if (!transaction.DelayElapsed ||
                !transaction.Approved ||
                transaction.SpawnAttempted)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // The item is looked up again by transaction and orb id, because the stored reference
            // may no longer be the live inventory item after the delay.
            ItemDrop.ItemData currentItem = FindTransactionItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId);
            if (currentItem != null)
            {
                transaction.Item = currentItem;
            }

            // The payload is compared as its serialized string against the one sent to the server,
            // so any change to the orb's stored creature since the request counts as changed data.
            if (player == null ||
                currentItem == null ||
                !TryReadPayload(
                    transaction.Item,
                    out CapturedTamePayload currentPayload,
                    allowLegacy: false) ||
                currentPayload == null ||
                !currentPayload.Serialize().Equals(
                    transaction.Request.Payload,
                    StringComparison.Ordinal) ||
                !transaction.Item.m_customData.TryGetValue(
                    OrbIdentityKey,
                    out string identity) ||
                !identity.Equals(
                    transaction.Request.OrbId,
                    StringComparison.Ordinal))
            {
                // Pre-spawn failures set SpawnAttempted, so later failure approvals are ignored
                // and the retry loop resends this result until the server answers.
                transaction.SpawnAttempted = true;
                transaction.Result = OrbReleaseResult.Failure(
                    transaction.Request,
                    FeedLocalization.Text("$flg_taming_orb_data_changed"));
                SendReleaseResultToServer(transaction.Result);
                return;
            }

            if (!FeedWardCompatibility.IsAllowed(
                    player,
                    transaction.Request.SpawnPosition))
            {
                transaction.SpawnAttempted = true;
                transaction.Result = OrbReleaseResult.Failure(
                    transaction.Request,
                    FeedLocalization.Text("$flg_taming_orb_ward_denied"));
                SendReleaseResultToServer(transaction.Result);
                return;
            }

            // A missing pending state returns without setting SpawnAttempted, which leaves the
            // transaction to the retry loop and its timeout.
            if (!TryReadPendingOrbItem(
                    transaction.Item,
                    out OrbPendingItemState pendingState) ||
                pendingState == null)
            {
                return;
            }
            // The item is moved to the Spawning phase and saved before instantiating, so an
            // interrupted spawn is recorded on the item. If the save fails, nothing is spawned.
            pendingState.Phase = OrbPendingPhase.Spawning;
            if (!TryUpdatePendingOrbItem(transaction.Item, pendingState))
            {
                return;
            }
            GameAccess.Changed(player.GetInventory());
            // From here on, no later call can spawn again, even if this attempt throws.
            transaction.SpawnAttempted = true;
            GameObject spawned = null;

            try
            {
                // The inventory is decoded before instantiation, so a decode error throws while
                // spawned is still null and there is no creature to clean up.
                byte[] inventory =
                    transaction.Payload.DecodeInventory();
                spawned = UnityEngine.Object.Instantiate(
                    transaction.CreaturePrefab,
                    transaction.Request.SpawnPosition,
                    transaction.Request.SpawnRotation);
                Character character =
                    spawned.GetComponent<Character>();
                Tameable tameable =
                    spawned.GetComponent<Tameable>();
                ZNetView targetView =
                    spawned.GetComponent<ZNetView>();
                // A prefab without a Character or a valid ZNetView cannot be tracked over the
                // network. It is treated as a failure, and the instance is destroyed in the catch.
                if (character == null || targetView == null || !targetView.IsValid())
                {
                    throw new InvalidOperationException(
                        "Released prefab is not a valid networked creature.");
                }

                // These tags let the server's verification tie the creature to this transaction,
                // orb and origin.
                targetView.GetZDO().Set(
                    ReleaseTransactionHash,
                    transaction.Request.TransactionId);
                targetView.GetZDO().Set(
                    ReleaseOrbHash,
                    transaction.Request.OrbId);
                targetView.GetZDO().Set(
                    ReleaseOriginHash,
                    transaction.Request.SpawnPosition);
                RestorePayload(
                    transaction.Payload,
                    inventory,
                    character,
                    tameable,
                    targetView);
                // An empty CreatureManager state is skipped. A non-empty state that fails to
                // restore aborts the release.
                if (!string.IsNullOrWhiteSpace(
                        transaction.Request.CreatureManagerState) &&
                    !FeedCreatureModifierCompatibility.RestoreCreatureManagerModifierState(
                        character,
                        transaction.Request.CreatureManagerState))
                {
                    throw new InvalidOperationException(
                        "CreatureManager state could not be restored.");
                }

                // Result becomes a success before the ready flag and the item bookkeeping. A throw
                // after this point keeps the creature and logs that completion will be retried,
                // rather than destroying it.
                transaction.Spawned = spawned;
                transaction.Result = OrbReleaseResult.SuccessResult(
                    transaction.Request,
                    targetView.GetZDO().m_uid);
                // The ready flag is set and the ZDO force-sent, so the server can see the finished
                // creature when the result arrives.
                targetView.GetZDO().Set(ReleaseReadyHash, 1, false);
                ZDOMan.instance.ForceSendZDO(
                    targetView.GetZDO().m_uid);
                ItemDrop.ItemData completionItem = FindTransactionItem(
                    transaction.Request.TransactionId,
                    transaction.Request.OrbId);
                if (completionItem != null &&
                    TryReadPendingOrbItem(
                        completionItem,
                        out OrbPendingItemState completionState) &&
                    completionState != null)
                {
                    // SpawnedId is stored on the item as "UserID:ID" in invariant culture. For
                    // example, a ZDOID with user 123 and id 45 becomes "123:45".
                    ZDOID completedId = targetView.GetZDO().m_uid;
                    completionState.SpawnedId =
                        completedId.UserID.ToString(
                            CultureInfo.InvariantCulture) +
                        ":" +
                        completedId.ID.ToString(
                            CultureInfo.InvariantCulture);
                    if (TryUpdatePendingOrbItem(
                        completionItem,
                        completionState))
                    {
                        GameAccess.Changed(player.GetInventory());
                    }
                }
            }
            catch (Exception e)
            {
                // A success result means the creature was fully set up, so it is kept and the
                // result is still sent below.
                if (transaction.Result?.Success == true)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "Orb release " +
                        transaction.Request.TransactionId +
                        " completion will be retried: " + e.Message);
                }
                else
                {
                    // A creature that exists without a success result is destroyed, and the method
                    // returns without a result. The transaction stays in place, and the retry loop
                    // keeps resending the request.
                    if (spawned != null)
                    {
                        try
                        {
                            DestroySpawnedRelease(spawned);
                        }
                        catch (Exception cleanupError)
                        {
                            FeedLikeGrandmaPlugin.Log.LogWarning(
                                "Orb release cleanup is unresolved: " +
                                cleanupError.Message);
                        }

                        FeedLikeGrandmaPlugin.Log.LogWarning(
                            "Orb release " +
                            transaction.Request.TransactionId +
                            " requires recovery after spawn failure: " +
                            e.Message);
                        return;
                    }

                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "FLG_TamingOrb failed to release " +
                        transaction.Payload.Prefab +
                        ": " + e.Message);
                    // Failures before instantiation become a normal failure result; the server
                    // accepts it and frees the orb lock.
                    transaction.Result = OrbReleaseResult.Failure(
                        transaction.Request,
                        FeedLocalization.Text("$flg_taming_orb_release_failed"));
                }
            }

            // Reached on success, on a completion error after success, and on failures before
            // instantiation.
            SendReleaseResultToServer(transaction.Result);
        }

        /// <summary>
        /// Server handler for the client's outcome. It accepts a result only from the peer recorded
        /// on the transaction, for the same orb, and from an authenticated player. A result already
        /// stored is re-sent unchanged, so retries are answered without change. A success is
        /// accepted only if the spawned ZDO passes IsVerifiedReleasedCreature, and every result is
        /// persisted before it is stored.
        /// </summary>
        private static void ReceiveReleaseResultOnServer(
            long sender,
            ZPackage pkg)
        {
            if (!IsOrbServer() ||
                !OrbReleaseResult.TryRead(pkg, out OrbReleaseResult result) ||
                result == null ||
                !ServerReleaseTransactions.TryGetValue(
                    result.TransactionId,
                    out ServerReleaseTransaction transaction) ||
                transaction.RequesterPeerId != sender ||
                !result.OrbId.Equals(
                    transaction.Request.OrbId,
                    StringComparison.Ordinal) ||
                !AuthenticateOrbPlayer(
                    sender,
                    transaction.Request.RequesterId))
            {
                return;
            }

            // The first accepted result wins; later copies, even with a different outcome, only
            // trigger a resend of the stored one.
            if (transaction.Result != null)
            {
                SendReleaseResultToClient(transaction);
                return;
            }

            // An unverified success is dropped without reply. The client's retry loop resends it,
            // which gives the force-sent ZDO time to arrive.
            if (result.Success &&
                !IsVerifiedReleasedCreature(
                    ZDOMan.instance.GetZDO(result.SpawnedId),
                    transaction.Request))
            {
                return;
            }

            // If persistence fails, nothing changes, and a later resend can try again.
            if (!PersistReleaseResult(transaction, result))
            {
                return;
            }
            transaction.Result = result;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            // Only a failure frees the orb lock here. A success keeps it until cleanup or trimming
            // removes the transaction.
            if (!result.Success)
            {
                ReleaseReleaseLock(transaction);
            }

            SendReleaseResultToClient(transaction);
        }

        /// <summary>
        /// Accepts the server's final result for a known transaction and finishes it on the client.
        /// </summary>
        private static void ReceiveReleaseResultOnClient(
            long sender,
            ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) ||
                !OrbReleaseResult.TryRead(pkg, out OrbReleaseResult result) ||
                result == null ||
                !ClientReleaseTransactions.TryGetValue(
                    result.TransactionId,
                    out ClientReleaseTransaction transaction) ||
                !result.OrbId.Equals(
                    transaction.Request.OrbId,
                    StringComparison.Ordinal))
            {
                return;
            }

            // On failure, a creature this client spawned is destroyed first, so that the orb is
            // restored and the creature does not also remain.
            if (!result.Success && transaction.Spawned != null)
            {
                DestroySpawnedRelease(transaction.Spawned);
                transaction.Spawned = null;
            }

            FinishReleaseClient(transaction, result.Success, result.Message);
        }

        /// <summary>
        /// Removes the client transaction, which also stops its coroutines, then resolves the orb
        /// item: with true on success and with false on failure. The release message is shown only
        /// when ResolveOrbItem reports success; a failure shows the server's message, or a default
        /// text when that is blank.
        /// </summary>
        private static void FinishReleaseClient(
            ClientReleaseTransaction transaction,
            bool success,
            string message)
        {
            // Removed before the player check, so the coroutines stop even when no local player
            // exists.
            ClientReleaseTransactions.Remove(
                transaction.Request.TransactionId);
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (success)
            {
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
                return;
            }

            ResolveOrbItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId,
                false,
                string.Empty);
            player.Message(
                MessageHud.MessageType.Center,
                string.IsNullOrWhiteSpace(message)
                    ? FeedLocalization.Text("$flg_taming_orb_release_failed")
                    : message);
        }

        /// <summary>
        /// Capture counterpart of the failure path. It drops the client capture transaction and
        /// resolves the orb item with false; a blank message shows nothing.
        /// </summary>
        private static void FinishCaptureClientFailure(
            ClientCaptureTransaction transaction,
            string message)
        {
            ClientCaptureTransactions.Remove(
                transaction.Request.TransactionId);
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
                    player.Message(
                        MessageHud.MessageType.Center,
                        message);
                }
            }
        }

        /// <summary>
        /// Returns a custom data key to an earlier captured state: the old value is written back
        /// (null stored as empty) if the key existed, and the key is removed if it did not.
        /// </summary>
        private static void RestoreCustomData(
            ItemDrop.ItemData item,
            string key,
            bool hadValue,
            string previousValue)
        {
            if (hadValue)
            {
                item.m_customData[key] = previousValue ?? string.Empty;
                return;
            }
            item.m_customData.Remove(key);
        }

        /// <summary>
        /// Blank or whitespace values remove the key instead of storing an empty entry.
        /// </summary>
        private static void SetOrRemoveCustomData(
            ItemDrop.ItemData item,
            string key,
            string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                item.m_customData.Remove(key);
                return;
            }
            item.m_customData[key] = value;
        }

        /// <summary>
        /// Returns the stored orb identity if it parses as an "N" GUID. A missing or malformed
        /// value is replaced by a new GUID, and the inventory is marked changed.
        /// </summary>
        private static string GetOrCreateOrbIdentity(
            ItemDrop.ItemData item,
            Inventory inventory)
        {
            if (item.m_customData.TryGetValue(
                    OrbIdentityKey,
                    out string existing) &&
                Guid.TryParseExact(existing, "N", out _))
            {
                return existing;
            }

            Guid guid = Guid.NewGuid();
            string identity = guid.ToString("N");
            item.m_customData[OrbIdentityKey] = identity;
            GameAccess.Changed(inventory);
            return identity;
        }

        /// <summary>
        /// Checks on the server that the sending peer controls the given player ZDOID. A sender of
        /// 0 or an empty ZDOID fails. The host's own peer id is matched against the local player;
        /// any other sender must have that character id on its ZNetPeer.
        /// </summary>
        private static bool AuthenticateOrbPlayer(long sender, ZDOID playerId)
        {
            if (!IsOrbServer() || sender == 0L || playerId.IsNone())
            {
                return false;
            }

            if (sender == GameAccess.PeerId(ZRoutedRpc.instance))
            {
                Player host = Player.m_localPlayer;
                return host != null &&
                       host.GetZDOID().Equals(playerId);
            }

            // An unknown peer yields null and fails the check.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null &&
                   peer.m_characterID.Equals(playerId);
        }

        private static bool IsOrbServer()
        {
            return ZNet.instance != null &&
                   ZNet.instance.IsServer() &&
                   ZRoutedRpc.instance != null;
        }

        /// <summary>
        /// True only when the sender is the non-zero peer id reported for the server, so messages
        /// relayed from other clients are ignored.
        /// </summary>
        private static bool IsOrbMessageFromServer(long sender)
        {
            return ZRoutedRpc.instance != null &&
                   sender != 0L &&
                   sender == GameAccess.GetServerPeerID(ZRoutedRpc.instance);
        }

        /// <summary>
        /// Finds the peer that owns a target ZDO. A ZDO owner of 0 falls back to the loaded
        /// instance, and if this machine owns its ZNetView, its own peer id is used. Returns false
        /// when the ZDO is unknown or no owner is found.
        /// </summary>
        private static bool TryResolveOrbTargetOwner(
            ZDOID targetId,
            out long ownerPeerId)
        {
            ownerPeerId = 0L;
            ZDO zdo = ZDOMan.instance?.GetZDO(targetId);
            if (zdo == null)
            {
                return false;
            }

            ownerPeerId = zdo.GetOwner();
            if (ownerPeerId != 0L)
            {
                return true;
            }

            GameObject instance =
                ZNetScene.instance?.FindInstance(targetId);
            ZNetView targetView = instance?.GetComponent<ZNetView>();
            if (targetView != null &&
                targetView.IsValid() &&
                targetView.IsOwner())
            {
                ownerPeerId = GameAccess.PeerId(ZRoutedRpc.instance);
            }
            return ownerPeerId != 0L;
        }

        /// <summary>
        /// Succeeds only for a loaded instance that has a Character and a valid ZNetView owned
        /// here; tameable may still be null on success.
        /// </summary>
        private static bool TryFindOwnedOrbTarget(
            ZDOID targetId,
            out Character character,
            out Tameable tameable,
            out ZNetView nview)
        {
            GameObject instance =
                ZNetScene.instance?.FindInstance(targetId);
            character = instance?.GetComponent<Character>();
            tameable = instance?.GetComponent<Tameable>();
            nview = instance?.GetComponent<ZNetView>();
            return character != null &&
                   nview != null &&
                   nview.IsValid() &&
                   nview.IsOwner();
        }

        /// <summary>
        /// Both ids must be "N"-format GUIDs, both ZDOIDs non-empty, and the expected prefab name
        /// non-blank and at most 256 characters.
        /// </summary>
        private static bool IsValidCaptureRequest(
            OrbCaptureRequest request)
        {
            return Guid.TryParseExact(
                       request.TransactionId,
                       "N",
                       out _) &&
                   Guid.TryParseExact(
                       request.OrbId,
                       "N",
                       out _) &&
                   !request.RequesterId.IsNone() &&
                   !request.TargetId.IsNone() &&
                   !string.IsNullOrWhiteSpace(request.ExpectedPrefab) &&
                   request.ExpectedPrefab.Length <= 256;
        }

        /// <summary>
        /// Same id rules as for capture, plus payload and CreatureManager state capped at 1048576
        /// characters each, and a payload that must deserialize without legacy formats. The length
        /// checks run first, so oversized text is rejected before parsing.
        /// </summary>
        private static bool IsValidReleaseRequest(
            OrbReleaseRequest request)
        {
            return Guid.TryParseExact(
                       request.TransactionId,
                       "N",
                       out _) &&
                   Guid.TryParseExact(
                       request.OrbId,
                       "N",
                       out _) &&
                   !request.RequesterId.IsNone() &&
                   request.Payload.Length <= 1048576 &&
                   request.CreatureManagerState.Length <= 1048576 &&
                   CapturedTamePayload.TryDeserialize(
                       request.Payload,
                       out _,
                       allowLegacy: false);
        }

        /// <summary>
        /// Uses network time when ZNet exists and falls back to the current UTC time; both are
        /// DateTime ticks, so the retention arithmetic stays in one unit.
        /// </summary>
        private static long OrbNetworkTimeTicks()
        {
            return ZNet.instance != null
                ? ZNet.instance.GetTime().Ticks
                : DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Ends a server capture that failed before commit. It journals a CompletedFailure, then
        /// sends a failure Prepared message, frees the locks and drops the transaction. If the
        /// journal write fails, nothing is sent or freed, and the transaction is left for later
        /// cleanup.
        /// </summary>
        private static void FailCaptureBeforeCommit(
            ServerCaptureTransaction transaction,
            string message)
        {
            OrbCaptureResult failure = new OrbCaptureResult
            {
                TransactionId = transaction.Request.TransactionId,
                TargetId = transaction.Request.TargetId,
                ExpectedPrefab =
                    transaction.Request.ExpectedPrefab,
                Message = message
            };
            if (!PersistCapture(
                    transaction,
                    "CompletedFailure",
                    failure))
            {
                return;
            }
            transaction.Prepared =
                OrbCapturePrepared.Failure(transaction.Request, message);
            SendCapturePreparedToClient(transaction);
            ReleaseCaptureLock(transaction);
            ServerCaptureTransactions.Remove(
                transaction.Request.TransactionId);
        }

        /// <summary>
        /// Sends nothing while Prepared is still null.
        /// </summary>
        private static void SendCapturePreparedToClient(
            ServerCaptureTransaction transaction)
        {
            if (transaction.Prepared != null)
            {
                SendCapturePreparedToPeer(
                    transaction.RequesterPeerId,
                    transaction.Prepared);
            }
        }

        private static void SendCapturePreparedToPeer(
            long peerId,
            OrbCapturePrepared prepared)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                peerId,
                CapturePreparedClientRpc,
                prepared.Write());
        }

        private static void SendCaptureResultToServer(
            OrbCaptureResult result)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                CaptureResultServerRpc,
                result.Write());
        }

        /// <summary>
        /// Sends nothing until a result has been stored on the transaction.
        /// </summary>
        private static void SendCaptureResultToClient(
            ServerCaptureTransaction transaction)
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
        /// Finishes a capture that was never dispatched, as a failure. It persists the failure
        /// first, then stores the result, marks the transaction Completed, frees its locks and
        /// tells the requester. Unlike FailCaptureBeforeCommit, the transaction stays in the table
        /// with its result.
        /// </summary>
        private static void CompleteUndispatchedCaptureFailure(
            ServerCaptureTransaction transaction,
            string message)
        {
            OrbCaptureResult result = new OrbCaptureResult
            {
                TransactionId =
                    transaction.Request.TransactionId,
                TargetId = transaction.Request.TargetId,
                ExpectedPrefab =
                    transaction.Request.ExpectedPrefab,
                Message = message
            };
            if (!PersistCapture(
                    transaction,
                    "CompletedFailure",
                    result))
            {
                return;
            }
            transaction.Result = result;
            transaction.Phase =
                OrbCaptureServerPhase.Completed;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            ReleaseCaptureLock(transaction);
            SendCaptureResultToClient(transaction);
        }

        /// <summary>
        /// Frees the target lock and the orb lock only if each still names this transaction id, so
        /// a lock taken by a newer transaction is left alone.
        /// </summary>
        private static void ReleaseCaptureLock(
            ServerCaptureTransaction transaction)
        {
            if (ServerCaptureLocks.TryGetValue(
                    transaction.Request.TargetId,
                    out string locked) &&
                locked.Equals(
                    transaction.Request.TransactionId,
                    StringComparison.Ordinal))
            {
                ServerCaptureLocks.Remove(
                    transaction.Request.TargetId);
            }

            if (ServerOrbActionLocks.TryGetValue(
                    transaction.Request.OrbId,
                    out string orbLock) &&
                orbLock.Equals(
                    transaction.Request.TransactionId,
                    StringComparison.Ordinal))
            {
                ServerOrbActionLocks.Remove(
                    transaction.Request.OrbId);
            }
        }

        /// <summary>
        /// No approval is sent while EnsureOrbJournal fails; the client's resend of the request
        /// retries it later.
        /// </summary>
        private static void SendReleaseApprovalToClient(
            ServerReleaseTransaction transaction)
        {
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

        private static void SendReleaseResultToServer(
            OrbReleaseResult result)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                ReleaseResultServerRpc,
                result.Write());
        }

        private static void SendReleaseResultToClient(
            ServerReleaseTransaction transaction)
        {
            if (transaction.Result != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    transaction.RequesterPeerId,
                    ReleaseResultClientRpc,
                    transaction.Result.Write());
            }
        }

        /// <summary>
        /// Frees the orb lock only if it still names this transaction.
        /// </summary>
        private static void ReleaseReleaseLock(
            ServerReleaseTransaction transaction)
        {
            if (ServerOrbActionLocks.TryGetValue(
                    transaction.Request.OrbId,
                    out string currentLock) &&
                currentLock.Equals(
                    transaction.Request.TransactionId,
                    StringComparison.Ordinal))
            {
                ServerOrbActionLocks.Remove(
                    transaction.Request.OrbId);
            }
        }

        /// <summary>
        /// Ages out server transactions by network time. Captures not in Committing expire after
        /// the completed or pending retention; unfinished ones are journaled as CompletedFailure
        /// first and kept if that write fails. Releases expire only once they hold a result. Both
        /// tables are then trimmed below the cap by dropping their oldest completed entries.
        /// </summary>
        private static void CleanupOrbServerTransactions()
        {
            long now = OrbNetworkTimeTicks();
            // Keys are collected first, because a dictionary cannot be modified during its own
            // foreach.
            List<string> remove = null;
            foreach (KeyValuePair<string, ServerCaptureTransaction> pair in
                     ServerCaptureTransactions)
            {
                long retention = pair.Value.Phase ==
                    OrbCaptureServerPhase.Completed
                    ? OrbCompletedRetentionTicks
                    : OrbPendingRetentionTicks;
                // Captures in Committing are never aged out here, however old they are.
                if (pair.Value.Phase !=
                        OrbCaptureServerPhase.Committing &&
                    now - pair.Value.UpdatedAtTicks > retention)
                {
                    if (remove == null)
                    {
                        remove = new List<string>();
                    }
                    remove.Add(pair.Key);
                }
            }
            if (remove != null)
            {
                foreach (string id in remove)
                {
                    ServerCaptureTransaction transaction =
                        ServerCaptureTransactions[id];
                    // Completed captures are already journaled, so only unfinished ones need a
                    // failure record before removal.
                    if (transaction.Phase !=
                        OrbCaptureServerPhase.Completed)
                    {
                        OrbCaptureResult resolution =
                            new OrbCaptureResult
                            {
                                TransactionId = id,
                                TargetId = transaction.Request.TargetId,
                                ExpectedPrefab =
                                    transaction.Request.ExpectedPrefab
                            };
                        if (!PersistCapture(
                                transaction,
                                "CompletedFailure",
                                resolution))
                        {
                            continue;
                        }
                    }
                    // Locks are freed before removal, and only if they are still held by this id.
                    ReleaseCaptureLock(transaction);
                    ServerCaptureTransactions.Remove(id);
                }
            }

            List<string> removeRelease = null;
            foreach (KeyValuePair<string, ServerReleaseTransaction> pair in
                     ServerReleaseTransactions)
            {
                // Releases without a result are skipped, so they stay until a result arrives.
                if (pair.Value.Result != null)
                {
                    long retention = pair.Value.Result != null
                        ? OrbCompletedRetentionTicks
                        : OrbPendingRetentionTicks;
                    if (now - pair.Value.UpdatedAtTicks > retention)
                    {
                        if (removeRelease == null)
                        {
                            removeRelease = new List<string>();
                        }
                        removeRelease.Add(pair.Key);
                    }
                }
            }
            if (removeRelease != null)
            {
                foreach (string id in removeRelease)
                {
                    ReleaseReleaseLock(
                        ServerReleaseTransactions[id]);
                    ServerReleaseTransactions.Remove(id);
                }
            }
            TrimCompletedCaptureTransactions();
            TrimCompletedReleaseTransactions();
        }

        /// <summary>
        /// Drops owner-side capture results whose completion time is older than now minus the
        /// completed retention.
        /// </summary>
        private static void CleanupOwnerCaptureResults()
        {
            long cutoff = OrbNetworkTimeTicks() -
                OrbCompletedRetentionTicks;
            List<string> remove = null;
            foreach (KeyValuePair<string, OwnerCaptureTransaction> pair in
                     OwnerCaptureResults)
            {
                if (pair.Value.CompletedAtTicks < cutoff)
                {
                    if (remove == null)
                    {
                        remove = new List<string>();
                    }
                    remove.Add(pair.Key);
                }
            }
            if (remove != null)
            {
                foreach (string id in remove)
                {
                    OwnerCaptureResults.Remove(id);
                }
            }
        }

        /// <summary>
        /// Removes the oldest Completed capture, one per pass, until the count is below the cap.
        /// For example, when the count equals the cap, one entry is removed. Pending captures are
        /// never trimmed, so the loop stops early once no completed entry is left.
        /// </summary>
        private static void TrimCompletedCaptureTransactions()
        {
            while (ServerCaptureTransactions.Count >=
                   MaxOrbServerTransactions)
            {
                string oldest = null;
                long oldestTicks = long.MaxValue;
                foreach (KeyValuePair<string, ServerCaptureTransaction> pair in
                         ServerCaptureTransactions)
                {
                    if (pair.Value.Phase ==
                            OrbCaptureServerPhase.Completed &&
                        pair.Value.UpdatedAtTicks < oldestTicks)
                    {
                        oldest = pair.Key;
                        oldestTicks =
                            pair.Value.UpdatedAtTicks;
                    }
                }
                if (oldest == null)
                {
                    return;
                }
                ServerCaptureTransactions.Remove(oldest);
            }
        }

        /// <summary>
        /// Release counterpart of the capture trim: only entries with a result are candidates, and
        /// each removed entry first gives up its orb lock if it still holds it.
        /// </summary>
        private static void TrimCompletedReleaseTransactions()
        {
            while (ServerReleaseTransactions.Count >=
                   MaxOrbServerTransactions)
            {
                string oldest = null;
                long oldestTicks = long.MaxValue;
                foreach (KeyValuePair<string, ServerReleaseTransaction> pair in
                         ServerReleaseTransactions)
                {
                    if (pair.Value.Result != null &&
                        pair.Value.UpdatedAtTicks < oldestTicks)
                    {
                        oldest = pair.Key;
                        oldestTicks =
                            pair.Value.UpdatedAtTicks;
                    }
                }
                if (oldest == null)
                {
                    return;
                }
                ReleaseReleaseLock(
                    ServerReleaseTransactions[oldest]);
                ServerReleaseTransactions.Remove(oldest);
            }
        }

        /// <summary>
        /// Called when a network session ends; all teardown is left to ShutdownOrbTransactions.
        /// </summary>
        internal static void EndNetworkSession()
        {
            ShutdownOrbTransactions();
        }

        /// <summary>
        /// Returns 0 when there is no network instance or world, otherwise the world UID.
        /// </summary>
        private static long OrbWorldUid()
        {
            return ZNet.instance == null ||
                   ZNet.instance.GetWorld() == null
                ? 0L
                : ZNet.instance.GetWorldUID();
        }

        /// <summary>
        /// Disposes the journal if one is open and clears the per-session recovery state, so no
        /// recovered ids, final transactions or durable capture targets remain once it is closed.
        /// </summary>
        private static void CloseOrbJournal()
        {
            _orbJournal?.Dispose();
            _orbJournal = null;
            _orbJournalError = null;
            RecoveredReleaseIds.Clear();
            SessionFinalOrbTransactions.Clear();
            DurableCaptureTargets.Clear();
            _lastReleaseRecoveryScan = -100f;
        }
    }
}
