// The host: builds the scenes that a Unity editor would hold, runs the player loop of the stand-in in
// stubs/ and turns typed commands into input. What the game does, its own classes in src/ do.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

// Registers a builder for the Menu and Game scenes, loads Menu and prints its state, then reads
// one command per line until input ends or the menu's exit asks the application to quit. Each line
// is split on spaces and handed to Scenes.Command, which plays it as input and runs frames; an
// accepted command reprints the state, a rejected one prints the usage. Scenes keeps static
// references to the objects each build makes, so Command and Print can reach them between frames,
// and a rebuild of a scene replaces them.
Scenes.Register();
SceneManager.LoadScene("Menu");
Scenes.Print();
string line;
// quitRequested is tested before ReadLine, so no further line is read once exit has been run; a
// null from ReadLine (end of input) also ends the loop.
while (!Application.quitRequested && (line = Console.ReadLine()) != null)
{
    if (Scenes.Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))) { if (!Application.quitRequested) Scenes.Print(); }
    else Console.WriteLine("usage: walk X Z | wait S | key K | drag DX DY | scroll V | start | exit (start and exit in the menu)");
}

public static class Scenes
{
    /// <summary>
    /// Dt is the fixed frame step in seconds; at WalkSpeed units per second the player moves 5 ×
    /// 0.02 = 0.1 units each frame of a walk.
    /// </summary>
    public const float Dt = 0.02f, WalkSpeed = 5f;
    public static Menu menu;
    public static Dictionary<ResourceType, StockManager> stocks = new Dictionary<ResourceType, StockManager>();
    public static GameObject player, camera, building, window, dialog, cloud;
    public static TextMeshProUGUI coinText, statusText;

    public static void Register()
    {
        // The Menu scene is a single Menu object told to load "Game"; the static menu field lets
        // the start and exit commands reach it.
        SceneManager.AddScene("Menu", () => (menu = new GameObject("Menu").AddComponent<Menu>()).scene = "Game");
        SceneManager.AddScene("Game", BuildGame);
    }

    /// <summary>
    /// Runs inside SceneManager.LoadScene while waking is held back, so the behaviours added here
    /// get Awake only after the whole scene is built, with the fields set below already in place.
    /// </summary>
    static void BuildGame()
    {
        player = Place("Player", 0, 0, new Vector3(1, 1, 1), false);
        player.tag = "Player";
        player.AddComponent<PlayerInventory>().capacity = 5;

        // Wood and Stone get mirrored set-ups at x = -10 and x = 10, both at z = 10, each with its
        // own stock, spawner, inactive block template and collection zone.
        foreach (var (type, x) in new[] { (ResourceType.Wood, -10f), (ResourceType.Stone, 10f) })
        {
            var stock = Place(type + "Stock", x, 10, null, false);
            var manager = stocks[type] = stock.AddComponent<StockManager>();
            var prefab = Place(type + "Block", 0, 0, new Vector3(1, 1, 1), false);
            prefab.SetActive(false); // a template, as a prefab asset is: it is no live block
            prefab.AddComponent<Block>();
            var spawner = stock.AddComponent<BlockSpawner>();
            spawner.stockManager = manager;
            spawner.resourceType = type;
            spawner.blockPrefab = prefab;
            spawner.spawnInterval = 0.5f;
            // With StockManager's default 3 columns, 2 rows and 1.5 spacing, slots sit 0, 1.5 and
            // 3 along x and 0 and 1.5 along z from the stock, so the offset (1.5, 0.75) centres
            // this 7 by 6 trigger on that grid.
            Place(type + "Zone", x + 1.5f, 10.75f, new Vector3(7, 2, 6), true).AddComponent<CollectionZone>().resourceType = type;
        }

        var delivery = Place("DeliveryZone", 10, -10, new Vector3(4, 2, 4), true).AddComponent<DeliveryZone>();
        delivery.deliveryTarget = delivery.transform;
        delivery.prices.Add(new ResourcePrice { type = ResourceType.Wood, value = 10 });
        delivery.prices.Add(new ResourcePrice { type = ResourceType.Stone, value = 15 });
        // The static coinText and statusText let Print show what the zone and the site write into
        // them.
        delivery.coinText = coinText = new GameObject("CoinText").AddComponent<TextMeshProUGUI>();
        coinText.text = "0";

        var site = Place("ConstructionSite", -10, -10, new Vector3(4, 2, 4), true).AddComponent<ConstructionSite>();
        site.requirements.Add(new ConstructionSite.ResourceRequirement { type = ResourceType.Wood, requiredAmount = 3 });
        site.requirements.Add(new ConstructionSite.ResourceRequirement { type = ResourceType.Stone, requiredAmount = 2 });
        // The finished building starts inactive at the site's position; Print reports its
        // activeSelf.
        site.finishedBuildingPrefab = building = Place("Building", -10, -10, null, false);
        building.SetActive(false);
        site.statusText = statusText = new GameObject("StatusText").AddComponent<TextMeshProUGUI>();

        var npc = Place("NPC", 0, 20, new Vector3(3, 2, 3), true).AddComponent<Dialog>();
        // Window, Dialog and Cloud are children that start inactive, so Print's activeSelf shows
        // which of them are on at each step.
        npc.Window = window = Child(npc.gameObject, "Window");
        npc.dialog = dialog = Child(npc.gameObject, "Dialog");
        npc.cloud = cloud = Child(npc.gameObject, "Cloud");

        // The camera has no collider, so it takes no part in trigger checks; it starts 5 up and 5
        // back from the origin.
        camera = Place("Camera", 0, -5, null, false, 5);
        camera.AddComponent<CameraFollow>().target = player.transform;
        // It stands between the player and the camera when the player walks to (25, 0).
        Place("Wall", 25, -16, new Vector3(11, 60, 28), false, 30);
    }

