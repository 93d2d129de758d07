/*
 * Turns item custom data into a flat map of diagnostic facts, keyed by dotted prefixes, and also
 * parses a raw recovery reply packet the same way. It reports on four entries: the orb id, the
 * payload, the creature manager state and the pending record. Each nested record is base64-decoded
 * into a BoundedReader, which reads length-prefixed UTF-8 strings and little-endian primitives.
 * Every parse runs inside Inspect, which turns size, version and format failures into ".status"
 * and ".reason" facts under that record's prefix. A failure in one nested record therefore leaves
 * the facts already written, and those of sibling records, in place. Pending records fan out into
 * request, prepared and previous-payload parses, and prepared records in turn parse their payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FeedLikeGrandma
{
	namespace OrbDiagnostics {

	internal static class OrbDataReader {
		private static readonly System.Globalization.CultureInfo Invariant =
			System.Globalization.CultureInfo.InvariantCulture;
		/// <summary>
		/// Caps base64 text length, decoded byte counts and each string's byte length; 4 * 1024 *
		/// 1024 is 4194304 bytes.
		/// </summary>
		internal const int MaxDecodedBytes = 4 * 1024 * 1024;
		/// <summary>
		/// Character limits passed to BoundedReader.String: SnapshotLimit for the pending record's
		/// previous payload and creature manager copies, RequestLimit for its request and prepared
		/// strings.
		/// </summary>
		private const int SnapshotLimit = 1 * 1024 * 1024;
		private const int RequestLimit = 8 * 1024 * 1024;
		private const string PayloadKey = "flg.tame.payload";
		private const string CmKey = "flg.tame.creaturemanager";
		private const string OrbKey = "flg.tame.orbId";
		private const string PendingKey = "flg.tame.pending";
		internal static Dictionary<string, string> Read(
			Dictionary<string, string> customData) {
			Dictionary<string, string> facts =
				new Dictionary<string, string>(StringComparer.Ordinal);
			// Each key gets a ".present" fact; only present keys get a character count and hash,
			// so raw values never enter the facts.
			string[] keys = new[] { OrbKey, PayloadKey, CmKey, PendingKey };
			for (int i = 0; i < keys.Length; i++) {
				bool present = customData.TryGetValue(
					keys[i], out string raw);
				facts["keys." + keys[i] + ".present"] = Bool(present);
				if (present) {
					Summarize(facts, "keys." + keys[i], raw);
				}
			}
			bool orbPresent = customData.TryGetValue(OrbKey, out string orb);
			facts["orbId.value"] = orbPresent ? Display(orb) : "<absent>";
			// Format "N" accepts only 32 hex digits with no hyphens or braces.
			facts["orbId.validGuidN"] = Bool(orbPresent &&
				Guid.TryParseExact(orb, "N", out _));
			facts["inspection.decodedByteLimit"] =
				MaxDecodedBytes.ToString(Invariant);
			if (customData.TryGetValue(PayloadKey, out string payload)) {
				ReadPayload(payload, facts, "payload");
			} else {
				facts["payload.status"] = "absent";
			}
			if (customData.TryGetValue(PendingKey, out string pending)) {
				ReadPending(pending, customData, facts);
			} else {
				facts["pending.status"] = "absent";
			}
			return facts;
		}
		/// <summary>
		/// Parses a raw byte packet (no base64) laid out as an int64 world uid followed by four
		/// strings: transaction, orb, state and prepared. If the packet is truncated, the facts
		/// already written remain and Inspect sets "recovery.status" to malformed; "parsed" is
		/// written only after every field has been read.
		/// </summary>
		internal static Dictionary<string, string> ReadRecoveryReply(
			byte[] bytes) {
			Dictionary<string, string> facts =
				new Dictionary<string, string>(StringComparer.Ordinal);
			Inspect(facts, "recovery", delegate {
				using (BoundedReader packet = OpenBytes(bytes)) {
					facts["recovery.worldUid"] =
						packet.Reader.ReadInt64().ToString(Invariant);
					string transaction = packet.String();
					string orb = packet.String();
					string state = packet.String();
					string prepared = packet.String();
					facts["recovery.transactionId"] = Display(transaction);
					facts["recovery.orbId"] = Display(orb);
					facts["recovery.state"] = Display(state);
					// Exact, case-sensitive matches only; any other state string yields false but
					// does not fail the parse.
					facts["recovery.knownState"] = Bool(
						state == "unknown" || state == "Reserved" ||
						state == "Committing" ||
						state == "CompletedSuccess" ||
						state == "CompletedFailure");
					facts["recovery.trailingBytes"] =
						packet.Remaining.ToString(Invariant);
					Summarize(facts, "recovery.prepared", prepared);
					// An empty prepared string is not decoded. Passing null as current makes
					// ReadPrepared skip its comparisons against the item's current values.
					if (prepared.Length == 0) {
						facts["recovery.prepared.status"] = "empty";
					} else {
						ReadPrepared(prepared, facts, "recovery.prepared",
							null, transaction);
					}
					facts["recovery.status"] = "parsed";
				}
			});
			return facts;
		}
		/// <summary>
		/// Layout: int32 version (3 or 4), prefab, name, int32 level, float health and max health,
		/// bool saddle, inventory string, two int64 tick ages, two floats, int32, float, two
		/// strings and a bool. Version 4 adds a cuisine string and must end exactly there. Version
		/// 3 may carry trailing bytes, which are only counted.
		/// </summary>
		private static void ReadPayload(
			string text, Dictionary<string, string> facts, string prefix) {
			Inspect(facts, prefix, delegate {
				using (BoundedReader data = OpenBase64(text)) {
					int version = data.Reader.ReadInt32();
					facts[prefix + ".version"] = version.ToString(Invariant);
					if (version != 3 && version != 4) {
						throw new UnsupportedException(
							"Only payload formats 3 and 4 are inspected.");
					}
					string prefab = data.String();
					facts[prefix + ".prefab"] = Display(prefab);
					facts[prefix + ".name"] = Display(data.String());
					facts[prefix + ".level"] =
						data.Reader.ReadInt32().ToString(Invariant);
					facts[prefix + ".health"] =
						Number(data.Reader.ReadSingle());
					facts[prefix + ".maxHealth"] =
						Number(data.Reader.ReadSingle());
					facts[prefix + ".hasSaddle"] =
						Bool(data.Reader.ReadBoolean());
					string inventory = data.String();
					Summarize(facts, prefix + ".inventory", inventory);
					// A nested Inspect, so bad inventory base64 marks only ".inventory" and
					// reading continues with the fields that follow it.
					Inspect(facts, prefix + ".inventory", delegate {
						if (inventory.Length == 0) {
							facts[prefix + ".inventory.status"] = "empty";
						} else {
							byte[] bytes = Decode(inventory);
							facts[prefix + ".inventory.decodedBytes"] =
								bytes.Length.ToString(Invariant);
							facts[prefix + ".inventory.status"] =
								"base64_only_not_inventory_validated";
						}
					});
					facts[prefix + ".lastFedAgeTicks"] =
						data.Reader.ReadInt64().ToString(Invariant);
					facts[prefix + ".spawnAgeTicks"] =
						data.Reader.ReadInt64().ToString(Invariant);
					facts[prefix + ".starProgress"] =
						Number(data.Reader.ReadSingle());
					facts[prefix + ".growthElapsed"] =
						Number(data.Reader.ReadSingle());
					facts[prefix + ".cllcEffect"] =
						data.Reader.ReadInt32().ToString(Invariant);
					facts[prefix + ".saddleStamina"] =
						Number(data.Reader.ReadSingle());
					facts[prefix + ".cllcInfusion"] =
						Display(data.String());
					facts[prefix + ".cllcExtraEffect"] =
						Display(data.String());
					facts[prefix + ".odinHorseHasArmor"] =
						Bool(data.Reader.ReadBoolean());
					if (version == 4) {
						// A false return becomes an InvalidDataException, so the payload is
						// reported malformed with this message while ".cuisine.status" keeps
						// "malformed".
						if (!ReadCuisine(
							data.String(), facts, prefix + ".cuisine")) {
							throw new InvalidDataException(
								"Payload v4 Cuisine state is invalid.");
						}
						if (data.Remaining != 0) {
							throw new InvalidDataException(
								"Payload v4 has trailing bytes.");
						}
					} else {
						facts[prefix + ".cuisine.status"] =
							"not_stored_in_v3";
					}
					facts[prefix + ".trailingBytes"] =
						data.Remaining.ToString(Invariant);
					// Checked after all fields are read, so a blank prefab still leaves every
					// field fact and the trailing count recorded before the status turns
					// malformed.
					if (string.IsNullOrWhiteSpace(prefab)) {
						throw new InvalidDataException(
							"Payload prefab is blank.");
					}
					facts[prefix + ".status"] = "valid";
					facts[prefix + ".validationScope"] =
						"FLG payload envelope; prefab availability and " +
						"inventory contents require runtime validation";
				}
			});
		}
		/// <summary>
		/// Accepts "1|remaining|birthCount|flag". Remaining is in 100 ns ticks, capped at two hours
		/// (72,000,000,000). NumberStyles.None rejects signs and whitespace. For example,
		/// "1|36000000000|2|1" is valid (one hour left, two births, pregnant before), while
		/// "1|-5|0|0" fails. Empty text is valid and means no saved state.
		/// </summary>
		private static bool ReadCuisine(
			string text, Dictionary<string, string> facts, string prefix) {
			if (text.Length == 0) {
				facts[prefix + ".status"] = "empty_no_saved_state";
				return true;
			}
			// Rejects anything over 80 characters before splitting.
			if (text.Length > 80) {
				facts[prefix + ".status"] = "malformed";
				return false;
			}
			string[] parts = text.Split('|');
			bool valid = parts.Length == 4 && parts[0] == "1" &&
				long.TryParse(parts[1], System.Globalization.NumberStyles.None,
					Invariant, out long remaining) &&
				remaining >= 0 && remaining <= 2L * 60L * 60L * 10000000L &&
				int.TryParse(parts[2], System.Globalization.NumberStyles.None,
					Invariant, out int birthCount) && birthCount >= 0 &&
				(parts[3] == "0" || parts[3] == "1");
			facts[prefix + ".status"] = valid ? "valid" : "malformed";
			if (valid) {
				facts[prefix + ".remainingTicks"] = parts[1];
				facts[prefix + ".birthCount"] = parts[2];
				facts[prefix + ".hasBeenPregnant"] = Bool(parts[3] == "1");
			}
			return valid;
		}
		private static void ReadPending(
			string text, Dictionary<string, string> current,
			Dictionary<string, string> facts) {
			Inspect(facts, "pending", delegate {
				// This check runs before Decode's own, much smaller, base64 length check.
				if (text == null || text.Length > 32 * 1024 * 1024) {
					throw new InvalidDataException(
						"Pending text exceeds the FLG envelope limit or is " +
						"null.");
				}
				using (BoundedReader data = OpenBase64(text)) {
					// Every field is read before any is recorded, so a truncated record gets only
					// a version fact plus a malformed status, with no partial field facts.
					int version = data.Reader.ReadInt32();
					facts["pending.version"] = version.ToString(Invariant);
					if (version != 1) {
						throw new UnsupportedException(
							"Only pending format 1 is inspected.");
					}
					// 32 characters is the length of an N-format GUID, so longer ids fail here as
					// malformed.
					string tx = data.String(32);
					string orb = data.String(32);
					long worldUid = data.Reader.ReadInt64();
					byte action = data.Reader.ReadByte();
					byte phase = data.Reader.ReadByte();
					string spawned = data.String(32);
					string request = data.String(RequestLimit);
					string prepared = data.String(RequestLimit);
					bool hadPayload = data.Reader.ReadBoolean();
					string previousPayload = data.String(SnapshotLimit);
					bool hadCm = data.Reader.ReadBoolean();
					string previousCm = data.String(SnapshotLimit);
					int variant = data.Reader.ReadInt32();
					int stack = data.Reader.ReadInt32();
					facts["pending.transactionId"] = Display(tx);
					facts["pending.orbId"] = Display(orb);
					facts["pending.worldUid"] =
						worldUid.ToString(Invariant);
					facts["pending.action"] = action == 1 ? "Capture" :
						action == 2 ? "Release" :
						"unknown:" + action.ToString(Invariant);
					facts["pending.phase"] = phase == 1 ? "Preparing" :
						phase == 2 ? "Committing" :
						phase == 3 ? "Spawning" :
						"unknown:" + phase.ToString(Invariant);
					facts["pending.spawnedId"] = Display(spawned);
					facts["pending.previous.hadPayload"] = Bool(hadPayload);
					facts["pending.previous.hadCreatureManagerState"] =
						Bool(hadCm);
					facts["pending.previous.variant"] =
						variant.ToString(Invariant);
					facts["pending.previous.stack"] =
						stack.ToString(Invariant);
					Summarize(facts, "pending.previous.payload",
						previousPayload);
					Summarize(facts, "pending.previous.creatureManagerState",
						previousCm);
					// Compares against the item's current orb id, not the one in the request.
					facts["pending.orbIdMatchesItem"] = Bool(
						current.TryGetValue(OrbKey, out string currentOrb) &&
						currentOrb == orb);
					// SnapshotMatches is true only when presence agrees and, if the key is
					// present, the text is identical.
					facts["pending.currentPayloadMatchesPrevious"] =
						Bool(SnapshotMatches(current, PayloadKey, hadPayload,
							previousPayload));
					facts["pending.currentCreatureManagerMatchesPrevious"] =
						Bool(SnapshotMatches(current, CmKey, hadCm,
							previousCm));
					facts["pending.trailingBytes"] =
						data.Remaining.ToString(Invariant);
					// Problems are collected rather than thrown, so one reason lists every failed
					// check and the nested records below are still parsed.
					List<string> errors = new List<string>();
					if (!Guid.TryParseExact(tx, "N", out _)) {
						errors.Add("transactionId is not a GUID in N " +
							"format");
					}
					if (!Guid.TryParseExact(orb, "N", out _)) {
						errors.Add("orbId is not a GUID in N format");
					}
					if (worldUid == 0) errors.Add("worldUid is zero");
					if (stack <= 0 || variant < 0) {
						errors.Add("previous stack/variant is invalid");
					}
					if ((!hadPayload && previousPayload.Length != 0) ||
						(!hadCm && previousCm.Length != 0)) {
						errors.Add("previous presence flags disagree with " +
							"stored values");
					}
					// Allowed pairs: Capture (1) with Preparing or Committing, and Release (2)
					// with Preparing or Spawning.
					if (!((action == 1 && (phase == 1 || phase == 2)) ||
						(action == 2 && (phase == 1 || phase == 3)))) {
						errors.Add("action/phase combination is invalid");
					}
					if (action == 1 && spawned.Length != 0) {
						errors.Add("capture has a spawnedId");
					}
					if (action == 2 && prepared.Length != 0) {
						errors.Add("release has capture prepared data");
					}
					// A spawned id is accepted only in the Spawning phase, and only in
					// ValidSpawnedId's "world:local" form.
					if (spawned.Length != 0 && (phase != 3 ||
						!ValidSpawnedId(spawned))) {
						errors.Add("spawnedId is invalid for this phase");
					}
					if (data.Remaining != 0) {
						errors.Add("pending has trailing bytes");
					}
					facts["pending.status"] = errors.Count == 0
						? "valid" : "malformed";
					if (errors.Count != 0) {
						facts["pending.reason"] =
							string.Join("; ", errors);
					}
					facts["pending.validationScope"] =
						"FLG pending envelope; nested records are checked " +
						"separately";
					// Nested records use longer prefixes such as "pending.previous.payload", so
					// their statuses never overwrite "pending.status".
					if (hadPayload) {
						ReadPayload(previousPayload, facts,
							"pending.previous.payload");
					} else {
						facts["pending.previous.payload.status"] = "absent";
					}
					Summarize(facts, "pending.request", request);
					if (request.Length == 0) {
						facts["pending.request.status"] = "empty";
					} else {
						ReadRequest(request, action, tx, orb, previousPayload,
							previousCm, facts);
					}
					Summarize(facts, "pending.prepared", prepared);
					if (prepared.Length == 0) {
						facts["pending.prepared.status"] = "empty";
					} else {
						ReadPrepared(prepared, facts, "pending.prepared",
							current, tx);
					}
				}
			});
		}
		/// <summary>
		/// Shared start: transaction string and requester ZDO id. Capture adds a target id, then
		/// orb and expected prefab. Release has orb, payload and creature manager strings, three
		/// position floats and four rotation floats.
		/// </summary>
		private static void ReadRequest(
			string text, byte action, string expectedTx, string expectedOrb,
			string previousPayload, string previousCm,
			Dictionary<string, string> facts) {
			Inspect(facts, "pending.request", delegate {
				// The action byte picks the layout, so an unknown action cannot be decoded at all
				// and is reported as unsupported.
				if (action != 1 && action != 2) {
					throw new UnsupportedException(
						"Unknown action; request shape cannot be selected.");
				}
				using (BoundedReader data = OpenBase64(text)) {
					string tx = data.String();
					facts["pending.request.transactionId"] = Display(tx);
					facts["pending.request.transactionIdMatchesPending"] =
						Bool(tx == expectedTx);
					facts["pending.request.requesterId"] = data.ZdoId();
					if (action == 1) {
						facts["pending.request.targetId"] = data.ZdoId();
					}
					string orb = data.String();
					facts["pending.request.orbId"] = Display(orb);
					facts["pending.request.orbIdMatchesPending"] =
						Bool(orb == expectedOrb);
					if (action == 1) {
						facts["pending.request.expectedPrefab"] =
							Display(data.String());
					} else {
						string payload = data.String();
						string cm = data.String();
						facts["pending.request.payloadMatchesPrevious"] =
							Bool(payload == previousPayload);
						facts["pending.request.creatureManagerMatchesPrevious"]
							= Bool(cm == previousCm);
						Summarize(facts, "pending.request.payload", payload);
						Summarize(facts, "pending.request.creatureManagerState",
							cm);
						// ReadPayload has its own Inspect, so a bad payload does not stop the
						// position and rotation reads. An empty payload string decodes to zero
						// bytes and is reported malformed.
						ReadPayload(payload, facts, "pending.request.payload");
						facts["pending.request.spawnPosition"] =
							data.Floats(3);
						facts["pending.request.spawnRotation"] =
							data.Floats(4);
					}
					facts["pending.request.trailingBytes"] =
						data.Remaining.ToString(Invariant);
					facts["pending.request.status"] = "parsed";
				}
			});
		}
		/// <summary>
		/// Layout: transaction string, success and retry-owner bools, target ZDO id, expected
		/// prefab, payload, creature manager state, then message.
		/// </summary>
		private static void ReadPrepared(
			string text, Dictionary<string, string> facts, string prefix,
			Dictionary<string, string> current, string expectedTx) {
			Inspect(facts, prefix, delegate {
				using (BoundedReader data = OpenBase64(text)) {
					string tx = data.String();
					facts[prefix + ".transactionId"] = Display(tx);
					facts[prefix + ".transactionIdMatchesEnvelope"] =
						Bool(tx == expectedTx);
					facts[prefix + ".success"] = Bool(data.Reader.ReadBoolean());
					facts[prefix + ".retryOwner"] = Bool(
						data.Reader.ReadBoolean());
					facts[prefix + ".targetId"] = data.ZdoId();
					facts[prefix + ".expectedPrefab"] = Display(data.String());
					string payload = data.String();
					string cm = data.String();
					facts[prefix + ".message"] = Display(data.String());
					Summarize(facts, prefix + ".payload", payload);
					Summarize(facts, prefix + ".creatureManagerState", cm);
					if (current != null) {
						facts[prefix + ".currentPayloadEqualsPrepared"] =
							Bool(current.TryGetValue(PayloadKey, out string p)
								&& p == payload);
						// An absent creature manager key counts as an empty string, so it equals
						// an empty prepared value. An absent payload key never equals the prepared
						// payload.
						facts[prefix +
							".currentCreatureManagerValueEqualsPrepared"] =
							Bool((current.TryGetValue(CmKey, out string c)
								? c : "") == cm);
					}
					if (payload.Length == 0) {
						facts[prefix + ".payload.status"] = "empty";
					} else {
						ReadPayload(payload, facts, prefix + ".payload");
					}
					facts[prefix + ".trailingBytes"] =
						data.Remaining.ToString(Invariant);
					facts[prefix + ".status"] = "parsed";
				}
			});
		}
		private static bool SnapshotMatches(
			Dictionary<string, string> current, string key, bool had,
			string previous) {
			bool present = current.TryGetValue(key, out string raw);
			return present == had && (!present || raw == previous);
		}
		/// <summary>
		/// Requires exactly one colon, not first, at most 32 characters, a signed int64 before it
		/// and an unsigned uint32 after it, not both zero. For example, "-5:12" passes, while "0:0"
		/// and "5:-1" fail.
		/// </summary>
		private static bool ValidSpawnedId(string text) {
			int separator = text.IndexOf(':');
			return separator > 0 && separator == text.LastIndexOf(':') &&
				text.Length <= 32 &&
				long.TryParse(text.Substring(0, separator),
					System.Globalization.NumberStyles.Integer, Invariant,
					out long world) &&
				uint.TryParse(text.Substring(separator + 1),
					System.Globalization.NumberStyles.None, Invariant,
					out uint local) &&
				(world != 0 || local != 0);
		}
		/// <summary>
		/// Only the listed exception types are turned into facts; anything else propagates to the
		/// caller. EndOfStreamException is caught through the IOException test.
		/// </summary>
		private static void Inspect(
			Dictionary<string, string> facts, string prefix, Action action) {
			try {
				action();
			} catch (OversizeException exception) {
				facts[prefix + ".status"] = "uninspected_oversize";
				facts[prefix + ".reason"] = exception.Message;
			} catch (UnsupportedException exception) {
				facts[prefix + ".status"] = "unsupported";
				facts[prefix + ".reason"] = exception.Message;
			} catch (Exception exception) when (exception is FormatException ||
				exception is IOException || exception is InvalidDataException ||
				exception is ArgumentException || exception is OverflowException) {
				facts[prefix + ".status"] = "malformed";
				// Only InvalidDataException keeps its own message; other exceptions get a fixed
				// cause, so their messages never reach the facts.
				string cause = exception is InvalidDataException
					? exception.Message
					: exception is EndOfStreamException
						? "Unexpected end of input."
						: exception is FormatException
							? "Invalid base64 or encoded value."
							: "Invalid or truncated encoded data.";
				facts[prefix + ".reason"] =
					Display(exception.GetType().Name + ": " + cause);
			}
		}
		private static byte[] Decode(string text) {
			if (text == null) {
				throw new InvalidDataException("Null encoded value.");
			}
			// Limit text before base64 expansion.
			if (text.Length > (MaxDecodedBytes + 2) / 3 * 4) {
				throw new OversizeException(
					"Encoded input exceeds the diagnostic inspection limit; " +
					"validity is unknown.");
			}
			byte[] bytes = Convert.FromBase64String(text);
			// Still needed: text at the length cap can decode to up to 4194306 bytes, two over the
			// limit.
			if (bytes.Length > MaxDecodedBytes) {
				throw new OversizeException(
					"Decoded input exceeds 4 MiB; validity is unknown.");
			}
			return bytes;
		}
		private static BoundedReader OpenBase64(string text) {
			return OpenBytes(Decode(text));
		}
		/// <summary>
		/// Used directly by the recovery path, which receives bytes rather than text.
		/// </summary>
		private static BoundedReader OpenBytes(byte[] bytes) {
			if (bytes == null) {
				throw new InvalidDataException("Null byte array.");
			}
			if (bytes.Length > MaxDecodedBytes) {
				throw new OversizeException(
					"Decoded input exceeds 4 MiB; validity is unknown.");
			}
			return new BoundedReader(bytes);
		}
		private static void Summarize(
			Dictionary<string, string> facts, string prefix, string text) {
			// Counts UTF-16 code units, while the hash covers the UTF-8 encoding, so equal hashes
			// show equal text without storing it.
			facts[prefix + ".characters"] =
				text == null ? "null" : text.Length.ToString(Invariant);
			facts[prefix + ".sha256Utf8"] = text == null
				? "<null>" : Hash(text);
		}
		/// <summary>
		/// Encodes in 2048-character chunks through one stateful Encoder, so a surrogate pair split
		/// across chunks is still encoded correctly. The flush flag is set only on the last chunk.
		/// Empty text skips the loop and hashes empty input. The result is 64 lowercase hex digits.
		/// </summary>
		private static string Hash(string text) {
			using (System.Security.Cryptography.SHA256 sha =
				System.Security.Cryptography.SHA256.Create()) {
				Encoder encoder = Encoding.UTF8.GetEncoder();
				char[] chars = new char[2048];
				byte[] bytes = new byte[Encoding.UTF8.GetMaxByteCount(
					chars.Length)];
				int offset = 0;
				while (offset < text.Length) {
					int count = Math.Min(chars.Length, text.Length - offset);
					text.CopyTo(offset, chars, 0, count);
					offset += count;
					int total = encoder.GetBytes(chars, 0, count, bytes, 0,
						offset == text.Length);
					sha.TransformBlock(bytes, 0, total, bytes, 0);
				}
				sha.TransformFinalBlock(new byte[0], 0, 0);
				return BitConverter.ToString(sha.Hash).Replace("-", "")
					.ToLowerInvariant();
			}
		}
		private static string Display(string value) {
			if (value == null) return "<null>";
			int count = Math.Min(value.Length, 256);
			StringBuilder builder = new StringBuilder(count);
			for (int i = 0; i < count; i++) {
				char c = value[i];
				if (char.IsControl(c)) {
					builder.Append("\\u").Append(
						((int)c).ToString("x4", Invariant));
				} else {
					builder.Append(c);
				}
			}
			if (count != value.Length) {
				builder.Append("... [")
					.Append(value.Length.ToString(Invariant))
					.Append(" chars]");
			}
			return builder.ToString();
		}
		private static string Bool(bool value) {
			return value ? "true" : "false";
		}
		private static string Number(float value) {
			// "R" gives a string that parses back to the same float.
			return value.ToString("R", Invariant);
		}
		private sealed class UnsupportedException : Exception {
			internal UnsupportedException(string message) : base(message) { }
		}
		private sealed class OversizeException : Exception {
			internal OversizeException(string message) : base(message) { }
		}
		/// <summary>
		/// Wraps a read-only MemoryStream over the decoded bytes. Remaining is what the
		/// trailing-byte facts and the string-length check rely on.
		/// </summary>
		private sealed class BoundedReader : IDisposable {
			private readonly MemoryStream stream;
			internal readonly BinaryReader Reader;
			internal BoundedReader(byte[] bytes) {
				stream = new MemoryStream(bytes, false);
				Reader = new BinaryReader(stream, Encoding.UTF8);
			}
			internal long Remaining { get { return stream.Length - stream.Position; } }
			/// <summary>
			/// Reads a 7-bit length prefix: the low seven bits of each byte, least significant
			/// first, with the high bit meaning another byte follows. For example, 0x96 0x01 gives
			/// 0x16 | (1 &lt;&lt; 7) = 150 bytes. The fifth byte (shift 28) may use only its low
			/// four bits and may not continue.
			/// </summary>
			internal string String(int maximumCharacters = MaxDecodedBytes) {
				uint length = 0; int shift = 0;
				while (true) {
					byte next = Reader.ReadByte();
					if (shift == 28 && (next & 0xF0) != 0) {
						throw new InvalidDataException(
							"Invalid string length prefix.");
					}
					length |= (uint)(next & 127) << shift;
					if ((next & 128) == 0) break;
					if (shift == 28) {
						throw new InvalidDataException(
							"Invalid string length prefix.");
					}
					shift += 7;
				}
				// Checking against Remaining first means a truncated packet is reported malformed
				// before any buffer is read.
				if (length > 2147483647U || length > Remaining) {
					throw new InvalidDataException(
						"String length exceeds the remaining packet.");
				}
				// A byte count above four times the character limit is rejected before decoding,
				// and the decoded character count is checked afterward. For example, String(32)
				// refuses more than 128 bytes outright.
				if (length > maximumCharacters * 4L) {
					throw new InvalidDataException(
						"String exceeds the FLG field limit.");
				}
				if (length > MaxDecodedBytes) {
					throw new OversizeException(
						"String exceeds the diagnostic inspection limit.");
				}
				string value = Encoding.UTF8.GetString(
					Reader.ReadBytes((int)length));
				if (value.Length > maximumCharacters) {
					throw new InvalidDataException(
						"String exceeds the FLG field limit.");
				}
				return value;
			}
			/// <summary>
			/// Formats the id as "int64:uint32", the same shape ValidSpawnedId accepts.
			/// </summary>
			internal string ZdoId() {
				return Reader.ReadInt64().ToString(Invariant) + ":" +
					Reader.ReadUInt32().ToString(Invariant);
			}
			internal string Floats(int count) {
				string[] values = new string[count];
				for (int i = 0; i < count; i++) {
					values[i] = Number(Reader.ReadSingle());
				}
				return string.Join(",", values);
			}
			public void Dispose() {
				Reader.Dispose();
				stream.Dispose();
			}
		}
	}
}
}
