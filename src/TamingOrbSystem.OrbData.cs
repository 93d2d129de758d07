/*
 * Stores two kinds of orb data as Base64 text and reads them back with strict checks. One is an
 * in-progress capture or release step: OrbPendingItemState, version 1, written with BinaryWriter
 * together with the item's previous snapshot. The other is a captured creature's state:
 * CapturedTamePayload, ZPackage versions 3 and 4. The pending-state reader rejects trailing bytes
 * and re-runs the same validation the writer applies before writing. BuildRequirements turns a
 * comma-separated "Prefab:Amount" list into crafting requirements. TamingOrbDropVisual bobs and
 * spins a dropped orb's model and, for a nearby local player, shows the creature inside as a
 * miniature mesh or a portrait.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        // --- Pending item-state serialization ---
        private sealed partial class OrbPendingItemState
        {
            /// <summary>
            /// TransactionId and OrbId must parse as 32-hex-digit GUIDs in "N" format for IsValid
            /// to pass, so a fresh instance with these empty defaults is invalid until both are
            /// set.
            /// </summary>
            public string TransactionId { get; set; } = string.Empty;
            public string OrbId { get; set; } = string.Empty;
            /// <summary>
            /// Either empty or "uid:id"; a non-empty value is accepted only for a Release in the
            /// Spawning phase.
            /// </summary>
            public string SpawnedId { get; set; } = string.Empty;
            public string RequestData { get; set; } = string.Empty;
            /// <summary>
            /// Must stay empty for a Release; IsValid rejects a release that carries prepared data.
            /// </summary>
            public string PreparedData { get; set; } = string.Empty;
            public OrbItemSnapshot Previous { get; set; } = new OrbItemSnapshot();

            /// <summary>
            /// Validation runs first, so no null string ever reaches BinaryWriter.Write and an
            /// invalid state never produces text. Returns false with empty text when invalid or
            /// when the encoded result is longer than MaxEncodedLength.
            /// </summary>
            public bool TrySerialize(out string text)
            {
                text = string.Empty;
                if (!IsValid()) return false;
                using (MemoryStream stream = new MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream usable, and closing the writer at the end
                    // of this block flushes every field before ToArray reads the bytes.
                    using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                    {
                        // Format version. TryDeserialize reads the fields in exactly this order,
                        // so any change here must be mirrored there.
                        writer.Write(FormatVersion);
                        writer.Write(TransactionId);
                        writer.Write(OrbId);
                        writer.Write(WorldUid);
                        // Action and Phase take one byte each; the reader casts any byte back, and
                        // IsValid then rejects values outside the allowed cases.
                        writer.Write((byte)Action);
                        writer.Write((byte)Phase);
                        // Strings are written length-prefixed in UTF-8, so empty strings come back
                        // as empty, never null.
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
                    text = Convert.ToBase64String(stream.ToArray());
                    // The cap is applied to the Base64 text, the same measure TryDeserialize
                    // checks before decoding, so any text produced here passes that first check.
                    if (text.Length > MaxEncodedLength)
                    {
                        text = string.Empty;
                        return false;
                    }
                    return true;
                }
            }

            /// <summary>
            /// Rejects null, empty or oversized text before decoding. The out state stays null
            /// unless the method returns true.
            /// </summary>
            public static bool TryDeserialize(string text, out OrbPendingItemState state)
            {
                state = null;
                if (string.IsNullOrEmpty(text) || text.Length > MaxEncodedLength) return false;
                try
                {
                    // Bad Base64 raises FormatException here, and a truncated record raises
                    // EndOfStreamException (an IOException) in the reads below; the catch turns
                    // both into false.
                    using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(text), false))
                    using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                    {
                        // Only version 1 is understood; any other leading int ends the read.
                        if (reader.ReadInt32() != FormatVersion) return false;
                        OrbPendingItemState pending = new OrbPendingItemState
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
                        // Leftover bytes mean the text is not exactly what TrySerialize writes, so
                        // it is refused. IsValid then applies the same rules as on write.
                        if (stream.Position != stream.Length || !pending.IsValid()) return false;
                        state = pending;
                        return true;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is IOException || ex is ArgumentException || ex is InvalidDataException)
                {
                    return false;
                }
            }

            /// <summary>
            /// Checks the record's consistency rules. Examples: a Capture in Preparing with an
            /// empty SpawnedId passes; a Release in Spawning with SpawnedId "12:7" passes; the same
            /// "12:7" on a Release in Preparing fails at the final check.
            /// </summary>
            private bool IsValid()
            {
                Guid unused;
                // A Had flag of false requires the matching string to be empty, so "no value" and
                // "empty value" stay distinct. Stack must be at least 1 and Variant at least 0.
                if (!Guid.TryParseExact(TransactionId, "N", out unused) ||
                    !Guid.TryParseExact(OrbId, "N", out unused) ||
                    WorldUid == 0 || Previous == null || Previous.Stack <= 0 || Previous.Variant < 0 ||
                    Previous.Payload == null || Previous.Payload.Length > MaxSnapshotFieldLength ||
                    Previous.CreatureManagerState == null || Previous.CreatureManagerState.Length > MaxSnapshotFieldLength ||
                    (!Previous.HadPayload && Previous.Payload.Length != 0) ||
                    (!Previous.HadCreatureManagerState && Previous.CreatureManagerState.Length != 0) ||
                    RequestData == null || RequestData.Length > MaxRequestFieldLength ||
                    PreparedData == null || PreparedData.Length > MaxRequestFieldLength || SpawnedId == null)
                {
                    return false;
                }
                bool actionPhaseValid;
                // Capture may be Preparing or Committing, and Release may be Preparing or
                // Spawning. Any other Action, including an unknown byte, fails.
                switch (Action)
                {
                    case OrbPendingAction.Capture:
                        actionPhaseValid = Phase == OrbPendingPhase.Preparing || Phase == OrbPendingPhase.Committing;
                        break;
                    case OrbPendingAction.Release:
                        actionPhaseValid = Phase == OrbPendingPhase.Preparing || Phase == OrbPendingPhase.Spawning;
                        break;
                    default:
                        actionPhaseValid = false;
                        break;
                }
                // A capture never records a spawned creature, and a release never carries prepared
                // data.
                if (!actionPhaseValid || (Action == OrbPendingAction.Capture && SpawnedId.Length != 0) ||
                    (Action == OrbPendingAction.Release && PreparedData.Length != 0))
                {
                    return false;
                }
                // An empty SpawnedId is always acceptable here. A non-empty one needs the Spawning
                // phase, which only Release allows, plus a well-formed "uid:id".
                return SpawnedId.Length == 0 || (Phase == OrbPendingPhase.Spawning && IsValidSpawnedId(SpawnedId));
            }

            /// <summary>
            /// Requires exactly one colon that is not the first character, at most 32 characters,
            /// and not both parts zero. The left part uses NumberStyles.Integer, which allows a
            /// sign and surrounding spaces; the right part allows digits only. "123:45" passes;
            /// "0:0", ":5", "5:" and "1:2:3" fail.
            /// </summary>
            private static bool IsValidSpawnedId(string text)
            {
                int separator = text.IndexOf(':');
                long uid;
                uint id;
                return separator > 0 && separator == text.LastIndexOf(':') && text.Length <= 32 &&
                    long.TryParse(text.Substring(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out uid) &&
                    uint.TryParse(text.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out id) &&
                    (uid != 0 || id != 0);
            }

            /// <summary>
            /// The whole string is read before its length is compared; a field over the limit
            /// throws InvalidDataException instead of returning.
            /// </summary>
            private static string ReadBoundedString(BinaryReader reader, int maxLength)
            {
                string text = reader.ReadString();
                if (text.Length > maxLength) throw new InvalidDataException("Orb pending-state field is too long.");
                return text;
            }
        }

        /// <summary>
        /// Stored as a byte to match the single byte written per value. Zero is not a member, so a
        /// zero byte fails validation.
        /// </summary>
        private enum OrbPendingAction : byte
        {
            Capture = 1,
            Release = 2
        }

        /// <summary>
        /// Per IsValid, Committing pairs only with Capture and Spawning only with Release.
        /// </summary>
        private enum OrbPendingPhase : byte
        {
            Preparing = 1,
            Committing = 2,
            Spawning = 3
        }

        private enum CaptureEligibility
        {
            Allowed,
            Invalid,
            Dead,
            PlayerSpawned,
            NotTamed
        }

        // --- Capture payload (versioned serialization) ---
        private sealed class CapturedTamePayload
        {
            /// <summary>
            /// Serialize accepts only versions 3 and 4 and writes CuisineState only for 4.
            /// </summary>
            public int SerializationVersion { get; init; } = PayloadVersion;
            public string Prefab { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
            public int Level { get; init; }
            public float Health { get; init; }
            public float MaxHealth { get; init; }
            public bool HasSaddle { get; init; }
            public string Inventory { get; init; } = string.Empty;
            public long LastFedAgeTicks { get; init; }
            public long SpawnAgeTicks { get; init; }
            public float StarProgress { get; init; }
            public float GrowthElapsed { get; init; }
            public int CllcEffect { get; init; }
            public string CllcInfusion { get; init; } = string.Empty;
            public string CllcExtraEffect { get; init; } = string.Empty;
            public bool OdinHorseHasArmor { get; init; }
            public float SaddleStamina { get; init; }
            public string CuisineState { get; init; } = string.Empty;

            /// <summary>
            /// Throws InvalidOperationException for an unsupported version, or for a version-4
            /// CuisineState that FeedCuisineCompatibility.IsValidState refuses. Null strings are
            /// written as empty, except CuisineState, which gets no such substitution.
            /// </summary>
            public string Serialize()
            {
                if (SerializationVersion != LegacyPayloadVersion && SerializationVersion != PayloadVersion) throw new InvalidOperationException("Unsupported Taming Orb payload version.");
                if (SerializationVersion == PayloadVersion && !FeedCuisineCompatibility.IsValidState(CuisineState))
                    throw new InvalidOperationException("Invalid ValheimCuisine state in Taming Orb payload.");
                // The field order differs from the property order: SaddleStamina sits between
                // CllcEffect and CllcInfusion. TryDeserialize reads in this exact sequence.
                ZPackage package = new ZPackage();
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
                // Versions 3 and 4 share every field up to this point; only version 4 appends
                // CuisineState as the last field.
                if (SerializationVersion == PayloadVersion) package.Write(CuisineState);
                return Convert.ToBase64String(package.GetArray());
            }

            /// <summary>
            /// Any exception, including null text, bad Base64 or data that ends early, becomes
            /// false and is logged only when logWarnings is true. A blank Prefab also returns false
            /// but still leaves payload assigned, so callers must rely on the return value, not on
            /// payload being non-null.
            /// </summary>
            public static bool TryDeserialize(string text, out CapturedTamePayload payload, bool logWarnings = true)
            {
                payload = null;
                try
                {
                    ZPackage package = new ZPackage(Convert.FromBase64String(text));
                    int version = package.ReadInt();
                    if (version != LegacyPayloadVersion && version != PayloadVersion) return false;
                    string prefab = package.ReadString();
                    string name = package.ReadString();
                    int level = package.ReadInt();
                    float health = package.ReadSingle();
                    float maxHealth = package.ReadSingle();
                    bool hasSaddle = package.ReadBool();
                    string inventory = package.ReadString();
                    long lastFedAgeTicks = package.ReadLong();
                    long spawnAgeTicks = package.ReadLong();
                    float starProgress = package.ReadSingle();
                    float growthElapsed = package.ReadSingle();
                    int cllcEffect = package.ReadInt();
                    float saddleStamina = package.ReadSingle();
                    string cllcInfusion = package.ReadString();
                    string cllcExtraEffect = package.ReadString();
                    bool odinHorseHasArmor = package.ReadBool();
                    string cuisineState = version == PayloadVersion ? package.ReadString() : string.Empty;
                    // Only version 4 requires the whole package to be consumed and the cuisine
                    // state to pass IsValidState. Version 3 data may carry trailing bytes.
                    if (version == PayloadVersion && (package.GetPos() != package.Size() || !FeedCuisineCompatibility.IsValidState(cuisineState))) return false;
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
                        OdinHorseHasArmor = odinHorseHasArmor,
                        SaddleStamina = saddleStamina,
                        CuisineState = cuisineState
                    };
                    return !string.IsNullOrWhiteSpace(payload.Prefab);
                }
                catch (Exception ex)
                {
                    if (logWarnings)
                        FeedLikeGrandmaPlugin.Log.LogWarning("Failed to read FLG_TamingOrb payload: " + ex.Message);
                    return false;
                }
            }

            /// <summary>
            /// Null or empty Inventory yields an empty array. Text that is not valid Base64 throws
            /// FormatException to the caller.
            /// </summary>
            public byte[] DecodeInventory()
            {
                return !string.IsNullOrEmpty(Inventory) ? Convert.FromBase64String(Inventory) : Array.Empty<byte>();
            }
        }

        private enum OrbCaptureClientPhase
        {
            Preparing,
            Committing
        }

        private enum OrbCaptureServerPhase
        {
            Preparing,
            Prepared,
            Committing,
            Completed
        }

        /// <summary>
        /// Parses comma-separated "Prefab:Amount" entries lazily, so lookups and warnings repeat on
        /// every enumeration of the result. Example: "Wood:5, Resin, Stone:x" yields Wood×5,
        /// Resin×1 and Stone×1, if all three prefabs exist.
        /// </summary>
        private static IEnumerable<Piece.Requirement> BuildRequirements(ObjectDB objectDb, string recipeText)
        {
            if (string.IsNullOrWhiteSpace(recipeText))
            {
                yield break;
            }

            string[] entries = recipeText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                // Splitting drops empty pieces, so a blank entry is skipped and anything after a
                // second colon is ignored.
                string[] parts = entry.Trim().Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                string prefabName = parts[0].Trim();
                int amount = 1;
                if (parts.Length > 1)
                {
                    // A failed parse leaves amount at 0, and the clamp below turns that, or any
                    // negative value, into 1.
                    int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount);
                    amount = Mathf.Max(1, amount);
                }

                GameObject ingredient = TamingOrbSystem.FindItemPrefab(objectDb, prefabName);
                ItemDrop itemDrop = ingredient == null ? null : ingredient.GetComponent<ItemDrop>();
                // An unknown name, or a prefab without ItemDrop, is logged and left out while the
                // other entries continue. Duplicate names are not merged.
                if (itemDrop == null)
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning($"FLG_TamingOrb recipe ingredient '{prefabName}' was not found.");
                    continue;
                }

                yield return new Piece.Requirement
                {
                    m_resItem = itemDrop,
                    m_amount = amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                };
            }
        }
    }

    /// <summary>
    /// Added to the orb prefab by Install. Its serialized fields hold the parts found there, so
    /// every instantiated copy carries the same references.
    /// </summary>
    internal sealed class TamingOrbDropVisual : MonoBehaviour
    {
        [SerializeField] private Transform _anchor;
        [SerializeField] private Transform _pivot;
        [SerializeField] private Transform _innerRing;
        [SerializeField] private Transform _outerRing;
        [SerializeField] private MeshRenderer _core;
        [SerializeField] private MeshRenderer _contents;
        [SerializeField] private Material _glass;
        [SerializeField] private Material _portrait;
        /// <summary>
        /// Rest rotations are captured in Start, and each frame's spin is applied on top of them.
        /// </summary>
        private Quaternion _innerRest;
        private Quaternion _outerRest;
        private MeshFilter _filter;
        private Material _opaque;
        private Mesh _sphere;
        private ZNetView _view;
        /// <summary>
        /// Per-orb offset in radians derived from the ZDO id, so separate orbs bob and spin out of
        /// step.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Time of the next half-second proximity and contents check.
        /// </summary>
        private float _nextCheck;
        private bool _nearby;
        /// <summary>
        /// Item data last shown, compared by reference in LateUpdate.
        /// </summary>
        private byte[] _itemBytes;
        /// <summary>
        /// Fixed tilted axes for the two rings, normalized once.
        /// </summary>
        private static readonly Vector3 InnerAxis = new Vector3(0.52f, 1f, 0.12f).normalized;
        private static readonly Vector3 OuterAxis = new Vector3(-0.57f, 1f, -0.17f).normalized;

        /// <summary>
        /// Looks parts up by path. If any is missing, no component is added and the orb keeps its
        /// static model. A material is kept only when its shader is supported on this machine: a
        /// null _glass later rules out miniatures, and a null _portrait rules out the portrait
        /// fallback.
        /// </summary>
        internal static void Install(GameObject prefab, Material glass, Material portrait)
        {
            Transform body = prefab.transform.Find("attach/model");
            Transform anchor = prefab.transform.Find("Physics");
            Transform inner = body?.Find("InnerRing");
            Transform outer = body?.Find("OuterRing");
            MeshRenderer core = body?.Find("Core")?.GetComponent<MeshRenderer>();
            MeshRenderer contents = body?.Find("Contents")?.GetComponent<MeshRenderer>();
            if (!anchor || !body || !core || !contents || !inner || !outer)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("Taming Orb visual incomplete. Keeping the static model.");
                return;
            }
            TamingOrbDropVisual visual = prefab.AddComponent<TamingOrbDropVisual>();
            visual._anchor = anchor;
            visual._pivot = body;
            visual._innerRing = inner;
            visual._outerRing = outer;
            visual._core = core;
            visual._contents = contents;
            if (portrait && portrait.shader.isSupported) visual._portrait = portrait;
            if (glass && glass.shader.isSupported)
                visual._glass = glass;
            else
                FeedLikeGrandmaPlugin.Log.LogWarning("Orb gel shader unavailable. Using creature portraits.");
        }

        private void Start()
        {
            _view = GetComponent<ZNetView>();
            // Disables itself on a dedicated server, or when the network view, ItemDrop or a
            // required part is missing, so LateUpdate never runs in those cases.
            if (!_view || !_view.IsValid() || !_core || !_anchor || !_contents || !GetComponent<ItemDrop>() ||
                (ZNet.instance && ZNet.instance.IsDedicated()))
            {
                enabled = false;
                return;
            }
            _innerRest = _innerRing.localRotation;
            _outerRest = _outerRing.localRotation;
            _opaque = _core.sharedMaterial;
            _sphere = _core.GetComponent<MeshFilter>().sharedMesh;
            _filter = _contents.GetComponent<MeshFilter>();
            // Multiplies the uid hash and keeps its top 16 bits (0 to 65535). Scaling by
            // 9.58738e-05 maps that to about 0 to 6.283 radians, one full sine cycle; for example,
            // 32768 gives about 3.14.
            uint hash = unchecked((uint)(_view.GetZDO().m_uid.GetHashCode() * -1640531527));
            _phase = (hash >> 16) * 9.58738e-05f;
        }

        private void LateUpdate()
        {
            if (!_core || !_anchor || !_innerRing || !_outerRing) return;
            float time = Time.time;
            // Proximity and contents checks run at most every 0.5 s; the animation runs every
            // frame.
            bool refresh = time >= _nextCheck;
            if (refresh)
            {
                _nextCheck = time + 0.5f;
                Player player = Player.m_localPlayer;
                // The thresholds give hysteresis: an orb counts as near within 8 m (64 squared)
                // and stays near until beyond 10 m (100 squared), so a player standing around 9 m
                // does not make it flicker. Leaving range hides the contents and clears the cache.
                bool near = player && (_anchor.position - player.transform.position).sqrMagnitude <= (_nearby ? 100f : 64f);
                if (_nearby && !near) HideContents();
                _nearby = near;
            }
            // Far orbs skip animation when the core is not rendered; near ones keep animating
            // either way.
            if (!_nearby && !_core.isVisible) return;
            // Bobs between 0.24 and 0.34 m above the anchor, with a period of about 3.5 s (2π /
            // 1.7952).
            float rise = 0.29f + 0.05f * Mathf.Sin(time * 1.7951958f + _phase);
            // Placed in world space with identity rotation, so the model stays upright while the
            // physics body rolls.
            _pivot.SetPositionAndRotation(_anchor.position + Vector3.up * rise, Quaternion.identity);
            // The phase in degrees (0 to 360) starts each orb's rings at a different angle.
            float offset = _phase * Mathf.Rad2Deg;
            // The spin is multiplied onto the rest rotation, so the modelled tilt is kept. The
            // rings turn opposite ways at 60 and 40 degrees per second.
            _innerRing.localRotation = Quaternion.AngleAxis(time * 60f + offset, InnerAxis) * _innerRest;
            _outerRing.localRotation = Quaternion.AngleAxis(-time * 40f - offset, OuterAxis) * _outerRest;
            _core.transform.localRotation = Quaternion.AngleAxis(time * 24f + offset, Vector3.up);

            // Contents are reloaded only on refresh ticks while near, and only with a valid ZDO
            // and a loaded scene.
            if (!refresh || !_nearby || !_view || !_view.IsValid() || !ZNetScene.instance) return;
            ZDO zdo = _view.GetZDO();
            byte[] bytes = zdo.GetByteArray(ZDOVars.s_itemData, null);
            // Reference comparison: the same array instance skips all work, while a new instance
            // with equal bytes still triggers a reload.
            if (bytes == _itemBytes) return;
            // HideContents clears _itemBytes, so the new bytes must be stored after it. Once
            // stored, any failure below is not retried until the data changes.
            HideContents();
            _itemBytes = bytes;
            if (bytes == null) return;
            try
            {
                GameObject creature = TamingOrbSystem.GetDroppedOrbCreature(zdo);
                if (!creature) return;
                // Miniatures need the glass material; without it, or without a miniature mesh, the
                // portrait path is tried.
                OrbMiniature miniature = _glass ? OrbMiniature.Get(creature) : null;
                if (miniature != null && miniature.Mesh)
                {
                    _filter.sharedMesh = miniature.Mesh;
                    _contents.sharedMaterials = miniature.Materials;
                    // Sized to 84% of the sphere's x extent so it fits inside the core; an extent
                    // of 0.5 gives a scale of 0.42.
                    _contents.transform.localScale = Vector3.one * (_sphere.bounds.extents.x * 0.84f);
                    _contents.transform.localRotation = Quaternion.Euler(0f, 112f, 0f);
                    // The core switches to glass so the miniature shows through; HideContents
                    // restores _opaque.
                    _core.sharedMaterial = _glass;
                }
                else
                {
                    // A missing portrait material or texture returns with the contents still
                    // hidden.
                    if (!_portrait) return;
                    Texture2D portrait = TamingOrbSystem.GetCreaturePortrait(creature.name)?.texture;
                    if (!portrait) return;
                    _filter.sharedMesh = _sphere;
                    _contents.sharedMaterials = new[] { _portrait };
                    // The sphere is scaled to 1.026, just larger than the core, so the portrait
                    // wraps around its outside.
                    _contents.transform.localScale = Vector3.one * 1.026f;
                    _contents.transform.localRotation = Quaternion.identity;
                    // The texture is set through a property block, so the shared _portrait
                    // material stays unchanged for every other orb.
                    MaterialPropertyBlock contentProperties = new MaterialPropertyBlock();
                    contentProperties.SetTexture("_MainTex", portrait);
                    _contents.SetPropertyBlock(contentProperties);
                }
                _contents.enabled = true;
            }
            catch (Exception ex)
            {
                // Logged only at debug level. Because _itemBytes is already stored, the failing
                // data is not retried on every tick.
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not display dropped orb contents: " + ex.Message);
            }
        }
        /// <summary>
        /// Always clears the cache so the next check reloads. The rest runs only when contents are
        /// currently shown.
        /// </summary>
        private void HideContents()
        {
            _itemBytes = null;
            if (!_contents.enabled) return;
            _contents.enabled = false;
            // Drops the portrait texture block and restores the opaque core material that the
            // miniature path swapped out.
            _contents.SetPropertyBlock(null);
            _core.sharedMaterial = _opaque;
        }
    }
}
