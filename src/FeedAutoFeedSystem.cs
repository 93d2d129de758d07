/*
 * Extends a creature's food search so a nearby feed barrel can dispense food when nothing is found
 * on the ground. Every container that wakes is offered to a shared registry, which keeps only live
 * feed barrels and applies their configured size. When the game's search comes back empty, the
 * animal must be locally owned, tame, hungry and not alerted, and have a feeding rule. The code
 * then picks the nearest eligible barrel that holds acceptable food and has a reachable ground
 * spot beside it. It removes one item, saves the container and drops a protected copy on that spot
 * as the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma
{
    internal static partial class FeedAutoFeedSystem
    {
        /// <summary>
        /// Seconds between throttled prunes: while the registry is non-empty,
        /// CleanupContainersThrottled prunes at most once per interval of game time.
        /// </summary>
        private const float ContainerCleanupInterval = 5f;
        /// <summary>
        /// The downward ray starts this far above the animal's feet and runs twice this far, so
        /// ground is found only within 1 unit above or below the animal; for an animal at y = 10 it
        /// runs from 11 down to 9.
        /// </summary>
        private const float DropSurfaceHeightTolerance = 1f;
        /// <summary>
        /// Smallest upward component allowed for the hit surface's normal; 0.5 is cos 60°, so
        /// surfaces tilted more than 60 degrees from flat are rejected.
        /// </summary>
        private const float MinimumDropSurfaceNormalY = 0.5f;
        /// <summary>
        /// Shared by every call, with no duplicates because RegisterContainer checks Contains
        /// first; entries can be destroyed containers until a prune removes them.
        /// </summary>
        private static readonly List<Container> RegisteredFeedContainers = new List<Container>();
        /// <summary>
        /// Turns in degrees about the vertical axis, applied to the direction from the barrel
        /// toward the animal: the facing side comes first, then pairs further round on both sides,
        /// and the far side last.
        /// </summary>
        private static readonly float[] DropPointAngles =
        {
            0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f
        };
        /// <summary>
        /// Time.time from which the next throttled prune may run; 0 lets the first call prune at
        /// once.
        /// </summary>
        private static float _nextContainerCleanupTime;
        /// <summary>
        /// Layer mask for the drop-surface ray, built on first use; 0 means it has not been built
        /// yet.
        /// </summary>
        private static int _dropSurfaceMask;

        /// <summary>
        /// Resets the throttle as well, so the first prune after a restart is not delayed; the
        /// cached layer mask is kept.
        /// </summary>
        internal static void Shutdown()
        {
            RegisteredFeedContainers.Clear();
            _nextContainerCleanupTime = 0f;
        }

        /// <summary>
        /// The configured size is applied before the duplicate check, so registering a barrel that
        /// is already listed still reapplies its size without adding a second entry.
        /// </summary>
        internal static void RegisterContainer(Container container)
        {
            if (!IsContainerAlive(container) || !FeedBarrelSystem.IsFeedBarrel(container))
                return;

            FeedBarrelSystem.ApplyConfiguredContainerSize(container);

            if (RegisteredFeedContainers.Contains(container))
                return;

            RegisteredFeedContainers.Add(container);
        }

        internal static void DeregisterContainer(Container container)
        {
            // Unity's overloaded == also treats a destroyed object as null, so a destroyed
            // container returns here and is left for a later prune to remove.
            if (container == null)
                return;

            RegisteredFeedContainers.Remove(container);
        }

        internal static void RefreshRegisteredContainerSizes()
        {
            // Pruning first means the size is only applied to containers that are still alive and
            // still feed barrels.
            CleanupContainers();

            foreach (var container in RegisteredFeedContainers)
                FeedBarrelSystem.ApplyConfiguredContainerSize(container);
        }

        /// <summary>
        /// Returns false with a null consumable when any gate fails; a barrel item is removed only
        /// once, for the winning barrel, after every registered barrel has been compared.
        /// </summary>
        internal static bool TryFindClosestConsumableFromFeedBarrel(
            MonsterAI monsterAI,
            float maxRange,
            out ItemDrop consumable)
        {
            consumable = null;

            if (!FeedBarrelSystem.IsEnabled)
                return false;

            if (monsterAI == null || maxRange <= 0f)
                return false;

            if (monsterAI.m_consumeItems == null || monsterAI.m_consumeItems.Count == 0)
                return false;

            // Pruning comes before the emptiness check, so a registry that holds only dead entries
            // can become empty and end the call here.
            CleanupContainersThrottled();

            if (RegisteredFeedContainers.Count == 0)
                return false;

            var animalObject = monsterAI.gameObject;

            if (!FeedSystem.HasRuleFor(animalObject))
                return false;

            var monsterNetworkView = animalObject.GetComponent<ZNetView>();
            var tameable = animalObject.GetComponent<Tameable>();

            // Only the peer that owns the animal's network view goes on, so one peer decides for
            // each animal.
            if (monsterNetworkView == null ||
                !monsterNetworkView.IsValid() ||
                !monsterNetworkView.IsOwner() ||
                tameable == null ||
                !tameable.IsHungry() ||
                monsterAI.IsAlerted())
            {
                return false;
            }

            var animalPosition = monsterAI.transform.position;
            // Kept squared so it can be compared with sqrMagnitude values without a square root.
            var sqrRange = maxRange * maxRange;
            Container selectedContainer = null;
            ItemDrop.ItemData selectedItem = null;
            var selectedDropPosition = Vector3.zero;
            var selectedDistance = float.PositiveInfinity;

            foreach (var container in RegisteredFeedContainers)
            {
                if (!IsEligibleContainer(container, animalPosition, sqrRange))
                {
                    continue;
                }

                var distance = (GetContainerCenter(container) - animalPosition).sqrMagnitude;

                // The distance test comes first, so barrels no closer than the current pick skip
                // the food choice, raycasts and path checks; with >=, the earlier barrel in list
                // order wins a tie.
                if (distance >= selectedDistance ||
                    !TrySelectFood(monsterAI, container, out var item) ||
                    item == null ||
                    !TryGetReachableDropPoint(monsterAI, container, animalPosition, maxRange, out var dropPosition))
                {
                    continue;
                }

                selectedContainer = container;
                selectedItem = item;
                selectedDropPosition = dropPosition;
                selectedDistance = distance;
            }

            if (selectedContainer != null &&
                selectedItem != null &&
                TryRemoveAndDrop(selectedContainer, selectedItem, selectedDropPosition, out consumable) &&
                consumable != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Food is chosen by FeedSystem from the whole inventory; the choice is kept only when a
        /// drop prefab is present or can be found for it.
        /// </summary>
        private static bool TrySelectFood(MonsterAI monsterAI, Container container, out ItemDrop.ItemData item)
        {
            item = null;

            var inventory = container.GetInventory();

            if (inventory == null)
                return false;

            if (!FeedSystem.TrySelectAutoFeedItem(monsterAI, inventory.GetAllItems(), out item) || item == null)
                return false;

            return EnsureDropPrefab(item);
        }

        private static bool TryRemoveAndDrop(
            Container container,
            ItemDrop.ItemData item,
            Vector3 dropPosition,
            out ItemDrop droppedItem)
        {
            droppedItem = null;

            var inventory = container.GetInventory();
            var containerNetworkView = container.NetworkView();

            if (inventory == null || containerNetworkView == null || !containerNetworkView.IsValid())
                return false;

            // Ownership is claimed if missing, and the check is repeated so nothing is removed
            // unless this peer is the owner afterwards.
            if (!containerNetworkView.IsOwner())
                containerNetworkView.ClaimOwnership();

            if (!containerNetworkView.IsOwner())
                return false;

            // The copy is taken before removal, so the dropped item keeps the stored item's data
            // even after its stack shrinks or is emptied.
            var itemToDrop = item.Clone();
            itemToDrop.m_dropPrefab = item.m_dropPrefab;

            // If removal fails, nothing is dropped and the barrel is left unchanged.
            if (!inventory.RemoveOneItem(item))
                return false;

            container.Save();

            droppedItem = ItemDrop.DropItem(
                itemToDrop,
                1,
                dropPosition,
                container.transform.rotation);

            // The food is the animal's: marked as a barrel drop, so no stacking or storing takes it.
            if (droppedItem != null) FeedBarrelDropProtection.Protect(droppedItem);
            return droppedItem != null;
        }

        /// <summary>
        /// Moves the candidate point onto the ground found under it, then rejects it when it is out
        /// of range or the animal has no path there; the result sits 0.25 above the ground.
        /// </summary>
        private static bool TryUseDropPoint(
            MonsterAI monsterAI,
            Container container,
            Vector3 animalPosition,
            Vector3 point,
            float maxRange,
            out Vector3 dropPosition)
        {
            dropPosition = Vector3.zero;

            if (!TryGetDropSurface(container, animalPosition, point, out point))
                return false;

            // This is the full 3D squared distance, including height.
            var sqrDistance = (point - animalPosition).sqrMagnitude;

            // Compares squared values, so maxRange 3 allows at most 9.
            if (sqrDistance > maxRange * maxRange || !monsterAI.HavePath(point))
                return false;

            dropPosition = point + (Vector3.up * 0.25f);
            return true;
        }

        /// <summary>
        /// The middle of the container's collider, or its position when it has none.
        /// </summary>
        private static Vector3 GetContainerCenter(Container container)
        {
            // Takes the first collider found on the container or its children; GetContainerCenter
            // and TryGetReachableDropPoint each look it up again.
            var collider = container.GetComponentInChildren<Collider>();
            return collider != null ? collider.bounds.center : container.transform.position;
        }

        /// <summary>
        /// Tries the spots just outside the container in the order of DropPointAngles, turned from
        /// the side that faces the animal, and takes the first one with ground the animal can reach.
        /// </summary>
        private static bool TryGetReachableDropPoint(
            MonsterAI monsterAI,
            Container container,
            Vector3 animalPosition,
            float maxRange,
            out Vector3 dropPosition)
        {
            var center = GetContainerCenter(container);
            var collider = container.GetComponentInChildren<Collider>();
            // The larger horizontal half-extent plus half a unit puts each point just past the
            // collider: extents x = 0.6 and z = 0.4 give a radius of 1.1, and a container with no
            // collider gets 1.0.
            var radius = (collider != null ? Mathf.Max(collider.bounds.extents.x, collider.bounds.extents.z) : 0.5f) + 0.5f;
            var preferred = HorizontalNormalized(animalPosition - center);

            // When the animal is straight above or below the barrel's center there is no direction
            // to face, so the container's forward direction is used instead.
            if (preferred == Vector3.zero)
                preferred = HorizontalNormalized(container.transform.forward);

            foreach (var angle in DropPointAngles)
            {
                // Turns the preferred direction about Y by the angle and scales it to the radius
                // around the center.
                var point = center + (Quaternion.Euler(0f, angle, 0f) * preferred * radius);

                if (TryUseDropPoint(monsterAI, container, animalPosition, point, maxRange, out dropPosition))
                    return true;
            }

            dropPosition = Vector3.zero;
            return false;
        }

        private static Vector3 HorizontalNormalized(Vector3 vector)
        {
            vector.y = 0f;

            // Vectors with a squared length of 0.0001 or less (length 0.01 or less) count as
            // having no horizontal direction and give zero.
            if (vector.sqrMagnitude <= 0.0001f)
                return Vector3.zero;

            return vector.normalized;
        }

        private static bool TryGetDropSurface(
            Container container,
            Vector3 animalPosition,
            Vector3 point,
            out Vector3 surfacePoint)
        {
            surfacePoint = Vector3.zero;

            if (_dropSurfaceMask == 0)
            {
                _dropSurfaceMask = LayerMask.GetMask(
                    "Default",
                    "static_solid",
                    "Default_small",
                    "piece",
                    "terrain");
            }

            // The ray height comes from the animal's height, not the barrel's, so spots on a
            // different floor from the animal are not found.
            point.y = animalPosition.y + DropSurfaceHeightTolerance;

            if (!Physics.Raycast(
                    point,
                    Vector3.down,
                    out var hit,
                    DropSurfaceHeightTolerance * 2f,
                    _dropSurfaceMask,
                    QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Rejects colliders attached to a rigidbody, the barrel's own colliders and surfaces
            // that are too steep.
            if (hit.collider == null ||
                hit.collider.attachedRigidbody != null ||
                hit.collider.transform.IsChildOf(container.transform) ||
                hit.normal.y < MinimumDropSurfaceNormalY)
            {
                return false;
            }

            surfacePoint = hit.point;
            return true;
        }

        /// <summary>
        /// A barrel qualifies when it is valid, holds at least one item, is not in use and is still
        /// an enabled feed barrel, and its center lies within range.
        /// </summary>
        private static bool IsEligibleContainer(Container container, Vector3 animalPosition, float sqrRange)
        {
            if (!IsContainerObjectValid(container))
                return false;

            var inventory = container.GetInventory();

            if (inventory == null || inventory.NrOfItems() <= 0 || container.IsInUse())
                return false;

            if (!FeedBarrelSystem.IsEnabled || !FeedBarrelSystem.IsFeedBarrel(container))
                return false;

            return (GetContainerCenter(container) - animalPosition).sqrMagnitude <= sqrRange;
        }

        private static bool IsContainerAlive(Container container)
        {
            return container != null;
        }

        /// <summary>
        /// Besides a valid network view and inventory, the container's ZDO must record a nonzero
        /// creator; containers without one are never used.
        /// </summary>
        private static bool IsContainerObjectValid(Container container)
        {
            if (!IsContainerAlive(container))
                return false;

            var containerNetworkView = container.NetworkView();

            if (containerNetworkView == null ||
                !containerNetworkView.IsValid() ||
                container.GetInventory() == null)
            {
                return false;
            }

            var zdo = containerNetworkView.GetZDO();
            return zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
        }

        /// <summary>
        /// Leaves an existing prefab as it is; otherwise looks one up in ObjectDB by the item's
        /// shared data and stores it on the item. It fails when ObjectDB is not loaded or has no
        /// match.
        /// </summary>
        private static bool EnsureDropPrefab(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab != null)
                return true;

            if (ObjectDB.instance == null ||
                !ObjectDB.instance.TryGetItemPrefab(item.m_shared, out var prefab))
            {
                return false;
            }

            item.m_dropPrefab = prefab;
            return true;
        }

        private static void CleanupContainersThrottled()
        {
            // Skips pruning while the registry is empty or the interval has not passed; the next
            // allowed time is set before pruning runs.
            if (RegisteredFeedContainers.Count == 0 ||
                Time.time < _nextContainerCleanupTime)
            {
                return;
            }

            _nextContainerCleanupTime = Time.time + ContainerCleanupInterval;
            CleanupContainers();
        }

        private static void CleanupContainers()
        {
            // Removes destroyed entries and containers that no longer count as feed barrels.
            RegisteredFeedContainers.RemoveAll(container =>
                !IsContainerAlive(container) || !FeedBarrelSystem.IsFeedBarrel(container));
        }

        /// <summary>
        /// Every container that wakes is passed in; RegisterContainer drops those that are not feed
        /// barrels.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAwakePatch
        {
            private static void Postfix(Container __instance) => RegisterContainer(__instance);
        }

        /// <summary>
        /// When a creature finds no food on the ground, the nearest barrel drops one for it, unless
        /// the AzuAutoStore bridge pauses dispensing.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
        private static class FindClosestConsumableItemPatch
        {
            private static void Postfix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
            {
                // Because of short-circuit order, the compatibility check and the barrel search,
                // which removes an item, run only when the game's own search returned null.
                if (__result == null && FeedAzuAutoStoreCompatibility.CanDispense(out _) &&
                    TryFindClosestConsumableFromFeedBarrel(__instance, maxRange, out ItemDrop consumable))
                    __result = consumable;
            }
        }
    }
}
