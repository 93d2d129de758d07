/*
 * Gives each captured creature its own inventory icon for a taming orb. The creature's prefab is
 * cloned, stripped down to its meshes, rendered alone on layer 31 by a hidden camera, shrunk over
 * the base orb sprite, and the resulting sprite is appended to the item's shared icon array.
 * TryGetIcon asks for a variant index, EnsureCreatureIconVariant finds or builds the sprite, and
 * rendered pixels are written to a disk cache so later sessions can skip rendering. The static
 * caches CreatureIconVariants, CreatureIconFailures and IconComponentDependencies, plus the lazily
 * built camera and light, live until ShutdownIconPipeline clears them.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// The icon camera and light use int.MinValue as their culling mask, which sets only bit
        /// 31, so they see and light only objects that SetLayerRecursive moved onto this layer.
        /// </summary>
        private const int IconRenderLayer = 31;
        private const int CreatureIconSize = 128;
        /// <summary>
        /// Scale of the creature overlay against the 128-pixel orb background: Mathf.RoundToInt(128
        /// * 0.78) = 100 pixels, centered with a 14-pixel margin.
        /// </summary>
        private const float CreatureIconOverlayScale = 0.78f;
        private const int CreatureIconBorderClearPixels = 2;
        /// <summary>
        /// Forms part of every cache file name, so changing it makes existing files unreachable
        /// rather than reading them with the new layout.
        /// </summary>
        private const string IconCacheRevision = "raw-v4-composite78-border2";
        /// <summary>
        /// Together with the format version, this is written at the head of each cache file; a
        /// mismatch on load makes the file be deleted and the icon rendered again.
        /// </summary>
        private const string IconCacheMagic = "FLGICON";
        private const int IconCacheFormatVersion = 1;
        /// <summary>
        /// Base orb sprite: it fills index 0 of an empty icon array and serves as the composite
        /// background.
        /// </summary>
        private static Sprite _icon;
        /// <summary>
        /// Created on first render by EnsureIconRenderer and destroyed by ShutdownIconPipeline; a
        /// null value makes the next render rebuild it.
        /// </summary>
        private static Camera _iconCamera;
        private static Light _iconLight;
        private const string CaptureRequestServerRpc = "FLG_OrbCaptureRequestServer_v3";
        private const string CapturePrepareOwnerRpc = "FLG_OrbCapturePrepareOwner_v3";
        private const string CapturePreparedServerRpc = "FLG_OrbCapturePreparedServer_v3";
        private const string CapturePreparedClientRpc = "FLG_OrbCapturePreparedClient_v3";
        private const string CaptureCommitServerRpc = "FLG_OrbCaptureCommitServer_v3";
        private const string CaptureCommitOwnerRpc = "FLG_OrbCaptureCommitOwner_v3";
        private const string CaptureResultServerRpc = "FLG_OrbCaptureResultServer_v3";
        private const string CaptureResultClientRpc = "FLG_OrbCaptureResultClient_v3";
        private const string ReleaseRequestServerRpc = "FLG_OrbReleaseRequestServer_v3";
        private const string ReleaseApprovedClientRpc = "FLG_OrbReleaseApprovedClient_v3";
        private const string ReleaseResultServerRpc = "FLG_OrbReleaseResultServer_v3";
        private const string ReleaseResultClientRpc = "FLG_OrbReleaseResultClient_v3";
        private const string OrbIdentityKey = "flg.tame.orbId";
        private const float OrbNetworkRetrySeconds = 1f;
        private const float OrbPrepareTimeoutSeconds = 30f;
        private const long OrbPendingRetentionTicks = 1200000000L;
        private const long OrbCompletedRetentionTicks = 3000000000L;
        private const int MaxOrbServerTransactions = 512;
        private static ZRoutedRpc _orbRpcInstance;
        private const string OrbRecoveryServerRpc = "FLG_OrbRecoveryServer_v3";
        private const string OrbRecoveryClientRpc = "FLG_OrbRecoveryClient_v3";
        private const string EmptyReleasedOrbRecovery = "EmptyReleased";
        private static TamingOrbJournal _orbJournal;
        private static string _orbJournalError;
        private const string PendingOrbItemKey = "flg.tame.pending";
        internal const string PrefabName = "FLG_TamingOrb";
        private const string RecipeName = "Recipe_FLG_TamingOrb";
        private const string PayloadKey = "flg.tame.payload";
        private const string CreatureManagerStateKey = "flg.tame.creaturemanager";
        private const int PayloadVersion = 4;
        private const int LegacyPayloadVersion = 3;
        private const string DefaultSourcePrefabName = "DragonTear";
        private const string CllcEffectKey = "CL&LC effect";
        private const string OdinHorseHaveArmorKey = "HaveArmor";
        private const string ActionEffectPrefab = "fx_summon_start";
        private const float ActionDelay = 4.5f;
        private const float CaptureRange = 5f;
        private const float ReleaseAimRange = 5f;
        private const float ReleaseFallbackAimDistance = 1f;
        private const float ReleaseUpOffset = 1f;
        private static GameObject _prefab;
        private static GameObject _prefabContainer;
        private static ItemDrop.ItemData.SharedData _tamingOrbSharedData;

            /// <summary>
            /// Returns true for every taming orb, even when no sprite is found, and false for any
            /// other item. The creature variant is looked up, or built on demand, from the item's
            /// payload, and index 0 is the fallback.
            /// </summary>
            internal static bool TryGetIcon(ItemDrop.ItemData item, out Sprite icon)
            {
                icon = null;
                if (!IsTamingOrb(item))
                {
                    return false;
                }

                // The item's own variant is pinned to 0; creature sprites are chosen here by index
                // into m_icons instead of through the item's variant.
                item.m_variant = 0;
                // The false argument is passed through to TryReadPayload unchanged; an unreadable
                // payload simply leads to the base icon below.
                if (TryReadPayload(item, out CapturedTamePayload payload, false))
                {
                    try
                    {
                        int variant = GetIconVariantForPayload(item, payload);
                        if (IsIconVariantValid(item.m_shared, variant))
                        {
                            icon = item.m_shared.m_icons[variant];
                        }
                    }
                    catch (Exception ex)
                    {
                        FeedLikeGrandmaPlugin.Log.LogDebug($"Could not resolve FLG_TamingOrb icon for {payload.Prefab}: {ex.Message}");
                    }
                }

                // Covers no payload, a failed render, an invalid index or an exception, falling
                // back to the base sprite when the array has one.
                if (icon is null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0)
                {
                    icon = item.m_shared.m_icons[0];
                }

                return true;
            }
            /// <summary>
            /// Clears the three static caches and destroys the render camera and light. Sprites
            /// already appended to m_icons stay there, but the name-to-index map is gone, so the
            /// next request for a creature appends a new entry.
            /// </summary>
            private static void ShutdownIconPipeline()
            {
                CreatureIconVariants.Clear();
                CreatureIconFailures.Clear();
                IconComponentDependencies.Clear();
                if (_iconCamera != null)
                {
                    UnityEngine.Object.Destroy(_iconCamera.gameObject);
                    _iconCamera = null;
                }
                if (_iconLight != null)
                {
                    UnityEngine.Object.Destroy(_iconLight.gameObject);
                    _iconLight = null;
                }
            }
            /// <summary>
            /// Lets creatures that failed before be tried again on their next request, because
            /// EnsureCreatureIconVariant returns 0 right away for any name in this set.
            /// </summary>
            private static void ResetIconFailures()
            {
                CreatureIconFailures.Clear();
            }
            /// <summary>
            /// Forgets the name-to-index map for one shared data object only; the next lookup for
            /// it starts with an empty dictionary.
            /// </summary>
            private static void ResetIconVariants(ItemDrop.ItemData.SharedData shared)
            {
                CreatureIconVariants.Remove(shared);
            }
            /// <summary>
            /// Returns 0, the base icon, when the item, its shared data or the creature prefab name
            /// is missing.
            /// </summary>
            private static int GetIconVariantForPayload(ItemDrop.ItemData item, CapturedTamePayload payload)
            {
                if (item == null || item.m_shared == null || payload == null || string.IsNullOrWhiteSpace(payload.Prefab))
                {
                    return 0;
                }

                return EnsureCreatureIconVariant(item.m_shared, payload.Prefab);
            }

            /// <summary>
            /// Tries, in order: the in-memory index, the failure set, the prefab lookup in
            /// ZNetScene, the disk cache, then a fresh render composited over the base icon. Any
            /// miss records the name as failed and returns 0. On success the sprite is appended and
            /// its index remembered. For example, with m_icons holding only the base sprite, the
            /// first creature gets index 1 and the next one gets index 2.
            /// </summary>
            private static int EnsureCreatureIconVariant(ItemDrop.ItemData.SharedData shared, string creaturePrefabName)
            {
                if (string.IsNullOrWhiteSpace(creaturePrefabName))
                {
                    return 0;
                }

                Dictionary<string, int> variants = GetCreatureIconVariants(shared);
                // A remembered index is reused only while it still points at a non-null sprite
                // inside the current array, because m_icons can be replaced or shortened behind
                // this map.
                if (variants.TryGetValue(creaturePrefabName, out int existingVariant) && IsIconVariantValid(shared, existingVariant))
                {
                    return existingVariant;
                }

                // Removes a stale entry so a rebuilt sprite gets a new index instead of the
                // invalid one.
                variants.Remove(creaturePrefabName);
                if (CreatureIconFailures.Contains(creaturePrefabName))
                {
                    return 0;
                }

                // With no ZNetScene the prefab counts as missing, and the name goes into the
                // failure set until ResetIconFailures runs.
                GameObject creaturePrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(creaturePrefabName);
                if (creaturePrefab is null)
                {
                    CreatureIconFailures.Add(creaturePrefabName);
                    return 0;
                }

                Sprite icon = TryLoadCreatureIconFromCache(creaturePrefabName);
                if (icon is null)
                {
                    // The raw render is only an intermediate. The composite copies its pixels into
                    // a new texture, so the raw sprite and its texture are destroyed in finally,
                    // even if compositing throws.
                    Sprite rawCreatureIcon = CreateCreatureIcon(creaturePrefab);
                    try
                    {
                        icon = CreateCompositeTamingOrbIcon(rawCreatureIcon);
                    }
                    finally
                    {
                        if (!(rawCreatureIcon is null))
                        {
                            Texture2D texture = rawCreatureIcon.texture;
                            UnityEngine.Object.Destroy(rawCreatureIcon);
                            if (!(texture is null))
                            {
                                UnityEngine.Object.Destroy(texture);
                            }
                        }
                    }

                    if (!(icon is null))
                    {
                        // Only freshly rendered icons are saved; an icon loaded from the cache is
                        // not written back.
                        TrySaveCreatureIconToCache(creaturePrefabName, icon);
                    }
                }

                if (icon is null)
                {
                    CreatureIconFailures.Add(creaturePrefabName);
                    return 0;
                }

                int variant = AppendInternalIconVariant(shared, icon);
                variants[creaturePrefabName] = variant;
                return variant;
            }

            /// <summary>
            /// Keyed by the SharedData instance and compared case-insensitively by ordinal, so
            /// "Wolf" and "wolf" share one index.
            /// </summary>
            private static Dictionary<string, int> GetCreatureIconVariants(ItemDrop.ItemData.SharedData shared)
            {
                if (!CreatureIconVariants.TryGetValue(shared, out Dictionary<string, int> variants))
                {
                    variants = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    CreatureIconVariants[shared] = variants;
                }

                return variants;
            }

            private static bool IsIconVariantValid(ItemDrop.ItemData.SharedData shared, int variant)
            {
                // Index 0 is never accepted because it holds the base icon. For example, with a
                // three-sprite array, only indices 1 and 2 can be valid, and only while the slot
                // is not null.
                return variant > 0 && shared.m_icons != null && variant < shared.m_icons.Length && shared.m_icons[variant] != null;
            }

            /// <summary>
            /// Appends by copying into a larger array and assigning it back to shared.m_icons. When
            /// the array is empty, the base sprite is put at index 0 first, so the creature lands
            /// at index 1. m_variants is set to 1 whatever the array length.
            /// </summary>
            private static int AppendInternalIconVariant(ItemDrop.ItemData.SharedData shared, Sprite icon)
            {
                Sprite[] icons = shared.m_icons ?? Array.Empty<Sprite>();
                if (icons.Length == 0 && !(_icon is null))
                {
                    icons = new[] { _icon };
                }

                int index = icons.Length;
                Array.Resize(ref icons, index + 1);
                icons[index] = icon;
                shared.m_icons = icons;
                shared.m_variants = 1;
                return index;
            }

            /// <summary>
            /// Reads the header written by TrySaveCreatureIconToCache, then width*height RGBA byte
            /// quads in the same order, and builds a sprite centered on its middle. A bad header,
            /// or any read failure such as a truncated file, deletes the file and returns null so
            /// the caller renders again.
            /// </summary>
            private static Sprite TryLoadCreatureIconFromCache(string creaturePrefabName)
            {
                string cachePath = GetCreatureIconCachePath(creaturePrefabName);
                if (!File.Exists(cachePath))
                {
                    return null;
                }

                try
                {
                    using (FileStream stream = File.Open(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        string magic = reader.ReadString();
                        int formatVersion = reader.ReadInt32();
                        int width = reader.ReadInt32();
                        int height = reader.ReadInt32();
                        // The 1024-pixel cap bounds the allocation at 1,048,576 pixels, so the
                        // checked multiplication below cannot overflow for any accepted header.
                        if (magic != IconCacheMagic || formatVersion != IconCacheFormatVersion || width <= 0 || height <= 0 || width > 1024 || height > 1024)
                        {
                            TryDeleteIconCache(cachePath);
                            return null;
                        }

                        // A 128 by 128 icon gives 16,384 pixels, or 65,536 bytes of pixel data
                        // after the 16-byte-plus-string header.
                        int pixelCount = checked(width * height);
                        Color32[] pixels = new Color32[pixelCount];
                        for (int pixel = 0; pixel < pixelCount; pixel++)
                        {
                            pixels[pixel] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                        }

                        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                        {
                            filterMode = FilterMode.Bilinear,
                            wrapMode = TextureWrapMode.Clamp,
                            name = "FLG_" + creaturePrefabName + "_CachedIcon"
                        };
                        // GetPixels32 and SetPixels32 use the same row order, so saved pixels come
                        // back in place. Apply uploads them while keeping the texture readable.
                        texture.SetPixels32(pixels);
                        texture.Apply();
                        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                    }
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug($"Could not load cached FLG_TamingOrb creature icon for {creaturePrefabName}: {ex.Message}");
                    TryDeleteIconCache(cachePath);
                    return null;
                }
            }

            /// <summary>
            /// The file layout is a length-prefixed magic string from BinaryWriter, the format
            /// version, width and height as Int32, then four bytes per pixel in r, g, b, a order.
            /// FileMode.Create truncates any older file of the same name.
            /// </summary>
            private static void TrySaveCreatureIconToCache(string creaturePrefabName, Sprite icon)
            {
                if (icon is null || icon.texture is null)
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(GetCreatureIconCacheDirectory());
                    // GetPixels32 needs a readable texture. The composite textures built in this
                    // file come from new Texture2D plus Apply, which leaves them readable.
                    Color32[] pixels = icon.texture.GetPixels32();
                    if (pixels.Length == 0)
                    {
                        return;
                    }

                    // A write that fails partway leaves a short file. The loader then hits end of
                    // stream, logs, and deletes it.
                    using (FileStream stream = File.Open(GetCreatureIconCachePath(creaturePrefabName), FileMode.Create, FileAccess.Write, FileShare.Read))
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        writer.Write(IconCacheMagic);
                        writer.Write(IconCacheFormatVersion);
                        writer.Write(icon.texture.width);
                        writer.Write(icon.texture.height);
                        foreach (Color32 pixel in pixels)
                        {
                            writer.Write(pixel.r);
                            writer.Write(pixel.g);
                            writer.Write(pixel.b);
                            writer.Write(pixel.a);
                        }
                    }
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug($"Could not cache FLG_TamingOrb creature icon for {creaturePrefabName}: {ex.Message}");
                }
            }

            /// <summary>
            /// Every error is swallowed, so a failed delete only means the same invalid file is
            /// found and rejected again next time.
            /// </summary>
            private static void TryDeleteIconCache(string cachePath)
            {
                try
                {
                    if (File.Exists(cachePath))
                    {
                        File.Delete(cachePath);
                    }
                }
                catch
                {
                    // A stale icon cache is safe to leave behind.
                }
            }

            private static string GetCreatureIconCacheDirectory()
            {
                return Path.Combine(FeedLikeGrandmaPlugin.ConfigDirectoryPath, "cache", "icons");
            }

            /// <summary>
            /// The file name joins a sanitized prefab name, the prefab name's GetStableHashCode
            /// cast to uint as eight uppercase hex digits, and the cache revision. The hash keeps
            /// apart names that sanitize to the same text, such as "A B" and "A_B".
            /// </summary>
            private static string GetCreatureIconCachePath(string creaturePrefabName)
            {
                string safeName = SanitizeCacheFileName(creaturePrefabName);
                uint identityHash = unchecked((uint)creaturePrefabName.GetStableHashCode());
                return Path.Combine(
                    GetCreatureIconCacheDirectory(),
                    $"{safeName}-{identityHash:X8}-{IconCacheRevision}.flgicon");
            }

            /// <summary>
            /// Replaces invalid file-name characters and whitespace with '_', trims leading and
            /// trailing underscores, and cuts the result to 80 characters. For example, " Troll
            /// Boss" becomes "_Troll_Boss" and then "Troll_Boss". A blank or all-underscore result
            /// becomes "creature".
            /// </summary>
            private static string SanitizeCacheFileName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return "creature";
                }

                HashSet<char> invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
                string sanitized = new string(name.Select(character => invalid.Contains(character) || char.IsWhiteSpace(character) ? '_' : character).ToArray()).Trim('_');
                if (string.IsNullOrWhiteSpace(sanitized))
                {
                    sanitized = "creature";
                }

                return sanitized.Length <= 80 ? sanitized : sanitized.Substring(0, 80);
            }

            /// <summary>
            /// Returns null when the clone can't be stripped, has no mesh bounds, or no camera
            /// exists, and on any exception. Whatever happens, a clone that was created is
            /// destroyed immediately, so it never lasts past this call.
            /// </summary>
            private static Sprite CreateCreatureIcon(GameObject creaturePrefab)
            {
                GameObject clone = null;
                try
                {
                    clone = CreateCreatureIconClone(creaturePrefab);
                    if (clone is null)
                    {
                        return null;
                    }

                    if (!TryGetRenderBounds(clone, out Bounds bounds))
                    {
                        return null;
                    }

                    // Center the asset by geometry, not by its gameplay/physics origin.
                    clone.transform.position -= bounds.center;
                    // Bounds are world-space, so they must be measured again after the move. The
                    // second measurement is centered near the origin, where the camera aims.
                    if (!TryGetRenderBounds(clone, out bounds))
                    {
                        return null;
                    }

                    EnsureIconRenderer();
                    if (_iconCamera == null)
                    {
                        return null;
                    }

                    return RenderCreatureIcon(clone, bounds);
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug($"Could not render FLG_TamingOrb creature icon for {creaturePrefab.name}: {ex.Message}");
                    return null;
                }
                finally
                {
                    if (!(clone is null))
                    {
                        // Remove the private clone from Character registries before destroying it.
                        RemoveIconCloneCharacters(clone);
                        UnityEngine.Object.DestroyImmediate(clone);
                    }
                }
            }

            /// <summary>
            /// The clone is instantiated under an inactive holder. Unity defers Awake and OnEnable
            /// on objects whose hierarchy is inactive, so gameplay scripts are stripped before they
            /// can run. The clone is then unparented, placed at the origin, turned by
            /// CreatureIconRotation and activated.
            /// </summary>
            private static GameObject CreateCreatureIconClone(GameObject creaturePrefab)
            {
                GameObject holder = new GameObject("FeedLikeGrandma Creature Icon Root");
                holder.SetActive(false);
                try
                {
                    GameObject clone = UnityEngine.Object.Instantiate(creaturePrefab, holder.transform);
                    clone.name = creaturePrefab.name + "_FLGIcon";
                    // On failure the clone is still a child of the holder, so destroying the
                    // holder in finally takes the clone with it.
                    if (!StripForIconRender(holder.transform))
                    {
                        return null;
                    }
                    SetLayerRecursive(clone, IconRenderLayer);
                    clone.transform.SetParent(null, false);
                    clone.transform.position = Vector3.zero;
                    clone.transform.rotation = CreatureIconRotation;
                    clone.SetActive(true);
                    return clone;
                }
                finally
                {
                    // By this point a successful clone has been unparented, so only the empty
                    // holder is destroyed here.
                    UnityEngine.Object.DestroyImmediate(holder);
                }
            }

            /// <summary>
            /// Works post-order, children before their parent. On each object it destroys every
            /// component except the Transform and mesh rendering ones, following an order in which
            /// components that RequireComponent others go before the components they require, since
            /// Unity refuses to remove a required component first. A dependency cycle or any
            /// destroy exception returns false and aborts the whole clone.
            /// </summary>
            private static bool StripForIconRender(Transform parent)
            {
                for (int i = 0; i < parent.childCount; i++)
                {
                    if (!StripForIconRender(parent.GetChild(i)))
                    {
                        return false;
                    }
                }

                List<Type> deletionOrder = GetIconComponentDeletionOrder(parent);
                if (deletionOrder == null)
                {
                    return false;
                }

                GameObject gameObject = parent.gameObject;
                foreach (Type type in deletionOrder)
                {
                    // GetComponents(type) also returns instances of derived types, so a base-class
                    // entry in the order removes its subclasses too; components already destroyed
                    // no longer show up in later queries.
                    foreach (Component component in gameObject.GetComponents(type))
                    {
                        if (!(component is null) && !IsIconRenderComponent(component))
                        {
                            try
                            {
                                UnityEngine.Object.DestroyImmediate(component);
                            }
                            catch (Exception ex)
                            {
                                FeedLikeGrandmaPlugin.Log.LogDebug($"Could not strip {component.GetType().Name} while rendering FLG_TamingOrb creature icon: {ex.Message}");
                                return false;
                            }
                        }
                    }
                }

                return true;
            }

            private static bool IsIconRenderComponent(Component component)
            {
                return component is Transform
                    || component is MeshRenderer
                    || component is SkinnedMeshRenderer
                    || component is MeshFilter;
            }

            /// <summary>
            /// A depth-first topological sort over the RequireComponent graph of the components on
            /// one object. Null entries, which GetComponents yields for missing scripts, are
            /// skipped. Returns null on a cycle. For example, if X requires Rigidbody, the pass
            /// records [Rigidbody, X], and the reversal makes X be destroyed first.
            /// </summary>
            private static List<Type> GetIconComponentDeletionOrder(Transform transform)
            {
                List<Type> result = new List<Type>();
                HashSet<Type> visited = new HashSet<Type>();
                HashSet<Type> recursionStack = new HashSet<Type>();
                Component[] components = transform.gameObject.GetComponents<Component>();
                foreach (Component component in components)
                {
                    if (component is null)
                    {
                        continue;
                    }

                    if (!AddIconComponentDeletionOrder(component.GetType(), visited, recursionStack, result))
                    {
                        return null;
                    }
                }

                // Process dependents before their requirements. The addition
                // pass records requirements first, because every requirement
                // has to be visited before its dependent.
                result.Reverse();

                return result;
            }

            /// <summary>
            /// Adds a type after its requirements, once per type. A repeat visit is a no-op, and
            /// meeting a type already on the recursion stack reports a cycle as false.
            /// </summary>
            private static bool AddIconComponentDeletionOrder(
                Type type,
                HashSet<Type> visited,
                HashSet<Type> recursionStack,
                List<Type> result)
            {
                if (visited.Contains(type))
                {
                    return true;
                }

                // Handle derived classes being introduced after their required
                // base class has already been emitted. Move the whole contiguous
                // derived block as a unit.
                List<Type> derivedBlock = null;
                // Finds the first emitted entry that is a base class of this type. That entry and
                // everything after it are lifted out, this type's requirements are emitted, and
                // the block is put back. For example, with result [A], D deriving from A and
                // requiring R, the result becomes [R, A], which reverses to [A, R]. D gets no
                // entry of its own, because the query for A also returns D.
                int ancestorIndex = result.FindIndex(type.IsSubclassOf);
                if (ancestorIndex >= 0)
                {
                    derivedBlock = result.Skip(ancestorIndex).ToList();
                    result.RemoveRange(ancestorIndex, result.Count - ancestorIndex);
                }

                if (recursionStack.Contains(type))
                {
                    return false;
                }

                recursionStack.Add(type);
                foreach (Type dependency in GetIconComponentDependencies(type))
                {
                    if (!AddIconComponentDeletionOrder(dependency, visited, recursionStack, result))
                    {
                        return false;
                    }
                }

                if (derivedBlock != null)
                {
                    result.AddRange(derivedBlock);
                }
                else
                {
                    result.Add(type);
                }

                recursionStack.Remove(type);
                visited.Add(type);
                return true;
            }

            /// <summary>
            /// Reads the up to three types each RequireComponent attribute names, including
            /// inherited attributes, drops repeats across attributes, and memoizes the list per
            /// type in IconComponentDependencies for the life of the cache.
            /// </summary>
            private static List<Type> GetIconComponentDependencies(Type type)
            {
                if (IconComponentDependencies.TryGetValue(type, out List<Type> cached))
                {
                    return cached;
                }

                List<Type> dependencies = new List<Type>();
                // Component requirement metadata is inherited by derived
                // Component classes, so inherited attributes are included.
                IEnumerable<RequireComponent> requirements = type.GetCustomAttributes<RequireComponent>(true);
                foreach (RequireComponent requirement in requirements)
                {
                    if (requirement.m_Type0 != null)
                    {
                        dependencies.Add(requirement.m_Type0);
                    }

                    if (requirement.m_Type1 != null)
                    {
                        dependencies.Add(requirement.m_Type1);
                    }

                    if (requirement.m_Type2 != null)
                    {
                        dependencies.Add(requirement.m_Type2);
                    }
                }

                dependencies = dependencies.Distinct().ToList();

                IconComponentDependencies[type] = dependencies;
                return dependencies;
            }

            /// <summary>
            /// Searches inactive children too and skips destroyed references, so each remaining
            /// Character is dropped from the shared lists and its HUD before the object goes away.
            /// </summary>
            private static void RemoveIconCloneCharacters(GameObject clone)
            {
                foreach (Character character in clone.GetComponentsInChildren<Character>(true))
                {
                    if (character == null)
                    {
                        continue;
                    }

                    Character.GetAllCharacters().Remove(character);
                    Character.Instances.Remove(character);
                    EnemyHud.instance?.RemoveCharacterHud(character);
                }
            }

            /// <summary>
            /// Every descendant must be on the icon layer, or the layer-31 culling mask on the
            /// camera and light would leave those parts out of the render.
            /// </summary>
            private static void SetLayerRecursive(GameObject gameObject, int layer)
            {
                gameObject.layer = layer;
                foreach (Transform child in gameObject.transform)
                {
                    SetLayerRecursive(child.gameObject, layer);
                }
            }

            /// <summary>
            /// Unites the world bounds of active MeshRenderer and SkinnedMeshRenderer components
            /// only. Returns false when there are none, which makes CreateCreatureIcon give up.
            /// </summary>
            private static bool TryGetRenderBounds(GameObject gameObject, out Bounds bounds)
            {
                bounds = default(Bounds);
                bool hasBounds = false;
                foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(includeInactive: false))
                {
                    if (renderer is null || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                    {
                        continue;
                    }

                    if (!hasBounds)
                    {
                        bounds = renderer.bounds;
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }

                return hasBounds;
            }

            /// <summary>
            /// Builds the camera and light once and keeps them across scene loads. The camera stays
            /// disabled, so it renders only through the explicit Render call. The light is switched
            /// on only around that call, and its mask also limits it to layer 31. The 0.5 degree
            /// field of view, viewed from far away, makes the projection nearly parallel.
            /// </summary>
            private static void EnsureIconRenderer()
            {
                if (_iconCamera != null)
                {
                    return;
                }

                int iconRenderMask = int.MinValue;
                GameObject cameraObject = new GameObject("FeedLikeGrandma Creature Icon Camera", typeof(Camera));
                UnityEngine.Object.DontDestroyOnLoad(cameraObject);
                _iconCamera = cameraObject.GetComponent<Camera>();
                _iconCamera.enabled = false;
                _iconCamera.backgroundColor = Color.clear;
                _iconCamera.clearFlags = CameraClearFlags.SolidColor;
                _iconCamera.cullingMask = iconRenderMask;
                _iconCamera.orthographic = false;
                _iconCamera.fieldOfView = 0.5f;
                _iconCamera.nearClipPlane = 0.01f;
                _iconCamera.farClipPlane = 100000f;

                GameObject lightObject = new GameObject("FeedLikeGrandma Creature Icon Light", typeof(Light));
                UnityEngine.Object.DontDestroyOnLoad(lightObject);
                _iconLight = lightObject.GetComponent<Light>();
                _iconLight.type = LightType.Directional;
                _iconLight.intensity = 1.35f;
                _iconLight.cullingMask = iconRenderMask;
                _iconLight.enabled = false;
            }

            /// <summary>
            /// Places the camera on +z looking back at the origin, where the clone is centered. The
            /// distance comes from the larger of the width and height plus 0.25. For example,
            /// bounds of 2 by 3 give a span of 3.25, and 3.25 / tan(0.5°) * 1.2 ≈ 447, above the
            /// floor of 8. Because a 0.5 degree view covers about distance * tan(0.5°), the clone
            /// fills roughly 1 / 1.2 of the frame.
            /// </summary>
            private static Sprite RenderCreatureIcon(GameObject clone, Bounds bounds)
            {
                if (_iconCamera == null)
                {
                    return null;
                }

                float visibleSpan = Mathf.Max(bounds.size.x, bounds.size.y) + 0.25f;
                float distance = Mathf.Max(
                    8f,
                    visibleSpan / Mathf.Tan(_iconCamera.fieldOfView * Mathf.Deg2Rad) * 1.2f);

                _iconCamera.transform.position = new Vector3(0f, 0f, distance);
                _iconCamera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                // The far plane always reaches at least 1000 units past the camera distance, so
                // clipping can't cut the clone.
                _iconCamera.farClipPlane = distance + Mathf.Max(1000f, bounds.size.magnitude * 8f);

                if (_iconLight != null)
                {
                    _iconLight.transform.position = _iconCamera.transform.position;
                    _iconLight.transform.rotation = Quaternion.Euler(5f, 180f, 5f);
                }

                // The active render texture, the camera target and the light state are saved here
                // and restored in finally, so rendering leaves no global graphics state changed
                // even when it throws.
                RenderTexture previousRenderTexture = RenderTexture.active;
                RenderTexture previousCameraTarget = _iconCamera.targetTexture;
                bool previousLightState = _iconLight != null && _iconLight.enabled;
                RenderTexture iconRenderTexture = RenderTexture.GetTemporary(
                    CreatureIconSize,
                    CreatureIconSize,
                    24,
                    RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);

                try
                {
                    if (_iconLight != null)
                    {
                        _iconLight.enabled = true;
                    }

                    _iconCamera.targetTexture = iconRenderTexture;
                    RenderTexture.active = iconRenderTexture;
                    // Clears color and depth to fully transparent, so pixels the creature doesn't
                    // cover keep alpha 0 and the orb shows through in the composite.
                    GL.Clear(true, true, Color.clear);
                    _iconCamera.Render();

                    Texture2D texture = new Texture2D(CreatureIconSize, CreatureIconSize, TextureFormat.RGBA32, false)
                    {
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        name = "FLG_" + clone.name + "_Icon"
                    };
                    // ReadPixels copies from RenderTexture.active, which is set above to the icon
                    // render texture.
                    texture.ReadPixels(new Rect(0f, 0f, CreatureIconSize, CreatureIconSize), 0, 0);
                    texture.Apply();

                    return Sprite.Create(
                        texture,
                        new Rect(0f, 0f, CreatureIconSize, CreatureIconSize),
                        new Vector2(0.5f, 0.5f));
                }
                finally
                {
                    if (_iconLight != null)
                    {
                        _iconLight.enabled = previousLightState;
                    }

                    _iconCamera.targetTexture = previousCameraTarget;
                    RenderTexture.active = previousRenderTexture;
                    RenderTexture.ReleaseTemporary(iconRenderTexture);
                }
            }

            /// <summary>
            /// Returns a new sprite whose visible pixels move 45% toward the tint while keeping
            /// their alpha. For example, red 1.0 toward a tint red of 0 becomes 0.55. Pixels with
            /// alpha at or below 0.01 are left unchanged. When there is no source texture, or
            /// duplication returns null, the source sprite itself comes back.
            /// </summary>
            private static Sprite CreateTintedIcon(Sprite source, Color tint)
            {
                if (source is null || source.texture is null)
                {
                    return source;
                }

                Texture2D duplicated = DuplicateSpriteTexture(source);
                if (duplicated is null)
                {
                    return source;
                }

                Color[] pixels = duplicated.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    if (pixel.a <= 0.01f)
                    {
                        continue;
                    }

                    pixels[i] = new Color(
                        Mathf.Lerp(pixel.r, tint.r, 0.45f),
                        Mathf.Lerp(pixel.g, tint.g, 0.45f),
                        Mathf.Lerp(pixel.b, tint.b, 0.45f),
                        pixel.a
                    );
                }

                duplicated.SetPixels(pixels);
                duplicated.Apply();
                duplicated.name = "FLG_TamingOrb_Icon";

                return Sprite.Create(
                    duplicated,
                    new Rect(0f, 0f, duplicated.width, duplicated.height),
                    new Vector2(0.5f, 0.5f),
                    source.pixelsPerUnit
                );
            }

            /// <summary>
            /// Resamples the base sprite to 128 by 128 and the creature render to 100 by 100,
            /// clears a 2-pixel ring around the creature, and blends it into the center starting at
            /// offset 14, so it covers pixels 14 through 113 on each axis. The background texture
            /// becomes the returned sprite's texture; the small one is destroyed. Returns null
            /// without a creature texture.
            /// </summary>
            private static Sprite CreateCompositeTamingOrbIcon(Sprite creatureIcon)
            {
                if (creatureIcon is null || creatureIcon.texture is null)
                {
                    return null;
                }

                // When _icon is null, CreateReadableIconTexture returns a new, unfilled texture,
                // so the creature is blended over that instead of the orb.
                Texture2D background = CreateReadableIconTexture(_icon, CreatureIconSize, CreatureIconSize);
                int smallSize = Mathf.Clamp(
                    Mathf.RoundToInt(CreatureIconSize * CreatureIconOverlayScale),
                    1,
                    CreatureIconSize);
                Texture2D small = CreateReadableIconTexture(creatureIcon, smallSize, smallSize);
                Color32[] backgroundPixels = background.GetPixels32();
                Color32[] smallPixels = small.GetPixels32();
                ClearIconTextureBorder(
                    smallPixels,
                    smallSize,
                    smallSize,
                    CreatureIconBorderClearPixels);
                int offset = (CreatureIconSize - smallSize) / 2;

                for (int y = 0; y < smallSize; y++)
                {
                    int backgroundY = y + offset;
                    for (int x = 0; x < smallSize; x++)
                    {
                        int backgroundX = x + offset;
                        int backgroundIndex = backgroundY * CreatureIconSize + backgroundX;
                        int smallIndex = y * smallSize + x;
                        // Both arrays are row-major with the same row order, so row y of the
                        // overlay maps to row y + 14 of the background, and each pixel is combined
                        // by AlphaBlend.
                        backgroundPixels[backgroundIndex] = AlphaBlend(backgroundPixels[backgroundIndex], smallPixels[smallIndex]);
                    }
                }

                background.SetPixels32(backgroundPixels);
                background.Apply();
                background.name = "FLG_TamingOrb_Creature_Icon";
                UnityEngine.Object.Destroy(small);

                return Sprite.Create(
                    background,
                    new Rect(0f, 0f, background.width, background.height),
                    new Vector2(0.5f, 0.5f));
            }

            /// <summary>
            /// Sets the outermost thickness rows and columns of a row-major pixel array to
            /// transparent. Thickness is capped at half of each dimension. For example, 100 by 100
            /// with thickness 2 clears rows and columns 0, 1, 98 and 99. Arrays whose length
            /// doesn't match width times height are left untouched.
            /// </summary>
            private static void ClearIconTextureBorder(
                Color32[] pixels,
                int width,
                int height,
                int thickness)
            {
                if (pixels.Length != width * height || width <= 0 || height <= 0 || thickness <= 0)
                {
                    return;
                }
                thickness = Mathf.Min(thickness, width / 2, height / 2);
                Color32 transparent = new Color32(0, 0, 0, 0);
                for (int ring = 0; ring < thickness; ring++)
                {
                    int top = ring * width;
                    int bottom = (height - 1 - ring) * width;
                    for (int x = 0; x < width; x++)
                    {
                        pixels[top + x] = transparent;
                        pixels[bottom + x] = transparent;
                    }
                    for (int y = 0; y < height; y++)
                    {
                        int left = y * width + ring;
                        int right = y * width + width - 1 - ring;
                        pixels[left] = transparent;
                        pixels[right] = transparent;
                    }
                }
            }

            /// <summary>
            /// Always returns a readable texture of the requested size. Without a usable source it
            /// comes back unfilled. Otherwise the duplicated source texture is scaled by
            /// Graphics.Blit into a temporary render texture and read back. The duplicate and
            /// temporary are released, and the previous active render texture is restored, in
            /// finally.
            /// </summary>
            private static Texture2D CreateReadableIconTexture(Sprite source, int width, int height)
            {
                Texture2D output = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };

                if (source is null || source.texture is null)
                {
                    return output;
                }

                Texture2D duplicated = DuplicateSpriteTexture(source);
                if (duplicated is null)
                {
                    return output;
                }

                RenderTexture previous = RenderTexture.active;
                RenderTexture temporary = RenderTexture.GetTemporary(
                    width,
                    height,
                    0,
                    RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);

                try
                {
                    Graphics.Blit(duplicated, temporary);
                    RenderTexture.active = temporary;
                    output.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                    output.Apply();
                }
                finally
                {
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(temporary);
                    UnityEngine.Object.Destroy(duplicated);
                }

                return output;
            }

    }
}
