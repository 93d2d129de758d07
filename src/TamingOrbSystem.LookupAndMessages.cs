/*
 * Holds the shared state and helper code for taming orb capture and release: lookup tables for
 * client, server and owner transactions, stable hash keys, cached shader property IDs and a
 * raycast layer mask. The lookup helpers resolve a crafting station from config text, recognise
 * taming orb items and locate item prefabs in ObjectDB and ZNetScene. IsTamingOrb caches the orb's
 * SharedData in both directions so that repeated checks skip the ObjectDB search. The tinting
 * helpers clone renderer materials before recolouring them, so the source materials are left
 * untouched. Each message class writes its fields to a ZPackage in a fixed order, and its TryRead
 * reads them back in that same order, returning false rather than throwing when the data is
 * malformed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Built once from Euler angles in degrees (X 23, Y 51, Z 25.8), so the same orientation is
        /// reused instead of being rebuilt on each use.
        /// </summary>
        private static readonly Quaternion CreatureIconRotation = Quaternion.Euler(23f, 51f, 25.8f);
        /// <summary>
        /// The outer dictionary uses SharedDataReferenceComparer, so two SharedData objects with
        /// identical contents are still separate keys. Each one maps to its own string-to-int
        /// table.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Dictionary<string, int>> CreatureIconVariants = new Dictionary<ItemDrop.ItemData.SharedData, Dictionary<string, int>>(new SharedDataReferenceComparer());
        /// <summary>
        /// Case-insensitive set, so entries that differ only in letter case count as one.
        /// </summary>
        private static readonly HashSet<string> CreatureIconFailures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, List<Type>> IconComponentDependencies = new Dictionary<Type, List<Type>>();
        /// <summary>
        /// GetStableHashCode gives the same value on every machine, unlike string.GetHashCode, so
        /// these integers can serve as keys that all peers agree on.
        /// </summary>
        private static readonly int ReleaseTransactionHash = StringExtensionMethods.GetStableHashCode("flg_taming_orb_release_tx");
        private static readonly int ReleaseOrbHash = StringExtensionMethods.GetStableHashCode("flg_taming_orb_release_orb");
        private static readonly int ReleaseOriginHash = StringExtensionMethods.GetStableHashCode("flg_taming_orb_release_origin");
        private static readonly int ReleaseReadyHash = StringExtensionMethods.GetStableHashCode("flg_taming_orb_release_ready");
        private static readonly int CaptureTransactionHash = StringExtensionMethods.GetStableHashCode("flg_taming_orb_capture_tx");
        /// <summary>
        /// Client-side capture transactions keyed by transaction id. Ordinal comparison makes the
        /// match exact and case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, ClientCaptureTransaction> ClientCaptureTransactions = new Dictionary<string, ClientCaptureTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ServerCaptureTransaction> ServerCaptureTransactions = new Dictionary<string, ServerCaptureTransaction>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the target creature's ZDOID rather than by a transaction string.
        /// </summary>
        private static readonly Dictionary<ZDOID, string> ServerCaptureLocks = new Dictionary<ZDOID, string>();
        /// <summary>
        /// Completed capture results kept per transaction id, each stamped with its completion time
        /// in ticks.
        /// </summary>
        private static readonly Dictionary<string, OwnerCaptureTransaction> OwnerCaptureResults = new Dictionary<string, OwnerCaptureTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ClientReleaseTransaction> ClientReleaseTransactions = new Dictionary<string, ClientReleaseTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ServerReleaseTransaction> ServerReleaseTransactions = new Dictionary<string, ServerReleaseTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> ServerOrbActionLocks = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> OrbRecoveryRequests = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at -100, which places the first comparison against a non-negative time well in
        /// the past.
        /// </summary>
        private static float _lastReleaseRecoveryScan = -100f;
        private static readonly Dictionary<string, ZDOID> RecoveredReleaseIds = new Dictionary<string, ZDOID>(StringComparer.Ordinal);
        private static readonly HashSet<string> SessionFinalOrbTransactions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by target ZDOID, like ServerCaptureLocks.
        /// </summary>
        private static readonly Dictionary<ZDOID, string> DurableCaptureTargets = new Dictionary<ZDOID, string>();
        /// <summary>
        /// Opaque RGBA green (0.18, 0.72, 0.28, 1).
        /// </summary>
        private static readonly Color TamingOrbGreen = new Color(0.18f, 0.72f, 0.28f, 1f);
        /// <summary>
        /// Negative cache filled by IsTamingOrb once ObjectDB has confirmed that a SharedData
        /// belongs to some other prefab. IsTamingOrb removes an entry again if that SharedData is
        /// later identified as the orb.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.SharedData> NonTamingOrbSharedData = new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Stable hashes of the plain key names "HaveArmor" and "SetArmor".
        /// </summary>
        private static readonly int OdinHorseHaveArmorHash = StringExtensionMethods.GetStableHashCode("HaveArmor");
        private static readonly int OdinHorseSetArmorRpcHash = StringExtensionMethods.GetStableHashCode("SetArmor");
        /// <summary>
        /// Shader property IDs are looked up once here. HasProperty, SetColor and SetFloat then
        /// take the integer IDs instead of hashing the names on every call.
        /// </summary>
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly int TintColorProperty = Shader.PropertyToID("_TintColor");
        private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
        private static readonly int ModeProperty = Shader.PropertyToID("_Mode");
        private static readonly int SrcBlendProperty = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendProperty = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteProperty = Shader.PropertyToID("_ZWrite");
        /// <summary>
        /// A single bitmask that combines all the named physics layers, for use as a raycast layer
        /// filter.
        /// </summary>
        private static readonly int ReleaseRaycastMask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "piece_nonsolid",
            "terrain",
            "character",
            "character_net",
            "character_ghost",
            "hitbox",
            "character_noenv",
            "vehicle");

        /// <summary>
        /// Parses text of the form "prefab" or "prefab:level". For example, "piece_workbench:3"
        /// gives prefab "piece_workbench" with level 3. Blank text or "None" returns false with
        /// station null and level 1. The method also returns false when no CraftingStation prefab
        /// is found.
        /// </summary>
        private static bool TryResolveCraftingStation(string stationText, out CraftingStation station, out int stationLevel)
        {
            station = null;
            stationLevel = 1;
            if (string.IsNullOrWhiteSpace(stationText)
                || stationText.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string[] parts = stationText.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            string prefabName = parts[0].Trim();
            if (parts.Length > 1)
            {
                // When parsing fails, TryParse overwrites stationLevel with 0, so "name:abc" would
                // give 0. The Mathf.Max on the next line lifts that, and any zero or negative
                // level, back up to 1.
                int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out stationLevel);
                stationLevel = Mathf.Max(1, stationLevel);
            }

            // If ZNetScene has not been created yet, the prefab is treated as not found.
            GameObject stationPrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefabName);
            station = stationPrefab == null ? null : stationPrefab.GetComponent<CraftingStation>();
            if (station is null)
            {
                // ZNetScene prefabs can be briefly absent during world startup; do not turn that
                // optional crafting requirement into a missing recipe. Real content mistakes are
                // reported only once the prefab registry is available.
                if (IsZNetScenePrefabRegistryReady())
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning($"{PrefabName} crafting station '{prefabName}' was not found. Recipe will not require a station.");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both the prefab list and the hash-keyed named prefab table must be non-empty. Checking
        /// only one of them could report ready while the other is still empty.
        /// </summary>
        private static bool IsZNetScenePrefabRegistryReady()
        {
            return ZNetScene.instance != null &&
                   ZNetScene.instance.m_prefabs != null &&
                   ZNetScene.instance.m_prefabs.Count > 0 &&
                   GameAccess.NamedPrefabs(ZNetScene.instance) != null &&
                   GameAccess.NamedPrefabs(ZNetScene.instance).Count > 0;
        }

        /// <summary>
        /// Tries cheap checks first and ObjectDB last. The checks run in this order: the drop
        /// prefab's name, then reference equality with the cached orb SharedData or the
        /// "$flg_taming_orb" name token, then the negative cache, and finally an ObjectDB prefab
        /// lookup. Each positive match clears the SharedData from the negative cache and fills the
        /// orb cache if it is still empty.
        /// </summary>
        private static bool IsTamingOrb(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            // Items created from the orb prefab carry m_dropPrefab, so a name match here is enough
            // to accept them.
            if (item.m_dropPrefab is not null && item.m_dropPrefab.name == PrefabName)
            {
                if (_tamingOrbSharedData == null)
                {
                    _tamingOrbSharedData = item.m_shared;
                }
                NonTamingOrbSharedData.Remove(item.m_shared);
                return true;
            }

            // Catches items whose m_dropPrefab is missing or differs but which share the orb's
            // SharedData object or its localisation name.
            if (ReferenceEquals(item.m_shared, _tamingOrbSharedData) || item.m_shared.m_name == "$flg_taming_orb")
            {
                if (_tamingOrbSharedData == null)
                {
                    _tamingOrbSharedData = item.m_shared;
                }
                NonTamingOrbSharedData.Remove(item.m_shared);
                return true;
            }

            if (NonTamingOrbSharedData.Contains(item.m_shared))
            {
                return false;
            }

            // The negative result is cached only when ObjectDB exists and gave a definite answer.
            // When ObjectDB is absent, the method returns false without caching, so the item is
            // checked again later.
            if (ObjectDB.instance is not null && ObjectDB.instance.TryGetItemPrefab(item.m_shared, out GameObject itemPrefab))
            {
                if (itemPrefab is not null && itemPrefab.name == PrefabName)
                {
                    // Overwrites the cache even if it was already set, because ObjectDB's answer
                    // is the authoritative one.
                    _tamingOrbSharedData = item.m_shared;
                    NonTamingOrbSharedData.Remove(item.m_shared);
                    return true;
                }

                NonTamingOrbSharedData.Add(item.m_shared);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Prefers the ZNetScene entry under the name's stable hash and falls back to
        /// FindItemPrefab. A candidate is returned only if it passes HasSpawnableItemShape;
        /// otherwise the result is null. prefabName must not be null, because its hash is taken
        /// directly.
        /// </summary>
        private static GameObject FindSpawnableItemPrefab(ObjectDB objectDb, string prefabName)
        {
            if (ZNetScene.instance is not null
                && GameAccess.NamedPrefabs(ZNetScene.instance).TryGetValue(prefabName.GetStableHashCode(), out GameObject namedPrefab)
                && namedPrefab is not null
                && HasSpawnableItemShape(namedPrefab))
            {
                return namedPrefab;
            }

            GameObject objectDbPrefab = FindItemPrefab(objectDb, prefabName);
            if (objectDbPrefab is not null && HasSpawnableItemShape(objectDbPrefab))
            {
                return objectDbPrefab;
            }

            return null;
        }

        /// <summary>
        /// Tries ObjectDB's hash table first, then a linear scan of m_items by exact name, then
        /// GetItemPrefab, and finally ZNetScene's named prefabs. Unlike FindSpawnableItemPrefab it
        /// does no component check, so any prefab with the name is returned.
        /// </summary>
        private static GameObject FindItemPrefab(ObjectDB objectDb, string prefabName)
        {
            if (objectDb is not null)
            {
                int stableHash = prefabName.GetStableHashCode();
                if (GameAccess.ItemHashes(objectDb).TryGetValue(stableHash, out GameObject hashPrefab) && hashPrefab is not null)
                {
                    return hashPrefab;
                }

                // The scan skips null entries, so holes in m_items do not stop the search.
                GameObject namedPrefab = objectDb.m_items.FirstOrDefault(item => item is not null && item.name == prefabName);
                if (namedPrefab is not null)
                {
                    return namedPrefab;
                }

                GameObject objectDbPrefab = objectDb.GetItemPrefab(prefabName);
                if (objectDbPrefab is not null)
                {
                    return objectDbPrefab;
                }
            }

            if (ZNetScene.instance is not null
                && GameAccess.NamedPrefabs(ZNetScene.instance).TryGetValue(prefabName.GetStableHashCode(), out GameObject sceneNamedPrefab) && sceneNamedPrefab is not null)
            {
                return sceneNamedPrefab;
            }

            return null;
        }

        /// <summary>
        /// A prefab counts as spawnable only if its root has all five components (ItemDrop,
        /// ZNetView, ZSyncTransform, Rigidbody, Floating) and it has a Collider somewhere in its
        /// hierarchy.
        /// </summary>
        private static bool HasSpawnableItemShape(GameObject prefab)
        {
            if (prefab is null)
            {
                return false;
            }

            // GetComponentInChildren with true also searches inactive children, so a collider on a
            // disabled child still counts.
            return prefab.GetComponent<ItemDrop>() is not null
                && prefab.GetComponent<ZNetView>() is not null
                && prefab.GetComponent<ZSyncTransform>() is not null
                && prefab.GetComponent<Rigidbody>() is not null
                && prefab.GetComponent<Floating>() is not null
                && prefab.GetComponentInChildren<Collider>(true) is not null;
        }

        /// <summary>
        /// Returns a new Material copied from the given one, so later tinting leaves the original
        /// shared asset unchanged. It returns null for null input, or when the copy throws; a copy
        /// failure is logged at debug level only.
        /// </summary>
        private static Material CreateSafeVisualMaterial(Material preferred)
        {
            try
            {
                if (preferred is not null)
                {
                    return new Material(preferred);
                }
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug($"Could not clone {PrefabName} material: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Tints two fixed child paths. The inner core is forced opaque, while the hull keeps its
        /// own alpha. A debug message is logged only when neither renderer is found.
        /// </summary>
        private static void TintDragonTearCoreMeshes(GameObject prefab, Color color)
        {
            bool tinted = false;
            // With |= both calls always run, even after the first one has succeeded.
            tinted |= TintRendererAtPath(prefab, "attach/model/inner", color, true);
            tinted |= TintRendererAtPath(prefab, "attach/model/hull", color, false);
            if (!tinted)
            {
                const string message = PrefabName + ": DragonTear core mesh renderers were not found.";
                FeedLikeGrandmaPlugin.Log.LogDebug(message);
            }
        }

        /// <summary>
        /// Returns true whenever a Renderer exists at the path, even if none of its materials could
        /// be cloned. Slots whose clone came back null keep their original material.
        /// </summary>
        private static bool TintRendererAtPath(GameObject prefab, string path, Color color, bool forceOpaque)
        {
            Transform target = prefab.transform.Find(path);
            Renderer renderer = target == null ? null : target.GetComponent<Renderer>();
            if (renderer is null)
            {
                return false;
            }

            // The sharedMaterials getter returns a copy of the array. Edits to it take effect only
            // after the array is assigned back below.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = CreateSafeVisualMaterial(materials[i]);
                if (material is null)
                {
                    continue;
                }

                TintMaterial(material, color, forceOpaque);
                materials[i] = material;
            }

            renderer.sharedMaterials = materials;
            // Enables the renderer in case the prefab had it switched off.
            renderer.enabled = true;
            return true;
        }

        /// <summary>
        /// Sets the tint on _Color and _TintColor wherever they exist, keeping the original alpha
        /// unless forceOpaque is set. It then turns on emission at 75% strength. For
        /// TamingOrbGreen, emission becomes (0.135, 0.54, 0.21, 0.75), because multiplying a Color
        /// by a float scales alpha as well.
        /// </summary>
        private static void TintMaterial(Material material, Color color, bool forceOpaque)
        {
            // A material without _Color falls back to white, so its alpha is 1.
            Color original = material.HasProperty(ColorProperty) ? material.GetColor(ColorProperty) : Color.white;
            Color tint = new Color(color.r, color.g, color.b, forceOpaque ? 1f : original.a);
            if (material.HasProperty(ColorProperty))
            {
                material.SetColor(ColorProperty, tint);
            }
            if (material.HasProperty(TintColorProperty))
            {
                material.SetColor(TintColorProperty, tint);
            }
            if (material.HasProperty(EmissionColorProperty))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor(EmissionColorProperty, new Color(color.r, color.g, color.b, 1f) * 0.75f);
            }

            // Hull materials stop here, so their blend mode and transparency stay unchanged.
            if (!forceOpaque)
            {
                return;
            }

            // These values give the Standard shader's opaque setup: mode 0, source blend One (1),
            // destination blend Zero (0) and depth writing on.
            if (material.HasProperty(ModeProperty))
            {
                material.SetFloat(ModeProperty, 0f);
            }
            if (material.HasProperty(SrcBlendProperty))
            {
                material.SetFloat(SrcBlendProperty, 1f);
            }
            if (material.HasProperty(DstBlendProperty))
            {
                material.SetFloat(DstBlendProperty, 0f);
            }
            if (material.HasProperty(ZWriteProperty))
            {
                material.SetFloat(ZWriteProperty, 1f);
            }
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // A render queue of -1 makes the material use its shader's default queue, taking it
            // out of the transparent queue.
            material.renderQueue = -1;
        }

        /// <summary>
        /// Returns true only if the object's prefab name is non-blank and registered in ZNetScene.
        /// Even on a false result, prefabName is still set to whatever name was derived.
        /// ZNetScene.instance must exist when a non-null object is passed.
        /// </summary>
        private static bool TryGetPrefabName(GameObject gameObject, out string prefabName)
        {
            prefabName = string.Empty;
            if (gameObject is null)
            {
                return false;
            }

            prefabName = Utils.GetPrefabName(gameObject);
            return !string.IsNullOrWhiteSpace(prefabName) && ZNetScene.instance.GetPrefab(prefabName) != null;
        }

        /// <summary>
        /// Compares by object identity. RuntimeHelpers.GetHashCode ignores any overridden
        /// GetHashCode, so the hash matches the identity-based equality.
        /// </summary>
        private sealed class SharedDataReferenceComparer : IEqualityComparer<ItemDrop.ItemData.SharedData>
        {
            public bool Equals(ItemDrop.ItemData.SharedData x, ItemDrop.ItemData.SharedData y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(ItemDrop.ItemData.SharedData obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Capture state held by the requesting client: the original request, the orb item and the
        /// prepared reply, plus realtime stamps for when the transaction started and when it was
        /// last sent.
        /// </summary>
        private sealed class ClientCaptureTransaction
        {
            public OrbCaptureRequest Request { get; init; }
            public ItemDrop.ItemData Item { get; set; }
            public OrbCapturePrepared Prepared { get; set; }
            public OrbCaptureClientPhase Phase { get; set; }
            public bool DelayElapsed { get; set; }
            public float StartedRealtime { get; init; }
            public float LastSentRealtime { get; set; }
        }

        /// <summary>
        /// Capture state held by the server. It records the requester and current owner peers, plus
        /// separate sets of owner peers that have been asked to prepare and to commit.
        /// </summary>
        private sealed class ServerCaptureTransaction
        {
            public OrbCaptureRequest Request { get; init; }
            public long RequesterPeerId { get; set; }
            public long OwnerPeerId { get; set; }
            public HashSet<long> PrepareOwnerPeerIds { get; } = new HashSet<long>();
            public HashSet<long> CommitOwnerPeerIds { get; } = new HashSet<long>();
            public bool CommitForwarded { get; set; }
            public OrbCaptureServerPhase Phase { get; set; }
            public OrbCapturePrepared Prepared { get; set; }
            public OrbCaptureResult Result { get; set; }
            public OrbCaptureResult PendingResult { get; set; }
            public long UpdatedAtTicks { get; set; }
        }

        private sealed class OwnerCaptureTransaction
        {
            public OrbCaptureResult Result { get; init; }
            public long CompletedAtTicks { get; init; }
        }

        /// <summary>
        /// Names the requester, the target creature, the orb and the prefab name the target is
        /// expected to have.
        /// </summary>
        private sealed class OrbCaptureRequest
        {
            public string TransactionId { get; init; } = string.Empty;
            public ZDOID RequesterId { get; init; }
            public ZDOID TargetId { get; init; }
            public string OrbId { get; init; } = string.Empty;
            public string ExpectedPrefab { get; init; } = string.Empty;

            /// <summary>
            /// TransactionId is left out of the comparison. Ids, orb and prefab are compared
            /// exactly, except the prefab name, which ignores case.
            /// </summary>
            public bool Matches(OrbCaptureRequest other)
            {
                return RequesterId.Equals(other.RequesterId)
                    && TargetId.Equals(other.TargetId)
                    && OrbId.Equals(other.OrbId, StringComparison.Ordinal)
                    && ExpectedPrefab.Equals(other.ExpectedPrefab, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Writes fields in the same order that TryRead reads them. Reordering either method
            /// without the other breaks decoding.
            /// </summary>
            public ZPackage Write()
            {
                var package = new ZPackage();
                package.Write(TransactionId);
                package.Write(RequesterId);
                package.Write(TargetId);
                package.Write(OrbId);
                package.Write(ExpectedPrefab);
                return package;
            }

            /// <summary>
            /// The reads run before message is assigned, so a read that throws leaves message null
            /// and the method returns false.
            /// </summary>
            public static bool TryRead(ZPackage pkg, out OrbCaptureRequest message)
            {
                message = null;
                try
                {
                    message = new OrbCaptureRequest
                    {
                        TransactionId = pkg.ReadString(),
                        RequesterId = pkg.ReadZDOID(),
                        TargetId = pkg.ReadZDOID(),
                        OrbId = pkg.ReadString(),
                        ExpectedPrefab = pkg.ReadString()
                    };
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reply to a capture prepare step, carrying the serialized creature payload and its state
        /// strings when Success is true.
        /// </summary>
        private sealed class OrbCapturePrepared
        {
            public string TransactionId { get; init; } = string.Empty;
            public bool Success { get; set; }
            public bool RetryOwner { get; set; }
            public ZDOID TargetId { get; init; }
            public bool RecoverEmptyOrb { get; set; }
            public string ExpectedPrefab { get; init; } = string.Empty;
            public string Payload { get; set; } = string.Empty;
            public string CreatureManagerState { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;

            /// <summary>
            /// Builds a failed reply that echoes the request's ids. Success and RetryOwner stay
            /// false, and the payload strings stay empty.
            /// </summary>
            public static OrbCapturePrepared Failure(OrbCaptureRequest request, string message)
            {
                return new OrbCapturePrepared
                {
                    TransactionId = request.TransactionId,
                    TargetId = request.TargetId,
                    ExpectedPrefab = request.ExpectedPrefab,
                    Message = message
                };
            }

            public ZPackage Write()
            {
                var package = new ZPackage();
                package.Write(TransactionId);
                package.Write(Success);
                package.Write(RetryOwner);
                package.Write(TargetId);
                package.Write(ExpectedPrefab);
                package.Write(Payload);
                package.Write(CreatureManagerState);
                package.Write(Message);
                // The flag is appended only when true. When it is false the packet contains just
                // the eight fields above.
                if (RecoverEmptyOrb)
                {
                    package.Write(true);
                }
                return package;
            }

            public static bool TryRead(ZPackage pkg, out OrbCapturePrepared message)
            {
                message = null;
                try
                {
                    message = new OrbCapturePrepared
                    {
                        TransactionId = pkg.ReadString(),
                        Success = pkg.ReadBool(),
                        RetryOwner = pkg.ReadBool(),
                        TargetId = pkg.ReadZDOID(),
                        ExpectedPrefab = pkg.ReadString(),
                        Payload = pkg.ReadString(),
                        CreatureManagerState = pkg.ReadString(),
                        Message = pkg.ReadString()
                    };
                    // Any extra data is accepted only as one trailing byte equal to 1 on a plain
                    // failure: no success, no owner retry, and empty payload and state. Any other
                    // extra data rejects the whole message and sets it to null.
                    if (pkg.GetPos() < pkg.Size())
                    {
                        message.RecoverEmptyOrb = pkg.ReadByte() == 1;
                        if (pkg.GetPos() != pkg.Size()
                            || !message.RecoverEmptyOrb
                            || message.Success
                            || message.RetryOwner
                            || message.Payload.Length != 0
                            || message.CreatureManagerState.Length != 0)
                        {
                            message = null;
                            return false;
                        }
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Final outcome of a capture: success, owner retry, and a message for the target and
        /// prefab named in TransactionId.
        /// </summary>
        private sealed class OrbCaptureResult
        {
            public string TransactionId { get; init; } = string.Empty;
            public bool Success { get; set; }
            public bool RetryOwner { get; set; }
            public ZDOID TargetId { get; init; }
            public string ExpectedPrefab { get; init; } = string.Empty;
            public string Message { get; set; } = string.Empty;

            public ZPackage Write()
            {
                var package = new ZPackage();
                package.Write(TransactionId);
                package.Write(Success);
                package.Write(RetryOwner);
                package.Write(TargetId);
                package.Write(ExpectedPrefab);
                package.Write(Message);
                return package;
            }

            public static bool TryRead(ZPackage pkg, out OrbCaptureResult message)
            {
                message = null;
                try
                {
                    message = new OrbCaptureResult
                    {
                        TransactionId = pkg.ReadString(),
                        Success = pkg.ReadBool(),
                        RetryOwner = pkg.ReadBool(),
                        TargetId = pkg.ReadZDOID(),
                        ExpectedPrefab = pkg.ReadString(),
                        Message = pkg.ReadString()
                    };
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Release state held by the requesting client, including the decoded payload, the creature
        /// prefab, approval and spawn progress, and the final result.
        /// </summary>
        private sealed class ClientReleaseTransaction
        {
            public OrbReleaseRequest Request { get; init; }
            public ItemDrop.ItemData Item { get; set; }
            public CapturedTamePayload Payload { get; init; }
            public GameObject CreaturePrefab { get; init; }
            public bool Approved { get; set; }
            public bool DelayElapsed { get; set; }
            public bool SpawnAttempted { get; set; }
            public GameObject Spawned { get; set; }
            public OrbReleaseResult Result { get; set; }
            public float StartedRealtime { get; init; }
            public float LastSentRealtime { get; set; }
        }

        private sealed class ServerReleaseTransaction
        {
            public OrbReleaseRequest Request { get; init; }
            public long RequesterPeerId { get; set; }
            public OrbReleaseResult Result { get; set; }
            public long UpdatedAtTicks { get; set; }
        }

        /// <summary>
        /// Contains everything needed to respawn a captured creature: the payload strings plus the
        /// spawn position and rotation.
        /// </summary>
        private sealed class OrbReleaseRequest
        {
            public string TransactionId { get; init; } = string.Empty;
            public ZDOID RequesterId { get; init; }
            public string OrbId { get; init; } = string.Empty;
            public string Payload { get; init; } = string.Empty;
            public string CreatureManagerState { get; init; } = string.Empty;
            public Vector3 SpawnPosition { get; init; }
            public Quaternion SpawnRotation { get; init; }

            /// <summary>
            /// TransactionId is excluded from the comparison. Strings are compared exactly, while
            /// Unity's == on Vector3 and Quaternion accepts values that are only approximately
            /// equal.
            /// </summary>
            public bool Matches(OrbReleaseRequest other)
            {
                return RequesterId.Equals(other.RequesterId)
                    && OrbId.Equals(other.OrbId, StringComparison.Ordinal)
                    && Payload.Equals(other.Payload, StringComparison.Ordinal)
                    && CreatureManagerState.Equals(other.CreatureManagerState, StringComparison.Ordinal)
                    && SpawnPosition == other.SpawnPosition
                    && SpawnRotation == other.SpawnRotation;
            }

            public ZPackage Write()
            {
                var package = new ZPackage();
                package.Write(TransactionId);
                package.Write(RequesterId);
                package.Write(OrbId);
                package.Write(Payload);
                package.Write(CreatureManagerState);
                package.Write(SpawnPosition);
                package.Write(SpawnRotation);
                return package;
            }

            public static bool TryRead(ZPackage pkg, out OrbReleaseRequest message)
            {
                message = null;
                try
                {
                    message = new OrbReleaseRequest
                    {
                        TransactionId = pkg.ReadString(),
                        RequesterId = pkg.ReadZDOID(),
                        OrbId = pkg.ReadString(),
                        Payload = pkg.ReadString(),
                        CreatureManagerState = pkg.ReadString(),
                        SpawnPosition = pkg.ReadVector3(),
                        SpawnRotation = pkg.ReadQuaternion()
                    };
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reply to a release request, stating whether it may proceed, plus a message on refusal.
        /// </summary>
        private sealed class OrbReleaseApproval
        {
            public string TransactionId { get; init; } = string.Empty;
            public string OrbId { get; init; } = string.Empty;
            public bool Success { get; init; }
            public string Message { get; init; } = string.Empty;

            public static OrbReleaseApproval SuccessResult(OrbReleaseRequest request)
            {
                return new OrbReleaseApproval { TransactionId = request.TransactionId, OrbId = request.OrbId, Success = true };
            }

            public static OrbReleaseApproval Failure(OrbReleaseRequest request, string message)
            {
                return new OrbReleaseApproval { TransactionId = request.TransactionId, OrbId = request.OrbId, Message = message };
            }

            public ZPackage Write()
            {
                var package = new ZPackage();
                package.Write(TransactionId);
                package.Write(OrbId);
                package.Write(Success);
                package.Write(Message);
                return package;
            }

            public static bool TryRead(ZPackage pkg, out OrbReleaseApproval message)
            {
                message = null;
                try
                {
                    message = new OrbReleaseApproval
                    {
                        TransactionId = pkg.ReadString(),
                        OrbId = pkg.ReadString(),
                        Success = pkg.ReadBool(),
                        Message = pkg.ReadString()
                    };
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private sealed class OrbReleaseResult
        {
            public string TransactionId { get; init; } = string.Empty;
            public string OrbId { get; init; } = string.Empty;
            public bool Success { get; init; }
            public ZDOID SpawnedId { get; init; }
            public string Message { get; init; } = string.Empty;

            /// <summary>
            /// Returns true only for a journal entry of kind "release" in state CompletedSuccess
            /// for this orb, where both ids parse as 32-digit "N" GUIDs. The stored request and
            /// result must decode, repeat the same transaction and orb ids, and report success with
            /// a real spawned id. A decoding exception gives false.
            /// </summary>
            public static bool IsCompletedReleaseForEmptyOrb(TamingOrbJournal.Entry entry, string orbId)
            {
                if (entry.OrbId != orbId || entry.Kind != "release" || entry.State != "CompletedSuccess" || !Guid.TryParseExact(orbId, "N", out _) || !Guid.TryParseExact(entry.TransactionId, "N", out _)) return false;
                try { return TamingOrbSystem.OrbReleaseRequest.TryRead(new ZPackage(entry.RequestData), out var request) && request != null && request.TransactionId == entry.TransactionId && request.OrbId == orbId && TryRead(new ZPackage(entry.ResultData), out var result) && result != null && result.TransactionId == entry.TransactionId && result.OrbId == orbId && result.Success && !result.SpawnedId.IsNone(); }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// Records the ZDOID of the spawned creature alongside the request's ids.
            /// </summary>
            public static OrbReleaseResult SuccessResult(OrbReleaseRequest request, ZDOID spawnedId)
            {
                return new OrbReleaseResult { TransactionId = request.TransactionId, OrbId = request.OrbId, Success = true, SpawnedId = spawnedId };
            }

            /// <summary>
            /// Success stays false and SpawnedId keeps its default value.
            /// </summary>
            public static OrbReleaseResult Failure(OrbReleaseRequest request, string message)
            {
                return new OrbReleaseResult { TransactionId = request.TransactionId, OrbId = request.OrbId, Message = message };
            }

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

            public static bool TryRead(ZPackage pkg, out OrbReleaseResult message)
            {
                message = null;
                try
                {
                    message = new OrbReleaseResult
                    {
                        TransactionId = pkg.ReadString(),
                        OrbId = pkg.ReadString(),
                        Success = pkg.ReadBool(),
                        SpawnedId = pkg.ReadZDOID(),
                        Message = pkg.ReadString()
                    };
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Snapshot of the orb item's payload, creature state, variant and stack size.
        /// </summary>
        private sealed class OrbItemSnapshot
        {
            public bool HadPayload { get; init; }
            public string Payload { get; init; } = string.Empty;
            public bool HadCreatureManagerState { get; init; }
            public string CreatureManagerState { get; init; } = string.Empty;
            public int Variant { get; init; }
            public int Stack { get; init; }

            /// <summary>
            /// A null argument never matches. Every field is compared exactly, including whether
            /// the payload and state existed at all.
            /// </summary>
            public bool Matches(OrbItemSnapshot other)
            {
                return other != null
                    && HadPayload == other.HadPayload
                    && Payload.Equals(other.Payload, StringComparison.Ordinal)
                    && HadCreatureManagerState == other.HadCreatureManagerState
                    && CreatureManagerState.Equals(other.CreatureManagerState, StringComparison.Ordinal)
                    && Variant == other.Variant
                    && Stack == other.Stack;
            }
        }

        private sealed partial class OrbPendingItemState
        {
            /// <summary>
            /// Size limits: 1 MiB (1,048,576) per snapshot field, 8 MiB per request field and 32
            /// MiB for the whole encoded form.
            /// </summary>
            private const int FormatVersion = 1;
            private const int MaxSnapshotFieldLength = 1024 * 1024;
            private const int MaxRequestFieldLength = 8 * 1024 * 1024;
            private const int MaxEncodedLength = 32 * 1024 * 1024;
            public long WorldUid { get; set; }
            public OrbPendingAction Action { get; set; }
            public OrbPendingPhase Phase { get; set; }
        }
    }
}
