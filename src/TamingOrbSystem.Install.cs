/*
 * Builds and registers the taming orb item, identifies orb items at runtime, tints the orb's core
 * meshes, and defines the state records and network messages for orb capture and release.
 * Registration adds the prefab to the ObjectDB item list, its hash table and its shared-data map,
 * and to the matching ZNetScene list and name table. Each step skips work that is already done, so
 * calls can be repeated. IsTamingOrb reads the ObjectDB shared-data map filled by
 * RegisterWithObjectDb and caches results in static fields. The nested message classes each pair a
 * Write with a TryRead that must read the same fields in the same order.
 */
namespace FeedLikeGrandma;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Constructs the capture orb and registers it with the game's item database.
/// </summary>
internal static partial class TamingOrbSystem {
    private static readonly Quaternion CreatureIconRotation = Quaternion.Euler(23f, 51f, 25.8f);
    /// <summary>
    /// Keys are compared by reference, so two SharedData instances with equal contents still get
    /// separate entries in this map.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, Dictionary<string, int>> CreatureIconVariants = new(new SharedDataReferenceComparer());
    /// <summary>
    /// Compared case-insensitively, so names that differ only in letter case share one entry.
    /// </summary>
    private static readonly HashSet<string> CreatureIconFailures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<Type, List<Type>> IconComponentDependencies = new();
    /// <summary>
    /// GetStableHashCode gives the same value in every process, so peers can agree on these keys; a
    /// string's GetHashCode gives no such guarantee.
    /// </summary>
    private static readonly int ReleaseTransactionHash = "flg_taming_orb_release_tx".GetStableHashCode();
    private static readonly int ReleaseOrbHash = "flg_taming_orb_release_orb".GetStableHashCode();
    private static readonly int ReleaseOriginHash = "flg_taming_orb_release_origin".GetStableHashCode();
    private static readonly int ReleaseReadyHash = "flg_taming_orb_release_ready".GetStableHashCode();
    private static readonly int CaptureTransactionHash = "flg_taming_orb_capture_tx".GetStableHashCode();
    /// <summary>
    /// This map and the other transaction maps below are keyed by transaction id with ordinal,
    /// case-sensitive comparison.
    /// </summary>
    private static readonly Dictionary<string, ClientCaptureTransaction> ClientCaptureTransactions = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ServerCaptureTransaction> ServerCaptureTransactions = new(StringComparer.Ordinal);
    private static readonly Dictionary<ZDOID, string> ServerCaptureLocks = new();
    private static readonly Dictionary<string, OwnerCaptureTransaction> OwnerCaptureResults = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ClientReleaseTransaction> ClientReleaseTransactions = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ServerReleaseTransaction> ServerReleaseTransactions = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> ServerOrbActionLocks = new(StringComparer.Ordinal);
    private static string _orbJournalStorageStatus = "not_opened";
    private static readonly Dictionary<string, float> OrbRecoveryRequests = new(StringComparer.Ordinal);
    private static float _lastReleaseRecoveryScan = -100f;
    private static readonly Dictionary<string, ZDOID> RecoveredReleaseIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> SessionFinalOrbTransactions = new(StringComparer.Ordinal);
    private static readonly Dictionary<ZDOID, string> DurableCaptureTargets = new();
    private static readonly Dictionary<string, float> OrbFailureLogTimes = new(StringComparer.Ordinal);
    private static readonly Color TamingOrbGreen = new(0.18f, 0.72f, 0.28f, 1f);
    /// <summary>
    /// Negative cache for IsTamingOrb. An entry is removed again whenever a later check shows that
    /// SharedData belongs to the orb.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData.SharedData> NonTamingOrbSharedData = new();
    private static readonly int OdinHorseHaveArmorHash = "HaveArmor".GetStableHashCode();
    private static readonly int OdinHorseSetArmorRpcHash = "SetArmor".GetStableHashCode();
    /// <summary>
    /// Shader property IDs are looked up once here, so material edits avoid a string lookup on
    /// every call.
    /// </summary>
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int TintColorProperty = Shader.PropertyToID("_TintColor");
    private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
    private static readonly int ModeProperty = Shader.PropertyToID("_Mode");
    private static readonly int SrcBlendProperty = Shader.PropertyToID("_SrcBlend");
    private static readonly int DstBlendProperty = Shader.PropertyToID("_DstBlend");
    private static readonly int ZWriteProperty = Shader.PropertyToID("_ZWrite");
    private static readonly int ReleaseRaycastMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
        "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

