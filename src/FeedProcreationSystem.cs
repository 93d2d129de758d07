/*
 * Decides whether a tamed creature may breed by counting, on the horizontal plane, instances of
 * its own prefab and its offspring prefab within the procreation check range. Instances come from
 * a cache of network views grouped by prefab hash. The first count for a hash seeds its bucket by
 * scanning every scene instance. After that, RegisterSpawnedInstance and DeregisterSpawnedInstance
 * keep the bucket current as objects appear and go. Each count first prunes views whose ZDO no
 * longer reports that hash. ResetRuntimeCache empties both collections, so interest and buckets
 * rebuild on the next count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static class FeedProcreationSystem
    {
        /// <summary>
        /// Prefab hashes that some count has asked for. Spawns of any other prefab are not tracked.
        /// </summary>
        private static readonly HashSet<int> InterestedPrefabHashes = new();
        /// <summary>
        /// Each hash gets its bucket when EnsureInstanceInterest first seeds it.
        /// </summary>
        private static readonly Dictionary<int, HashSet<ZNetView>> InstancesByPrefabHash = new();

        internal static void ResetRuntimeCache()
        {
            InterestedPrefabHashes.Clear();
            InstancesByPrefabHash.Clear();
        }

        internal static void Shutdown()
        {
            ResetRuntimeCache();
        }

        internal static void RegisterSpawnedInstance(ZNetView nview)
        {
            // Until a count has registered interest, spawns are ignored cheaply.
            if (InterestedPrefabHashes.Count == 0)
            {
                return;
            }

            if (!TryGetSpawnedInstancePrefabHash(nview, out int prefabHash))
            {
                return;
            }

            if (!InterestedPrefabHashes.Contains(prefabHash))
            {
                return;
            }

            if (!InstancesByPrefabHash.TryGetValue(prefabHash, out HashSet<ZNetView>? bucket))
            {
                bucket = new HashSet<ZNetView>();
                InstancesByPrefabHash[prefabHash] = bucket;
            }

            bucket.Add(nview);
        }

        internal static void DeregisterSpawnedInstance(ZNetView nview)
        {
            if (nview == null || InstancesByPrefabHash.Count == 0)
            {
                return;
            }

            // The fast path removes the view from its current hash's bucket. If the view is
            // already invalid or has no ZDO, its hash can't be read, so every bucket is searched
            // instead.
            if (TryGetSpawnedInstancePrefabHash(nview, out int prefabHash) && InstancesByPrefabHash.TryGetValue(prefabHash, out HashSet<ZNetView>? bucket))
            {
                bucket.Remove(nview);
                return;
            }

            foreach (HashSet<ZNetView> trackedBucket in InstancesByPrefabHash.Values)
            {
                trackedBucket.Remove(nview);
            }
        }

        /// <summary>
        /// True lets procreation run and false blocks it. Any unmet precondition falls through to
        /// true: limit off, view invalid or not owned, untamed, pregnant, or prefabs unresolved.
        /// </summary>
        internal static bool ShouldRunProcreation(Procreation procreation)
        {
            if (FeedLikeGrandmaPlugin.HorizontalProcreationLimit.Value != FeedLikeGrandmaPlugin.Toggle.On)
            {
                return true;
            }

            // Only the owner of the network object applies the limit.
            if (procreation == null || GameAccess.NetworkView(procreation) == null || !GameAccess.NetworkView(procreation).IsValid() || !GameAccess.NetworkView(procreation).IsOwner())
            {
                return true;
            }

            if (GameAccess.TameableComponent(procreation) == null || !GameAccess.TameableComponent(procreation).IsTamed() || GameAccess.IsPregnant(procreation))
            {
                return true;
            }

            if (!TryEnsureProcreationPrefabs(procreation) || GameAccess.OwnPrefab(procreation) == null || GameAccess.OffspringPrefab(procreation) == null)
            {
                return true;
            }

            Vector3 center = procreation.transform.position;
            int realInstanceCount = CountPrefabInstancesXZ(GameAccess.OwnPrefab(procreation), center, procreation.m_totalCheckRange);
            int offspringInstanceCount = CountPrefabInstancesXZ(GameAccess.OffspringPrefab(procreation), center, procreation.m_totalCheckRange);
            // For example, with m_maxCreatures of 4, 2 adults and 2 offspring in range give 4 < 4,
            // which is false, so breeding is blocked.
            return realInstanceCount + offspringInstanceCount < procreation.m_maxCreatures;
        }

        /// <summary>
        /// Fills missing cached prefabs: the offspring prefab is looked up by its cleaned name, and
        /// the creature's own prefab by its ZDO prefab hash. Returns false if either stays null.
        /// </summary>
        private static bool TryEnsureProcreationPrefabs(Procreation procreation)
        {
            if (GameAccess.OwnPrefab(procreation) != null && GameAccess.OffspringPrefab(procreation) != null)
            {
                return true;
            }

            if (ZNetScene.instance == null || GameAccess.NetworkView(procreation) == null || !GameAccess.NetworkView(procreation).IsValid())
            {
                return false;
            }

            if (GameAccess.OffspringPrefab(procreation) == null)
            {
                if (procreation.m_offspring == null)
                {
                    return false;
                }

                string cleanedPrefabName = Utils.GetPrefabName(procreation.m_offspring);
                GameAccess.OffspringPrefab(procreation) = ZNetScene.instance.GetPrefab(cleanedPrefabName);
            } 
            
            if (GameAccess.OwnPrefab(procreation) == null)
            {
                int ownPrefabHash = GameAccess.NetworkView(procreation).GetZDO().GetPrefab();
                GameAccess.OwnPrefab(procreation) = ZNetScene.instance.GetPrefab(ownPrefabHash);
            }

            return GameAccess.OwnPrefab(procreation) != null && GameAccess.OffspringPrefab(procreation) != null;
        }

        /// <summary>
        /// A maxRange of zero or less means no distance limit, so every tracked instance counts.
        /// </summary>
        private static int CountPrefabInstancesXZ(GameObject prefab, Vector3 center, float maxRange)
        {
            int prefabHash = GetPrefabHash(prefab);
            if (prefabHash == 0)
            {
                return 0;
            }

            // Seeds the bucket on the first call for this hash.
            EnsureInstanceInterest(prefabHash);
            if (!InstancesByPrefabHash.TryGetValue(prefabHash, out HashSet<ZNetView>? instances) || instances.Count == 0)
            {
                return 0;
            }

            // Drops views that were destroyed or now report another prefab, so stale entries
            // aren't counted.
            instances.RemoveWhere((view) => !IsCachedInstanceValid(view, prefabHash));

            int count = 0;
            foreach (ZNetView nview in instances)
            {
                if (maxRange <= 0f || Utils.DistanceXZ(nview.transform.position, center) <= maxRange)
                {
                    count++;
                }
            }

            return count;
        }

        private static void EnsureInstanceInterest(int prefabHash)
        {
            // Add returns false when the hash is already present, so seeding happens once per hash
            // until the cache is reset.
            if (prefabHash == 0 || !InterestedPrefabHashes.Add(prefabHash))
            {
                return;
            }

            HashSet<ZNetView> bucket = new();
            // If the scene isn't ready, an empty bucket is stored and only later spawns fill it.
            if (ZNetScene.instance != null && GameAccess.Instances(ZNetScene.instance) != null)
            {
                foreach (ZNetView nview in GameAccess.Instances(ZNetScene.instance).Values)
                {
                    if (IsCachedInstanceValid(nview, prefabHash))
                    {
                        bucket.Add(nview);
                    }
                }
            }

            InstancesByPrefabHash[prefabHash] = bucket;
        }

        private static bool IsCachedInstanceValid(ZNetView nview, int prefabHash)
        {
            return TryGetSpawnedInstancePrefabHash(nview, out int currentPrefabHash) && currentPrefabHash == prefabHash;
        }

        private static bool TryGetSpawnedInstancePrefabHash(ZNetView nview, out int prefabHash)
        {
            prefabHash = 0;
            // Zero doubles as "no prefab", so hash 0 is never tracked.
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            prefabHash = zdo.GetPrefab();
            return prefabHash != 0;
        }

        private static int GetPrefabHash(GameObject prefab)
        {
            if (prefab == null)
            {
                return 0;
            }

            string cleanedPrefabName = Utils.GetPrefabName(prefab.name);
            // This name hash is matched against the ZDO prefab hashes that tracked views report.
            return string.IsNullOrWhiteSpace(cleanedPrefabName) ? 0 : cleanedPrefabName.GetStableHashCode();
        }
    }
}
