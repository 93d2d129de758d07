/*
 * Builds a feed barrel build piece by cloning the game's barrel chest prefab and placing the clone
 * under an inactive container that persists across scene loads. The clone is then renamed, resized
 * and optionally re-skinned. Registration runs through RegisterPersistentPrefabCore. EnsurePrefab
 * finds or creates the clone, ConfigurePrefab sets the piece fields, recipe, material and
 * container size, and the prefab is then added to ZNetScene's lookup tables.
 * RegisterPrefabsAndPieces also places it on the hammer's build table. Static fields cache the
 * prefab, the original materials and icon, a rendered icon, and a name-to-material lookup that
 * OnGameDataChanged clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FeedLikeGrandma;

internal static class FeedBarrelSystem
{
    /// <summary>
    /// Name given to the clone; IsFeedBarrel compares prefab names against it ordinally, and
    /// ZNetScene registration uses its stable hash as the key.
    /// </summary>
    internal const string PrefabName = "FLG_FeedBarrel";
    private const string SourcePrefabName = "piece_chest_barrel";
    private const string EctoplasmMaterialName = "ectoplasm_mat";
    /// <summary>
    /// Configured sizes are clamped to 6..8 columns and 2..100 rows, and the defaults apply when
    /// the config entries are null.
    /// </summary>
    private const int DefaultColumns = 6;
    private const int DefaultRows = 2;
    private const int MinColumns = 6;
    private const int MaxColumns = 8;
    private const int MinRows = 2;
    private const int MaxRows = 100;
    /// <summary>
    /// Edge length in pixels of the square render texture and texture used for the rendered icon.
    /// </summary>
    private const int IconSize = 128;
    /// <summary>
    /// The icon camera and icon light both cull to only this layer, and the icon clone is moved
    /// onto it.
    /// </summary>
    private const int IconLayer = 30;

    /// <summary>
    /// Once set, EnsurePrefab returns this cached clone without searching the scene again.
    /// </summary>
    private static GameObject? _prefab;
    private static GameObject? _prefabContainer;
    /// <summary>
    /// Taken the first time ConfigurePrefab runs, so a later switch back to the Wood style can
    /// restore the materials as they were before any override.
    /// </summary>
    private static List<RendererMaterialSnapshot>? _originalMaterials;
    /// <summary>
    /// Captured once from the piece; the ectoplasm icon below is rendered once and reused on later
    /// configurations.
    /// </summary>
    private static Sprite? _originalIcon;
    private static Sprite? _ectoplasmIcon;
    /// <summary>
    /// Lookups are keyed case-insensitively by both raw and normalized names; the miss set records
    /// names already not found so that repeated requests skip rescanning every loaded material.
    /// </summary>
    private static bool _materialLookupCacheBuilt;
    private static readonly Dictionary<string, Material> MaterialLookupCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> MaterialLookupMissCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pairs a renderer with a copy of its shared material array.
    /// </summary>
    private sealed class RendererMaterialSnapshot
    {
        public RendererMaterialSnapshot(Renderer renderer, Material[] materials)
        {
            Renderer = renderer;
            Materials = materials;
        }

        public Renderer Renderer { get; }
        public Material[] Materials { get; }
    }

    /// <summary>
    /// Clears only the material caches, so the next ResolveMaterial rebuilds them from the
    /// currently loaded materials; the prefab and icon caches are kept.
    /// </summary>
    internal static void OnGameDataChanged()
    {
        MaterialLookupCache.Clear();
        MaterialLookupMissCache.Clear();
        _materialLookupCacheBuilt = false;
    }

    /// <summary>
    /// The barrel is enabled exactly when the recipe config holds non-whitespace text; an empty
    /// recipe disables the piece and keeps it off the hammer table.
    /// </summary>
    internal static bool IsEnabled => !string.IsNullOrWhiteSpace(FeedLikeGrandmaPlugin.FeedBarrelRecipe.Value);

    /// <summary>
    /// Full registration, including build requirements and hammer placement; falls back to
    /// ObjectDB.instance when no database is passed.
    /// </summary>
    internal static void RegisterPrefabsAndPieces(ObjectDB? objectDb = null)
    {
        objectDb ??= ObjectDB.instance;
        GameObject? prefab = RegisterPersistentPrefabCore(objectDb, configureBuildRequirements: true);
        if (prefab is null)
        {
            return;
        }

        RegisterWithHammer(objectDb, prefab);
    }

    /// <summary>
    /// Registers and configures the prefab without touching piece resources or the hammer table.
    /// </summary>
    internal static void RegisterPersistentPrefab(ObjectDB? objectDb = null)
    {
        RegisterPersistentPrefabCore(objectDb ?? ObjectDB.instance, configureBuildRequirements: false);
    }

    /// <summary>
    /// The prefab must exist before it is configured, and container sizes are refreshed only after
    /// configuration has set the new size. ZNetScene registration is skipped when no scene instance
    /// exists.
    /// </summary>
    private static GameObject? RegisterPersistentPrefabCore(ObjectDB objectDb, bool configureBuildRequirements)
    {
        GameObject? prefab = EnsurePrefab();
        if (prefab is null)
        {
            return null;
        }

        ConfigurePrefab(prefab, objectDb, configureBuildRequirements);

        if (ZNetScene.instance is not null)
        {
            RegisterWithZNetScene(ZNetScene.instance, prefab);
        }

        FeedAutoFeedSystem.RefreshRegisteredContainerSizes();

        return prefab;
    }

    internal static bool IsFeedBarrel(Container? container)
    {
        return container != null && IsFeedBarrel(container.gameObject);
    }

    /// <summary>
    /// The object's name is reduced through Utils.GetPrefabName and then compared ordinally, so the
    /// match is case-sensitive.
    /// </summary>
    internal static bool IsFeedBarrel(GameObject? gameObject)
    {
        return gameObject != null && string.Equals(Utils.GetPrefabName(gameObject), PrefabName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolution order is the cached field first, then a scene prefab already named
    /// FLG_FeedBarrel, and last a fresh clone of piece_chest_barrel. Returns null when ZNetScene is
    /// unavailable or the source prefab is missing.
    /// </summary>
    private static GameObject? EnsurePrefab()
    {
        if (_prefab is not null)
        {
            return _prefab;
        }

        GameObject? existing = FindScenePrefab(PrefabName);
        if (existing is not null)
        {
            _prefab = existing;
            return _prefab;
        }

        GameObject? source = FindScenePrefab(SourcePrefabName);
        if (source is null)
        {
            return null;
        }

        // Parenting the clone to the inactive container keeps it inactive and alive across scene
        // loads.
        GameObject created = Object.Instantiate(source, EnsurePrefabContainer().transform);
        created.name = PrefabName;

        // The clone is rejected and destroyed unless all three components are present.
        if (created.GetComponent<Piece>() is null ||
            created.GetComponent<Container>() is null ||
            created.GetComponent<ZNetView>() is null)
        {
            FeedLikeGrandmaPlugin.Log.LogWarning("Could not create FLG_FeedBarrel: piece_chest_barrel did not have the expected Piece, Container, and ZNetView components.");
            Object.Destroy(created);
            return null;
        }

        _prefab = created;
        return _prefab;
    }

    private static void ConfigurePrefab(GameObject prefab, ObjectDB objectDb, bool configureBuildRequirements)
    {
        Piece? piece = prefab.GetComponent<Piece>();
        if (piece is not null)
        {
            bool enabled = IsEnabled;
            piece.m_name = "$flg_feed_barrel";
            piece.m_description = "$flg_feed_barrel_description";
            piece.m_enabled = enabled;
            piece.m_category = Piece.PieceCategory.Misc;
            // The originals must be stored before ApplyConfiguredMaterial changes anything; both
            // store methods record only on the first call, so later calls keep that first
            // snapshot.
            StoreOriginalIcon(piece);
            StoreOriginalMaterials(prefab);
            ApplyConfiguredMaterial(prefab, piece);

            // Resources are rewritten only when the caller asks for it; a disabled barrel gets an
            // empty requirement list.
            if (configureBuildRequirements && objectDb is not null)
            {
                piece.m_resources = enabled
                    ? BuildRequirements(objectDb, FeedLikeGrandmaPlugin.FeedBarrelRecipe.Value).ToArray()
                    : Array.Empty<Piece.Requirement>();
            }
        }

        Container? container = prefab.GetComponent<Container>();
        if (container is not null)
        {
            container.m_name = "$flg_feed_barrel";
            ApplyConfiguredContainerSize(container);
        }
    }

    internal static void ApplyConfiguredContainerSize(Container? container)
    {
        if (container is null || !IsFeedBarrel(container))
        {
            return;
        }

        // Example: a configured 10 columns and 150 rows become 8 and 100.
        GetConfiguredContainerSize(out int columns, out int rows);
        container.m_width = columns;
        container.m_height = rows;

        Inventory? inventory = container.GetInventory();
        if (inventory == null)
        {
            return;
        }

        // The live inventory is resized too, because changing only the container fields would not
        // affect an inventory that has already been created. It never shrinks below occupied cells.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Example: a configured 6x2 size with an item at grid position (7,3) yields width 8
            // and height 4.
            columns = Mathf.Max(columns, item.m_gridPos.x + 1);
            rows = Mathf.Max(rows, item.m_gridPos.y + 1);
        }

        // The accessor results are assigned to, so they expose the inventory's width and height
        // storage by reference.
        GameAccess.InventoryWidth(inventory) = columns;
        GameAccess.InventoryHeight(inventory) = rows;
    }

    /// <summary>
    /// Original materials and icon are always restored first, so switching from ectoplasm back to
    /// Wood reverts the look. When the material is missing, the wood look stays.
    /// </summary>
    private static void ApplyConfiguredMaterial(GameObject prefab, Piece piece)
    {
        RestoreOriginalMaterials();
        piece.m_icon = _originalIcon;

        if (FeedLikeGrandmaPlugin.FeedBarrelMaterialStyle.Value == FeedBarrelMaterialStyle.Wood)
        {
            return;
        }

        Material? ectoplasmMaterial = ResolveMaterial(EctoplasmMaterialName);
        if (ectoplasmMaterial is null)
        {
            FeedLikeGrandmaPlugin.Log.LogWarning("FLG_FeedBarrel material 'ectoplasm_mat' was not found. Using default barrel material.");
            return;
        }

        ApplyMaterialOverride(prefab, ectoplasmMaterial);
        // The icon is rendered once with the ectoplasm material applied. It stays null when
        // rendering fails or no graphics device exists, which keeps the original icon and leads to
        // another render attempt on the next call.
        _ectoplasmIcon ??= RenderPieceIcon(prefab);
        if (_ectoplasmIcon is not null)
        {
            piece.m_icon = _ectoplasmIcon;
        }
    }

    private static void GetConfiguredContainerSize(out int columns, out int rows)
    {
        columns = FeedLikeGrandmaPlugin.FeedBarrelContainerColumns != null
            ? FeedLikeGrandmaPlugin.FeedBarrelContainerColumns.Value
            : DefaultColumns;
        rows = FeedLikeGrandmaPlugin.FeedBarrelContainerRows != null
            ? FeedLikeGrandmaPlugin.FeedBarrelContainerRows.Value
            : DefaultRows;

        columns = Mathf.Clamp(columns, MinColumns, MaxColumns);
        rows = Mathf.Clamp(rows, MinRows, MaxRows);
    }

    /// <summary>
    /// Adds the prefab to m_prefabs when it has a ZNetView, otherwise to m_nonNetViewPrefabs,
    /// unless an entry with the same name is already there. In the hash map, an existing entry is
    /// replaced only when it is null or has the same name, so a different prefab under a colliding
    /// hash is kept.
    /// </summary>
    private static void RegisterWithZNetScene(ZNetScene zNetScene, GameObject prefab)
    {
        int hash = PrefabName.GetStableHashCode();
        if (prefab.GetComponent<ZNetView>() != null)
        {
            if (zNetScene.m_prefabs.All(existing => existing == null || existing.name != PrefabName))
            {
                zNetScene.m_prefabs.Add(prefab);
            }
        }
        else if (zNetScene.m_nonNetViewPrefabs.All(existing => existing == null || existing.name != PrefabName))
        {
            zNetScene.m_nonNetViewPrefabs.Add(prefab);
        }

        if (!GameAccess.NamedPrefabs(zNetScene).ContainsKey(hash))
        {
            GameAccess.NamedPrefabs(zNetScene).Add(hash, prefab);
        }
        else if (GameAccess.NamedPrefabs(zNetScene)[hash] == null || GameAccess.NamedPrefabs(zNetScene)[hash].name == PrefabName)
        {
            GameAccess.NamedPrefabs(zNetScene)[hash] = prefab;
        }
    }

    /// <summary>
    /// All earlier barrel entries and null entries are removed before the barrel is optionally
    /// re-added, so repeated calls never add it twice.
    /// </summary>
    private static void RegisterWithHammer(ObjectDB objectDb, GameObject prefab)
    {
        if (objectDb is null)
        {
            return;
        }

        GameObject? hammer = objectDb.GetItemPrefab("Hammer");
        ItemDrop? hammerItem = hammer == null ? null : hammer.GetComponent<ItemDrop>();
        PieceTable? pieceTable = hammerItem?.m_itemData.m_shared.m_buildPieces;
        if (pieceTable is null)
        {
            return;
        }

        pieceTable.m_pieces.RemoveAll(existing => existing == null || existing.name == PrefabName);

        if (!IsEnabled)
        {
            RefreshLocalBuildTable(pieceTable);
            return;
        }

        pieceTable.m_pieces.Add(prefab);
        RefreshLocalBuildTable(pieceTable);
    }

    /// <summary>
    /// Acts only when a local player exists and currently holds this table as build tool; place
    /// mode is then set again with the same table.
    /// </summary>
    private static void RefreshLocalBuildTable(PieceTable pieceTable)
    {
        if (Player.m_localPlayer is null || Player.m_localPlayer.GetBuildTool() is null)
        {
            return;
        }

        if (Player.m_localPlayer.GetBuildTool() == pieceTable)
        {
            GameAccess.SetPlaceMode(Player.m_localPlayer, pieceTable);
        }
    }

    /// <summary>
    /// Parses comma-separated "Item:amount" entries. Example: "Wood:10, Resin,Stone:x" gives Wood
    /// 10, Resin 1 (no amount) and Stone 1, because a failed parse yields 0, which Max raises to 1.
    /// Blank entries are skipped, and unknown items are logged and skipped.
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
            string[] pieces = entry.Trim().Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length == 0)
            {
                continue;
            }

            string itemName = pieces[0].Trim();
            int amount = 1;
            if (pieces.Length > 1)
            {
                _ = int.TryParse(pieces[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out amount);
                amount = Mathf.Max(1, amount);
            }

            GameObject? itemPrefab = FindItemPrefab(objectDb, itemName);
            ItemDrop? itemDrop = itemPrefab == null ? null : itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop is null)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning($"FLG_FeedBarrel build ingredient '{itemName}' was not found.");
                continue;
            }

            // Each ingredient has a fixed amount with no per-level increase and is marked
            // recoverable.
            yield return new Piece.Requirement
            {
                m_resItem = itemDrop,
                m_amount = amount,
                m_amountPerLevel = 0,
                m_recover = true
            };
        }
    }

    /// <summary>
    /// Falls back to ObjectDB's table keyed by the stable hash of the name when the name lookup
    /// fails.
    /// </summary>
    private static GameObject? FindItemPrefab(ObjectDB objectDb, string itemName)
    {
        GameObject? prefab = objectDb.GetItemPrefab(itemName);
        if (prefab is not null)
        {
            return prefab;
        }

        int hash = itemName.GetStableHashCode();
        return GameAccess.ItemHashes(objectDb).TryGetValue(hash, out GameObject? byHash) ? byHash : null;
    }

    /// <summary>
    /// Uses the same two-step lookup against ZNetScene: first by name, then by stable hash in its
    /// named prefab table.
    /// </summary>
    private static GameObject? FindScenePrefab(string prefabName)
    {
        if (ZNetScene.instance is null)
        {
            return null;
        }

        GameObject? prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab is not null)
        {
            return prefab;
        }

        int hash = prefabName.GetStableHashCode();
        return GameAccess.NamedPrefabs(ZNetScene.instance).TryGetValue(hash, out GameObject? byHash) ? byHash : null;
    }

    private static void StoreOriginalIcon(Piece piece)
    {
        _originalIcon ??= piece.m_icon;
    }

    /// <summary>
    /// Takes a copy of each array with ToArray, so later assignments to sharedMaterials cannot
    /// alter the snapshot. Only renderers accepted by GetVisualRenderers are recorded.
    /// </summary>
    private static void StoreOriginalMaterials(GameObject prefab)
    {
        if (_originalMaterials != null)
        {
            return;
        }

        _originalMaterials = GetVisualRenderers(prefab)
            .Select(renderer => new RendererMaterialSnapshot(renderer, renderer.sharedMaterials.ToArray()))
            .ToList();
    }

    private static void RestoreOriginalMaterials()
    {
        if (_originalMaterials == null)
        {
            return;
        }

        foreach (RendererMaterialSnapshot item in _originalMaterials)
        {
            if (item.Renderer is not null)
            {
                // Copies again, so the stored snapshot array is never handed to the renderer
                // itself.
                item.Renderer.sharedMaterials = item.Materials.ToArray();
            }
        }
    }

    /// <summary>
    /// Every material slot of each renderer gets the same material; renderers with no slots are
    /// left alone.
    /// </summary>
    private static void ApplyMaterialOverride(GameObject prefab, Material material)
    {
        foreach (Renderer renderer in GetVisualRenderers(prefab))
        {
            Material?[] materials = renderer.sharedMaterials;
            if (materials.Length == 0)
            {
                continue;
            }

            Material[] replacements = new Material[materials.Length];
            for (int i = 0; i < replacements.Length; i++)
            {
                replacements[i] = material;
            }

            renderer.sharedMaterials = replacements;
        }
    }

    /// <summary>
    /// Known misses return null at once. The existing cache is tried first, then a forced rebuild
    /// in case materials have loaded since, and the name is recorded as a miss only after both
    /// attempts fail.
    /// </summary>
    private static Material? ResolveMaterial(string materialName)
    {
        string normalized = NormalizeMaterialName(materialName);
        if (normalized.Length == 0 || MaterialLookupMissCache.Contains(normalized))
        {
            return null;
        }

        EnsureMaterialLookupCache(false);
        if (TryResolveCachedMaterial(materialName, normalized, out Material? cachedMaterial))
        {
            return cachedMaterial;
        }

        EnsureMaterialLookupCache(true);
        if (TryResolveCachedMaterial(materialName, normalized, out cachedMaterial))
        {
            return cachedMaterial;
        }

        MaterialLookupMissCache.Add(normalized);
        return null;
    }

    /// <summary>
    /// The exact requested name is tried before its normalized form.
    /// </summary>
    private static bool TryResolveCachedMaterial(string materialName, string normalizedName, out Material? material)
    {
        if (MaterialLookupCache.TryGetValue(materialName, out Material? exact) && exact is not null)
        {
            material = exact;
            return true;
        }

        if (MaterialLookupCache.TryGetValue(normalizedName, out Material? normalized) && normalized is not null)
        {
            material = normalized;
            return true;
        }

        material = null;
        return false;
    }

    /// <summary>
    /// Scans every loaded Material. The first material seen for a name wins, under both its raw and
    /// normalized names, and a rebuild also clears the miss set.
    /// </summary>
    private static void EnsureMaterialLookupCache(bool force)
    {
        if (_materialLookupCacheBuilt && !force)
        {
            return;
        }

        MaterialLookupCache.Clear();
        MaterialLookupMissCache.Clear();
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (material is null || string.IsNullOrWhiteSpace(material.name))
            {
                continue;
            }

            if (!MaterialLookupCache.ContainsKey(material.name))
            {
                MaterialLookupCache[material.name] = material;
            }

            string normalized = NormalizeMaterialName(material.name);
            if (normalized.Length > 0 && !MaterialLookupCache.ContainsKey(normalized))
            {
                MaterialLookupCache[normalized] = material;
            }
        }

        _materialLookupCacheBuilt = true;
    }

    /// <summary>
    /// Example: "ectoplasm_mat (Instance)" becomes "ectoplasm_mat"; null becomes empty, which
    /// ResolveMaterial treats as not found.
    /// </summary>
    private static string NormalizeMaterialName(string? name)
    {
        return (name ?? string.Empty).Replace(" (Instance)", string.Empty).Trim();
    }

    private static Sprite? RenderPieceIcon(GameObject sourcePrefab)
    {
        // With the Null graphics device, as in a headless process, nothing can render, so no icon
        // is produced.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return null;
        }

        GameObject? renderObject = null;
        Camera? camera = null;
        Light? light = null;
        RenderTexture? renderTexture = null;
        RenderTexture? previousRenderTexture = RenderTexture.active;

        try
        {
            renderObject = SpawnIconRenderClone(sourcePrefab, out List<Renderer> visibleRenderers);
            if (renderObject is null || visibleRenderers.Count == 0)
            {
                return null;
            }

            // The combined bounds of the visible renderers are used to shift the clone so that its
            // center sits at the origin, where the camera looks.
            Bounds totalBounds = visibleRenderers[0].bounds;
            foreach (Renderer renderer in visibleRenderers.Skip(1))
            {
                totalBounds.Encapsulate(renderer.bounds);
            }

            Vector3 size = totalBounds.size;
            renderObject.transform.position -= totalBounds.center;

            camera = new GameObject("FeedLikeGrandma Feed Barrel Icon Camera", typeof(Camera)).GetComponent<Camera>();
            camera.backgroundColor = Color.clear;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // A very narrow field of view combined with a far camera gives an almost orthographic
            // view.
            camera.fieldOfView = 0.5f;
            camera.farClipPlane = 10000000f;
            camera.cullingMask = 1 << IconLayer;
            // Rotated 180 degrees about Y, the camera placed on +Z looks back along -Z toward the
            // origin.
            camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            light = new GameObject("FeedLikeGrandma Feed Barrel Icon Light", typeof(Light)).GetComponent<Light>();
            light.transform.position = Vector3.zero;
            light.transform.rotation = Quaternion.Euler(5f, 180f, 5f);
            light.type = LightType.Directional;
            light.cullingMask = 1 << IconLayer;
            light.intensity = 1.3f;

            // Distance is (max(width, height) + 0.1) / tan(0.5°). Example: a 1.2 by 1.5 object
            // gives 1.6 / 0.00873, about 183 units. Non-finite or non-positive results fall back
            // to the largest dimension plus 1.
            float distance = (Mathf.Max(size.x, size.y) + 0.1f) / Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad);
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance <= 0f)
            {
                distance = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) + 1f;
            }

            camera.transform.position = new Vector3(0f, 0f, distance);

            // Temporary texture with a 24-bit depth buffer, released in the finally block.
            renderTexture = RenderTexture.GetTemporary(IconSize, IconSize, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = renderTexture;
            // Made active so that ReadPixels below reads from it; the previously active texture is
            // restored in the finally block.
            RenderTexture.active = renderTexture;
            GL.Clear(clearDepth: true, clearColor: true, Color.clear);
            camera.Render();

            Texture2D texture = new(IconSize, IconSize, TextureFormat.RGBA32, false)
            {
                name = "FLG_FeedBarrel_Icon"
            };
            Rect iconRect = new(0f, 0f, IconSize, IconSize);
            texture.ReadPixels(iconRect, 0, 0);
            texture.Apply();

            // Pivot at the center, 100 pixels per unit; the texture and sprite are returned and
            // not destroyed.
            Sprite icon = Sprite.Create(texture, iconRect, new Vector2(0.5f, 0.5f), 100f);
            icon.name = texture.name;
            return icon;
        }
        catch (Exception ex)
        {
            FeedLikeGrandmaPlugin.Log.LogWarning($"FLG_FeedBarrel icon render failed: {ex.Message}");
            return null;
        }
        finally
        {
            // Runs on every path, including early returns and caught exceptions, so the camera,
            // light, texture and clone never outlive the call.
            RenderTexture.active = previousRenderTexture;
            if (camera is not null)
            {
                camera.targetTexture = null;
                DestroyTemporaryObject(camera.gameObject);
            }

            if (light is not null)
            {
                DestroyTemporaryObject(light.gameObject);
            }

            if (renderTexture != null)
            {
                RenderTexture.ReleaseTemporary(renderTexture);
            }

            if (renderObject is not null)
            {
                DestroyTemporaryObject(renderObject);
            }
        }
    }

    /// <summary>
    /// The clone is created under an inactive wrapper so that it starts inactive while its
    /// components are stripped. It is then detached, and the wrapper is destroyed.
    /// </summary>
    private static GameObject? SpawnIconRenderClone(GameObject sourcePrefab, out List<Renderer> renderers)
    {
        renderers = new List<Renderer>();
        GameObject? wrapper = null;

        try
        {
            wrapper = new GameObject("FLG_FeedBarrel_IconRoot");
            wrapper.SetActive(false);

            GameObject renderObject = Object.Instantiate(sourcePrefab, wrapper.transform, false);
            renderObject.name = "FLG_FeedBarrel_IconRender";
            StripIconRenderClone(renderObject);
            renderObject.transform.SetParent(null, false);
            Object.DestroyImmediate(wrapper);
            wrapper = null;

            renderObject.transform.position = Vector3.zero;
            renderObject.transform.rotation = Quaternion.Euler(23f, 51f, 25.8f);
            SetLayerRecursive(renderObject, IconLayer);
            renderObject.SetActive(true);

            // Only active visual renderers count. Every other renderer is disabled so that it does
            // not appear in the icon.
            renderers = GetVisualRenderers(renderObject).Where(renderer => renderer.gameObject.activeInHierarchy).ToList();
            if (renderers.Count == 0)
            {
                DestroyTemporaryObject(renderObject);
                return null;
            }

            HashSet<Renderer> visibleRenderers = new(renderers);
            foreach (Renderer renderer in renderObject.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is not null && !visibleRenderers.Contains(renderer))
                {
                    renderer.enabled = false;
                }
            }

            return renderObject;
        }
        catch
        {
            // On failure the wrapper is destroyed, taking the clone with it while still parented,
            // and the exception is rethrown to RenderPieceIcon's catch.
            if (wrapper is not null)
            {
                Object.DestroyImmediate(wrapper);
            }

            throw;
        }
    }

    /// <summary>
    /// Keeps only Transform, MeshFilter, MeshRenderer and SkinnedMeshRenderer on every object.
    /// Components that cannot be destroyed are logged at debug level and left in place.
    /// </summary>
    private static void StripIconRenderClone(GameObject renderObject)
    {
        foreach (Transform transform in renderObject.GetComponentsInChildren<Transform>(true))
        {
            Component[] components = transform.GetComponents<Component>();
            for (int i = components.Length - 1; i >= 0; i--)
            {
                Component component = components[i];
                if (component == null || component is Transform || component is MeshFilter || component is MeshRenderer || component is SkinnedMeshRenderer)
                {
                    continue;
                }

                try
                {
                    Object.DestroyImmediate(component);
                }
                catch (Exception ex)
                {
                    FeedLikeGrandmaPlugin.Log.LogDebug($"Could not strip icon render component '{component.GetType().Name}' from '{renderObject.name}': {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Includes inactive children but only enabled renderers, and excludes particle renderers
    /// matched by type name.
    /// </summary>
    private static List<Renderer> GetVisualRenderers(GameObject prefab)
    {
        return prefab.GetComponentsInChildren<Renderer>(true)
            .Where(renderer => renderer != null && renderer.enabled && !renderer.GetType().Name.Equals("ParticleSystemRenderer", StringComparison.Ordinal))
            .ToList();
    }

    private static void SetLayerRecursive(GameObject gameObject, int layer)
    {
        gameObject.layer = layer;
        foreach (Transform child in gameObject.transform)
        {
            SetLayerRecursive(child.gameObject, layer);
        }
    }

    /// <summary>
    /// Deactivates the object before destroying it immediately, and falls back to a deferred
    /// Destroy when immediate destruction throws.
    /// </summary>
    private static void DestroyTemporaryObject(GameObject gameObject)
    {
        if (gameObject is null)
        {
            return;
        }

        try
        {
            gameObject.SetActive(false);
            Object.DestroyImmediate(gameObject);
        }
        catch (Exception ex)
        {
            FeedLikeGrandmaPlugin.Log.LogDebug($"Could not immediately destroy icon render object '{gameObject.name}': {ex.Message}");
            Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Created lazily, inactive and marked DontDestroyOnLoad, so prefabs parented under it stay
    /// inactive and survive scene changes.
    /// </summary>
    private static GameObject EnsurePrefabContainer()
    {
        if (_prefabContainer is not null)
        {
            return _prefabContainer;
        }

        _prefabContainer = new GameObject("FeedLikeGrandma Feed Barrel Prefabs");
        _prefabContainer.SetActive(false);
        Object.DontDestroyOnLoad(_prefabContainer);
        return _prefabContainer;
    }
}
