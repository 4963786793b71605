/*
 * The host's part: does what BepInEx does (creates the plug-in's component) and what the game does
 * (content, a world, a player, frames), driven by one command a line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ResourcePins.Example;

/// <summary>
/// Each script line becomes one command; objects of the joined world are collected in _session so
/// that Leave can save and destroy them together.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Static, so every Host in the process shares one plug-in component, while each new Host still
    /// sets its own save path.
    /// </summary>
    static Plugin _plugin;
    /// <summary>
    /// A walk of distance d takes ceil(d / (WalkSpeed * Frames.Step)) frames, at least one.
    /// </summary>
    const float WalkSpeed = 10f;
    readonly List<GameObject> _session = new();
    /// <summary>The terrain of the next world joined.</summary>
    WorldGenerator _terrain = new();
    Player _player;

    /// <summary>BepInEx loads the plug-in once per process, with its files under root/BepInEx.</summary>
    public Host(string root)
    {
        Directory.CreateDirectory(root);
        Utils.SetSaveDataPath(root);
        // Later Hosts stop here, so the BepInEx root keeps the first Host's directory.
        if (_plugin != null) return;
        Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
        _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public void RunScript(TextReader input)
    {
        // Runs lines until the reader returns null, then saves and tears down the last world.
        for (var line = input.ReadLine(); line != null; line = input.ReadLine()) Run(line);
        Leave();
    }

    public void Run(string line)
    {
        // Everything from a '#' on is dropped: "walk 10 20 # east" runs as walk 10 20. Only spaces
        // separate words, and runs of spaces give no empty words.
        var hash = line.IndexOf('#');
        var words = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Console.WriteLine("> " + string.Join(" ", words));
        // Missing arguments (IndexOutOfRange), bad numbers (Format), unknown enum names (Argument)
        // and "nothing there" cases (InvalidOperation) print "! verb: message" and the script
        // carries on; any other exception ends RunScript.
        try { Command(words[0], words.Skip(1).ToArray()); }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or InvalidOperationException)
        {
            Console.WriteLine($"! {words[0]}: {e.Message}");
        }
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same in every locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Every command that acts advances one frame; hill, biome, table, language, save, pins, panel,
    /// explored and query do not.
    /// </summary>
    void Command(string verb, string[] a)
    {
        switch (verb)
        {
            // Hill and biome change only the terrain that the next join will use.
            case "hill": _terrain.AddHill(F(a[0]), F(a[1]), F(a[2]), F(a[3])); break;
            case "biome": _terrain.AddBiome(Enum.Parse<Heightmap.Biome>(a[0], true), F(a[1]), F(a[2]), F(a[3])); break;
            case "join": Join(a[0], a.Length > 1 ? a[1] : null); break;
            case "spawn": Spawn(a[0], F(a[1]), F(a[2]), a.Length > 3 ? F(a[3]) : (float?)null); Frames.Next(); break;
            case "walk": Walk(F(a[0]), F(a[1])); break;
            case "wait": Frames.Run(F(a[0])); break;
            case "pick": Pick(F(a[0]), F(a[1])); break;
            case "mine": Mine(F(a[0]), F(a[1])); break;
            case "loot": Loot(F(a[0]), F(a[1])); break;
            // The rest of the line is joined back, so a pin name with spaces can be matched.
            case "unpin": Unpin(string.Join(" ", a)); break;
            // Any word other than "large" selects the small map.
            case "map": Minimap.instance.SetMapMode(a[0] == "large" ? Minimap.MapMode.Large : Minimap.MapMode.Small); Frames.Next(); break;
            case "key": Key(a[0]); break;
            case "click": Row(string.Join(" ", a)).GetComponent<Button>().onClick.Invoke(); Frames.Next(); break;
            case "fold": Row(string.Join(" ", a)).transform.Find("Fold").GetComponent<Button>().onClick.Invoke(); Frames.Next(); break;
            case "wheel": Wheel(F(a[0])); break;
            case "pointer": Pointer(F(a[0]), F(a[1])); break;
            case "table": Table(F(a[0]), F(a[1])); break;
            case "config": Config(a[0], string.Join(" ", a.Skip(1))); break;
            case "language": Localization.instance.SetLanguage(a[0]); break;
            case "save": Save(); break;
            case "pins": Pins(); break;
            case "panel": Panel(); break;
            case "explored": Explored(F(a[0]), F(a[1]), F(a[2])); break;
            case "query": Console.WriteLine(ResourceApi.Query(F(a[0]), F(a[1]), F(a[2]), a.Length > 3 ? a[3] : "")); break;
            default: Console.WriteLine($"! unknown command '{verb}'"); break;
        }
    }

    /// <summary>Enters a world as the game does: network, scene, content, profile, player, map.</summary>
    void Join(string world, string character)
    {
        // The previous world is saved and destroyed first, so joining twice never leaves two sets
        // of singletons.
        Leave();
        // The collected terrain goes live and a fresh generator takes the next script's hills and
        // biomes.
        WorldGenerator.instance = _terrain;
        _terrain = new WorldGenerator();
        ZNet.World = World.GetOrCreate(world);
        var game = Keep(new GameObject("_GameMain"));
        game.AddComponent<ZNet>();
        // The scene gets every prefab, ObjectDB only the items, and the zone system the locations.
        game.AddComponent<ZNetScene>().m_prefabs.AddRange(Content.Prefabs);
        game.AddComponent<ObjectDB>().m_items.AddRange(Content.Items);
        game.AddComponent<ZoneSystem>().m_locations.AddRange(Content.Locations);
        game.AddComponent<Game>();
        // Dedicated mode is set from the command line before any Host exists.
        if (ZNet.instance.IsDedicated())
        {
            // A dedicated server has no character, player or map.
            Console.WriteLine($"[Server] {ZNet.World.m_name} is running.");
            Frames.Next();
            return;
        }
        // A client join needs a character name; without one the ArgumentException carries the
        // usage text.
        Game.instance.SetPlayerProfile(new PlayerProfile(character ?? throw new ArgumentException("join WORLD CHARACTER")));
        game.AddComponent<MessageHud>();
        _player = Keep(new GameObject("Player")).AddComponent<Player>();
        // Ground uses the WorldGenerator.instance set above, so the player starts on the new
        // world's surface at the origin.
        _player.transform.position = Ground(0f, 0f);
        Camera.main = Keep(new GameObject("Main Camera")).AddComponent<Camera>();
        game.AddComponent<GameCamera>();
        game.AddComponent<Minimap>().LoadMapData();
        Console.WriteLine($"[Game] {character} joined {world}.");
        Frames.Next();
    }

    /// <summary>Leaving saves the character and the world, as quitting the game does.</summary>
    public void Leave()
    {
        if (_session.Count == 0) return;
        // Saving must come before the objects go, because Save reaches Game.instance and
        // ZNet.instance, which live on the destroyed game object.
        Save();
        foreach (var go in _session) UnityEngine.Object.Destroy(go);
        _session.Clear();
        ZNet.World = null;
        Camera.main = null;
    }

    GameObject Keep(GameObject go)
    {
        _session.Add(go);
        return go;
    }

    void Save()
    {
        // The null-conditional calls make save do nothing when no world is joined.
        Game.instance?.SavePlayerProfile();
        ZNet.instance?.SaveWorld(true);
    }

    /// <summary>
    /// Ground never lies below the water level, or 30 when there is no zone system: terrain height
    /// 12 under water level 30 gives y = 30.
    /// </summary>
    static Vector3 Ground(float x, float z) => new(x, Math.Max(WorldGenerator.instance.GetHeight(x, z), ZoneSystem.instance?.m_waterLevel ?? 30f), z);

    /// <summary>A prefab or a location (its proxy and what it holds), unless it is there already.</summary>
    void Spawn(string prefab, float x, float z, float? y)
    {
        // An explicit height is used as given, which is how interior parts reach y = 5000.
        var at = y.HasValue ? new Vector3(x, y.Value, z) : Ground(x, z);
        // Location names are checked before prefabs, so a location is never looked up in the
        // scene.
        var location = Content.Locations.FirstOrDefault(l => l.m_prefab.name == prefab);
        if (location != null)
        {
            // The proxy is created once per spot; its parts are still checked one by one below.
            if (Object(at, "LocationProxy") == null) Zdo("LocationProxy", at).Set(ZDOVars.s_location, location.Hash);
            // A crypt spawned at (100, 50) puts chests at (102, 50) and (98, 51) and the stand at
            // (100, 48), all at height 5000.
            foreach (var part in Content.Parts.GetValueOrDefault(prefab, new Content.Part[0]))
                Spawn(part.Prefab, x + part.Dx, z + part.Dz, part.Interior ? 5000f : null);
            return;
        }
        var go = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException($"no prefab {prefab}");
        // An object of the same prefab within 0.1 of the point, in three dimensions, makes the
        // spawn a no-op.
        if (Object(at, prefab) != null) return;
        var zdo = Zdo(prefab, at);
        // Every container starts marked as having its default items and holding Coins and Amber.
        if (go.GetComponent<Container>() != null)
        {
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
            zdo.Set(ZDOVars.s_items, Content.Inventory("Coins", "Amber"));
        }
        // Roots start full, at their maximum level.
        if (go.GetComponent<ResourceRoot>() is { } root) zdo.Set(ZDOVars.s_level, root.m_maxLevel);
    }

    static ZDO Zdo(string prefab, Vector3 at) => ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());

    /// <summary>
    /// Matches on the stable hash of the prefab name and a distance under 0.1.
    /// </summary>
    static ZDO Object(Vector3 at, string prefab)
        => ZDOMan.instance.m_objects.FirstOrDefault(z => z.m_prefab == prefab.GetStableHashCode() && Vector3.Distance(z.m_position, at) < 0.1f);

    /// <summary>The object nearest the point on the ground plane among those the filter takes.</summary>
    static (ZDO zdo, GameObject prefab) Nearest(float x, float z, Func<GameObject, bool> take)
        => ZDOMan.instance.m_objects
            .Select(o => (zdo: o, prefab: ZNetScene.instance.GetPrefab(o.m_prefab)))
            .Where(o => o.prefab != null && take(o.prefab))
            .OrderBy(o => Utils.DistanceXZ(o.zdo.m_position, new Vector3(x, 0f, z)))
            .FirstOrDefault();

    void Walk(float x, float z)
    {
        var from = _player.transform.position;
        // At least one step, so walking to where the player already stands still runs one frame.
        var steps = Math.Max(1, (int)Math.Ceiling(Utils.DistanceXZ(from, new Vector3(x, 0f, z)) / (WalkSpeed * Frames.Step)));
        // The yaw is atan2(dx, dz) in degrees: from the origin, a walk to (0, 10) faces 0 and a
        // walk to (10, 0) faces 90.
        _player.transform.eulerAngles = new Vector3(0f, (float)(Math.Atan2(x - from.x, z - from.z) * 180 / Math.PI), 0f);
        for (var i = 1; i <= steps; i++)
        {
            // Each step lands on the ground at fraction i/steps of the way, and the last step is
            // exactly the target; the starting height is not carried along.
            _player.transform.position = Ground(from.x + (x - from.x) * i / steps, from.z + (z - from.z) * i / steps);
            Frames.Next();
        }
    }

    /// <summary>
    /// The nearest pickable or root is taken at any distance from the point.
    /// </summary>
    void Pick(float x, float z)
    {
        var (zdo, prefab) = Nearest(x, z, p => p.GetComponent<Pickable>() != null || p.GetComponent<ResourceRoot>() != null);
        if (zdo == null) throw new InvalidOperationException("nothing to pick");
        var now = ZNet.instance.GetTime().Ticks;
        if (prefab.GetComponent<ResourceRoot>() != null)
        {
            // A root is emptied by setting its level to 0 and recording when.
            zdo.Set(ZDOVars.s_level, 0f);
            zdo.Set(ZDOVars.s_lastTime, now);
        }
        else
        {
            // A pickable is marked picked with the current time.
            zdo.Set(ZDOVars.s_picked, true);
            zdo.Set(ZDOVars.s_pickedTime, now);
        }
        Console.WriteLine($"[Game] picked {prefab.name}.");
        Frames.Next();
    }

    void Mine(float x, float z)
    {
        // Any object with a known prefab can be mined, chests and creatures included.
        var (zdo, prefab) = Nearest(x, z, _ => true);
        if (zdo == null) throw new InvalidOperationException("nothing to mine");
        // Only a MineRock whose m_removeWhenDestroyed is false stays; MineRock5 deposits and
        // everything else are destroyed.
        var stays = prefab.GetComponent<MineRock>() is { m_removeWhenDestroyed: false };
        if (!stays) ZNetScene.instance.Destroy(zdo);
        Console.WriteLine($"[Game] mined {prefab.name}{(stays ? ", it stays" : "")}.");
        Frames.Next();
    }

    void Loot(float x, float z)
    {
        var (zdo, prefab) = Nearest(x, z, p => p.GetComponent<Container>() != null);
        if (zdo == null) throw new InvalidOperationException("no chest");
        // The chest stays and its inventory becomes the 8-byte empty form.
        zdo.Set(ZDOVars.s_items, Content.Inventory());
        Console.WriteLine($"[Game] emptied {prefab.name}.");
        Frames.Next();
    }

    static string Shown(Minimap.PinData pin) => Localization.instance.Localize(pin.m_name);

    void Unpin(string text)
    {
        // The first pin whose localized name contains the text is removed; the match is
        // case-sensitive.
        var pin = Minimap.instance.m_pins.FirstOrDefault(p => Shown(p).Contains(text)) ?? throw new InvalidOperationException($"no pin '{text}'");
        Minimap.instance.RemovePin(pin);
        Console.WriteLine($"[Game] removed the pin {Shown(pin)}.");
        Frames.Next();
    }

    void Key(string key)
    {
        var shift = key.StartsWith("shift+", StringComparison.OrdinalIgnoreCase);
        // "shift+F" strips the six-character prefix, parses F case-insensitively and holds Left
        // Shift with it.
        var code = Enum.Parse<KeyCode>(shift ? key.Substring(6) : key, true);
        if (shift) Input.Press(KeyCode.LeftShift);
        Input.Press(code);
        // Both keys are held for exactly one frame and then released; releasing Left Shift when it
        // was never pressed is harmless.
        Frames.Next();
        Input.Release(code);
        Input.Release(KeyCode.LeftShift);
    }

    /// <summary>
    /// The panel lives under the large map root, hence the hint in the message.
    /// </summary>
    static Transform PanelRoot() => Minimap.instance.m_largeRoot.transform.Find("ResourcePinsFilterPanel")
        ?? throw new InvalidOperationException("no filter panel: open the large map");

    /// <summary>
    /// Only active rows count, so click, fold and panel all skip hidden rows.
    /// </summary>
    static IEnumerable<GameObject> Rows() => PanelRoot().Find("Viewport").Find("Content").Children()
        .Select(t => t.gameObject).Where(g => g.activeSelf);

    static GameObject Row(string text) => Rows().FirstOrDefault(r => Text(r, "Name").Contains(text))
        ?? throw new InvalidOperationException($"no row '{text}'");

    /// <summary>
    /// Gives "" when the child or its text component is missing, so Contains checks never see null.
    /// </summary>
    static string Text(GameObject go, string child) => go.transform.Find(child)?.GetComponent<TMP_Text>()?.text ?? "";

    void Panel()
    {
        var panel = PanelRoot();
        var content = (RectTransform)panel.Find("Viewport").Find("Content");
        Console.WriteLine($"panel: scroll {content.anchoredPosition.y:0}, height {((RectTransform)panel).sizeDelta.y:0}");
        foreach (var row in Rows())
        {
            var fold = row.transform.Find("Fold");
            var icon = row.transform.Find("Icon").GetComponent<Image>().sprite;
            // A row is starred when its background has any alpha, and shows its fold text only
            // when the fold button is active.
            Console.WriteLine($"  {(row.GetComponent<Image>().color.a > 0 ? "*" : " ")} {(fold.gameObject.activeSelf ? Text(fold.gameObject, "Text") : " ")} "
                + $"{Text(row, "Name")} ({Text(row, "Count")}) [{icon?.name}]");
        }
        var legend = Minimap.instance.m_smallRoot.transform.Find("ResourcePinsLegend");
        Console.WriteLine("legend: " + (legend != null && legend.gameObject.activeSelf ? Text(legend.gameObject, "Text") : "(none)"));
    }

    void Wheel(float delta)
    {
        var rect = ((RectTransform)PanelRoot()).ScreenRect();
        // The pointer is put at the panel's centre so the wheel event lands on it.
        ZInput.pointerPosition = new Vector3(rect.x + rect.width / 2, rect.y + rect.height / 2);
        ZInput.MouseActive = true;
        ZInput.Wheel = delta;
        Frames.Next();
        // The wheel delta is reset after one frame so it is not applied again.
        ZInput.Wheel = 0f;
        Console.WriteLine($"[Game] map zoom {Minimap.instance.m_largeZoom:0.00}.");
    }

    void Pointer(float x, float z)
    {
        // Puts the pointer over the world point on the map, and the biome label is read after one
        // frame.
        ZInput.pointerPosition = Minimap.instance.WorldToScreenPoint(new Vector3(x, 0f, z));
        ZInput.MouseActive = true;
        Frames.Next();
        var text = Minimap.instance.m_biomeNameLarge.text;
        Console.WriteLine($"[Game] biome at {x} {z}: {(text.Length > 0 ? text : "(blank)")}");
    }

    void Table(float x, float z)
    {
        var (zdo, _) = Nearest(x, z, p => p.name == "piece_cartographytable");
        if (zdo == null) throw new InvalidOperationException("no cartography table");
        // Writes this client's shared map data into the table and reads the pins back out of it.
        zdo.Set(ZDOVars.s_data, Minimap.instance.GetSharedMapData());
        var pins = Minimap.ReadSharedPins(zdo.GetByteArray(ZDOVars.s_data));
        Console.WriteLine($"[Game] the table holds {pins.Count} pins" + string.Concat(pins.Select(p => $"; {Shown(p)}")));
    }

    void Config(string name, string value)
    {
        // The name is split at its first dot into section and key; with no dot, Substring(0, -1)
        // throws an ArgumentOutOfRangeException, which Run reports.
        var dot = name.IndexOf('.');
        var entry = _plugin.Config[name.Substring(0, dot), name.Substring(dot + 1)] ?? throw new ArgumentException($"no setting {name}");
        entry.SetSerializedValue(value);
        Console.WriteLine($"[Config] {name} = {entry.GetSerializedValue()}");
        Frames.Next();
    }

    void Pins()
    {
        foreach (var pin in Minimap.instance.m_pins)
        {
            // A pin without a UI element counts as shown.
            var shown = pin.m_uiElement == null || pin.m_uiElement.gameObject.activeSelf;
            var name = pin.m_NamePinData?.PinNameGameObject;
            Console.WriteLine($"  {pin.m_type} \"{Shown(pin)}\" ({pin.m_pos.x:0}, {pin.m_pos.z:0}){(pin.m_checked ? " X" : "")} "
                + (shown ? "shown" : "hidden") + (name != null && !name.activeSelf ? ", name hidden" : ""));
        }
    }

    void Explored(float x, float z, float radius)
    {
        var map = Minimap.instance;
        var counts = new int[3];
        // Each pixel's world position is (index - size/2) * pixelSize on each axis, with integer
        // halving of the size.
        for (var py = 0; py < map.m_textureSize; py++)
            for (var px = 0; px < map.m_textureSize; px++)
            {
                var at = new Vector3((px - map.m_textureSize / 2) * map.m_pixelSize, 0f, (py - map.m_textureSize / 2) * map.m_pixelSize);
                // The radius is at least half a pixel, so radius 0 still counts a pixel whose
                // centre is the point; counts is indexed by explored state 0, 1 or 2.
                if (Utils.DistanceXZ(at, new Vector3(x, 0f, z)) <= Math.Max(radius, map.m_pixelSize / 2)) counts[map.ExploredState(px, py)]++;
            }
        Console.WriteLine($"explored round {x} {z}: {counts[2]} walked, {counts[1]} seen, {counts[0]} unexplored");
    }
}

static class TransformExtensions
{
    public static IEnumerable<Transform> Children(this Transform t)
    {
        // Yields children lazily, by index, as they are when enumerated.
        for (var i = 0; i < t.childCount; i++) yield return t.GetChild(i);
    }
}
