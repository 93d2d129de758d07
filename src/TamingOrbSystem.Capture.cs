/*
 * Turns sprites into fixed-size pixel arrays for orb icons, and runs the networked capture
 * handshake that moves a tamed creature into an orb item. A capture passes from the client's
 * request to the server, which checks and reserves it, then asks the creature's owner to prepare a
 * payload. The server journals that payload and hands it to the client, which stages it on the orb
 * item and sends a commit. The server then tells the owner to destroy the creature and report a
 * result. Transactions live in dictionaries keyed by transaction id, with locks keyed by target
 * and orb id. A per-second client coroutine resends lost steps, and repeated messages on each side
 * replay the stage already reached rather than redoing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Returns exactly size*size pixels. The texture's own pixels are used only when it is
        /// readable, already size by size, and the sprite covers all of it. Otherwise the sprite
        /// region is copied out and blitted into a size by size render target, which scales it. For
        /// example, a 128x128 atlas region becomes 64x64 when size is 64. If the source or the copy
        /// is missing, a blank array of default pixels is returned.
        /// </summary>
        private static Color32[] ReadIconPixels(Sprite source, int size)
        {
            if (source == null || source.texture == null)
            {
                return new Color32[size * size];
            }

            Texture2D sourceTexture = source.texture;
            // A sprite that is only part of a larger atlas fails the rect test here even when the
            // texture is readable, and it takes the copy path instead.
            if (sourceTexture.isReadable &&
                sourceTexture.width == size &&
                sourceTexture.height == size &&
                source.rect == new Rect(0f, 0f, size, size))
            {
                return sourceTexture.GetPixels32();
            }

            Texture2D copy = DuplicateSpriteTexture(source);
            if (copy == null)
            {
                return new Color32[size * size];
            }

            // The active render texture is saved so that the finally block can restore it.
            // ReadPixels reads from whatever target is active, so the target has to be swapped in
            // before the read.
            RenderTexture previous = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(size, size, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D readback = new Texture2D(size, size, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(copy, target);
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                return readback.GetPixels32();
            }
            finally
            {
                // This runs after the return value has been read out. It puts back the prior
                // render target, releases the temporary one, and destroys both textures created
                // here, including the copy made by DuplicateSpriteTexture.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                UnityEngine.Object.Destroy(readback);
                UnityEngine.Object.Destroy(copy);
            }
        }

        /// <summary>
        /// Composites source over destination using straight, non-premultiplied alpha. Example: red
        /// at alpha 128 (about 0.502) over opaque blue gives an output alpha of 0.502 + 1 * 0.498 =
        /// 1. That yields red 128, blue round(0.498 * 255) = 127 and alpha 255.
        /// </summary>
        private static Color32 AlphaBlend(Color32 destination, Color32 source)
        {
            float sourceAlpha = source.a / 255f;
            // Fully transparent and fully opaque sources short-circuit the float math, keeping the
            // destination or the source unchanged.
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

            // Each channel is weighted by its layer's alpha and then divided by the output alpha,
            // which turns the premultiplied sum back into a straight color.
            byte red = (byte)Mathf.RoundToInt((source.r / 255f * sourceAlpha +
                destination.r / 255f * destinationAlpha * (1f - sourceAlpha)) / outputAlpha * 255f);
            byte green = (byte)Mathf.RoundToInt((source.g / 255f * sourceAlpha +
                destination.g / 255f * destinationAlpha * (1f - sourceAlpha)) / outputAlpha * 255f);
            byte blue = (byte)Mathf.RoundToInt((source.b / 255f * sourceAlpha +
                destination.b / 255f * destinationAlpha * (1f - sourceAlpha)) / outputAlpha * 255f);
            byte alpha = (byte)Mathf.RoundToInt(outputAlpha * 255f);
            return new Color32(red, green, blue, alpha);
        }

        /// <summary>
        /// Copies the sprite's textureRect out of its texture into a new readable RGBA32 texture
        /// sized to that rect. The whole source texture is first blitted into a temporary render
        /// target of the same dimensions, so the rect coordinates still line up. On an exception it
        /// logs at debug level and returns null. The caller owns the returned texture and must
        /// destroy it, as ReadIconPixels does.
        /// </summary>
        private static Texture2D DuplicateSpriteTexture(Sprite source)
        {
            Texture sourceTexture = source.texture;
            Rect rect = source.textureRect;
            // Rounded rect sizes are clamped to at least 1, so a degenerate rect still yields a
            // valid 1x1 texture rather than a zero-sized one.
            int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            RenderTexture previous = RenderTexture.active;
            RenderTexture readTarget = RenderTexture.GetTemporary(sourceTexture.width, sourceTexture.height, 0,
                RenderTextureFormat.Default, RenderTextureReadWrite.sRGB);
            Texture2D texture = null;
            try
            {
                // GPU-resident textures are not CPU-readable; Blit keeps this safe.
                Graphics.Blit(sourceTexture, readTarget);
                RenderTexture.active = readTarget;
                texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // This reads the region at its offset in the atlas into the new texture's origin.
                // Apply then uploads the pixels so the texture can be blitted afterwards.
                texture.ReadPixels(rect, 0, 0);
                texture.Apply();
                return texture;
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not duplicate FLG_TamingOrb source icon: " + ex.Message);
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(readTarget);
            }
        }

        /// <summary>
        /// Handlers are registered once per ZRoutedRpc instance. When the instance differs from the
        /// one recorded, ShutdownOrbTransactions runs first. As a result, no transaction, lock or rate entry carries over into the new
        /// registration. The instance is recorded only after every handler is added, and effects
        /// are preloaded only when not headless.
        /// </summary>
        private static void RegisterOrbNetworkRpcsCore()
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            if (routedRpc == null || _orbRpcInstance == routedRpc)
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
            RegisterOrbRpc(routedRpc, OrbEffectRpc, ReceiveOrbEffect);
            _orbRpcInstance = routedRpc;
            if (!Headless)
            {
                TamingOrbEffects.Preload();
            }
        }

        /// <summary>
        /// Looks up the name's stable hash in the handler set from GameAccess.RpcHandlers. A name
        /// already present is left alone, so a second pass does not register it again.
        /// </summary>
        private static void RegisterOrbRpc(ZRoutedRpc routedRpc, string name, Action<long, ZPackage> handler)
        {
            if (!GameAccess.RpcHandlers(routedRpc).Contains(name.GetStableHashCode()))
            {
                routedRpc.Register<ZPackage>(name, handler);
            }
        }

        /// <summary>
        /// Drops the journal and every in-memory capture, release, lock, rate and effect entry. It
        /// also nulls the recorded RPC instance, so the next registration call will run in full.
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
            OrbUses.Clear();
            TamingOrbEffects.Clear();
            _orbRpcInstance = null;
        }

        /// <summary>
        /// Returns false with an empty message when OrbUses allows this peer and transaction at the
        /// current realtime. When blocked, the out message is the raw token chosen by
        /// OrbBlockToken.
        /// </summary>
        private static bool OrbUseBlocked(long peer, string transaction, out string message)
        {
            message = string.Empty;
            double now = Time.realtimeSinceStartupAsDouble;
            if (OrbUses.AllowRequest(peer, transaction, now))
            {
                return false;
            }
            message = OrbBlockToken(peer, now);
            return true;
        }

        /// <summary>
        /// Picks the retry token when the peer has hit the retry limit at this time, and the
        /// pending token otherwise.
        /// </summary>
        private static string OrbBlockToken(long peer, double now)
        {
            return OrbUses.RetryLimited(peer, now)
                ? "$flg_taming_orb_retry"
                : "$flg_taming_orb_pending";
        }

        /// <summary>
        /// The two rate-limit tokens are passed on untranslated, and every other token is localized
        /// here. ShowOrbRejection on the receiving side relies on that split.
        /// </summary>
        private static string OrbRejectionText(string token)
        {
            return token == "$flg_taming_orb_pending" || token == "$flg_taming_orb_retry"
                ? token
                : FeedLocalization.Text(token);
        }

        /// <summary>
        /// Raw rate tokens are routed through FeedLocalization.Message. Any other text is treated
        /// as already localized and shown in the center as it is.
        /// </summary>
        private static void ShowOrbRejection(Player player, string message)
        {
            if (message == "$flg_taming_orb_pending" || message == "$flg_taming_orb_retry")
            {
                FeedLocalization.Message(player, message);
                return;
            }
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Client entry point for a capture. It needs a routed RPC and a nonzero server peer id.
        /// The request gets a fresh GUID in "N" form, which is 32 hex digits with no hyphens. The
        /// client entry is added before BeginOrbItemTransaction marks the item pending, and it is
        /// removed again if that call refuses. After the send, the retry coroutine starts only if
        /// the entry still exists.
        /// </summary>
        private static bool BeginNetworkCapture(Player player, ItemDrop.ItemData item, ZDOID targetId, string expectedPrefab)
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            // A server peer id of 0 is treated the same as having no network.
            long peerId = routedRpc != null ? GameAccess.GetServerPeerID(routedRpc) : 0L;
            if (routedRpc == null || peerId == 0L)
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

            ClientCaptureTransaction transaction = new ClientCaptureTransaction
            {
                Request = request,
                Item = item,
                StartedRealtime = Time.realtimeSinceStartup,
                LastSentRealtime = Time.realtimeSinceStartup
            };
            ClientCaptureTransactions[request.TransactionId] = transaction;
            if (!BeginOrbItemTransaction(item, request.OrbId, request.TransactionId,
                OrbPendingAction.Capture, request.Write()))
            {
                ClientCaptureTransactions.Remove(request.TransactionId);
                return false;
            }
            // The use effect plays and the inventory is flagged as changed before the request goes
            // out. By then the orb item already carries its pending capture state.
            PlayOrbUseEffect(player, request.TransactionId, expectedPrefab, default(Vector3),
                targetId);
            GameAccess.Changed(player.GetInventory(), false, false);
            routedRpc.InvokeRoutedRPC(peerId, CaptureRequestServerRpc, request.Write());
            if (ClientCaptureTransactions.ContainsKey(request.TransactionId))
            {
                FeedLikeGrandmaPlugin.Instance.StartCoroutine(RetryCaptureTransaction(
                    request.TransactionId));
            }
            return true;
        }

        /// <summary>
        /// Runs once per realtime second until the client entry disappears, the local player is
        /// gone, or the local player is no longer the requester. The OrbPrepareTimeoutSeconds limit
        /// applies only while Preparing. A Committing transaction keeps resending its commit until
        /// its entry is removed. While Preparing it resends the request; while Committing it
        /// resends the commit.
        /// </summary>
        private static IEnumerator RetryCaptureTransaction(string transactionId)
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(OrbNetworkRetrySeconds);
            while (true)
            {
                ClientCaptureTransaction transaction;
                // The lookup is repeated after the wait, because handlers can remove or advance
                // the transaction during that second.
                if (!ClientCaptureTransactions.TryGetValue(transactionId, out transaction)) yield break;
                yield return wait;
                if (!ClientCaptureTransactions.TryGetValue(transactionId, out transaction)) yield break;
                if (Player.m_localPlayer == null ||
                    !Player.m_localPlayer.GetZDOID().Equals(transaction.Request.RequesterId))
                {
                    ClientCaptureTransactions.Remove(transactionId);
                    yield break;
                }
                if (transaction.Phase == OrbCaptureClientPhase.Preparing &&
                    Time.realtimeSinceStartup - transaction.StartedRealtime >= OrbPrepareTimeoutSeconds)
                {
                    ClientCaptureTransactions.Remove(transactionId);
                    LogOrbFailure("capture_prepare_timeout", transaction.Request.OrbId, transactionId);
                    FeedLocalization.Message(Player.m_localPlayer,
                        "$flg_taming_orb_recovery_blocked");
                    yield break;
                }
                // TryCommitCaptureOnClient also stamps LastSentRealtime. If a commit goes out at
                // t=10.4, the tick at 11.0 skips it (0.6 < 1) and the tick at 12.0 resends it.
                if (Time.realtimeSinceStartup - transaction.LastSentRealtime < OrbNetworkRetrySeconds) continue;
                transaction.LastSentRealtime = Time.realtimeSinceStartup;
                string rpc = transaction.Phase == OrbCaptureClientPhase.Preparing
                    ? CaptureRequestServerRpc
                    : CaptureCommitServerRpc;
                ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(
                    ZRoutedRpc.instance), rpc, transaction.Request.Write());
            }
        }

        /// <summary>
        /// Server step one. Messages are dropped silently when this is not the server, the packet
        /// is unreadable or invalid, or the sender is not the requester. A known transaction id is
        /// answered from the stage it has reached: the result, the prepared reply, or another
        /// forward to the owner. This is how client retries are absorbed. A new id must pass these
        /// checks in order: enabled, capacity, journal record, rate limit, distance, ward, target
        /// state, target lock and orb lock. Only then is it journaled and locked.
        /// </summary>
        private static void ReceiveCaptureRequestOnServer(long sender, ZPackage pkg)
        {
            OrbCaptureRequest request;
            // Records the rejection with OrbUses, so repeated failures count toward the retry
            // limit. It then sends a failed prepared reply carrying the text from
            // OrbRejectionText.
            void RejectCapture(string token)
            {
                OrbUses.Reject(sender, request.TransactionId, Time.realtimeSinceStartupAsDouble);
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request,
                    OrbRejectionText(token)));
            }
            if (!IsOrbServer() || !OrbCaptureRequest.TryRead(pkg, out request) || request == null ||
                !IsValidCaptureRequest(request) ||
                !AuthenticateOrbPlayer(sender, request.RequesterId)) return;

            CleanupOrbServerTransactions();
            ServerCaptureTransaction transaction;
            if (ServerCaptureTransactions.TryGetValue(request.TransactionId, out transaction))
            {
                // The same id with different request contents is ignored rather than answered.
                if (!transaction.Request.Matches(request)) return;
                // The stored peer is refreshed, so any replay goes to whichever peer sent the
                // latest copy.
                transaction.RequesterPeerId = sender;
                if (transaction.Phase == OrbCaptureServerPhase.Completed && transaction.Result != null)
                {
                    SendCaptureResultToClient(transaction);
                }
                else if (transaction.Prepared != null)
                {
                    SendCapturePreparedToClient(transaction);
                }
                else
                {
                    ForwardCapturePrepare(transaction);
                }
                return;
            }

            // Disabled and capacity failures reply directly and are not recorded through
            // OrbUses.Reject, unlike the RejectCapture cases below.
            if (!IsEnabled())
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request,
                    FeedLocalization.Text("$flg_taming_orb_disabled")));
                return;
            }
            if (ServerCaptureTransactions.Count >= MaxOrbServerTransactions)
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request,
                    FeedLocalization.Text("$flg_taming_orb_target_busy")));
                return;
            }
            if (HandleRecordedCaptureRequest(sender, request)) return;
            string rateToken;
            if (OrbUseBlocked(sender, request.TransactionId, out rateToken))
            {
                SendCapturePreparedToPeer(sender, OrbCapturePrepared.Failure(request, rateToken));
                return;
            }
            ZDO requester = ZDOMan.instance.GetZDO(request.RequesterId);
            ZDO target = ZDOMan.instance.GetZDO(request.TargetId);
            // The requester and target ZDOs must be within 6 units of each other. A missing ZDO on
            // either side is reported as too far.
            if (requester == null || target == null ||
                Vector3.Distance(requester.GetPosition(), target.GetPosition()) > 6f)
            {
                RejectCapture("$flg_taming_orb_too_far");
                return;
            }
            if (!FeedWardCompatibility.IsAllowed(requester, target.GetPosition()))
            {
                RejectCapture("$flg_taming_orb_ward_denied");
                return;
            }
            if (!CanCaptureReleasedCreature(target) ||
                HasUnresolvedCaptureForTarget(request.TargetId) ||
                FeedCuisineCompatibility.IsMilkBusyOnServer(request.TargetId))
            {
                RejectCapture("$flg_taming_orb_target_busy");
                return;
            }
            string captureLock;
            // A lock held under this same transaction id does not block. Only a different
            // transaction on the same target or orb does.
            if (ServerCaptureLocks.TryGetValue(request.TargetId, out captureLock) &&
                !captureLock.Equals(request.TransactionId, StringComparison.Ordinal))
            {
                RejectCapture("$flg_taming_orb_target_busy");
                return;
            }
            string actionLock;
            if (ServerOrbActionLocks.TryGetValue(request.OrbId, out actionLock) &&
                !actionLock.Equals(request.TransactionId, StringComparison.Ordinal))
            {
                RejectCapture("$flg_taming_orb_pending");
                return;
            }

            ServerCaptureTransaction reservation = new ServerCaptureTransaction
            {
                Request = request,
                RequesterPeerId = sender,
                Phase = OrbCaptureServerPhase.Preparing,
                UpdatedAtTicks = OrbNetworkTimeTicks()
            };
            // The reservation is journaled before any dictionary or lock is touched. If the write
            // fails, the request is rejected and leaves no in-memory trace.
            if (!PersistCapture(reservation, TamingOrbJournal.Reserved, null))
            {
                LogOrbFailure("capture_reservation_write_failed", request.OrbId,
                    request.TransactionId);
                RejectCapture("$flg_taming_orb_recovery_blocked");
                return;
            }
            ServerCaptureTransactions[request.TransactionId] = reservation;
            ServerCaptureLocks[request.TargetId] = request.TransactionId;
            ServerOrbActionLocks[request.OrbId] = request.TransactionId;
            OrbUses.Reserve(sender, request.TransactionId, Time.realtimeSinceStartupAsDouble);
            ForwardCapturePrepare(reservation);
        }

        /// <summary>
        /// Returns true, meaning blocked, when this is not the server, the target ZDO is missing, a
        /// capture lock holds the target, the creature cannot be captured, or an unresolved capture
        /// exists for it. Orb action locks are not consulted here.
        /// </summary>
        internal static bool IsCuisineCaptureBlocked(ZDOID target)
        {
            if (!IsOrbServer()) return true;
            ZDO zdo = ZDOMan.instance?.GetZDO(target);
            return zdo == null || ServerCaptureLocks.ContainsKey(target) ||
                !CanCaptureReleasedCreature(zdo) || HasUnresolvedCaptureForTarget(target);
        }

        /// <summary>
        /// If no owner can be resolved, the transaction fails before commit. Each owner asked is
        /// added to PrepareOwnerPeerIds, and ReceiveCapturePreparedOnServer accepts replies only
        /// from peers in that set. This covers the case where ownership moved between retries.
        /// </summary>
        private static void ForwardCapturePrepare(ServerCaptureTransaction transaction)
        {
            long ownerPeerId;
            if (!TryResolveOrbTargetOwner(transaction.Request.TargetId, out ownerPeerId))
            {
                FailCaptureBeforeCommit(transaction, FeedLocalization.Text("$flg_taming_orb_cannot_capture"));
                return;
            }

            transaction.OwnerPeerId = ownerPeerId;
            transaction.PrepareOwnerPeerIds.Add(ownerPeerId);
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            ZRoutedRpc.instance.InvokeRoutedRPC(ownerPeerId, CapturePrepareOwnerRpc,
                transaction.Request.Write());
        }

        /// <summary>
        /// Runs on the creature's owner and accepts only messages from the server. Every branch
        /// ends in a prepared reply to the server. RetryOwner is set when the target is not found
        /// here as owned. A message is set when the creature is ineligible or its prefab differs.
        /// Success is set with the payload when the creature is eligible and capturing it works.
        /// </summary>
        private static void ReceiveCapturePrepareOnOwner(long sender, ZPackage pkg)
        {
            OrbCaptureRequest request;
            if (!IsOrbMessageFromServer(sender) || !OrbCaptureRequest.TryRead(pkg, out request) || request == null) return;

            OrbCapturePrepared prepared = new OrbCapturePrepared
            {
                TransactionId = request.TransactionId,
                TargetId = request.TargetId,
                ExpectedPrefab = request.ExpectedPrefab
            };
            Character creature;
            Tameable tameable;
            ZNetView view;
            if (!TryFindOwnedOrbTarget(request.TargetId, out creature, out tameable, out view))
            {
                prepared.RetryOwner = true;
            }
            else if (GetCaptureEligibility(creature, view) != CaptureEligibility.Allowed ||
                     !TryGetPrefabName(creature.gameObject, out string prefab) ||
                     !prefab.Equals(request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                prepared.Message = FeedLocalization.Text("$flg_taming_orb_no_longer_capturable");
            }
            else
            {
                try
                {
                    // The creature's ZDO is tagged with the transaction id and force-sent before
                    // the payload is built, so the tag goes out right away instead of waiting for
                    // the normal sync.
                    view.GetZDO().Set(CaptureTransactionHash, request.TransactionId);
                    ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
                    CapturedTamePayload payload = CapturePayload(creature, tameable, view, prefab);
                    prepared.Payload = payload.Serialize();
                    prepared.CreatureManagerState = FeedCreatureModifierCompatibility
                        .CaptureCreatureManagerModifierState(creature);
                    prepared.Success = true;
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrb owner failed to prepare capture for " +
                        prefab + ": " + ex.Message);
                    prepared.Message = FeedLocalization.Text("$flg_taming_orb_cannot_capture");
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                CapturePreparedServerRpc, prepared.Write());
        }

        /// <summary>
        /// Replies are accepted only for a known transaction still in Preparing, from a peer that
        /// was asked, and with matching target and prefab. A RecoverEmptyOrb flag makes the server
        /// ignore the packet.
        /// </summary>
        private static void ReceiveCapturePreparedOnServer(long sender, ZPackage pkg)
        {
            OrbCapturePrepared prepared;
            ServerCaptureTransaction transaction;
            if (!IsOrbServer() || !OrbCapturePrepared.TryRead(pkg, out prepared) || prepared == null ||
                prepared.RecoverEmptyOrb ||
                !ServerCaptureTransactions.TryGetValue(prepared.TransactionId, out transaction) ||
                transaction.Phase != OrbCaptureServerPhase.Preparing ||
                !transaction.PrepareOwnerPeerIds.Contains(sender) ||
                !prepared.TargetId.Equals(transaction.Request.TargetId) ||
                !prepared.ExpectedPrefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase)) return;

            // RetryOwner clears the owner only if it is this sender and leaves the phase at
            // Preparing. The client's next resend then reaches the duplicate branch, where
            // Prepared is still null, and ForwardCapturePrepare resolves the owner again.
            if (prepared.RetryOwner)
            {
                if (transaction.OwnerPeerId == sender) transaction.OwnerPeerId = 0L;
                transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
                return;
            }
            CapturedTamePayload payload;
            // The payload and the modifier state are each limited to a length of 1048576. The
            // payload is deserialized here only to confirm that its prefab matches the request.
            if (!prepared.Success || prepared.Payload.Length > 1048576 ||
                prepared.CreatureManagerState.Length > 1048576 ||
                !CapturedTamePayload.TryDeserialize(prepared.Payload, out payload, false) || payload == null ||
                !payload.Prefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                FailCaptureBeforeCommit(transaction, prepared.Message);
                return;
            }

            transaction.Prepared = prepared;
            // The journal write comes before the phase moves to Prepared and before the client is
            // told.
            if (!PersistCapture(transaction, TamingOrbJournal.Reserved, null)) return;
            transaction.Phase = OrbCaptureServerPhase.Prepared;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            SendCapturePreparedToClient(transaction);
        }

        /// <summary>
        /// The client drops replies that do not come from the server, do not match a live
        /// transaction, or do not match its target and prefab. Once Committing, later prepared
        /// replies from retries are ignored. On failure it tries empty-orb recovery, but only for
        /// the requesting local player. If recovery does not handle it, the transaction finishes as
        /// failed.
        /// </summary>
        private static void ReceiveCapturePreparedOnClient(long sender, ZPackage pkg)
        {
            OrbCapturePrepared prepared;
            ClientCaptureTransaction transaction;
            if (!IsOrbMessageFromServer(sender) || !OrbCapturePrepared.TryRead(pkg, out prepared) ||
                prepared == null || !ClientCaptureTransactions.TryGetValue(prepared.TransactionId, out transaction) ||
                !prepared.TargetId.Equals(transaction.Request.TargetId) ||
                !prepared.ExpectedPrefab.Equals(transaction.Request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase)) return;
            if (transaction.Phase == OrbCaptureClientPhase.Committing) return;

            if (!prepared.Success)
            {
                if (prepared.RecoverEmptyOrb && Player.m_localPlayer != null &&
                    Player.m_localPlayer.GetZDOID().Equals(transaction.Request.RequesterId) &&
                    TryRecoverEmptyOrbOnClient(transaction.Request.TransactionId,
                    transaction.Request.OrbId, transaction.Request.Write().GetBase64())) return;
                FinishCaptureClientFailure(transaction, prepared.Message);
                return;
            }

            transaction.Prepared = prepared;
            TryCommitCaptureOnClient(transaction);
        }

        /// <summary>
        /// Runs only while Preparing with a prepared reply in hand. The item is found again by
        /// transaction and orb id, and transaction.Item is replaced when found. A missing player or
        /// item, or an item that already holds a payload, fails the capture. An unreadable pending
        /// state returns without failing, leaving the retry loop and its timeout to decide.
        /// </summary>
        private static void TryCommitCaptureOnClient(ClientCaptureTransaction transaction)
        {
            if (transaction.Prepared == null || transaction.Phase != OrbCaptureClientPhase.Preparing) return;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData current = FindTransactionItem(transaction.Request.TransactionId,
                transaction.Request.OrbId);
            if (current != null) transaction.Item = current;
            if (player == null || current == null || transaction.Item.m_customData.ContainsKey(PayloadKey))
            {
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_data_changed"));
                return;
            }
            OrbPendingItemState state;
            if (!TryReadPendingOrbItem(transaction.Item, out state) || state == null) return;

            CapturedTamePayload payload;
            if (!CapturedTamePayload.TryDeserialize(transaction.Prepared.Payload, out payload, false) || payload == null)
            {
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_data_invalid"));
                return;
            }

            try
            {
                GetIconVariantForPayload(transaction.Item, payload);
                // The pending state is moved to Committing with the serialized prepared reply
                // before any payload key is written. If TryUpdatePendingOrbItem refuses, the throw
                // lands in the catch, and the item's payload, stack and variant are left as they
                // were.
                state.Phase = OrbPendingPhase.Committing;
                state.PreparedData = transaction.Prepared.Write().GetBase64();
                if (!TryUpdatePendingOrbItem(transaction.Item, state))
                {
                    throw new InvalidOperationException("Orb transaction identity changed during capture.");
                }
                // The staged orb is forced to a stack of 1 and variant 0 before the inventory is
                // flagged as changed.
                transaction.Item.m_stack = 1;
                transaction.Item.m_customData[PayloadKey] = transaction.Prepared.Payload;
                SetOrRemoveCustomData(transaction.Item, CreatureManagerStateKey,
                    transaction.Prepared.CreatureManagerState);
                transaction.Item.m_variant = 0;
                GameAccess.Changed(player.GetInventory(), false, false);
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrb failed to stage capture: " + ex.Message);
                FinishCaptureClientFailure(transaction, FeedLocalization.Text("$flg_taming_orb_cannot_capture"));
                return;
            }
            // The phase and send time are set only after staging succeeds. This makes the retry
            // loop switch from resending the request to resending the commit.
            transaction.Phase = OrbCaptureClientPhase.Committing;
            transaction.LastSentRealtime = Time.realtimeSinceStartup;
            ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(ZRoutedRpc.instance),
                CaptureCommitServerRpc, transaction.Request.Write());
        }

        /// <summary>
        /// The sender must be the requester and the request must match. A completed transaction
        /// replays its result. A commit without a prepared reply, or outside Prepared and
        /// Committing (for example while still Preparing), fails before commit. A target that
        /// exists but is not capturable makes it return silently, leaving the client to resend. A
        /// missing target passes through to ForwardCaptureCommit.
        /// </summary>
        private static void ReceiveCaptureCommitOnServer(long sender, ZPackage pkg)
        {
            OrbCaptureRequest request;
            ServerCaptureTransaction transaction;
            if (!IsOrbServer() || !OrbCaptureRequest.TryRead(pkg, out request) || request == null ||
                !AuthenticateOrbPlayer(sender, request.RequesterId) ||
                !ServerCaptureTransactions.TryGetValue(request.TransactionId, out transaction) ||
                !transaction.Request.Matches(request)) return;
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

            ZDO target = ZDOMan.instance.GetZDO(request.TargetId);
            if (target != null && !CanCaptureReleasedCreature(target)) return;
            // A commit received again while already Committing is journaled and forwarded again,
            // so a lost owner message is covered by client retries.
            if (!PersistCapture(transaction, TamingOrbJournal.Committing, null)) return;
            transaction.Phase = OrbCaptureServerPhase.Committing;
            ForwardCaptureCommit(transaction);
        }

        /// <summary>
        /// Does nothing without a journal. If a result is already pending and the target ZDO is
        /// gone, that result completes the capture. When no owner resolves, the capture fails only
        /// if the commit was never forwarded and the target is gone; otherwise it waits for the
        /// next retry. The ward check, effect position and effect prefab are captured only on the
        /// first forward.
        /// </summary>
        private static void ForwardCaptureCommit(ServerCaptureTransaction transaction)
        {
            if (!EnsureOrbJournal()) return;
            if (transaction.PendingResult != null &&
                ZDOMan.instance.GetZDO(transaction.Request.TargetId) == null)
            {
                CompleteCaptureResult(transaction, transaction.PendingResult);
                return;
            }
            long ownerPeerId;
            if (!TryResolveOrbTargetOwner(transaction.Request.TargetId, out ownerPeerId))
            {
                if (!transaction.CommitForwarded &&
                    ZDOMan.instance?.GetZDO(transaction.Request.TargetId) == null)
                {
                    CompleteUndispatchedCaptureFailure(transaction,
                        FeedLocalization.Text("$flg_taming_orb_no_longer_capturable"));
                }
                return;
            }

            if (!transaction.CommitForwarded)
            {
                ZDO requester = ZDOMan.instance.GetZDO(transaction.Request.RequesterId);
                ZDO target = ZDOMan.instance.GetZDO(transaction.Request.TargetId);
                if (target == null || !FeedWardCompatibility.IsAllowed(requester, target.GetPosition()))
                {
                    CompleteUndispatchedCaptureFailure(transaction,
                        FeedLocalization.Text("$flg_taming_orb_ward_denied"));
                    return;
                }
                transaction.EffectPosition = target.GetPosition();
                transaction.EffectPrefab = target.GetPrefab();
            }
            // Each owner sent a commit is recorded in CommitOwnerPeerIds. Once CommitForwarded is
            // set, later calls skip the ward check and keep the original effect position.
            transaction.OwnerPeerId = ownerPeerId;
            transaction.CommitOwnerPeerIds.Add(ownerPeerId);
            transaction.CommitForwarded = true;
            transaction.UpdatedAtTicks = OrbNetworkTimeTicks();
            ZRoutedRpc.instance.InvokeRoutedRPC(ownerPeerId, CaptureCommitOwnerRpc,
                transaction.Request.Write());
        }

        /// <summary>
        /// Runs on the owner and accepts only messages from the server. A stored result for this
        /// transaction id is resent instead of acting again. This keeps a repeated commit from
        /// destroying a second creature while that entry lasts. Otherwise it finds the creature,
        /// rechecks eligibility and prefab, and destroys it. Every branch sends a result to the
        /// server.
        /// </summary>
        private static void ReceiveCaptureCommitOnOwner(long sender, ZPackage pkg)
        {
            OrbCaptureRequest request;
            if (!IsOrbMessageFromServer(sender) || !OrbCaptureRequest.TryRead(pkg, out request) || request == null) return;
            CleanupOwnerCaptureResults();
            OwnerCaptureTransaction existing;
            if (OwnerCaptureResults.TryGetValue(request.TransactionId, out existing))
            {
                SendCaptureResultToServer(existing.Result);
                return;
            }

            OrbCaptureResult result = new OrbCaptureResult
            {
                TransactionId = request.TransactionId,
                TargetId = request.TargetId,
                ExpectedPrefab = request.ExpectedPrefab
            };
            Character creature; Tameable tameable; ZNetView view;
            if (!TryFindOwnedOrbTarget(request.TargetId, out creature, out tameable, out view))
            {
                result.RetryOwner = true;
            }
            else if (GetCaptureEligibility(creature, view) != CaptureEligibility.Allowed ||
                     !TryGetPrefabName(creature.gameObject, out string prefab) ||
                     !prefab.Equals(request.ExpectedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                result.Message = FeedLocalization.Text("$flg_taming_orb_no_longer_capturable");
            }
            else
            {
                try
                {
                    result.Success = true;
                    // The result is stored before view.Destroy. Any commit for this id arriving
                    // later hits the replay branch above rather than the destroy.
                    OwnerCaptureResults[request.TransactionId] = new OwnerCaptureTransaction
                    {
                        Result = result,
                        CompletedAtTicks = OrbNetworkTimeTicks()
                    };
                    view.Destroy();
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning("FLG_TamingOrb owner failed to commit capture for " +
                        request.ExpectedPrefab + ": " + ex.Message);
                    // A creature still in the world was not captured.
                    if (view.IsValid())
                    {
                        result.Success = false;
                        result.Message = FeedLocalization.Text("$flg_taming_orb_cannot_capture");
                    }
                }
            }
            SendCaptureResultToServer(result);
        }
    }
}