    /// <summary>
    /// Safe to call repeatedly: the prefab is appended to m_items only when no item with the same
    /// name exists, and that check also passes on an empty list.
    /// </summary>
    private static void RegisterWithObjectDb(ObjectDB objectDb, GameObject prefab) {
        int prefabHash = PrefabName.GetStableHashCode();
        if (objectDb.m_items.All(item => item == null || item.name != PrefabName)) {
            objectDb.m_items.Add(prefab);
        }
        // The hash table is only overwritten when the existing entry is null or already has the
        // orb's name. A different prefab whose name hashes to the same value is left in place.
        if (!GameAccess.ItemHashes(objectDb).ContainsKey(prefabHash)) {
            GameAccess.ItemHashes(objectDb).Add(prefabHash, prefab);
        } else if (GameAccess.ItemHashes(objectDb)[prefabHash] == null || GameAccess.ItemHashes(objectDb)[prefabHash].name == PrefabName) {
            GameAccess.ItemHashes(objectDb)[prefabHash] = prefab;
        }
        // Maps the prefab's SharedData back to the prefab, which is what lets
        // ObjectDB.TryGetItemPrefab resolve it inside IsTamingOrb.
        if (prefab.GetComponent<ItemDrop>() is { } itemDrop) {
            GameAccess.ItemDataPrefabs(objectDb)[itemDrop.m_itemData.m_shared] = prefab;
        }
    }

    /// <summary>
    /// Prefabs with a ZNetView go into m_prefabs and all others into m_nonNetViewPrefabs. Either
    /// way a same-named entry blocks a duplicate.
    /// </summary>
    private static void RegisterWithZNetScene(ZNetScene zNetScene, GameObject prefab) {
        int prefabHash = PrefabName.GetStableHashCode();
        if (prefab.GetComponent<ZNetView>() != null) {
            if (zNetScene.m_prefabs.All(existing => existing == null || existing.name != PrefabName)) {
                zNetScene.m_prefabs.Add(prefab);
            }
        } else if (zNetScene.m_nonNetViewPrefabs.All(existing => existing == null || existing.name != PrefabName)) {
            zNetScene.m_nonNetViewPrefabs.Add(prefab);
        }

        // Uses the same replace rule as the ObjectDB hash table: the entry is added if absent, or
        // replaced when it is null or carries the orb's name.
        if (!GameAccess.NamedPrefabs(zNetScene).ContainsKey(prefabHash)) {
            GameAccess.NamedPrefabs(zNetScene).Add(prefabHash, prefab);
        } else if (GameAccess.NamedPrefabs(zNetScene)[prefabHash] == null || GameAccess.NamedPrefabs(zNetScene)[prefabHash].name == PrefabName) {
            GameAccess.NamedPrefabs(zNetScene)[prefabHash] = prefab;
        }
    }

