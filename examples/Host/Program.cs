// The host example: does the plug-in loader's and the game's part, and no more. It points the loader's
// paths at a folder, sets up a small world (a server with a local player, creature and food prefabs),
// creates the plug-in so Awake and Start run, runs frames, and reads commands from standard input: the
// mod's console commands as typed in the game console, and the host's own (see Help).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FeedLikeGrandma;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        GameHost host = new GameHost(args.Length > 0 ? args[0] : null);
        host.Start();
        Console.WriteLine("Host ready in " + host.Folder + ". " + GameHost.Help);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            if (line.Trim() == "quit") break;
            Console.WriteLine(host.Run(line));
        }
        host.Stop();
        return 0;
    }
}

public sealed class GameHost
{
    public const string Help = "Host commands: spawn <prefab> [x z], step [frames], orb_craft (crafts a taming orb by its recipe into the player's inventory), restart (stops and starts the plug-in), quit; anything else goes to the game console.";
    public readonly string Folder;
    public GameObject PrefabHolder { get; private set; }
    public Player Player { get; private set; }
    public Terminal Terminal { get; private set; }
    public GameObject PluginObject { get; private set; }

    public GameHost(string folder)
    {
        Folder = Path.GetFullPath(folder ?? Path.Combine(Path.GetTempPath(), "flg-host-" + Guid.NewGuid().ToString("N")));
    }

    // The loader's paths, the world, then the plug-in, as the game starts a server with a local player.
    public void Start()
    {
        Paths.BepInExRootPath = Folder;
        Paths.ConfigPath = Path.Combine(Folder, "config");
        Paths.PluginPath = Path.Combine(Folder, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        Utils.SaveDataRoot = Path.Combine(Folder, "save");

        new ZDOMan(1L);
        new ZRoutedRpc(1L, 1L);
        GameObject world = new GameObject("World", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(Terminal));
        world.GetComponent<ZNet>().Setup(true, false, new World { m_name = "HostWorld", m_uid = 1L });
        Terminal = world.GetComponent<Terminal>();
        PrefabHolder = new GameObject("Prefabs");
        PrefabHolder.SetActive(false);
        AddItem("Raspberry", "$item_raspberries", 50);
        AddItem("RawMeat", "$item_meat_raw", 50);
        AddCreature("Boar", "$enemy_boar");
        AddCreature("Wolf", "$enemy_wolf");
        world.GetComponent<ObjectDB>().UpdateRegisters();

        GameObject playerObject = new GameObject("Player", typeof(ZNetView), typeof(Player));
        Player = playerObject.GetComponent<Player>();
        Player.m_localPlayer = Player;
        RegisterOrbArt();

        StartPlugin();
    }

    // The loader's part: the plug-in on its own object, listed among the loaded plug-ins.
    public void StartPlugin()
    {
        PluginObject = new GameObject("BepInEx_Manager");
        FeedLikeGrandmaPlugin plugin = PluginObject.AddComponent<FeedLikeGrandmaPlugin>();
        BepInEx.Bootstrap.Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        Step(1);
    }

    // In place of the mod's built art bundles: the taming orb's body and 128x128 icon, and its capture and release bursts.
    private void RegisterOrbArt()
    {
        AssetBundle.Register("ChitinOrb", "body", Prefab("orb_body", typeof(Rigidbody), typeof(SphereCollider)));
        Texture2D icon = new Texture2D(128, 128);
        AssetBundle.Register("ChitinOrb", "icon", Sprite.Create(icon, new Rect(0f, 0f, 128f, 128f), Vector2.one * 0.5f));
        foreach (string effect in new[] { "capture", "release" }) AssetBundle.Register("OrbEffects", effect, Prefab("orb_" + effect, typeof(AudioSource)));
    }

    // The crafting menu's part for the taming orb: the item its recipe makes goes into the player's inventory.
    public ItemDrop.ItemData CraftOrb()
    {
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.name == "Recipe_FLG_TamingOrb");
        if (recipe == null) return null;
        return Player.GetInventory().AddItem(recipe.m_item.m_itemData.Clone()) ? Player.GetInventory().GetAllItems().Last() : null;
    }

    public GameObject AddItem(string name, string token, int maxStack)
    {
        GameObject prefab = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        drop.m_itemData.m_dropPrefab = prefab;
        ObjectDB.instance.m_items.Add(prefab);
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    public GameObject AddCreature(string name, string token)
    {
        GameObject prefab = Prefab(name, typeof(ZNetView), typeof(CapsuleCollider), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Procreation));
        prefab.GetComponent<Character>().m_name = token;
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    // A prefab lies under the inactive holder, so its scripts stay asleep until it is instantiated.
    private GameObject Prefab(string name, params Type[] components)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(PrefabHolder.transform, false);
        foreach (Type type in components) prefab.AddComponent(type);
        return prefab;
    }

    public GameObject Spawn(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null) return null;
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        spawned.name = prefabName;
        return spawned;
    }

    // One engine frame: calls queued for the main thread, Start for scripts new to it, Update, due repeating calls and coroutines, LateUpdate.
    public void Step(int frames = 1, float seconds = 0.02f)
    {
        for (int frame = 0; frame < frames; frame++)
        {
            ThreadingHelper.RunQueued();
            foreach (MonoBehaviour script in Running()) if (!script.Started) { script.Started = true; script.Invoke("Start"); }
            foreach (MonoBehaviour script in Running()) script.Invoke("Update");
            foreach (MonoBehaviour script in Running())
            {
                for (int i = 0; i < script.Repeats.Count; i++)
                {
                    var (method, next, rate) = script.Repeats[i];
                    if (next > Time.timeAsDouble) continue;
                    script.Repeats[i] = (method, next + rate, rate);
                    script.Invoke(method);
                }
                foreach (IEnumerator routine in script.Routines.ToArray())
                    if (!Resume(routine)) script.Routines.Remove(routine);
            }
            foreach (MonoBehaviour script in Running()) script.Invoke("LateUpdate");
            Time.Advance(seconds);
        }
    }

    private static IEnumerable<MonoBehaviour> Running() =>
        MonoBehaviour.Live.ToArray().Where(m => m && m.Awoken && m.enabled && m.gameObject.activeInHierarchy);

    // False once the coroutine has ended; a yielded routine or wait runs first.
    private static bool Resume(IEnumerator routine) => routine.Current is IEnumerator inner && Resume(inner) || routine.MoveNext();

    public string Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return string.Empty;
        switch (words[0])
        {
            case "spawn":
                Vector3 at = words.Length >= 4 ? new Vector3(float.Parse(words[2]), 0f, float.Parse(words[3])) : Player.transform.position + Vector3.forward * 2f;
                return Spawn(words.Length > 1 ? words[1] : string.Empty, at) is GameObject spawned ? "Spawned " + spawned.name + " at " + at : "No such prefab.";
            case "step":
                Step(words.Length > 1 ? int.Parse(words[1]) : 1);
                return "Time " + Time.time.ToString("F2");
            case "restart":
                Stop();
                StartPlugin();
                return "Plug-in restarted.";
            case "orb_craft":
                return CraftOrb() is ItemDrop.ItemData orb ? "Crafted " + orb.m_shared.m_name + "." : "No taming orb recipe.";
            default:
                int before = Terminal.m_chatBuffer.Count;
                if (!Terminal.TryRunCommand(line)) return "Unknown command. " + Help;
                return string.Join(Environment.NewLine, Terminal.m_chatBuffer.Skip(before));
        }
    }

    public void Stop() => UnityEngine.Object.Destroy(PluginObject);
}
