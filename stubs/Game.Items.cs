// Stand-in for the game's item, inventory and building classes (ItemDrop, Inventory, Container, Piece,
// PieceTable, ObjectDB, Recipe, ItemStand, WearNTear, PrivateArea, HotkeyBar), which can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Item, inventory and building types reduced to what plain C# can hold: an ItemDrop registers in a
/// static list while alive, merges nearby drops of the same shared data on Start, and packs its
/// numbers and custom data into one ZDO byte array. An Inventory fills matching stacks before free
/// grid cells, and a Container builds its inventory on first use and, when its WearNTear is
/// destroyed, has the owner drop every item and save the emptied list.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_instances.Add(this);
    // A drop that has landed merges nearby drops of its item into itself.
    private void Start() => AutoStackItems();
    private void OnDestroy() => s_instances.Remove(this);

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Misc }

        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_variants;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public float m_attackForce;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        // The item's tooltip: its description.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1) => item.m_shared.m_description;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() =>
            m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
    }

    // The drop's hover text: its item's name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_itemData.m_shared.m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // A copy of the item's prefab, as the game drops it, or a bare drop for an item without one.
        GameObject go = item.m_dropPrefab ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject("item", typeof(ZNetView), typeof(ItemDrop));
        go.transform.SetPositionAndRotation(position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public void Save()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) SaveToZDO(m_itemData, zdo);
    }

    // The item's numbers and its data, in one package the drop's ZDO holds.
    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        ZPackage pkg = new ZPackage();
        // Durability, crafter and equipped state are not written by this stub, though the game
        // saves them with a dropped item.
        foreach (int number in new[] { item.m_stack, item.m_quality, item.m_variant, item.m_worldLevel, item.m_customData.Count }) pkg.Write(number);
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        zdo.Set(ZDOVars.s_itemData, pkg.GetArray());
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        byte[] data = zdo.GetByteArray(ZDOVars.s_itemData, null);
        if (data == null) return;
        ZPackage pkg = new ZPackage(data);
        item.m_stack = pkg.ReadInt();
        item.m_quality = pkg.ReadInt();
        item.m_variant = pkg.ReadInt();
        item.m_worldLevel = pkg.ReadInt();
        int count = pkg.ReadInt();
        item.m_customData.Clear();
        for (int i = 0; i < count; i++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
    }

    // Merges this drop into another drop of the same item nearby.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoStackItems()
    {
        foreach (ItemDrop other in s_instances.ToArray())
        {
            ItemDrop candidate = other.GetComponent<ItemDrop>();
            if (candidate == null || candidate == this || candidate.m_itemData.m_shared != m_itemData.m_shared) continue;
            if (Vector3.Distance(candidate.transform.position, transform.position) > 4f) continue;
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            int moved = Math.Min(room, candidate.m_itemData.m_stack);
            if (moved <= 0) continue;
            m_itemData.m_stack += moved;
            candidate.m_itemData.m_stack -= moved;
            if (candidate.m_itemData.m_stack <= 0) Destroy(candidate.gameObject);
            else candidate.Save();
        }
        Save();
    }
}

public class Inventory
{
    private readonly string m_name;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    private bool IsFree(int x, int y) => !m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData slot in m_inventory.Where(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality))
        {
            int moved = Math.Min(left, slot.m_shared.m_maxStackSize - slot.m_stack);
            if (moved <= 0) continue;
            slot.m_stack += moved;
            left -= moved;
        }
        for (int y = 0; y < m_height && left > 0; y++)
        for (int x = 0; x < m_width && left > 0; x++)
        {
            if (!IsFree(x, y)) continue;
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        bool added = left < item.m_stack;
        item.m_stack = left;
        if (added) Changed(true, false);
        return left == 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool swap)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
        if (there == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (there.m_shared == item.m_shared && there.m_stack + amount <= there.m_shared.m_maxStackSize) there.m_stack += amount;
        else return false;
        Changed(true, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed(true, false);
        return removed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Changed(bool success, bool cheatedStateChanged) => m_onChanged?.Invoke();
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (TryGetComponent(out WearNTear wear)) wear.m_onDestroyed += OnDestroyed;
    }

    // A destroyed container's owner drops what it held.
    private void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsOwner()) DropAllItems();
    }

    /// <summary>
    /// The inventory starts empty here and nothing reads the ZDO back, unlike the game's container,
    /// which loads its saved items when it wakes; changes reach the ZDO only through Save in
    /// DropAllItems.
    /// </summary>
    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, m_bkg, m_width, m_height);
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        ZPackage pkg = new ZPackage();
        List<ItemDrop.ItemData> items = GetInventory().GetAllItems();
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            // Only prefab name, stack and grid cell are written; the game's container also saves
            // durability, quality and variant.
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : string.Empty);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
        zdo.Set(ZDOVars.s_items, pkg.GetBase64());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropAllItems()
    {
        Inventory inventory = GetInventory();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
            inventory.RemoveItem(item);
        }
        Save();
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public EffectList m_placeEffect = new EffectList();
    private long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid)
    {
        m_creator = uid;
        GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    private void Awake() => instance = this;

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items.Where(i => i))
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null) m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.GetValueOrDefault(hash);
    public bool TryGetItemPrefab(ItemDrop.ItemData.SharedData shared, out GameObject prefab) =>
        m_itemByData.TryGetValue(shared, out prefab);
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class ItemStand : MonoBehaviour
{
    // The mod stores an Orientation in m_orientations and tests it with HasFlag against a
    // SupportedOrientations value, so both name the same flags.
    [Flags]
    public enum Orientation { None = 0, LookingForward = 1, Horizontal = 2, Vertical = 4 }

    public static class SupportedOrientations
    {
        public const Orientation Horizontal = Orientation.Horizontal;
        public const Orientation Vertical = Orientation.Vertical;
    }

    public class OrientationSettings
    {
        public Orientation m_orientations;
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
    }

    // A prefab's attach visual is its child named "attach", if it has one.
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item ? item.transform.Find("attach") : null;
        return attach ? attach.gameObject : null;
    }

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public Action m_onDestroyed;

    // A piece broken or torn down: its parts react, then it leaves the world.
    public void Destroy()
    {
        // No hit or destroyed effect plays and no resources drop here, unlike the game's
        // WearNTear.
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class HotkeyBar : MonoBehaviour
{
    private List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    private IList m_elements = new List<object>();
}
