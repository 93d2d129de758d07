// Stand-in for the game's item, inventory and building classes (ItemDrop, Inventory, Container, Piece,
// PieceTable, ObjectDB, HotkeyBar), which can't be had here.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { }
    }
}

public class Inventory
{
    private int m_width;
    private int m_height;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Changed(bool success, bool cheatedStateChanged) { }
}

public class Container : MonoBehaviour
{
    private ZNetView m_nview;
    private Piece m_piece;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save() { }
}

public class Piece : MonoBehaviour { }
public class PieceTable : MonoBehaviour { }

public class ObjectDB : MonoBehaviour
{
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();
}

public class HotkeyBar : MonoBehaviour
{
    private List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    private IList m_elements = new List<object>();
}
