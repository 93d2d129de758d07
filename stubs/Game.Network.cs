// Stand-in for the game's networking classes (ZNet, ZNetView, ZDO, ZNetScene, ZRoutedRpc, ZPackage),
// which can't be had here.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO { }

public class ZNetView : MonoBehaviour
{
    private IDictionary m_functions = new Dictionary<int, object>();
}

public class ZNetScene : MonoBehaviour
{
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
}

public class ZRoutedRpc
{
    private IDictionary m_functions = new Dictionary<int, object>();
    private long m_id;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private long GetServerPeerID() => 0;
}
