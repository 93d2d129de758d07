/*
 * Packs and unpacks the records behind Taming Orb creature release and capture, and writes
 * throttled diagnostic warnings on the server. Release results go into ZPackages field by field. A
 * journal entry counts as a finished release only when both its stored request and its stored
 * result decode and agree. OrbServerReport runs only when enabled and on the server, at most once
 * per 30-second window for each report kind. It reads the journal and the resident ZDOs and
 * changes nothing. OrbPendingItemState stores an in-flight capture or release as version-prefixed
 * binary in Base64, and reloads it only if the record passes the same checks used before saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        private sealed partial class OrbReleaseApproval
        {
            public string TransactionId { get; init; } = string.Empty;
            public string OrbId { get; init; } = string.Empty;
            public string Message { get; init; } = string.Empty;
        }

        /// <summary>
        /// The server's answer to one release request. It echoes the transaction and orb ids so a
        /// reader can pair it with its request. Success with a non-none SpawnedId marks a completed
        /// spawn, while a failure carries only a Message.
        /// </summary>
        private sealed class OrbReleaseResult
        {
            public string TransactionId { get; init; } = string.Empty;
            public string OrbId { get; init; } = string.Empty;
            public bool Success { get; init; }
            /// <summary>
            /// Keeps its default value when the result comes from Failure, so IsNone() tells a
            /// failure apart from a real spawn.
            /// </summary>
            public ZDOID SpawnedId { get; init; }
            public string Message { get; init; } = string.Empty;

            /// <summary>
            /// Returns true only for a journal entry that is a "CompletedSuccess" release of this
            /// orb whose stored request and result both decode and repeat the entry's ids, with a
            /// successful result and a real spawned id. Any mismatch or any exception while
            /// decoding gives false, never an error.
            /// </summary>
            public static bool IsCompletedReleaseForEmptyOrb(TamingOrbJournal.Entry entry, string orbId)
            {
                // The "N" format is 32 hex digits with no hyphens, so a hyphenated or braced GUID
                // text fails here before any decoding starts.
                if (entry.OrbId != orbId || entry.Kind != "release" || entry.State != "CompletedSuccess" ||
                    !Guid.TryParseExact(orbId, "N", out _) || !Guid.TryParseExact(entry.TransactionId, "N", out _))
                    return false;

                try
                {
                    // Unlike the report's TryReadRequest and TryReadResult, these reads do not
                    // check for bytes left over after each record.
                    var package = new ZPackage(entry.RequestData);
                    return OrbReleaseRequest.TryRead(package, out var request) &&
                        request != null &&
                        request.TransactionId == entry.TransactionId &&
                        request.OrbId == orbId &&
                        TryRead(new ZPackage(entry.ResultData), out var message) &&
                        message != null &&
                        message.TransactionId == entry.TransactionId &&
                        message.OrbId == orbId &&
                        message.Success &&
                        !message.SpawnedId.IsNone();
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// Copies both ids from the request, so the result always pairs with it. Message stays
            /// empty.
            /// </summary>
            public static OrbReleaseResult SuccessResult(OrbReleaseRequest request, ZDOID spawnedId)
            {
                return new OrbReleaseResult
                {
                    TransactionId = request.TransactionId,
                    OrbId = request.OrbId,
                    Success = true,
                    SpawnedId = spawnedId
                };
            }

            /// <summary>
            /// Leaves Success false and SpawnedId at its default, which is what
            /// IsCompletedReleaseForEmptyOrb and the report read as a failed spawn.
            /// </summary>
            public static OrbReleaseResult Failure(OrbReleaseRequest request, string message)
            {
                return new OrbReleaseResult
                {
                    TransactionId = request.TransactionId,
                    OrbId = request.OrbId,
                    Message = message
                };
            }

            /// <summary>
            /// Field order here must match TryRead exactly: transaction, orb, success flag, spawned
            /// id, message.
            /// </summary>
            public ZPackage Write()
            {
                var package = new ZPackage();
                package.Write(TransactionId);
                package.Write(OrbId);
                package.Write(Success);
                package.Write(SpawnedId);
                package.Write(Message);
                return package;
            }

            /// <summary>
            /// Reads the fields in Write order. A truncated or malformed package throws inside the
            /// try, which leaves message null and returns false. Leftover bytes are not detected
            /// here, so callers that need an exact record compare the package position with its
            /// size afterwards.
            /// </summary>
            public static bool TryRead(ZPackage package, out OrbReleaseResult? message)
            {
                message = null;
                try
                {
                    message = new OrbReleaseResult
                    {
                        TransactionId = package.ReadString(),
                        OrbId = package.ReadString(),
                        Success = package.ReadBool(),
                        SpawnedId = package.ReadZDOID(),
                        Message = package.ReadString()
                    };
                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Server-side diagnostic writer. It has two independent throttle timers, one for
        /// unknown-outcome recoveries and one for rejected completed releases, so a burst of either
        /// kind produces at most one warning per kind every 30 seconds.
        /// </summary>
        private static class OrbServerReport
        {
            internal const float IntervalSeconds = 30f;
            internal const int DetailLimit = 8;
            /// <summary>
            /// 24 MiB, or 25,165,824 characters. ReadPackage rejects longer text before trying to
            /// decode it.
            /// </summary>
            private const int MaximumEncodedChars = 24 * 1024 * 1024;
            /// <summary>
            /// Starting at negative infinity makes now minus last report positive infinity, so the
            /// first report after startup or Reset always passes the interval check.
            /// </summary>
            private static float _lastReport = float.NegativeInfinity;
            private static float _lastRecoveryReport = float.NegativeInfinity;
            private static bool _enabled;

            /// <summary>
            /// Only an actual change resets the timers. Repeated calls with the same value leave
            /// the current throttle window in place.
            /// </summary>
            internal static void SetEnabled(bool enabled)
            {
                if (_enabled == enabled)
                    return;
                _enabled = enabled;
                Reset();
            }

            internal static void Reset()
            {
                _lastReport = float.NegativeInfinity;
                _lastRecoveryReport = float.NegativeInfinity;
            }

            /// <summary>
            /// Logs one warning when a release outcome cannot be determined, adding the journal
            /// state for that transaction and orb. Every exception is swallowed, so the diagnostic
            /// cannot change what the caller does next.
            /// </summary>
            internal static void ObserveUnknownRecovery(string transactionId, string orbId)
            {
                try
                {
                    if (!_enabled || ZNet.instance == null || !ZNet.instance.IsServer())
                        return;

                    float now = Time.realtimeSinceStartup;
                    // Example: with the last recovery report at 100 s, a call at 120 s (difference
                    // 20) is dropped, and a call at 130.5 s logs and becomes the new reference.
                    if (now - _lastRecoveryReport < IntervalSeconds)
                        return;
                    // The timestamp is stored before the report is built, so a failure later in
                    // this block still uses up the window instead of retrying on every call.
                    _lastRecoveryReport = now;

                    var diagnostic = new System.Text.StringBuilder(MaxOrbServerTransactions);
                    diagnostic.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[OrbJournalDiagnostics v1] world={0} orb={1} request={2} outcome=unknown",
                        OrbWorldUid(), GuidText(orbId), GuidText(transactionId)));
                    AppendJournalStatus(diagnostic, transactionId, orbId);
                    Warn(diagnostic.ToString());
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Appends the journal paths, storage status and health, then the requested
            /// transaction's record and any release blocking this orb. Labels pass through
            /// SafeLabel, so an empty value shows as "unavailable" and an overlong or
            /// control-character value shows as "invalid".
            /// </summary>
            private static void AppendJournalStatus(
                System.Text.StringBuilder report, string transactionId, string orbId)
            {
                report.AppendLine(
                    "journalPath=" + SafeLabel(_orbJournalPath ?? string.Empty) +
                    " legacyJournalPath=" + SafeLabel(_orbLegacyJournalPath ?? string.Empty) +
                    " storage=" + SafeLabel(_orbJournalStorageStatus));
                report.AppendLine("journalHealthy=" +
                    (_orbJournal?.IsHealthy.ToString() ?? "unavailable"));
                // Without an open journal, both lookups are skipped and reported as unavailable
                // rather than as not found.
                if (_orbJournal == null)
                {
                    report.AppendLine("requestedRecord=unavailable blockingRelease=unavailable; " +
                        "journal was not opened successfully");
                    return;
                }
                bool requestedFound = _orbJournal.TryGet(
                    transactionId, out TamingOrbJournal.Entry requested);
                bool blockingFound = _orbJournal.TryGetBlockingRelease(
                    orbId, out TamingOrbJournal.Entry blocking);
                // Because of short-circuiting, requestedRecordOrbMatches is False whenever the
                // record is missing. States of missing entries go through ?. and print as
                // "unavailable".
                report.AppendLine(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "requestedRecordFound={0} requestedRecordOrbMatches={1} requestedRecordState={2} " +
                    "blockingReleaseFound={3} blockingReleaseState={4}; missing_record_is_not_proof_that_no_creature_was_created",
                    requestedFound,
                    requestedFound && requested.OrbId == orbId,
                    SafeLabel(requested?.State ?? string.Empty),
                    blockingFound,
                    SafeLabel(blocking?.State ?? string.Empty)));
            }

            /// <summary>
            /// Writes one detailed warning when a release request meets a "CompletedSuccess"
            /// release receipt. It compares the receipt's stored request and result with the
            /// incoming request, then lists resident ZDOs carrying release markers. It returns
            /// without output unless reporting is enabled, this is the server, and the receipt is a
            /// successful release.
            /// </summary>
            internal static void Observe(
                OrbReleaseRequest request,
                TamingOrbJournal.Entry receipt,
                bool storedOutcomeUsable)
            {
                try
                {
                    if (!_enabled || ZNet.instance == null || !ZNet.instance.IsServer() ||
                        receipt.Kind != "release" || receipt.State != "CompletedSuccess")
                        return;

                    float now = Time.realtimeSinceStartup;
                    // Uses its own timer, separate from ObserveUnknownRecovery, so one report kind
                    // never suppresses the other.
                    if (now - _lastReport < IntervalSeconds)
                        return;
                    _lastReport = now;

                    CultureInfo invariant = CultureInfo.InvariantCulture;
                    // Logs world 0 when no world is loaded instead of asking for the id.
                    long worldUid = ZNet.instance.GetWorld() != null
                        ? ZNet.instance.GetWorldUID() : 0L;
                    var report = new System.Text.StringBuilder(2048);
                    report.AppendLine(string.Format(invariant,
                        "[OrbServerDiagnostics v1] utc={0:O} flg={1} " +
                        "world={2} orb={3} request={4}", DateTime.UtcNow,
                        "1.2.3", worldUid,
                        GuidText(request.OrbId), GuidText(request.TransactionId)));
                    report.AppendLine(string.Format(invariant,
                        "reason=observed_completed_release_rejection storedOutcomeUsable={0} " +
                        "receipt={1} sessionFinal={2} journalHealthy={3}", storedOutcomeUsable,
                        GuidText(receipt.TransactionId),
                        SessionFinalOrbTransactions.Contains(receipt.TransactionId),
                        _orbJournal?.IsHealthy.ToString() ?? "unavailable"));
                    AppendJournalStatus(report, request.TransactionId, request.OrbId);
                    report.AppendLine("scope=current_server_resident_ZDOs_with_release_transaction_key; " +
                        "no_zone_load_or_state_changes; globalIntervalSeconds=" +
                        IntervalSeconds.ToString("F0", invariant) +
                        "; markerDetailLimit=" + DetailLimit.ToString(invariant));

                    // Both stored halves are decoded strictly. A record with trailing bytes counts
                    // as unreadable.
                    bool requestReadable = TryReadRequest(receipt.RequestData, out OrbReleaseRequest? receiptRequest);
                    bool resultReadable = TryReadResult(receipt.ResultData, out OrbReleaseResult? receiptResult);
                    // The character counts come from the incoming request, not from the receipt's
                    // copy.
                    report.AppendLine(string.Format(invariant,
                        "receiptRequestReadable={0} receiptResultReadable={1} " +
                        "requestPayloadChars={2} requestModifiersChars={3}",
                        requestReadable, resultReadable,
                        request.Payload.Length, request.CreatureManagerState.Length));
                    // Without the receipt's own request there are no ids, prefab or origin to
                    // compare markers with, so the report ends here and is marked incomplete.
                    if (!requestReadable || receiptRequest == null)
                    {
                        report.AppendLine("scanComplete=False reason=unreadable_receipt_request; " +
                            "no inference about creature existence");
                        Warn(report.ToString());
                        return;
                    }
                    // When the header is unreadable, expectedPrefab stays 0 and prefabReadable is
                    // false, so MarkerFieldsMatch is false for every candidate that follows.
                    bool prefabReadable = TryReadPrefabHeader(
                        receiptRequest.Payload, out int expectedPrefab);
                    report.AppendLine(string.Format(invariant,
                        "receiptOrbMatches={0} receiptTransactionMatches={1} " +
                        "payloadMatches={2} modifiersMatch={3} payloadHeaderReadable={4} " +
                        "expectedPrefabHash={5} origin={6}",
                        receiptRequest.OrbId == request.OrbId,
                        receiptRequest.TransactionId == receipt.TransactionId,
                        receiptRequest.Payload == request.Payload,
                        receiptRequest.CreatureManagerState == request.CreatureManagerState,
                        prefabReadable, expectedPrefab,
                        VectorText(receiptRequest.SpawnPosition)));
                    report.AppendLine("markerFieldsMatch_only_compares_marker_fields_and_prefab_header; " +
                        "full_payload_validation_not_repeated; " +
                        "storedOutcomeUsable_is_the_observed_FLG_result; " +
                        "matching_markers_do_not_establish_life_or_health");

                    // Only reads the recovery cache. The age shown is the time since the last
                    // recovery scan, which this method does not update.
                    bool hasRecoveryId = RecoveredReleaseIds.TryGetValue(
                        receipt.TransactionId, out ZDOID recoveredId);
                    report.AppendLine(string.Format(invariant,
                        "recoveryCacheHit={0} recoveryCacheAgeSeconds={1}; " +
                        "cache_not_refreshed_by_diagnostic",
                        hasRecoveryId,
                        Number(now - _lastReleaseRecoveryScan)));
                    if (hasRecoveryId)
                        AppendCandidate(report, "recovery_cache", recoveredId,
                            receiptRequest, prefabReadable, expectedPrefab);

                    // The old spawned id is examined whenever the result decodes, whether or not
                    // it reports success, because it is only a hint to check against the live ZDO.
                    if (resultReadable && receiptResult != null)
                    {
                        report.AppendLine(string.Format(invariant,
                            "receiptResultSuccess={0} receiptResultIdentityMatches=",
                            receiptResult.Success) +
                            string.Format(invariant, "{0}; oldSpawnedId_is_hint_only_after_restart",
                            receiptResult.TransactionId == receipt.TransactionId &&
                            receiptResult.OrbId == request.OrbId));
                        AppendCandidate(report, "old_spawned_id_hint", receiptResult.SpawnedId,
                            receiptRequest, prefabReadable, expectedPrefab);
                    }

                    // Every ZDO id indexed under the release-transaction string key. Entries may
                    // point to ZDOs that are no longer resident.
                    List<ZDOID> marked = ZDOExtraData.GetAllZDOIDsWithHash(
                        ZDOExtraData.Type.String, ReleaseTransactionHash);
                    int matching = 0;
                    int logged = 0;
                    int missing = 0;
                    foreach (ZDOID id in marked)
                    {
                        ZDO? zdo = ZDOMan.instance.GetZDO(id);
                        // An indexed id whose ZDO is not resident is counted as missing and never
                        // examined.
                        if (zdo == null)
                        {
                            missing++;
                            continue;
                        }
                        // A marker is kept as a candidate when either its release transaction or
                        // its release orb equals the receipt's. Only one of the two has to match.
                        if (zdo.GetString(ReleaseTransactionHash, string.Empty) != receiptRequest.TransactionId &&
                            zdo.GetString(ReleaseOrbHash, string.Empty) != receiptRequest.OrbId) continue;
                        matching++;
                        // Example: with 11 candidates, the first 8 get full detail lines, the
                        // other 3 are only checked by MarkerFieldsMatch, and detailsOmitted
                        // reports 3. The logged count includes field matches from both groups.
                        if (matching <= DetailLimit)
                        {
                            if (AppendCandidate(report, "fresh_marker", id, receiptRequest,
                                prefabReadable, expectedPrefab))
                                logged++;
                        }
                        else if (MarkerFieldsMatch(
                            zdo, receiptRequest, prefabReadable, expectedPrefab))
                            logged++;
                    }
                    report.AppendLine(string.Format(invariant,
                        "scanComplete=True indexedIds={0} missingZdos={1} matchingCandidates={2} " +
                        "markerFieldMatches={3} detailsOmitted={4}", marked.Count,
                        missing, matching, logged, Math.Max(0, matching - DetailLimit)));
                    report.AppendLine("interpretation=not_found_is_not_proof_of_death_or_capture; " +
                        "scene_absence_is_not_ZDO_absence; multiple_matching_candidates_require_review; " +
                        "no_raw_payloads_or_creature_names_logged");
                    Warn(report.ToString());
                }
                catch (Exception exception)
                {
                    try
                    {
                        Warn("[OrbServerDiagnostics v1] failed orb=" + GuidText(request.OrbId) +
                            " exception=" + exception.GetType().Name +
                            " scanComplete=False; ordinary_rejection_unchanged");
                    }
                    catch (Exception) { }
                }
            }

            /// <summary>
            /// True only when the prefab header was readable, both marker strings equal the
            /// original ids, the ready flag is 1, the prefab hash matches, and the stored origin
            /// lies within 0.1 units of the spawn position. Example: an offset of (0.05, 0.05, 0)
            /// has squared length 0.005 and passes, while an offset of 0.1 on one axis gives
            /// exactly 0.01 and fails.
            /// </summary>
            private static bool MarkerFieldsMatch(
                ZDO zdo, OrbReleaseRequest original, bool prefabReadable, int expectedPrefab)
            {
                return prefabReadable &&
                    zdo.GetString(ReleaseTransactionHash, string.Empty) == original.TransactionId &&
                    zdo.GetString(ReleaseOrbHash, string.Empty) == original.OrbId &&
                    zdo.GetInt(ReleaseReadyHash, 0) == 1 &&
                    zdo.GetPrefab() == expectedPrefab &&
                    zdo.GetVec3(ReleaseOriginHash, out Vector3 origin) &&
                    (origin - original.SpawnPosition).sqrMagnitude < 0.01f;
            }

            /// <summary>
            /// Appends up to three lines for one candidate ZDO and returns its MarkerFieldsMatch
            /// result. A non-resident id gets a single line and returns false.
            /// </summary>
            private static bool AppendCandidate(System.Text.StringBuilder report, string source,
                ZDOID id, OrbReleaseRequest original, bool prefabReadable, int expectedPrefab)
            {
                ZDO? zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                {
                    report.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "candidate source={0} id={1} residentZdo=False", source, id));
                    return false;
                }

                // These getters report whether each key exists, so the detail line can show
                // "unset" for a missing marker separately from a mismatched one.
                bool transactionFound = zdo.GetString(ReleaseTransactionHash, out string transaction);
                bool orbFound = zdo.GetString(ReleaseOrbHash, out string orb);
                bool readyFound = zdo.GetInt(ReleaseReadyHash, out int ready);
                bool originFound = zdo.GetVec3(ReleaseOriginHash, out Vector3 origin);
                bool originMatches = originFound &&
                    (origin - original.SpawnPosition).sqrMagnitude < 0.01f;
                // Scene lookup runs only when ZNetScene exists. A resident ZDO can still have no
                // scene instance, which the report lists separately.
                GameObject? sceneInstance = ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(id) : null;
                bool candidateMatches = MarkerFieldsMatch(
                    zdo, original, prefabReadable, expectedPrefab);
                // Follows the capture transaction stored on the ZDO into the journal and prints
                // "kind/state", or "unavailable" when there is no id, no journal or no entry.
                string captureId = zdo.GetString(CaptureTransactionHash, string.Empty);
                string captureState = _orbJournal != null && !string.IsNullOrEmpty(captureId) &&
                    _orbJournal.TryGet(captureId, out TamingOrbJournal.Entry? captureEntry) &&
                    captureEntry != null ? captureEntry.Kind + "/" + captureEntry.State : "unavailable";

                report.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "candidate source={0} id={1} residentZdo=True sceneLookupAvailable={2} " +
                    "sceneInstance={3} characterComponent={4} owner={5} position={6} " +
                    "prefabHash={7} markerFieldsMatch={8}", source, id,
                    ZNetScene.instance != null, sceneInstance != null,
                    sceneInstance != null && sceneInstance.GetComponent<Character>() != null,
                    zdo.GetOwner(), VectorText(zdo.GetPosition()), zdo.GetPrefab(),
                    candidateMatches));
                // Ids print through GuidText, so only well-formed "N" GUIDs appear verbatim.
                // Anything else prints as "absent" or "invalid".
                report.AppendLine("  releaseTx=" + GuidText(transaction) +
                    " txMatches=" + (transactionFound && transaction == original.TransactionId) +
                    " releaseOrb=" + GuidText(orb) +
                    " orbMatches=" + (orbFound && orb == original.OrbId) +
                    " ready=" + (readyFound ? ready.ToString(CultureInfo.InvariantCulture) : "unset") +
                    " prefabMatches=" + (prefabReadable && zdo.GetPrefab() == expectedPrefab) +
                    " origin=" + (originFound ? VectorText(origin) : "unset") +
                    " originMatches=" + originMatches +
                    " captureTx=" + GuidText(captureId) +
                    " captureReceipt=" + SafeLabel(captureState));
                int level = 0;
                bool tamed = false;
                float health = 0f, maxHealth = 0f;
                // Each replicated value prints only when the ZDO holds that key, otherwise
                // "unset", so a missing value is never shown as zero.
                report.AppendLine("  zdoLevel=" + (zdo.GetInt(ZDOVars.s_level, out level)
                    ? level.ToString(CultureInfo.InvariantCulture) : "unset") +
                    " zdoTamed=" + (zdo.GetBool(ZDOVars.s_tamed, out tamed) ? tamed.ToString() : "unset") +
                    " zdoHealth=" + (zdo.GetFloat(ZDOVars.s_health, out health) ? Number(health) : "unset") +
                    " zdoMaxHealth=" + (zdo.GetFloat(ZDOVars.s_maxHealth, out maxHealth) ? Number(maxHealth) : "unset") +
                    "; replicated_values_may_lag_owner");
                return candidateMatches;
            }

            /// <summary>
            /// Empty text, or text over MaximumEncodedChars, throws FormatException, which the Try
            /// readers below catch and turn into a failed read.
            /// </summary>
            private static ZPackage ReadPackage(string text)
            {
                if (string.IsNullOrEmpty(text) || text.Length > MaximumEncodedChars)
                    throw new FormatException();
                return new ZPackage(text);
            }

            /// <summary>
            /// Strict decode: the request must parse and use up the whole package. Leftover bytes
            /// make it unreadable.
            /// </summary>
            private static bool TryReadRequest(string text, out OrbReleaseRequest? request)
            {
                request = null;
                try
                {
                    ZPackage package = ReadPackage(text);
                    if (!OrbReleaseRequest.TryRead(package, out OrbReleaseRequest? candidate) ||
                        package.GetPos() != package.Size())
                        return false;
                    request = candidate;
                    return true;
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// Same strict rule as TryReadRequest: the result must parse and end exactly at the
            /// package size.
            /// </summary>
            private static bool TryReadResult(string text, out OrbReleaseResult? result)
            {
                result = null;
                try
                {
                    ZPackage package = ReadPackage(text);
                    if (!OrbReleaseResult.TryRead(package, out OrbReleaseResult? candidate) ||
                        package.GetPos() != package.Size())
                        return false;
                    result = candidate;
                    return true;
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// Reads the start of a captured payload: an int version, which must be 3 or 4 as
            /// written by CapturedTamePayload.Serialize, then the prefab name. It returns the
            /// name's stable hash for comparison with the ZDO prefab hash. A blank name or a short
            /// payload fails with hash 0.
            /// </summary>
            private static bool TryReadPrefabHeader(string payload, out int hash)
            {
                hash = 0;
                try
                {
                    var package = ReadPackage(payload);
                    int version = package.ReadInt();
                    if (version != 3 && version != 4)
                        return false;
                    string prefab = package.ReadString();
                    if (string.IsNullOrWhiteSpace(prefab))
                        return false;
                    hash = prefab.GetStableHashCode();
                    return true;
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// Swallows logging failures, so a broken logger cannot turn a diagnostic into an error
            /// for the caller.
            /// </summary>
            private static void Warn(string text)
            {
                try
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning(text);
                }
                catch (Exception) { }
            }
            /// <summary>
            /// Returns "absent" for null or empty text, "invalid" for anything that is not a
            /// 32-hex-digit "N" GUID, and otherwise the text unchanged. For example, a hyphenated
            /// GUID prints as "invalid".
            /// </summary>
            internal static string GuidText(string? text)
            {
                if (string.IsNullOrEmpty(text))
                    return "absent";
                return Guid.TryParseExact(text, "N", out _) ? text : "invalid";
            }

            /// <summary>
            /// Round-trip "R" format with the invariant culture, so the decimal separator is always
            /// '.' and the printed value parses back to the same float.
            /// </summary>
            private static string Number(float value)
            {
                return value.ToString("R", CultureInfo.InvariantCulture);
            }

            private static string VectorText(Vector3 value)
            {
                return "(" + Number(value.x) + "," + Number(value.y) + "," + Number(value.z) + ")";
            }

            /// <summary>
            /// Returns "unavailable" for empty text, and "invalid" for text longer than 256
            /// characters or containing any control character such as a newline, which keeps each
            /// label on its report line.
            /// </summary>
            private static string SafeLabel(string text)
            {
                if (string.IsNullOrEmpty(text))
                    return "unavailable";
                if (text.Length > 256)
                    return "invalid";
                foreach (char ch in text)
                    if (char.IsControl(ch))
                        return "invalid";
                return text;
            }
        }

        /// <summary>
        /// The orb item's state before a pending change. Matches needs every field equal, using
        /// ordinal string comparison, and is false for null.
        /// </summary>
        private sealed class OrbItemSnapshot
        {
            public bool HadPayload { get; init; }
            public string Payload { get; init; } = string.Empty;
            public bool HadCreatureManagerState { get; init; }
            public string CreatureManagerState { get; init; } = string.Empty;
            public int Variant { get; init; }
            public int Stack { get; init; }

            public bool Matches(OrbItemSnapshot? other)
            {
                return other != null && HadPayload == other.HadPayload &&
                    Payload.Equals(other.Payload, StringComparison.Ordinal) &&
                    HadCreatureManagerState == other.HadCreatureManagerState &&
                    CreatureManagerState.Equals(other.CreatureManagerState, StringComparison.Ordinal) &&
                    Variant == other.Variant &&
                    Stack == other.Stack;
            }
        }

        /// <summary>
        /// A stored record of one in-flight capture or release. It is written as length-prefixed
        /// binary in a fixed field order and then Base64-encoded. Loading applies the same IsValid
        /// check as saving, so a record that can be saved can also be loaded.
        /// </summary>
        private sealed class OrbPendingItemState
        {
            private const int FormatVersion = 1;
            /// <summary>
            /// Limits in characters: each snapshot string up to 1,048,576, request and prepared
            /// data up to 8,388,608 each, and the whole Base64 text up to 33,554,432.
            /// </summary>
            private const int MaxSnapshotFieldLength = 1024 * 1024;
            private const int MaxRequestFieldLength = 8 * 1024 * 1024;
            private const int MaxEncodedLength = 32 * 1024 * 1024;

            public string TransactionId { get; set; } = string.Empty;
            public string OrbId { get; set; } = string.Empty;
            public long WorldUid { get; set; }
            public OrbPendingAction Action { get; set; }
            public OrbPendingPhase Phase { get; set; }
            public string SpawnedId { get; set; } = string.Empty;
            public string RequestData { get; set; } = string.Empty;
            public string PreparedData { get; set; } = string.Empty;
            public OrbItemSnapshot Previous { get; set; } = new();

            /// <summary>
            /// Compares world, action, transaction and orb only. Phase, data and snapshot are
            /// ignored, so the same operation still matches after moving to a later phase.
            /// </summary>
            public bool MatchesIdentity(OrbPendingItemState? other)
            {
                return other != null && WorldUid == other.WorldUid && Action == other.Action &&
                    TransactionId.Equals(other.TransactionId, StringComparison.Ordinal) &&
                    OrbId.Equals(other.OrbId, StringComparison.Ordinal);
            }

            /// <summary>
            /// Refuses invalid state before writing anything. Field order here must stay the same
            /// as in TryDeserialize, and BinaryWriter writes each string as a length-prefixed UTF-8
            /// string.
            /// </summary>
            public bool TrySerialize(out string text)
            {
                text = string.Empty;
                if (!IsValid())
                    return false;
                using var stream = new System.IO.MemoryStream();
                // leaveOpen lets disposing the writer flush its output without closing the stream,
                // which ToArray still needs below.
                using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    writer.Write(FormatVersion);
                    writer.Write(TransactionId);
                    writer.Write(OrbId);
                    writer.Write(WorldUid);
                    writer.Write((byte)Action);
                    writer.Write((byte)Phase);
                    writer.Write(SpawnedId);
                    writer.Write(RequestData);
                    writer.Write(PreparedData);
                    writer.Write(Previous.HadPayload);
                    writer.Write(Previous.Payload);
                    writer.Write(Previous.HadCreatureManagerState);
                    writer.Write(Previous.CreatureManagerState);
                    writer.Write(Previous.Variant);
                    writer.Write(Previous.Stack);
                }
                // Base64 adds a third to the size, so a record can pass IsValid and still fail
                // here when the encoded text exceeds MaxEncodedLength.
                text = Convert.ToBase64String(stream.ToArray());
                if (text.Length > MaxEncodedLength)
                {
                    text = string.Empty;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Checks the text length before decoding. Ids are limited to 32 characters while
            /// reading, enum bytes are cast unchecked, and IsValid then rejects unknown actions and
            /// invalid action/phase pairs.
            /// </summary>
            public static bool TryDeserialize(string? text, out OrbPendingItemState? state)
            {
                state = null;
                if (string.IsNullOrEmpty(text) || text.Length > MaxEncodedLength)
                    return false;
                try
                {
                    using var stream = new System.IO.MemoryStream(Convert.FromBase64String(text), writable: false);
                    using var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8);
                    if (reader.ReadInt32() != FormatVersion)
                        return false;
                    var parsed = new OrbPendingItemState
                    {
                        TransactionId = ReadBoundedString(reader, 32),
                        OrbId = ReadBoundedString(reader, 32),
                        WorldUid = reader.ReadInt64(),
                        Action = (OrbPendingAction)reader.ReadByte(),
                        Phase = (OrbPendingPhase)reader.ReadByte(),
                        SpawnedId = ReadBoundedString(reader, 32),
                        RequestData = ReadBoundedString(reader, MaxRequestFieldLength),
                        PreparedData = ReadBoundedString(reader, MaxRequestFieldLength),
                        Previous = new OrbItemSnapshot
                        {
                            HadPayload = reader.ReadBoolean(),
                            Payload = ReadBoundedString(reader, MaxSnapshotFieldLength),
                            HadCreatureManagerState = reader.ReadBoolean(),
                            CreatureManagerState = ReadBoundedString(reader, MaxSnapshotFieldLength),
                            Variant = reader.ReadInt32(),
                            Stack = reader.ReadInt32()
                        }
                    };
                    // Trailing bytes after the last field reject the record, as does any
                    // combination that IsValid would refuse to save.
                    if (stream.Position != stream.Length || !parsed.IsValid())
                        return false;
                    state = parsed;
                    return true;
                }
                catch (Exception ex) when (ex is FormatException or System.IO.IOException or
                    System.IO.InvalidDataException or ArgumentException)
                {
                    return false;
                }
            }

            /// <summary>
            /// Both ids must be "N" GUIDs, the world id nonzero, the stack positive and the variant
            /// non-negative. Strings must be non-null and within their limits, and a snapshot
            /// string must be empty whenever its "Had" flag is false.
            /// </summary>
            private bool IsValid()
            {
                if (!Guid.TryParseExact(TransactionId, "N", out _) ||
                    !Guid.TryParseExact(OrbId, "N", out _) || WorldUid == 0 ||
                    Previous == null || Previous.Stack <= 0 || Previous.Variant < 0 ||
                    Previous.Payload == null || Previous.Payload.Length > MaxSnapshotFieldLength ||
                    Previous.CreatureManagerState == null || Previous.CreatureManagerState.Length > MaxSnapshotFieldLength ||
                    !Previous.HadPayload && Previous.Payload.Length != 0 ||
                    !Previous.HadCreatureManagerState && Previous.CreatureManagerState.Length != 0 ||
                    RequestData == null || RequestData.Length > MaxRequestFieldLength ||
                    PreparedData == null || PreparedData.Length > MaxRequestFieldLength ||
                    SpawnedId == null)
                    return false;

                // Capture is only valid in the two world-observation phases and Release only in
                // Preparing or Spawning. Any other action value is invalid.
                bool operationStateValid = Action switch
                {
                    OrbPendingAction.Capture =>
                        Phase == OrbPendingPhase.WorldObservationPending ||
                        Phase == OrbPendingPhase.WorldObservationRejected,
                    OrbPendingAction.Release =>
                        Phase == OrbPendingPhase.Preparing || Phase == OrbPendingPhase.Spawning,
                    _ => false
                };
                // Capture never carries a spawned id and Release never carries prepared data. A
                // spawned id is allowed only in the Spawning phase and must parse as an owner:uuid
                // pair.
                return operationStateValid &&
                    !(Action == OrbPendingAction.Capture && SpawnedId.Length != 0) &&
                    !(Action == OrbPendingAction.Release && PreparedData.Length != 0) &&
                    (SpawnedId.Length == 0 ||
                        (Phase == OrbPendingPhase.Spawning && IsValidSpawnedId(SpawnedId)));
            }

            /// <summary>
            /// Accepts "owner:uuid" with exactly one colon, not at the start, at most 32 characters
            /// in all. The owner parses as a signed long and the uuid as an unsigned int with no
            /// sign allowed, and the two may not both be zero. Examples: "123:45" passes, "0:0"
            /// fails, "123:-4" fails.
            /// </summary>
            private static bool IsValidSpawnedId(string value)
            {
                int separator = value.IndexOf(':');
                return separator > 0 && separator == value.LastIndexOf(':') &&
                    value.Length <= 32 &&
                    long.TryParse(value.Substring(0, separator), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long owner) &&
                    uint.TryParse(value.Substring(separator + 1), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out uint uuid) &&
                    (owner != 0 || uuid != 0);
            }

            /// <summary>
            /// The whole string is read before its length is checked. A value that is too long
            /// throws InvalidDataException, which TryDeserialize's filter turns into false.
            /// </summary>
            private static string ReadBoundedString(System.IO.BinaryReader reader, int maxLength)
            {
                string value = reader.ReadString();
                if (value.Length > maxLength)
                    throw new System.IO.InvalidDataException("Orb pending-state field is too long.");
                return value;
            }
        }

        private sealed partial class CapturedTamePayload
        {
            public int Level { get; init; }
            public float Health { get; init; }
            public float MaxHealth { get; init; }
            public bool HasSaddle { get; init; }
            /// <summary>
            /// Empty inventory text gives an empty array. Text that is not valid Base64 throws
            /// FormatException to the caller.
            /// </summary>
            public byte[] DecodeInventory()
            {
                return string.IsNullOrEmpty(Inventory)
                    ? Array.Empty<byte>()
                    : Convert.FromBase64String(Inventory);
            }
            public long LastFedAgeTicks { get; init; }
            public long SpawnAgeTicks { get; init; }
            public float StarProgress { get; init; }
            public float GrowthElapsed { get; init; }
            public int CllcEffect { get; init; }
            public bool OdinHorseHasArmor { get; init; }
            public float SaddleStamina { get; init; }

            /// <summary>
            /// Writes version 3 or 4 only, and version 4 also requires a valid cuisine state, which
            /// goes last. Null strings are written as empty. The version followed by the prefab
            /// name is the header that TryReadPrefabHeader reads back.
            /// </summary>
            public string Serialize()
            {
                if (SerializationVersion != 3 && SerializationVersion != 4)
                    throw new InvalidOperationException("Unsupported Taming Orb payload version.");
                if (SerializationVersion == 4 &&
                    !FeedCuisineCompatibility.IsValidState(CuisineState))
                    throw new InvalidOperationException("Invalid ValheimCuisine state in Taming Orb payload.");
                var package = new ZPackage();
                package.Write(SerializationVersion);
                package.Write(Prefab ?? string.Empty);
                package.Write(Name ?? string.Empty);
                package.Write(Level);
                package.Write(Health);
                package.Write(MaxHealth);
                package.Write(HasSaddle);
                package.Write(Inventory ?? string.Empty);
                package.Write(LastFedAgeTicks);
                package.Write(SpawnAgeTicks);
                package.Write(StarProgress);
                package.Write(GrowthElapsed);
                package.Write(CllcEffect);
                package.Write(SaddleStamina);
                package.Write(CllcInfusion ?? string.Empty);
                package.Write(CllcExtraEffect ?? string.Empty);
                package.Write(OdinHorseHasArmor);
                if (SerializationVersion == 4)
                    package.Write(CuisineState);
                // The package bytes are Base64-encoded, the same text form that ReadPackage and
                // TryReadPrefabHeader decode.
                return Convert.ToBase64String(package.GetArray());
            }
        }
    }
}