    /// <summary>
    /// Without an ItemDrop the method returns before removing anything, so any earlier orb recipe
    /// stays.
    /// </summary>
    private static void RegisterRecipe(ObjectDB objectDb, GameObject prefab) {
        if (prefab.GetComponent<ItemDrop>() is not { } itemDrop) return;
        // Removing every recipe with this name first means that repeated calls, for example after
        // a config change, leave exactly one.
        objectDb.m_recipes.RemoveAll(recipe => recipe != null && recipe.name == RecipeName);
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = RecipeName;
        recipe.m_enabled = true;
        recipe.m_amount = 1;
        recipe.m_item = itemDrop;
        // Requirements come from the recipe config text, read fresh on each call.
        recipe.m_resources = BuildRequirements(objectDb, FeedLikeGrandmaPlugin.TamingOrbRecipe.Value).ToArray();
        // When no station resolves, the recipe's station and minimum level are left at the values
        // the new Recipe instance starts with.
        if (TryResolveCraftingStation(FeedLikeGrandmaPlugin.TamingOrbCraftingStation.Value, out CraftingStation? station, out int stationLevel)) {
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = stationLevel;
        }
        objectDb.m_recipes.Add(recipe);
    }

    /// <summary>
    /// Parses "Prefab:Level" text. For example, "forge:2" gives prefab "forge" at level 2, and
    /// "forge" alone keeps level 1. With "forge:x" the TryParse fails and sets the level to 0,
    /// which Mathf.Max raises to 1. Blank text or "None" returns false with no warning.
    /// </summary>
    private static bool TryResolveCraftingStation(string stationText, out CraftingStation? station, out int stationLevel) {
        station = null;
        stationLevel = 1;
        if (string.IsNullOrWhiteSpace(stationText) || stationText.Equals("None", StringComparison.OrdinalIgnoreCase)) return false;

        string[] pieces = stationText.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        string prefabName = pieces[0].Trim();
        if (pieces.Length > 1) {
            int.TryParse(pieces[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out stationLevel);
            stationLevel = Mathf.Max(1, stationLevel);
        }

        // With no ZNetScene yet, both prefab and station are null and the method returns false.
        GameObject? prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefabName);
        station = prefab == null ? null : prefab.GetComponent<CraftingStation>();
        if (station != null) return true;
        // The warning is logged only once the prefab tables are filled, so lookups made before
        // scene load stay silent.
        if (IsZNetScenePrefabRegistryReady()) {
            FeedLikeGrandmaPlugin.Log.LogWarning($"{PrefabName} crafting station '{prefabName}' was not found. Recipe will not require a station.");
        }
        return false;
    }

    /// <summary>
    /// Ready means the scene exists and both its prefab list and its name table hold at least one
    /// entry.
    /// </summary>
    private static bool IsZNetScenePrefabRegistryReady() =>
        ZNetScene.instance != null && ZNetScene.instance.m_prefabs is { Count: > 0 } && GameAccess.NamedPrefabs(ZNetScene.instance) is { Count: > 0 };

    /// <summary>
    /// The checks run from cheapest to costliest: the drop prefab name, then the cached SharedData
    /// reference or the "$flg_taming_orb" name token, then the negative cache, then the ObjectDB
    /// reverse lookup. Each positive result records the SharedData as the orb's and clears it from
    /// the negative cache.
    /// </summary>
    private static bool IsTamingOrb(ItemDrop.ItemData item) {
        if (item == null || item.m_shared == null) return false;
        if (item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName) {
            // The null-coalescing assignment keeps the first SharedData seen, whereas the ObjectDB
            // path below overwrites the cache.
            _tamingOrbSharedData ??= item.m_shared;
            NonTamingOrbSharedData.Remove(item.m_shared);
            return true;
        }
        if (ReferenceEquals(item.m_shared, _tamingOrbSharedData) || item.m_shared.m_name == "$flg_taming_orb") {
            _tamingOrbSharedData ??= item.m_shared;
            NonTamingOrbSharedData.Remove(item.m_shared);
            return true;
        }
        if (NonTamingOrbSharedData.Contains(item.m_shared)) return false;
        if (ObjectDB.instance != null && ObjectDB.instance.TryGetItemPrefab(item.m_shared, out GameObject prefab)) {
            if (prefab != null && prefab.name == PrefabName) {
                _tamingOrbSharedData = item.m_shared;
                NonTamingOrbSharedData.Remove(item.m_shared);
                return true;
            }
            // Only a lookup that finds a prefab with another name is cached as negative. If
            // ObjectDB is absent or the lookup fails, nothing is stored, so later calls try again.
            NonTamingOrbSharedData.Add(item.m_shared);
        }
        return false;
    }

