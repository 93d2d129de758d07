/*
 * Builds the taming orb item prefab from an embedded asset bundle and registers it, with its
 * recipe, in the game's item and prefab registries. It also recognizes orb items, reads the
 * creature payload stored on them, and throttles orb requests per peer. EnsurePrefab loads the
 * bundle once and caches the prefab under a hidden, persistent container; RegisterWithObjectDb,
 * RegisterWithZNetScene and RegisterRecipe then take that prefab. IsTamingOrb keeps a marker
 * shared-data reference plus a negative cache, so repeated checks rarely need a registry lookup.
 * The OdinHorse helpers restore armor on a released horse by setting its ZDO flag, calling its RPC
 * when it is registered, and switching on its armor child objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Compares SharedData by object identity, so two distinct item definitions with
        /// equal-looking fields stay separate keys. RuntimeHelpers.GetHashCode returns the identity
        /// hash, which agrees with ReferenceEquals.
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

        private static readonly Quaternion CreatureIconRotation = Quaternion.Euler(23f, 51f, 25.8f);
        /// <summary>
        /// Uses the identity comparer above, so each SharedData instance owns its own inner
        /// string-to-int map even if another instance looks equal.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Dictionary<string, int>> CreatureIconVariants = new Dictionary<ItemDrop.ItemData.SharedData, Dictionary<string, int>>(new SharedDataReferenceComparer());
        /// <summary>
        /// Portrait cache and failure set ignore case, so names differing only in letter case share
        /// one entry.
        /// </summary>
        private static readonly Dictionary<string, Sprite> CreaturePortraits = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> CreatureIconFailures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, List<Type>> IconComponentDependencies = new Dictionary<Type, List<Type>>();
        /// <summary>
        /// GetStableHashCode gives the same integer on every peer and in every session, unlike
        /// string.GetHashCode, so these keys can be stored on ZDOs and read back elsewhere.
        /// </summary>
        private static readonly int ReleaseTransactionHash = "flg_taming_orb_release_tx".GetStableHashCode();
        private static readonly int ReleaseOrbHash = "flg_taming_orb_release_orb".GetStableHashCode();
        private static readonly int ReleaseOriginHash = "flg_taming_orb_release_origin".GetStableHashCode();
        private static readonly int ReleaseReadyHash = "flg_taming_orb_release_ready".GetStableHashCode();
        private static readonly int CaptureTransactionHash = "flg_taming_orb_capture_tx".GetStableHashCode();
        /// <summary>
        /// Transaction maps compare ids ordinally, character by character, with no culture or case
        /// folding.
        /// </summary>
        private static readonly Dictionary<string, ClientCaptureTransaction> ClientCaptureTransactions = new Dictionary<string, ClientCaptureTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ServerCaptureTransaction> ServerCaptureTransactions = new Dictionary<string, ServerCaptureTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<ZDOID, string> ServerCaptureLocks = new Dictionary<ZDOID, string>();
        private static readonly Dictionary<string, OwnerCaptureTransaction> OwnerCaptureResults = new Dictionary<string, OwnerCaptureTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ClientReleaseTransaction> ClientReleaseTransactions = new Dictionary<string, ClientReleaseTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ServerReleaseTransaction> ServerReleaseTransactions = new Dictionary<string, ServerReleaseTransaction>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> ServerOrbActionLocks = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly OrbUseGate OrbUses = new OrbUseGate();
        private static string _orbJournalStorageStatus = "not_opened";
        private static readonly Dictionary<string, float> OrbRecoveryRequests = new Dictionary<string, float>(StringComparer.Ordinal);
        private static float _lastReleaseRecoveryScan = -100f;
        private static readonly Dictionary<string, ZDOID> RecoveredReleaseIds = new Dictionary<string, ZDOID>(StringComparer.Ordinal);
        private static readonly HashSet<string> SessionFinalOrbTransactions = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<ZDOID, string> DurableCaptureTargets = new Dictionary<ZDOID, string>();
        private static readonly Dictionary<string, float> OrbFailureLogTimes = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Negative cache for IsTamingOrb, which adds to it and removes from it; unlike the icon
        /// map it uses the default comparer.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.SharedData> NonTamingOrbSharedData = new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Hashed the same way as the other keys, so they can be matched against the horse's own
        /// ZDO key and RPC names.
        /// </summary>
        private static readonly int OdinHorseHaveArmorHash = OdinHorseHaveArmorKey.GetStableHashCode();
        private static readonly int OdinHorseSetArmorRpcHash = "SetArmor".GetStableHashCode();
        /// <summary>
        /// Resolved once at type initialization from Unity's layer names into a single bit mask.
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
        /// Per-peer throttle driven by a clock value in seconds that the caller supplies. A peer
        /// may start only when it holds no unexpired reservation, had no success in the last second
        /// and is past any failure retry delay. Refusals are remembered per peer and transaction
        /// for 120 seconds.
        /// </summary>
        private sealed class OrbUseGate
        {
            private const double SuccessCooldownSeconds = 1.0;
            private const double FailureRetrySeconds = 0.25;
            /// <summary>
            /// At most one reservation per peer, expiring 30 seconds after Reserve.
            /// </summary>
            private readonly Dictionary<long, (string Transaction, double ExpiresAt)> _pending =
                new Dictionary<long, (string Transaction, double ExpiresAt)>();
            private readonly Dictionary<long, double> _success = new Dictionary<long, double>();
            private readonly Dictionary<long, double> _retryAfter = new Dictionary<long, double>();
            /// <summary>
            /// Keyed by peer and transaction id, so only that exact transaction is refused; a new
            /// id from the same peer is judged afresh.
            /// </summary>
            private readonly Dictionary<(long Peer, string Transaction), double> _refused =
                new Dictionary<(long, string), double>();
            /// <summary>
            /// Starting at zero makes the first AllowRequest run a cleanup sweep.
            /// </summary>
            private double _nextCleanup;

            /// <summary>
            /// Resetting _nextCleanup to zero makes the next AllowRequest sweep at once.
            /// </summary>
            internal void Clear()
            {
                _pending.Clear();
                _success.Clear();
                _retryAfter.Clear();
                _refused.Clear();
                _nextCleanup = 0.0;
            }

            /// <summary>
            /// Example: after Succeed at now = 10, CanStart at 10.5 is false because 10 + 1 &gt;
            /// 10.5. At 11.0 it is true, because 11 &gt; 11 is false. Reservations block until
            /// their expiry in the same way.
            /// </summary>
            internal bool CanStart(long peer, double now)
            {
                if (_pending.TryGetValue(peer, out var pending) && pending.ExpiresAt > now)
                {
                    return false;
                }

                if (_success.TryGetValue(peer, out var last) && last + SuccessCooldownSeconds > now)
                {
                    return false;
                }

                return !RetryLimited(peer, now);
            }

            /// <summary>
            /// The comparison is strict, so at exactly the retry time the peer is allowed again.
            /// </summary>
            internal bool RetryLimited(long peer, double now)
            {
                return _retryAfter.TryGetValue(peer, out var retryAt) &&
                    retryAt > now;
            }

            /// <summary>
            /// Overwrites any earlier delay, so each failure restarts the 0.25 second wait from
            /// now.
            /// </summary>
            internal void Fail(long peer, double now)
            {
                _retryAfter[peer] = now + FailureRetrySeconds;
            }

            /// <summary>
            /// Records a refusal for this transaction and also applies the failure delay to the
            /// peer.
            /// </summary>
            internal void Reject(long peer, string transaction, double now)
            {
                RememberRefusal(peer, transaction, now);
                Fail(peer, now);
            }

            /// <summary>
            /// Decides whether a request may proceed, but reserves nothing; the caller must call
            /// Reserve to hold the slot. A repeat of a recently refused transaction is turned away
            /// before the cooldown checks run. A new denial is remembered so retries of the same id
            /// are refused cheaply.
            /// </summary>
            internal bool AllowRequest(long peer, string transaction, double now)
            {
                // Expired entries are swept at most once every 60 seconds, so the tables stay
                // bounded without scanning on every request.
                if (now >= _nextCleanup)
                {
                    _nextCleanup = now + 60.0;
                    // Keys are copied into a list first, because a Dictionary cannot be changed
                    // while it is being enumerated.
                    foreach (var key in new List<long>(_pending.Keys))
                    {
                        if (_pending[key].ExpiresAt <= now)
                        {
                            _pending.Remove(key);
                        }
                    }

                    foreach (var key in new List<long>(_success.Keys))
                    {
                        if (_success[key] + SuccessCooldownSeconds <= now)
                        {
                            _success.Remove(key);
                        }
                    }

                    foreach (var key in new List<long>(_retryAfter.Keys))
                    {
                        if (_retryAfter[key] <= now)
                        {
                            _retryAfter.Remove(key);
                        }
                    }

                    foreach (var key in new List<(long Peer, string Transaction)>(_refused.Keys))
                    {
                        if (_refused[key] <= now)
                        {
                            _refused.Remove(key);
                        }
                    }
                }

                if (_refused.TryGetValue((peer, transaction), out var refusedUntil) &&
                    refusedUntil > now)
                {
                    return false;
                }

                if (CanStart(peer, now))
                {
                    return true;
                }

                RememberRefusal(peer, transaction, now);
                return false;
            }

            /// <summary>
            /// Once the table holds MaxOrbServerTransactions entries, nothing is written, not even
            /// a refresh of an existing key, until the sweep removes expired entries.
            /// </summary>
            private void RememberRefusal(long peer, string transaction, double now)
            {
                if (_refused.Count < MaxOrbServerTransactions)
                {
                    _refused[(peer, transaction)] = now + 120.0;
                }
            }

            /// <summary>
            /// Replaces any earlier reservation of this peer, whichever transaction it belonged to.
            /// </summary>
            internal void Reserve(long peer, string transaction, double now)
            {
                _pending[peer] = (transaction, now + 30.0);
            }

            /// <summary>
            /// Removes the reservation only when it belongs to the same transaction, so a late
            /// cancel of an older transaction cannot release a newer one.
            /// </summary>
            internal void Cancel(long peer, string transaction)
            {
                if (_pending.TryGetValue(peer, out var pending) && pending.Transaction == transaction)
                {
                    _pending.Remove(peer);
                }
            }

            /// <summary>
            /// Keeps the latest time, so an out-of-order older timestamp cannot shorten the
            /// cooldown. It leaves _pending untouched.
            /// </summary>
            internal void Succeed(long peer, double now)
            {
                if (!_success.TryGetValue(peer, out var previous) || now > previous)
                {
                    _success[peer] = now;
                }
            }
        }

        /// <summary>
        /// Client-side state of one capture attempt; the request and start time are fixed when the
        /// object is created.
        /// </summary>
        private sealed class ClientCaptureTransaction
        {
            public OrbCaptureRequest Request { get; init; }
            public ItemDrop.ItemData Item { get; set; }
            public OrbCapturePrepared Prepared { get; set; }
            public OrbCaptureClientPhase Phase { get; set; }
            public float StartedRealtime { get; init; }
            public float LastSentRealtime { get; set; }
        }

        /// <summary>
        /// Server-side state of one capture, tracking the requester, the owner peer and the sets of
        /// owner peers involved in the prepare and commit steps.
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
            public Vector3 EffectPosition { get; set; }
            public int EffectPrefab { get; set; }
            public bool Recovering { get; set; }
            public long UpdatedAtTicks { get; set; }
        }

        /// <summary>
        /// Completed capture result held with its completion time.
        /// </summary>
        private sealed class OwnerCaptureTransaction
        {
            public OrbCaptureResult Result { get; init; }
            public long CompletedAtTicks { get; init; }
        }

        /// <summary>
        /// Does nothing unless the payload recorded armor, the view is valid and the tameable's
        /// root name marks it as an OdinHorse. The ZDO flag is written first, the RPC is invoked
        /// only if a handler for it is registered, and the armor child objects are then enabled
        /// locally whatever happened with the RPC.
        /// </summary>
        private static void RestoreOdinHorseArmor(
            CapturedTamePayload payload,
            Tameable tameable,
            ZNetView nview,
            ZDO zdo)
        {
            if (!payload.OdinHorseHasArmor || tameable == null || nview == null ||
                !nview.IsValid() || !LooksLikeOdinHorse(tameable))
            {
                return;
            }

            // OdinHorse persists HaveArmor on its own ZDO. Set it directly so the
            // value is synced even when the SetArmor RPC is not registered.
            zdo.Set(OdinHorseHaveArmorHash, true);
            // The handler table is checked before invoking, so the RPC is skipped when the horse
            // has no SetArmor handler. Exceptions from the call are logged at debug level and do
            // not stop the visual update.
            if (GameAccess.RpcHandlers(nview) != null &&
                GameAccess.RpcHandlers(nview).Contains(OdinHorseSetArmorRpcHash))
            {
                try
                {
                    nview.InvokeRPC(ZNetView.Everybody, "SetArmor", true);
                }
                catch (Exception exception)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug(
                        "Could not invoke OdinHorse SetArmor RPC for " +
                        tameable.name + ": " + exception.Message);
                }
            }

            TrySetOdinHorseArmorObjects(tameable, true);
        }

        /// <summary>
        /// Substring match on the root object's name, ignoring case, so instance names with extra
        /// suffixes such as "(Clone)" still match.
        /// </summary>
        private static bool LooksLikeOdinHorse(Tameable tameable)
        {
            return tameable != null &&
                tameable.transform.root.gameObject.name.IndexOf(
                    "rae_OdinHorse",
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true if either the mask or the armor child was found. Any exception is logged at
        /// debug level and reported as false, so a failure here cannot abort the release.
        /// </summary>
        private static bool TrySetOdinHorseArmorObjects(
            Tameable tameable,
            bool enabled)
        {
            try
            {
                bool maskChanged = TrySetChildActive(
                    tameable.transform,
                    "Horse_mask",
                    enabled);
                bool underlayChanged = TrySetChildActive(
                    tameable.transform,
                    "horse_armor",
                    enabled);
                return maskChanged || underlayChanged;
            }
            catch (Exception exception)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug(
                    "Could not set OdinHorse armor visuals for " +
                    tameable.name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// The result reports whether the named child exists, not whether its active state actually
        /// changed.
        /// </summary>
        private static bool TrySetChildActive(
            Transform root,
            string childName,
            bool enabled)
        {
            Transform child = FindChildRecursive(root, childName);
            if (child == null)
            {
                return false;
            }

            child.gameObject.SetActive(enabled);
            return true;
        }

        /// <summary>
        /// Depth-first, pre-order search of the descendants only; the root itself is never tested.
        /// With children A (holding child X) and B, searching for X checks A, then A's children,
        /// and finds X before B is visited.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            foreach (Transform child in root)
            {
                if (child.name == childName)
                {
                    return child;
                }

                Transform descendant = FindChildRecursive(child, childName);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false with a null payload when the item is null, the custom data lacks
        /// PayloadKey, or the stored text is blank. Otherwise the deserializer decides, and
        /// logWarnings is passed through to it.
        /// </summary>
        private static bool TryReadPayload(
            ItemDrop.ItemData item,
            out CapturedTamePayload payload,
            bool logWarnings = true)
        {
            payload = null;
            if (item == null ||
                !item.m_customData.TryGetValue(PayloadKey, out string serialized) ||
                string.IsNullOrWhiteSpace(serialized))
            {
                return false;
            }

            return CapturedTamePayload.TryDeserialize(serialized, out payload, logWarnings);
        }

        /// <summary>
        /// Falls back in order: the stored name, the localized name of the prefab's Character, and
        /// finally the raw prefab name. The last is used when the scene, the prefab, the Character
        /// or the Localization instance is missing.
        /// </summary>
        private static string GetPayloadDisplayName(CapturedTamePayload payload)
        {
            if (!string.IsNullOrWhiteSpace(payload.Name))
            {
                return payload.Name;
            }

            GameObject prefab = ZNetScene.instance == null ? null :
                ZNetScene.instance.GetPrefab(payload.Prefab);
            Character characterPrefab = prefab == null ? null :
                prefab.GetComponent<Character>();
            return characterPrefab == null || Localization.instance == null ? payload.Prefab :
                Localization.instance.Localize(characterPrefab.m_name);
        }

        /// <summary>
        /// True with no graphics device, as in batch mode, or on a dedicated server. ZNet.instance
        /// is tested as a Unity object, so a destroyed ZNet counts as absent.
        /// </summary>
        private static bool Headless
        {
            get
            {
                return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                    ZNet.instance && ZNet.instance.IsDedicated();
            }
        }

        /// <summary>
        /// Returns the cached prefab or builds it once. On any failure it logs, destroys the
        /// half-built object and returns null without caching, so the next call tries again.
        /// </summary>
        private static GameObject EnsurePrefab()
        {
            if (_prefab)
            {
                return _prefab;
            }

            AssetBundle bundle = null;
            GameObject candidate = null;
            try
            {
                // The resource stream is copied into memory because AssetBundle.LoadFromMemory
                // takes a byte array.
                using (Stream source = typeof(TamingOrbSystem).Assembly.GetManifestResourceStream(
                           "FeedLikeGrandma.ChitinOrb") ??
                       throw new InvalidDataException("Missing Taming Orb bundle."))
                using (MemoryStream copy = new MemoryStream())
                {
                    source.CopyTo(copy);
                    bundle = AssetBundle.LoadFromMemory(copy.ToArray());
                    if (!bundle)
                    {
                        throw new InvalidDataException("Invalid Taming Orb bundle.");
                    }

                    // Headless processes load the "body" asset and skip the drop visuals;
                    // graphical clients load "orb".
                    bool clientVisual = !Headless;
                    GameObject source3D = bundle.LoadAsset<GameObject>(
                        clientVisual ? "orb" : "body");
                    Sprite icon = bundle.LoadAsset<Sprite>("icon");
                    // The prefab needs a Rigidbody and a SphereCollider, and the icon must be a
                    // readable texture exactly CreatureIconSize pixels square; anything else is
                    // rejected.
                    if (!source3D || !source3D.GetComponent<Rigidbody>() ||
                        !source3D.GetComponentInChildren<SphereCollider>(true) ||
                        !icon || !icon.texture || !icon.texture.isReadable ||
                        icon.texture.width != CreatureIconSize ||
                        icon.texture.height != CreatureIconSize)
                    {
                        throw new InvalidDataException("Incomplete Taming Orb prefab or icon.");
                    }

                    // Instantiated under the inactive container, so the copy is inactive in the
                    // hierarchy and the components added below do not run Awake on this template.
                    candidate = UnityEngine.Object.Instantiate(
                        source3D,
                        EnsurePrefabContainer().transform);
                    candidate.name = PrefabName;
                    // Marked persistent so dropped orbs are saved with the world.
                    candidate.AddComponent<ZNetView>().m_persistent = true;
                    candidate.AddComponent<ZSyncTransform>();
                    ItemDrop itemDrop = candidate.AddComponent<ItemDrop>();
                    Floating floating = candidate.AddComponent<Floating>();
                    floating.m_waterLevelOffset = 0.6f;
                    // Item data must be set before the visuals are installed and before the prefab
                    // is cached.
                    ConfigureItemData(itemDrop, icon);
                    if (clientVisual)
                    {
                        TamingOrbDropVisual.Install(
                            candidate,
                            bundle.LoadAsset<Material>("filled"),
                            bundle.LoadAsset<Material>("spirit"));
                    }

                    _prefab = candidate;
                    return candidate;
                }
            }
            catch (Exception exception)
            {
                if (candidate)
                {
                    UnityEngine.Object.Destroy(candidate);
                }

                FeedLikeGrandmaPlugin.Log.LogError($"Failed to load {PrefabName}: {exception}");
                return null;
            }
            finally
            {
                // Unload(false) frees the bundle but keeps the assets already loaded from it,
                // which the prefab, icon and materials still use.
                if (bundle)
                {
                    bundle.Unload(false);
                }
            }
        }

        /// <summary>
        /// The container is created lazily, kept inactive so its children stay dormant templates,
        /// and marked DontDestroyOnLoad so it survives scene changes.
        /// </summary>
        private static GameObject EnsurePrefabContainer()
        {
            if (_prefabContainer != null)
            {
                return _prefabContainer;
            }

            _prefabContainer = new GameObject("FeedLikeGrandma Prefabs");
            _prefabContainer.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_prefabContainer);
            return _prefabContainer;
        }

        /// <summary>
        /// Builds a fresh SharedData, keeps the icon, and remembers the shared data in
        /// _tamingOrbSharedData so IsTamingOrb can recognize orbs by reference. m_dropPrefab points
        /// back at this object, so a dropped orb recreates this prefab.
        /// </summary>
        private static void ConfigureItemData(ItemDrop itemDrop, Sprite icon)
        {
            _icon = icon;
            itemDrop.m_itemData.m_dropPrefab = itemDrop.gameObject;
            itemDrop.m_itemData.m_worldLevel = 0;
            itemDrop.m_itemData.m_variant = 0;
            // Max stack size 1 keeps each orb a separate item, so each one keeps its own
            // m_customData payload.
            var shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$flg_taming_orb",
                m_description = "$flg_taming_orb_description",
                m_icons = new[] { icon },
                m_maxStackSize = 1,
                m_weight = 1f,
                m_itemType = ItemDrop.ItemData.ItemType.Misc,
                m_attachOverride = ItemDrop.ItemData.ItemType.None,
                m_useDurability = false,
                m_maxDurability = 0f,
                m_canBeReparied = false,
                m_destroyBroken = false,
                m_variants = 1,
                m_attackForce = 50f,
                m_attack = new Attack { m_attackRange = 2.4f, m_attackHeight = 0.8f },
                m_secondaryAttack = new Attack()
            };
            // One item stand orientation, facing forward and lifted 0.05 units.
            shared.m_itemStandOffsets.Add(new ItemStand.OrientationSettings
            {
                m_orientations = ItemStand.Orientation.LookingForward,
                m_position = Vector3.up * 0.05f
            });
            itemDrop.m_itemData.m_shared = shared;
            _tamingOrbSharedData = shared;
        }

        internal static void NormalizeWorldItemVariant(ItemDrop itemDrop)
        {
            // Variant zero keeps item rendering and hover paths on m_shared.m_icons.
            if (itemDrop != null && IsTamingOrb(itemDrop.m_itemData))
            {
                itemDrop.m_itemData.m_variant = 0;
            }
        }

        internal static bool ShouldSkipInventoryCloneWorldAwake(Component component)
        {
            // While ZNetView.m_forceDisableInit is set, an orb item is an inventory
            // clone rather than a placed world drop.
            if (!ZNetView.m_forceDisableInit || component == null) return false;
            GameObject gameObject = component.gameObject;
            // The name prefix test catches instances named after the prefab without needing a
            // component lookup.
            if (gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal)) return true;
            var itemDrop = gameObject.GetComponent<ItemDrop>();
            return itemDrop != null && IsTamingOrb(itemDrop.m_itemData);
        }

        /// <summary>
        /// Safe to call repeatedly: the prefab is added to the item list only once. The hash entry
        /// is replaced only when it is empty or already names this prefab, so a different item
        /// sharing the hash is left in place.
        /// </summary>
        private static void RegisterWithObjectDb(ObjectDB objectDb, GameObject prefab)
        {
            int hash = StringExtensionMethods.GetStableHashCode(PrefabName);
            if (objectDb.m_items.All(item => item == null || item.name != PrefabName))
            {
                objectDb.m_items.Add(prefab);
            }

            var hashes = GameAccess.ItemHashes(objectDb);
            if (!hashes.ContainsKey(hash))
            {
                hashes.Add(hash, prefab);
            }
            else if (hashes[hash] == null || hashes[hash].name == PrefabName)
            {
                hashes[hash] = prefab;
            }

            var itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                // Maps this exact SharedData instance to the prefab in the database's shared-data
                // table.
                GameAccess.ItemDataPrefabs(objectDb)[itemDrop.m_itemData.m_shared] = prefab;
            }
        }

        /// <summary>
        /// Prefabs with a ZNetView go in m_prefabs and others in m_nonNetViewPrefabs; EnsurePrefab
        /// always adds a ZNetView, so its prefab takes the first path. The named-prefab map follows
        /// the same replace-only-if-empty-or-ours rule as the item table.
        /// </summary>
        private static void RegisterWithZNetScene(ZNetScene zNetScene, GameObject prefab)
        {
            int hash = StringExtensionMethods.GetStableHashCode(PrefabName);
            if (prefab.GetComponent<ZNetView>() != null)
            {
                if (zNetScene.m_prefabs.All(existing => existing == null || existing.name != PrefabName))
                {
                    zNetScene.m_prefabs.Add(prefab);
                }
            }
            else if (zNetScene.m_nonNetViewPrefabs.All(
                         existing => existing == null || existing.name != PrefabName))
            {
                zNetScene.m_nonNetViewPrefabs.Add(prefab);
            }

            var prefabs = GameAccess.NamedPrefabs(zNetScene);
            if (!prefabs.ContainsKey(hash))
            {
                prefabs.Add(hash, prefab);
                return;
            }

            if (prefabs[hash] == null || prefabs[hash].name == PrefabName)
            {
                prefabs[hash] = prefab;
            }
        }

        /// <summary>
        /// Any previous recipe with the same name is removed first, so registering again, for
        /// example after a config change, leaves exactly one. When no station resolves, the station
        /// stays null and the recipe can be crafted without one.
        /// </summary>
        private static void RegisterRecipe(ObjectDB objectDb, GameObject prefab)
        {
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return;
            }

            objectDb.m_recipes.RemoveAll(
                recipe => recipe != null && recipe.name == RecipeName);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = RecipeName;
            recipe.m_enabled = true;
            recipe.m_amount = 1;
            recipe.m_item = itemDrop;
            recipe.m_resources = BuildRequirements(
                objectDb,
                FeedLikeGrandmaPlugin.TamingOrbRecipe.Value).ToArray();
            if (TryResolveCraftingStation(
                    FeedLikeGrandmaPlugin.TamingOrbCraftingStation.Value,
                    out CraftingStation station,
                    out int stationLevel))
            {
                recipe.m_craftingStation = station;
                recipe.m_minStationLevel = stationLevel;
            }
            objectDb.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Parses "Prefab" or "Prefab:Level". Examples: "forge:2" gives level 2; "forge" gives
        /// level 1; "forge:abc" fails to parse, leaving 0, which Mathf.Max raises to 1; "forge:-3"
        /// also becomes 1. Blank text or "None" returns false with no station.
        /// </summary>
        private static bool TryResolveCraftingStation(
            string stationText,
            out CraftingStation station,
            out int stationLevel)
        {
            station = null;
            stationLevel = 1;
            if (string.IsNullOrWhiteSpace(stationText) ||
                stationText.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string[] parts = stationText.Split(
                new[] { ':' },
                StringSplitOptions.RemoveEmptyEntries);
            string prefabName = parts[0].Trim();
            if (parts.Length > 1)
            {
                int.TryParse(
                    parts[1].Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out stationLevel);
                stationLevel = Mathf.Max(1, stationLevel);
            }

            GameObject prefab = ZNetScene.instance == null
                ? null
                : ZNetScene.instance.GetPrefab(prefabName);
            station = prefab == null ? null : prefab.GetComponent<CraftingStation>();
            if (station == null)
            {
                // The warning is logged only once the registry is populated, so an early call
                // before prefabs load stays quiet.
                if (IsZNetScenePrefabRegistryReady())
                {
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        "FLG_TamingOrb crafting station '" + prefabName +
                        "' was not found. Recipe will not require a station.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ready only when both the prefab list and the named-prefab map are non-null and
        /// non-empty.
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
        /// Checks, in order, the drop prefab's name, then the shared-data reference or its name
        /// token, then the ObjectDB prefab lookup. Any positive match adopts the shared data as the
        /// marker if none is set and removes it from the negative cache.
        /// </summary>
        private static bool IsTamingOrb(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            // A registered copy prefab's m_dropPrefab is the robust marker.
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName)
            {
                if (_tamingOrbSharedData == null)
                {
                    _tamingOrbSharedData = item.m_shared;
                }
                NonTamingOrbSharedData.Remove(item.m_shared);
                return true;
            }

            // The name token catches SharedData copies that are not the cached reference.
            if (ReferenceEquals(item.m_shared, _tamingOrbSharedData) ||
                item.m_shared.m_name == "$flg_taming_orb")
            {
                if (_tamingOrbSharedData == null)
                {
                    _tamingOrbSharedData = item.m_shared;
                }
                NonTamingOrbSharedData.Remove(item.m_shared);
                return true;
            }

            // Cache only non-orb shared data; unknown shared data still gets one
            // registry lookup.
            if (NonTamingOrbSharedData.Contains(item.m_shared))
            {
                return false;
            }

            // Shared data is cached as non-orb only when the database resolves it to a prefab with
            // another name. If ObjectDB is missing or has no entry, false is returned uncached so
            // a later call looks again.
            if (ObjectDB.instance != null &&
                ObjectDB.instance.TryGetItemPrefab(item.m_shared, out GameObject prefab))
            {
                if (prefab != null && prefab.name == PrefabName)
                {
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
        /// Looks up in this order: ObjectDB's hash table, a linear scan of its item list,
        /// GetItemPrefab, and then ZNetScene's named prefabs. Returns null when all of them miss or
        /// objectDb is null and no scene entry matches.
        /// </summary>
        private static GameObject FindItemPrefab(ObjectDB objectDb, string prefabName)
        {
            if (objectDb != null)
            {
                int hash = StringExtensionMethods.GetStableHashCode(prefabName);
                if (GameAccess.ItemHashes(objectDb)
                        .TryGetValue(hash, out GameObject cached) && cached != null)
                {
                    return cached;
                }

                GameObject item = objectDb.m_items.FirstOrDefault(
                    candidate => candidate != null && candidate.name == prefabName);
                if (item != null) return item;

                GameObject direct = objectDb.GetItemPrefab(prefabName);
                if (direct != null) return direct;
            }

            if (ZNetScene.instance != null && GameAccess.NamedPrefabs(ZNetScene.instance).TryGetValue(
                    StringExtensionMethods.GetStableHashCode(prefabName), out GameObject sceneCached) &&
                sceneCached != null)
            {
                return sceneCached;
            }
            return null;
        }

        /// <summary>
        /// Normalizes the object's name with Utils.GetPrefabName and succeeds only if ZNetScene
        /// knows that name. The name is still returned on failure, and ZNetScene.instance must
        /// exist before this is called.
        /// </summary>
        private static bool TryGetPrefabName(GameObject gameObject, out string prefabName)
        {
            prefabName = string.Empty;
            if (gameObject == null)
            {
                return false;
            }

            prefabName = Utils.GetPrefabName(gameObject);
            return !string.IsNullOrWhiteSpace(prefabName) &&
                ZNetScene.instance.GetPrefab(prefabName) != null;
        }
    }
}
