/*
 * Gives taming orb items a per-creature icon: when an orb's payload names a creature prefab,
 * TryGetIcon picks a sprite from the item's shared icon array. EnsureCreatureIconVariant first
 * checks a name-to-index map kept per SharedData, then a disk cache, and only then renders the
 * prefab offscreen. To render, it makes a stripped, inactive clone, frames it with a dedicated
 * camera and light, and composites the result over the base orb sprite. Each new sprite is
 * appended to m_icons and its index is remembered. Prefabs that fail are recorded in
 * CreatureIconFailures and skipped until ResetIconFailures clears it. ShutdownIconPipeline clears
 * the three shared tables and destroys the camera and light, which EnsureIconRenderer recreates on
 * demand.
 */
using BepInEx;
using HarmonyLib;
using ItemDataManager;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class TamingOrbSystem
    {
        /// <summary>
        /// Clones are moved to this layer, and the camera and light culling mask int.MinValue sets
        /// only bit 31, so the icon camera sees and lights nothing but the clone.
        /// </summary>
        private const int IconRenderLayer = 31;
        private const int CreatureIconSize = 128;
        /// <summary>
        /// Fraction of the 128-pixel orb icon that the creature overlay covers: 128 * 0.78 = 99.84,
        /// which rounds to a 100-pixel overlay.
        /// </summary>
        private const float CreatureIconOverlayScale = 0.78f;
        private const int CreatureIconBorderClearPixels = 2;
        /// <summary>
        /// Part of every cache file name, so changing it makes the loader look for new files and
        /// ignore ones written under the old value.
        /// </summary>
        private const string IconCacheRevision = "raw-v4-composite78-border2";
        /// <summary>
        /// Written at the start of each cache file with the format version; a file whose magic or
        /// version differs is deleted on load.
        /// </summary>
        private const string IconCacheMagic = "FLGICON";
        private const int IconCacheFormatVersion = 1;
        /// <summary>
        /// Base orb sprite: it is the background of every composite, and it is seeded as index 0
        /// when an item's icon array is empty.
        /// </summary>
        private static Sprite? _icon;
        private static Camera? _iconCamera;
        private static Light? _iconLight;
        /// <summary>
        /// Routed RPC names for the capture and release exchange; a handler only receives calls
        /// sent under its exact string.
        /// </summary>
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
        private static ZRoutedRpc? _orbRpcInstance;
        private const string OrbRecoveryServerRpc = "FLG_OrbRecoveryServer_v3";
        private const string OrbRecoveryClientRpc = "FLG_OrbRecoveryClient_v3";
        private const string EmptyReleasedOrbRecovery = "EmptyReleased";
        private static TamingOrbJournal? _orbJournal;
        private static string? _orbJournalError;
        private static string? _orbJournalPath;
        private static string? _orbLegacyJournalPath;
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
        private static GameObject? _prefab;
        private static GameObject? _prefabContainer;
        private static ItemDrop.ItemData.SharedData? _tamingOrbSharedData;

        /// <summary>
        /// Returns false only for items that are not taming orbs; for an orb it returns true even
        /// if icon stays null because m_icons is empty.
        /// </summary>
        internal static bool TryGetIcon(ItemDrop.ItemData item, out Sprite? icon)
        {
            icon = null;
            if (!IsTamingOrb(item))
            {
                return false;
            }

            // The item's own variant is always reset to 0, and AppendInternalIconVariant keeps
            // m_variants at 1, so creature sprites past index 0 reach callers only through the out
            // value.
            item.m_variant = 0;
            if (TryReadPayload(item, out CapturedTamePayload? payload, false) && payload != null)
            {
                try
                {
                    // Can render the creature the first time a prefab is seen, which is why it
                    // sits inside the try.
                    int variant = GetIconVariantForPayload(item, payload);
                    if (IsIconVariantValid(item.m_shared, variant))
                    {
                        icon = item.m_shared.m_icons[variant];
                    }
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug("Could not resolve FLG_TamingOrb icon for " + payload.Prefab + ": " + ex.Message);
                }
            }

            // With no usable creature variant, index 0 (the plain orb icon) is the fallback.
            if (icon == null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0)
            {
                icon = item.m_shared.m_icons[0];
            }

            return true;
        }

        /// <summary>
        /// Leaves sprites already appended to m_icons in place; only the name-to-index maps and the
        /// render camera and light are dropped.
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
        /// Lets the next lookup of any previously failed prefab try the cache and render again.
        /// </summary>
        private static void ResetIconFailures()
        {
            CreatureIconFailures.Clear();
        }

        /// <summary>
        /// Only forgets the name-to-index map for this SharedData; m_icons keeps its sprites, so
        /// the next lookup appends a new entry at a higher index.
        /// </summary>
        private static void ResetIconVariants(ItemDrop.ItemData.SharedData shared)
        {
            CreatureIconVariants.Remove(shared);
        }

        private static int GetIconVariantForPayload(ItemDrop.ItemData item, CapturedTamePayload payload)
        {
            if (item == null || item.m_shared == null || payload == null || string.IsNullOrWhiteSpace(payload.Prefab))
            {
                return 0;
            }

            return EnsureCreatureIconVariant(item.m_shared, payload.Prefab);
        }

        /// <summary>
        /// Returns the m_icons index of the composite orb-plus-creature sprite for this prefab, or
        /// 0 whenever no such sprite can be produced.
        /// </summary>
        private static int EnsureCreatureIconVariant(ItemDrop.ItemData.SharedData shared, string creaturePrefabName)
        {
            if (string.IsNullOrWhiteSpace(creaturePrefabName))
            {
                return 0;
            }

            Dictionary<string, int> variants = GetCreatureIconVariants(shared);
            // A remembered index is reused only while it still points at a non-null sprite inside
            // the current m_icons, since that array can be replaced.
            if (variants.TryGetValue(creaturePrefabName, out int existingVariant) && IsIconVariantValid(shared, existingVariant))
            {
                return existingVariant;
            }

            // Drops a stale index so that a later success overwrites it cleanly.
            variants.Remove(creaturePrefabName);
            if (CreatureIconFailures.Contains(creaturePrefabName))
            {
                return 0;
            }

            // A missing ZNetScene is treated like an unknown prefab, so a lookup made before the
            // scene exists leaves the name marked failed until ResetIconFailures runs.
            GameObject? creaturePrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(creaturePrefabName);
            if (creaturePrefab == null)
            {
                CreatureIconFailures.Add(creaturePrefabName);
                return 0;
            }

            // A cached composite skips the render and is not saved again.
            Sprite? iconVariant = TryLoadCreatureIconFromCache(creaturePrefabName);
            if (iconVariant == null)
            {
                Sprite? creatureSprite = CreateCreatureIcon(creaturePrefab);
                try
                {
                    iconVariant = CreateCompositeTamingOrbIcon(creatureSprite);
                }
                finally
                {
                    // The composite copies the creature's pixels into its own texture, so the raw
                    // render sprite and its texture are destroyed here whether compositing worked
                    // or threw.
                    if (creatureSprite != null)
                    {
                        Texture2D? creatureTexture = creatureSprite.texture;
                        UnityEngine.Object.Destroy(creatureSprite);
                        if (creatureTexture != null)
                        {
                            UnityEngine.Object.Destroy(creatureTexture);
                        }
                    }
                }

                if (iconVariant != null)
                {
                    TrySaveCreatureIconToCache(creaturePrefabName, iconVariant);
                }
            }

            if (iconVariant == null)
            {
                CreatureIconFailures.Add(creaturePrefabName);
                return 0;
            }

            // The name is mapped to the new index only after a sprite exists, so failed attempts
            // never leave a mapping behind.
            int variant = AppendInternalIconVariant(shared, iconVariant);
            variants[creaturePrefabName] = variant;
            return variant;
        }

        /// <summary>
        /// Maps are per SharedData and compare names ignoring case, so "Boar" and "boar" share one
        /// variant.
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
            // Index 0 is the plain orb icon, so it never counts as a creature variant.
            return variant > 0 &&
                   shared.m_icons != null &&
                   variant < shared.m_icons.Length &&
                   shared.m_icons[variant] != null;
        }

        private static int AppendInternalIconVariant(ItemDrop.ItemData.SharedData shared, Sprite icon)
        {
            // A null array is treated as empty.
            Sprite[] icons = shared.m_icons ?? Array.Empty<Sprite>();
            // Seeding an empty array with the orb sprite puts the creature sprite at index 1. For
            // example, empty m_icons becomes [_icon, icon] and 1 is returned, an index
            // IsIconVariantValid accepts.
            if (icons.Length == 0 && _icon != null)
            {
                icons = new[] { _icon };
            }

            int variant = icons.Length;
            Array.Resize(ref icons, variant + 1);
            icons[variant] = icon;
            shared.m_icons = icons;
            // The game still sees a single variant, so the extra sprites are reached only through
            // TryGetIcon.
            shared.m_variants = 1;
            return variant;
        }

        private static Sprite? TryLoadCreatureIconFromCache(string creaturePrefabName)
        {
            string cachePath = GetCreatureIconCachePath(creaturePrefabName);
            if (!File.Exists(cachePath))
            {
                return null;
            }

            try
            {
                using FileStream stream = File.Open(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using BinaryReader reader = new BinaryReader(stream);
                // File layout as written by TrySaveCreatureIconToCache: the length-prefixed magic
                // string, then Int32 format version, width and height, then 4 bytes (R, G, B, A)
                // per pixel in GetPixels32 order.
                string magic = reader.ReadString();
                int formatVersion = reader.ReadInt32();
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();
                // Sizes are limited to 1..1024 per side before allocating, so a damaged header
                // cannot ask for a huge pixel array; a rejected file is deleted.
                if (magic != IconCacheMagic || formatVersion != IconCacheFormatVersion || width <= 0 || height <= 0 || width > 1024 || height > 1024)
                {
                    TryDeleteIconCache(cachePath);
                    return null;
                }

                // For example 128 x 128 gives 16,384 pixels, or 65,536 bytes of pixel data after
                // the header.
                int pixelCount = checked(width * height);
                Color32[] pixels = new Color32[pixelCount];
                for (int i = 0; i < pixelCount; i++)
                {
                    // Arguments are evaluated left to right, matching the r, g, b, a write order.
                    pixels[i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                }

                Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "FLG_" + creaturePrefabName + "_CachedIcon"
                };
                texture.SetPixels32(pixels);
                texture.Apply();
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not load cached FLG_TamingOrb creature icon for " + creaturePrefabName + ": " + ex.Message);
                // Any read error, including a truncated file ending early, deletes the file, so
                // the next lookup renders again and rewrites it.
                TryDeleteIconCache(cachePath);
                return null;
            }
        }

        private static void TrySaveCreatureIconToCache(string creaturePrefabName, Sprite icon)
        {
            if (icon == null || icon.texture == null)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(GetCreatureIconCacheDirectory());
                // GetPixels32 needs a CPU-readable texture; composites built in
                // CreateCompositeTamingOrbIcon are created with new Texture2D and filled through
                // SetPixels32.
                Color32[] pixels = icon.texture.GetPixels32();
                if (pixels.Length == 0)
                {
                    return;
                }

                using FileStream stream = File.Open(GetCreatureIconCachePath(creaturePrefabName), FileMode.Create, FileAccess.Write, FileShare.Read);
                using BinaryWriter writer = new BinaryWriter(stream);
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
            catch (Exception ex)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not cache FLG_TamingOrb creature icon for " + creaturePrefabName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Errors are swallowed so cleanup can never break an icon lookup.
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
            }
        }

        private static string GetCreatureIconCacheDirectory()
        {
            return Path.Combine(FeedLikeGrandmaPlugin.ConfigDirectoryPath, "cache", "icons");
        }

        private static string GetCreatureIconCachePath(string creaturePrefabName)
        {
            // The stable hash of the unsanitized name keeps apart names that sanitize alike; "a b"
            // and "a_b" both become "a_b" but hash differently.
            string safeName = SanitizeCacheFileName(creaturePrefabName);
            uint hash = unchecked((uint)creaturePrefabName.GetStableHashCode());
            // Yields "<safe name>-<8 hex digits>-<revision>.flgicon" in the icon cache folder.
            return Path.Combine(GetCreatureIconCacheDirectory(), safeName + "-" + hash.ToString("X8") + "-" + IconCacheRevision + ".flgicon");
        }

        private static string SanitizeCacheFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "creature";
            }

            HashSet<char> invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
            // Invalid file-name characters and whitespace become '_', and leading or trailing
            // underscores are trimmed.
            string safe = new string(name.Select(character => invalid.Contains(character) || char.IsWhiteSpace(character) ? '_' : character).ToArray()).Trim('_');
            if (string.IsNullOrWhiteSpace(safe))
            {
                safe = "creature";
            }

            // Capped at 80 characters; the hash in the path still tells truncated names apart.
            return safe.Length > 80 ? safe.Substring(0, 80) : safe;
        }

        /// <summary>
        /// Returns a raw 128 x 128 render of the prefab, or null if cloning, stripping, bounds or
        /// camera setup fails; the clone is destroyed in every case.
        /// </summary>
        private static Sprite? CreateCreatureIcon(GameObject creaturePrefab)
        {
            GameObject? clone = null;
            try
            {
                clone = CreateCreatureIconClone(creaturePrefab);
                if (clone == null)
                {
                    return null;
                }

                if (!TryGetRenderBounds(clone, out Bounds bounds))
                {
                    return null;
                }

                // Moves the clone so its combined mesh bounds are centred on the origin, where
                // RenderCreatureIcon points the camera.
                clone.transform.position -= bounds.center;
                // Bounds are read again because renderer bounds are in world space and changed
                // with the move.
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
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not render FLG_TamingOrb creature icon for " + creaturePrefab.name + ": " + ex.Message);
                return null;
            }
            finally
            {
                if (clone != null)
                {
                    // Any Character found is unhooked from the global lists and the enemy HUD
                    // before the immediate destroy.
                    RemoveIconCloneCharacters(clone);
                    UnityEngine.Object.DestroyImmediate(clone);
                }
            }
        }

        private static GameObject? CreateCreatureIconClone(GameObject creaturePrefab)
        {
            // Instantiating under an inactive root keeps the clone inactive in the hierarchy, so
            // its components are stripped before they ever become active.
            GameObject templateRoot = new GameObject("FeedLikeGrandma Creature Icon Root");
            templateRoot.SetActive(false);
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(creaturePrefab, templateRoot.transform);
                clone.name = creaturePrefab.name + "_FLGIcon";
                // Stripping starts at the root so the clone and all its children are covered; on
                // failure the clone is still a child and is destroyed with the root.
                if (!StripForIconRender(templateRoot.transform))
                {
                    return null;
                }

                SetLayerRecursive(clone, IconRenderLayer);
                // worldPositionStays is false, so the local values are kept as the clone leaves
                // the root; only the now-empty root is destroyed by the finally block.
                clone.transform.SetParent(null, false);
                clone.transform.position = Vector3.zero;
                clone.transform.rotation = CreatureIconRotation;
                clone.SetActive(true);
                return clone;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(templateRoot);
            }
        }

        /// <summary>
        /// Works depth first, children before the parent, and returns false at the first failure so
        /// no half-stripped clone is rendered.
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

            // Null means a dependency cycle among this object's component types.
            List<Type>? componentDeletionOrder = GetIconComponentDeletionOrder(parent);
            if (componentDeletionOrder == null)
            {
                return false;
            }

            GameObject gameObject = parent.gameObject;
            foreach (Type componentType in componentDeletionOrder)
            {
                foreach (Component component in gameObject.GetComponents(componentType))
                {
                    // Transforms, meshes and mesh renderers are kept; every other component is
                    // destroyed.
                    if (component == null || IsIconRenderComponent(component))
                    {
                        continue;
                    }

                    try
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                    catch (Exception ex)
                    {
                        FeedLikeGrandmaPlugin.Log.LogDebug("Could not strip " + component.GetType().Name + " while rendering FLG_TamingOrb creature icon: " + ex.Message);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The component types that survive stripping, all a clone needs to be drawn.
        /// </summary>
        private static bool IsIconRenderComponent(Component component)
        {
            return component is Transform || component is MeshRenderer || component is SkinnedMeshRenderer || component is MeshFilter;
        }

        /// <summary>
        /// Builds a dependency-first order from RequireComponent attributes, then reverses it so
        /// dependents are destroyed before the components they require, because Unity refuses to
        /// destroy a component that another one still requires.
        /// </summary>
        private static List<Type>? GetIconComponentDeletionOrder(Transform transform)
        {
            List<Type> result = new List<Type>();
            HashSet<Type> visited = new HashSet<Type>();
            HashSet<Type> recursionStack = new HashSet<Type>();

            foreach (Component component in transform.gameObject.GetComponents<Component>())
            {
                if (component == null)
                {
                    continue;
                }

                if (!AddIconComponentDeletionOrder(component.GetType(), visited, recursionStack, result))
                {
                    return null;
                }
            }

            result.Reverse();
            return result;
        }

        /// <summary>
        /// Depth-first topological insert: a type is appended after all its dependencies, and
        /// meeting a type that is still on the recursion stack means a cycle and returns false.
        /// </summary>
        private static bool AddIconComponentDeletionOrder(Type type, HashSet<Type> visited, HashSet<Type> recursionStack, List<Type> result)
        {
            if (visited.Contains(type))
            {
                return true;
            }

            List<Type>? movedDependencies = null;
            // When the order already holds a subclass of this type (a requirement naming a base
            // class while the object holds a concrete one), that entry and everything after it are
            // pulled out.
            int derivedIndex = result.FindIndex(new Predicate<Type>(type.IsSubclassOf));
            if (derivedIndex >= 0)
            {
                movedDependencies = result.Skip(derivedIndex).ToList();
                result.RemoveRange(derivedIndex, result.Count - derivedIndex);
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

            // The pulled-out subclass entries are put back after this type's own dependencies and
            // stand in for it, so the base type itself is not added.
            if (movedDependencies != null)
            {
                result.AddRange(movedDependencies);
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
        /// Results are cached per type in IconComponentDependencies, and inherited attributes are
        /// included.
        /// </summary>
        private static List<Type> GetIconComponentDependencies(Type type)
        {
            if (IconComponentDependencies.TryGetValue(type, out List<Type> cached))
            {
                return cached;
            }

            List<Type> dependencies = new List<Type>();
            foreach (RequireComponent attribute in type.GetCustomAttributes<RequireComponent>(true))
            {
                // Each RequireComponent can name up to three types; unused slots are null.
                if (attribute.m_Type0 != null)
                {
                    dependencies.Add(attribute.m_Type0);
                }

                if (attribute.m_Type1 != null)
                {
                    dependencies.Add(attribute.m_Type1);
                }

                if (attribute.m_Type2 != null)
                {
                    dependencies.Add(attribute.m_Type2);
                }
            }

            // Duplicate requirements from several attributes are collapsed.
            dependencies = dependencies.Distinct().ToList();
            IconComponentDependencies[type] = dependencies;
            return dependencies;
        }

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
        /// Puts every descendant on the same layer so the camera's single-layer culling mask sees
        /// the whole model.
        /// </summary>
        private static void SetLayerRecursive(GameObject gameObject, int layer)
        {
            gameObject.layer = layer;
            foreach (Transform child in gameObject.transform)
            {
                SetLayerRecursive(child.gameObject, layer);
            }
        }

        private static bool TryGetRenderBounds(GameObject gameObject, out Bounds bounds)
        {
            bounds = default;
            bool hasBounds = false;
            // Only active mesh and skinned mesh renderers count; other renderer types do not
            // affect framing.
            foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(false))
            {
                if (renderer == null)
                {
                    continue;
                }

                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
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
        /// Created once, then reused until ShutdownIconPipeline; both objects survive scene loads.
        /// </summary>
        private static void EnsureIconRenderer()
        {
            if (_iconCamera != null)
            {
                return;
            }

            int cullingMask = int.MinValue;
            GameObject cameraObject = new GameObject("FeedLikeGrandma Creature Icon Camera", typeof(Camera));
            UnityEngine.Object.DontDestroyOnLoad(cameraObject);
            _iconCamera = cameraObject.GetComponent<Camera>();
            // Disabled so it draws only when RenderCreatureIcon calls Render explicitly.
            _iconCamera!.enabled = false;
            _iconCamera.backgroundColor = Color.clear;
            _iconCamera.clearFlags = CameraClearFlags.SolidColor;
            _iconCamera.cullingMask = cullingMask;
            _iconCamera.orthographic = false;
            // A 0.5 degree field of view viewed from far away gives a nearly flat,
            // orthographic-looking projection.
            _iconCamera.fieldOfView = 0.5f;
            _iconCamera.nearClipPlane = 0.01f;
            _iconCamera.farClipPlane = 100000f;

            GameObject lightObject = new GameObject("FeedLikeGrandma Creature Icon Light", typeof(Light));
            UnityEngine.Object.DontDestroyOnLoad(lightObject);
            _iconLight = lightObject.GetComponent<Light>();
            _iconLight!.type = LightType.Directional;
            _iconLight.intensity = 1.35f;
            _iconLight.cullingMask = cullingMask;
            // Kept off between renders and switched on only for the icon render.
            _iconLight.enabled = false;
        }

        private static Sprite? RenderCreatureIcon(GameObject clone, Bounds bounds)
        {
            if (_iconCamera == null)
            {
                return null;
            }

            // Framing uses the larger of width and height plus 0.25 of padding.
            float size = Mathf.Max(bounds.size.x, bounds.size.y) + 0.25f;
            // Example: bounds of 2 x 1.5 give size 2.25; tan(0.5 deg) is about 0.008727, so
            // distance is about 2.25 / 0.008727 * 1.2 = 309.4. The visible height is then about 2
            // * 309.4 * tan(0.25 deg) = 2.7, which is size plus 20%.
            float distance = Mathf.Max(8f, size / Mathf.Tan(_iconCamera.fieldOfView * Mathf.Deg2Rad) * 1.2f);
            _iconCamera.transform.position = new Vector3(0f, 0f, distance);
            // The camera sits on +Z and, turned 180 degrees, looks back toward the clone centred
            // at the origin.
            _iconCamera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            // The far plane is pushed past the clone so large models are not clipped at these
            // distances.
            _iconCamera.farClipPlane = distance + Mathf.Max(1000f, bounds.size.magnitude * 8f);

            if (_iconLight != null)
            {
                _iconLight.transform.position = _iconCamera.transform.position;
                _iconLight.transform.rotation = Quaternion.Euler(5f, 180f, 5f);
            }

            // Global and camera render state is saved here and restored in finally, so other
            // rendering is not left pointed at the temporary target.
            RenderTexture previous = RenderTexture.active;
            RenderTexture? previousTarget = _iconCamera.targetTexture;
            bool previousLightEnabled = _iconLight != null && _iconLight.enabled;
            RenderTexture target = RenderTexture.GetTemporary(CreatureIconSize, CreatureIconSize, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                if (_iconLight != null)
                {
                    _iconLight.enabled = true;
                }

                _iconCamera.targetTexture = target;
                RenderTexture.active = target;
                // The target is cleared to transparent, so pixels without the creature end up with
                // zero alpha in the sprite.
                GL.Clear(true, true, Color.clear);
                _iconCamera.Render();

                var texture = new Texture2D(CreatureIconSize, CreatureIconSize, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    name = "FLG_" + clone.name + "_Icon"
                };
                // ReadPixels copies from RenderTexture.active, which is the icon target at this
                // point.
                texture.ReadPixels(new Rect(0, 0, CreatureIconSize, CreatureIconSize), 0, 0);
                texture.Apply();
                return Sprite.Create(texture, new Rect(0, 0, CreatureIconSize, CreatureIconSize), new Vector2(0.5f, 0.5f));
            }
            finally
            {
                if (_iconLight != null)
                {
                    _iconLight.enabled = previousLightEnabled;
                }

                _iconCamera.targetTexture = previousTarget;
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Moves each visible pixel 45% of the way toward the tint and keeps its alpha; for example
        /// red 1.0 with tint red 0 becomes 0.55. The source sprite is returned unchanged when no
        /// texture copy can be made.
        /// </summary>
        private static Sprite? CreateTintedIcon(Sprite? source, Color tint)
        {
            if (source == null || source.texture == null)
            {
                return source;
            }

            Texture2D? texture = DuplicateSpriteTexture(source);
            if (texture == null)
            {
                return source;
            }

            Color[] pixels = texture.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                // Nearly transparent pixels are skipped so the tint does not colour the
                // background.
                if (pixel.a <= 0.01f)
                {
                    continue;
                }

                pixels[i] = new Color(
                    Mathf.Lerp(pixel.r, tint.r, 0.45f),
                    Mathf.Lerp(pixel.g, tint.g, 0.45f),
                    Mathf.Lerp(pixel.b, tint.b, 0.45f),
                    pixel.a);
            }

            texture.SetPixels(pixels);
            texture.Apply();
            texture.name = "FLG_TamingOrb_Icon";
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
        }

        private static Sprite? CreateCompositeTamingOrbIcon(Sprite? creatureIcon)
        {
            if (creatureIcon == null || creatureIcon.texture == null)
            {
                return null;
            }

            // The orb background is scaled to 128 x 128; the composite is drawn into this texture,
            // which the returned sprite keeps.
            Texture2D orb = CreateReadableIconTexture(_icon, CreatureIconSize, CreatureIconSize);
            // 128 * 0.78 rounds to 100, clamped to 1..128.
            int overlaySize = Mathf.Clamp(Mathf.RoundToInt(CreatureIconSize * CreatureIconOverlayScale), 1, CreatureIconSize);
            Texture2D overlay = CreateReadableIconTexture(creatureIcon, overlaySize, overlaySize);
            Color32[] basePixels = orb.GetPixels32();
            Color32[] overlayPixels = overlay.GetPixels32();
            ClearIconTextureBorder(overlayPixels, overlaySize, overlaySize, CreatureIconBorderClearPixels);

            // Centres the overlay: (128 - 100) / 2 = 14, so it covers pixels 14 to 113 on both
            // axes.
            int offset = (CreatureIconSize - overlaySize) / 2;
            for (int y = 0; y < overlaySize; y++)
            {
                int destinationY = y + offset;
                for (int x = 0; x < overlaySize; x++)
                {
                    int destinationX = x + offset;
                    int destinationIndex = destinationY * CreatureIconSize + destinationX;
                    int sourceIndex = y * overlaySize + x;
                    // Each overlay pixel is blended over the orb pixel below it; the orb shows
                    // through where the overlay is transparent.
                    basePixels[destinationIndex] = AlphaBlend(basePixels[destinationIndex], overlayPixels[sourceIndex]);
                }
            }

            orb.SetPixels32(basePixels);
            orb.Apply();
            orb.name = "FLG_TamingOrb_Creature_Icon";
            // The scaled overlay is no longer needed once its pixels are blended in.
            UnityEngine.Object.Destroy(overlay);
            return Sprite.Create(orb, new Rect(0, 0, orb.width, orb.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Makes the outer rows and columns fully transparent. For a 100 x 100 image with thickness
        /// 2, rows 0, 1, 98, 99 and columns 0, 1, 98, 99 are cleared.
        /// </summary>
        private static void ClearIconTextureBorder(Color32[] pixels, int width, int height, int thickness)
        {
            // Mismatched sizes or a non-positive thickness leave the pixels unchanged.
            if (pixels.Length != width * height || width <= 0 || height <= 0 || thickness <= 0)
            {
                return;
            }

            // Capped at half the smaller side so the indexes stay inside the array.
            thickness = Mathf.Min(thickness, Mathf.Min(width / 2, height / 2));
            Color32 transparent = new Color32(0, 0, 0, 0);
            for (int y = 0; y < thickness; y++)
            {
                int topRow = y * width;
                int bottomRow = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    pixels[topRow + x] = transparent;
                    pixels[bottomRow + x] = transparent;
                }

                for (int rowY = 0; rowY < height; rowY++)
                {
                    int row = rowY * width;
                    pixels[row + y] = transparent;
                    pixels[row + (width - 1 - y)] = transparent;
                }
            }
        }

        /// <summary>
        /// Always returns a new RGBA32 texture of the requested size; it stays unfilled when the
        /// source is missing or cannot be duplicated.
        /// </summary>
        private static Texture2D CreateReadableIconTexture(Sprite? source, int width, int height)
        {
            var output = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            if (source == null || source.texture == null)
            {
                return output;
            }

            Texture2D? readable = DuplicateSpriteTexture(source);
            if (readable == null)
            {
                return output;
            }

            RenderTexture previousTarget = RenderTexture.active;
            RenderTexture temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                // The blit into a render target of the requested size does the resize; ReadPixels
                // then copies the result into the CPU-readable output.
                Graphics.Blit(readable, temp);
                RenderTexture.active = temp;
                output.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                output.Apply();
            }
            finally
            {
                // Active target, temporary render texture and duplicate texture are restored or
                // released even if the copy throws.
                RenderTexture.active = previousTarget;
                RenderTexture.ReleaseTemporary(temp);
                UnityEngine.Object.Destroy(readable);
            }

            return output;
        }
    }
}
