// Stand-in for the game's world, effect and cover classes (Heightmap, BiomeSector, EffectList, CraftingStation,
// PrivateArea, Cover, Floating), which can't be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    private void Awake() { if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this); }

    // The biome of the first heightmap whose square covers the point, or None.
    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap == null) continue;
            Vector3 center = heightmap.transform.position;
            float half = heightmap.m_width * 0.5f;
            if (Math.Abs(point.x - center.x) <= half && Math.Abs(point.z - center.z) <= half) return heightmap.m_biome;
        }
        return Biome.None;
    }
}

public struct BiomeSector
{
    public Heightmap.Biome Biome;
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public string m_childTransform = string.Empty;
    }

    // Makes one object per enabled effect, named after its prefab and placed at the point.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject instance = new GameObject(effect.m_prefab.name);
            instance.transform.position = basePos;
            created.Add(instance);
        }
        return created.ToArray();
    }
}

public class CraftingStation : MonoBehaviour { }

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    private readonly HashSet<long> m_permitted = new HashSet<long>();

    private void Awake() { if (!m_allAreas.Contains(this)) m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);
    public void AddPermitted(long playerID) => m_permitted.Add(playerID);
    public bool IsEnabled() => m_enabled;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) <= m_radius + radius;

    // False when an enabled ward covers the point and the local player is not permitted in it.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(area => area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(playerID));
    }
}

public static class Cover
{
    private static readonly List<(Vector3 Center, float Radius)> s_roofs = new List<(Vector3, float)>();

    public static void AddRoof(Vector3 center, float radius) => s_roofs.Add((center, radius));

    // Cover is the share of roofs above the point, capped at one; under a roof when any covers it.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float startOffset = 0.5f)
    {
        int covering = 0;
        foreach ((Vector3 center, float radius) in s_roofs)
        {
            Vector3 flat = new Vector3(startPos.x - center.x, 0f, startPos.z - center.z);
            if (center.y > startPos.y + startOffset && flat.magnitude <= radius) covering++;
        }
        underRoof = covering > 0;
        coverPercentage = Math.Min(1f, covering / 4f);
    }
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
}
