/*
 * Keeps the server's capture and release transaction tables bounded, writes each transaction's
 * state to a per-world journal file, and answers recovery requests from clients holding a pending
 * orb item. The client sends its stored request, and the server looks the transaction up in the
 * journal. It settles unfinished records, either by finding a verified released creature in the
 * world or by recording a capture failure, and replies with a state that the client applies to the
 * item or rolls back. All journal access goes through EnsureOrbJournal, which opens the file once
 * and, after a failed open, refuses every later save until CloseOrbJournal clears the error.
 * Effect helpers send orb visuals to peers within 60 units and play them locally.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FeedLikeGrandma;

internal static partial class TamingOrbSystem
{
		/// <summary>
		/// Expires capture transactions past their retention, skipping any in the Committing phase
		/// whatever its age. An unfinished capture is first journaled as CompletedFailure. If that
		/// write fails, the transaction and its lock stay in place and the next cleanup pass
		/// retries it. Release transactions only expire once they carry a result. Both tables are
		/// then trimmed to the size cap.
		/// </summary>
		private static void CleanupOrbServerTransactions()
		{
			long now = OrbNetworkTimeTicks();
			// The list is created only when the first stale entry turns up, so a pass with nothing
			// to expire allocates nothing.
			List<string> stale = null;
			foreach (KeyValuePair<string, ServerCaptureTransaction> transaction in ServerCaptureTransactions)
			{
				// Completed captures are kept for OrbCompletedRetentionTicks; Reserved or other
				// unfinished ones use OrbPendingRetentionTicks.
				long retention = transaction.Value.Phase == OrbCaptureServerPhase.Completed ? OrbCompletedRetentionTicks : OrbPendingRetentionTicks;
				if (transaction.Value.Phase != OrbCaptureServerPhase.Committing && now - transaction.Value.UpdatedAtTicks > retention)
				{
					if (stale == null) stale = new List<string>();
					stale.Add(transaction.Key);
				}
			}
			if (stale != null)
			{
				// Removal happens in a second loop because a Dictionary cannot be changed while it
				// is being enumerated.
				foreach (string txId in stale)
				{
					ServerCaptureTransaction tx = ServerCaptureTransactions[txId];
					if (tx.Phase != OrbCaptureServerPhase.Completed)
					{
						OrbCaptureResult failure = new OrbCaptureResult { TransactionId = txId, TargetId = tx.Request.TargetId, ExpectedPrefab = tx.Request.ExpectedPrefab };
						// Skipping here keeps the unresolved capture in memory rather than
						// dropping a transaction the journal never recorded as finished.
						if (!PersistCapture(tx, TamingOrbJournal.CompletedFailure, failure)) continue;
					}
					// The orb lock is freed before the entry disappears, so no lock is left
					// pointing at a removed transaction.
					ReleaseCaptureLock(tx);
					ServerCaptureTransactions.Remove(txId);
				}
			}
			List<string> staleReleases = null;
			foreach (KeyValuePair<string, ServerReleaseTransaction> transaction in ServerReleaseTransactions)
			{
				// Releases still waiting for a result are never expired here, however old they
				// are.
				if (transaction.Value.Result != null)
				{
					long retention = transaction.Value.Result != null ? OrbCompletedRetentionTicks : OrbPendingRetentionTicks;
					if (now - transaction.Value.UpdatedAtTicks > retention)
					{
						if (staleReleases == null) staleReleases = new List<string>();
						staleReleases.Add(transaction.Key);
					}
				}
			}
			if (staleReleases != null)
			{
				foreach (string txId in staleReleases)
				{
					// Each expired release gives up its orb lock before it is removed from the
					// table.
					ReleaseReleaseLock(ServerReleaseTransactions[txId]);
					ServerReleaseTransactions.Remove(txId);
				}
			}
			// Trimming runs after expiry, so it only evicts entries that survived the age check.
			TrimCompletedCaptureTransactions();
			TrimCompletedReleaseTransactions();
		}

		/// <summary>
		/// Drops owner-side capture results whose CompletedAtTicks is before now minus the
		/// completed retention. With a retention of R, a result completed at now−R−1 is removed,
		/// while one at exactly now−R stays, because the comparison is strict.
		/// </summary>
		private static void CleanupOwnerCaptureResults()
		{
			long cutoff = OrbNetworkTimeTicks() - OrbCompletedRetentionTicks;
			List<string> stale = null;
			foreach (KeyValuePair<string, OwnerCaptureTransaction> result in OwnerCaptureResults)
			{
				if (result.Value.CompletedAtTicks < cutoff)
				{
					if (stale == null) stale = new List<string>();
					stale.Add(result.Key);
				}
			}
			if (stale != null)
			{
				foreach (string txId in stale) OwnerCaptureResults.Remove(txId);
			}
		}

		/// <summary>
		/// While the table holds MaxOrbServerTransactions or more entries, removes the Completed
		/// capture with the smallest UpdatedAtTicks, scanning the whole table for each removal.
		/// Because the test is &gt;=, a cap of 100 and a count of 100 remove one entry and end at
		/// 99. Unfinished captures are never evicted, so the count can stay above the cap.
		/// </summary>
		private static void TrimCompletedCaptureTransactions()
		{
			while (ServerCaptureTransactions.Count >= MaxOrbServerTransactions)
			{
				string oldest = null;
				long oldestTime = long.MaxValue;
				foreach (KeyValuePair<string, ServerCaptureTransaction> transaction in ServerCaptureTransactions)
				{
					if (transaction.Value.Phase == OrbCaptureServerPhase.Completed && transaction.Value.UpdatedAtTicks < oldestTime)
					{
						oldest = transaction.Key;
						oldestTime = transaction.Value.UpdatedAtTicks;
					}
				}
				// No completed entry is left to evict, so the loop stops rather than spinning on a
				// table made only of live transactions.
				if (oldest == null) return;
				ServerCaptureTransactions.Remove(oldest);
			}
		}

		/// <summary>
		/// Does the same trimming for releases, counting only entries that have a result. Each
		/// evicted release also frees its orb lock.
		/// </summary>
		private static void TrimCompletedReleaseTransactions()
		{
			while (ServerReleaseTransactions.Count >= MaxOrbServerTransactions)
			{
				string oldest = null;
				long oldestTime = long.MaxValue;
				foreach (KeyValuePair<string, ServerReleaseTransaction> transaction in ServerReleaseTransactions)
				{
					if (transaction.Value.Result != null && transaction.Value.UpdatedAtTicks < oldestTime)
					{
						oldest = transaction.Key;
						oldestTime = transaction.Value.UpdatedAtTicks;
					}
				}
				if (oldest == null) return;
				ReleaseReleaseLock(ServerReleaseTransactions[oldest]);
				ServerReleaseTransactions.Remove(oldest);
			}
		}
		/// <summary>
		/// Plays the orb effect only for the local player on a client that is not headless. When a
		/// target is given, the effect uses the creature's current position, and nothing plays if
		/// that creature is not loaded. Now is passed as both the start time and the local time, so
		/// the effect starts from its beginning. The capture flag is true exactly when a target is
		/// given. The transaction must be 32 hex digits ("N" format), or ParseExact throws and the
		/// catch logs a warning.
		/// </summary>
		private static void PlayOrbUseEffect(Player player, string transaction, string prefab, Vector3 position, ZDOID? target = null)
		{
			try
			{
				if (player != Player.m_localPlayer || Headless || ZNetScene.instance == null) return;
				if (target.HasValue)
				{
					GameObject creature = ZNetScene.instance.FindInstance(target.Value);
					if (creature == null) return;
					position = creature.transform.position;
				}
				long now = OrbNetworkTimeTicks();
				TamingOrbEffects.Play(Guid.ParseExact(transaction, "N"), now, now, target != null, position, prefab.GetStableHashCode());
			}
			catch (Exception ex) { FeedLikeGrandmaPlugin.Log.LogWarning("Could not play Taming Orb use effect: " + ex.Message); }
		}

		/// <summary>
		/// Builds one package and routes it to each ready peer other than the requester whose
		/// reference position lies within 60 units (3600 is 60 squared). The write order (string,
		/// long, bool, Vector3, int) must match the reads in ReceiveOrbEffect.
		/// </summary>
		private static void SendOrbEffect(long requester, string transaction, bool capture, Vector3 position, int prefab)
		{
			try
			{
				long now = OrbNetworkTimeTicks();
				ZPackage effectPackage = new ZPackage();
				effectPackage.Write(transaction);
				effectPackage.Write(now);
				effectPackage.Write(capture);
				effectPackage.Write(position);
				effectPackage.Write(prefab);
				ZRoutedRpc routedRpc = ZRoutedRpc.instance;
				foreach (ZNetPeer peer in ZNet.instance.GetPeers())
				{
					if (peer.m_uid != requester && peer.IsReady() &&
						(peer.m_refPos - position).sqrMagnitude <= OrbEffectRange * OrbEffectRange)
					{
						routedRpc.InvokeRoutedRPC(peer.m_uid, OrbEffectRpc, effectPackage);
					}
				}
				// On a server that is not dedicated, the host player is reached by routing to the
				// server's own peer id, unless the host is the requester.
				if (!ZNet.instance.IsDedicated() && GameAccess.PeerId(routedRpc) != requester)
				{
					routedRpc.InvokeRoutedRPC(GameAccess.PeerId(routedRpc), OrbEffectRpc, effectPackage);
				}
			}
			catch (Exception ex) { FeedLikeGrandmaPlugin.Log.LogWarning("Could not send Taming Orb effect: " + ex.Message); }
		}

		/// <summary>
		/// Accepts effects only from the server, and only on a client with a local player and a
		/// loaded scene. Any failure to read or parse is caught and logged, never thrown to the RPC
		/// layer.
		/// </summary>
		private static void ReceiveOrbEffect(long sender, ZPackage packet)
		{
			if (!IsOrbMessageFromServer(sender) || ZNet.instance == null || ZNet.instance.IsDedicated() || Player.m_localPlayer == null || ZNetScene.instance == null) return;
			try
			{
				// Capping the package at 96 bytes rejects oversized input before any field is
				// read; a transaction id that is not 32 hex digits ends the handler.
				if (packet.Size() > 96 || !Guid.TryParseExact(packet.ReadString(), "N", out Guid transaction)) return;
				long serverStart = packet.ReadLong();
				bool capture = packet.ReadBool();
				Vector3 position = packet.ReadVector3();
				int prefab = packet.ReadInt();
				// A read position that stops short of the end means extra bytes that SendOrbEffect
				// never writes, so the package is ignored.
				if (packet.GetPos() != packet.Size()) return;
				// The 60-unit radius is checked again against the local player, because the sender
				// filtered on the peer's reference position rather than the player's.
				if ((position - Player.m_localPlayer.transform.position).sqrMagnitude > OrbEffectRange * OrbEffectRange) return;
				// Both the server's start time and the local time are passed, so the effect can be
				// placed against the time elapsed since the server sent it.
				TamingOrbEffects.Play(transaction, serverStart, OrbNetworkTimeTicks(), capture, position, prefab);
			}
			catch (Exception ex) { FeedLikeGrandmaPlugin.Log.LogWarning("Could not play Taming Orb effect: " + ex.Message); }
		}

	/// <summary>
	/// Visuals are cleared first, then the orb transaction state is shut down.
	/// </summary>
	internal static void EndNetworkSession()
	{
		ClearCreatureVisuals();
		ShutdownOrbTransactions();
	}

	/// <summary>
	/// Returns 0 when there is no network or no world; EnsureOrbJournal treats 0 as having no world
	/// to journal.
	/// </summary>
	private static long OrbWorldUid()
	{
		return ZNet.instance != null && ZNet.instance.GetWorld() != null ? ZNet.instance.GetWorldUID() : 0L;
	}

	/// <summary>
	/// Resets all journal state, including a recorded open error, so the next EnsureOrbJournal
	/// tries to open the file again. Setting the scan timestamp to −100 puts the first
	/// RefreshReleaseRecoveryIndex call more than 10 seconds past it, so that scan runs at once.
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

	/// <summary>
	/// Runs only on the orb server with a loaded world. An open journal reports its health, and a
	/// recorded error returns false without retrying. The file is &lt;local
	/// save&gt;/FeedLikeGrandma/orb-transactions/&lt;world uid&gt;.journal, with the same name
	/// under the BepInEx config folder as the legacy location. A world uid of 12345 gives
	/// "12345.journal".
	/// </summary>
	private static bool EnsureOrbJournal()
	{
		if (!IsOrbServer() || OrbWorldUid() == 0L) return false;
		if (_orbJournal != null) return _orbJournal.IsHealthy;
		if (_orbJournalError != null) return false;

		string failure;
		try
		{
			long worldUid = OrbWorldUid();
			string saveRoot = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
			if (string.IsNullOrWhiteSpace(saveRoot)) throw new InvalidOperationException("Valheim local save path is unavailable.");
			string localRoot = Path.GetFullPath(Path.Combine(saveRoot, "FeedLikeGrandma", "orb-transactions"));
			string legacyRoot = Path.GetFullPath(Path.Combine(Paths.ConfigPath, "FeedLikeGrandma", "orb-transactions"));
			string fileName = worldUid.ToString(CultureInfo.InvariantCulture) + ".journal";
			_orbJournalPath = Path.Combine(localRoot, fileName);
			_orbLegacyJournalPath = Path.Combine(legacyRoot, fileName);
			if (TamingOrbJournal.TryOpenShared(localRoot, legacyRoot, worldUid, out _orbJournal, out _orbJournalStorageStatus, out failure))
			{
				// The log call is wrapped so an exception while logging cannot turn a journal that
				// opened into a failure.
				try { FeedLikeGrandmaPlugin.Log.LogInfo($"Orb journal {_orbJournalStorageStatus}: world={worldUid} path=\"{_orbJournal.FilePath}\" legacy=\"{_orbLegacyJournalPath}\"."); } catch (Exception) { }
				return true;
			}
		}
		catch (Exception ex) { failure = "Orb journal storage could not be initialized: " + ex.Message; }
		// Storing the error makes every later call return false until CloseOrbJournal runs, so no
		// orb record is written for this world in the meantime.
		_orbJournalStorageStatus = "unavailable";
		_orbJournalError = failure;
		FeedLikeGrandmaPlugin.Log.LogError($"Orb journal unavailable; this world's Orb transactions are blocked. path=\"{_orbJournalPath}\" legacy=\"{_orbLegacyJournalPath}\": {failure}");
		return false;
	}

	/// <summary>
	/// After a successful write, updates the durable capture target index and notes final states in
	/// SessionFinalOrbTransactions. When the write fails, it logs the error and returns false, and
	/// callers keep their in-memory state unresolved.
	/// </summary>
	private static bool SaveOrbRecord(TamingOrbJournal.Entry entry)
	{
		if (!EnsureOrbJournal()) return false;
		if (_orbJournal!.TrySave(entry, out string failure))
		{
			UpdateDurableCaptureTarget(entry);
			if (entry.State == TamingOrbJournal.CompletedSuccess || entry.State == TamingOrbJournal.CompletedFailure) SessionFinalOrbTransactions.Add(entry.TransactionId);
			return true;
		}
		FeedLikeGrandmaPlugin.Log.LogError("Orb journal write failed; transaction " + entry.TransactionId + " remains unresolved: " + failure);
		return false;
	}

	/// <summary>
	/// Prepared data is stored only for a successful preparation; an absent prepared value or
	/// result is written as an empty string.
	/// </summary>
	private static bool PersistCapture(ServerCaptureTransaction tx, string state, OrbCaptureResult? result = null)
	{
		return SaveOrbRecord(new TamingOrbJournal.Entry {
			TransactionId = tx.Request.TransactionId, OrbId = tx.Request.OrbId, Kind = TamingOrbJournal.Capture,
			State = state, RequestData = tx.Request.Write().GetBase64(),
			PreparedData = tx.Prepared != null && tx.Prepared.Success ? tx.Prepared.Write().GetBase64() : string.Empty,
			ResultData = result == null ? string.Empty : result.Write().GetBase64()
		});
	}

	/// <summary>
	/// The state comes from the result: null becomes Reserved, a successful result
	/// CompletedSuccess, and any other result CompletedFailure.
	/// </summary>
	private static bool PersistReleaseResult(ServerReleaseTransaction tx, OrbReleaseResult? result)
	{
		return SaveOrbRecord(new TamingOrbJournal.Entry {
			TransactionId = tx.Request.TransactionId, OrbId = tx.Request.OrbId, Kind = TamingOrbJournal.Release,
			State = result == null ? TamingOrbJournal.Reserved : result.Success ? TamingOrbJournal.CompletedSuccess : TamingOrbJournal.CompletedFailure,
			RequestData = tx.Request.Write().GetBase64(), ResultData = result == null ? string.Empty : result.Write().GetBase64()
		});
	}

	/// <summary>
	/// Marks the item as pending in the Preparing phase and stores a snapshot of its prior state.
	/// ResolveOrbItem later compares the item against this snapshot before accepting a failure or a
	/// release.
	/// </summary>
	private static bool BeginOrbItemTransaction(ItemDrop.ItemData item, string orbId, string txId, OrbPendingAction action, ZPackage request)
	{
		return TryBeginPendingOrbItem(item, new OrbPendingItemState {
			OrbId = orbId, TransactionId = txId, WorldUid = OrbWorldUid(), Action = action,
			Phase = OrbPendingPhase.Preparing, RequestData = request.GetBase64(), Previous = CaptureOrbItemSnapshot(item)
		});
	}

	/// <summary>
	/// The search is keyed by transaction, orb and the current world uid, and it returns null when
	/// there is no local player.
	/// </summary>
	private static ItemDrop.ItemData? FindTransactionItem(string txId, string orbId)
	{
		Player local = Player.m_localPlayer;
		return local == null ? null : FindPendingOrbItem(local.GetInventory(), txId, orbId, OrbWorldUid());
	}

	/// <summary>
	/// Applies a server outcome to the local pending item, returning false and leaving the item
	/// untouched whenever the item no longer fits that outcome.
	/// </summary>
	private static bool ResolveOrbItem(string txId, string orbId, bool success, string preparedData = "")
	{
		ItemDrop.ItemData? item = FindTransactionItem(txId, orbId);
		if (item == null || !TryReadPendingOrbItem(item, out OrbPendingItemState? state) || state == null) return false;
		bool isCapture = state.Action == OrbPendingAction.Capture;
		// A failure reported while still Preparing is accepted only if the item is unchanged since
		// BeginOrbItemTransaction.
		if (!success && state.Phase == OrbPendingPhase.Preparing && !CaptureOrbItemSnapshot(item).Matches(state.Previous)) return false;
		// Capture success writes the prepared payload, taking it from the argument when one is
		// given and otherwise from the item's stored prepared data. It refuses when that data does
		// not parse, is not a success, names another transaction, or the item already holds a
		// different payload.
		if (isCapture && success)
		{
			string prepared = string.IsNullOrEmpty(preparedData) ? state.PreparedData : preparedData;
			if (string.IsNullOrEmpty(prepared) || !OrbCapturePrepared.TryRead(new ZPackage(prepared), out OrbCapturePrepared? response) || response == null || !response.Success || response.TransactionId != txId) return false;
			if (item.m_customData.TryGetValue(PayloadKey, out string currentPayload) && currentPayload != response.Payload) return false;
			item.m_customData[PayloadKey] = response.Payload;
			SetOrRemoveCustomData(item, CreatureManagerStateKey, response.CreatureManagerState);
			item.m_variant = 0;
		}
		// Release success requires the item to still hold the payload and manager state from the
		// snapshot, with a missing manager-state entry counted as an empty string.
		if (!isCapture && success)
		{
			if (!item.m_customData.TryGetValue(PayloadKey, out string currentPayload) || currentPayload != state.Previous.Payload ||
				(!(item.m_customData.TryGetValue(CreatureManagerStateKey, out string currentStateData) ? currentStateData : string.Empty).Equals(state.Previous.CreatureManagerState))) return false;
		}
		// Rollback applies only to a capture failure reached in the Committing phase. If the item
		// no longer matches its snapshot, it must exactly match the committed prepared capture, or
		// the rollback is refused.
		bool rollback = isCapture && !success && state.Phase == OrbPendingPhase.Committing;
		if (rollback && !CaptureOrbItemSnapshot(item).Matches(state.Previous) &&
			(!OrbCapturePrepared.TryRead(new ZPackage(state.PreparedData), out OrbCapturePrepared? committedCapture) || committedCapture == null ||
			(item.m_customData.TryGetValue(PayloadKey, out string payload) && payload != committedCapture.Payload) ||
			(!(item.m_customData.TryGetValue(CreatureManagerStateKey, out string managerState) ? managerState : string.Empty)
			.Equals(committedCapture.CreatureManagerState)))) return false;
		// The last flag is true only for a successful release. A changed inventory is then
		// signalled so the change is picked up.
		if (!TryFinishPendingOrbItem(item, state, rollback, !isCapture && success)) return false;
		GameAccess.Changed(Player.m_localPlayer!.GetInventory(), false, false);
		return true;
	}

	/// <summary>
	/// Returns false only for an item that is not pending; any pending item consumes the use. An
	/// unreadable state or one from another world is blocked. A live client release is dropped when
	/// its requester differs, or when a spawn was attempted longer ago than the prepare timeout. A
	/// capture is dropped only when its requester differs. Whatever is still live shows the pending
	/// message, and otherwise a recovery request goes to the server.
	/// </summary>
	private static bool TryHandlePendingOrb(Player player, ItemDrop.ItemData item)
	{
		if (!HasPendingOrbItem(item)) return false;
		if (!TryReadPendingOrbItem(item, out OrbPendingItemState? state) || state == null || state.WorldUid != OrbWorldUid())
		{
			LogOrbFailure(state == null ? "pending_unreadable" : "pending_world_mismatch", state?.OrbId ?? string.Empty, state?.TransactionId ?? string.Empty);
			FeedLocalization.Message(player, "$flg_taming_orb_recovery_blocked");
			return true;
		}
		if (ClientReleaseTransactions.TryGetValue(state.TransactionId, out ClientReleaseTransaction? clientRelease))
		{
			if (!clientRelease.Request.RequesterId.Equals(player.GetZDOID()) ||
				(clientRelease.SpawnAttempted && Time.realtimeSinceStartup - clientRelease.StartedRealtime > OrbPrepareTimeoutSeconds))
			{
				ClientReleaseTransactions.Remove(state.TransactionId);
			}
		}
		if (ClientCaptureTransactions.TryGetValue(state.TransactionId, out ClientCaptureTransaction? clientCapture))
		{
			if (!clientCapture.Request.RequesterId.Equals(player.GetZDOID()))
				ClientCaptureTransactions.Remove(state.TransactionId);
		}
		if (ClientCaptureTransactions.ContainsKey(state.TransactionId) || ClientReleaseTransactions.ContainsKey(state.TransactionId))
		{
			FeedLocalization.Message(player, "$flg_taming_orb_pending");
			return true;
		}
		// Without a server peer the use is consumed silently; the next use tries again.
		if (ZRoutedRpc.instance == null || GameAccess.GetServerPeerID(ZRoutedRpc.instance) == 0) return true;
		// Recovery requests are throttled to one per transaction every 2 seconds.
		if (OrbRecoveryRequests.TryGetValue(state.TransactionId, out float lastRequest) && Time.realtimeSinceStartup - lastRequest < 2f) return true;
		OrbRecoveryRequests[state.TransactionId] = Time.realtimeSinceStartup;
		// The field order (requester, world, transaction, orb, request, spawned id) must match the
		// reads in ReceiveOrbRecoveryOnServer.
		ZPackage packet = new ZPackage();
		packet.Write(player.GetZDOID());
		packet.Write(state.WorldUid);
		packet.Write(state.TransactionId);
		packet.Write(state.OrbId);
		packet.Write(state.RequestData);
		packet.Write(state.SpawnedId);
		ZRoutedRpc.instance.InvokeRoutedRPC(GameAccess.GetServerPeerID(ZRoutedRpc.instance), OrbRecoveryServerRpc, packet);
		return true;
	}

	/// <summary>
	/// Refuses when any other capture for this orb is tracked, or when this capture has moved past
	/// WaitingServer or already has prepared data. It also refuses when any release for the orb is
	/// tracked. Only then does it renew the empty orb's identity from the request data that the
	/// server sent back.
	/// </summary>
	private static bool TryRecoverEmptyOrbOnClient(string txId, string orbId, string requestData)
	{
		Player? player = Player.m_localPlayer;
		if (player == null) return false;
		foreach (ClientCaptureTransaction transaction in ClientCaptureTransactions.Values)
			if (transaction.Request.OrbId == orbId && (transaction.Request.TransactionId != txId || transaction.Phase != OrbCaptureClientPhase.Preparing || transaction.Prepared != null)) return false;
		foreach (ClientReleaseTransaction transaction in ClientReleaseTransactions.Values)
			if (transaction.Request.OrbId == orbId) return false;
		if (!TryRenewEmptyOrbIdentity(player.GetInventory(), txId, orbId, OrbWorldUid(), requestData)) return false;
		ClientCaptureTransactions.Remove(txId); OrbRecoveryRequests.Remove(txId); GameAccess.Changed(player.GetInventory(), false, false);
		FeedLocalization.Message(player, "$flg_taming_orb_recovered");
		return true;
	}

	/// <summary>
	/// On the server, allows empty-orb recovery only when the journal's blocking release for the
	/// orb is a completed release that left the orb empty. The orb lock must be free or held by
	/// that release, and no unfinished capture or release may be live for the orb.
	/// </summary>
	private static bool CanRecoverEmptyOrbIdentity(string orbId)
	{
		if (!EnsureOrbJournal() || !_orbJournal!.TryGetBlockingRelease(orbId, out TamingOrbJournal.Entry? release) || release == null || !OrbReleaseResult.IsCompletedReleaseForEmptyOrb(release, orbId)) return false;
		if (ServerOrbActionLocks.TryGetValue(orbId, out string owner) && owner != release.TransactionId) return false;
		foreach (ServerCaptureTransaction transaction in ServerCaptureTransactions.Values)
			if (transaction.Request.OrbId == orbId && transaction.Phase != OrbCaptureServerPhase.Completed) return false;
		foreach (ServerReleaseTransaction transaction in ServerReleaseTransactions.Values)
			if (transaction.Request.OrbId == orbId && transaction.Result == null) return false;
		return true;
	}

	/// <summary>
	/// Validates the request before anything else: the sender must authenticate as the requester,
	/// the world must match, both ids must be 32 hex digits, the request must be at most 8 MiB of
	/// characters and the spawned id at most CreatureIconSize. It then picks one of three outcomes,
	/// or unknown, and always replies.
	/// </summary>
	private static void ReceiveOrbRecoveryOnServer(long sender, ZPackage pkg)
	{
		if (!IsOrbServer()) return;
		try
		{
			ZDOID retrievedRequester = pkg.ReadZDOID();
			long retrievedWorld = pkg.ReadLong();
			string retrievedTx = pkg.ReadString();
			string retrievedOrb = pkg.ReadString();
			string retrievedRequest = pkg.ReadString();
			string retrievedSpawn = pkg.ReadString();
			if (!AuthenticateOrbPlayer(sender, retrievedRequester) || retrievedWorld != OrbWorldUid() ||
				!Guid.TryParseExact(retrievedTx, "N", out _) || !Guid.TryParseExact(retrievedOrb, "N", out _) ||
				retrievedRequest.Length > 8 * 1024 * 1024 || retrievedSpawn.Length > CreatureIconSize) return;
			string outcome = "unknown";
			string prepared = string.Empty;
			// A journal entry is used only if its orb matches; a known transaction id sent with
			// another orb falls through to the later branches.
			if (EnsureOrbJournal() && _orbJournal!.TryGet(retrievedTx, out TamingOrbJournal.Entry? stored) &&
				stored != null && stored.OrbId == retrievedOrb)
			{
				// Unfinished records are settled first, so the reply can carry a final state where
				// the world or journal allows one.
				stored = RecoverOrbRecord(stored, retrievedSpawn);
				outcome = CanUseStoredOutcome(stored) ? stored.State : "unknown";
				prepared = stored.PreparedData;
			}
			else if (EnsureOrbJournal() && !_orbJournal!.TryGet(retrievedTx, out _) &&
				OrbCaptureRequest.TryRead(new ZPackage(retrievedRequest), out OrbCaptureRequest? captureRequest) &&
				captureRequest != null && IsValidCaptureRequest(captureRequest) &&
				captureRequest.TransactionId == retrievedTx && captureRequest.OrbId == retrievedOrb && CanRecoverEmptyOrbIdentity(retrievedOrb))
			{
				// The journal has no record of this transaction, but the orb's last release left
				// it empty, so the client's own request is echoed back for
				// TryRecoverEmptyOrbOnClient.
				outcome = EmptyReleasedOrbRecovery; prepared = retrievedRequest;
			}
			else if (EnsureOrbJournal() && _orbJournal!.TryGetBlockingRelease(retrievedOrb, out TamingOrbJournal.Entry? release) &&
				release != null && release.State == TamingOrbJournal.CompletedSuccess && CanUseStoredOutcome(release) &&
				OrbReleaseRequest.TryRead(new ZPackage(retrievedRequest), out OrbReleaseRequest? releaseRequest) &&
				releaseRequest != null && releaseRequest.TransactionId == retrievedTx && releaseRequest.OrbId == retrievedOrb &&
				OrbReleaseRequest.TryRead(new ZPackage(release.RequestData), out OrbReleaseRequest? storedRelease) &&
				storedRelease != null && releaseRequest.Payload == storedRelease.Payload &&
				releaseRequest.CreatureManagerState == storedRelease.CreatureManagerState)
			{
				// The client's release matches the orb's completed release by payload and manager
				// state, so success is reported with no prepared data.
				outcome = TamingOrbJournal.CompletedSuccess;
			}
			ZPackage response = new ZPackage();
			response.Write(retrievedWorld);
			response.Write(retrievedTx);
			response.Write(retrievedOrb);
			response.Write(outcome);
			response.Write(prepared);
			// The reply order (world, transaction, orb, outcome, prepared) must match the reads in
			// ReceiveOrbRecoveryOnClient.
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, OrbRecoveryClientRpc, response);
			if (outcome == "unknown") OrbServerReport.ObserveUnknownRecovery(retrievedTx, retrievedOrb);
		}
		catch (Exception ex) { FeedLikeGrandmaPlugin.Log.LogWarning("Orb recovery request rejected: " + ex.Message); }
	}

	/// <summary>
	/// Accepts only server replies for the current world and for a transaction this client asked
	/// about. Success or failure is applied to the item, and on success all tracking for the
	/// transaction is dropped. Any other outcome, or an item that will not resolve, is logged, and
	/// the request entry is kept.
	/// </summary>
	private static void ReceiveOrbRecoveryOnClient(long sender, ZPackage pkg)
	{
		if (!IsOrbMessageFromServer(sender)) return;
		try
		{
			long responseWorld = pkg.ReadLong(); string txId = pkg.ReadString(); string orbId = pkg.ReadString(); string state = pkg.ReadString(); string prepared = pkg.ReadString();
			if (responseWorld != OrbWorldUid() || !OrbRecoveryRequests.ContainsKey(txId)) return;
			if (state == EmptyReleasedOrbRecovery)
			{
				if (TryRecoverEmptyOrbOnClient(txId, orbId, prepared)) return;
				LogOrbFailure("empty_identity_recovery_unresolved", orbId, txId);
				// The return runs whether or not a local player exists to show the message.
				if (Player.m_localPlayer != null) FeedLocalization.Message(Player.m_localPlayer, "$flg_taming_orb_recovery_blocked"); return;
			}
			bool success = state == TamingOrbJournal.CompletedSuccess; bool completed = success || state == TamingOrbJournal.CompletedFailure;
			bool recovered = completed && ResolveOrbItem(txId, orbId, success, prepared);
			if (recovered) { ClientCaptureTransactions.Remove(txId); ClientReleaseTransactions.Remove(txId); OrbRecoveryRequests.Remove(txId); }
			else LogOrbFailure(completed ? "recovery_item_unresolved" : "recovery_outcome_unconfirmed", orbId, txId);
			if (Player.m_localPlayer != null) FeedLocalization.Message(Player.m_localPlayer, recovered ? "$flg_taming_orb_recovered" : "$flg_taming_orb_recovery_blocked");
		}
		catch (Exception ex) { FeedLikeGrandmaPlugin.Log.LogWarning("Orb recovery reply rejected: " + ex.Message); }
	}

	/// <summary>
	/// Final entries are returned unchanged. For a release, a saved spawned id such as "12345:67"
	/// becomes ZDOID(12345, 67), and a malformed id returns the entry unchanged. If a verified
	/// creature is found, the release is journaled as a success, any live transaction takes that
	/// result and its orb use is cancelled, and the entry is reloaded. A Reserved capture is
	/// journaled as a failure and its live transaction is completed and unlocked.
	/// </summary>
	private static TamingOrbJournal.Entry RecoverOrbRecord(TamingOrbJournal.Entry entry, string savedSpawnedId)
	{
		if (entry.State == TamingOrbJournal.CompletedSuccess || entry.State == TamingOrbJournal.CompletedFailure) return entry;
		if (entry.Kind == TamingOrbJournal.Release && OrbReleaseRequest.TryRead(new ZPackage(entry.RequestData), out OrbReleaseRequest? request) && request != null)
		{
			if (!string.IsNullOrEmpty(savedSpawnedId))
			{
				string[] parts = savedSpawnedId.Split(new char[] { ':' });
				if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) ||
					!uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint unique)) return entry;
				ZDOID spawned = new ZDOID(id, unique);
				if (IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(spawned), request)) RecoveredReleaseIds[entry.TransactionId] = spawned;
			}
			RefreshReleaseRecoveryIndex(entry.TransactionId);
			if (RecoveredReleaseIds.TryGetValue(entry.TransactionId, out ZDOID releaseId) && IsVerifiedReleasedCreature(ZDOMan.instance.GetZDO(releaseId), request))
			{
				ServerReleaseTransaction recovery = new ServerReleaseTransaction { Request = request };
				OrbReleaseResult success = OrbReleaseResult.SuccessResult(request, releaseId);
				if (PersistReleaseResult(recovery, success))
				{
					if (ServerReleaseTransactions.TryGetValue(entry.TransactionId, out ServerReleaseTransaction live))
					{ live.Result = success; OrbUses.Cancel(live.RequesterPeerId, entry.TransactionId); }
					if (_orbJournal!.TryGet(entry.TransactionId, out TamingOrbJournal.Entry? updated) && updated != null) entry = updated;
				}
			}
		}
		else if (entry.Kind == TamingOrbJournal.Capture)
		{
			if (entry.State == TamingOrbJournal.Reserved && OrbCaptureRequest.TryRead(new ZPackage(entry.RequestData), out OrbCaptureRequest? captureRequest) && captureRequest != null)
			{
				ServerCaptureTransaction recovery = new ServerCaptureTransaction { Request = captureRequest };
				if (!string.IsNullOrEmpty(entry.PreparedData) && OrbCapturePrepared.TryRead(new ZPackage(entry.PreparedData), out OrbCapturePrepared? prepared)) recovery.Prepared = prepared;
				OrbCaptureResult failure = new OrbCaptureResult { TransactionId = captureRequest.TransactionId, TargetId = captureRequest.TargetId, ExpectedPrefab = captureRequest.ExpectedPrefab };
				if (PersistCapture(recovery, TamingOrbJournal.CompletedFailure, failure))
				{
					if (ServerCaptureTransactions.TryGetValue(entry.TransactionId, out ServerCaptureTransaction live))
					{ live.Result = failure; live.Phase = OrbCaptureServerPhase.Completed; ReleaseCaptureLock(live); }
					if (_orbJournal!.TryGet(entry.TransactionId, out TamingOrbJournal.Entry? updated) && updated != null) entry = updated;
				}
			}
			else if (ServerCaptureTransactions.TryGetValue(entry.TransactionId, out ServerCaptureTransaction? live) && live.Phase == OrbCaptureServerPhase.Committing)
			{ live.Recovering = true; ForwardCaptureCommit(live); }
		}
		return entry;
	}

	/// <summary>
	/// A creature counts as this release only if its ready flag is 1, its stored transaction and
	/// orb match the request, its origin lies within 0.1 units of the spawn position (0.01
	/// squared), and its prefab hash equals that of the payload's prefab.
	/// </summary>
	private static bool IsVerifiedReleasedCreature(ZDO? zdo, OrbReleaseRequest request)
	{
		Vector3 releaseOrigin;
		if (zdo != null && zdo.GetInt(ReleaseReadyHash, 0) == 1 && zdo.GetString(ReleaseTransactionHash, string.Empty) == request.TransactionId &&
			zdo.GetString(ReleaseOrbHash, string.Empty) == request.OrbId && zdo.GetVec3(ReleaseOriginHash, out releaseOrigin) &&
			(releaseOrigin - request.SpawnPosition).sqrMagnitude < 0.01f && CapturedTamePayload.TryDeserialize(request.Payload, out CapturedTamePayload? payload, false) &&
			payload != null)
			return zdo.GetPrefab() == payload.Prefab.GetStableHashCode();
		return false;
	}

	/// <summary>
	/// Creatures without release marks can always be captured. Marked ones can be captured only
	/// when the journal confirms a successful release, so an unavailable journal blocks them.
	/// </summary>
	private static bool CanCaptureReleasedCreature(ZDO zdo)
	{
		string txId = zdo.GetString(ReleaseTransactionHash, string.Empty);
		if (string.IsNullOrEmpty(txId) || string.IsNullOrEmpty(zdo.GetString(ReleaseOrbHash, string.Empty))) return true;
		return EnsureOrbJournal() && _orbJournal!.TryGet(txId, out TamingOrbJournal.Entry? entry) && entry != null && entry.Kind == TamingOrbJournal.Release && entry.State == TamingOrbJournal.CompletedSuccess;
	}

	/// <summary>
	/// Reports a capture as unresolved when the journal is unavailable or the target is in
	/// DurableCaptureTargets. Otherwise, the string stored under CaptureTransactionHash is looked
	/// up as a journal id, and any capture entry other than CompletedFailure counts as unresolved.
	/// </summary>
	private static bool HasUnresolvedCaptureForTarget(ZDOID target)
	{
		if (!EnsureOrbJournal() || DurableCaptureTargets.ContainsKey(target)) return true;
		string captureTransactionId = ZDOMan.instance.GetZDO(target)?.GetString(CaptureTransactionHash, string.Empty) ?? string.Empty;
		return captureTransactionId.Length > 0 && _orbJournal!.TryGet(captureTransactionId, out TamingOrbJournal.Entry? entry) && entry != null && entry.Kind == TamingOrbJournal.Capture && entry.State != TamingOrbJournal.CompletedFailure;
	}

	/// <summary>
	/// Returns at once when the transaction's cached id still resolves to a ZDO. Otherwise it
	/// rebuilds the whole index from every ZDO carrying a release transaction string, at most once
	/// every 10 seconds. The rebuild clears earlier entries, and when two ZDOs share a transaction
	/// the last one enumerated wins.
	/// </summary>
	private static void RefreshReleaseRecoveryIndex(string txId)
	{
		if (RecoveredReleaseIds.TryGetValue(txId, out ZDOID cached) && ZDOMan.instance.GetZDO(cached) != null) return;
		if (Time.realtimeSinceStartup - _lastReleaseRecoveryScan < 10f) return;
		_lastReleaseRecoveryScan = Time.realtimeSinceStartup;
		RecoveredReleaseIds.Clear();
		foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, ReleaseTransactionHash))
		{
			ZDO? zdo = ZDOMan.instance.GetZDO(id);
			if (zdo != null) RecoveredReleaseIds[zdo.GetString(ReleaseTransactionHash, string.Empty)] = id;
		}
	}
}