    /// <summary>
    /// Prefers the ZNetScene prefab when it has the full droppable-item component set. Otherwise it
    /// falls back to FindItemPrefab and applies the same shape test, returning null if that test
    /// fails.
    /// </summary>
    private static GameObject? FindSpawnableItemPrefab(ObjectDB objectDb, string prefabName) {
        if (ZNetScene.instance != null && GameAccess.NamedPrefabs(ZNetScene.instance).TryGetValue(prefabName.GetStableHashCode(), out GameObject prefab)
            && prefab != null && HasSpawnableItemShape(prefab)) return prefab;
        GameObject? dbPrefab = FindItemPrefab(objectDb, prefabName);
        return dbPrefab != null && HasSpawnableItemShape(dbPrefab) ? dbPrefab : null;
    }

    /// <summary>
    /// Lookup order: the ObjectDB hash table, then a linear name scan of m_items, then
    /// GetItemPrefab, and last the ZNetScene name table. That last result is returned without a
    /// null or shape check.
    /// </summary>
    private static GameObject? FindItemPrefab(ObjectDB objectDb, string prefabName) {
        if (objectDb != null) {
            int prefabHash = prefabName.GetStableHashCode();
            if (GameAccess.ItemHashes(objectDb).TryGetValue(prefabHash, out GameObject prefab) && prefab != null) return prefab;
            GameObject? itemPrefab = objectDb.m_items.FirstOrDefault(item => item != null && item.name == prefabName);
            if (itemPrefab != null) return itemPrefab;
            GameObject? dbPrefab = objectDb.GetItemPrefab(prefabName);
            if (dbPrefab != null) return dbPrefab;
        }

        return ZNetScene.instance != null && GameAccess.NamedPrefabs(ZNetScene.instance).TryGetValue(prefabName.GetStableHashCode(), out GameObject sceneItemPrefab)
            ? sceneItemPrefab : null;
    }

    /// <summary>
    /// All six checks must pass. The collider search includes inactive children, so a collider on a
    /// disabled child still counts.
    /// </summary>
    private static bool HasSpawnableItemShape(GameObject prefab) {
        return prefab != null
               && prefab.GetComponent<ItemDrop>() != null
               && prefab.GetComponent<ZNetView>() != null
               && prefab.GetComponent<ZSyncTransform>() != null
               && prefab.GetComponent<Rigidbody>() != null
               && prefab.GetComponent<Floating>() != null
               && prefab.GetComponentInChildren<Collider>(true) != null;
    }

    /// <summary>
    /// new Material copies the source, so tinting the copy does not change the shared asset used by
    /// other renderers. A null input or a failed copy returns null, and the caller then keeps the
    /// original material.
    /// </summary>
    private static Material? CreateSafeVisualMaterial(Material? preferred) {
        try {
            if (preferred != null) return new Material(preferred);
        } catch (Exception exception) {
            FeedLikeGrandmaPlugin.Log.LogDebug($"Could not clone {PrefabName} material: {exception.Message}");
        }
        return null;
    }

    private static void TintDragonTearCoreMeshes(GameObject prefab, Color color) {
        bool tinted = false;
        // The non-short-circuit |= means the hull is tinted even when the inner mesh succeeds, and
        // the debug message appears only when neither path has a renderer.
        tinted |= TintRendererAtPath(prefab, "attach/model/inner", color, forceOpaque: true);
        tinted |= TintRendererAtPath(prefab, "attach/model/hull", color, forceOpaque: false);
        if (!tinted) {
            FeedLikeGrandmaPlugin.Log.LogDebug($"{PrefabName}: DragonTear core mesh renderers were not found.");
        }
    }

