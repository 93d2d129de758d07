/*
 * Caps breeding of tamed creatures by counting nearby adults of the same prefab plus their
 * offspring, and formats translated center-screen messages. Counting uses a cache of network views
 * keyed by prefab hash. A hash is only tracked after a count first asks for it:
 * EnsureInstanceInterest then seeds its set from the scene's instances, and
 * RegisterSpawnedInstance adds new views only for hashes already tracked. ResetRuntimeCache drops
 * both the tracked hashes and their sets, so each hash is seeded again on its next count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace FeedLikeGrandma
{
	internal static class FeedProcreationSystem
	{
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
			// Returns early when nothing is tracked yet, when the view has no usable prefab hash,
			// or when its prefab is not tracked, so untracked spawns cost only a lookup.
			if (InterestedPrefabHashes.Count == 0 || !TryGetSpawnedInstancePrefabHash(nview, out var prefabHash) || !InterestedPrefabHashes.Contains(prefabHash))
			{
				return;
			}
			if (!InstancesByPrefabHash.TryGetValue(prefabHash, out var instances))
			{
				instances = new HashSet<ZNetView>();
				InstancesByPrefabHash[prefabHash] = instances;
			}
			instances.Add(nview);
		}
		internal static void DeregisterSpawnedInstance(ZNetView nview)
		{
			// "is null" compares the raw reference, so a view that Unity already treats as
			// destroyed still gets removed here.
			if (nview is null || InstancesByPrefabHash.Count == 0)
			{
				return;
			}
			if (TryGetSpawnedInstancePrefabHash(nview, out var prefabHash) && InstancesByPrefabHash.TryGetValue(prefabHash, out var instances))
			{
				instances.Remove(nview);
				return;
			}
			// When the view's hash can no longer be read, for example because its ZDO is gone,
			// every set is scanned to remove it.
			foreach (HashSet<ZNetView> value in InstancesByPrefabHash.Values)
			{
				value.Remove(nview);
			}
		}
		/// <summary>
		/// True means the cap does not stop this procreation attempt. False means the cap is
		/// reached.
		/// </summary>
		internal static bool ShouldRunProcreation(Procreation procreation)
		{
			if (FeedLikeGrandmaPlugin.HorizontalProcreationLimit.Value != FeedLikeGrandmaPlugin.Toggle.On)
			{
				return true;
			}
			// An off switch, an unowned or invalid view, an untamed creature or a pregnancy all
			// return true, which leaves the outcome to the game's own checks.
			if (procreation is null || GameAccess.NetworkView(procreation) is null || !GameAccess.NetworkView(procreation).IsValid() || !GameAccess.NetworkView(procreation).IsOwner() || GameAccess.TameableComponent(procreation) is null || !GameAccess.TameableComponent(procreation).IsTamed() || GameAccess.IsPregnant(procreation))
			{
				return true;
			}
			// If either prefab cannot be resolved, nothing is blocked.
			if (!TryEnsureProcreationPrefabs(procreation) || GameAccess.OwnPrefab(procreation) is null || GameAccess.OffspringPrefab(procreation) is null)
			{
				return true;
			}
			Vector3 position = procreation.transform.position;
			int adults = CountPrefabInstancesXZ(GameAccess.OwnPrefab(procreation), position, procreation.m_totalCheckRange);
			int offspring = CountPrefabInstancesXZ(GameAccess.OffspringPrefab(procreation), position, procreation.m_totalCheckRange);
			// Example with m_maxCreatures = 4: three adults and one young in range gives 4 < 4, so
			// false and breeding is blocked. Two adults and one young gives true.
			return adults + offspring < procreation.m_maxCreatures;
		}
		/// <summary>
		/// Fills in the missing prefab references once. The offspring prefab is looked up by the
		/// name of m_offspring, and the creature's own prefab by its ZDO prefab hash.
		/// </summary>
		private static bool TryEnsureProcreationPrefabs(Procreation procreation)
		{
			if (GameAccess.OwnPrefab(procreation) is not null && GameAccess.OffspringPrefab(procreation) is not null)
			{
				return true;
			}
			if (ZNetScene.instance is null || GameAccess.NetworkView(procreation) is null || !GameAccess.NetworkView(procreation).IsValid())
			{
				return false;
			}
			if (GameAccess.OffspringPrefab(procreation) is null)
			{
				if (procreation.m_offspring is null)
				{
					return false;
				}
				string prefabName = Utils.GetPrefabName(procreation.m_offspring);
				GameAccess.OffspringPrefab(procreation) = ZNetScene.instance.GetPrefab(prefabName);
			}
			if (GameAccess.OwnPrefab(procreation) is null)
			{
				int prefab = GameAccess.NetworkView(procreation).GetZDO().GetPrefab();
				GameAccess.OwnPrefab(procreation) = ZNetScene.instance.GetPrefab(prefab);
			}
			if (GameAccess.OwnPrefab(procreation) is not null)
			{
				return GameAccess.OffspringPrefab(procreation) is not null;
			}
			return false;
		}
		private static int CountPrefabInstancesXZ(GameObject prefab, Vector3 center, float maxRange)
		{
			// This name hash is compared with ZDO prefab hashes, so the two hashes must agree or
			// every count returns 0.
			int prefabHash = GetPrefabHash(prefab);
			if (prefabHash == 0)
			{
				return 0;
			}
			EnsureInstanceInterest(prefabHash);
			if (!InstancesByPrefabHash.TryGetValue(prefabHash, out var instances) || instances.Count == 0)
			{
				return 0;
			}
			// Removes views that became invalid or now report another prefab, so they are not
			// counted.
			instances.RemoveWhere((ZNetView view) => !IsCachedInstanceValid(view, prefabHash));
			int count = 0;
			foreach (ZNetView instance in instances)
			{
				// A range of 0 or less counts every cached instance. Distance ignores height: an
				// instance at (3, 0, 4) is 5 from a centre at (0, 50, 0).
				if (maxRange <= 0f || Utils.DistanceXZ(instance.transform.position, center) <= maxRange)
				{
					count++;
				}
			}
			return count;
		}
		private static void EnsureInstanceInterest(int prefabHash)
		{
			// Add returns false for a hash that is already tracked, so the scene scan runs once
			// per hash until the cache is reset.
			if (prefabHash == 0 || !InterestedPrefabHashes.Add(prefabHash))
			{
				return;
			}
			HashSet<ZNetView> instances = new HashSet<ZNetView>();
			if (ZNetScene.instance is not null && GameAccess.Instances(ZNetScene.instance) != null)
			{
				foreach (ZNetView view in GameAccess.Instances(ZNetScene.instance).Values)
				{
					if (IsCachedInstanceValid(view, prefabHash))
					{
						instances.Add(view);
					}
				}
			}
			InstancesByPrefabHash[prefabHash] = instances;
		}
		private static bool IsCachedInstanceValid(ZNetView nview, int prefabHash)
		{
			if (TryGetSpawnedInstancePrefabHash(nview, out var expectedPrefabHash))
			{
				return expectedPrefabHash == prefabHash;
			}
			return false;
		}
		private static bool TryGetSpawnedInstancePrefabHash(ZNetView nview, out int prefabHash)
		{
			prefabHash = 0;
			if (!nview || !nview.IsValid())
			{
				return false;
			}
			ZDO zdo = nview.GetZDO();
			if (zdo == null)
			{
				return false;
			}
			prefabHash = zdo.GetPrefab();
			// A zero prefab hash is treated as unknown.
			return prefabHash != 0;
		}
		private static int GetPrefabHash(GameObject prefab)
		{
			if (prefab is null)
			{
				return 0;
			}
			string prefabName = Utils.GetPrefabName(prefab.name);
			if (!string.IsNullOrWhiteSpace(prefabName))
			{
				return prefabName.GetStableHashCode();
			}
			return 0;
		}
		/// <summary>
		/// Prefab hashes that a count has requested. RegisterSpawnedInstance only records views of
		/// these prefabs.
		/// </summary>
		private static readonly HashSet<int> InterestedPrefabHashes = new HashSet<int>();
		/// <summary>
		/// Live views for each tracked hash. Invalid entries stay in a set until the next count
		/// prunes them.
		/// </summary>
		private static readonly Dictionary<int, HashSet<ZNetView>> InstancesByPrefabHash = new Dictionary<int, HashSet<ZNetView>>();
	}
	internal static class FeedLocalization
	{
		internal const string TamingOrbNameToken = "$flg_taming_orb";
		internal const string TamingOrbDescriptionToken = "$flg_taming_orb_description";
		internal const string OrbPendingToken = "$flg_taming_orb_pending";
		internal const string OrbRetryToken = "$flg_taming_orb_retry";
		internal const string FeedBarrelNameToken = "$flg_feed_barrel";
		internal const string FeedBarrelDescriptionToken = "$flg_feed_barrel_description";
		internal static void Load()
		{
			LocalizationManager.Localizer.Load();
		}
		/// <summary>
		/// Returns the token unchanged when no Localization instance exists yet.
		/// </summary>
		internal static string Text(string token)
		{
			if (Localization.instance != null)
			{
				return Localization.instance.Localize(token);
			}
			return token;
		}
		internal static string Format(string token, params object[] args)
		{
			string value = Text(token);
			try
			{
				// If the text has a malformed placeholder, the localized text is shown without its
				// arguments instead of throwing.
				return string.Format(CultureInfo.InvariantCulture, value, args);
			}
			catch (FormatException)
			{
				return value;
			}
		}
		internal static void Message(Player player, string token, params object[] args)
		{
			// Picks out the four taming-orb status tokens. Only these can be hidden by the
			// setting.
			bool orbStatus = token == OrbPendingToken || token == OrbRetryToken || token == "$flg_taming_orb_captured"
				|| token == "$flg_taming_orb_released";
			// Messages are hidden only for the local player and only when the setting is Off. A
			// setting that was never bound (null) hides nothing.
			if (orbStatus && (object)player == Player.m_localPlayer && FeedLikeGrandmaPlugin.ShowTamingOrbCenterMessages?.Value == FeedLikeGrandmaPlugin.Toggle.Off)
			{
				return;
			}
			player.Message(MessageHud.MessageType.Center, Format(token, args));
		}
	}
}
