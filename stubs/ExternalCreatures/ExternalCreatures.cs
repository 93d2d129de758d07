// Stand-in for another plug-in that adds a creature through the CreatureManager library it carries (the library's
// Creature type: its registeredCreatures list and the per-creature settings in creatureConfigs), which can't be had
// here. A plug-in assembly of its own. Its creature prefab is listed in the library's registry only, not in the scene.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CreatureManager
{
    public class Creature
    {
        public static readonly List<Creature> registeredCreatures = new List<Creature>();
        internal static readonly Dictionary<Creature, CreatureConfig> creatureConfigs = new Dictionary<Creature, CreatureConfig>();
        public readonly GameObject Prefab;

        public Creature(GameObject prefab)
        {
            Prefab = prefab;
            registeredCreatures.Add(this);
        }
    }

    internal sealed class CreatureConfig
    {
        public ConfigEntry<string> ConsumesItemName;
    }
}

namespace ExternalCreatures
{
    [BepInPlugin("host.ExternalCreatures", "External Creatures", "1.0.0")]
    public class ExternalCreaturesPlugin : BaseUnityPlugin
    {
        private GameObject _prefabs;

        // A tameable "Tusker", asleep under an inactive holder as prefabs are, eating what its setting names.
        private void Awake()
        {
            _prefabs = new GameObject("ExternalCreaturesPrefabs");
            _prefabs.SetActive(false);
            GameObject tusker = new GameObject("Tusker");
            tusker.transform.SetParent(_prefabs.transform, false);
            foreach (System.Type type in new[] { typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable) }) tusker.AddComponent(type);
            CreatureManager.Creature.creatureConfigs[new CreatureManager.Creature(tusker)] = new CreatureManager.CreatureConfig
            {
                ConsumesItemName = Config.Bind("Tusker", "Consumes", "RawMeat, Raspberry", "Items the Tusker eats, comma-separated.")
            };
        }

        private void OnDestroy()
        {
            CreatureManager.Creature.registeredCreatures.Clear();
            CreatureManager.Creature.creatureConfigs.Clear();
            Destroy(_prefabs);
        }
    }
}