    /// <summary>
    /// Returns true as soon as a renderer exists at the path, even if no material could be copied.
    /// The renderer is also enabled in that case.
    /// </summary>
    private static bool TintRendererAtPath(GameObject prefab, string path, Color color, bool forceOpaque) {
        Transform? transform = prefab.transform.Find(path);
        Renderer? renderer = transform == null ? null : transform.GetComponent<Renderer>();
        if (renderer == null) return false;
        // The sharedMaterials getter returns an array copy, so the edited array has to be assigned
        // back below for the changes to apply.
        Material[] materials = renderer.sharedMaterials;
        for (int i = 0; i < materials.Length; i++) {
            if (CreateSafeVisualMaterial(materials[i]) is not { } material) continue;
            TintMaterial(material, color, forceOpaque);
            materials[i] = material;
        }
        renderer.sharedMaterials = materials;
        renderer.enabled = true;
        return true;
    }

    /// <summary>
    /// Example with the orb green (0.18, 0.72, 0.28, 1) and a hull alpha of 0.4: the render color
    /// is (0.18, 0.72, 0.28, 0.4). The emission color is the green multiplied by 0.75 in every
    /// channel, giving (0.135, 0.54, 0.21, 0.75). Materials without a _Color property count as
    /// white.
    /// </summary>
    private static void TintMaterial(Material material, Color color, bool forceOpaque) {
        Color originalColor = material.HasProperty(ColorProperty) ? material.GetColor(ColorProperty) : Color.white;
        Color renderColor = new(color.r, color.g, color.b, forceOpaque ? 1f : originalColor.a);
        if (material.HasProperty(ColorProperty)) material.SetColor(ColorProperty, renderColor);
        if (material.HasProperty(TintColorProperty)) material.SetColor(TintColorProperty, renderColor);
        if (material.HasProperty(EmissionColorProperty)) {
            material.EnableKeyword("_EMISSION");
            material.SetColor(EmissionColorProperty, new Color(color.r, color.g, color.b, 1f) * 0.75f);
        }
        // Only forceOpaque switches the blend setup to opaque: mode 0, blend One/Zero, depth
        // writes on, and the alpha-blend keywords turned off.
        if (!forceOpaque) return;
        if (material.HasProperty(ModeProperty)) material.SetFloat(ModeProperty, 0f);
        if (material.HasProperty(SrcBlendProperty)) material.SetFloat(SrcBlendProperty, (float)UnityEngine.Rendering.BlendMode.One);
        if (material.HasProperty(DstBlendProperty)) material.SetFloat(DstBlendProperty, (float)UnityEngine.Rendering.BlendMode.Zero);
        if (material.HasProperty(ZWriteProperty)) material.SetFloat(ZWriteProperty, 1f);
        material.DisableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // A render queue of -1 tells Unity to use the shader's own queue instead of a transparent
        // override.
        material.renderQueue = -1;
    }

    /// <summary>
    /// Even when this returns false, prefabName holds the resolved name unless the object was null.
    /// The result is true only when ZNetScene knows that name.
    /// </summary>
    private static bool TryGetPrefabName(GameObject? gameObject, out string prefabName) {
        prefabName = string.Empty;
        if (gameObject == null) return false;
        prefabName = Utils.GetPrefabName(gameObject);
        return !string.IsNullOrWhiteSpace(prefabName) && ZNetScene.instance.GetPrefab(prefabName) != null;
    }

    /// <summary>
    /// Equality is object identity, and hashing uses RuntimeHelpers.GetHashCode, so any Equals or
    /// GetHashCode that SharedData overrides is never used.
    /// </summary>
    private sealed class SharedDataReferenceComparer : IEqualityComparer<ItemDrop.ItemData.SharedData> {
        public bool Equals(ItemDrop.ItemData.SharedData x, ItemDrop.ItemData.SharedData y) => ReferenceEquals(x, y);