    /// <summary>
    /// Sets the object at (x, y, z); a non-null box adds a BoxCollider of that size, solid or
    /// trigger, and null leaves the object without any collider.
    /// </summary>
    static GameObject Place(string name, float x, float z, Vector3? box, bool trigger, float y = 0)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, y, z);
        if (box != null)
        {
            var collider = go.AddComponent<BoxCollider>();
            collider.size = box.Value;
            collider.isTrigger = trigger;
        }
        return go;
    }

    /// <summary>
    /// The child starts inactive, so waking its parent skips it and its activeSelf stays false
    /// until something switches it on.
    /// </summary>
    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// Runs round(seconds / Dt) frames: wait 1 gives 50 frames, and since Math.Round takes halves
    /// to even, wait 0.03 gives 2 and wait 0.01 gives none.
    /// </summary>
    public static void Frames(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / Dt); i++) PlayerLoop.RunFrame(Dt);
    }

    /// <summary>
    /// Moves the player straight toward (x, 0, z) by 0.1 before each frame and stops once
    /// MoveTowards lands on the target, which it does when the rest is within one step: from the
    /// origin, walk 0.25 0 takes steps of 0.1, 0.1 and 0.05, so 3 frames. The position is set
    /// directly, so nothing on the way halts the walk.
    /// </summary>
    public static void Walk(float x, float z)
    {
        var target = new Vector3(x, 0, z);
        while (Vector3.Distance(player.transform.position, target) > 0f)
        {
            player.transform.position = Vector3.MoveTowards(player.transform.position, target, WalkSpeed * Dt);
            PlayerLoop.RunFrame(Dt);
        }
    }

    /// <summary>
    /// Each argument after the verb becomes a float, or NaN if it is not a finite invariant-culture
    /// number; the verb and the word count form the switch key, so "walk 3 4" becomes "walk 3". A
    /// wrong count, a bad number or an empty line (" 0") matches no case and returns false.
    /// </summary>
    public static bool Command(string[] a)
    {
        var n = a.Skip(1).Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && float.IsFinite(v) ? v : float.NaN).ToArray();
        bool numbers = n.All(float.IsFinite), inMenu = SceneManager.activeScene == "Menu";
        switch ((a.FirstOrDefault() ?? "") + " " + a.Length)
        {
            // Walking needs the Game scene, where player exists.
            case "walk 3" when numbers && SceneManager.activeScene == "Game": Walk(n[0], n[1]); return true;
            case "wait 2" when numbers && n[0] >= 0: Frames(n[0]); return true;
            // Key names match case-insensitively; IsDefined turns away numeric strings such as "7"
            // that Enum.TryParse accepts. The press lasts one frame, as Input clears keys at the
            // frame's end.
            case "key 2" when Enum.TryParse(a[1], true, out KeyCode key) && Enum.IsDefined(key):
                Input.PressKey(key);
                PlayerLoop.RunFrame(Dt);
                return true;
            // Holds mouse button 1 with the drag as one frame's Mouse X and Mouse Y axes, then
            // releases it for a second frame, by which time the axes are already cleared.
            case "drag 3" when numbers:
                Input.SetMouseButton(1, true);
                Input.SetAxis("Mouse X", n[0]);
                Input.SetAxis("Mouse Y", n[1]);
                PlayerLoop.RunFrame(Dt);
                Input.SetMouseButton(1, false);
                PlayerLoop.RunFrame(Dt);
                return true;
            case "scroll 2" when numbers:
                Input.SetAxis("Mouse ScrollWheel", n[0]);
                PlayerLoop.RunFrame(Dt);
                return true;
            // start and exit use the Menu built by the Menu scene, hence the inMenu guard.
            case "start 1" when inMenu: menu.StartGame(); return true;
            case "exit 1" when inMenu: menu.ExitGame(); return true;
        }
        return false;
    }

    /// <summary>
    /// Outside the Game scene only the scene name is printed, as the other static references belong
    /// to the Game build.
    /// </summary>
    public static void Print()
    {
        Console.WriteLine("scene: " + SceneManager.activeScene);
        if (SceneManager.activeScene != "Game") return;
        var inventory = player.GetComponent<PlayerInventory>();
        // Lists both types even at zero, e.g. "Wood 0, Stone 2".
        string Count(IEnumerable<Block> blocks) => string.Join(", ", new[] { ResourceType.Wood, ResourceType.Stone }.Select(t => $"{t} {blocks.Count(b => b.resourceType == t)}"));
        Console.WriteLine($"player: {player.transform.position}, carrying {Count(inventory.GetCarriedBlocks())}, money {inventory.money}");
        Console.WriteLine($"in stock: {Count(Block.AllBlocks.Where(b => b.currentState == Block.BlockState.InStock))}");
        Console.WriteLine($"coins: {coinText.text}");
        // The status text may span several lines; they are joined with commas to keep the output
        // on one line.
        Console.WriteLine($"site: {statusText.text.Trim().Replace("\n", ", ")}; building active: {building.activeSelf}");
        Console.WriteLine($"npc: window {window.activeSelf}, dialog {dialog.activeSelf}, cloud {cloud.activeSelf}");
        Console.WriteLine($"camera: {camera.transform.position}");
    }
}
