// Stand-in for the AzuAutoStore plug-in (puts items on the ground into nearby containers that already hold
// them), which can't be had here. A plug-in of its own: it keeps the containers and the drops that wake in the
// world, and its manager stores, each second, the drops that lie in range of a container near the local player
// into the first such container that already holds their item, through the route the bridge inspects.
using System.Collections.Generic;
using AzuAutoStore.Util;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AzuAutoStore
{
    [BepInPlugin(Guid, "AzuAutoStore", "1.0.0")]
    public class AzuAutoStorePlugin : BaseUnityPlugin
    {
        public const string Guid = "Azumatt.AzuAutoStore";

        // The game is up when a host's loader starts the plug-in, so the manager starts here.
        private void Awake()
        {
            Harmony harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(Util.Boxes), nameof(Util.Boxes.AddContainer)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(typeof(Managers.AzuAutoStoreItemDropManager), nameof(Managers.AzuAutoStoreItemDropManager.AddDrop)));
            Managers.GameStartPatch.Postfix();
        }

        private void OnDestroy() => new Harmony(Guid).UnpatchSelf();
    }
}

namespace AzuAutoStore.Managers
{
    public static class GameStartPatch
    {
        public static void Postfix() => new GameObject("AzuAutoStore items").AddComponent<AzuAutoStoreItemDropManager>();
    }

    public class AzuAutoStoreItemDropManager : MonoBehaviour
    {
        public static readonly List<ItemDrop> DropBuffer = new List<ItemDrop>();

        public static void AddDrop(ItemDrop __instance) => DropBuffer.Add(__instance);

        private void Awake()
        {
            InvokeRepeating(nameof(ProcessItemDrops), 1f, 1f);
            InvokeRepeating(nameof(ProcessAskedFor), 1f, 1f);
        }

        private void ProcessItemDrops()
        {
            if (ShouldPause()) return;
            DropBuffer.RemoveAll(drop => !drop);
            Functions.BuildNearbyContainers();
            foreach (ItemDrop drop in DropBuffer.ToArray())
                if (drop) Functions.CheckItemDropInstanceAndStore(drop);
            Functions.ClearNearbyContainers();
        }

        private void ProcessAskedFor()
        {
            if (ShouldPause()) return;
            Functions.BuildNearbyContainers();
            foreach (ItemDrop drop in Functions.AskedFor.ToArray())
                if (drop) Functions.CheckItemDropInstanceAndStore(drop);
            Functions.ClearNearbyContainers();
        }

        public static bool ShouldPause() => Player.m_localPlayer == null || Player.m_localPlayer.IsDead();
    }
}

namespace AzuAutoStore.Util
{
    public static class Boxes
    {
        public static readonly List<Container> Containers = new List<Container>();
        public static void AddContainer(Container __instance) => Containers.Add(__instance);
        public static void PruneDestroyed() => Containers.RemoveAll(container => !container);
    }

    public static class Functions
    {
        public static readonly List<ItemDrop> AskedFor = new List<ItemDrop>();
        private static readonly List<Container> Nearby = new List<Container>();

        public static float GetContainerRange(Container container) => 5f;

        public static void BuildNearbyContainers()
        {
            Boxes.PruneDestroyed();
            foreach (Container container in Boxes.Containers)
                if (Vector3.Distance(container.transform.position, Player.m_localPlayer.transform.position) <= GetContainerRange(container)) Nearby.Add(container);
        }

        public static void ClearNearbyContainers() => Nearby.Clear();

        // A drop another peer owns is asked for once it has lain long enough; an owned one goes into the first
        // container in range that wants it, and leaves the world once all of it is stored.
        public static void CheckItemDropInstanceAndStore(ItemDrop item)
        {
            ZNetView view = item.GetComponent<ZNetView>();
            if (!view.IsOwner())
            {
                if (SatLongEnoughToAskFor(item) && !AskedFor.Contains(item)) { AskedFor.Add(item); view.InvokeRPC("RPC_RequestOwn"); }
                return;
            }
            AskedFor.Remove(item);
            if (!AnyContainerWants(item)) return;
            ItemDrop.ItemData data = item.m_itemData;
            foreach (Container container in Nearby)
                if (Vector3.Distance(container.transform.position, item.transform.position) <= GetContainerRange(container) && TryStore(container, ref data, false, false)) break;
            if (data.m_stack > 0) item.Save();
            else ZNetScene.instance.Destroy(item.gameObject);
        }

        public static bool SatLongEnoughToAskFor(ItemDrop item) => item.GetComponent<ZNetView>().IsValid();

        public static bool AnyContainerWants(ItemDrop item) =>
            Nearby.Exists(container => container.GetInventory().GetAllItems().Exists(held => held.m_shared == item.m_itemData.m_shared));

        public static bool TryStore(Container container, ref ItemDrop.ItemData item, bool fromPlayer, bool isAsked) => container.GetInventory().AddItem(item);
    }
}