        public int GetHashCode(ItemDrop.ItemData.SharedData obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Client-side record of one capture in progress. It holds the request, the item used, the
    /// server's prepared reply, the phase, and realtime stamps for the start and the most recent
    /// send.
    /// </summary>
    private sealed class ClientCaptureTransaction {
        public required OrbCaptureRequest Request { get; init; }
        public ItemDrop.ItemData? Item { get; set; }
        public OrbCapturePrepared? Prepared { get; set; }
        public OrbCaptureClientPhase Phase { get; set; }
        public bool DelayElapsed { get; set; }
        public float StartedRealtime { get; init; }
        public float LastSentRealtime { get; set; }
    }

    /// <summary>
    /// Server-side record of one capture. It tracks the requester and owner peers, the prepared
    /// data and results, and the sets of owner peers sent prepare and commit messages, which both
    /// start empty.
    /// </summary>
    private sealed class ServerCaptureTransaction {
        public required OrbCaptureRequest Request { get; init; }
        public long RequesterPeerId { get; set; }
        public long OwnerPeerId { get; set; }
        public bool CommitForwarded { get; set; }
        public OrbCaptureServerPhase Phase { get; set; }
        public OrbCapturePrepared? Prepared { get; set; }
        public OrbCaptureResult? Result { get; set; }
        public OrbCaptureResult? PendingResult { get; set; }
        public HashSet<long> PrepareOwnerPeerIds { get; } = new();
        public HashSet<long> CommitOwnerPeerIds { get; } = new();
        public long UpdatedAtTicks { get; set; }
    }

    /// <summary>
    /// A completed capture result with the tick count at which it was stored.
    /// </summary>
    private sealed class OwnerCaptureTransaction {
        public required OrbCaptureResult Result { get; init; }
        public long CompletedAtTicks { get; init; }
    }

    /// <summary>
    /// Client-side record of one release. It carries the captured payload and the creature prefab,
    /// plus flags for approval, delay and spawn attempt, and the spawned object.
    /// </summary>
    private sealed class ClientReleaseTransaction {
        public required OrbReleaseRequest Request { get; init; }
        public ItemDrop.ItemData? Item { get; set; }
        public required CapturedTamePayload Payload { get; init; }
        public required GameObject? CreaturePrefab { get; init; }
        public bool Approved { get; set; }
        public bool DelayElapsed { get; set; }
        public bool SpawnAttempted { get; set; }
        public GameObject? Spawned { get; set; }
        public OrbReleaseResult? Result { get; set; }
        public float StartedRealtime { get; init; }
        public float LastSentRealtime { get; set; }
    }

    /// <summary>
    /// Server-side record of one release: its requester, its result, and the tick count of its last
    /// update.
    /// </summary>
    private sealed class ServerReleaseTransaction {
        public required OrbReleaseRequest Request { get; init; }
        public long RequesterPeerId { get; set; }
        public OrbReleaseResult? Result { get; set; }
        public long UpdatedAtTicks { get; set; }
    }

    /// <summary>
    /// Wire message that starts a capture. Write and TryRead use the same five-field order, and a
    /// change to one needs the same change in the other.
    /// </summary>
    private sealed class OrbCaptureRequest {
        public string TransactionId { get; init; } = string.Empty;
        public ZDOID RequesterId { get; init; }
        public ZDOID TargetId { get; init; }
        public string OrbId { get; init; } = string.Empty;
        public string ExpectedPrefab { get; init; } = string.Empty;

        /// <summary>
        /// Compares every field except TransactionId. OrbId must match exactly, while
        /// ExpectedPrefab ignores letter case.
        /// </summary>
        public bool Matches(OrbCaptureRequest other) =>
            RequesterId.Equals(other.RequesterId) && TargetId.Equals(other.TargetId) &&
            OrbId.Equals(other.OrbId, StringComparison.Ordinal) && ExpectedPrefab.Equals(other.ExpectedPrefab, StringComparison.OrdinalIgnoreCase);

        public ZPackage Write() {
            ZPackage package = new();
            package.Write(TransactionId);
            package.Write(RequesterId);
            package.Write(TargetId);
            package.Write(OrbId);
            package.Write(ExpectedPrefab);
            return package;
        }

        /// <summary>
        /// A package that is too short or malformed makes a read throw. That is caught and reported
        /// as false with a null message.
        /// </summary>
        public static bool TryRead(ZPackage pkg, out OrbCaptureRequest? message) {
            message = null;
            try {
                message = new OrbCaptureRequest {
                    TransactionId = pkg.ReadString(), RequesterId = pkg.ReadZDOID(), TargetId = pkg.ReadZDOID(),
                    OrbId = pkg.ReadString(), ExpectedPrefab = pkg.ReadString()
                };
                return true;
            } catch (Exception) {
                return false;
            }
        }
    }

    /// <summary>
    /// Reply to a capture prepare step. Failure fills only the identifying fields and the message,
    /// so Success and RetryOwner stay false and the payload fields stay empty.
    /// </summary>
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

        public static OrbCapturePrepared Failure(OrbCaptureRequest request, string message) => new() {
            TransactionId = request.TransactionId, TargetId = request.TargetId, ExpectedPrefab = request.ExpectedPrefab, Message = message
        };

        public ZPackage Write() {
            ZPackage package = new();
            package.Write(TransactionId);
            package.Write(Success);
            package.Write(RetryOwner);
            package.Write(TargetId);
            package.Write(ExpectedPrefab);
            package.Write(Payload);
            package.Write(CreatureManagerState);
            package.Write(Message);
            // Only the empty-orb terminal path carries this suffix. Other peers keep
            // reading the original schema unchanged.
            if (RecoverEmptyOrb) package.Write(true);
            return package;
        }

        /// <summary>
        /// After the eight standard fields, any leftover data must be exactly the optional suffix:
        /// one byte equal to 1, at the very end, on a failed message with no retry and empty
        /// payload and state. Anything else is rejected with a null message.
        /// </summary>
        public static bool TryRead(ZPackage pkg, out OrbCapturePrepared? message) {
            message = null;
            try {
                message = new OrbCapturePrepared {
                    TransactionId = pkg.ReadString(), Success = pkg.ReadBool(), RetryOwner = pkg.ReadBool(),
                    TargetId = pkg.ReadZDOID(), ExpectedPrefab = pkg.ReadString(), Payload = pkg.ReadString(),
                    CreatureManagerState = pkg.ReadString(), Message = pkg.ReadString()
                };
                if (pkg.GetPos() < pkg.Size()) {
                    message.RecoverEmptyOrb = pkg.ReadByte() == 1;
                    if (pkg.GetPos() != pkg.Size() || !message.RecoverEmptyOrb || message.Success || message.RetryOwner ||
                        message.Payload.Length != 0 || message.CreatureManagerState.Length != 0) {
                        message = null;
                        return false;
                    }
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }
    }

    /// <summary>
    /// Final capture outcome. It uses the prepared message's layout without the payload, state and
    /// recovery fields.
    /// </summary>
    private sealed class OrbCaptureResult {
        public string TransactionId { get; init; } = string.Empty;
        public bool Success { get; set; }
        public bool RetryOwner { get; set; }
        public ZDOID TargetId { get; init; }
        public string ExpectedPrefab { get; init; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        public ZPackage Write() {
            ZPackage package = new();
            package.Write(TransactionId);
            package.Write(Success);
            package.Write(RetryOwner);
            package.Write(TargetId);
            package.Write(ExpectedPrefab);
            package.Write(Message);
            return package;
        }

        /// <summary>
        /// As with the other readers, any read exception yields false and a null message.
        /// </summary>
        public static bool TryRead(ZPackage pkg, out OrbCaptureResult? message) {
            message = null;
            try {
                message = new OrbCaptureResult {
                    TransactionId = pkg.ReadString(), Success = pkg.ReadBool(), RetryOwner = pkg.ReadBool(),
                    TargetId = pkg.ReadZDOID(), ExpectedPrefab = pkg.ReadString(), Message = pkg.ReadString()
                };
                return true;
            } catch (Exception) {
                return false;
            }
        }
    }

    /// <summary>
    /// Wire message that asks to release a captured creature at a chosen position and rotation.
    /// </summary>
    private sealed class OrbReleaseRequest {
        public string TransactionId { get; init; } = string.Empty;
        public ZDOID RequesterId { get; init; }
        public string OrbId { get; init; } = string.Empty;
        public string Payload { get; init; } = string.Empty;
        public string CreatureManagerState { get; init; } = string.Empty;
        public Vector3 SpawnPosition { get; init; }
        public Quaternion SpawnRotation { get; init; }

        /// <summary>
        /// TransactionId is not compared. Unity's Vector3 and Quaternion equality operators are
        /// approximate, so spawn poses that differ only slightly still match.
        /// </summary>
        public bool Matches(OrbReleaseRequest other) =>
            RequesterId.Equals(other.RequesterId) && OrbId.Equals(other.OrbId, StringComparison.Ordinal) &&
            Payload.Equals(other.Payload, StringComparison.Ordinal) && CreatureManagerState.Equals(other.CreatureManagerState, StringComparison.Ordinal) &&
            SpawnPosition == other.SpawnPosition && SpawnRotation == other.SpawnRotation;

        public ZPackage Write() {
            ZPackage package = new();
            package.Write(TransactionId);
            package.Write(RequesterId);
            package.Write(OrbId);
            package.Write(Payload);
            package.Write(CreatureManagerState);
            package.Write(SpawnPosition);
            package.Write(SpawnRotation);
            return package;
        }

        /// <summary>
        /// Fields are read in the order Write emits them, and a short package makes this return
        /// false.
        /// </summary>
        public static bool TryRead(ZPackage pkg, out OrbReleaseRequest? message) {
            message = null;
            try {
                message = new OrbReleaseRequest {
                    TransactionId = pkg.ReadString(), RequesterId = pkg.ReadZDOID(), OrbId = pkg.ReadString(),
                    Payload = pkg.ReadString(), CreatureManagerState = pkg.ReadString(), SpawnPosition = pkg.ReadVector3(), SpawnRotation = pkg.ReadQuaternion()
                };
                return true;
            } catch (Exception) {
                return false;
            }
        }
    }

    private sealed partial class OrbReleaseApproval {
        /// <summary>
        /// Only SuccessResult sets this to true.
        /// </summary>
        public bool Success { get; init; }

        /// <summary>
        /// The success reply copies the transaction and orb ids and leaves Message unset.
        /// </summary>
        public static OrbReleaseApproval SuccessResult(OrbReleaseRequest request) => new() { TransactionId = request.TransactionId, OrbId = request.OrbId, Success = true };
        public static OrbReleaseApproval Failure(OrbReleaseRequest request, string message) => new() { TransactionId = request.TransactionId, OrbId = request.OrbId, Message = message };

        /// <summary>
        /// Order is TransactionId, OrbId, Success, then Message, matching TryRead.
        /// </summary>
        public ZPackage Write() {
            ZPackage package = new();
            package.Write(TransactionId);
            package.Write(OrbId);
            package.Write(Success);
            package.Write(Message);
            return package;
        }

        /// <summary>
        /// Any read exception is caught and reported as false with a null message.
        /// </summary>
        public static bool TryRead(ZPackage pkg, out OrbReleaseApproval? message) {
            message = null;
            try {
                message = new OrbReleaseApproval { TransactionId = pkg.ReadString(), OrbId = pkg.ReadString(), Success = pkg.ReadBool(), Message = pkg.ReadString() };
                return true;
            } catch (Exception) {
                return false;
            }
        }
    }
}
