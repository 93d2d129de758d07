/*
 * Runs the taming-orb capture handshake between the capturing client, the server and the peer that
 * owns the creature's ZDO, plus two colour and texture helpers. The client marks the orb item
 * pending and sends a request. The server validates it, takes per-target and per-orb locks,
 * persists a "Reserved" record and asks the owner to serialize the creature. After the client's
 * delay and the server's prepared reply, the client stages the payload into the item and sends a
 * commit, which the owner carries out by destroying the creature. The result goes back through the
 * server to the client. Every stage is keyed by TransactionId and can be resent; the handlers
 * replay stored state instead of redoing work.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TMPro;
using UI =GUIFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Composites a straight-alpha source over a straight-alpha destination. Example: source
        /// red 255 at alpha 128 (about 0.502) over opaque black gives alpha 0.502 + 1 × 0.498 = 1
        /// and red 0.502, so the result is (128, 0, 0, 255).
        /// </summary>
        private static Color32 AlphaBlend(Color32 destination, Color32 source)
        {
            var sourceAlpha = source.a / 255f;
            // A fully transparent source leaves the destination unchanged, and a fully opaque one
            // replaces it, so the blend below only runs for partial coverage.
            if (sourceAlpha <= 0f)
            {
                return destination;
            }
            if (sourceAlpha >= 1f)
            {
                return source;
            }

            var destinationAlpha = destination.a / 255f;
            var alpha = sourceAlpha + (destinationAlpha * (1f - sourceAlpha));
            if (alpha <= 0f)
            {
                return new Color32(0, 0, 0, 0);
            }

            // Each channel is weighted by its layer's coverage, then divided by the combined alpha
            // to turn it back into a straight colour.
            var red = (source.r / 255f * sourceAlpha + destination.r / 255f * destinationAlpha * (1f - sourceAlpha)) / alpha;
            var green = (source.g / 255f * sourceAlpha + destination.g / 255f * destinationAlpha * (1f - sourceAlpha)) / alpha;
            var blue = (source.b / 255f * sourceAlpha + destination.b / 255f * destinationAlpha * (1f - sourceAlpha)) / alpha;
            return new Color32(
                (byte)Mathf.RoundToInt(red * 255f),
                (byte)Mathf.RoundToInt(green * 255f),
                (byte)Mathf.RoundToInt(blue * 255f),
                (byte)Mathf.RoundToInt(alpha * 255f));
        }

        /// <summary>
        /// Copies only the sprite's rectangle out of its texture into a new RGBA32 texture through
        /// a GPU blit and readback. Returns null if any step throws; the caller owns the returned
        /// texture.
        /// </summary>
        private static Texture2D DuplicateSpriteTexture(Sprite source)
        {
            var sourceTexture = source.texture;
            var textureRect = source.textureRect;
            // Each size is clamped to at least 1 pixel, so an empty sprite rect still produces a
            // valid texture.
            var width = Mathf.Max(1, Mathf.RoundToInt(textureRect.width));
            var height = Mathf.Max(1, Mathf.RoundToInt(textureRect.height));
            // The active render target is saved so the finally block can restore it whatever
            // happens.
            var previousTarget = RenderTexture.active;
            // The temporary texture matches the full source size, so the sprite's textureRect
            // coordinates can be read from it directly.
            var temporary = RenderTexture.GetTemporary(sourceTexture.width, sourceTexture.height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.sRGB);
            try
            {
                Graphics.Blit(sourceTexture, temporary);
                RenderTexture.active = temporary;
                var duplicate = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                // ReadPixels reads from the active render texture, which is why the temporary
                // texture is made active on the line above.
                duplicate.ReadPixels(textureRect, 0, 0);
                // Apply uploads the pixels just read back to the GPU copy.
                duplicate.Apply();
                return duplicate;
            }
            catch (Exception exception)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not duplicate FLG_TamingOrb source icon: " + exception.Message);
                return null;
            }
            finally
            {
                // Runs on success and on failure, so the render target is never left pointing at a
                // released temporary texture.
                RenderTexture.active = previousTarget;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Registration runs once per ZRoutedRpc instance. A different instance first discards
        /// every transaction tied to the old one, then registers all fourteen handlers.
        /// </summary>
        private static void RegisterOrbNetworkRpcsCore()
        {
            var instance = ZRoutedRpc.instance;
            if (instance == null || _orbRpcInstance == instance)
            {
                return;
            }

            // ShutdownOrbTransactions also nulls _orbRpcInstance, so the instance must be recorded
            // after it, as happens below.
            ShutdownOrbTransactions();
            RegisterOrbRpc(instance, CaptureRequestServerRpc, ReceiveCaptureRequestOnServer);
            RegisterOrbRpc(instance, CapturePrepareOwnerRpc, ReceiveCapturePrepareOnOwner);
            RegisterOrbRpc(instance, CapturePreparedServerRpc, ReceiveCapturePreparedOnServer);
            RegisterOrbRpc(instance, CapturePreparedClientRpc, ReceiveCapturePreparedOnClient);
            RegisterOrbRpc(instance, CaptureCommitServerRpc, ReceiveCaptureCommitOnServer);
            RegisterOrbRpc(instance, CaptureCommitOwnerRpc, ReceiveCaptureCommitOnOwner);
            RegisterOrbRpc(instance, CaptureResultServerRpc, ReceiveCaptureResultOnServer);
            RegisterOrbRpc(instance, CaptureResultClientRpc, ReceiveCaptureResultOnClient);
            RegisterOrbRpc(instance, ReleaseRequestServerRpc, ReceiveReleaseRequestOnServer);
            RegisterOrbRpc(instance, ReleaseApprovedClientRpc, ReceiveReleaseApprovalOnClient);
            RegisterOrbRpc(instance, ReleaseResultServerRpc, ReceiveReleaseResultOnServer);
            RegisterOrbRpc(instance, ReleaseResultClientRpc, ReceiveReleaseResultOnClient);
            RegisterOrbRpc(instance, OrbRecoveryServerRpc, ReceiveOrbRecoveryOnServer);
            RegisterOrbRpc(instance, OrbRecoveryClientRpc, ReceiveOrbRecoveryOnClient);
            _orbRpcInstance = instance;
        }

        /// <summary>
        /// Looks up the handler table by the name's stable hash, so a handler that is already
        /// present is not registered twice.
        /// </summary>
        private static void RegisterOrbRpc(ZRoutedRpc routedRpc, string name, Action<long, ZPackage> handler)
        {
            if (!GameAccess.RpcHandlers(routedRpc).Contains(name.GetStableHashCode()))
            {
                routedRpc.Register(name, handler);
            }
        }

        /// <summary>
        /// Closes the journal and empties every client, server and owner transaction table along
        /// with both server lock maps.
        /// </summary>
        private static void ShutdownOrbTransactions()
        {
            CloseOrbJournal();
            OrbRecoveryRequests.Clear();
            ClientCaptureTransactions.Clear();
            ServerCaptureTransactions.Clear();
            ServerCaptureLocks.Clear();
            OwnerCaptureResults.Clear();
            ClientReleaseTransactions.Clear();
            ServerReleaseTransactions.Clear();
            ServerOrbActionLocks.Clear();
            _orbRpcInstance = null;
        }

        /// <summary>
        /// Starts a capture from the local player. Returns false when no server peer is known or
        /// the orb item cannot be marked pending; otherwise the request is sent and the delay and
        /// retry coroutines begin.
        /// </summary>
        private static bool BeginNetworkCapture(Player player, ItemDrop.ItemData item, ZDOID targetId, string expectedPrefab, float delay)
        {
            var routedRpc = ZRoutedRpc.instance;
            // A server peer id of 0 counts as having no server.
            var serverPeerId = routedRpc == null ? 0L : GameAccess.GetServerPeerID(routedRpc);
            if (routedRpc == null || serverPeerId == 0L)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_network_unavailable");
                return false;
            }

            // A fresh GUID in "N" form (32 hex digits, no hyphens) is the key every later message
            // and table uses for this capture.
            var request = new OrbCaptureRequest
            {
                TransactionId = Guid.NewGuid().ToString("N"),
                RequesterId = player.GetZDOID(),
                TargetId = targetId,
                OrbId = GetOrCreateOrbIdentity(item, player.GetInventory()),
                ExpectedPrefab = expectedPrefab
            };
            var transaction = new ClientCaptureTransaction
            {
                Request = request,
                Item = item,
                StartedRealtime = Time.realtimeSinceStartup,
                LastSentRealtime = Time.realtimeSinceStartup
            };
            // The client entry is added before the item is marked pending, and removed again if
            // marking fails, so no entry outlives a rejected item.
            ClientCaptureTransactions[request.TransactionId] = transaction;
            if (!BeginOrbItemTransaction(item, request.OrbId, request.TransactionId, OrbPendingAction.Capture, request.Write()))
            {
                ClientCaptureTransactions.Remove(request.TransactionId);
                return false;
            }

            GameAccess.Changed(player.GetInventory(), false, false);
            routedRpc.InvokeRoutedRPC(serverPeerId, CaptureRequestServerRpc, request.Write());
            // The commit needs both the elapsed delay and the server's prepared reply; whichever
            // of the two arrives last triggers TryCommitCaptureOnClient.
            FeedLikeGrandmaPlugin.Instance.StartCoroutine(CompleteCaptureDelay(request.TransactionId, delay));
            FeedLikeGrandmaPlugin.Instance.StartCoroutine(RetryCaptureTransaction(request.TransactionId));
            return true;
        }

        private static IEnumerator CompleteCaptureDelay(string transactionId, float delay)
        {
            // WaitForSeconds follows scaled game time, while the retry loop uses real time.
            yield return new WaitForSeconds(delay);
            if (ClientCaptureTransactions.TryGetValue(transactionId, out var transaction))
            {
                transaction.DelayElapsed = true;
                TryCommitCaptureOnClient(transaction);
            }
        }

        /// <summary>
        /// Resends the current stage's message about once a second for as long as the client
        /// transaction exists. Removing the entry is what ends the loop.
        /// </summary>
        private static IEnumerator RetryCaptureTransaction(string transactionId)
        {
            var wait = new WaitForSecondsRealtime(1f);
            while (ClientCaptureTransactions.TryGetValue(transactionId, out var transaction))
            {
                yield return wait;
                // The entry is looked up again after each wait because a result or failure may
                // have removed it in the meantime.
                if (!ClientCaptureTransactions.TryGetValue(transactionId, out transaction))
                {
                    yield break;
                }
                // If the local player is gone or is a different character, the transaction is
                // dropped without sending anything more.
                if (Player.m_localPlayer == null || !Player.m_localPlayer.GetZDOID().Equals(transaction.Request.RequesterId))
                {
                    ClientCaptureTransactions.Remove(transactionId);
                    yield break;
                }
                // The timeout applies only while Preparing. Once Committing, the loop keeps
                // resending the commit until a result arrives.
                if (transaction.Phase == OrbCaptureClientPhase.Preparing && Time.realtimeSinceStartup - transaction.StartedRealtime >= OrbPrepareTimeoutSeconds)
                {
                    ClientCaptureTransactions.Remove(transactionId);
                    FeedLocalization.Message(Player.m_localPlayer, "$flg_taming_orb_recovery_blocked");
                    yield break;
                }
                // TryCommitCaptureOnClient resets LastSentRealtime when it sends the first commit,
                // so this skip stops a duplicate from going out straight after it.
                if (Time.realtimeSinceStartup - transaction.LastSentRealtime < 1f)
                {
                    continue;
                }
                transaction.LastSentRealtime = Time.realtimeSinceStartup;
                // The phase picks what to resend. The server handlers recognise a known
                // TransactionId and replay instead of starting over.
                var rpc = transaction.Phase == OrbCaptureClientPhase.Preparing
                    ? CaptureRequestServerRpc
                    : CaptureCommitServerRpc;
                ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(ZRoutedRpc.instance), rpc, transaction.Request.Write());
            }
        }

        /// <summary>
        /// Server entry point for capture requests. A known TransactionId is replayed at whatever
        /// stage it reached. A new one must pass distance, ward, busy-target and lock checks, and
        /// is persisted before locks are taken and the prepare is forwarded.
        /// </summary>
        private static void ReceiveCaptureRequestOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer() || !OrbCaptureRequest.TryRead(pkg, out var request) || request == null || !IsValidCaptureRequest(request) || !AuthenticateOrbPlayer(sender, request.RequesterId))
            {
                return;
            }

            // Cleanup runs before the duplicate lookup and the capacity check below.
            CleanupOrbServerTransactions();
            // A resent request must match the stored one exactly; the latest sender becomes the
            // peer that replies go to.
            if (ServerCaptureTransactions.TryGetValue(request.TransactionId, out var existingTransaction))
            {
                if (!existingTransaction.Request.Matches(request))
                {
                    return;
                }
                existingTransaction.RequesterPeerId = sender;
                if (existingTransaction.Phase == OrbCaptureServerPhase.Completed && existingTransaction.Result != null)
                {
                    SendCaptureResultToClient(existingTransaction);
                }
                else if (existingTransaction.Prepared != null)
                {
                    SendCapturePreparedToClient(existingTransaction);
                }
                else
                {
                    ForwardCapturePrepare(existingTransaction);
                }
                return;
            }

            if (!IsEnabled())
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_disabled")));
                return;
            }
            // New transactions are refused once MaxOrbServerTransactions are open.
            if (ServerCaptureTransactions.Count >= MaxOrbServerTransactions)
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_target_busy")));
                return;
            }
            // Returns true when the request was already answered from recorded state, so nothing
            // new is reserved.
            if (HandleRecordedCaptureRequest(sender, request))
            {
                return;
            }

            var requester = ZDOMan.instance.GetZDO(request.RequesterId);
            var targetZdo = ZDOMan.instance.GetZDO(request.TargetId);
            // Requester and target ZDO positions must be within 6 units; a missing ZDO on either
            // side gets the same reply.
            if (requester == null || targetZdo == null || Vector3.Distance(requester.GetPosition(), targetZdo.GetPosition()) > 6f)
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_too_far")));
                return;
            }
            if (!FeedWardCompatibility.IsAllowed(requester, targetZdo.GetPosition()))
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_ward_denied")));
                return;
            }
            if (!CanCaptureReleasedCreature(targetZdo) || HasUnresolvedCaptureForTarget(request.TargetId) || FeedCuisineCompatibility.IsMilkBusyOnServer(request.TargetId))
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_target_busy")));
                return;
            }
            // The target lock is held by TransactionId, so only a different transaction is turned
            // away; the same one may pass.
            if (ServerCaptureLocks.TryGetValue(request.TargetId, out var lockedTransactionId) && !lockedTransactionId.Equals(request.TransactionId, StringComparison.Ordinal))
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_target_busy")));
                return;
            }
            // The orb lock works the same way, keeping one orb from running two actions at once.
            if (ServerOrbActionLocks.TryGetValue(request.OrbId, out var lockedOrbActionId) && !lockedOrbActionId.Equals(request.TransactionId, StringComparison.Ordinal))
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_pending")));
                return;
            }

            existingTransaction = new ServerCaptureTransaction
            {
                Request = request,
                RequesterPeerId = sender,
                Phase = OrbCaptureServerPhase.Preparing,
                UpdatedAtTicks = OrbNetworkTimeTicks()
            };
            // The "Reserved" record is written first; if that fails, nothing is stored in memory
            // and no lock is taken.
            if (!PersistCapture(existingTransaction, "Reserved", null))
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                return;
            }
            ServerCaptureTransactions[request.TransactionId] = existingTransaction;
            ServerCaptureLocks[request.TargetId] = request.TransactionId;
            ServerOrbActionLocks[request.OrbId] = request.TransactionId;
            ForwardCapturePrepare(existingTransaction);
        }

        /// <summary>
        /// Used by cuisine code to decide whether a capture would clash. Off the server it always
        /// reports blocked; on the server, an unknown target, a held target lock, a target that
        /// cannot be captured or an unresolved capture all count as blocked.
        /// </summary>
        internal static bool IsCuisineCaptureBlocked(ZDOID target)
        {
            if (!IsOrbServer())
            {
                return true;
            }
            var targetZdo = ZDOMan.instance?.GetZDO(target);
            return targetZdo == null || ServerCaptureLocks.ContainsKey(target)
                || !CanCaptureReleasedCreature(targetZdo) || HasUnresolvedCaptureForTarget(target);
        }

        /// <summary>
        /// Sends the prepare to the peer that currently owns the target. Every peer asked is added
        /// to PrepareOwnerPeerIds so its reply is still accepted after ownership moves.
        /// </summary>
        private static void ForwardCapturePrepare(ServerCaptureTransaction transaction)
        {
            if (!TryResolveOrbTargetOwner(transaction.Request.TargetId, out var ownerPeerId))
            {
                FailCaptureBeforeCommit(transaction, FeedLocalization.Text("$flg_taming_orb_cannot_capture"));
                return;
            }
            transaction.OwnerPeerId = ownerPeerId;
            transaction.PrepareOwnerPeerIds.Add(ownerPeerId);
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            ZRoutedRpc.instance.InvokeRoutedRPC(ownerPeerId, CapturePrepareOwnerRpc, transaction.Request.Write());
        }

        /// <summary>
        /// Runs on the target's owner. If the creature is not found here, RetryOwner is set; if it
        /// is not eligible or its prefab differs, the reply carries a message; otherwise the reply
        /// carries the serialized creature. A reply goes to the server in every case.
        /// </summary>
        private static void ReceiveCapturePrepareOnOwner(long sender, ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) || !OrbCaptureRequest.TryRead(pkg, out var request) || request == null)
            {
                return;
            }
            var response = new OrbCapturePrepared
            {
                TransactionId = request.TransactionId,
                TargetId = request.TargetId,
                ExpectedPrefab = request.ExpectedPrefab
            };
            if (!TryFindOwnedOrbTarget(request.TargetId, out var character, out var tameable, out var netView))
            {
                response.RetryOwner = true;
            }
            else if (GetCaptureEligibility(character, netView) != OrbCaptureEligibility.Eligible
                || !TryGetPrefabName(character.gameObject, out var actualPrefab)
                || !actualPrefab.Equals(request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                response.Message = FeedLocalization.Text("$flg_taming_orb_no_longer_capturable");
            }
            else
            {
                try
                {
                    // The creature's ZDO is stamped with the transaction id and force-sent, so
                    // other peers get the stamp without waiting for the normal sync.
                    netView.GetZDO().Set(CaptureTransactionHash, request.TransactionId);
                    ZDOMan.instance.ForceSendZDO(netView.GetZDO().m_uid);
                    var payload = CapturePayload(character, tameable, netView, actualPrefab);
                    response.Payload = payload.Serialize();
                    response.CreatureManagerState = FeedCreatureModifierCompatibility.CaptureCreatureManagerModifierState(character);
                    response.Success = true;
                }
                catch (Exception exception)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrb owner failed to prepare capture for " + actualPrefab + ": " + exception.Message);
                    response.Message = FeedLocalization.Text("$flg_taming_orb_cannot_capture");
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(ZRoutedRpc.instance), CapturePreparedServerRpc, response.Write());
        }

        /// <summary>
        /// Accepts a prepared reply only for a transaction still in Preparing, only from a peer it
        /// was sent to, and only with matching target and prefab. Replies flagged RecoverEmptyOrb
        /// are ignored here.
        /// </summary>
        private static void ReceiveCapturePreparedOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer() || !OrbCapturePrepared.TryRead(pkg, out var prepared) || prepared == null || prepared.RecoverEmptyOrb
                || !ServerCaptureTransactions.TryGetValue(prepared.TransactionId, out var transaction)
                || transaction.Phase != OrbCaptureServerPhase.Preparing || !transaction.PrepareOwnerPeerIds.Contains(sender)
                || !prepared.TargetId.Equals(transaction.Request.TargetId) || !prepared.ExpectedPrefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Another peer owns the creature now. The owner is cleared only when the sender is the
            // current one, and the transaction stays in Preparing.
            if (prepared.RetryOwner)
            {
                if (transaction.OwnerPeerId == sender)
                {
                    transaction.OwnerPeerId = 0L;
                }
                transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
                return;
            }
            // 1048576 bytes (1 MiB) caps both blobs. The payload is also deserialized here to
            // check that its prefab matches the request.
            if (!prepared.Success || prepared.Payload.Length > 1048576
                || prepared.CreatureManagerState.Length > 1048576
                || !CapturedTamePayload.TryDeserialize(prepared.Payload, out var payload, false) || payload == null
                || !payload.Prefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                FailCaptureBeforeCommit(transaction, prepared.Message);
                return;
            }
            // Prepared is set before persisting so the saved record includes the owner's reply.
            transaction.Prepared = prepared;
            if (!PersistCapture(transaction, "Reserved", null))
            {
                return;
            }
            transaction.Phase = OrbCaptureServerPhase.Prepared;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            SendCapturePreparedToClient(transaction);
        }

        /// <summary>
        /// Client side of the prepared reply. Replies that arrive once the item is already staged
        /// for commit are ignored.
        /// </summary>
        private static void ReceiveCapturePreparedOnClient(long sender, ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) || !OrbCapturePrepared.TryRead(pkg, out var prepared) || prepared == null
                || !ClientCaptureTransactions.TryGetValue(prepared.TransactionId, out var transaction)
                || !prepared.TargetId.Equals(transaction.Request.TargetId)
                || !prepared.ExpectedPrefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (transaction.Phase == OrbCaptureClientPhase.Committing)
            {
                return;
            }
            if (!prepared.Success)
            {
                // A failure flagged RecoverEmptyOrb first tries to restore the empty orb, but only
                // for the player who made the request; anything else ends as a normal failure.
                if (prepared.RecoverEmptyOrb && Player.m_localPlayer != null
                    && Player.m_localPlayer.GetZDOID().Equals(transaction.Request.RequesterId)
                    && TryRecoverEmptyOrbOnClient(transaction.Request.TransactionId, transaction.Request.OrbId, transaction.Request.Write().GetBase64()))
                {
                    return;
                }
                FinishCaptureClientFailure(transaction, prepared.Message);
                return;
            }
            transaction.Prepared = prepared;
            TryCommitCaptureOnClient(transaction);
        }

        /// <summary>
        /// Stages the captured creature into the orb item and sends the commit. It does nothing
        /// until both the delay and the prepared reply are in, and only once, because the phase
        /// moves to Committing afterwards.
        /// </summary>
        private static void TryCommitCaptureOnClient(ClientCaptureTransaction transaction)
        {
            if (!transaction.DelayElapsed || transaction.Prepared == null || transaction.Phase != OrbCaptureClientPhase.Preparing)
            {
                return;
            }
            var player = Player.m_localPlayer;
            // The item is found again by transaction and orb id, because the stored reference may
            // no longer be the inventory's current item.
            var foundItem = FindTransactionItem(transaction.Request.TransactionId, transaction.Request.OrbId);
            if (foundItem != null)
            {
                transaction.Item = foundItem;
            }
            // An item that already holds a payload counts as changed data, so a second creature is
            // never written over the first.
            if (player == null || foundItem == null || transaction.Item.m_customData.ContainsKey(PayloadKey))
            {
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_data_changed"));
                return;
            }
            // If the item no longer reads as pending, the method returns without failing, leaving
            // the entry for the retry loop to time out.
            if (!TryReadPendingOrbItem(transaction.Item, out var state) || state == null)
            {
                return;
            }
            if (!CapturedTamePayload.TryDeserialize(transaction.Prepared.Payload, out var payload, false) || payload == null)
            {
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_data_invalid"));
                return;
            }
            try
            {
                // Called before anything else changes, so an exception from it reaches the catch
                // while the item is still untouched.
                GetIconVariantForPayload(transaction.Item, payload);
                // The pending state records Committing together with the prepared reply, so the
                // item itself carries what the commit is based on.
                state.Phase = OrbPendingPhase.Committing;
                state.PreparedData = transaction.Prepared.Write().GetBase64();
                if (!TryUpdatePendingOrbItem(transaction.Item, state))
                {
                    throw new InvalidOperationException("Orb transaction identity changed during capture.");
                }
                // The item becomes a single orb holding the payload; creature manager state is
                // stored, or removed when empty, and the variant is reset to 0.
                transaction.Item.m_stack = 1;
                transaction.Item.m_customData[PayloadKey] = transaction.Prepared.Payload;
                SetOrRemoveCustomData(transaction.Item, CreatureManagerStateKey, transaction.Prepared.CreatureManagerState);
                transaction.Item.m_variant = 0;
                GameAccess.Changed(player.GetInventory(), false, false);
            }
            catch (Exception exception)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrb failed to stage capture: " + exception.Message);
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_cannot_capture"));
                return;
            }
            // Committing stops the Preparing timeout and makes the retry loop resend the commit
            // instead of the request.
            transaction.Phase = OrbCaptureClientPhase.Committing;
            transaction.LastSentRealtime = Time.realtimeSinceStartup;
            ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(ZRoutedRpc.instance), CaptureCommitServerRpc, transaction.Request.Write());
        }

        /// <summary>
        /// Server side of the commit. A completed transaction replays its result. Otherwise it
        /// needs prepared data and the Prepared or Committing phase; Committing is allowed so that
        /// resent commits forward again.
        /// </summary>
        private static void ReceiveCaptureCommitOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer() || !OrbCaptureRequest.TryRead(pkg, out var commit) || commit == null || !AuthenticateOrbPlayer(sender, commit.RequesterId)
                || !ServerCaptureTransactions.TryGetValue(commit.TransactionId, out var transaction) || !transaction.Request.Matches(commit))
            {
                return;
            }
            transaction.RequesterPeerId = sender;
            if (transaction.Phase == OrbCaptureServerPhase.Completed && transaction.Result != null)
            {
                SendCaptureResultToClient(transaction);
                return;
            }
            if (transaction.Prepared == null || (transaction.Phase != OrbCaptureServerPhase.Prepared
                && transaction.Phase != OrbCaptureServerPhase.Committing))
            {
                FailCaptureBeforeCommit(transaction, FeedLocalization.Text("$flg_taming_orb_data_changed"));
                return;
            }
            var targetZdo = ZDOMan.instance.GetZDO(commit.TargetId);
            // A target that still exists but cannot be captured stops the commit silently; a
            // missing target goes on, since the owner may already have removed it.
            if (targetZdo != null && !CanCaptureReleasedCreature(targetZdo))
            {
                return;
            }
            // The "Committing" record is written before any commit leaves the server.
            if (!PersistCapture(transaction, "Committing", null))
            {
                return;
            }
            transaction.Phase = OrbCaptureServerPhase.Committing;
            ForwardCaptureCommit(transaction);
        }

        /// <summary>
        /// Sends the commit to the target's current owner, or finishes the transaction when
        /// ownership can no longer be resolved.
        /// </summary>
        private static void ForwardCaptureCommit(ServerCaptureTransaction transaction)
        {
            if (!EnsureOrbJournal())
            {
                return;
            }
            // A success held back earlier is finalized once the target's ZDO is gone.
            if (transaction.PendingResult != null && ZDOMan.instance.GetZDO(transaction.Request.TargetId) == null)
            {
                CompleteCaptureResult(transaction, transaction.PendingResult);
                return;
            }
            // With no owner, the capture fails only if no commit was ever sent and the ZDO is
            // gone; otherwise a later resend retries.
            if (!TryResolveOrbTargetOwner(transaction.Request.TargetId, out var ownerPeerId))
            {
                if (!transaction.CommitForwarded && ZDOMan.instance?.GetZDO(transaction.Request.TargetId) == null)
                {
                    CompleteUndispatchedCaptureFailure(transaction, FeedLocalization.Text("$flg_taming_orb_no_longer_capturable"));
                }
                return;
            }
            // Ward permission is checked again only before the first dispatch, since after that
            // the owner may already have destroyed the creature.
            if (!transaction.CommitForwarded)
            {
                var requester = ZDOMan.instance.GetZDO(transaction.Request.RequesterId);
                var target = ZDOMan.instance.GetZDO(transaction.Request.TargetId);
                if (target == null || !FeedWardCompatibility.IsAllowed(requester, target.GetPosition()))
                {
                    CompleteUndispatchedCaptureFailure(transaction, FeedLocalization.Text("$flg_taming_orb_ward_denied"));
                    return;
                }
            }
            transaction.OwnerPeerId = ownerPeerId;
            transaction.CommitOwnerPeerIds.Add(ownerPeerId);
            transaction.CommitForwarded = true;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            ZRoutedRpc.instance.InvokeRoutedRPC(ownerPeerId, CaptureCommitOwnerRpc, transaction.Request.Write());
        }

        /// <summary>
        /// Runs on the target's owner. A cached result for the same TransactionId is resent as is,
        /// so a repeated commit neither checks nor destroys the creature again.
        /// </summary>
        private static void ReceiveCaptureCommitOnOwner(long sender, ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) || !OrbCaptureRequest.TryRead(pkg, out var request) || request == null)
            {
                return;
            }
            CleanupOwnerCaptureResults();
            if (OwnerCaptureResults.TryGetValue(request.TransactionId, out var previousResult))
            {
                SendCaptureResultToServer(previousResult.Result);
                return;
            }
            var result = new OrbCaptureResult
            {
                TransactionId = request.TransactionId,
                TargetId = request.TargetId,
                ExpectedPrefab = request.ExpectedPrefab
            };
            if (!TryFindOwnedOrbTarget(request.TargetId, out var character, out var tameable, out var netView))
            {
                result.RetryOwner = true;
            }
            else if (GetCaptureEligibility(character, netView) != OrbCaptureEligibility.Eligible
                || !TryGetPrefabName(character.gameObject, out var actualPrefab)
                || !actualPrefab.Equals(request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                result.Message = FeedLocalization.Text("$flg_taming_orb_no_longer_capturable");
            }
            else
            {
                try
                {
                    // The success is cached before the network view is destroyed, so a resent
                    // commit replays it instead of looking for a creature that no longer exists.
                    result.Success = true;
                    OwnerCaptureResults[request.TransactionId] = new OwnerCaptureTransaction
                    {
                        Result = result,
                        CompletedAtTicks = OrbNetworkTimeTicks()
                    };
                    netView.Destroy();
                }
                catch (Exception exception)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrb owner failed to commit capture for " + request.ExpectedPrefab + ": " + exception.Message);
                }
            }
            // A result goes to the server in every case, including RetryOwner and messages for
            // ineligible targets.
            SendCaptureResultToServer(result);
        }

        /// <summary>
        /// Accepts a capture result only in Committing, only from a peer the commit was sent to,
        /// and only with matching target and prefab.
        /// </summary>
        private static void ReceiveCaptureResultOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer() || !OrbCaptureResult.TryRead(pkg, out var captureResult) || captureResult == null
                || !ServerCaptureTransactions.TryGetValue(captureResult.TransactionId, out var transaction)
                || transaction.Phase != OrbCaptureServerPhase.Committing || !transaction.CommitOwnerPeerIds.Contains(sender)
                || !captureResult.TargetId.Equals(transaction.Request.TargetId) || !captureResult.ExpectedPrefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // When the current owner reports it lacks the target and it was the only peer asked,
            // CommitForwarded is cleared, so the next forward checks the ward again and may fail
            // without dispatch.
            if (captureResult.RetryOwner)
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
            // During an overlapping ZDO handoff an older owner can still report the target as missing.
            // A success remains provisional until the server-owned ZDO is gone.
            if (transaction.PendingResult != null && !captureResult.Success)
            {
                return;
            }
            // A success is held as PendingResult while the server still sees the target's ZDO;
            // ForwardCaptureCommit finalizes it once the ZDO is gone.
            if (captureResult.Success && ZDOMan.instance.GetZDO(transaction.Request.TargetId) != null)
            {
                transaction.PendingResult = captureResult;
                return;
            }
            CompleteCaptureResult(transaction, captureResult);
        }

        /// <summary>
        /// The final record is written before anything else changes; if writing fails, the lock
        /// stays and no result is sent. The completed transaction is kept so resent messages replay
        /// its result.
        /// </summary>
        private static void CompleteCaptureResult(ServerCaptureTransaction transaction, OrbCaptureResult result)
        {
            if (!PersistCapture(transaction, result.Success ? "CompletedSuccess" : "CompletedFailure", result))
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
        /// Final client step. A failure goes through FinishCaptureClientFailure; a success removes
        /// the client entry, which stops the retry loop, and resolves the pending item as captured.
        /// </summary>
        private static void ReceiveCaptureResultOnClient(long sender, ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) || !OrbCaptureResult.TryRead(pkg, out var result) || result == null
                || !ClientCaptureTransactions.TryGetValue(result.TransactionId, out var transaction)
                || !result.TargetId.Equals(transaction.Request.TargetId))
            {
                return;
            }
            var player = Player.m_localPlayer;
            if (!result.Success)
            {
                FinishCaptureClientFailure(transaction, result.Message);
                return;
            }
            ClientCaptureTransactions.Remove(result.TransactionId);
            // The item is resolved using the prepared reply's base64 form, or an empty string when
            // none was stored.
            ResolveOrbItem(transaction.Request.TransactionId, transaction.Request.OrbId, true, transaction.Prepared?.Write().GetBase64() ?? string.Empty);
            if (player != null && CapturedTamePayload.TryDeserialize(transaction.Prepared.Payload, out var payload, false) && payload != null)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_captured", GetPayloadDisplayName(payload));
            }
        }
    }
}
