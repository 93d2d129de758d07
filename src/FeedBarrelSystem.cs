/*
 * Builds, configures and registers a buildable feed barrel, and shows a preview of its contents on
 * clients. The prefab is resolved once: it is reused from the network scene if one is already
 * there, or else copied out of an embedded asset bundle under a hidden holder object. Each
 * registration pass then re-applies the plugin settings to that single prefab: name, icon,
 * material, recipe and inventory grid. It then adds the prefab to the scene's prefab lists and to
 * the hammer's build table. On clients, a component on each barrel shows up to twelve items from
 * its inventory as unshadowed mesh copies sitting on the lid, when the local player is within 20
 * units and passes the privacy and ward checks. Those copies come from per-item templates in one
 * shared cache, and clearing the cache bumps a generation counter so every barrel rebuilds on its
 * next refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static class FeedBarrelSystem
    {
        internal const string PrefabName = "FLG_FeedBarrel";
        /// <summary>
        /// Local height in the barrel's own space at which SetSlot stands every preview model.
        /// </summary>
        internal const float BedHeight = 0.768f;

        /// <summary>
        /// The defaults apply only when a config entry is null. The Min/Max pairs clamp whatever
        /// the config gives, so a configured 12 columns and 1 row become 8 by 2.
        /// </summary>
        private const int DefaultColumns = 6;
        private const int DefaultRows = 2;
        private const int MinColumns = 6;
        private const int MaxColumns = 8;
        private const int MinRows = 2;
        private const int MaxRows = 100;

        /// <summary>
        /// Cached after the first successful resolve, so later passes reconfigure this same object
        /// instead of loading the bundle again.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// Inactive parent for the bundle copy, so the prototype stays inactive and out of the
        /// world.
        /// </summary>
        private static GameObject _prefabContainer;
        /// <summary>
        /// _spirit comes from the bundled prefab's renderer and _wood from a separate bundle asset.
        /// Both stay null on headless builds.
        /// </summary>
        private static Material _wood;
        private static Material _spirit;
        private static Sprite _plainIcon;
        private static Sprite _spiritIcon;

        /// <summary>
        /// Dropping the cached templates makes every live display rebuild its models from the
        /// current item prefabs.
        /// </summary>
        internal static void OnGameDataChanged()
        {
            FeedBarrelDisplay.ClearTemplates();
        }

        /// <summary>
        /// A blank recipe turns the piece off entirely: ConfigurePrefab disables it and
        /// RegisterWithHammer leaves it out of the build table.
        /// </summary>
        internal static bool IsEnabled =>
            !string.IsNullOrWhiteSpace(FeedLikeGrandmaPlugin.FeedBarrelRecipe.Value);

        /// <summary>
        /// Differs from RegisterPersistentPrefab only in that a missing ingredient is skipped with
        /// a warning instead of voiding the whole recipe.
        /// </summary>
        internal static void RegisterPrefabsAndPieces(ObjectDB objectDb = null)
        {
            RegisterPersistentPrefabCore(objectDb ?? ObjectDB.instance, initializing: false);
        }

        internal static void RegisterPersistentPrefab(ObjectDB objectDb = null)
        {
            RegisterPersistentPrefabCore(objectDb ?? ObjectDB.instance, initializing: true);
        }

        /// <summary>
        /// The steps run in this order: resolve, configure, register with the scene, call the
        /// auto-feed refresh, then add to the hammer. The build table therefore always receives the
        /// freshly configured prefab.
        /// </summary>
        private static void RegisterPersistentPrefabCore(ObjectDB objectDb, bool initializing)
        {
            GameObject feedBarrelPrefab = EnsurePrefab();
            // Null means there was no scene yet or the load failed, and nothing is registered on
            // that pass.
            if (feedBarrelPrefab is null) return;
            ConfigurePrefab(feedBarrelPrefab, objectDb, initializing);

            // Reaching this point without a scene is possible only when _prefab was cached on an
            // earlier pass.
            if (ZNetScene.instance is not null)
            {
                RegisterWithZNetScene(
                    ZNetScene.instance,
                    feedBarrelPrefab);
            }

            FeedAutoFeedSystem.RefreshRegisteredContainerSizes();
            RegisterWithHammer(objectDb, feedBarrelPrefab);
        }

        internal static bool IsFeedBarrel(Container container)
        {
            return container && IsFeedBarrel(container.gameObject);
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison on the name from Utils.GetPrefabName. A null or
        /// destroyed object yields false through Unity's bool conversion.
        /// </summary>
        internal static bool IsFeedBarrel(GameObject gameObject)
        {
            return gameObject &&
                   string.Equals(
                        Utils.GetPrefabName(gameObject),
                        PrefabName,
                        StringComparison.Ordinal);
        }

        /// <summary>
        /// The prefab is looked for first in the cache, then in the scene, and only then built from
        /// the embedded bundle.
        /// </summary>
        private static GameObject EnsurePrefab()
        {
            if (_prefab) return _prefab;
            if (!ZNetScene.instance) return null;

            GameObject scenePrefab = FindScenePrefab(PrefabName);
            if (scenePrefab) return _prefab = scenePrefab;

            // With no graphics device or on a dedicated server, the server variant of the asset is
            // loaded, and materials, the chest background and the display component are skipped.
            bool headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                            ZNet.instance && ZNet.instance.IsDedicated();
            AssetBundle bundle = null;
            GameObject prototype = null;
            try
            {
                using Stream source = typeof(FeedBarrelSystem).Assembly
                          .GetManifestResourceStream(
                              "FeedLikeGrandma.ElderBarrel")
                     ?? throw new InvalidDataException(
                         "Missing Feed Barrel bundle.");
                using MemoryStream bundleBuffer = new MemoryStream();
                // LoadFromMemory takes a byte array, so the resource stream is buffered in full
                // first.
                source.CopyTo(bundleBuffer);
                bundle = AssetBundle.LoadFromMemory(
                    bundleBuffer.ToArray());
                if (!bundle) throw new InvalidDataException(
                    "Invalid Feed Barrel bundle.");
                GameObject asset = bundle.LoadAsset<GameObject>(
                    headless
                        ? "flg_feedbarrel_server"
                        : "flg_feedbarrel");
                // If any required component or the WearNTear visual with its box collider is
                // missing, this throws, and the catch returns null.
                if (!asset || asset.name != PrefabName
                    || !asset.GetComponent<ZNetView>()
                    || !asset.GetComponent<Piece>()
                    || !asset.GetComponent<Container>()
                    || !asset.TryGetComponent(out WearNTear wear)
                    || !wear.m_new
                    || !wear.m_new.GetComponent<BoxCollider>())
                    throw new InvalidDataException(
                        "Incomplete Feed Barrel prefab.");

                // Parenting the copy under the inactive holder keeps it from acting as a live
                // piece. Unload(false) in the finally block frees the bundle while leaving loaded
                // assets such as this copy, the icon and the materials usable.
                prototype = UnityEngine.Object.Instantiate(
                    asset,
                    EnsurePrefabContainer().transform);
                // Instantiate appends a clone suffix, and IsFeedBarrel and the scene registration
                // compare against the exact name, so the name is reset here.
                prototype.name = PrefabName;
                Piece piece = prototype.GetComponent<Piece>();
                Container container = prototype.GetComponent<Container>();
                wear = prototype.GetComponent<WearNTear>();

                // Effects are borrowed from the game's own scene prefabs by name. Any name that
                // isn't found is simply dropped.
                piece.m_placeEffect = Effects(
                    "vfx_Place_chest",
                    "sfx_build_hammer_wood");
                container.m_openEffects =
                    Effects("sfx_chest_open");
                container.m_closeEffects =
                    Effects("sfx_chest_close");
                wear.m_hitEffect =
                    Effects("vfx_SawDust");
                wear.m_destroyedEffect = Effects("vfx_SawDust",
                    "sfx_wood_destroyed");
                // The bundled prefab's own icon becomes the ectoplasm icon, and the plain icon is
                // a separate sprite.
                _spiritIcon = piece.m_icon;
                _plainIcon = bundle.LoadAsset<Sprite>(
                    "plainIcon");
                if (!headless)
                {
                    _spirit = wear.m_new
                        .GetComponent<MeshRenderer>()
                        .sharedMaterial;
                    _wood = bundle.LoadAsset<Material>(
                        "wood");
                    // This searches every loaded sprite for the chest background and leaves m_bkg
                    // null if none matches.
                    container.m_bkg = UnityEngine.Resources
                        .FindObjectsOfTypeAll<Sprite>()
                        .FirstOrDefault(s =>
                            s &&
                            s.name ==
                            "chest_blue_bkg");
                    prototype.AddComponent<
                        FeedBarrelDisplay>();
                }

                return _prefab = prototype;
            }
            catch (Exception ex)
            {
                // Destroys a partly configured copy so that a failed load leaves nothing behind.
                // The next call will try again because _prefab stays unset.
                if (prototype) UnityEngine.Object.Destroy(prototype);
                FeedLikeGrandmaPlugin.Log.LogError(
                    $"Failed to load " +
                    $"{PrefabName}: {ex}");
                return null;
            }
            finally
            {
                if (bundle) bundle.Unload(false);
            }
        }

        /// <summary>
        /// Returns an empty effect array when none of the names resolve.
        /// </summary>
        private static EffectList Effects(params string[] names)
        {
            return new EffectList
            {
                m_effectPrefabs = names
                    .Select(FindScenePrefab)
                    .Where(fx => fx)
                    .Select(fx => new EffectList.EffectData
                    {
                        m_prefab = fx,
                        m_childTransform = ""
                    })
                    .ToArray()
            };
        }

        /// <summary>
        /// Runs on every registration pass, so changed settings are applied to the same prefab each
        /// time.
        /// </summary>
        private static void ConfigurePrefab(
            GameObject prefab,
            ObjectDB objectDb,
            bool initializing)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece is not null)
            {
                piece.m_name = "$flg_feed_barrel";
                piece.m_description = "$flg_feed_barrel_description";
                Sprite icon = UseEctoplasm
                    ? _spiritIcon
                    : _plainIcon;
                if (icon) piece.m_icon = icon;
                // An existing crafting station is kept. If no workbench is in the scene it stays
                // null, and the piece is then disabled below.
                if (!piece.m_craftingStation)
                {
                    piece.m_craftingStation = FindScenePrefab(
                            "piece_workbench")
                        ?.GetComponent<CraftingStation>();
                }

                // With no ObjectDB the requirements are null, which disables the piece and gives
                // it no resources.
                Piece.Requirement[] requirements =
                    objectDb is null
                        ? null
                        : BuildRequirements(
                            objectDb,
                            FeedLikeGrandmaPlugin.FeedBarrelRecipe.Value,
                            initializing);
                // A blank recipe gives a non-null empty array, but IsEnabled is false, so the
                // piece is still off.
                piece.m_enabled = IsEnabled &&
                                   piece.m_craftingStation &&
                                   requirements != null;
                piece.m_resources = requirements ??
                                    Array.Empty<Piece.Requirement>();
            }

            Container container = prefab.GetComponent<Container>();
            if (container is not null)
            {
                container.m_name = "$flg_feed_barrel";
                ApplyConfiguredContainerSize(container);
            }

        }

        /// <summary>
        /// Works on the prefab or on a placed barrel, and ignores any other container. It sets both
        /// the Container's size and the size of an already created Inventory, because that
        /// inventory keeps its own width and height.
        /// </summary>
        internal static void ApplyConfiguredContainerSize(Container container)
        {
            if (container is null || !IsFeedBarrel(container)) return;
            // On headless builds both materials are null, so the material swap is skipped and only
            // the grid is applied.
            Material desired = UseEctoplasm ? _spirit : _wood;
            if (desired &&
                container.TryGetComponent(
                    out WearNTear wear) &&
                wear.m_new &&
                wear.m_new.TryGetComponent(
                    out MeshRenderer renderer) &&
                renderer.sharedMaterial != desired)
            {
                renderer.sharedMaterial = desired;
            }
            GetConfiguredContainerSize(out int columns, out int rows);
            container.m_width = columns;
            container.m_height = rows;
            Inventory inventory = container.GetInventory();
            if (inventory is null) return;
            // The live inventory never shrinks below its occupied cells.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                columns = Mathf.Max(columns, item.m_gridPos.x + 1);
                rows = Mathf.Max(rows, item.m_gridPos.y + 1);
            }
            GameAccess.InventoryWidth(inventory) = columns;
            GameAccess.InventoryHeight(inventory) = rows;
        }

        private static bool UseEctoplasm =>
            FeedLikeGrandmaPlugin.FeedBarrelMaterialStyle.Value ==
            FeedLikeGrandmaPlugin.FeedBarrelMaterial.Ectoplasm;

        /// <summary>
        /// Example: a configured 7 columns and 150 rows give 7 by 100. A null entry falls back to 6
        /// or 2 before clamping.
        /// </summary>
        private static void GetConfiguredContainerSize(
            out int columns,
            out int rows)
        {
            columns = FeedLikeGrandmaPlugin.FeedBarrelContainerColumns is not null
                ? FeedLikeGrandmaPlugin.FeedBarrelContainerColumns.Value
                : DefaultColumns;
            rows = FeedLikeGrandmaPlugin.FeedBarrelContainerRows is not null
                ? FeedLikeGrandmaPlugin.FeedBarrelContainerRows.Value
                : DefaultRows;
            columns = Mathf.Clamp(columns, MinColumns, MaxColumns);
            rows = Mathf.Clamp(rows, MinRows, MaxRows);
        }

        /// <summary>
        /// A name match blocks duplicates in either prefab list. In the hash map, the entry is
        /// added when absent or overwritten only when it is null or has the same name. A different
        /// prefab that shares the hash is left untouched.
        /// </summary>
        private static void RegisterWithZNetScene(
            ZNetScene zNetScene,
            GameObject prefab)
        {
            int stableHash = StringExtensionMethods.GetStableHashCode(PrefabName);

            if (prefab.GetComponent<ZNetView>() != null)
            {
                if (zNetScene.m_prefabs.All(existing =>
                    existing == null || existing.name != PrefabName))
                {
                    zNetScene.m_prefabs.Add(prefab);
                }
            }
            else if (zNetScene.m_nonNetViewPrefabs.All(existing =>
                         existing == null || existing.name != PrefabName))
            {
                zNetScene.m_nonNetViewPrefabs.Add(prefab);
            }

            if (!GameAccess.NamedPrefabs(zNetScene).ContainsKey(stableHash))
            {
                GameAccess.NamedPrefabs(zNetScene).Add(stableHash, prefab);
            }
            else if (GameAccess.NamedPrefabs(zNetScene)[stableHash] == null ||
                     GameAccess.NamedPrefabs(zNetScene)[stableHash].name == PrefabName)
            {
                GameAccess.NamedPrefabs(zNetScene)[stableHash] = prefab;
            }
        }

        /// <summary>
        /// Removing null and same-named entries first keeps repeated passes from duplicating the
        /// piece, and it removes the piece when the recipe is blanked.
        /// </summary>
        private static void RegisterWithHammer(
            ObjectDB objectDb,
            GameObject prefab)
        {
            if (objectDb is null) return;
            GameObject hammer = objectDb.GetItemPrefab("Hammer");
            ItemDrop hammerDrop = hammer
                ? hammer.GetComponent<ItemDrop>()
                : null;
            PieceTable pieceTable =
                hammerDrop?.m_itemData.m_shared.m_buildPieces;
            // A missing hammer, ItemDrop or piece table ends registration quietly.
            if (pieceTable is null) return;

            pieceTable.m_pieces.RemoveAll(existing =>
                existing == null || existing.name == PrefabName);
            if (!IsEnabled)
            {
                RefreshLocalBuildTable(pieceTable);
                return;
            }

            pieceTable.m_pieces.Add(prefab);
            RefreshLocalBuildTable(pieceTable);
        }

        /// <summary>
        /// Acts only when the local player's current build tool is this very table, and then
        /// re-applies place mode with it.
        /// </summary>
        private static void RefreshLocalBuildTable(PieceTable pieceTable)
        {
            if (Player.m_localPlayer is not null &&
                Player.m_localPlayer.GetBuildTool() is not null &&
                Player.m_localPlayer.GetBuildTool() == pieceTable)
            {
                GameAccess.SetPlaceMode(
                    Player.m_localPlayer,
                    pieceTable);
            }
        }

        /// <summary>
        /// Parses comma-separated "Item:amount" pairs. For example, "Wood:10, Resin" gives Wood 10
        /// and Resin 1. A blank text gives an empty array, and null means at least one ingredient
        /// was missing during initialization.
        /// </summary>
        private static Piece.Requirement[] BuildRequirements(
            ObjectDB objectDb,
            string recipeText,
            bool initializing)
        {
            if (string.IsNullOrWhiteSpace(recipeText))
                return Array.Empty<Piece.Requirement>();

            List<Piece.Requirement> requirements =
                new List<Piece.Requirement>();
            string[] pairs = recipeText.Split(
                new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                string[] parts = pair.Trim().Split(
                    new[] { ':' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                string itemName = parts[0].Trim();
                int amount = 1;
                if (parts.Length > 1)
                {
                    // A failed parse sets amount to 0, so "Wood:abc" and "Wood:-3" both become 1
                    // after the Max.
                    int.TryParse(
                        parts[1].Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out amount);
                    amount = Mathf.Max(1, amount);
                }

                GameObject itemPrefab = FindItemPrefab(
                    objectDb,
                    itemName);
                ItemDrop itemDrop = itemPrefab
                    ? itemPrefab.GetComponent<ItemDrop>()
                    : null;
                if (itemDrop is null)
                {
                    // During startup, leave the whole piece unbuildable
                    // instead of registering a partial recipe.
                    if (initializing) return null;
                    FeedLikeGrandmaPlugin.Log.LogWarning(
                        $"{PrefabName} build ingredient '{itemName}' was not found.");
                    continue;
                }
                // Each ingredient costs the same at every level and is returned when the piece is
                // removed.
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = itemDrop,
                    m_amount = amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                });
            }

            return requirements.ToArray();
        }

        /// <summary>
        /// Looks the item up by name first, then through the ObjectDB's hash table keyed by the
        /// name's stable hash.
        /// </summary>
        private static GameObject FindItemPrefab(
            ObjectDB objectDb,
            string itemName)
        {
            GameObject direct = objectDb.GetItemPrefab(itemName);
            if (direct is not null) return direct;
            int stableHash =
                StringExtensionMethods.GetStableHashCode(itemName);
            return GameAccess.ItemHashes(objectDb)
                       .TryGetValue(stableHash, out GameObject hashed)
                ? hashed
                : null;
        }

        /// <summary>
        /// Returns null without a scene. Otherwise it looks the prefab up by name, then through the
        /// scene's named-prefab hash map.
        /// </summary>
        private static GameObject FindScenePrefab(string prefabName)
        {
            if (ZNetScene.instance is null) return null;
            GameObject direct = ZNetScene.instance.GetPrefab(prefabName);
            if (direct is not null) return direct;
            int stableHash =
                StringExtensionMethods.GetStableHashCode(prefabName);
            return GameAccess.NamedPrefabs(ZNetScene.instance)
                       .TryGetValue(stableHash, out GameObject hashed)
                ? hashed
                : null;
        }

        /// <summary>
        /// Created once, inactive, and kept across scene loads, so the prototype lives for the
        /// whole session.
        /// </summary>
        private static GameObject EnsurePrefabContainer()
        {
            if (_prefabContainer is not null) return _prefabContainer;
            _prefabContainer = new GameObject(
                "FeedLikeGrandma Feed Barrel Prefabs");
            _prefabContainer.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_prefabContainer);
            return _prefabContainer;
        }
    }

    // Client-only item preview: up to twelve items laid out in a grid on
    // top of the barrel, as local copies refreshed at most every 0.5s.
    internal sealed class FeedBarrelDisplay : MonoBehaviour
    {
        /// <summary>
        /// Four columns by three rows fill the twelve slots.
        /// </summary>
        private const int Columns = 4;
        private const int Slots = 12;
        /// <summary>
        /// Keyed by the item prefab and shared by every barrel. A null value records a failed
        /// build, so that item is not retried until ClearTemplates runs.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> Templates =
            new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Each display compares this with _seenGeneration to notice that the templates were
        /// replaced.
        /// </summary>
        private static int _generation;

        private Container _container;
        private Inventory _inventory;
        /// <summary>
        /// _sources holds the template currently shown in each slot and is used to skip unchanged
        /// slots. _models holds the live instance.
        /// </summary>
        private readonly GameObject[] _sources = new GameObject[Slots];
        private readonly GameObject[] _models = new GameObject[Slots];
        /// <summary>
        /// A reused sort buffer, cleared after each rebuild so it holds no item references between
        /// refreshes.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _sorted =
            new List<ItemDrop.ItemData>(Slots);
        private GameObject _display;
        private int _seenGeneration;
        private bool _dirty;

        /// <summary>
        /// Existing models survive this call. Because new templates are different objects, SetSlot
        /// then sees a mismatch in every slot and rebuilds the slot on the next refresh.
        /// </summary>
        internal static void ClearTemplates()
        {
            foreach (GameObject template in Templates.Values)
            {
                if (template) UnityEngine.Object.Destroy(template);
            }
            Templates.Clear();
            _generation++;
        }

        /// <summary>
        /// Disables itself when there is no container, no valid network view or no inventory, or
        /// when running as a dedicated server. In that case the display never subscribes.
        /// </summary>
        private void Start()
        {
            _container = GetComponent<Container>();
            if (!_container ||
                !GameAccess.NetworkView(_container) ||
                !GameAccess.NetworkView(_container).IsValid() ||
                _container.GetInventory() is null ||
                (ZNet.instance && ZNet.instance.IsDedicated()))
            {
                enabled = false;
                return;
            }
            _inventory = _container.GetInventory();
            Subscribe();
        }

        /// <summary>
        /// On first activation this runs before Start while _inventory is still null, so only Start
        /// subscribes. Later re-enables subscribe again, matching the unsubscribe in OnDisable.
        /// </summary>
        private void OnEnable()
        {
            if (_inventory is not null) Subscribe();
        }

        private void Subscribe()
        {
            _inventory.m_onChanged += MarkDirty;
            _dirty = true;
            // The first refresh comes after 0.04 s, then one every 0.5 s. Marking the display
            // dirty forces a full rebuild after each subscription.
            InvokeRepeating(nameof(Refresh), 0.04f, 0.5f);
        }

        private void OnDisable()
        {
            CancelInvoke(nameof(Refresh));
            if (_inventory is not null) _inventory.m_onChanged -= MarkDirty;
            // Only hides the display. The models are kept for the next time it is enabled.
            if (_display) _display.SetActive(false);
        }

        private void MarkDirty() => _dirty = true;

        /// <summary>
        /// Range is compared squared, so 20 units means 400. The contents are shown for a public
        /// barrel, or for a private one only to its creator, and a guard-stone-checked barrel also
        /// needs ward access. Any other privacy setting hides the preview.
        /// </summary>
        private bool CanShow()
        {
            Player local = Player.m_localPlayer;
            return local &&
                   (local.transform.position - transform.position)
                   .sqrMagnitude < 20f * 20f &&
                   GameAccess.NetworkView(_container) &&
                   GameAccess.NetworkView(_container).IsValid() &&
                   (_container.m_privacy == Container.PrivacySetting.Public ||
                    _container.m_privacy ==
                        Container.PrivacySetting.Private &&
                    GameAccess.ContainerPiece(_container) &&
                    GameAccess.ContainerPiece(_container)
                        .GetCreator() == local.GetPlayerID()) &&
                   (!_container.m_checkGuardStone ||
                    PrivateArea.CheckAccess(
                        transform.position,
                        0f,
                        false,
                        false));
        }

        private void Refresh()
        {
            if (_inventory is null || !_container) return;
            // An empty inventory clears the slots once per change, and only if a display already
            // exists.
            if (_inventory.NrOfItems() == 0)
            {
                if (_dirty && _display)
                {
                    _display.SetActive(false);
                    for (int i = 0; i < Slots; i++)
                        SetSlot(i, null);
                    _dirty = false;
                }
                return;
            }
            // Hiding here keeps the models and the dirty flag, so the preview reappears at once
            // when the player is back in range.
            if (!CanShow())
            {
                if (_display && _display.activeSelf)
                    _display.SetActive(false);
                return;
            }
            if (!_display)
            {
                _display = new GameObject("FeedDisplay");
                _display.transform.SetParent(transform, false);
                _dirty = true;
            }
            // Rebuilds only when the inventory changed or the templates were cleared since this
            // display last built.
            if (_dirty || _generation != _seenGeneration)
            {
                _sorted.Clear();
                _sorted.AddRange(_inventory.GetAllItems());
                // Sorts by row first and then by column, so an item at (3,0) comes before one at
                // (0,1).
                _sorted.Sort((a, b) => a.m_gridPos.y == b.m_gridPos.y
                    ? a.m_gridPos.x.CompareTo(b.m_gridPos.x)
                    : a.m_gridPos.y.CompareTo(b.m_gridPos.y));
                int slot = 0;
                foreach (ItemDrop.ItemData item in _sorted)
                {
                    // Items with empty stacks or no shared data, and items with no resolvable
                    // prefab, are skipped without using up a slot.
                    if (item.m_stack <= 0 || item.m_shared is null)
                        continue;
                    GameObject source = item.m_dropPrefab;
                    if (!source && ObjectDB.instance)
                    {
                        ObjectDB.instance.TryGetItemPrefab(
                            item.m_shared,
                            out source);
                    }
                    if (!source) continue;
                    // A failed template still takes its slot, which is left empty, so the
                    // remaining items keep their order.
                    SetSlot(slot++, GetTemplate(source));
                    if (slot == Slots) break;
                }
                _sorted.Clear();
                while (slot < Slots) SetSlot(slot++, null);
                _seenGeneration = _generation;
                _dirty = false;
            }
            if (!_display.activeSelf) _display.SetActive(true);
        }

        /// <summary>
        /// Slot positions follow the index. Index 0 sits at x = -0.5595, z = -0.3, index 5 (column
        /// 1, row 1) at x = -0.1865, z = 0, and index 11 at x = 0.5595, z = 0.3.
        /// </summary>
        private void SetSlot(int index, GameObject template)
        {
            if (ReferenceEquals(_sources[index], template)) return;
            if (_models[index])
            {
                // Destroy takes effect only at the end of the frame, so the model is hidden
                // immediately first.
                _models[index].SetActive(false);
                UnityEngine.Object.Destroy(_models[index]);
                _models[index] = null;
            }
            _sources[index] = template;
            if (!template) return;
            GameObject model = UnityEngine.Object.Instantiate(
                    template,
                    _display.transform,
                    false);
            model.transform.localPosition = new Vector3(
                (index % Columns - 1.5f) * 0.373f,
                FeedBarrelSystem.BedHeight,
                (index / Columns - 1f) * 0.3f);
            model.SetActive(true);
            _models[index] = model;
        }

        /// <summary>
        /// Builds a reusable, inactive model of an item scaled to fit a slot, or caches null when
        /// no usable mesh is found.
        /// </summary>
        private static GameObject GetTemplate(GameObject source)
        {
            if (Templates.TryGetValue(source, out GameObject cached))
                return cached;

            // The template stays inactive, so only the copies made in SetSlot, which are activated
            // there, are rendered.
            GameObject template = new GameObject(source.name);
            template.SetActive(false);
            try
            {
                // If the item has an item-stand attach prefab, that attach visual and its
                // transform are copied instead of the whole item prefab.
                GameObject attach = ItemStand.GetAttachPrefab(source);
                GameObject visual = attach
                    ? ItemStand.GetAttachGameObject(attach)
                    : source;
                Transform sourceVisual = attach
                    ? attach.transform
                    : source.transform;
                Transform model = new GameObject("Model").transform;
                model.SetParent(template.transform, false);
                model.localRotation = sourceVisual.localRotation;
                model.localScale = sourceVisual.localScale;
                // Of the stand offsets that support horizontal placement, the one with the lowest
                // y position wins. Its rotation and scale are applied on top of the visual's own
                // rotation and scale.
                List<ItemStand.OrientationSettings> standOffsets =
                    source.GetComponent<ItemDrop>()?
                        .m_itemData?.m_shared?.m_itemStandOffsets;
                if (standOffsets is not null)
                {
                    ItemStand.OrientationSettings horizontal = null;
                    foreach (ItemStand.OrientationSettings settings in
                        standOffsets)
                    {
                        if (settings.m_orientations.HasFlag(
                                ItemStand.SupportedOrientations.Horizontal) &&
                            (horizontal is null ||
                             settings.m_position.y <
                             horizontal.m_position.y))
                        {
                            horizontal = settings;
                        }
                    }
                    if (horizontal is not null)
                    {
                        model.localRotation *= Quaternion.Euler(
                            horizontal.m_rotation);
                        model.localScale = Vector3.Scale(
                            model.localScale,
                            horizontal.m_scale);
                    }
                }
                // CopyGeometry reports how many meshes it copied and their combined bounds in the
                // template's space. The template is still at the origin with identity rotation at
                // this point.
                int parts = 0;
                Bounds bounds = default;
                CopyGeometry(
                    visual.transform,
                    model,
                    ref parts,
                    ref bounds);
                Vector3 size = bounds.size;
                // A long item is turned 17° and its footprint is recomputed. For example, a size
                // of (1, 0.2, 0.4) becomes roughly 1.073 wide and 0.675 deep.
                if (size.x > 1.8f * size.z)
                {
                    template.transform.localRotation =
                        Quaternion.Euler(0f, -17f, 0f);
                    float yaw = 17f * Mathf.Deg2Rad;
                    size = new Vector3(
                        Mathf.Cos(yaw) * size.x + Mathf.Sin(yaw) * size.z,
                        size.y,
                        Mathf.Sin(yaw) * size.x +
                        Mathf.Cos(yaw) * size.z);
                }
                // The largest overshoot against a 0.316 × 0.211 × 0.251 box decides the scale.
                // Continuing the example: 1.073 / 0.316 ≈ 3.40 beats 2.69 and 0.95, so the
                // template is scaled to about 0.294.
                float scale = Mathf.Max(
                    size.x / 0.316f,
                    size.z / 0.251f,
                    size.y / 0.211f);
                // Without geometry, or with a zero or infinite scale, the code falls through to
                // the failure path.
                if (parts > 0 &&
                    scale is > 0.0001f and < Mathf.Infinity)
                {
                    // Moves the bottom centre of the bounds to the template's origin, so the item
                    // rests on BedHeight centred in its slot.
                    model.localPosition = -new Vector3(
                        bounds.center.x,
                        bounds.min.y,
                        bounds.center.z);
                    template.transform.localScale =
                        Vector3.one / scale;
                    Templates.Add(source, template);
                    return template;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, at debug level, and the item is then cached as a
                // failure below.
                FeedLikeGrandmaPlugin.Log.LogDebug(
                    $"Skipping Feed Barrel display for " +
                    $"{source.name}: {ex.Message}");
            }

            UnityEngine.Object.Destroy(template);
            Templates.Add(source, null);
            return null;
        }

        /// <summary>
        /// Copies only meshes and materials, with shadows turned off, and adds no colliders or
        /// scripts. The first corner of the first part seeds the bounds so the result does not
        /// include the origin.
        /// </summary>
        private static void CopyGeometry(
            Transform source,
            Transform target,
            ref int parts,
            ref Bounds bounds)
        {
            if (source.TryGetComponent(out MeshRenderer renderer) &&
                renderer.enabled &&
                source.TryGetComponent(out MeshFilter filter) &&
                filter.sharedMesh)
            {
                Mesh mesh = filter.sharedMesh;
                target.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer copy = target.gameObject.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                Matrix4x4 world = target.localToWorldMatrix;
                Bounds local = mesh.bounds;
                // The bits of i choose min or max on each axis. For example, i = 5 (binary 101)
                // gives max x, min y and max z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = world.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0
                            ? local.min.z
                            : local.max.z));
                    if (parts == 0 && i == 0)
                        bounds = new Bounds(point, Vector3.zero);
                    else
                        bounds.Encapsulate(point);
                }
                parts++;
            }
            foreach (Transform child in source)
            {
                // The cap is checked before each child, so once a mesh brings the count to 16, all
                // remaining children are skipped.
                if (parts >= 16) return;
                // Children that are inactive, or that have no MeshRenderer anywhere below them
                // (inactive ones counted), get no copy.
                if (!child.gameObject.activeSelf ||
                    !child.GetComponentInChildren<MeshRenderer>(true))
                    continue;
                // Each copy mirrors the child's local transform so the copied meshes keep their
                // relative placement.
                Transform copy = new GameObject(child.name).transform;
                copy.SetParent(target, false);
                copy.localPosition = child.localPosition;
                copy.localRotation = child.localRotation;
                copy.localScale = child.localScale;
                CopyGeometry(child, copy, ref parts, ref bounds);
            }
        }
    }
}
