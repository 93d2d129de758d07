/*
 * Turns a creature stored in an orb item back into a live networked creature through a
 * client/server handshake, and holds shared helpers and cleanup for the orb capture flow. The
 * client marks the item as pending and sends a request. The server validates it, persists a
 * reservation, locks the orb and replies with an approval. The client spawns only once both the
 * approval and a local delay have arrived. It then reports a result, which the server verifies,
 * persists and echoes back. Each side keys transactions by a GUID, and a repeated request or
 * result with the same id is answered from the stored state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma;

internal static partial class TamingOrbSystem
{
    /// <summary>
    /// Returns false and sends nothing when there is no routed RPC, no known server peer, or the
    /// item cannot be marked pending. On true, the client transaction is registered, the request is
    /// sent once, and two coroutines are started: one waits out the delay, the other resends until
    /// the transaction is removed.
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
        // A server peer id of 0 is treated the same as having no RPC at all.
        long serverPeerId = rpc is not null ? GameAccess.GetServerPeerID(rpc) : 0L;
        if (rpc is null || serverPeerId == 0L)
        {
            FeedLocalization.Message(player, "$flg_taming_orb_network_unavailable");
            return false;
        }

        // Creates and stores an identity in the item's custom data if it has none, so the server
        // can lock per orb across transactions.
        string orbId = GetOrCreateOrbIdentity(item, player.GetInventory());
        // Both ids use the 32-hex-digit "N" GUID format, which the server's IsValidReleaseRequest
        // insists on.
        OrbReleaseRequest request = new()
        {
            TransactionId = Guid.NewGuid().ToString("N"),
            RequesterId = player.GetZDOID(),
            OrbId = orbId,
            Payload = payload.Serialize(),
            CreatureManagerState = creatureManagerState,
            SpawnPosition = spawnPosition,
            SpawnRotation = spawnRotation
        };
        ClientReleaseTransaction transaction = new()
        {
            Request = request,
            Item = item,
            Payload = payload,
            CreaturePrefab = creaturePrefab,
            StartedRealtime = Time.realtimeSinceStartup,
            LastSentRealtime = Time.realtimeSinceStartup
        };
        // The transaction is registered before the item is marked, and removed again if marking
        // fails, so no entry is left for the retry coroutine to chase.
        ClientReleaseTransactions[request.TransactionId] = transaction;
        // Writes the pending release, including the serialized request, into the item itself.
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
        GameAccess.Changed(player.GetInventory(), false, false);

        rpc.InvokeRoutedRPC(serverPeerId, ReleaseRequestServerRpc, request.Write());
        FeedLikeGrandmaPlugin.Instance.StartCoroutine(CompleteReleaseDelay(request.TransactionId, delay));
        FeedLikeGrandmaPlugin.Instance.StartCoroutine(RetryReleaseTransaction(request.TransactionId));
        return true;
    }

    /// <summary>
    /// Uses scaled WaitForSeconds, so the delay follows game time. It only sets DelayElapsed when
    /// the transaction still exists. Whichever of this or the approval arrives second is the call
    /// that actually spawns.
    /// </summary>
    private static IEnumerator CompleteReleaseDelay(string transactionId, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (ClientReleaseTransactions.TryGetValue(transactionId, out ClientReleaseTransaction transaction))
        {
            transaction.DelayElapsed = true;
            TryExecuteReleaseOnClient(transaction);
        }
    }

    /// <summary>
    /// Runs once per real-time second. It ends when the transaction is gone, when the local player
    /// is missing or is a different character from the requester, or when the approval timeout
    /// passes before any spawn attempt.
    /// </summary>
    private static IEnumerator RetryReleaseTransaction(string transactionId)
    {
        WaitForSecondsRealtime wait = new(1f);
        while (ClientReleaseTransactions.TryGetValue(transactionId, out ClientReleaseTransaction transaction))
        {
            yield return wait;
            // Re-read after the wait, because FinishReleaseClient may have removed the entry while
            // this coroutine was suspended.
            if (!ClientReleaseTransactions.TryGetValue(transactionId, out transaction))
            {
                yield break;
            }
            if (Player.m_localPlayer is null ||
                !Player.m_localPlayer.GetZDOID().Equals(transaction.Request.RequesterId))
            {
                ClientReleaseTransactions.Remove(transactionId);
                yield break;
            }
            // The timeout applies only before SpawnAttempted is set. Once a spawn has been tried,
            // the loop keeps going until a server result finishes the transaction.
            if (!transaction.SpawnAttempted &&
                Time.realtimeSinceStartup - transaction.StartedRealtime >= OrbPrepareTimeoutSeconds)
            {
                ClientReleaseTransactions.Remove(transactionId);
                LogOrbFailure("release_approval_timeout", transaction.Request.OrbId, transactionId);
                FeedLocalization.Message(Player.m_localPlayer, "$flg_taming_orb_recovery_blocked");
                yield break;
            }
            // Throttles resends to at least one second apart, measured from LastSentRealtime. For
            // example, a send at 10.0 permits the next one at 11.0 or later.
            if (Time.realtimeSinceStartup - transaction.LastSentRealtime < 1f)
            {
                continue;
            }

            transaction.LastSentRealtime = Time.realtimeSinceStartup;
            // The request is resent on each pass; the server answers a duplicate id with its
            // stored approval or result. After a spawn attempt, the stored result is resent as
            // well, so a lost result message is recovered.
            bool approved = transaction.SpawnAttempted;
            ZRoutedRpc.instance.InvokeRoutedRPC(
                GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                ReleaseRequestServerRpc,
                transaction.Request.Write());
            if (approved &&
                ClientReleaseTransactions.ContainsKey(transactionId) &&
                transaction.Result is not null)
            {
                SendReleaseResultToServer(transaction.Result);
            }
        }
    }

    /// <summary>
    /// Malformed, unauthenticated or non-server requests are dropped without any reply. A repeat of
    /// a known transaction is answered from memory. A new request passes capacity, orb-lock,
    /// distance and ward checks before a reservation is persisted.
    /// </summary>
    private static void ReceiveReleaseRequestOnServer(long sender, ZPackage pkg)
    {
        if (!IsOrbServer() || !OrbReleaseRequest.TryRead(pkg, out OrbReleaseRequest request) ||
            request is null || !IsValidReleaseRequest(request) ||
            !AuthenticateOrbPlayer(sender, request.RequesterId))
        {
            return;
        }

        // Runs before the capacity check, so expired entries do not count against
        // MaxOrbServerTransactions.
        CleanupOrbServerTransactions();
        if (ServerReleaseTransactions.TryGetValue(request.TransactionId, out ServerReleaseTransaction existing))
        {
            // A reused transaction id with different contents gets no reply. A matching one
            // updates the peer id, so replies reach the sender's current connection.
            if (!existing.Request.Matches(request))
            {
                return;
            }
            existing.RequesterPeerId = sender;
            if (existing.Result is not null)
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
            SendReleaseApprovalToPeer(
                sender,
                OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_disabled")));
            return;
        }
        if (ServerReleaseTransactions.Count >= MaxOrbServerTransactions)
        {
            SendReleaseApprovalToPeer(
                sender,
                OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_pending")));
            return;
        }
        // When this helper reports that it has handled the request, nothing more is done here.
        if (HandleRecordedReleaseRequest(sender, request))
        {
            return;
        }
        // Another transaction holding this orb blocks the request. The same transaction id is
        // allowed through.
        if (ServerOrbActionLocks.TryGetValue(request.OrbId, out string existingTransactionId) &&
            !existingTransactionId.Equals(request.TransactionId, StringComparison.Ordinal))
        {
            SendReleaseApprovalToPeer(
                sender,
                OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_pending")));
            return;
        }

        // The spawn point must lie within 8 units of the requester's ZDO position. For example,
        // (6,0,6) from the origin is about 8.49 away and is refused.
        ZDO requesterZdo = ZDOMan.instance.GetZDO(request.RequesterId);
        if (requesterZdo is null ||
            Vector3.Distance(requesterZdo.GetPosition(), request.SpawnPosition) > 8f)
        {
            SendReleaseApprovalToPeer(
                sender,
                OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_release_failed")));
            return;
        }
        if (!FeedWardCompatibility.IsAllowed(requesterZdo, request.SpawnPosition))
        {
            SendReleaseApprovalToPeer(
                sender,
                OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_ward_denied")));
            return;
        }

        // The reservation is persisted with a null result before it enters memory or takes the
        // lock. If the write fails, nothing is registered and the client is told recovery is
        // blocked.
        ServerReleaseTransaction transaction = new()
        {
            Request = request,
            RequesterPeerId = sender,
            UpdatedAtTicks = OrbNetworkTimeTicks()
        };
        if (!PersistReleaseResult(transaction, null))
        {
            LogOrbFailure("release_reservation_write_failed", request.OrbId, request.TransactionId);
            SendReleaseApprovalToPeer(
                sender,
                OrbReleaseApproval.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
            return;
        }
        ServerReleaseTransactions[request.TransactionId] = transaction;
        ServerOrbActionLocks[request.OrbId] = request.TransactionId;
        SendReleaseApprovalToClient(transaction);
    }

    /// <summary>
    /// Accepts only messages from the server peer whose transaction and orb id match a live client
    /// transaction.
    /// </summary>
    private static void ReceiveReleaseApprovalOnClient(long sender, ZPackage pkg)
    {
        if (!IsOrbMessageFromServer(sender) || !OrbReleaseApproval.TryRead(pkg, out OrbReleaseApproval approval) ||
            approval is null || !ClientReleaseTransactions.TryGetValue(
                approval.TransactionId,
                out ClientReleaseTransaction transaction) ||
            !approval.OrbId.Equals(transaction.Request.OrbId, StringComparison.Ordinal))
        {
            return;
        }
        if (!approval.Success)
        {
            // A failure approval that arrives after a spawn attempt is ignored, because the result
            // exchange now decides the outcome. Before a spawn, it ends the transaction and
            // resolves the item as failed.
            if (transaction.SpawnAttempted)
            {
                return;
            }
            FinishReleaseClient(transaction, false, approval.Message);
            return;
        }

        transaction.Approved = true;
        TryExecuteReleaseOnClient(transaction);
    }

    /// <summary>
    /// Acts only once both DelayElapsed and Approved are set, and only once, guarded by
    /// SpawnAttempted. The item is looked up again by transaction and orb id. Its current payload
    /// and identity must equal what was requested; otherwise a data_changed failure is reported
    /// instead of spawning.
    /// </summary>
    private static void TryExecuteReleaseOnClient(ClientReleaseTransaction transaction)
    {
        if (!transaction.DelayElapsed || !transaction.Approved || transaction.SpawnAttempted)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        ItemDrop.ItemData refreshedItem = FindTransactionItem(
            transaction.Request.TransactionId,
            transaction.Request.OrbId);
        if (refreshedItem is not null)
        {
            transaction.Item = refreshedItem;
        }
        if (player is null ||
            refreshedItem is null ||
            !TryReadPayload(transaction.Item, out CapturedTamePayload currentPayload, false) ||
            currentPayload is null ||
            !currentPayload.Serialize().Equals(transaction.Request.Payload, StringComparison.Ordinal) ||
            !transaction.Item.m_customData.TryGetValue(OrbIdentityKey, out string orbId) ||
            !orbId.Equals(transaction.Request.OrbId, StringComparison.Ordinal))
        {
            // Marking the attempt before failing makes later approvals no-ops. It also lets the
            // retry loop resend this failure result.
            transaction.SpawnAttempted = true;
            transaction.Result = OrbReleaseResult.Failure(
                transaction.Request,
                FeedLocalization.Text("$flg_taming_orb_data_changed"));
            SendReleaseResultToServer(transaction.Result);
            return;
        }
        if (!FeedWardCompatibility.IsAllowed(player, transaction.Request.SpawnPosition))
        {
            transaction.SpawnAttempted = true;
            transaction.Result = OrbReleaseResult.Failure(
                transaction.Request,
                FeedLocalization.Text("$flg_taming_orb_ward_denied"));
            SendReleaseResultToServer(transaction.Result);
            return;
        }
        // If the pending marker cannot be read or updated, it returns without setting
        // SpawnAttempted. The transaction then stays open until the retry loop's timeout.
        if (!TryReadPendingOrbItem(transaction.Item, out OrbPendingItemState pendingState) ||
            pendingState is null)
        {
            return;
        }
        // The item is switched to the Spawning phase and saved before anything is instantiated, so
        // it records that a creature may exist.
        pendingState.Phase = OrbPendingPhase.Spawning;
        if (!TryUpdatePendingOrbItem(transaction.Item, pendingState))
        {
            return;
        }
        GameAccess.Changed(player.GetInventory(), false, false);
        // Set before Instantiate, so a throw below can never lead to a second spawn.
        transaction.SpawnAttempted = true;
        GameObject clone = null;
        try
        {
            // Decoding first means a bad inventory blob throws while clone is still null, which
            // takes the plain failure branch.
            byte[] inventoryBytes = transaction.Payload.DecodeInventory();
            clone = UnityEngine.Object.Instantiate(
                transaction.CreaturePrefab,
                transaction.Request.SpawnPosition,
                transaction.Request.SpawnRotation);
            Character character = clone.GetComponent<Character>();
            Tameable tameable = clone.GetComponent<Tameable>();
            ZNetView nview = clone.GetComponent<ZNetView>();
            if (character is null || nview is null || !nview.IsValid())
            {
                throw new InvalidOperationException("Released prefab is not a valid networked creature.");
            }
            // These ZDO tags tie the spawned object to this transaction, orb and origin. The
            // server is given the request when it verifies the reported spawn.
            nview.GetZDO().Set(ReleaseTransactionHash, transaction.Request.TransactionId);
            nview.GetZDO().Set(ReleaseOrbHash, transaction.Request.OrbId);
            nview.GetZDO().Set(ReleaseOriginHash, transaction.Request.SpawnPosition);
            RestorePayload(transaction.Payload, inventoryBytes, character, tameable, nview);
            if (!string.IsNullOrWhiteSpace(transaction.Request.CreatureManagerState) &&
                !FeedCreatureModifierCompatibility.RestoreCreatureManagerModifierState(
                    character,
                    transaction.Request.CreatureManagerState))
            {
                throw new InvalidOperationException("CreatureManager state could not be restored.");
            }
            // From here the result is a success. Any later exception goes to the "will be retried"
            // branch, which keeps the creature.
            transaction.Spawned = clone;
            transaction.Result = OrbReleaseResult.SuccessResult(
                transaction.Request,
                nview.GetZDO().m_uid);
            // ReleaseReadyHash is set only after the payload and modifier state are restored.
            // ForceSendZDO pushes the ZDO out right away, so the server can look it up when
            // verifying.
            nview.GetZDO().Set(ReleaseReadyHash, 1, false);
            ZDOMan.instance.ForceSendZDO(nview.GetZDO().m_uid);
            ItemDrop.ItemData pendingItem = FindTransactionItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId);
            if (pendingItem is not null &&
                TryReadPendingOrbItem(pendingItem, out OrbPendingItemState spawnedState) &&
                spawnedState is not null)
            {
                ZDOID spawnedId = nview.GetZDO().m_uid;
                // Stored as "UserID:ID". For example, UserID 123456 and ID 42 give "123456:42".
                spawnedState.SpawnedId = spawnedId.UserID.ToString(CultureInfo.InvariantCulture)
                    + ":"
                    + spawnedId.ID.ToString(CultureInfo.InvariantCulture);
                if (TryUpdatePendingOrbItem(pendingItem, spawnedState))
                {
                    GameAccess.Changed(player.GetInventory(), false, false);
                }
            }
        }
        catch (Exception ex)
        {
            // Three cases: success already recorded (log and still send it); a clone exists
            // (destroy it and return); no clone yet (record a failure).
            if (transaction.Result?.Success ?? false)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning(
                    "Orb release " + transaction.Request.TransactionId +
                    " completion will be retried: " + ex.Message);
            }
            else if (clone is not null)
            {
                // This branch returns with Result still null, so no result is sent. The
                // transaction stays open, and because SpawnAttempted is set, the retry loop keeps
                // resending only the request.
                try
                {
                    DestroySpawnedRelease(clone);
                }
                catch (Exception cleanupEx)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning("Orb release cleanup is unresolved: " + cleanupEx.Message);
                }
                FeedLikeGrandmaPlugin.Log.LogWarning(
                    "Orb release " + transaction.Request.TransactionId + " requires recovery after spawn failure: " +
                    ex.Message);
                return;
            }
            else
            {
                FeedLikeGrandmaPlugin.Log.LogWarning(
                    "FLG_TamingOrb failed to release " + transaction.Payload.Prefab + ": " + ex.Message);
                transaction.Result =
                    OrbReleaseResult.Failure(transaction.Request, FeedLocalization.Text("$flg_taming_orb_release_failed"));
            }
        }

        // Every branch that did not return sends its result, success included.
        SendReleaseResultToServer(transaction.Result);
    }

    /// <summary>
    /// Only the peer recorded on the transaction may report, and only for its own orb. The first
    /// stored result wins; later ones just get the stored one echoed. An unverified success is
    /// dropped silently, so the client's later resend can be checked again.
    /// </summary>
    private static void ReceiveReleaseResultOnServer(long sender, ZPackage pkg)
    {
        if (!IsOrbServer() || !OrbReleaseResult.TryRead(pkg, out OrbReleaseResult result) ||
            result is null ||
            !ServerReleaseTransactions.TryGetValue(
                result.TransactionId,
                out ServerReleaseTransaction transaction) ||
            transaction.RequesterPeerId != sender ||
            !result.OrbId.Equals(transaction.Request.OrbId, StringComparison.Ordinal) ||
            !AuthenticateOrbPlayer(sender, transaction.Request.RequesterId))
        {
            return;
        }
        if (transaction.Result is not null)
        {
            SendReleaseResultToClient(transaction);
            return;
        }
        if (result.Success &&
            !IsVerifiedReleasedCreature(
                ZDOMan.instance.GetZDO(result.SpawnedId),
                transaction.Request))
        {
            return;
        }
        // Persisted before it is stored in memory, so nothing is committed if the write fails.
        if (!PersistReleaseResult(transaction, result))
        {
            return;
        }

        transaction.Result = result;
        transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
        // A failure frees the orb lock at once. A success keeps it until the entry is expired or
        // trimmed.
        if (!result.Success)
        {
            ReleaseReleaseLock(transaction);
        }
        SendReleaseResultToClient(transaction);
    }

    /// <summary>
    /// On a failed result, the creature spawned by this client is destroyed before the item is
    /// resolved as failed.
    /// </summary>
    private static void ReceiveReleaseResultOnClient(long sender, ZPackage pkg)
    {
        if (!IsOrbMessageFromServer(sender) || !OrbReleaseResult.TryRead(pkg, out OrbReleaseResult result) ||
            result is null ||
            !ClientReleaseTransactions.TryGetValue(result.TransactionId, out ClientReleaseTransaction transaction) ||
            !result.OrbId.Equals(transaction.Request.OrbId, StringComparison.Ordinal))
        {
            return;
        }

        if (!result.Success && transaction.Spawned is not null)
        {
            DestroySpawnedRelease(transaction.Spawned);
            transaction.Spawned = null;
        }
        FinishReleaseClient(transaction, result.Success, result.Message);
    }

    /// <summary>
    /// Removing the transaction first stops the retry coroutine and makes any later approvals or
    /// results for it no-ops. With no local player, the item is not resolved here.
    /// </summary>
    private static void FinishReleaseClient(ClientReleaseTransaction transaction, bool success, string message)
    {
        ClientReleaseTransactions.Remove(transaction.Request.TransactionId);
        Player player = Player.m_localPlayer;
        if (player is null)
        {
            return;
        }
        if (success)
        {
            if (ResolveOrbItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId,
                true))
            {
                // The success message is shown only when ResolveOrbItem reports the item was
                // resolved.
                FeedLocalization.Message(player, "$flg_taming_orb_released", GetPayloadDisplayName(transaction.Payload));
            }
        }
        else
        {
            ResolveOrbItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId,
                false);
            // A blank server message falls back to the generic release-failed text.
            player.Message(
                MessageHud.MessageType.Center,
                string.IsNullOrWhiteSpace(message) ? FeedLocalization.Text("$flg_taming_orb_release_failed") : message);
        }
    }

    /// <summary>
    /// Capture-side counterpart of a failed finish: drops the transaction, resolves the item as
    /// failed, and shows a message only when one is given.
    /// </summary>
    private static void FinishCaptureClientFailure(ClientCaptureTransaction transaction, string message)
    {
        ClientCaptureTransactions.Remove(transaction.Request.TransactionId);
        Player player = Player.m_localPlayer;
        if (player is not null)
        {
            ResolveOrbItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId,
                false);
            if (!string.IsNullOrWhiteSpace(message))
            {
                player.Message(MessageHud.MessageType.Center, message);
            }
        }
    }

    /// <summary>
    /// A null, empty or whitespace value deletes the key rather than storing a blank entry.
    /// </summary>
    private static void SetOrRemoveCustomData(ItemDrop.ItemData item, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            item.m_customData.Remove(key);
        }
        else
        {
            item.m_customData[key] = value;
        }
    }

    /// <summary>
    /// An existing value is reused only if it parses as an "N" GUID; anything else is overwritten
    /// with a fresh id, and the inventory is flagged changed.
    /// </summary>
    private static string GetOrCreateOrbIdentity(ItemDrop.ItemData item, Inventory inventory)
    {
        if (item.m_customData.TryGetValue(OrbIdentityKey, out string existing) &&
            Guid.TryParseExact(existing, "N", out _))
        {
            return existing;
        }

        string identity = Guid.NewGuid().ToString("N");
        item.m_customData[OrbIdentityKey] = identity;
        GameAccess.Changed(inventory, false, false);
        return identity;
    }

    /// <summary>
    /// When the sender is this host's own peer, the local player's id must match. Otherwise the
    /// connected peer's character id must match. A zero sender or an empty id always fails.
    /// </summary>
    private static bool AuthenticateOrbPlayer(long sender, ZDOID playerId)
    {
        if (!IsOrbServer() || sender == 0L || playerId.IsNone())
        {
            return false;
        }
        if (sender == GameAccess.PeerId(ZRoutedRpc.instance))
        {
            return Player.m_localPlayer is not null &&
                Player.m_localPlayer.GetZDOID().Equals(playerId);
        }

        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        return peer is not null && peer.m_characterID.Equals(playerId);
    }

    private static bool IsOrbServer()
    {
        return ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance is not null;
    }

    private static bool IsOrbMessageFromServer(long sender)
    {
        // A sender of 0 never counts as the server, even if the server peer id is also 0.
        return ZRoutedRpc.instance is not null && sender != 0L && sender == GameAccess.GetServerPeerID(ZRoutedRpc.instance);
    }

    /// <summary>
    /// Uses the ZDO's recorded owner first. If that is 0, it falls back to this peer's id when the
    /// local instance is valid and owned here. It returns false when no owner can be found.
    /// </summary>
    private static bool TryResolveOrbTargetOwner(ZDOID targetId, out long ownerPeerId)
    {
        ownerPeerId = 0L;
        ZDO zdo = ZDOMan.instance?.GetZDO(targetId);
        if (zdo is null)
        {
            return false;
        }
        ownerPeerId = zdo.GetOwner();
        if (ownerPeerId != 0L)
        {
            return true;
        }
        ZNetView nview = ZNetScene.instance?.FindInstance(targetId)?.GetComponent<ZNetView>();
        if (nview is not null && nview.IsValid() && nview.IsOwner())
        {
            ownerPeerId = GameAccess.PeerId(ZRoutedRpc.instance);
        }
        return ownerPeerId != 0L;
    }

    /// <summary>
    /// Every out value may be null. The result is true only for a valid, locally owned instance
    /// with a Character; a Tameable is not required.
    /// </summary>
    private static bool TryFindOwnedOrbTarget(
        ZDOID targetId,
        out Character character,
        out Tameable tameable,
        out ZNetView nview)
    {
        GameObject instance = ZNetScene.instance?.FindInstance(targetId);
        character = instance?.GetComponent<Character>();
        tameable = instance?.GetComponent<Tameable>();
        nview = instance?.GetComponent<ZNetView>();
        return character is not null && nview is not null && nview.IsValid() && nview.IsOwner();
    }

    /// <summary>
    /// Both ids must be "N" GUIDs, both ZDOIDs non-empty, and the expected prefab name non-blank
    /// and at most 256 characters.
    /// </summary>
    private static bool IsValidCaptureRequest(OrbCaptureRequest request)
    {
        return Guid.TryParseExact(request.TransactionId, "N", out _) &&
            Guid.TryParseExact(request.OrbId, "N", out _) &&
            !request.RequesterId.IsNone() &&
            !request.TargetId.IsNone() &&
            !string.IsNullOrWhiteSpace(request.ExpectedPrefab) &&
            request.ExpectedPrefab.Length <= 256;
    }

    /// <summary>
    /// Payload and CreatureManagerState are each capped at 1048576 characters, and the payload must
    /// deserialize.
    /// </summary>
    private static bool IsValidReleaseRequest(OrbReleaseRequest request)
    {
        return Guid.TryParseExact(request.TransactionId, "N", out _) &&
            Guid.TryParseExact(request.OrbId, "N", out _) &&
            !request.RequesterId.IsNone() &&
            request.Payload.Length <= 1048576 &&
            request.CreatureManagerState.Length <= 1048576 &&
            CapturedTamePayload.TryDeserialize(request.Payload, out _, false);
    }

    private static long OrbNetworkTimeTicks()
    {
        // Uses network time when ZNet exists, otherwise the UTC clock, so retention arithmetic
        // always has ticks to compare.
        return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// If persisting the failure fails, nothing changes and the transaction stays as it was.
    /// Otherwise the client gets a prepared-failure, the locks are freed, and the entry is deleted.
    /// </summary>
    private static void FailCaptureBeforeCommit(ServerCaptureTransaction transaction, string message)
    {
        OrbCaptureResult result = new()
        {
            TransactionId = transaction.Request.TransactionId,
            TargetId = transaction.Request.TargetId,
            ExpectedPrefab = transaction.Request.ExpectedPrefab,
            Message = message
        };
        if (!PersistCapture(transaction, "CompletedFailure", result))
        {
            return;
        }
        transaction.Prepared = OrbCapturePrepared.Failure(transaction.Request, message);
        SendCapturePreparedToClient(transaction);
        ReleaseCaptureLock(transaction);
        ServerCaptureTransactions.Remove(transaction.Request.TransactionId);
    }

    private static void SendCapturePreparedToClient(ServerCaptureTransaction transaction)
    {
        if (transaction.Prepared is not null)
        {
            SendCapturePreparedToPeer(transaction.RequesterPeerId, transaction.Prepared);
        }
    }

    private static void SendCapturePreparedToPeer(long peerId, OrbCapturePrepared prepared)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(peerId, CapturePreparedClientRpc, prepared.Write());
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
        if (transaction.Result is not null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                transaction.RequesterPeerId,
                CaptureResultClientRpc,
                transaction.Result.Write());
        }
    }

    /// <summary>
    /// Unlike FailCaptureBeforeCommit, this keeps the entry as Completed with its result, so a
    /// duplicate request can still be answered.
    /// </summary>
    private static void CompleteUndispatchedCaptureFailure(ServerCaptureTransaction transaction, string message)
    {
        OrbCaptureResult result = new()
        {
            TransactionId = transaction.Request.TransactionId,
            TargetId = transaction.Request.TargetId,
            ExpectedPrefab = transaction.Request.ExpectedPrefab,
            Message = message
        };
        if (!PersistCapture(transaction, "CompletedFailure", result))
        {
            return;
        }
        transaction.Result = result;
        transaction.Phase = OrbCaptureServerPhase.Completed;
        transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
        ReleaseCaptureLock(transaction);
        SendCaptureResultToClient(transaction);
    }

    /// <summary>
    /// Each lock is removed only while it still names this transaction, so a lock taken later by
    /// another transaction survives.
    /// </summary>
    private static void ReleaseCaptureLock(ServerCaptureTransaction transaction)
    {
        if (ServerCaptureLocks.TryGetValue(transaction.Request.TargetId, out string activeId) &&
            activeId.Equals(transaction.Request.TransactionId, StringComparison.Ordinal))
        {
            ServerCaptureLocks.Remove(transaction.Request.TargetId);
        }
        if (ServerOrbActionLocks.TryGetValue(transaction.Request.OrbId, out string orbActiveId) &&
            orbActiveId.Equals(transaction.Request.TransactionId, StringComparison.Ordinal))
        {
            ServerOrbActionLocks.Remove(transaction.Request.OrbId);
        }
    }

    /// <summary>
    /// No approval is sent while the journal is unavailable. The client's retry loop will ask
    /// again.
    /// </summary>
    private static void SendReleaseApprovalToClient(ServerReleaseTransaction transaction)
    {
        if (!EnsureOrbJournal())
        {
            return;
        }
        SendReleaseApprovalToPeer(
            transaction.RequesterPeerId,
            OrbReleaseApproval.SuccessResult(transaction.Request));
    }

    private static void SendReleaseApprovalToPeer(long peerId, OrbReleaseApproval approval)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(peerId, ReleaseApprovedClientRpc, approval.Write());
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
        if (transaction.Result is not null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                transaction.RequesterPeerId,
                ReleaseResultClientRpc,
                transaction.Result.Write());
        }
    }

    private static void ReleaseReleaseLock(ServerReleaseTransaction transaction)
    {
        if (ServerOrbActionLocks.TryGetValue(transaction.Request.OrbId, out string activeId) &&
            activeId.Equals(transaction.Request.TransactionId, StringComparison.Ordinal))
        {
            ServerOrbActionLocks.Remove(transaction.Request.OrbId);
        }
    }

    /// <summary>
    /// Capture entries expire after a retention that depends on their phase, and Committing entries
    /// never expire. A stale entry that is not yet completed is first persisted as a failure and is
    /// kept for the next pass if that write fails. Release entries expire only after they have a
    /// result. Both maps are then trimmed.
    /// </summary>
    private static void CleanupOrbServerTransactions()
    {
        long now = OrbNetworkTimeTicks();
        List<string> staleCaptures = null;
        foreach (KeyValuePair<string, ServerCaptureTransaction> pair in ServerCaptureTransactions)
        {
            long retention = pair.Value.Phase == OrbCaptureServerPhase.Completed
                ? OrbCompletedRetentionTicks
                : OrbPendingRetentionTicks;
            if (pair.Value.Phase == OrbCaptureServerPhase.Committing ||
                now - pair.Value.UpdatedAtTicks <= retention)
            {
                continue;
            }
            staleCaptures ??= new List<string>();
            staleCaptures.Add(pair.Key);
        }
        if (staleCaptures is not null)
        {
            foreach (string id in staleCaptures)
            {
                ServerCaptureTransaction transaction = ServerCaptureTransactions[id];
                if (transaction.Phase != OrbCaptureServerPhase.Completed)
                {
                    OrbCaptureResult failed = new()
                    {
                        TransactionId = id,
                        TargetId = transaction.Request.TargetId,
                        ExpectedPrefab = transaction.Request.ExpectedPrefab
                    };
                    if (!PersistCapture(transaction, "CompletedFailure", failed))
                    {
                        continue;
                    }
                }
                ReleaseCaptureLock(transaction);
                ServerCaptureTransactions.Remove(id);
            }
        }

        List<string> staleReleases = null;
        foreach (KeyValuePair<string, ServerReleaseTransaction> pair in ServerReleaseTransactions)
        {
            if (pair.Value.Result is null)
            {
                continue;
            }
            long retention = pair.Value.Result is not null
                ? OrbCompletedRetentionTicks
                : OrbPendingRetentionTicks;
            if (now - pair.Value.UpdatedAtTicks <= retention)
            {
                continue;
            }
            staleReleases ??= new List<string>();
            staleReleases.Add(pair.Key);
        }
        if (staleReleases is not null)
        {
            foreach (string id in staleReleases)
            {
                ReleaseReleaseLock(ServerReleaseTransactions[id]);
                ServerReleaseTransactions.Remove(id);
            }
        }
        TrimCompletedCaptureTransactions();
        TrimCompletedReleaseTransactions();
    }

    /// <summary>
    /// Drops owner-side capture results completed longer ago than OrbCompletedRetentionTicks.
    /// </summary>
    private static void CleanupOwnerCaptureResults()
    {
        long threshold = OrbNetworkTimeTicks() - OrbCompletedRetentionTicks;
        List<string> stale = null;
        foreach (KeyValuePair<string, OwnerCaptureTransaction> pair in OwnerCaptureResults)
        {
            if (pair.Value.CompletedAtTicks < threshold)
            {
                stale ??= new List<string>();
                stale.Add(pair.Key);
            }
        }
        if (stale is not null)
        {
            foreach (string id in stale)
            {
                OwnerCaptureResults.Remove(id);
            }
        }
    }

    /// <summary>
    /// Repeatedly removes the oldest Completed entry while the count is at or above
    /// MaxOrbServerTransactions, leaving at most one below the limit. It stops early when no
    /// completed entry remains.
    /// </summary>
    private static void TrimCompletedCaptureTransactions()
    {
        while (ServerCaptureTransactions.Count >= MaxOrbServerTransactions)
        {
            string oldest = null;
            long oldestTicks = long.MaxValue;
            foreach (KeyValuePair<string, ServerCaptureTransaction> pair in ServerCaptureTransactions)
            {
                if (pair.Value.Phase == OrbCaptureServerPhase.Completed &&
                    pair.Value.UpdatedAtTicks < oldestTicks)
                {
                    oldest = pair.Key;
                    oldestTicks = pair.Value.UpdatedAtTicks;
                }
            }
            if (oldest is null)
            {
                return;
            }
            ServerCaptureTransactions.Remove(oldest);
        }
    }

    /// <summary>
    /// Same trim for releases, counting only entries with a result. Each removed entry also frees
    /// its orb lock.
    /// </summary>
    private static void TrimCompletedReleaseTransactions()
    {
        while (ServerReleaseTransactions.Count >= MaxOrbServerTransactions)
        {
            string oldest = null;
            long oldestTicks = long.MaxValue;
            foreach (KeyValuePair<string, ServerReleaseTransaction> pair in ServerReleaseTransactions)
            {
                if (pair.Value.Result is not null && pair.Value.UpdatedAtTicks < oldestTicks)
                {
                    oldest = pair.Key;
                    oldestTicks = pair.Value.UpdatedAtTicks;
                }
            }
            if (oldest is null)
            {
                return;
            }
            ReleaseReleaseLock(ServerReleaseTransactions[oldest]);
            ServerReleaseTransactions.Remove(oldest);
        }
    }

    internal static void EndNetworkSession()
    {
        ShutdownOrbTransactions();
    }

    /// <summary>
    /// Returns 0 when there is no ZNet or no loaded world.
    /// </summary>
    private static long OrbWorldUid()
    {
        return ZNet.instance != null && ZNet.instance.GetWorld() is not null
            ? ZNet.instance.GetWorldUID()
            : 0L;
    }

    /// <summary>
    /// Disposes the journal, clears its paths and error, and empties the recovery and session sets.
    /// The last release scan time is reset to -100, far before any real startup time.
    /// </summary>
    private static void CloseOrbJournal()
    {
        _orbJournal?.Dispose();
        _orbJournal = null;
        _orbJournalError = null;
        _orbJournalPath = null;
        _orbLegacyJournalPath = null;
        _orbJournalStorageStatus = "not_opened";
        RecoveredReleaseIds.Clear();
        SessionFinalOrbTransactions.Clear();
        DurableCaptureTargets.Clear();
        _lastReleaseRecoveryScan = -100f;
        ResetOrbDiagnosticSession();
    }
}
