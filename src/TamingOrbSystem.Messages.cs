/*
 * Defines the messages exchanged while capturing and releasing orbs. Each message class writes its
 * fields into a ZPackage in Write and reads them back in TryRead in the same order, so any change
 * on one side must be mirrored on the other. A capture goes request, prepared payload from the
 * creature owner, then result. A release goes request, approval, then result, and client and
 * server transaction records hold these messages between steps. OrbServerReport turns a rejected
 * completed release, or a recovery with an unknown outcome, into a warning log, at most one per 30
 * seconds for each of the two kinds. Snapshot and pending-state classes compare local orb item
 * state for recovery.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FeedLikeGrandma {
internal static partial class TamingOrbSystem {
  /// <summary>
  /// Client-side record of one release: the request sent, the orb item it concerns, the decoded
  /// payload and the creature prefab to spawn. SpawnAttempted is kept apart from Spawned, so a
  /// spawn that was tried can be told from one never begun. Result stays null until a server result
  /// is stored. The two float timestamps are realtime seconds.
  /// </summary>
  private sealed class ClientReleaseTransaction {
    public OrbReleaseRequest Request { get; init; } = null!;
    public ItemDrop.ItemData Item { get; set; } = null!;
    public CapturedTamePayload Payload { get; init; } = null!;
    public GameObject CreaturePrefab { get; init; } = null!;
    public bool SpawnAttempted { get; set; }
    public GameObject Spawned { get; set; } = null!;
    public OrbReleaseResult? Result { get; set; }
    public float StartedRealtime { get; init; }
    public float LastSentRealtime { get; set; }
  }

  /// <summary>
  /// Server-side record that pairs a release request with the requesting peer id, its latest result
  /// and a tick-count timestamp.
  /// </summary>
  private sealed class ServerReleaseTransaction {
    public OrbReleaseRequest Request { get; init; } = null!;
    public long RequesterPeerId { get; set; }
    public OrbReleaseResult Result { get; set; } = null!;
    public long UpdatedAtTicks { get; set; }
  }

  // Request to the server-selected creature owner to capture one empty-orb item.
  // No creature payload is included; the current owner remains authoritative.
  private sealed class OrbCaptureRequest {
    public string TransactionId { get; init; } = string.Empty;
    public ZDOID RequesterId { get; init; }
    public ZDOID TargetId { get; init; }
    public string OrbId { get; init; } = string.Empty;
    public string ExpectedPrefab { get; init; } = string.Empty;

    /// <summary>
    /// TransactionId is left out of the comparison, so two requests that differ only in their
    /// transaction id match. The prefab name compares case-insensitively, while the orb id must
    /// match exactly.
    /// </summary>
    public bool Matches(OrbCaptureRequest other) =>
        RequesterId.Equals(other.RequesterId) && TargetId.Equals(other.TargetId) &&
        OrbId.Equals(other.OrbId, StringComparison.Ordinal) &&
        ExpectedPrefab.Equals(other.ExpectedPrefab, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Field order here is the wire format and must stay identical to the read order in TryRead.
    /// </summary>
    public ZPackage Write() {
      ZPackage pkg = new();
      pkg.Write(TransactionId);
      pkg.Write(RequesterId);
      pkg.Write(TargetId);
      pkg.Write(OrbId);
      pkg.Write(ExpectedPrefab);
      return pkg;
    }

    /// <summary>
    /// Any read past the end of the package, or any malformed field, throws inside the try and
    /// yields false with a null message. Bytes left after the last field are not checked.
    /// </summary>
    public static bool TryRead(ZPackage pkg, out OrbCaptureRequest message) {
      message = null!;
      try {
        message = new OrbCaptureRequest {
          TransactionId = pkg.ReadString(), RequesterId = pkg.ReadZDOID(),
          TargetId = pkg.ReadZDOID(), OrbId = pkg.ReadString(),
          ExpectedPrefab = pkg.ReadString()
        };
        return true;
      } catch (Exception) { return false; }
    }
  }

  // Capture payload returned by the current creature owner.
  private sealed class OrbCapturePrepared {
    public string TransactionId { get; init; } = string.Empty;
    public bool Success { get; set; }
    public bool RetryOwner { get; set; }
    public ZDOID TargetId { get; init; }
    public string ExpectedPrefab { get; init; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string CreatureManagerState { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool RecoverEmptyOrb { get; set; }

    /// <summary>
    /// Builds a failure reply that echoes the request's identity fields. Success and RetryOwner
    /// stay false, and Payload and CreatureManagerState stay empty, which is the only shape TryRead
    /// accepts alongside the trailing recovery flag.
    /// </summary>
    public static OrbCapturePrepared Failure(OrbCaptureRequest request, string message) =>
        new() {
          TransactionId = request.TransactionId, TargetId = request.TargetId,
          ExpectedPrefab = request.ExpectedPrefab, Message = message
        };

    public ZPackage Write() {
      ZPackage pkg = new();
      pkg.Write(TransactionId); pkg.Write(Success); pkg.Write(RetryOwner);
      pkg.Write(TargetId); pkg.Write(ExpectedPrefab); pkg.Write(Payload);
      pkg.Write(CreatureManagerState); pkg.Write(Message);
      // The recovery flag is written only when set, so a message without it ends after Message,
      // and TryRead treats the missing flag as false.
      if (RecoverEmptyOrb) pkg.Write(true);
      return pkg;
    }

    public static bool TryRead(ZPackage pkg, out OrbCapturePrepared message) {
      message = null!;
      try {
        message = new OrbCapturePrepared {
          TransactionId = pkg.ReadString(), Success = pkg.ReadBool(),
          RetryOwner = pkg.ReadBool(), TargetId = pkg.ReadZDOID(),
          ExpectedPrefab = pkg.ReadString(), Payload = pkg.ReadString(),
          CreatureManagerState = pkg.ReadString(), Message = pkg.ReadString()
        };
        // Anything after the eight fields must be exactly one byte equal to 1, and only on a plain
        // failure. Extra trailing bytes, a zero flag, Success, RetryOwner, or any non-empty
        // payload or creature manager state rejects the whole message. For example, a failure with
        // RecoverEmptyOrb set parses with the flag true, while the same flag on a successful reply
        // returns false.
        if (pkg.GetPos() < pkg.Size()) {
          message.RecoverEmptyOrb = pkg.ReadByte() == 1;
          if (pkg.GetPos() != pkg.Size() || !message.RecoverEmptyOrb ||
              message.Success || message.RetryOwner ||
              message.Payload.Length != 0 || message.CreatureManagerState.Length != 0) {
            message = null!;
            return false;
          }
        }
        return true;
      } catch (Exception) { return false; }
    }
  }

  // Bounded result returned to the requester after the inventory mutation attempt.
  private sealed class OrbCaptureResult {
    public string TransactionId { get; init; } = string.Empty;
    public bool Success { get; set; }
    public bool RetryOwner { get; set; }
    public ZDOID TargetId { get; init; }
    public string ExpectedPrefab { get; init; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Same layout as OrbCapturePrepared without the payload, state and recovery flag; the order
    /// must match TryRead below.
    /// </summary>
    public ZPackage Write() {
      ZPackage pkg = new();
      pkg.Write(TransactionId); pkg.Write(Success); pkg.Write(RetryOwner);
      pkg.Write(TargetId); pkg.Write(ExpectedPrefab); pkg.Write(Message);
      return pkg;
    }

    public static bool TryRead(ZPackage pkg, out OrbCaptureResult message) {
      message = null!;
      try {
        message = new OrbCaptureResult {
          TransactionId = pkg.ReadString(), Success = pkg.ReadBool(),
          RetryOwner = pkg.ReadBool(), TargetId = pkg.ReadZDOID(),
          ExpectedPrefab = pkg.ReadString(), Message = pkg.ReadString()
        };
        return true;
      } catch (Exception) { return false; }
    }
  }

  // Request sent from the release session owner to the server authority.
  // The requester ZDO is only an authentication key; the payload is immutable.
  private sealed class OrbReleaseRequest {
    public string TransactionId { get; init; } = string.Empty;
    public ZDOID RequesterId { get; init; }
    public string OrbId { get; init; } = string.Empty;
    public string Payload { get; init; } = string.Empty;
    public string CreatureManagerState { get; init; } = string.Empty;
    public Vector3 SpawnPosition { get; init; }
    public Quaternion SpawnRotation { get; init; }

    /// <summary>
    /// TransactionId is not compared, so a repeat of the same requester, orb, payload, state and
    /// spawn pose matches under any transaction id. Unity's == on Vector3 and Quaternion allows
    /// tiny float differences rather than demanding bitwise equality.
    /// </summary>
    public bool Matches(OrbReleaseRequest other) =>
        RequesterId.Equals(other.RequesterId) &&
        OrbId.Equals(other.OrbId, StringComparison.Ordinal) &&
        Payload.Equals(other.Payload, StringComparison.Ordinal) &&
        CreatureManagerState.Equals(other.CreatureManagerState, StringComparison.Ordinal) &&
        SpawnPosition == other.SpawnPosition && SpawnRotation == other.SpawnRotation;

    /// <summary>
    /// Journal entries' RequestData is parsed with TryRead, so that stored form depends on this
    /// write order as much as the wire message does.
    /// </summary>
    public ZPackage Write() {
      ZPackage pkg = new();
      pkg.Write(TransactionId);
      pkg.Write(RequesterId);
      pkg.Write(OrbId);
      pkg.Write(Payload);
      pkg.Write(CreatureManagerState);
      pkg.Write(SpawnPosition);
      pkg.Write(SpawnRotation);
      return pkg;
    }

    public static bool TryRead(ZPackage pkg, out OrbReleaseRequest message) {
      message = null!;
      try {
        message = new OrbReleaseRequest {
          TransactionId = pkg.ReadString(), RequesterId = pkg.ReadZDOID(),
          OrbId = pkg.ReadString(), Payload = pkg.ReadString(),
          CreatureManagerState = pkg.ReadString(), SpawnPosition = pkg.ReadVector3(),
          SpawnRotation = pkg.ReadQuaternion()
        };
        return true;
      } catch (Exception) { return false; }
    }
  }

  // Bounded server approval for the requester's current local copy of the orb.
  private sealed class OrbReleaseApproval {
    public string TransactionId { get; init; } = string.Empty;
    public string OrbId { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Success and failure both echo the transaction and orb ids, so the requester can match the
    /// reply to its local orb copy. Failure leaves Success false.
    /// </summary>
    public static OrbReleaseApproval SuccessResult(OrbReleaseRequest request) =>
        new() { TransactionId = request.TransactionId, OrbId = request.OrbId, Success = true };

    public static OrbReleaseApproval Failure(OrbReleaseRequest request, string message) =>
        new() { TransactionId = request.TransactionId, OrbId = request.OrbId, Message = message };

    public ZPackage Write() {
      ZPackage pkg = new();
      pkg.Write(TransactionId); pkg.Write(OrbId);
      pkg.Write(Success); pkg.Write(Message);
      return pkg;
    }

    public static bool TryRead(ZPackage pkg, out OrbReleaseApproval message) {
      message = null!;
      try {
        message = new OrbReleaseApproval {
          TransactionId = pkg.ReadString(), OrbId = pkg.ReadString(),
          Success = pkg.ReadBool(), Message = pkg.ReadString()
        };
        return true;
      } catch (Exception) { return false; }
    }
  }

  // Bounded server result of a release.
  private sealed class OrbReleaseResult {
    public string TransactionId { get; init; } = string.Empty;
    public string OrbId { get; init; } = string.Empty;
    public bool Success { get; init; }
    public ZDOID SpawnedId { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Returns true only when every check passes. The entry must be a successful completed release
    /// of this exact orb, and both ids must be 32-digit GUIDs in "N" form. The stored request and
    /// result must both parse and repeat the same transaction and orb ids, and the result must
    /// report success with a spawned id that is not none. Any failed check or parse exception gives
    /// false, so a damaged entry is not counted as completed.
    /// </summary>
    public static bool IsCompletedReleaseForEmptyOrb(
        TamingOrbJournal.Entry entry, string orbId) {
      if (entry.OrbId != orbId || entry.Kind != TamingOrbJournal.Release ||
          entry.State != TamingOrbJournal.CompletedSuccess || !Guid.TryParseExact(orbId, "N", out _) ||
          !Guid.TryParseExact(entry.TransactionId, "N", out _)) return false;
      try {
        if (!OrbReleaseRequest.TryRead(new ZPackage(entry.RequestData),
                out OrbReleaseRequest? request) || request == null ||
            request.TransactionId != entry.TransactionId || request.OrbId != orbId ||
            !TryRead(new ZPackage(entry.ResultData), out OrbReleaseResult? result) ||
            result == null || result.TransactionId != entry.TransactionId ||
            result.OrbId != orbId || !result.Success || result.SpawnedId.IsNone())
          return false;
        return true;
      } catch (Exception) { return false; }
    }

    /// <summary>
    /// Success carries the spawned creature's ZDOID; Failure leaves SpawnedId unset and Success
    /// false.
    /// </summary>
    public static OrbReleaseResult SuccessResult(OrbReleaseRequest request, ZDOID spawnedId) =>
        new() {
          TransactionId = request.TransactionId, OrbId = request.OrbId,
          Success = true, SpawnedId = spawnedId
        };

    public static OrbReleaseResult Failure(OrbReleaseRequest request, string message) =>
        new() {
          TransactionId = request.TransactionId, OrbId = request.OrbId, Message = message
        };

    /// <summary>
    /// This layout is also what TryReadResult and IsCompletedReleaseForEmptyOrb expect in a journal
    /// entry's ResultData.
    /// </summary>
    public ZPackage Write() {
      ZPackage pkg = new();
      pkg.Write(TransactionId); pkg.Write(OrbId);
      pkg.Write(Success); pkg.Write(SpawnedId); pkg.Write(Message);
      return pkg;
    }

    public static bool TryRead(ZPackage pkg, out OrbReleaseResult message) {
      message = null!;
      try {
        message = new OrbReleaseResult {
          TransactionId = pkg.ReadString(), OrbId = pkg.ReadString(),
          Success = pkg.ReadBool(), SpawnedId = pkg.ReadZDOID(), Message = pkg.ReadString()
        };
        return true;
      } catch (Exception) { return false; }
    }
  }

  // Supportability evidence is deliberately non-raw and rate-limited. Its ZDO
  // reads use bounded transaction caches/indexes and never scan the normal world.
  private static class OrbServerReport {
    /// <summary>
    /// Minimum realtime seconds between two reports of the same kind; each of the two timestamps
    /// below is gated separately. DetailLimit caps the candidates printed in full per report.
    /// </summary>
    internal const float IntervalSeconds = 30f;
    internal const int DetailLimit = 8;
    /// <summary>
    /// Encoded text longer than this, 25,165,824 characters, is refused by ReadPackage before any
    /// parsing.
    /// </summary>
    private const int MaximumEncodedChars = 24 * 1024 * 1024;
    private static bool _enabled;
    /// <summary>
    /// Negative infinity makes the first check pass: now minus negative infinity is positive
    /// infinity, never under the interval.
    /// </summary>
    private static float _lastReport = float.NegativeInfinity;
    private static float _lastRecoveryReport = float.NegativeInfinity;

    /// <summary>
    /// Only a real change of the flag resets the timers, so reapplying the same setting does not
    /// open a new report window.
    /// </summary>
    internal static void SetEnabled(bool enabled) {
      if (_enabled == enabled) return;
      _enabled = enabled;
      Reset();
    }

    /// <summary>
    /// Runs after enabling or disabling, so the next report of each kind goes out at once.
    /// </summary>
    internal static void Reset() {
      _lastReport = float.NegativeInfinity;
      _lastRecoveryReport = float.NegativeInfinity;
    }

    // Bounded server-side evidence for a release whose outcome is unknown.
    // No raw captured payload or creature identity is included.
    internal static void ObserveUnknownRecovery(string transactionId, string orbId) {
      // The whole report is wrapped so that no failure in diagnostics reaches the caller. It runs
      // only on the server while enabled.
      try {
        if (!_enabled || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        float now = Time.realtimeSinceStartup;
        // With a report logged at t=100, calls before t=130 return here; the first call at t=130
        // or later is logged and starts a new window.
        if (now - _lastRecoveryReport < IntervalSeconds) return;
        _lastRecoveryReport = now;
        StringBuilder report = new(MaxOrbServerTransactions);
        report.AppendLine(
            $"[OrbJournalDiagnostics v1] world={OrbWorldUid()} " +
            $"orb={GuidText(orbId)} request={GuidText(transactionId)} " +
            "outcome=unknown");
        AppendJournalStatus(report, transactionId, orbId);
        Warn(report.ToString());
      } catch (Exception) {
      }
    }

    private static void AppendJournalStatus(
        StringBuilder report, string transactionId, string orbId) {
      // Paths and storage status pass through SafeLabel, so overlong or control-character text
      // prints as a fixed word instead.
      report.AppendLine(
          $"journalPath={SafeLabel(_orbJournalPath ?? string.Empty)} " +
          $"legacyJournalPath={SafeLabel(_orbLegacyJournalPath ?? string.Empty)} " +
          $"storage={SafeLabel(_orbJournalStorageStatus)}");
      report.AppendLine(
          $"journalHealthy={_orbJournal?.IsHealthy.ToString() ?? "unavailable"}");
      // With no journal open there is nothing to look up, so the report records that and stops.
      if (_orbJournal == null) {
        report.AppendLine(
            "requestedRecord=unavailable blockingRelease=unavailable; " +
            "journal was not opened successfully");
        return;
      }
      // Looks up the record for this transaction and, separately, any release currently blocking
      // the orb. The orb-match flag is false whenever the record was not found.
      bool found = _orbJournal.TryGet(transactionId, out TamingOrbJournal.Entry? requested);
      bool blocking = _orbJournal.TryGetBlockingRelease(orbId, out TamingOrbJournal.Entry? blocker);
      report.AppendLine(
          $"requestedRecordFound={found} " +
          $"requestedRecordOrbMatches={found && requested?.OrbId == orbId} " +
          $"requestedRecordState={SafeLabel(requested?.State ?? string.Empty)} " +
          $"blockingReleaseFound={blocking} " +
          $"blockingReleaseState={SafeLabel(blocker?.State ?? string.Empty)}; " +
          "missing_record_is_not_proof_that_no_creature_was_created");
    }

    internal static void Observe(
        OrbReleaseRequest request, TamingOrbJournal.Entry receipt,
        bool storedOutcomeUsable) {
      try {
        // Only successful completed release receipts are reported. All other receipts return
        // before the rate-limit timestamp is touched, so they do not use up the window.
        if (!_enabled || ZNet.instance == null || !ZNet.instance.IsServer() ||
            receipt.Kind != TamingOrbJournal.Release || receipt.State != TamingOrbJournal.CompletedSuccess) return;
        float now = Time.realtimeSinceStartup;
        if (now - _lastReport < IntervalSeconds) return;
        _lastReport = now;
        // World uid is written as 0 when no world is loaded.
        long worldUid = ZNet.instance.GetWorld() != null ? ZNet.instance.GetWorldUID() : 0L;
        StringBuilder report = new(2048);
        report.AppendLine(
            $"[OrbServerDiagnostics v1] utc={DateTime.UtcNow:O} flg=1.3.2 " +
            $"world={worldUid} orb={GuidText(request.OrbId)} request={GuidText(request.TransactionId)}");
        report.AppendLine(
            $"reason=observed_completed_release_rejection storedOutcomeUsable={storedOutcomeUsable} " +
            $"receipt={GuidText(receipt.TransactionId)} " +
            $"sessionFinal={SessionFinalOrbTransactions.Contains(receipt.TransactionId)} " +
            $"journalHealthy={_orbJournal?.IsHealthy.ToString() ?? "unavailable"}");
        AppendJournalStatus(report, request.TransactionId, request.OrbId);
        report.AppendLine(
            "scope=current_server_resident_ZDOs_with_release_transaction_key; " +
            "no_zone_load_or_state_changes; globalIntervalSeconds=" +
            IntervalSeconds.ToString(CultureInfo.InvariantCulture) +
            "; markerDetailLimit=" + DetailLimit.ToString(CultureInfo.InvariantCulture));
        // Receipt data is parsed strictly: a package that is empty, too long, malformed or has
        // trailing bytes counts as unreadable.
        bool requestReadable = TryReadRequest(receipt.RequestData, out OrbReleaseRequest? stored);
        bool resultReadable = TryReadResult(receipt.ResultData, out OrbReleaseResult? result);
        report.AppendLine(
            $"receiptRequestReadable={requestReadable} receiptResultReadable={resultReadable} " +
            $"requestPayloadChars={request.Payload.Length} " +
            $"requestModifiersChars={request.CreatureManagerState.Length}");
        // Without a readable stored request there is no transaction id, orb id or spawn origin to
        // compare against. The report therefore ends here with the scan marked incomplete.
        if (!requestReadable || stored == null) {
          report.AppendLine(
              "scanComplete=False reason=unreadable_receipt_request; " +
              "no inference about creature existence");
          Warn(report.ToString());
          return;
        }
        // The prefab hash comes from the stored payload header. When that header is unreadable,
        // expectedPrefab stays 0 and every marker comparison fails.
        bool prefabReadable = TryReadPrefabHeader(stored.Payload, out int expectedPrefab);
        report.AppendLine(
            $"receiptOrbMatches={stored.OrbId == request.OrbId} " +
            $"receiptTransactionMatches={stored.TransactionId == receipt.TransactionId} " +
            $"payloadMatches={stored.Payload == request.Payload} " +
            $"modifiersMatch={stored.CreatureManagerState == request.CreatureManagerState} " +
            $"payloadHeaderReadable={prefabReadable} expectedPrefabHash={expectedPrefab} " +
            $"origin={VectorText(stored.SpawnPosition)}");
        report.AppendLine(
            "markerFieldsMatch_only_compares_marker_fields_and_prefab_header; " +
            "full_payload_validation_not_repeated; storedOutcomeUsable_is_the_observed_FLG_result; " +
            "matching_markers_do_not_establish_life_or_health");
        // The recovery cache is only read here; a hit adds its recorded creature id as a
        // candidate.
        bool cacheHit = RecoveredReleaseIds.TryGetValue(
            receipt.TransactionId, out ZDOID recovered);
        report.AppendLine(
            $"recoveryCacheHit={cacheHit} recoveryCacheAgeSeconds=" +
            $"{Number(now - _lastReleaseRecoveryScan)}; cache_not_refreshed_by_diagnostic");
        if (cacheHit) AppendCandidate(
            report, "recovery_cache", recovered, stored, prefabReadable,
            expectedPrefab);
        // The spawned id from the stored result is listed as another candidate, whether or not the
        // result reports success.
        if (resultReadable && result != null) {
          report.AppendLine(
              $"receiptResultSuccess={result.Success} receiptResultIdentityMatches=" +
              $"{result.TransactionId == receipt.TransactionId && result.OrbId == request.OrbId}; " +
              "oldSpawnedId_is_hint_only_after_restart");
          AppendCandidate(
              report, "old_spawned_id_hint", result.SpawnedId, stored,
              prefabReadable, expectedPrefab);
        }
        // Candidates come only from ZDOs indexed as holding a string under the release transaction
        // key, not from a world scan.
        List<ZDOID> ids = ZDOExtraData.GetAllZDOIDsWithHash(
            ZDOExtraData.Type.String, ReleaseTransactionHash);
        int matches = 0;
        int ignored = 0;
        int printed = 0;
        int fieldMatches = 0;
        foreach (ZDOID id in ids) {
          ZDO? zdo = ZDOMan.instance.GetZDO(id);
          // An indexed id whose ZDO is not resident is counted as missing and skipped.
          if (zdo == null) {
            ignored++;
            continue;
          }
          string foundTransaction = zdo.GetString(ReleaseTransactionHash, string.Empty);
          string foundOrb = zdo.GetString(ReleaseOrbHash, string.Empty);
          // A ZDO is a candidate when either its release transaction or its release orb equals the
          // stored one; it is skipped only when both differ.
          if (foundTransaction != stored.TransactionId &&
              foundOrb != stored.OrbId) continue;
          matches++;
          // The first eight candidates get full detail lines. Later ones are only tested with
          // MarkerFieldsMatch, so the match count stays complete. With 11 candidates, 8 are
          // printed and detailsOmitted reports 3.
          if (printed < DetailLimit) {
            if (AppendCandidate(
                report, "fresh_marker", id, stored, prefabReadable, expectedPrefab))
              fieldMatches++;
            printed++;
          } else if (MarkerFieldsMatch(
              zdo, stored, prefabReadable, expectedPrefab)) {
            fieldMatches++;
          }
        }
        report.AppendLine(
            $"scanComplete=True indexedIds={ids.Count} missingZdos={ignored} " +
            $"matchingCandidates={matches} markerFieldMatches={fieldMatches} detailsOmitted=" +
            $"{Math.Max(0, matches - DetailLimit)}");
        report.AppendLine(
            "interpretation=not_found_is_not_proof_of_death_or_capture; " +
            "scene_absence_is_not_ZDO_absence; multiple_matching_candidates_require_review; " +
            "no_raw_payloads_or_creature_names_logged");
        Warn(report.ToString());
      } catch (Exception ex) {
        try { Warn("[OrbServerDiagnostics v1] failed orb=" +
            GuidText(request.OrbId) + " exception=" +
            ex.GetType().Name + " scanComplete=False; ordinary_rejection_unchanged");
        } catch (Exception) {
        }
      }
    }

    /// <summary>
    /// Transaction id, orb id, a ready flag equal to 1, the prefab hash and the stored origin must
    /// all agree. An origin counts as equal when its squared distance from the requested spawn
    /// position is below 0.01, that is, within 0.1 units.
    /// </summary>
    private static bool MarkerFieldsMatch(
        ZDO zdo, OrbReleaseRequest original, bool prefabReadable, int expectedPrefab) {
      if (!prefabReadable || zdo.GetString(ReleaseTransactionHash, string.Empty) != original.TransactionId ||
          zdo.GetString(ReleaseOrbHash, string.Empty) != original.OrbId ||
          zdo.GetInt(ReleaseReadyHash, 0) != 1 || zdo.GetPrefab() != expectedPrefab ||
          !zdo.GetVec3(ReleaseOriginHash, out Vector3 origin)) return false;
      return (origin - original.SpawnPosition).sqrMagnitude < 0.01f;
    }

    private static bool AppendCandidate(
        StringBuilder report, string source, ZDOID id, OrbReleaseRequest original,
        bool prefabReadable, int expectedPrefab) {
      // A candidate id without a resident ZDO gets a single line and counts as not matching.
      ZDO? zdo = ZDOMan.instance.GetZDO(id);
      if (zdo == null) {
        report.AppendLine($"candidate source={source} id={id} residentZdo=False");
        return false;
      }
      string foundTransaction, foundOrb, captureTransaction;
      bool hadTransaction = zdo.GetString(ReleaseTransactionHash, out foundTransaction);
      bool hadOrb = zdo.GetString(ReleaseOrbHash, out foundOrb);
      bool hadReady = zdo.GetInt(ReleaseReadyHash, out int ready);
      bool hadOrigin = zdo.GetVec3(ReleaseOriginHash, out Vector3 origin);
      bool originMatches = hadOrigin &&
          (origin - original.SpawnPosition).sqrMagnitude < 0.01f;
      GameObject? instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
      bool fieldsMatch = MarkerFieldsMatch(zdo, original, prefabReadable, expectedPrefab);
      captureTransaction = zdo.GetString(CaptureTransactionHash, string.Empty);
      // The capture record is looked up only when the journal is open and the ZDO carries a
      // capture transaction id; otherwise the label is "unavailable".
      string captureState = _orbJournal != null &&
          !string.IsNullOrEmpty(captureTransaction) &&
          _orbJournal.TryGet(captureTransaction, out TamingOrbJournal.Entry? capture) &&
          capture != null ? capture.Kind + "/" + capture.State : "unavailable";
      report.AppendLine(
          $"candidate source={source} id={id} residentZdo=True " +
          $"sceneLookupAvailable={ZNetScene.instance != null} " +
          $"sceneInstance={instance != null} characterComponent=" +
          $"{instance != null && instance.GetComponent<Character>() != null} " +
          $"owner={zdo.GetOwner()} position={VectorText(zdo.GetPosition())} " +
          $"prefabHash={zdo.GetPrefab()} markerFieldsMatch={fieldsMatch}");
      report.AppendLine(
          $"  releaseTx={GuidText(foundTransaction)} txMatches=" +
          $"{hadTransaction && foundTransaction == original.TransactionId} " +
          $"releaseOrb={GuidText(foundOrb)} orbMatches={hadOrb && foundOrb == original.OrbId} " +
          "ready=" + (hadReady ? ready.ToString(CultureInfo.InvariantCulture) : "unset") + " " +
          $"prefabMatches={prefabReadable && zdo.GetPrefab() == expectedPrefab} " +
          $"origin={(hadOrigin ? VectorText(origin) : "unset")} originMatches={originMatches} " +
          "captureTx=" + GuidText(captureTransaction) + " captureReceipt=" + SafeLabel(captureState));
      // Level, tamed, health and max health are read with presence checks, so absent values print
      // as "unset" instead of defaults.
      report.AppendLine(
          "  zdoLevel=" + (zdo.GetInt(ZDOVars.s_level, out int level) ? level.ToString(CultureInfo.InvariantCulture) : "unset") +
          " zdoTamed=" + (zdo.GetBool(ZDOVars.s_tamed, out bool tamed) ? tamed.ToString() : "unset") +
          " zdoHealth=" + (zdo.GetFloat(ZDOVars.s_health, out float health) ? Number(health) : "unset") +
          " zdoMaxHealth=" + (zdo.GetFloat(ZDOVars.s_maxHealth, out float maxHealth) ? Number(maxHealth) : "unset") +
          "; replicated_values_may_lag_owner");
      // The return value feeds the markerFieldMatches count in Observe.
      return fieldsMatch;
    }

    /// <summary>
    /// Empty or overlong text throws, and each caller turns the exception into false.
    /// </summary>
    private static ZPackage ReadPackage(string text) {
      if (string.IsNullOrEmpty(text) || text.Length > MaximumEncodedChars) throw new FormatException();
      return new ZPackage(text);
    }

    private static bool TryReadRequest(string text, out OrbReleaseRequest request) {
      request = null!;
      try {
        ZPackage package = ReadPackage(text);
        // The package must be consumed exactly. Leftover bytes after a valid request make it
        // unreadable, which OrbReleaseRequest.TryRead alone does not check.
        if (!OrbReleaseRequest.TryRead(package, out OrbReleaseRequest parsed) ||
            package.GetPos() != package.Size()) return false;
        request = parsed;
        return true;
      } catch (Exception) { return false; }
    }

    private static bool TryReadResult(string text, out OrbReleaseResult result) {
      result = null!;
      try {
        ZPackage package = ReadPackage(text);
        if (!OrbReleaseResult.TryRead(package, out OrbReleaseResult parsed) ||
            package.GetPos() != package.Size()) return false;
        result = parsed;
        return true;
      } catch (Exception) { return false; }
    }

    /// <summary>
    /// Reads only the payload header: an int revision, accepted only as 3 or 4, then a non-blank
    /// prefab name. That name's stable hash is compared with ZDO prefab hashes. Any other revision,
    /// a blank name or a read error gives false with hash 0.
    /// </summary>
    private static bool TryReadPrefabHeader(string text, out int hash) {
      hash = 0;
      try {
        ZPackage package = ReadPackage(text);
        int revision = package.ReadInt();
        if (revision != LegacyPayloadVersion && revision != PayloadVersion) return false;
        string prefab = package.ReadString();
        if (string.IsNullOrWhiteSpace(prefab)) return false;
        hash = prefab.GetStableHashCode();
        return true;
      } catch (Exception) { return false; }
    }

    /// <summary>
    /// Logging failures are swallowed, so a report can never throw from here.
    /// </summary>
    private static void Warn(string text) {
      try { FeedLikeGrandmaPlugin.Log.LogWarning(text); } catch (Exception) { }
    }

    /// <summary>
    /// Only a 32-digit "N" GUID is echoed. Empty text prints "absent" and anything else "invalid",
    /// so arbitrary strings never enter the log.
    /// </summary>
    internal static string GuidText(string text) {
      if (string.IsNullOrEmpty(text)) return "absent";
      return Guid.TryParseExact(text, "N", out _) ? text : "invalid";
    }

    /// <summary>
    /// "R" with the invariant culture prints a float that parses back to the same value and always
    /// uses a dot as the decimal separator.
    /// </summary>
    private static string Number(float value) =>
        value.ToString("R", CultureInfo.InvariantCulture);

    private static string VectorText(Vector3 value) =>
        "(" + Number(value.x) + "," + Number(value.y) + "," + Number(value.z) + ")";

    /// <summary>
    /// Text over 256 characters, or with any control character such as a newline that would split a
    /// report line, becomes "invalid"; empty text becomes "unavailable".
    /// </summary>
    private static string SafeLabel(string text) {
      if (string.IsNullOrEmpty(text)) return "unavailable";
      if (text.Length > 256) return "invalid";
      foreach (char value in text) if (char.IsControl(value)) return "invalid";
      return text;
    }
  }

  // Local-only recovery snapshot of an orb item.
  private sealed class OrbItemSnapshot {
    /// <summary>
    /// The Had flags record whether each value was present, since an absent value and an empty one
    /// both store an empty string here.
    /// </summary>
    public string Payload { get; init; } = string.Empty;
    public bool HadPayload { get; init; }
    public string CreatureManagerState { get; init; } = string.Empty;
    public bool HadCreatureManagerState { get; init; }
    public int Variant { get; init; }
    public int Stack { get; init; }

    /// <summary>
    /// Equal only when the presence flags, both strings, variant and stack all agree; a null other
    /// never matches.
    /// </summary>
    public bool Matches(OrbItemSnapshot? other) =>
        other != null && HadPayload == other.HadPayload &&
        Payload.Equals(other.Payload, StringComparison.Ordinal) &&
        HadCreatureManagerState == other.HadCreatureManagerState &&
        CreatureManagerState.Equals(other.CreatureManagerState, StringComparison.Ordinal) &&
        Variant == other.Variant && Stack == other.Stack;
  }

  // Local-session coordinator state for a pending orb item, with byte caps
  // on its encoded fields.
  private sealed partial class OrbPendingItemState {
    private const int FormatVersion = 1;
    /// <summary>
    /// Length caps of 1 MiB for snapshot fields, 8 MiB for request fields and 32 MiB for the whole
    /// encoded state.
    /// </summary>
    private const int MaxSnapshotFieldLength = 1024 * 1024;
    private const int MaxRequestFieldLength = 8 * 1024 * 1024;
    private const int MaxEncodedLength = 32 * 1024 * 1024;

    public long WorldUid { get; set; }
    public OrbPendingAction Action { get; set; }
    public OrbPendingPhase Phase { get; set; }

    /// <summary>
    /// Identity ignores Phase, so the same pending item compares equal at every step. World,
    /// action, transaction id and orb id must all match, the ids exactly.
    /// </summary>
    public bool MatchesIdentity(OrbPendingItemState? other) =>
        other != null && WorldUid == other.WorldUid && Action == other.Action &&
        TransactionId.Equals(other.TransactionId, StringComparison.Ordinal) &&
        OrbId.Equals(other.OrbId, StringComparison.Ordinal);
  }
}
}
