// The host example: does the plug-in loader's and the game's part, and no more. It points the loader's
// paths at a folder, sets up a small world (a server with a local player, creature and food prefabs),
// creates the plug-in so Awake and Start run, runs frames, and reads commands from standard input: the
// mod's console commands as typed in the game console, and the host's own (see Help).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FeedLikeGrandma;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        GameHost host = new GameHost(args.Length > 0 ? args[0] : null, args.Length > 1 && args[1] == "graphics");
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
    public const string Help = "Host commands: spawn <prefab> [x z [height]], give <item> [count], feed|use <item> (on the nearest creature), tame (the nearest creature, as the game's tame command), state, drop <item> (in front of the player), hover [crouch] (the nearest creature, or egg on the ground; shows the hover text and food rows), equip <item> (in the player's hand), press <key> (for a frame), place <piece> [x z], fill <item> [count] (the last placed container), look (what it holds, its material and display, orb effects playing, items and creatures near it), mount <prefab>, ride [frames] [run|jump|<held key>], biome <name>, dismount, orb_craft (crafts a taming orb by its recipe into the player's inventory), restart (stops and starts the plug-in), step [frames], quit; anything else goes to the game console.";
    public readonly string Folder;
    // A client with a screen: the barrel's display, the orb's icon and drop visual, and the orb effects run.
    public readonly bool Graphics;
    public GameObject PrefabHolder { get; private set; }
    public Player Player { get; private set; }
    public Terminal Terminal { get; private set; }
    public GameObject PluginObject { get; private set; }
    public GameObject Placed { get; private set; }

    public GameHost(string folder, bool graphics = false)
    {
        Folder = Path.GetFullPath(folder ?? Path.Combine(Path.GetTempPath(), "flg-host-" + Guid.NewGuid().ToString("N")));
        Graphics = graphics;
    }

    // The loader's paths, the world, then the plug-in, as the game starts a server with a local player.
    public void Start()
    {
        Paths.BepInExRootPath = Folder;
        Paths.ConfigPath = Path.Combine(Folder, "config");
        Paths.PluginPath = Path.Combine(Folder, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        Utils.SaveDataRoot = Path.Combine(Folder, "save");
        if (Graphics) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;

        new ZDOMan(1L);
        new ZRoutedRpc(1L, 1L);
        GameObject world = new GameObject("World", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(Terminal));
        world.GetComponent<ZNet>().Setup(true, false, new World { m_name = "HostWorld", m_uid = 1L });
        Terminal = world.GetComponent<Terminal>();
        PrefabHolder = new GameObject("Prefabs");
        PrefabHolder.SetActive(false);
        AddItem("Raspberry", "$item_raspberries", 50);
        AddItem("RawMeat", "$item_meat_raw", 50);
        // The boar's young, which grows up into a boar; the chicken egg, whose hatchling is a chicken.
        GameObject boar = AddCreature("Boar", "$enemy_boar", "Raspberry");
        boar.GetComponent<Procreation>().m_offspring = AddCreature("Boar_piggy", "$enemy_boarpiggy");
        boar.GetComponent<Procreation>().m_offspring.AddComponent<Growup>().m_grownPrefab = boar;
        AddItem("ChickenEgg", "$item_chicken_egg", 20).AddComponent<EggGrow>().m_grownPrefab = AddCreature("Chicken", "$enemy_chicken");
        AddCreature("Wolf", "$enemy_wolf", "RawMeat");
        AddCreature("Dragon", "$enemy_dragon");
        AddBarrelParts();
        // What other plug-ins' stand-ins need: Cuisine's Lox and milk items, a plain chest to store into.
        AddCreature("Lox", "$enemy_lox");
        AddItem("VC_MilkinBucket", "$item_vc_milkinbucket", 1);
        AddItem("VC_LoxMilk", "$item_vc_loxmilk", 10);
        ZNetScene.instance.AddPrefab(Prefab("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(Container)));
        // A ward, which permits no one until a player is added to it.
        ZNetScene.instance.AddPrefab(Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea)));
        world.GetComponent<ObjectDB>().UpdateRegisters();

        GameObject playerObject = new GameObject("Player", typeof(ZNetView), typeof(Player));
        Player = playerObject.GetComponent<Player>();
        Player.m_localPlayer = Player;
        Player.SetPlayerID(1L, "Host");
        RegisterOrbArt();
        AddHud();

        LoadPlugins();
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

    // The loader's part for other plug-ins in the plug-in folder: each is started and listed, before this one.
    private static void LoadPlugins()
    {
        if (!Directory.Exists(Paths.PluginPath)) return;
        foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll"))
        foreach (Type type in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
            LoadPlugin(type);
    }

    // One plug-in type on its own object, awake and listed; the tests load the stand-in plug-ins so too.
    public static GameObject LoadPlugin(Type type)
    {
        BaseUnityPlugin plugin = (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
        BepInEx.Bootstrap.Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        return plugin.gameObject;
    }

    // In place of the mod's built art bundles: the taming orb's body and 128x128 icon, and its capture and release bursts.
    private void RegisterOrbArt()
    {
        foreach (string item in new[] { "AncientSeed", "SurtlingCore", "Chitin" }) AddItem(item, "$item_" + item.ToLowerInvariant(), 50);
        ObjectDB.instance.UpdateRegisters();
        AssetBundle.Register("ChitinOrb", "body", Prefab("orb_body", typeof(Rigidbody), typeof(SphereCollider)));
        Texture2D icon = new Texture2D(128, 128);
        AssetBundle.Register("ChitinOrb", "icon", Sprite.Create(icon, new Rect(0f, 0f, 128f, 128f), Vector2.one * 0.5f));
        // The client's orb: a physics body, and a model whose core can hold a creature's miniature, with its glass and portrait materials.
        GameObject orb = Prefab("orb", typeof(Rigidbody));
        Part(orb.transform, "Physics", typeof(SphereCollider));
        Transform model = Part(Part(orb.transform, "attach").transform, "model").transform;
        Part(model, "InnerRing");
        Part(model, "OuterRing");
        Model(model, "Core", Vector3.one * 0.5f);
        Model(model, "Contents", Vector3.one).GetComponent<MeshRenderer>().enabled = false;
        AssetBundle.Register("ChitinOrb", "orb", orb);
        foreach (string material in new[] { "filled", "spirit" }) AssetBundle.Register("ChitinOrb", material, Paint("orb_" + material));
        foreach (string effect in new[] { "capture", "release" })
        {
            AssetBundle.Register("OrbEffects", effect, Prefab("orb_" + effect, typeof(AudioSource)));
            for (int take = 0; take < 3; take++) AssetBundle.Register("OrbEffects", effect + take, new AudioClip { name = effect + take });
        }
    }

    // A part under a parent, with its components; under an inactive parent, its scripts stay asleep.
    private static GameObject Part(Transform parent, string name, params Type[] components)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(parent, false);
        foreach (Type type in components) part.AddComponent(type);
        return part;
    }

    // What the renderer draws of a prefab: a box of the size in a plain material.
    private static GameObject Model(Transform parent, string name, Vector3 size)
    {
        GameObject model = Part(parent, name, typeof(MeshFilter), typeof(MeshRenderer));
        Mesh mesh = new Mesh { name = name, vertices = Enumerable.Range(0, 8).Select(i => Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))).ToArray() };
        mesh.RecalculateBounds();
        model.GetComponent<MeshFilter>().sharedMesh = mesh;
        model.GetComponent<MeshRenderer>().sharedMaterial = Paint(name);
        return model;
    }

    private static Material Paint(string name) => new Material(new Shader()) { name = name };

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
        drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(null, default, default) };
        drop.m_itemData.m_shared.m_icons[0].name = name;
        Model(prefab.transform, "model", new Vector3(0.3f, 0.1f, 0.2f));
        ObjectDB.instance.m_items.Add(prefab);
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    // A creature prefab and the game foods it eats, from the items already added.
    public GameObject AddCreature(string name, string token, params string[] foods)
    {
        GameObject prefab = Prefab(name, typeof(ZNetView), typeof(CapsuleCollider), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Procreation));
        prefab.GetComponent<Character>().m_name = token;
        prefab.GetComponent<MonsterAI>().m_consumeItems.AddRange(foods.Select(food => ZNetScene.instance.GetPrefab(food).GetComponent<ItemDrop>()));
        Model(prefab.transform, "model", new Vector3(0.8f, 1f, 1.4f));
        ZNetScene.instance.AddPrefab(prefab);
        return prefab;
    }

    // The feed barrel's world: its recipe's items, the hammer's piece table, a workbench, the art its bundle holds, and ground for its food.
    public void AddBarrelParts()
    {
        foreach (string item in new[] { "BarrelRings", "Ectoplasm", "RoundLog", "ElderBark" }) AddItem(item, "$item_" + item.ToLowerInvariant(), 50);
        GameObject hammer = AddItem("Hammer", "$item_hammer", 1);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
        ZNetScene.instance.AddPrefab(Prefab("piece_workbench", typeof(ZNetView), typeof(CraftingStation)));
        GameObject barrel = Prefab("FLG_FeedBarrel", typeof(ZNetView), typeof(Piece), typeof(Container), typeof(WearNTear));
        GameObject body = Model(barrel.transform, "new", Vector3.one);
        body.AddComponent<BoxCollider>();
        body.GetComponent<MeshRenderer>().sharedMaterial = Paint("spirit");
        AssetBundle.Register("FeedLikeGrandma.ElderBarrel", "wood", Paint("wood"));
        barrel.GetComponent<WearNTear>().m_new = body;
        barrel.GetComponent<Piece>().m_icon = Sprite.Create(null, default, default);
        Sprite plain = Sprite.Create(null, default, default);
        plain.name = "plainIcon";
        AssetBundle.Register("FeedLikeGrandma.ElderBarrel", "plainIcon", plain);
        foreach (string asset in new[] { "flg_feedbarrel", "flg_feedbarrel_server" }) AssetBundle.Register("FeedLikeGrandma.ElderBarrel", asset, barrel);
        GameObject ground = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        ground.GetComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
        ground.GetComponent<BoxCollider>().center = Vector3.down * 0.5f;
    }

    // A piece the local player places, as building does: the prefab, then its creator.
    public GameObject Place(string prefabName, Vector3 position)
    {
        GameObject placed = Spawn(prefabName, position);
        if (placed && placed.GetComponent<Piece>() is Piece piece) piece.SetCreator(Player.GetPlayerID());
        return placed;
    }

    // Live scripts of a kind within range of a point, as a player looking around sees them.
    public IEnumerable<T> Around<T>(Vector3 at, float range) where T : MonoBehaviour =>
        Running().OfType<T>().Where(t => Vector3.Distance(t.transform.position, at) <= range);

    // A prefab lies under the inactive holder, so its scripts stay asleep until it is instantiated.
    private GameObject Prefab(string name, params Type[] components) => Part(PrefabHolder.transform, name, components);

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
        string Arg(int index) => words.Length > index ? words[index] : string.Empty;
        int Count() => words.Length > 2 ? int.Parse(words[2]) : 1;
        ItemDrop.ItemData Carried() => Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == Arg(1));
        // The point given after the name (x z, and a height), or just in front of the player.
        Vector3 Spot() => words.Length >= 4 ? new Vector3(float.Parse(words[2]), words.Length > 4 ? float.Parse(words[4]) : 0f, float.Parse(words[3])) : Player.transform.position + Vector3.forward * 2f;
        switch (words[0])
        {
            case "spawn":
                Vector3 at = Spot();
                return Spawn(Arg(1), at) is GameObject spawned ? "Spawned " + spawned.name + " at " + at : "No such prefab.";
            case "give":
                return Give(Arg(1), Count()) ? "Gave " + line.Substring(5) : "No such item.";
            case "tame":
                Nearest()?.SetTamed(true);
                return State();
            case "feed":
            case "use":
                ItemDrop.ItemData food = Carried();
                Character target = Nearest();
                if (food == null) return "No such item in the inventory.";
                Hover(target ? target.gameObject : null);
                Player.UseItem(Player.GetInventory(), food, false);
                return State();
            case "state":
                return State();
            case "equip":
                if (Carried() is not ItemDrop.ItemData tool) return "No such item in the inventory.";
                Equip(tool);
                return State();
            case "press":
                ZInput.SetButton(Arg(1), true);
                Step(1);
                ZInput.SetButton(Arg(1), false);
                return State();
            case "drop":
                if (Carried() is not ItemDrop.ItemData carried) return "No such item in the inventory.";
                ItemDrop.DropItem(carried, carried.m_stack, Player.transform.position + Vector3.forward + Vector3.up, Quaternion.identity);
                Player.GetInventory().RemoveItem(carried);
                return State();
            case "place":
                Vector3 spot = Spot();
                return (Placed = Place(Arg(1), spot)) ? "Placed " + Placed.name + " at " + spot : "No such prefab.";
            case "fill":
                ItemDrop.ItemData stack = Stack(Arg(1), Count());
                if (stack == null || !Placed || !Placed.GetComponent<Container>()) return "Usage: place a container, then fill <item> [count].";
                Placed.GetComponent<Container>().GetInventory().AddItem(stack);
                return Placed.name + " holds " + Placed.GetComponent<Container>().GetInventory().NrOfItems() + " stacks.";
            case "look":
                Vector3 here = Placed ? Placed.transform.position : Player.transform.position;
                IEnumerable<ItemDrop.ItemData> held = Placed && Placed.GetComponent<Container>() is Container box ? box.GetInventory().GetAllItems() : Enumerable.Empty<ItemDrop.ItemData>();
                Transform display = Placed ? Placed.transform.Find("FeedDisplay") : null;
                Transform effects = GameObject.Find("FLG Orb Effects")?.transform;
                return string.Join(Environment.NewLine, held.Select(i => "holds " + i.m_shared.m_name + " x" + i.m_stack)
                    .Concat(Placed && Placed.GetComponent<WearNTear>() is WearNTear wear ? new[] { "made of " + wear.m_new.GetComponent<MeshRenderer>().sharedMaterial?.name } : [])
                    .Concat(display && display.gameObject.activeSelf ? new[] { "shows " + string.Join(", ", display.Cast<Transform>().Select(m => m.name)) } : [])
                    .Concat(effects ? effects.Cast<Transform>().Select(e => "effect " + e.name + " plays " + e.GetComponent<AudioSource>()?.clip?.name) : [])
                    .Concat(Around<ItemDrop>(here, 10f).Select(d => "item " + d.name + " x" + d.m_itemData.m_stack
                        + (d.transform.Find("attach/model/Contents")?.GetComponent<MeshRenderer>() is MeshRenderer inside && inside.enabled ? " holding " + inside.GetComponent<MeshFilter>().sharedMesh?.name : "")))
                    .Concat(Around<Tameable>(here, 10f).Select(t => "creature " + t.name + (t.IsHungry() ? " hungry" : " fed"))));
            case "step":
                Step(words.Length > 1 ? int.Parse(words[1]) : 1);
                return "Time " + Time.time.ToString("F2");
            case "hover":
                Character creature = Nearest();
                EggGrow egg = Around<EggGrow>(Player.transform.position, 10f).OrderBy(Away).FirstOrDefault();
                GameObject near = egg && (!creature || Away(egg) < Away(creature)) ? egg.gameObject : creature?.gameObject;
                if (!near) return "No creature near.";
                Hover(near);
                Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, Arg(1) == "crouch", false, false, false);
                Step(1);
                return HoverHud();
            case "mount":
                return Mount(words.Length > 1 ? words[1] : "Boar") != null ? RideState() : "No such prefab.";
            case "ride":
                return Ride(words.Length > 1 ? int.Parse(words[1]) : 10, words.Length > 2 ? words[2] : string.Empty);
            case "biome":
                Player.AddKnownBiome(new BiomeSector { Biome = Enum.Parse<Heightmap.Biome>(words[1], true) });
                return "Biome " + Player.GetCurrentBiome() + ". " + RideState();
            case "dismount":
                Player.StopDoodadControl();
                return RideState();
            case "restart":
                Stop();
                StartPlugin();
                return "Plug-in restarted.";
            case "orb_craft":
                return CraftOrb() is ItemDrop.ItemData orb ? "Crafted " + Localization.instance.Localize(orb.m_shared.m_name) + "." : "No taming orb recipe.";
            default:
                int before = Terminal.m_chatBuffer.Count;
                if (!Terminal.TryRunCommand(line)) return "Unknown command. " + Help;
                return string.Join(Environment.NewLine, Terminal.m_chatBuffer.Skip(before));
        }
    }

    public bool Give(string itemName, int count) => Stack(itemName, count) is ItemDrop.ItemData item && Player.GetInventory().AddItem(item);

    // A new stack of the item, as a pick-up of its prefab gives it (the prefab's data names the prefab).
    private static ItemDrop.ItemData Stack(string itemName, int count)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = count;
        return item;
    }

    // The creature nearest the player, which the game would show under the crosshair.
    public Character Nearest() => Character.GetAllCharacters().Where(c => c && c != Player && c.gameObject.activeInHierarchy).OrderBy(Away).FirstOrDefault();

    private float Away(Component thing) => Vector3.Distance(thing.transform.position, Player.transform.position);

    // What the game's equip does: the item in the player's hand and in the player's ZDO, which also holds where the player is.
    public void Equip(ItemDrop.ItemData item)
    {
        typeof(Humanoid).GetField("m_rightItem", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Player, item);
        ZDO zdo = Player.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_rightItem, item == null ? 0 : item.m_dropPrefab.name.GetStableHashCode());
        zdo.SetPosition(Player.transform.position);
    }

    public void Hover(GameObject target) => typeof(Player).GetField("m_hovering", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(Player, target);

    // The game's HUD: a root holding the hover text, which its crosshair update fills each frame.
    public Hud AddHud()
    {
        GameObject root = new GameObject("HudRoot", typeof(RectTransform));
        GameObject hoverName = new GameObject("HoverName", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
        hoverName.transform.SetParent(root.transform, false);
        Hud hud = new GameObject("Hud").AddComponent<Hud>();
        hud.m_rootObject = root;
        hud.m_hoverName = hoverName.GetComponent<TMPro.TextMeshProUGUI>();
        return hud;
    }

    // What the HUD shows: the hover text, then each shown row of food icons (icon, quality and value badges) under the root.
    public string HoverHud()
    {
        IEnumerable<Transform> Shown(Transform parent) => parent.Cast<Transform>().Where(t => t.gameObject.activeSelf);
        IEnumerable<string> rows = Shown(Hud.instance.m_rootObject.transform).Where(t => t.name == "FeedLikeGrandmaHoverIcons").SelectMany(Shown)
            .Select(row => row.name + ": " + string.Join(", ", Shown(row).Select(icon => icon.GetComponent<UnityEngine.UI.Image>() is UnityEngine.UI.Image image
                ? image.sprite?.name + " " + string.Join(" ", icon.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text))
                : icon.GetComponent<TMPro.TMP_Text>().text)));
        return string.Join(Environment.NewLine, rows.Prepend(Hud.instance.m_hoverName.text));
    }

    public string State()
    {
        Character target = Nearest();
        Tameable tameable = target ? target.GetComponent<Tameable>() : null;
        string creature = tameable == null ? "No creature near." : $"{target.name}: tamed {target.IsTamed()}, hungry {tameable.IsHungry()}, taming time left {target.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime):F0}, fedDuration {tameable.m_fedDuration}, tamingTime {tameable.m_tamingTime}, level {target.GetLevel()}{Pregnant(target)}.";
        string items = string.Join(", ", Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab?.name + " x" + i.m_stack + (string.IsNullOrEmpty(i.GetIcon()?.texture?.name) ? "" : " icon " + i.GetIcon().texture.name)));
        return creature + " Inventory: " + items + ". Last message: " + Player.LastMessage;
    }

    // Whether the creature carries young, as its breeding keeps it.
    private static string Pregnant(Character target) => target.GetComponent<Procreation>() is Procreation procreation
        ? ", pregnant " + typeof(Procreation).GetMethod("IsPregnant", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(procreation, null) : "";

    // A tame creature of the prefab with a saddle on, which the local player mounts.
    public Sadle Mount(string prefabName)
    {
        GameObject mount = Spawn(prefabName, Player.transform.position + Vector3.forward * 2f);
        if (mount == null) return null;
        mount.GetComponent<Character>().SetTamed(true);
        GameObject saddleObject = new GameObject("Saddle");
        saddleObject.transform.SetParent(mount.transform, false);
        Sadle saddle = saddleObject.AddComponent<Sadle>();
        mount.GetComponent<Tameable>().m_saddle = saddle;
        saddle.Interact(Player, false, false);
        return saddle;
    }

    // Frames of riding forward, walking or running, with a jump or a key held in each.
    public string Ride(int frames, string how)
    {
        ZInput.SetButton(how, true);
        for (int i = 0; i < frames; i++)
        {
            Player.SetControls(Vector3.forward, false, false, false, false, false, false, how == "jump", false, how == "run", false, false);
            Step(1);
        }
        ZInput.SetButton(how, false);
        return RideState();
    }

    public string RideState() => Player.GetDoodadController() is Sadle saddle
        ? $"Riding {saddle.GetCharacter().name}: stamina {saddle.GetStamina():F1}/{saddle.GetMaxStamina():F0}, flying {saddle.GetCharacter().m_flying}. {Player.LastMessage}"
        : "Not riding. " + Player.LastMessage;

    public void Stop() => UnityEngine.Object.Destroy(PluginObject);
}
