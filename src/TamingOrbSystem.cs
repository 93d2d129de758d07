/*
 * Gives each filled taming orb its own inventory icon. TryGetIcon reads the item's payload, and
 * GetIconVariantForPayload maps the creature's prefab name to an index in the shared item data's
 * icon array, appending a new entry the first time that creature is seen. GetCreaturePortrait
 * builds that entry. It serves a memory cache first, then a SHA-256-checked file cache, and
 * otherwise clones the prefab, strips it to its meshes and renders it with a lazily created hidden
 * camera on layer 31. The portrait is then scaled down and blended over the base orb icon. Failed
 * creatures are remembered until the failure set is cleared, and ShutdownIconPipeline destroys the
 * textures, maps and render objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.ComponentModel;
using Component = UnityEngine.Component;

namespace FeedLikeGrandma
{
internal static partial class TamingOrbSystem
{
    /// <summary>
    /// The creature clone is moved to this layer, and the icon camera and light cull everything
    /// else (int.MinValue is the mask with only bit 31 set), so renders see only the clone.
    /// </summary>
    private const int IconRenderLayer = 31;
    /// <summary>
    /// Edge length in pixels of both the rendered portrait and the composite icon; the cache file
    /// layout and the save-time format check both depend on it.
    /// </summary>
    private const int CreatureIconSize = 128;
    /// <summary>
    /// Scales the portrait inset inside the composite: round(128 * 0.7) = round(89.6) = 90 pixels,
    /// centred with a 19-pixel margin on each side.
    /// </summary>
    private const float CreatureIconOverlayScale = 0.700f;
    private const int CreatureIconBorderClearPixels = 2;
    /// <summary>
    /// Passed into the cache key, so icons cached under another revision string are not picked up.
    /// </summary>
    private const string IconCacheRevision = "raw-v6-creature128";
    /// <summary>
    /// Written with BinaryWriter.Write(string), which puts a one-byte length prefix before these 7
    /// ASCII bytes; the loader's expected length counts that byte.
    /// </summary>
    private const string IconCacheMagic = "FLGICON";
    private const int IconCacheFormatVersion = 2;
    /// <summary>
    /// Base orb icon. It is the background of every composite and is seeded into slot 0 when the
    /// shared icon array is empty.
    /// </summary>
    private static Sprite _icon;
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
    private const long OrbPendingRetentionTicks = 120L * TimeSpan.TicksPerSecond;
    private const long OrbCompletedRetentionTicks = 300L * TimeSpan.TicksPerSecond;
    private const int MaxOrbServerTransactions = 512;
    private static ZRoutedRpc _orbRpcInstance;
    private const string OrbEffectRpc = "FLG_OrbEffect_v1";
    private const float OrbEffectRange = 60f;

    private const string OrbRecoveryServerRpc = "FLG_OrbRecoveryServer_v3";
    private const string OrbRecoveryClientRpc = "FLG_OrbRecoveryClient_v3";
    private const string EmptyReleasedOrbRecovery = "EmptyReleased";

    private static TamingOrbJournal _orbJournal;
    private static string _orbJournalError;
    private static string _orbJournalPath;
    private static string _orbLegacyJournalPath;

    private const string PendingOrbItemKey = "flg.tame.pending";

    internal const string PrefabName = "FLG_TamingOrb";
    private const string RecipeName = "Recipe_FLG_TamingOrb";
    private const string PayloadKey = "flg.tame.payload";
    private const string CreatureManagerStateKey = "flg.tame.creaturemanager";
    private const int PayloadVersion = 4;
    private const int LegacyPayloadVersion = 3;
    private const string CllcEffectKey = "CL&LC effect";
    private const string OdinHorseHaveArmorKey = "HaveArmor";
    private const float CaptureRange = 5f;
    private const float ReleaseAimRange = 5f;
    private const float ReleaseFallbackAimDistance = 1f;
    private const float ReleaseUpOffset = 1f;
    private static GameObject _prefab;
    private static GameObject _prefabContainer;
    private static ItemDrop.ItemData.SharedData _tamingOrbSharedData;

    /// <summary>
    /// Returns false only when the item is not a taming orb; any orb yields true, with the creature
    /// composite when one can be built, otherwise the first shared icon, or null if the shared data
    /// has no icons.
    /// </summary>
    internal static bool TryGetIcon(ItemDrop.ItemData item, out Sprite icon)
    {
        icon = null;
        if (!IsTamingOrb(item))
        {
            return false;
        }

        // The item itself stays on variant 0; the per-creature icon is handed back through the out
        // parameter and not through m_variant.
        item.m_variant = 0;
        if (TryReadPayload(item, out CapturedTamePayload payload))
        {
            try
            {
                int variant = GetIconVariantForPayload(item, payload);
                if (IsIconVariantValid(item.m_shared, variant))
                {
                    icon = item.m_shared.m_icons[variant];
                }
            }
            catch (Exception e)
            {
                FeedLikeGrandmaPlugin.Log.LogDebug("Could not resolve FLG_TamingOrb icon for " + payload.Prefab + ": " + e.Message);
            }
        }

        if (icon is null && item.m_shared.m_icons is { Length: > 0 })
        {
            icon = item.m_shared.m_icons[0];
        }

        return true;
    }

    /// <summary>
    /// Tears down everything the icon path builds: portrait textures and sprites, the
    /// per-shared-data variant maps, the RequireComponent cache, and the hidden camera and light,
    /// which are then recreated on demand by EnsureIconRenderer.
    /// </summary>
    private static void ShutdownIconPipeline()
    {
        ClearCreatureVisuals();
        CreatureIconVariants.Clear();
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
    /// Portrait sprites and their textures are created here, so both are destroyed explicitly; the
    /// failure set is cleared too, so previously failing creatures get another render attempt.
    /// </summary>
    private static void ClearCreatureVisuals()
    {
        OrbMiniature.Clear();
        foreach (Sprite icon in CreaturePortraits.Values)
        {
            if (icon)
            {
                UnityEngine.Object.Destroy(icon.texture);
                UnityEngine.Object.Destroy(icon);
            }
        }
        CreaturePortraits.Clear();
        CreatureIconFailures.Clear();
    }

    /// <summary>
    /// Clears only the negative cache, so GetCreaturePortrait retries creatures that failed before
    /// while keeping portraits already built.
    /// </summary>
    private static void ResetIconFailures()
    {
        CreatureIconFailures.Clear();
    }

    private static int GetIconVariantForPayload(ItemDrop.ItemData item, CapturedTamePayload payload)
    {
        // Headless instances and orbs without a usable creature name get the base icon (variant 0)
        // without any rendering.
        if (Headless || item == null || item.m_shared == null || payload == null || string.IsNullOrWhiteSpace(payload.Prefab))
        {
            return 0;
        }

        return EnsureCreatureIconVariant(item.m_shared, payload.Prefab);
    }

    /// <summary>
    /// Returns the cached index when it still points at a non-null slot past 0; otherwise drops the
    /// stale mapping, such as an index past the end of a replaced icon array, and builds and
    /// appends a fresh composite. A result of 0 means fall back to the base icon.
    /// </summary>
    private static int EnsureCreatureIconVariant(ItemDrop.ItemData.SharedData shared, string creaturePrefabName)
    {
        if (string.IsNullOrWhiteSpace(creaturePrefabName))
        {
            return 0;
        }

        Dictionary<string, int> variants = GetCreatureIconVariants(shared);
        if (variants.TryGetValue(creaturePrefabName, out int existingVariant) && IsIconVariantValid(shared, existingVariant))
        {
            return existingVariant;
        }

        variants.Remove(creaturePrefabName);

        Sprite creatureIcon = GetCreaturePortrait(creaturePrefabName);
        if (!creatureIcon)
        {
            return 0;
        }

        Sprite compositeIcon = CreateCompositeTamingOrbIcon(creatureIcon);
        if (!compositeIcon)
        {
            return 0;
        }

        int newVariant = AppendInternalIconVariant(shared, compositeIcon);
        variants[creaturePrefabName] = newVariant;
        return newVariant;
    }

    /// <summary>
    /// Lookup order is memory, then disk cache, then a live render. A sprite whose texture was
    /// destroyed counts as missing, and a name in CreatureIconFailures short-circuits to null, so a
    /// bad prefab is not re-rendered on every icon request.
    /// </summary>
    internal static Sprite GetCreaturePortrait(string creaturePrefabName)
    {
        if (CreaturePortraits.TryGetValue(creaturePrefabName, out Sprite existingIcon) && existingIcon && existingIcon.texture)
        {
            return existingIcon;
        }

        if (ZNetScene.instance == null || CreatureIconFailures.Contains(creaturePrefabName))
        {
            return null;
        }

        GameObject creaturePrefab = ZNetScene.instance.GetPrefab(creaturePrefabName);
        // Only prefabs carrying a Character component are treated as creatures; anything else is
        // recorded as a failure.
        if (!creaturePrefab || !creaturePrefab.GetComponent<Character>())
        {
            CreatureIconFailures.Add(creaturePrefabName);
            return null;
        }

        string cachePath = GetCreatureIconCachePath(creaturePrefab);
        Sprite icon = TryLoadCreatureIconFromCache(creaturePrefabName, cachePath);
        if (!icon)
        {
            icon = CreateCreatureIcon(creaturePrefab);
            if (!icon)
            {
                CreatureIconFailures.Add(creaturePrefabName);
                return null;
            }

            // Only freshly rendered portraits are written back; a portrait loaded from disk is
            // already cached.
            TrySaveCreatureIconToCache(creaturePrefabName, cachePath, icon);
        }

        CreaturePortraits[creaturePrefabName] = icon;
        return icon;
    }

    /// <summary>
    /// Decodes a dropped orb's item data from its ZDO into a throwaway ItemData and returns the
    /// captured creature's prefab, or null when there is no payload or the prefab is not a
    /// Character.
    /// </summary>
    internal static GameObject GetDroppedOrbCreature(ZDO zdo)
    {
        ItemDrop.ItemData dropped = new ItemDrop.ItemData();
        ItemDrop.LoadFromZDO(dropped, zdo);
        if (!TryReadPayload(dropped, out CapturedTamePayload payload))
        {
            return null;
        }

        GameObject prefab = ZNetScene.instance.GetPrefab(payload.Prefab);
        if (!prefab || !prefab.GetComponent<Character>())
        {
            return null;
        }

        return prefab;
    }

    /// <summary>
    /// One name-to-index map per SharedData instance; keys compare ordinal-ignoring-case, so "Boar"
    /// and "boar" share one icon slot.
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
        // Index 0 is the base icon, so only indexes of 1 or more that point at a non-null slot
        // count as creature variants.
        return variant > 0 && shared.m_icons != null && variant < shared.m_icons.Length && shared.m_icons[variant] != null;
    }

    /// <summary>
    /// Grows the shared icon array by one and returns the new index. When the array is empty and
    /// _icon is set, _icon is placed at 0 first, so the composite lands at index 1 and index 0
    /// stays the base icon.
    /// </summary>
    private static int AppendInternalIconVariant(ItemDrop.ItemData.SharedData shared, Sprite icon)
    {
        Sprite[] icons = shared.m_icons ?? Array.Empty<Sprite>();
        if (icons.Length == 0 && !(_icon is null))
        {
            icons = new[] { _icon };
        }

        int variant = icons.Length;
        Array.Resize(ref icons, variant + 1);
        icons[variant] = icon;

        shared.m_icons = icons;
        // m_variants is held at 1 no matter how many creature icons are appended to m_icons.
        shared.m_variants = 1;
        return variant;
    }

    /// <summary>
    /// A null result disables caching: the load and save methods both return early on a null path.
    /// </summary>
    private static string GetCreatureIconCachePath(GameObject prefab)
    {
        try
        {
            string key = RenderIconCache.Key(prefab, prefab.name, IconCacheRevision);
            return Path.Combine(RenderIconCache.DirectoryPath(), key + ".flgicon");
        }
        catch (Exception e)
        {
            FeedLikeGrandmaPlugin.Log.LogDebug("Creature icon cache unavailable: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns null on any mismatch, so a bad or partial file just causes a re-render. Layout is
    /// magic string, format version, a 32-byte SHA-256 of the pixels, then raw RGBA32 pixels.
    /// </summary>
    private static Sprite TryLoadCreatureIconFromCache(string creaturePrefabName, string cachePath)
    {
        if (cachePath == null || !File.Exists(cachePath))
        {
            return null;
        }

        Texture2D texture = null;
        try
        {
            // The share flags let another process write, replace or delete the file while it is
            // being read; the length and hash checks catch anything torn.
            using (FileStream stream = File.Open(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false))
            {
                // For a 128 px icon: 1 + 7 + 4 + 32 + 128*128*4 (65536) = 65580 bytes; any other
                // size is rejected before parsing.
                int expectedLength = 1 + IconCacheMagic.Length + sizeof(int) + 32 + (CreatureIconSize * CreatureIconSize * 4);
                if (stream.Length != expectedLength || reader.ReadString() != IconCacheMagic || reader.ReadInt32() != IconCacheFormatVersion)
                {
                    return null;
                }

                byte[] storedHash = reader.ReadBytes(32);
                byte[] pixels = reader.ReadBytes(CreatureIconSize * CreatureIconSize * 4);
                using (SHA256 sha256 = SHA256.Create())
                {
                    if (pixels.Length != CreatureIconSize * CreatureIconSize * 4 || !storedHash.SequenceEqual(sha256.ComputeHash(pixels)))
                    {
                        return null;
                    }
                }

                texture = new Texture2D(CreatureIconSize, CreatureIconSize, TextureFormat.RGBA32, false)
                {
                    name = "FLG_" + creaturePrefabName + "_CachedIcon",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                texture.LoadRawTextureData(pixels);
                texture.Apply();

                Sprite icon = Sprite.Create(texture, new Rect(0f, 0f, CreatureIconSize, CreatureIconSize), new Vector2(0.5f, 0.5f));
                if (icon != null)
                {
                    // Ownership of the texture passes to the sprite, so clearing the local keeps
                    // the finally block from destroying it; the finally block only destroys a
                    // texture left behind by a failed load.
                    texture = null;
                    RenderIconCache.Touch(cachePath);
                }
                return icon;
            }
        }
        catch (Exception e)
        {
            FeedLikeGrandmaPlugin.Log.LogDebug(
                "Could not load cached FLG_TamingOrb creature icon for " + creaturePrefabName + ": " + e.Message);
            return null;
        }
        finally
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }
    }

    /// <summary>
    /// Writes the full file under a unique temporary name, then swaps it into place, so readers see
    /// either the old file or the complete new one. If another writer creates the target between
    /// the Exists check and Move, Move throws, the error is logged and the temporary file is
    /// removed.
    /// </summary>
    private static void TrySaveCreatureIconToCache(string creaturePrefabName, string cachePath, Sprite icon)
    {
        if (cachePath == null || icon == null || icon.texture == null)
        {
            return;
        }

        string temporaryPath = null;
        try
        {
            Texture2D texture = icon.texture;
            // Only 128x128 RGBA32 textures match the raw byte layout the loader expects; anything
            // else is not cached.
            if (texture.width != CreatureIconSize || texture.height != CreatureIconSize ||
                texture.format != TextureFormat.RGBA32)
            {
                return;
            }

            byte[] pixels = texture.GetRawTextureData();
            if (pixels.Length != CreatureIconSize * CreatureIconSize * 4)
            {
                return;
            }

            string directory = Path.GetDirectoryName(cachePath);
            Directory.CreateDirectory(directory);
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create())
            {
                hash = sha256.ComputeHash(pixels);
            }
            temporaryPath = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream stream = File.Open(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: false))
            {
                writer.Write(IconCacheMagic);
                writer.Write(IconCacheFormatVersion);
                writer.Write(hash);
                writer.Write(pixels);
            }

            if (File.Exists(cachePath))
            {
                File.Replace(temporaryPath, cachePath, null);
            }
            else
            {
                File.Move(temporaryPath, cachePath);
            }

            // Marks the temporary file as consumed so the finally block does not delete the
            // installed cache entry.
            temporaryPath = null;
        }
        catch (Exception e)
        {
            FeedLikeGrandmaPlugin.Log.LogDebug(
                "Could not cache FLG_TamingOrb creature icon for " + creaturePrefabName + ": " + e.Message);
        }
        finally
        {
            if (temporaryPath != null)
            {
                // Cleanup is best-effort; a temporary file that cannot be deleted is left behind
                // without failing the call.
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns null on any failure; the caller then records the creature as failed. The clone is
    /// always destroyed in finally, with any Character components under it first removed from the
    /// global character lists and the enemy HUD.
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

            // Moving the clone by minus its bounds centre puts the model's centre at the world
            // origin, where the camera aims; the bounds are then measured again because they were
            // taken before the move.
            clone.transform.position -= bounds.center;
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
        catch (Exception e)
        {
            FeedLikeGrandmaPlugin.Log.LogDebug("Could not render FLG_TamingOrb creature icon for " + creaturePrefab.name + ": " + e.Message);
            return null;
        }
        finally
        {
            if (!(clone is null))
            {
                RemoveIconCloneCharacters(clone);
                UnityEngine.Object.DestroyImmediate(clone);
            }
        }
    }

    /// <summary>
    /// Instantiating under an inactive root keeps the clone inactive in the hierarchy, so Unity
    /// runs no Awake or OnEnable on its game scripts before they are stripped. The clone is
    /// detached before the root is destroyed in finally; if stripping fails, the clone is destroyed
    /// together with the root.
    /// </summary>
    private static GameObject CreateCreatureIconClone(GameObject creaturePrefab)
    {
        GameObject root = new GameObject("FeedLikeGrandma Creature Icon Root");
        root.SetActive(false);

        try
        {
            GameObject clone = UnityEngine.Object.Instantiate(creaturePrefab, root.transform);
            clone.name = creaturePrefab.name + "_FLGIcon";
            if (!StripForIconRender(root.transform))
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
            UnityEngine.Object.DestroyImmediate(root);
        }
    }

    /// <summary>
    /// Strips children first, then this object, removing every component except Transform,
    /// MeshRenderer, SkinnedMeshRenderer and MeshFilter. Returns false, aborting the render, if a
    /// RequireComponent cycle is found or a removal throws.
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

        // Components are destroyed in an order where dependents come before what they require,
        // because Unity refuses to remove a component another component on the object still
        // requires.
        List<Type> deletionOrder = GetIconComponentDeletionOrder(parent);
        if (deletionOrder == null)
        {
            return false;
        }

        GameObject gameObject = parent.gameObject;
        foreach (Type componentType in deletionOrder)
        {
            foreach (Component component in gameObject.GetComponents(componentType))
            {
                if (component is null || IsIconRenderComponent(component))
                {
                    continue;
                }

                try
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
                catch (Exception e)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug(
                        "Could not strip " + component.GetType().Name +
                        " while rendering FLG_TamingOrb creature icon: " + e.Message);
                    return false;
                }
            }
        }

        return true;
    }

    private static bool IsIconRenderComponent(Component component)
    {
        return component is Transform ||
               component is MeshRenderer ||
               component is SkinnedMeshRenderer ||
               component is MeshFilter;
    }

    /// <summary>
    /// Builds a depth-first topological order of this object's component types in which each type
    /// follows its RequireComponent targets, then reverses it so dependents come first. Returns
    /// null on a cycle.
    /// </summary>
    private static List<Type> GetIconComponentDeletionOrder(Transform transform)
    {
        List<Type> result = new List<Type>();
        HashSet<Type> visited = new HashSet<Type>();
        HashSet<Type> recursionStack = new HashSet<Type>();

        foreach (Component component in transform.gameObject.GetComponents<Component>())
        {
            if (!(component is null) &&
                !AddIconComponentDeletionOrder(component.GetType(), visited, recursionStack, result))
            {
                return null;
            }
        }

        result.Reverse();
        return result;
    }

    /// <summary>
    /// Post-order step. When a base class of the type is already listed, the list is cut at that
    /// entry and the tail is re-appended after this type's requirements. GetComponents(base) also
    /// returns the derived component, so it must be destroyed before those requirements. Example:
    /// [R, B] with T : B requiring Q gives [R, Q, B], reversed to [B, Q, R].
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

        List<Type> movedDependents = null;
        int subclassIndex = result.FindIndex(type.IsSubclassOf);
        if (subclassIndex >= 0)
        {
            movedDependents = result.Skip(subclassIndex).ToList();
            result.RemoveRange(subclassIndex, result.Count - subclassIndex);
        }
        // A type reached again while its own requirements are still being expanded means a
        // dependency cycle, which has no valid deletion order.
        if (recursionStack.Contains(type))
        {
            return false;
        }

        recursionStack.Add(type);
        foreach (Type required in GetIconComponentDependencies(type))
        {
            if (!AddIconComponentDeletionOrder(required, visited, recursionStack, result))
            {
                return false;
            }
        }

        if (movedDependents != null)
        {
            result.AddRange(movedDependents);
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
    /// Collects the up to three types named by each RequireComponent attribute, including inherited
    /// ones, removes duplicates, and caches the list per type until shutdown.
    /// </summary>
    private static List<Type> GetIconComponentDependencies(Type type)
    {
        if (IconComponentDependencies.TryGetValue(type, out List<Type> dependencies))
        {
            return dependencies;
        }

        dependencies = new List<Type>();
        foreach (RequireComponent requirement in type.GetCustomAttributes<RequireComponent>(true))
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

    private static void RemoveIconCloneCharacters(GameObject clone)
    {
        // The true argument includes inactive children, so leftover components anywhere under the
        // clone are found.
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
    /// Applied to every descendant so the culling masks pick up the whole model, not just the root.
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
    /// Only mesh and skinned mesh renderers count, so other renderer types under the clone do not
    /// enlarge the framing box. Returns false when the clone has none, which aborts the render.
    /// </summary>
    private static bool TryGetRenderBounds(GameObject gameObject, out Bounds bounds)
    {
        bounds = default;
        bool found = false;

        foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>())
        {
            if (renderer is null || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
            {
                continue;
            }

            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        return found;
    }

    /// <summary>
    /// Creates the camera and light once and keeps them across scene loads. Both stay disabled and
    /// are used only by explicit Render calls. Their masks cover layer 31 alone, so the light
    /// affects no world objects and the camera draws nothing else.
    /// </summary>
    private static void EnsureIconRenderer()
    {
        if (_iconCamera != null)
        {
            return;
        }

        int renderMask = int.MinValue;

        GameObject cameraObject = new GameObject("FeedLikeGrandma Creature Icon Camera", typeof(Camera));
        UnityEngine.Object.DontDestroyOnLoad(cameraObject);
        _iconCamera = cameraObject.GetComponent<Camera>();
        _iconCamera.enabled = false;
        _iconCamera.backgroundColor = Color.clear;
        _iconCamera.clearFlags = CameraClearFlags.SolidColor;
        _iconCamera.cullingMask = renderMask;
        _iconCamera.orthographic = false;
        // A 0.5° field of view, viewed from far away, flattens perspective so the portrait looks
        // close to orthographic.
        _iconCamera.fieldOfView = 0.5f;
        _iconCamera.nearClipPlane = 0.01f;
        _iconCamera.farClipPlane = 100000f;

        GameObject lightObject = new GameObject("FeedLikeGrandma Creature Icon Light", typeof(Light));
        UnityEngine.Object.DontDestroyOnLoad(lightObject);
        _iconLight = lightObject.GetComponent<Light>();
        _iconLight.type = LightType.Directional;
        _iconLight.intensity = 1.35f;
        _iconLight.cullingMask = renderMask;
        _iconLight.enabled = false;
    }

    /// <summary>
    /// The clone's centre is at the origin; the camera sits on +Z turned 180° to look back at it.
    /// Distance example: for bounds 2 x 1.5, maxExtent = 2.25, tan(0.5°) ≈ 0.008727, so 2.25 /
    /// 0.008727 * 1.2 ≈ 309. The visible height there is about 2 * d * tan(0.25°) ≈ d * tan(0.5°),
    /// roughly 1.2 times the extent, which leaves some margin.
    /// </summary>
    private static Sprite RenderCreatureIcon(GameObject clone, Bounds bounds)
    {
        if (_iconCamera == null)
        {
            return null;
        }

        float maxExtent = Mathf.Max(bounds.size.x, bounds.size.y) + 0.25f;
        float renderDistance = Mathf.Max(8f, maxExtent / Mathf.Tan(_iconCamera.fieldOfView * Mathf.Deg2Rad) * 1.2f);
        _iconCamera.transform.position = new Vector3(0f, 0f, renderDistance);
        _iconCamera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        // The far plane is pushed past the distance plus at least 1000 units, so deep models are
        // not clipped.
        _iconCamera.farClipPlane = renderDistance + Mathf.Max(1000f, bounds.size.magnitude * 8f);

        if (_iconLight != null)
        {
            _iconLight.transform.position = _iconCamera.transform.position;
            _iconLight.transform.rotation = Quaternion.Euler(5f, 180f, 5f);
        }

        // The global active render texture, the camera target and the light state are saved and
        // restored in finally, so the off-screen render leaves no state behind for other
        // rendering.
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture previousTarget = _iconCamera.targetTexture;
        bool wasLightEnabled = _iconLight != null && _iconLight.enabled;
        RenderTexture temporary = RenderTexture.GetTemporary(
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
            _iconCamera.targetTexture = temporary;
            RenderTexture.active = temporary;
            // Clears colour and depth to transparent, so pixels outside the model keep zero alpha
            // in the portrait.
            GL.Clear(true, true, Color.clear);
            _iconCamera.Render();

            Texture2D texture = new Texture2D(CreatureIconSize, CreatureIconSize, TextureFormat.RGBA32, false)
            {
                name = "FLG_" + clone.name + "_Icon",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // ReadPixels copies from RenderTexture.active, which is why the temporary texture is
            // made active above and not only set as the camera target.
            texture.ReadPixels(new Rect(0f, 0f, CreatureIconSize, CreatureIconSize), 0, 0);
            texture.Apply();

            return Sprite.Create(texture, new Rect(0f, 0f, CreatureIconSize, CreatureIconSize), new Vector2(0.5f, 0.5f));
        }
        finally
        {
            if (_iconLight != null)
            {
                _iconLight.enabled = wasLightEnabled;
            }
            _iconCamera.targetTexture = previousTarget;
            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(temporary);
        }
    }

    /// <summary>
    /// Reads the base icon at 128 px and the portrait at the inset size, then blends the portrait
    /// into the centre of the base pixel by pixel. The result is a new texture and sprite that
    /// becomes a new icon variant.
    /// </summary>
    private static Sprite CreateCompositeTamingOrbIcon(Sprite creatureIcon)
    {
        if (creatureIcon is null || creatureIcon.texture is null)
        {
            return null;
        }

        int creatureSize = Mathf.Clamp(Mathf.RoundToInt(CreatureIconSize * CreatureIconOverlayScale), 1, CreatureIconSize);
        Color32[] compositePixels = ReadIconPixels(_icon, CreatureIconSize);
        Color32[] creaturePixels = ReadIconPixels(creatureIcon, creatureSize);
        // Clearing a 2-pixel ring keeps the inset's square edge transparent even where the
        // creature reached the frame, so no hard border shows over the base icon.
        ClearIconTextureBorder(creaturePixels, creatureSize, creatureSize, CreatureIconBorderClearPixels);
        int offset = (CreatureIconSize - creatureSize) / 2;

        // Row-major indexing with a 19-pixel offset: creature pixel (0,0) lands at composite index
        // 19 * 128 + 19, and the last one at (108,108).
        for (int y = 0; y < creatureSize; y++)
        {
            int compositeY = y + offset;
            for (int x = 0; x < creatureSize; x++)
            {
                int compositeX = x + offset;
                int compositeIndex = compositeY * CreatureIconSize + compositeX;
                int creatureIndex = y * creatureSize + x;
                compositePixels[compositeIndex] = AlphaBlend(compositePixels[compositeIndex], creaturePixels[creatureIndex]);
            }
        }

        Texture2D compositeTexture = new Texture2D(CreatureIconSize, CreatureIconSize, TextureFormat.RGBA32, false)
        {
            name = "FLG_TamingOrb_Creature_Icon",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        compositeTexture.SetPixels32(compositePixels);
        compositeTexture.Apply();

        return Sprite.Create(
            compositeTexture,
            new Rect(0f, 0f, compositeTexture.width, compositeTexture.height),
            new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Makes a ring of the given thickness transparent on all four sides in place. It does nothing
    /// when the array length does not match width times height or any size is not positive.
    /// </summary>
    private static void ClearIconTextureBorder(Color32[] pixels, int width, int height, int thickness)
    {
        if (pixels.Length != width * height || width <= 0 || height <= 0 || thickness <= 0)
        {
            return;
        }

        // Capped at half of each dimension, so opposite rings meet without going out of range; for
        // example a 3x3 image with thickness 2 is cleared with thickness 1.
        thickness = Mathf.Min(thickness, width / 2, height / 2);
        Color32 transparent = new Color32(0, 0, 0, 0);
        for (int border = 0; border < thickness; border++)
        {
            int topRow = border * width;
            int bottomRow = (height - 1 - border) * width;
            for (int x = 0; x < width; x++)
            {
                pixels[topRow + x] = transparent;
                pixels[bottomRow + x] = transparent;
            }

            for (int y = 0; y < height; y++)
            {
                pixels[y * width + border] = transparent;
                pixels[y * width + (width - 1 - border)] = transparent;
            }
        }
    }
}
}
