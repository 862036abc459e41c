// The host's world: does the loader's part (loading the plug-in) and the game's part (the world, its
// content and the local player) with the stand-ins in stubs/, and runs the lines a user types.
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using Cysara.EasyAutoHarvest;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Keeps the Terminal it was woken with, so Run can pass on any line that is not a host command.
/// </summary>
public sealed class World
{
    private Terminal console;

    /// <summary>
    /// Options: --dir DIR (the game folder), --server PORT [--admin ID]..., --connect HOST:PORT
    /// [--id ID], --no-plugin, --loaded GUID.
    /// </summary>
    public static World Start(params string[] args)
    {
        // Returns the word after the first occurrence of name, or null when name is absent or
        // last; for "--server 2456 --admin a", Option("--server") is "2456".
        string Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        Paths.GameRootPath = Option("--dir") ?? Directory.GetCurrentDirectory();
        // Cleared first so only this plug-in and any --loaded GUID count as loaded in this world.
        Chainloader.PluginInfos.Clear();
        if (Option("--loaded") is string other)
            Chainloader.MarkLoaded(other);
        // Loaded before any world object is made, so whatever it sets up in its Awake is in place
        // when they wake.
        if (!args.Contains("--no-plugin"))
            Chainloader.Load<Plugin>();

        var prefabs = new List<GameObject>();
        // Every prefab made here goes into the list that becomes ZNetScene.m_prefabs, so GetPrefab
        // can find it by name.
        GameObject Prefab(string name)
        {
            var prefab = new GameObject(name, asset: true);
            prefabs.Add(prefab);
            return prefab;
        }
        GameObject Item(string name, float weight)
        {
            var item = Prefab(name);
            // Stacks hold up to 50, and weight is per unit: a full stack of Stone at 10 weighs
            // 500.
            item.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50, m_weight = weight };
            return item;
        }
        GameObject Resource(string name)
        {
            var resource = Prefab(name);
            resource.AddComponent<ZNetView>();
            return resource;
        }

        var spot = Resource("MushroomSpot");
        spot.AddComponent<SphereCollider>().radius = .3f;
        spot.AddComponent<Pickable>().m_itemPrefab = Item("Mushroom", .1f);
        var bush = Resource("BerryBush");
        bush.AddComponent<BoxCollider>();
        var berries = bush.AddComponent<Pickable>();
        berries.m_itemPrefab = Item("Berries", .1f);
        // A pick drops 3 Berries: ScaleDrops keeps the amount, and Max(1, 3) is 3.
        berries.m_amount = 3;
        var piece = Resource("FlintPiece");
        piece.AddComponent<BoxCollider>().size = new Vector3(.3f, .3f, .3f);
        // PickableItem takes the ItemDrop component, not the GameObject.
        piece.AddComponent<PickableItem>().m_itemPrefab = Item("Flint", .5f).GetComponent<ItemDrop>();
        Item("Stone", 10f);
        // With its centre at y 1 and a height of 2, the box runs from y 0 to 2 above the position
        // it is spawned at.
        var boulder = Prefab("Boulder").AddComponent<BoxCollider>();
        boulder.center = new Vector3(0f, 1f, 0f);
        boulder.size = new Vector3(2f, 2f, 2f);
        // The default radius is 5, so a spawned Ward denies points within 5 units of it.
        Prefab("Ward").AddComponent<PrivateArea>();

        // The world wakes once its fields are set: the network, the content, the game, the HUD
        // and the console, then the local player.
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        var net = main.AddComponent<ZNet>();
        net.m_dedicated = Option("--server") != null;
        // Without --server the port is 0 and m_dedicated is false, so no listener starts.
        net.m_listenPort = int.Parse(Option("--server") ?? "0");
        net.m_connectTo = Option("--connect");
        net.m_playerId = Option("--id") ?? net.m_playerId;
        // Zip pairs each argument with the next, so "--admin a --admin b" gives [a, b], and a
        // trailing --admin adds nothing.
        net.m_adminList = args.Zip(args.Skip(1)).Where(pair => pair.First == "--admin").Select(pair => pair.Second).ToList();
        main.AddComponent<ZNetScene>().m_prefabs = prefabs;
        main.AddComponent<Game>();
        main.AddComponent<Hud>();
        var world = new World { console = main.AddComponent<Terminal>() };
        main.SetActive(true);
        // A dedicated server has no local player, so Player.m_localPlayer stays unset there.
        if (!net.m_dedicated)
        {
            var player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            player.AddComponent<Player>();
        }
        return world;
    }

    /// <summary>Runs one typed line: a host command, else a line for the game's console.</summary>
    public void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Reads three numbers from index on as x, y, z; "spawn Ward 1 0 2" places the ward at (1,
        // 0, 2).
        Vector3 At(int index) => new Vector3(Number(words[index]), Number(words[index + 1]), Number(words[index + 2]));
        // Null without a local player, so give and inventory throw there, and Program prints the
        // error.
        var inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        switch (words.FirstOrDefault())
        {
            case "spawn":
                Object.Instantiate(ZNetScene.instance.GetPrefab(words[1])).transform.position = At(2);
                break;
            case "move":
                Player.m_localPlayer.transform.position = At(1);
                break;
            case "key":
                foreach (string key in words.Skip(1))
                    Input.Press(Enum.Parse<KeyCode>(key));
                break;
            case "give":
                // Cloned so setting the stack leaves the prefab's own item data unchanged.
                var item = ZNetScene.instance.GetPrefab(words[1]).GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = int.Parse(words[2]);
                // AddItem adds nothing unless the whole stack fits: "give Stone 120" into an empty
                // inventory fills 50, 50 and 20 across three slots.
                Console.WriteLine(inventory.AddItem(item) ? "Given." : "No room.");
                break;
            case "inventory":
                foreach (var stack in inventory.GetAllItems())
                    Console.WriteLine(stack.m_shared.m_name + " " + stack.m_stack);
                Console.WriteLine("Total weight: " + inventory.GetTotalWeight().ToString(CultureInfo.InvariantCulture));
                break;
            // An empty or all-space line has no first word.
            case null:
                break;
            default:
                console.TryRunCommand(line);
                break;
        }
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same in every locale.
    /// </summary>
    public static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Leaves the world: the network shuts down, then every object goes.</summary>
    public void Stop()
    {
        // The network shuts down while objects still exist, so code hooked onto Shutdown can still
        // reach them.
        ZNet.instance.Shutdown();
        Engine.Clear();
    }
}
