/*
 * Encodes and decodes an orb's pending transaction state and a captured creature's payload as
 * Base64, and also parses recipe text and declares the enums these share. OrbPendingItemState
 * writes a versioned BinaryWriter record and caps its encoded size; on read it bounds every string
 * and reruns IsValid, so it accepts only states that could have been written. CapturedTamePayload
 * writes and reads a ZPackage in one fixed field order for versions 3 and 4, and version 4 appends
 * a cuisine state. ParseRecipeRequirements turns a comma-separated item:amount list into
 * requirements, skipping unknown items.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
namespace FeedLikeGrandma;

internal static partial class TamingOrbSystem
{
    private sealed partial class OrbPendingItemState
    {
        /// <summary>
        /// Phase, SpawnedId, the data fields and the snapshot are ignored, so the same transaction
        /// still matches after it moves to a later phase.
        /// </summary>
        public bool MatchesIdentity(OrbPendingItemState other)
        {
            return other != null && WorldUid == other.WorldUid && Action == other.Action
                && TransactionId.Equals(other.TransactionId, StringComparison.Ordinal)
                && OrbId.Equals(other.OrbId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Refuses invalid states; an invalid state and an oversized encoding both return false
        /// with empty text.
        /// </summary>
        public bool TrySerialize(out string text)
        {
            text = string.Empty;
            if (!IsValid()) return false;
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Leading format version; TryDeserialize rejects anything other than 1.
                writer.Write(1);
                writer.Write(TransactionId); writer.Write(OrbId); writer.Write(WorldUid);
                writer.Write((byte)Action); writer.Write((byte)Phase); writer.Write(SpawnedId);
                writer.Write(RequestData); writer.Write(PreparedData);
                // Each snapshot flag is written before its value, so presence and an empty value
                // stay distinguishable.
                writer.Write(Previous.HadPayload); writer.Write(Previous.Payload);
                writer.Write(Previous.HadCreatureManagerState); writer.Write(Previous.CreatureManagerState);
                writer.Write(Previous.Variant); writer.Write(Previous.Stack);
            }
            text = Convert.ToBase64String(stream.ToArray());
            // An oversized result is dropped here because TryDeserialize would reject it anyway.
            if (text.Length > MaxEncodedLength) { text = string.Empty; return false; }
            return true;
        }

        public static bool TryDeserialize(string text, out OrbPendingItemState state)
        {
            state = null;
            // The length is checked before decoding, so oversized input is never Base64-decoded.
            if (string.IsNullOrEmpty(text) || text.Length > MaxEncodedLength) return false;
            // A truncated record throws EndOfStreamException, which is an IOException. Bad Base64
            // gives FormatException and an overlong field gives InvalidDataException; all of these
            // become false.
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(text), false);
                using var reader = new BinaryReader(stream, Encoding.UTF8);
                if (reader.ReadInt32() != 1) return false;
                // Fields are read in TrySerialize's order. Identifiers are limited to 32
                // characters, the GUID "N" length and IsValidSpawnedId's maximum.
                var parsed = new OrbPendingItemState
                {
                    TransactionId = ReadBoundedString(reader, 32), OrbId = ReadBoundedString(reader, 32),
                    WorldUid = reader.ReadInt64(), Action = (OrbPendingAction)reader.ReadByte(),
                    Phase = (OrbPendingPhase)reader.ReadByte(), SpawnedId = ReadBoundedString(reader, 32),
                    RequestData = ReadBoundedString(reader, MaxRequestFieldLength), PreparedData = ReadBoundedString(reader, MaxRequestFieldLength),
                    Previous = new OrbItemSnapshot
                    {
                        HadPayload = reader.ReadBoolean(), Payload = ReadBoundedString(reader, MaxSnapshotFieldLength),
                        HadCreatureManagerState = reader.ReadBoolean(),
                        CreatureManagerState = ReadBoundedString(reader, MaxSnapshotFieldLength),
                        Variant = reader.ReadInt32(), Stack = reader.ReadInt32()
                    }
                };
                // Trailing bytes are rejected, and IsValid rejects enum bytes that are not defined
                // members, because a cast from byte accepts any value.
                if (stream.Position != stream.Length || !parsed.IsValid()) return false;
                state = parsed;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is IOException || ex is InvalidDataException || ex is ArgumentException) { return false; }
        }

        /// <summary>
        /// Both ids must be GUID "N" strings and WorldUid must be non-zero. The snapshot needs
        /// Stack ≥ 1, Variant ≥ 0 and bounded strings, and a false Had flag requires its string to
        /// be empty.
        /// </summary>
        private bool IsValid()
        {
            if (!Guid.TryParseExact(TransactionId, "N", out _) || !Guid.TryParseExact(OrbId, "N", out _) || WorldUid == 0
                || Previous == null || Previous.Stack <= 0 || Previous.Variant < 0
                || Previous.Payload == null || Previous.Payload.Length > MaxSnapshotFieldLength
                || Previous.CreatureManagerState == null || Previous.CreatureManagerState.Length > MaxSnapshotFieldLength
                || (!Previous.HadPayload && Previous.Payload.Length != 0) || (!Previous.HadCreatureManagerState && Previous.CreatureManagerState.Length != 0)
                || RequestData == null || RequestData.Length > MaxRequestFieldLength || PreparedData == null || PreparedData.Length > MaxRequestFieldLength
                || SpawnedId == null)
                return false;
            // A Capture is only Preparing or Committing; a Release is only Preparing or Spawning;
            // any other action value is invalid.
            bool validPhase = Action switch
            {
                OrbPendingAction.Capture => Phase is OrbPendingPhase.Preparing or OrbPendingPhase.Committing,
                OrbPendingAction.Release => Phase is OrbPendingPhase.Preparing or OrbPendingPhase.Spawning,
                _ => false
            };
            // A capture never carries a SpawnedId, and a release never carries PreparedData.
            if (!validPhase || Action == OrbPendingAction.Capture && SpawnedId.Length != 0 || Action == OrbPendingAction.Release && PreparedData.Length != 0) return false;
            // A non-empty SpawnedId is valid only in Spawning; a Release in Spawning with an empty
            // SpawnedId also passes.
            return SpawnedId.Length == 0 || Phase == OrbPendingPhase.Spawning && IsValidSpawnedId(SpawnedId);
        }

        /// <summary>
        /// Expects "&lt;long&gt;:&lt;uint&gt;" with exactly one colon, at most 32 characters, and
        /// not both parts zero. Examples: "123:45" passes; "0:0", ":5", "1:2:3" and "5:-1" fail,
        /// since the owner part allows digits only.
        /// </summary>
        private static bool IsValidSpawnedId(string text)
        {
            int separator = text.IndexOf(':');
            return separator > 0 && separator == text.LastIndexOf(':') && text.Length <= 32
                && long.TryParse(text.Substring(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out long zdo)
                && uint.TryParse(text.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out uint owner)
                && (zdo != 0 || owner != 0);
        }

        /// <summary>
        /// The whole string is read before its length is checked, so the bound rejects the field
        /// rather than limiting what is read.
        /// </summary>
        private static string ReadBoundedString(BinaryReader reader, int maxLength)
        {
            string value = reader.ReadString();
            if (value.Length > maxLength) throw new InvalidDataException("Orb pending-state field is too long.");
            return value;
        }

        /// <summary>
        /// Empty-string defaults keep fields non-null for IsValid's checks, but a fresh state still
        /// fails until its ids, WorldUid and snapshot are set.
        /// </summary>
        public string TransactionId { get; set; } = string.Empty;
        public string OrbId { get; set; } = string.Empty;
        public string SpawnedId { get; set; } = string.Empty;
        public string RequestData { get; set; } = string.Empty;
        public string PreparedData { get; set; } = string.Empty;
        public OrbItemSnapshot Previous { get; set; } = new OrbItemSnapshot();
    }

    private sealed class CapturedTamePayload
    {
        /// <summary>
        /// New payloads default to version 4; Serialize and TryDeserialize also accept version 3.
        /// </summary>
        public int SerializationVersion { get; init; } = 4;
        public string Prefab { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public int Level { get; init; }
        public float Health { get; init; }
        public float MaxHealth { get; init; }
        public bool HasSaddle { get; init; }
        public string Inventory { get; init; } = string.Empty;
        /// <summary>
        /// An empty Inventory yields an empty array; otherwise invalid Base64 throws
        /// FormatException.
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
        public string CllcInfusion { get; init; } = string.Empty;
        public string CllcExtraEffect { get; init; } = string.Empty;
        public string CuisineState { get; init; } = string.Empty;
        public bool OdinHorseHasArmor { get; init; }
        public float SaddleStamina { get; init; }

        public string Serialize()
        {
            // An unsupported version or an invalid cuisine state throws instead of producing a
            // payload that TryDeserialize would reject.
            if (SerializationVersion != 3 && SerializationVersion != 4) throw new InvalidOperationException("Unsupported Taming Orb payload version.");
            if (SerializationVersion == 4 && !FeedCuisineCompatibility.IsValidState(CuisineState)) throw new InvalidOperationException("Invalid ValheimCuisine state in Taming Orb payload.");
            var pkg = new ZPackage();
            pkg.Write(SerializationVersion);
            pkg.Write(Prefab ?? string.Empty);
            pkg.Write(Name ?? string.Empty);
            pkg.Write(Level);
            pkg.Write(Health);
            pkg.Write(MaxHealth);
            pkg.Write(HasSaddle);
            pkg.Write(Inventory ?? string.Empty);
            pkg.Write(LastFedAgeTicks);
            pkg.Write(SpawnAgeTicks);
            pkg.Write(StarProgress);
            pkg.Write(GrowthElapsed);
            pkg.Write(CllcEffect);
            // SaddleStamina is written after CllcEffect and before the two strings, unlike the
            // declaration order; TryDeserialize relies on this exact order.
            pkg.Write(SaddleStamina);
            pkg.Write(CllcInfusion ?? string.Empty);
            pkg.Write(CllcExtraEffect ?? string.Empty);
            pkg.Write(OdinHorseHasArmor);
            // Version 3 ends here; only version 4 carries CuisineState.
            if (SerializationVersion == 4) pkg.Write(CuisineState);
            return Convert.ToBase64String(pkg.GetArray());
        }

        /// <summary>
        /// Reads in Serialize's order. A false result can still leave a non-null payload when only
        /// the Prefab check fails.
        /// </summary>
        public static bool TryDeserialize(string text, out CapturedTamePayload payload, bool logWarnings = true)
        {
            payload = null;
            try
            {
                var pkg = new ZPackage(Convert.FromBase64String(text));
                int version = pkg.ReadInt();
                // Unsupported versions return false without logging; only exceptions reach the
                // warning.
                if (version != 3 && version != 4) return false;
                string prefab = pkg.ReadString();
                string name = pkg.ReadString();
                int level = pkg.ReadInt();
                float health = pkg.ReadSingle();
                float maxHealth = pkg.ReadSingle();
                bool hasSaddle = pkg.ReadBool();
                string inventory = pkg.ReadString();
                long lastFedAgeTicks = pkg.ReadLong();
                long spawnAgeTicks = pkg.ReadLong();
                float starProgress = pkg.ReadSingle();
                float growthElapsed = pkg.ReadSingle();
                int cllcEffect = pkg.ReadInt();
                float saddleStamina = pkg.ReadSingle();
                string cllcInfusion = pkg.ReadString();
                string cllcExtraEffect = pkg.ReadString();
                bool odinHorseHasArmor = pkg.ReadBool();
                string cuisineState = version == 4 ? pkg.ReadString() : string.Empty;
                // Version 4 must consume the whole package and carry a valid cuisine state;
                // version 3 is not checked for trailing bytes.
                if (version == 4 && (pkg.GetPos() != pkg.Size() || !FeedCuisineCompatibility.IsValidState(cuisineState))) return false;

                payload = new CapturedTamePayload
                {
                    SerializationVersion = version,
                    Prefab = prefab,
                    Name = name,
                    Level = level,
                    Health = health,
                    MaxHealth = maxHealth,
                    HasSaddle = hasSaddle,
                    Inventory = inventory,
                    LastFedAgeTicks = lastFedAgeTicks,
                    SpawnAgeTicks = spawnAgeTicks,
                    StarProgress = starProgress,
                    GrowthElapsed = growthElapsed,
                    CllcEffect = cllcEffect,
                    CllcInfusion = cllcInfusion,
                    CllcExtraEffect = cllcExtraEffect,
                    CuisineState = cuisineState,
                    OdinHorseHasArmor = odinHorseHasArmor,
                    SaddleStamina = saddleStamina
                };
                // A payload with a blank Prefab is assigned but reported as unreadable.
                return !string.IsNullOrWhiteSpace(payload.Prefab);
            }
            catch (Exception ex)
            {
                // Any exception, including bad Base64 or reading past the end, is logged only when
                // logWarnings is true and always yields false.
                if (logWarnings) FeedLikeGrandmaPlugin.Log.LogWarning($"Failed to read FLG_TamingOrb payload: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Example: "Wood:5, Stone" yields Wood ×5 and Stone ×1. Enumeration is lazy, so lookups and
    /// warnings happen only when the sequence is iterated.
    /// </summary>
    private static IEnumerable<Piece.Requirement> ParseRecipeRequirements(string recipeText, ObjectDB objectDb)
    {
        if (string.IsNullOrWhiteSpace(recipeText)) yield break;
        foreach (string requirementText in recipeText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // An entry of only colons has no parts and is skipped; parts after the second are
            // ignored.
            string[] parts = requirementText.Trim().Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            string itemName = parts[0].Trim();
            int amount = 1;
            // A failed parse sets amount to 0, and Mathf.Max raises that and any negative value to
            // 1, so "Wood:abc" gives Wood ×1.
            if (parts.Length > 1) { int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount); amount = Mathf.Max(1, amount); }
            GameObject prefab = FindItemPrefab(objectDb, itemName);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            // Unknown items are logged and skipped, so the recipe may end up with fewer
            // ingredients than listed.
            if (drop == null) { FeedLikeGrandmaPlugin.Log.LogWarning($"FLG_TamingOrb recipe ingredient '{itemName}' was not found."); continue; }
            yield return new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = 0, m_recover = true };
        }
    }

    private enum CaptureEligibility { Allowed, Invalid, Dead, PlayerSpawned, NotTamed }
    private enum OrbCaptureClientPhase { Requesting, Committing }
    private enum OrbCaptureServerPhase { Preparing, Prepared, Committing, Completed }
    /// <summary>
    /// These byte values are stored by TrySerialize. Zero is not a member, so a zeroed byte fails
    /// IsValid, and renumbering would invalidate stored states.
    /// </summary>
    private enum OrbPendingAction : byte { Capture = 1, Release = 2 }
    private enum OrbPendingPhase : byte { Preparing = 1, Committing = 2, Spawning = 3 }
}
