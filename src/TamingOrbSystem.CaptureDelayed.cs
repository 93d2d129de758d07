/*
 * Runs the networked capture handshake for the taming orb, plus two texture helpers. A client
 * records a transaction and marks its orb item pending, then asks the server. The server checks
 * the request, reserves target and orb locks, and asks the creature's owner for a serialized
 * payload. The client writes that payload into the orb, and the server then has the owner destroy
 * the creature and returns the result. Client, server and owner state live in static dictionaries
 * keyed by transaction id; binding to a new ZRoutedRpc instance clears all of them. Client resends
 * every second, and the server answers repeats by replaying its stored reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Composites source over destination using straight, not premultiplied, alpha: a fully
        /// transparent source leaves destination unchanged and an opaque source replaces it.
        /// Example: source red (255,0,0,128) over opaque black gives sourceAlpha ≈ 0.502 and
        /// outputAlpha = 0.502 + 1 × 0.498 = 1, so red = (1 × 0.502 + 0) / 1 × 255 ≈ 128 and alpha
        /// = 255.
        /// </summary>
        private static Color32 AlphaBlend(Color32 destination, Color32 source)
        {
            float sourceAlpha = source.a / 255f;
            if (sourceAlpha <= 0f)
            {
                return destination;
            }

            if (sourceAlpha >= 1f)
            {
                return source;
            }

            float destinationAlpha = destination.a / 255f;
            float outputAlpha = sourceAlpha + destinationAlpha * (1f - sourceAlpha);
            if (outputAlpha <= 0f)
            {
                return new Color32(0, 0, 0, 0);
            }

            // Each channel is a weighted average of source and destination, with weights
            // sourceAlpha and destinationAlpha × (1 − sourceAlpha), divided by outputAlpha. The
            // rounded value therefore stays within 0..255 before the byte cast.
            byte r = (byte)Mathf.RoundToInt(((source.r / 255f) * sourceAlpha +
                (destination.r / 255f) * destinationAlpha * (1f - sourceAlpha)) / outputAlpha * 255f);
            byte g = (byte)Mathf.RoundToInt(((source.g / 255f) * sourceAlpha +
                (destination.g / 255f) * destinationAlpha * (1f - sourceAlpha)) / outputAlpha * 255f);
            byte b = (byte)Mathf.RoundToInt(((source.b / 255f) * sourceAlpha +
                (destination.b / 255f) * destinationAlpha * (1f - sourceAlpha)) / outputAlpha * 255f);
            byte alpha = (byte)Mathf.RoundToInt(outputAlpha * 255f);
            return new Color32(r, g, b, alpha);
        }

        /// <summary>
        /// Copies the sprite's region of its atlas into a new CPU-side RGBA32 texture. It blits the
        /// whole source texture into a temporary sRGB render texture and reads the sprite rect back
        /// with ReadPixels, which reads from the active render target. Any exception is logged at
        /// debug level and yields null.
        /// </summary>
        private static Texture2D DuplicateSpriteTexture(Sprite source)
        {
            Texture sourceTexture = source.texture;
            Rect rect = source.textureRect;
            // Rounded sizes are clamped to at least 1 because a texture needs positive dimensions;
            // a 0.4-pixel-wide rect would otherwise round to 0.
            int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            // The caller's active render target is saved so that the finally block can restore it.
            // The temporary is released on both the success and the exception path.
            RenderTexture previousActive = RenderTexture.active;
            // The temporary matches the full source size, so the sprite's textureRect coordinates
            // can be used unchanged as the ReadPixels source rect.
            RenderTexture temporary = RenderTexture.GetTemporary(
                sourceTexture.width,
                sourceTexture.height,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            try
            {
                Graphics.Blit(sourceTexture, temporary);
                RenderTexture.active = temporary;
                Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.filterMode = FilterMode.Bilinear;
                copy.wrapMode = TextureWrapMode.Clamp;
                // Reads the sprite rect from the now-active temporary into the copy's origin.
                // Apply then uploads the pixels so the texture can be drawn.
                copy.ReadPixels(rect, 0, 0);
                copy.Apply();
                return copy;
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug(
                    "Could not duplicate FLG_TamingOrb source icon: " + ex.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Binds all orb RPC handlers to the current ZRoutedRpc instance once. It returns
        /// immediately when no instance exists or when this instance is already bound. When the
        /// instance differs, every in-flight transaction from the previous binding is cleared
        /// first. The instance is recorded only after all handlers are attached, because
        /// ShutdownOrbTransactions resets the recorded instance to null.
        /// </summary>
        private static void RegisterOrbNetworkRpcsCore()
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            if (routedRpc == null || ReferenceEquals(_orbRpcInstance, routedRpc))
            {
                return;
            }

            ShutdownOrbTransactions();
            RegisterOrbRpc(routedRpc, CaptureRequestServerRpc, ReceiveCaptureRequestOnServer);
            RegisterOrbRpc(routedRpc, CapturePrepareOwnerRpc, ReceiveCapturePrepareOnOwner);
            RegisterOrbRpc(routedRpc, CapturePreparedServerRpc, ReceiveCapturePreparedOnServer);
            RegisterOrbRpc(routedRpc, CapturePreparedClientRpc, ReceiveCapturePreparedOnClient);
            RegisterOrbRpc(routedRpc, CaptureCommitServerRpc, ReceiveCaptureCommitOnServer);
            RegisterOrbRpc(routedRpc, CaptureCommitOwnerRpc, ReceiveCaptureCommitOnOwner);
            RegisterOrbRpc(routedRpc, CaptureResultServerRpc, ReceiveCaptureResultOnServer);
            RegisterOrbRpc(routedRpc, CaptureResultClientRpc, ReceiveCaptureResultOnClient);
            RegisterOrbRpc(routedRpc, ReleaseRequestServerRpc, ReceiveReleaseRequestOnServer);
            RegisterOrbRpc(routedRpc, ReleaseApprovedClientRpc, ReceiveReleaseApprovalOnClient);
            RegisterOrbRpc(routedRpc, ReleaseResultServerRpc, ReceiveReleaseResultOnServer);
            RegisterOrbRpc(routedRpc, ReleaseResultClientRpc, ReceiveReleaseResultOnClient);
            RegisterOrbRpc(routedRpc, OrbRecoveryServerRpc, ReceiveOrbRecoveryOnServer);
            RegisterOrbRpc(routedRpc, OrbRecoveryClientRpc, ReceiveOrbRecoveryOnClient);
            _orbRpcInstance = routedRpc;
        }

        /// <summary>
        /// Skips a name whose stable hash is already in the handler table returned by
        /// GameAccess.RpcHandlers. This lets rebinding run without registering the same RPC twice.
        /// </summary>
        private static void RegisterOrbRpc(ZRoutedRpc routedRpc, string name, Action<long, ZPackage> handler)
        {
            if (!GameAccess.RpcHandlers(routedRpc).Contains(name.GetStableHashCode()))
            {
                routedRpc.Register(name, handler);
            }
        }

        /// <summary>
        /// Closes the journal and empties every client, server and owner table, including both lock
        /// maps. It then unbinds the RPC instance so the next registration attaches handlers again.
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
        /// Starts a client capture and returns whether it was sent. It fails with a message when
        /// there is no RPC instance or no server peer id (0). The transaction id is a fresh GUID in
        /// "N" format, 32 hex digits with no hyphens. The request is stored in
        /// ClientCaptureTransactions before the item is marked pending, so the server's reply can
        /// always find it. Two coroutines follow: one waits out the capture delay, the other
        /// handles resends and timeout.
        /// </summary>
        private static bool BeginNetworkCapture(
            Player player,
            ItemDrop.ItemData item,
            ZDOID targetId,
            string expectedPrefab,
            float delay)
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            long serverPeerId = routedRpc != null ? GameAccess.GetServerPeerID(routedRpc) : 0L;
            if (routedRpc == null || serverPeerId == 0L)
            {
                FeedLocalization.Message(player, "$flg_taming_orb_network_unavailable");
                return false;
            }

            OrbCaptureRequest request = new OrbCaptureRequest
            {
                TransactionId = Guid.NewGuid().ToString("N"),
                RequesterId = player.GetZDOID(),
                TargetId = targetId,
                OrbId = GetOrCreateOrbIdentity(item, player.GetInventory()),
                ExpectedPrefab = expectedPrefab
            };

            // Both timestamps start at the same instant, so the retry coroutine waits at least one
            // real second before its first resend.
            ClientCaptureTransactions[request.TransactionId] = new ClientCaptureTransaction
            {
                Request = request,
                Item = item,
                StartedRealtime = Time.realtimeSinceStartup,
                LastSentRealtime = Time.realtimeSinceStartup
            };
            // When the orb item cannot be marked pending with this transaction, the client entry
            // is removed again. Nothing is sent and no coroutine is started.
            if (!BeginOrbItemTransaction(
                item,
                request.OrbId,
                request.TransactionId,
                OrbPendingAction.Capture,
                request.Write()))
            {
                ClientCaptureTransactions.Remove(request.TransactionId);
                return false;
            }

            // The inventory is marked changed because BeginOrbItemTransaction altered the item's
            // data before the request goes out.
            GameAccess.Changed(player.GetInventory());
            routedRpc.InvokeRoutedRPC(serverPeerId, CaptureRequestServerRpc, request.Write());
            FeedLikeGrandmaPlugin.Instance.StartCoroutine(
                CompleteCaptureDelay(request.TransactionId, delay));
            FeedLikeGrandmaPlugin.Instance.StartCoroutine(
                RetryCaptureTransaction(request.TransactionId));
            return true;
        }

        /// <summary>
        /// Uses scaled-time WaitForSeconds, unlike the realtime retry loop. Commit needs both the
        /// elapsed delay and the server's prepared reply, so whichever of the two arrives last
        /// triggers TryCommitCaptureOnClient.
        /// </summary>
        private static IEnumerator CompleteCaptureDelay(string transactionId, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (ClientCaptureTransactions.TryGetValue(transactionId, out ClientCaptureTransaction transaction))
            {
                transaction.DelayElapsed = true;
                TryCommitCaptureOnClient(transaction);
            }
        }

        /// <summary>
        /// Loops once per real second while the transaction exists, and stops as soon as another
        /// path removes it. A change of local player, or a player with a different ZDOID, drops the
        /// transaction. Timeout applies only while Preparing and is measured from StartedRealtime.
        /// In the Committing phase the loop keeps resending indefinitely until a result removes the
        /// entry.
        /// </summary>
        private static IEnumerator RetryCaptureTransaction(string transactionId)
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1f);
            while (ClientCaptureTransactions.TryGetValue(
                transactionId,
                out ClientCaptureTransaction transaction))
            {
                yield return wait;
                if (!ClientCaptureTransactions.TryGetValue(transactionId, out transaction))
                {
                    yield break;
                }
                Player player = Player.m_localPlayer;
                if (player == null || !player.GetZDOID().Equals(transaction.Request.RequesterId))
                {
                    ClientCaptureTransactions.Remove(transactionId);
                    yield break;
                }
                if (transaction.Phase == OrbCaptureClientPhase.Preparing &&
                    Time.realtimeSinceStartup - transaction.StartedRealtime >= OrbPrepareTimeoutSeconds)
                {
                    ClientCaptureTransactions.Remove(transactionId);
                    LogOrbFailure(
                        "capture_prepare_timeout",
                        transaction.Request.OrbId,
                        transactionId);
                    FeedLocalization.Message(player, "$flg_taming_orb_recovery_blocked");
                    yield break;
                }
                // Skips a resend when something was sent within the last second. Example: the
                // commit goes out at 12.4 s; the check at 13.0 s sees 0.6 and skips, and the check
                // at 14.0 s sees 1.6 and resends.
                if (Time.realtimeSinceStartup - transaction.LastSentRealtime < 1f)
                {
                    continue;
                }

                transaction.LastSentRealtime = Time.realtimeSinceStartup;
                // The Preparing phase resends the original request and the Committing phase
                // resends the commit. The server treats both as repeats of the same transaction
                // id.
                string rpc = transaction.Phase == OrbCaptureClientPhase.Preparing
                    ? CaptureRequestServerRpc
                    : CaptureCommitServerRpc;
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                    rpc,
                    transaction.Request.Write());
            }
        }

        /// <summary>
        /// Server entry point for a capture request. Unparseable, invalid or unauthenticated
        /// packets are dropped without any reply. Stale server transactions are cleaned up before
        /// duplicate and capacity checks, so expired entries do not count.
        /// </summary>
        private static void ReceiveCaptureRequestOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer() ||
                !OrbCaptureRequest.TryRead(pkg, out OrbCaptureRequest request) ||
                request == null ||
                !IsValidCaptureRequest(request) ||
                !AuthenticateOrbPlayer(sender, request.RequesterId))
            {
                return;
            }
            CleanupOrbServerTransactions();
            if (ServerCaptureTransactions.TryGetValue(
                request.TransactionId,
                out ServerCaptureTransaction existing))
            {
                // A repeat must match the stored request exactly. The reply target is updated to
                // the sending peer, and the furthest stage reached is replayed: the result if
                // completed, otherwise the prepared reply, otherwise a fresh prepare sent to the
                // current owner.
                if (!existing.Request.Matches(request))
                {
                    return;
                }
                existing.RequesterPeerId = sender;
                if (existing.Phase == OrbCaptureServerPhase.Completed && existing.Result != null)
                {
                    SendCaptureResultToClient(existing);
                }
                else if (existing.Prepared != null)
                {
                    SendCapturePreparedToClient(existing);
                }
                else
                {
                    ForwardCapturePrepare(existing);
                }
                return;
            }

            // Checks for a new transaction, in order: feature enabled, capacity, journal-recorded
            // requests, distance, ward, target state, target lock, orb lock. No server transaction
            // exists yet, so each refusal is sent straight to the sender as a failed prepared
            // message.
            if (!IsEnabled())
            {
                SendCapturePreparedToPeer(sender,
                    OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_disabled")));
                return;
            }
            if (ServerCaptureTransactions.Count >= MaxOrbServerTransactions)
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(
                    request,
                    FeedLocalization.Text("$flg_taming_orb_target_busy")));
                return;
            }

            if (HandleRecordedCaptureRequest(sender, request))
            {
                return;
            }

            ZDO requester = ZDOMan.instance.GetZDO(request.RequesterId);
            ZDO target = ZDOMan.instance.GetZDO(request.TargetId);
            // Distance is measured between the requester's and target's ZDO positions. For
            // example, 6.5 units apart is refused as too far.
            if (requester == null || target == null ||
                Vector3.Distance(requester.GetPosition(), target.GetPosition()) > 6f)
            {
                SendCapturePreparedToPeer(sender,
                    OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_too_far")));
                return;
            }
            if (!FeedWardCompatibility.IsAllowed(requester, target.GetPosition()))
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(
                    request,
                    FeedLocalization.Text("$flg_taming_orb_ward_denied")));
                return;
            }
            if (!CanCaptureReleasedCreature(target) ||
                HasUnresolvedCaptureForTarget(request.TargetId) ||
                FeedCuisineCompatibility.IsMilkBusyOnServer(request.TargetId))
            {
                SendCapturePreparedToPeer(sender,
                    OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_target_busy")));
                return;
            }
            // A target or orb lock held by this same transaction id is tolerated; only a lock held
            // by a different transaction refuses the request.
            if (ServerCaptureLocks.TryGetValue(request.TargetId, out string lockedTransaction) &&
                !lockedTransaction.Equals(request.TransactionId, StringComparison.Ordinal))
            {
                SendCapturePreparedToPeer(sender,
                    OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_target_busy")));
                return;
            }
            if (ServerOrbActionLocks.TryGetValue(request.OrbId, out string orbTransaction) &&
                !orbTransaction.Equals(request.TransactionId, StringComparison.Ordinal))
            {
                SendCapturePreparedToPeer(sender,
                    OrbCapturePrepared.Failure(request, FeedLocalization.Text("$flg_taming_orb_pending")));
                return;
            }
            ServerCaptureTransaction transaction = new ServerCaptureTransaction
            {
                Request = request,
                RequesterPeerId = sender,
                Phase = OrbCaptureServerPhase.Preparing,
                UpdatedAtTicks = OrbNetworkTimeTicks()
            };
            // The reservation is persisted before anything enters memory. If that write fails, no
            // transaction or lock is registered and the client is told recovery is blocked.
            if (!PersistCapture(transaction, "Reserved"))
            {
                LogOrbFailure("capture_reservation_write_failed", request.OrbId, request.TransactionId);
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(
                    request,
                    FeedLocalization.Text("$flg_taming_orb_recovery_blocked")));
                return;
            }
            // Both locks point at this transaction id until ReleaseCaptureLock runs after the
            // result is persisted.
            ServerCaptureTransactions[request.TransactionId] = transaction;
            ServerCaptureLocks[request.TargetId] = request.TransactionId;
            ServerOrbActionLocks[request.OrbId] = request.TransactionId;

            ForwardCapturePrepare(transaction);
        }

        /// <summary>
        /// Reports whether another system should leave this creature alone. A non-server peer
        /// always gets true. On the server, the answer is true when the ZDO is missing, a capture
        /// lock is held, the creature is not capturable, or an unresolved capture exists.
        /// </summary>
        internal static bool IsCuisineCaptureBlocked(ZDOID target)
        {
            if (!IsOrbServer())
            {
                return true;
            }
            ZDO zdo = ZDOMan.instance?.GetZDO(target);
            return zdo == null ||
                ServerCaptureLocks.ContainsKey(target) ||
                !CanCaptureReleasedCreature(zdo) ||
                HasUnresolvedCaptureForTarget(target);
        }

        /// <summary>
        /// Sends the prepare step to whichever peer currently owns the target, and fails the
        /// transaction when no owner resolves. Each owner asked is added to PrepareOwnerPeerIds, so
        /// a reply from an earlier owner is still accepted after ownership moves.
        /// </summary>
        private static void ForwardCapturePrepare(ServerCaptureTransaction transaction)
        {
            if (!TryResolveOrbTargetOwner(transaction.Request.TargetId, out long ownerPeerId))
            {
                FailCaptureBeforeCommit(transaction, FeedLocalization.Text("$flg_taming_orb_cannot_capture"));
                return;
            }
            transaction.OwnerPeerId = ownerPeerId;
            transaction.PrepareOwnerPeerIds.Add(ownerPeerId);
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ownerPeerId,
                CapturePrepareOwnerRpc,
                transaction.Request.Write());
        }

        /// <summary>
        /// Runs on the peer that owns the creature and answers only messages from the server. If
        /// the creature is not found here as an owned target, it replies RetryOwner so the server
        /// can clear its owner and resolve again. Otherwise it checks eligibility and the prefab
        /// name, ignoring case. It always replies, with Success false and a message when it refuses
        /// or throws.
        /// </summary>
        private static void ReceiveCapturePrepareOnOwner(long sender, ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) ||
                !OrbCaptureRequest.TryRead(pkg, out OrbCaptureRequest request) ||
                request == null)
            {
                return;
            }

            OrbCapturePrepared prepared = new OrbCapturePrepared
            {
                TransactionId = request.TransactionId,
                TargetId = request.TargetId,
                ExpectedPrefab = request.ExpectedPrefab
            };
            if (!TryFindOwnedOrbTarget(
                request.TargetId,
                out Character character,
                out Tameable tameable,
                out ZNetView netView))
            {
                prepared.RetryOwner = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                    CapturePreparedServerRpc,
                    prepared.Write());
                return;
            }

            string prefab;
            if (GetCaptureEligibility(character, netView) != OrbCaptureEligibility.Eligible ||
                !TryGetPrefabName(character.gameObject, out prefab) ||
                !prefab.Equals(request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                prepared.Message = FeedLocalization.Text("$flg_taming_orb_no_longer_capturable");
            }
            else
            {
                try
                {
                    // The creature's ZDO is stamped with the transaction id, and ForceSendZDO is
                    // asked to push it out at once. The payload and creature-manager modifier
                    // state are captured only after the stamp.
                    netView.GetZDO().Set(CaptureTransactionHash, request.TransactionId);
                    ZDOMan.instance.ForceSendZDO(netView.GetZDO().m_uid);
                    CapturedTamePayload payload = CapturePayload(character, tameable, netView, prefab);
                    prepared.Payload = payload.Serialize();
                    prepared.CreatureManagerState =
                        FeedCreatureModifierCompatibility.CaptureCreatureManagerModifierState(character);
                    prepared.Success = true;
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "FLG_TamingOrb owner failed to prepare capture for " + prefab + ": " + ex.Message);
                    prepared.Message = FeedLocalization.Text("$flg_taming_orb_cannot_capture");
                }
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                CapturePreparedServerRpc,
                prepared.Write());
        }

        /// <summary>
        /// Accepts a prepared reply only while Preparing, only from a peer that was asked, and only
        /// with the same target and prefab. Replies flagged RecoverEmptyOrb are ignored here.
        /// </summary>
        private static void ReceiveCapturePreparedOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer() ||
                !OrbCapturePrepared.TryRead(pkg, out OrbCapturePrepared prepared) ||
                prepared == null || prepared.RecoverEmptyOrb ||
                !ServerCaptureTransactions.TryGetValue(
                    prepared.TransactionId,
                    out ServerCaptureTransaction transaction) ||
                transaction.Phase != OrbCaptureServerPhase.Preparing ||
                !transaction.PrepareOwnerPeerIds.Contains(sender) ||
                !prepared.TargetId.Equals(transaction.Request.TargetId) ||
                !prepared.ExpectedPrefab.Equals(
                    transaction.Request.ExpectedPrefab,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Clears the owner only when the sender is the current owner, so a late RetryOwner
            // from an earlier owner cannot wipe a newer choice.
            if (prepared.RetryOwner)
            {
                if (transaction.OwnerPeerId == sender)
                {
                    transaction.OwnerPeerId = 0L;
                }
                transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
                return;
            }
            // Rejects failed replies, payload or modifier state longer than 1048576, payloads that
            // do not deserialize, and payloads whose prefab differs from the request's.
            if (!prepared.Success || prepared.Payload.Length > 1048576 ||
                prepared.CreatureManagerState.Length > 1048576 ||
                !CapturedTamePayload.TryDeserialize(
                    prepared.Payload,
                    out CapturedTamePayload payload,
                    false) ||
                payload == null ||
                !payload.Prefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                FailCaptureBeforeCommit(transaction, prepared.Message);
                return;
            }

            // Prepared is stored before persisting. If the write fails, the phase stays Preparing
            // and the client gets no reply now, but a repeated request then replays this stored
            // Prepared through the duplicate path.
            transaction.Prepared = prepared;
            if (!PersistCapture(transaction, "Reserved"))
            {
                return;
            }
            transaction.Phase = OrbCaptureServerPhase.Prepared;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            SendCapturePreparedToClient(transaction);
        }

        /// <summary>
        /// Client handler for the server's prepared reply, matched by transaction id, target and
        /// prefab. Once Committing, repeated prepared messages are ignored, so the orb is not
        /// staged twice.
        /// </summary>
        private static void ReceiveCapturePreparedOnClient(long sender, ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) ||
                !OrbCapturePrepared.TryRead(pkg, out OrbCapturePrepared prepared) ||
                prepared == null ||
                !ClientCaptureTransactions.TryGetValue(
                    prepared.TransactionId,
                    out ClientCaptureTransaction transaction) ||
                !prepared.TargetId.Equals(transaction.Request.TargetId) ||
                !prepared.ExpectedPrefab.Equals(
                    transaction.Request.ExpectedPrefab,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (transaction.Phase == OrbCaptureClientPhase.Committing)
            {
                return;
            }
            if (!prepared.Success)
            {
                // Only the requesting local player may try empty-orb recovery. A successful
                // recovery ends handling here; otherwise the capture fails with the server's
                // message.
                if (prepared.RecoverEmptyOrb && Player.m_localPlayer != null &&
                    Player.m_localPlayer.GetZDOID().Equals(transaction.Request.RequesterId) &&
                    TryRecoverEmptyOrbOnClient(
                        transaction.Request.TransactionId,
                        transaction.Request.OrbId,
                        transaction.Request.Write().GetBase64()))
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
        /// Writes the prepared payload into the orb, but only once the delay has elapsed, the
        /// prepared reply has arrived and the phase is still Preparing. The item is found again by
        /// transaction and orb id, and when found it replaces the stored reference. A missing
        /// player or item, or an orb that already holds a payload, fails the capture.
        /// </summary>
        private static void TryCommitCaptureOnClient(ClientCaptureTransaction transaction)
        {
            if (!transaction.DelayElapsed || transaction.Prepared == null ||
                transaction.Phase != OrbCaptureClientPhase.Preparing)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData stagedItem = FindTransactionItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId);
            if (stagedItem != null)
            {
                transaction.Item = stagedItem;
            }
            if (player == null || stagedItem == null ||
                transaction.Item.m_customData.ContainsKey(PayloadKey))
            {
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_data_changed"));
                return;
            }

            // If the pending state cannot be read, it returns without failing. The transaction
            // stays Preparing, the retry loop resends the request, and the replayed prepared reply
            // calls this method again.
            if (!TryReadPendingOrbItem(transaction.Item, out OrbPendingItemState pendingItem) ||
                pendingItem == null)
            {
                return;
            }
            if (!CapturedTamePayload.TryDeserialize(
                transaction.Prepared.Payload,
                out CapturedTamePayload payload,
                false) ||
                payload == null)
            {
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_data_invalid"));
                return;
            }

            // The pending record is switched to Committing and carries the prepared data before
            // the payload is written. If that update is refused, the exception fires before the
            // item is changed. The stack is forced to 1 and the variant reset to 0.
            try
            {
                GetIconVariantForPayload(transaction.Item, payload);
                pendingItem.Phase = OrbPendingPhase.Committing;
                pendingItem.PreparedData = transaction.Prepared.Write().GetBase64();
                if (!TryUpdatePendingOrbItem(transaction.Item, pendingItem))
                {
                    throw new InvalidOperationException("Orb transaction identity changed during capture.");
                }
                transaction.Item.m_stack = 1;
                transaction.Item.m_customData[PayloadKey] = transaction.Prepared.Payload;
                SetOrRemoveCustomData(
                    transaction.Item,
                    CreatureManagerStateKey,
                    transaction.Prepared.CreatureManagerState);
                transaction.Item.m_variant = 0;
                GameAccess.Changed(player.GetInventory());
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrb failed to stage capture: " + ex.Message);
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_cannot_capture"));
                return;
            }

            // LastSentRealtime is reset with the commit, so the retry loop waits a full second
            // before resending it.
            transaction.Phase = OrbCaptureClientPhase.Committing;
            transaction.LastSentRealtime = Time.realtimeSinceStartup;
            ZRoutedRpc.instance.InvokeRoutedRPC(
                GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                CaptureCommitServerRpc,
                transaction.Request.Write());
        }

        /// <summary>
        /// Server handler for a client commit; it must be authenticated and match the stored
        /// request. A completed transaction replays its result. A commit is accepted in Prepared or
        /// Committing, so a resent commit forwards again; any other phase, or a missing Prepared,
        /// fails before commit.
        /// </summary>
        private static void ReceiveCaptureCommitOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer() ||
                !OrbCaptureRequest.TryRead(pkg, out OrbCaptureRequest request) ||
                request == null ||
                !AuthenticateOrbPlayer(sender, request.RequesterId) ||
                !ServerCaptureTransactions.TryGetValue(
                    request.TransactionId,
                    out ServerCaptureTransaction transaction) ||
                !transaction.Request.Matches(request))
            {
                return;
            }
            transaction.RequesterPeerId = sender;
            if (transaction.Phase == OrbCaptureServerPhase.Completed && transaction.Result != null)
            {
                SendCaptureResultToClient(transaction);
                return;
            }
            if (transaction.Prepared == null ||
                (transaction.Phase != OrbCaptureServerPhase.Prepared &&
                transaction.Phase != OrbCaptureServerPhase.Committing))
            {
                FailCaptureBeforeCommit(transaction, FeedLocalization.Text("$flg_taming_orb_data_changed"));
                return;
            }
            // A target that still exists but is no longer capturable makes this commit return
            // without a reply. The transaction stays in place for the client's next resend.
            ZDO sourceAtCommit = ZDOMan.instance.GetZDO(request.TargetId);
            if (sourceAtCommit != null && !CanCaptureReleasedCreature(sourceAtCommit))
            {
                return;
            }
            if (!PersistCapture(transaction, "Committing"))
            {
                return;
            }

            transaction.Phase = OrbCaptureServerPhase.Committing;
            ForwardCaptureCommit(transaction);
        }

        /// <summary>
        /// Sends the commit to the current owner once the journal is available. A success already
        /// held in PendingResult completes as soon as the target ZDO is gone. Without a resolvable
        /// owner, the capture fails only if no commit was ever forwarded and the ZDO is missing.
        /// After forwarding, a missing target may be this commit's own destruction, so it just
        /// waits.
        /// </summary>
        private static void ForwardCaptureCommit(ServerCaptureTransaction transaction)
        {
            if (!EnsureOrbJournal())
            {
                return;
            }
            if (transaction.PendingResult != null &&
                ZDOMan.instance.GetZDO(transaction.Request.TargetId) == null)
            {
                CompleteCaptureResult(transaction, transaction.PendingResult);
                return;
            }
            if (!TryResolveOrbTargetOwner(transaction.Request.TargetId, out long ownerPeerId))
            {
                if (!transaction.CommitForwarded &&
                    ZDOMan.instance?.GetZDO(transaction.Request.TargetId) == null)
                {
                    CompleteUndispatchedCaptureFailure(
                        transaction,
                        FeedLocalization.Text("$flg_taming_orb_no_longer_capturable"));
                }
                return;
            }
            // The ward is re-checked only before the first forward, so resends to a new owner are
            // not refused by a later ward change.
            if (!transaction.CommitForwarded)
            {
                ZDO requester = ZDOMan.instance.GetZDO(transaction.Request.RequesterId);
                ZDO target = ZDOMan.instance.GetZDO(transaction.Request.TargetId);
                if (target == null || !FeedWardCompatibility.IsAllowed(requester, target.GetPosition()))
                {
                    CompleteUndispatchedCaptureFailure(transaction, FeedLocalization.Text("$flg_taming_orb_ward_denied"));
                    return;
                }
            }

            // Each owner sent the commit is recorded in CommitOwnerPeerIds, and only those peers'
            // results are accepted.
            transaction.OwnerPeerId = ownerPeerId;
            transaction.CommitOwnerPeerIds.Add(ownerPeerId);
            transaction.CommitForwarded = true;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ownerPeerId,
                CaptureCommitOwnerRpc,
                transaction.Request.Write());
        }

        /// <summary>
        /// Runs on the owner for a commit from the server. Results are cached per transaction in
        /// OwnerCaptureResults, so a resent commit gets the stored result back and the creature is
        /// not destroyed twice. An unfound creature answers RetryOwner, and an ineligible one
        /// answers with a failure message.
        /// </summary>
        private static void ReceiveCaptureCommitOnOwner(long sender, ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) ||
                !OrbCaptureRequest.TryRead(pkg, out OrbCaptureRequest request) ||
                request == null)
            {
                return;
            }

            CleanupOwnerCaptureResults();
            if (OwnerCaptureResults.TryGetValue(
                request.TransactionId,
                out OwnerCaptureTransaction existingResult))
            {
                SendCaptureResultToServer(existingResult.Result);
                return;
            }

            OrbCaptureResult result = new OrbCaptureResult
            {
                TransactionId = request.TransactionId,
                TargetId = request.TargetId,
                ExpectedPrefab = request.ExpectedPrefab
            };
            if (!TryFindOwnedOrbTarget(
                request.TargetId,
                out Character character,
                out Tameable tameable,
                out ZNetView netView))
            {
                result.RetryOwner = true;
                SendCaptureResultToServer(result);
                return;
            }

            string prefab;
            if (GetCaptureEligibility(character, netView) != OrbCaptureEligibility.Eligible ||
                !TryGetPrefabName(character.gameObject, out prefab) ||
                !prefab.Equals(request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                result.Message = FeedLocalization.Text("$flg_taming_orb_no_longer_capturable");
            }
            else
            {
                try
                {
                    // Success is set and cached before the network view is destroyed, so any
                    // repeat of this commit returns the same success.
                    result.Success = true;
                    OwnerCaptureResults[request.TransactionId] = new OwnerCaptureTransaction
                    {
                        Result = result,
                        CompletedAtTicks = OrbNetworkTimeTicks()
                    };
                    netView.Destroy();
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "FLG_TamingOrb owner failed to commit capture for " + request.ExpectedPrefab + ": " + ex.Message);
                }
            }

            SendCaptureResultToServer(result);
        }

        /// <summary>
        /// Server handler for an owner's commit result. It is accepted only while Committing, from
        /// an owner the commit was sent to, with the same target and prefab.
        /// </summary>
        private static void ReceiveCaptureResultOnServer(long sender, ZPackage pkg)
        {
            if (!IsOrbServer() ||
                !OrbCaptureResult.TryRead(pkg, out OrbCaptureResult result) ||
                result == null ||
                !ServerCaptureTransactions.TryGetValue(
                    result.TransactionId,
                    out ServerCaptureTransaction transaction) ||
                transaction.Phase != OrbCaptureServerPhase.Committing ||
                !transaction.CommitOwnerPeerIds.Contains(sender) ||
                !result.TargetId.Equals(transaction.Request.TargetId) ||
                !result.ExpectedPrefab.Equals(
                    transaction.Request.ExpectedPrefab,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A RetryOwner from the current owner clears it. If that owner was the only one ever
            // sent the commit, CommitForwarded is reset, so the next forward re-checks the ward
            // and may fail for a vanished target. Example: commit sent only to A, A asks for
            // retry, the set is {A}, so CommitForwarded becomes false; with {A, B} it stays true.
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
            // Once a success is pending, later failures are ignored. A success while the target
            // ZDO still exists is held in PendingResult, and ForwardCaptureCommit completes it
            // after the ZDO disappears.
            if (transaction.PendingResult != null && !result.Success)
            {
                return;
            }
            if (result.Success &&
                ZDOMan.instance.GetZDO(transaction.Request.TargetId) != null)
            {
                transaction.PendingResult = result;
                return;
            }

            CompleteCaptureResult(transaction, result);
        }

        /// <summary>
        /// Persists the final outcome first. Only if that write succeeds are the result stored, the
        /// phase set to Completed, the locks released and the client told. On a failed write the
        /// transaction is left as it was.
        /// </summary>
        private static void CompleteCaptureResult(
            ServerCaptureTransaction transaction,
            OrbCaptureResult result)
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
        /// Client handler for the final result. A failure goes through FinishCaptureClientFailure.
        /// A success removes the transaction, which stops the retry loop at its next check, then
        /// resolves the orb item with the prepared data and shows the creature's display name.
        /// </summary>
        private static void ReceiveCaptureResultOnClient(long sender, ZPackage pkg)
        {
            if (!IsOrbMessageFromServer(sender) ||
                !OrbCaptureResult.TryRead(pkg, out OrbCaptureResult result) ||
                result == null ||
                !ClientCaptureTransactions.TryGetValue(
                    result.TransactionId,
                    out ClientCaptureTransaction transaction) ||
                !result.TargetId.Equals(transaction.Request.TargetId))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (!result.Success)
            {
                FinishCaptureClientFailure(transaction, result.Message);
                return;
            }

            ClientCaptureTransactions.Remove(result.TransactionId);
            ResolveOrbItem(
                transaction.Request.TransactionId,
                transaction.Request.OrbId,
                true,
                transaction.Prepared?.Write().GetBase64() ?? string.Empty);
            if (player != null &&
                CapturedTamePayload.TryDeserialize(transaction.Prepared.Payload, out CapturedTamePayload payload, false) &&
                payload != null)
            {
                FeedLocalization.Message(
                    player,
                    "$flg_taming_orb_captured",
                    GetPayloadDisplayName(payload));
            }
        }
    }
}
