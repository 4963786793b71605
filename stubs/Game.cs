/*
 * Stand-in for the game's own classes, not the game: the minimap with its pins, explored bit arrays
 * and textures, the player and camera, the content components that prefabs carry, the object
 * database, zone locations, the world generator's terrain and biomes, localization, the top-left
 * messages and the player profile that saves the character's map. Also Splatform's user id. Data
 * sits in plain lists, dictionaries and files. Methods the plug-in patches are NoInlining.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { Small, Large }
    /// <summary>
    /// This stub has only these five values; the game's enum has further pin types, such as Death
    /// and Bed.
    /// </summary>
    public enum PinType { Icon0 = 0, Icon1 = 1, Icon2 = 2, Icon3 = 3, Icon4 = 6 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
        public RectTransform m_uiElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    const int MapVersion = 1;

    public int m_textureSize = 512;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 100f;
    public MapMode m_mode = MapMode.Small;
    public float m_largeZoom = 1f;
    public GameObject m_largeRoot, m_smallRoot;
    public TextMeshProUGUI m_biomeNameLarge, m_biomeNameSmall;
    public List<SpriteData> m_icons = new();
    public List<PinData> m_pins = new();
    BitArray m_explored, m_exploredOthers;
    Texture2D m_fogTexture, m_heightTexture;

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        m_heightTexture = new Texture2D(m_textureSize, m_textureSize);
        var world = WorldGenerator.instance;
        for (var y = 0; y < m_textureSize; y++)
            for (var x = 0; x < m_textureSize; x++)
            {
                m_fogTexture.SetPixel(x, y, new Color(1f, 1f, 1f));
                var p = PixelToWorld(x, y);
                m_heightTexture.SetPixel(x, y, new Color(world != null ? world.GetHeight(p.x, p.z) : 0f, 0f, 0f));
            }
        // The large map fills the screen, the small one is 300 square in the top-right corner.
        m_largeRoot = Root("large", Vector2.zero, Vector2.zero, Vector2.zero);
        m_smallRoot = Root("small", Vector2.one, Vector2.one, new Vector2(300f, 300f));
        m_biomeNameLarge = Label(m_largeRoot);
        m_biomeNameSmall = Label(m_smallRoot);
        foreach (PinType type in Enum.GetValues(typeof(PinType)))
            m_icons.Add(new SpriteData { m_name = type, m_icon = new Sprite { name = "pin " + type } });
        SetMapMode(MapMode.Small);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    GameObject Root(string name, Vector2 anchorMin, Vector2 pivot, Vector2 size)
    {
        var go = new GameObject(name + "Map", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = anchorMin;
        rect.anchorMax = Vector2.one;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        return go;
    }

    static TextMeshProUGUI Label(GameObject root)
    {
        var go = new GameObject("Biome", typeof(RectTransform));
        go.transform.SetParent(root.transform, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = new TMP_FontAsset { name = "Norse" };
        text.fontSharedMaterial = new Material();
        return text;
    }

    void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null) UpdateExplore(Time.deltaTime, player);
        if (m_mode == MapMode.Large)
        {
            // The wheel zooms the large map.
            var wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom - wheel * 0.1f, 0.05f, 1f);
        }
        UpdatePins();
        if (player != null) UpdateBiome(player);
    }

    /// <summary>The host opens and closes the large map; each map draws its own pin elements.</summary>
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        foreach (var pin in m_pins) DestroyPinElements(pin);
    }

    static void DestroyPinElements(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData?.PinNameGameObject != null) Destroy(pin.m_NamePinData.PinNameGameObject);
        pin.m_uiElement = null;
        pin.m_NamePinData = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        DestroyPinElements(pin);
        m_pins.Remove(pin);
    }

    /// <summary>Gives each pin its element on the open map, and a name label that DelayActivation shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        var root = m_mode == MapMode.Large ? m_largeRoot : m_smallRoot;
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement != null) continue;
            var element = new GameObject("pin", typeof(RectTransform));
            element.transform.SetParent(root.transform, false);
            element.AddComponent<Image>().sprite = m_icons.FirstOrDefault(i => i.m_name == pin.m_type)?.m_icon;
            pin.m_uiElement = (RectTransform)element.transform;
            if (string.IsNullOrEmpty(pin.m_name)) continue;
            var label = new GameObject("name", typeof(RectTransform));
            label.transform.SetParent(element.transform, false);
            var text = label.AddComponent<TextMeshProUGUI>();
            text.text = Localization.instance.Localize(pin.m_name);
            label.SetActive(false);
            pin.m_NamePinData = new PinNameData { PinNameText = text, PinNameGameObject = label };
            StartCoroutine(DelayActivation(label, 0.1f));
        }
    }

    public IEnumerator DelayActivation(GameObject go, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (go != null) go.SetActive(true);
    }

    /// <summary>The game's own exploring: a circle round the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        // The dt argument is ignored and exploring runs every frame. The game adds dt to a timer
        // and explores only once each interval has passed.
        var p = player.transform.position;
        var r = (int)Math.Ceiling(m_exploreRadius / m_pixelSize);
        var cx = (int)Math.Round(p.x / m_pixelSize + m_textureSize / 2);
        var cy = (int)Math.Round(p.z / m_pixelSize + m_textureSize / 2);
        var any = false;
        for (var y = cy - r; y <= cy + r; y++)
            for (var x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize
                    && Vector3.Distance(PixelToWorld(x, y), new Vector3(p.x, 0f, p.z)) <= m_exploreRadius)
                    any |= Explore(x, y);
        if (any) m_fogTexture.Apply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y)
    {
        var i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        m_fogTexture.SetPixel(x, y, new Color(0f, m_fogTexture.GetPixel(x, y).g, 0f));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExploreOthers(int x, int y)
    {
        var i = y * m_textureSize + x;
        if (m_exploredOthers[i]) return false;
        m_exploredOthers[i] = true;
        m_fogTexture.SetPixel(x, y, new Color(m_fogTexture.GetPixel(x, y).r, 0f, 0f));
        return true;
    }

    /// <summary>Whether a pixel is walked (2), seen only (1) or unexplored (0), for the host.</summary>
    public int ExploredState(int x, int y) => m_explored[y * m_textureSize + x] ? 2 : m_exploredOthers[y * m_textureSize + x] ? 1 : 0;

    Vector3 PixelToWorld(int x, int y) => new((x - m_textureSize / 2) * m_pixelSize, 0f, (y - m_textureSize / 2) * m_pixelSize);

    /// <summary>The large map shows the world round its centre, the whole map's height at zoom 1.</summary>
    float MetresPerScreenPixel => m_textureSize * m_pixelSize * m_largeZoom / Screen.height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 ScreenToWorldPoint(Vector3 screen)
        => new((screen.x - Screen.width / 2f) * MetresPerScreenPixel, 0f, (screen.y - Screen.height / 2f) * MetresPerScreenPixel);

    public Vector3 WorldToScreenPoint(Vector3 world)
        => new(world.x / MetresPerScreenPixel + Screen.width / 2f, world.z / MetresPerScreenPixel + Screen.height / 2f, 0f);

    /// <summary>The biome under the pointer on the large map, under the player on the small one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome(Player player)
    {
        if (WorldGenerator.instance == null) return;
        var large = m_mode == MapMode.Large;
        var at = large ? ScreenToWorldPoint(ZInput.IsMouseActive() ? ZInput.pointerPosition : new Vector3(Screen.width / 2, Screen.height / 2))
                       : player.transform.position;
        var text = Localization.instance.Localize("$biome_" + WorldGenerator.instance.GetBiome(at).ToString().ToLower());
        (large ? m_biomeNameLarge : m_biomeNameSmall).text = text;
    }

    /// <summary>What a cartography table takes: gzip of version, pixel count, a byte a pixel, the pins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetSharedMapData()
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(new GZipStream(ms, CompressionMode.Compress)))
        {
            w.Write(MapVersion);
            w.Write(m_explored.Length);
            for (var i = 0; i < m_explored.Length; i++) w.Write((byte)(m_explored[i] || m_exploredOthers[i] ? 1 : 0));
            WritePins(w);
        }
        return ms.ToArray();
    }

    /// <summary>The pins a cartography table's data holds, for the host to show.</summary>
    public static List<PinData> ReadSharedPins(byte[] data)
    {
        using var r = new BinaryReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress));
        r.ReadInt32();
        r.ReadBytes(r.ReadInt32());
        return ReadPins(r);
    }

    void WritePins(BinaryWriter w)
    {
        var saved = m_pins.Where(p => p.m_save).ToList();
        w.Write(saved.Count);
        foreach (var p in saved)
        {
            w.Write(p.m_name ?? "");
            w.Write((int)p.m_type);
            w.Write(p.m_pos.x); w.Write(p.m_pos.y); w.Write(p.m_pos.z);
            w.Write(p.m_checked);
            w.Write(p.m_ownerID);
        }
    }

    static List<PinData> ReadPins(BinaryReader r)
    {
        var pins = new List<PinData>();
        for (var n = r.ReadInt32(); n > 0; n--)
            pins.Add(new PinData
            {
                m_name = r.ReadString(), m_type = (PinType)r.ReadInt32(),
                m_pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                m_checked = r.ReadBoolean(), m_ownerID = r.ReadInt64(), m_save = true,
            });
        return pins;
    }

    /// <summary>Puts the explored bits and saved pins into the profile for this world.</summary>
    public void SaveMapData()
    {
        var profile = Game.instance?.GetPlayerProfile();
        if (profile == null || ZNet.World == null) return;
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write(m_textureSize);
            w.Write(Bytes(m_explored));
            w.Write(Bytes(m_exploredOthers));
            WritePins(w);
        }
        profile.SetMapData(ZNet.World.m_uid, ms.ToArray());
    }

    static byte[] Bytes(BitArray bits)
    {
        var bytes = new byte[(bits.Length + 7) / 8];
        bits.CopyTo(bytes, 0);
        return bytes;
    }

    /// <summary>Reads the character's map of this world back: explored bits and pins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadMapData()
    {
        var data = ZNet.World != null ? Game.instance?.GetPlayerProfile()?.GetMapData(ZNet.World.m_uid) : null;
        if (data == null) return;
        using var r = new BinaryReader(new MemoryStream(data));
        if (r.ReadInt32() != m_textureSize) return;
        var length = (m_explored.Length + 7) / 8;
        m_explored = new BitArray(r.ReadBytes(length)) { Length = m_textureSize * m_textureSize };
        m_exploredOthers = new BitArray(r.ReadBytes(length)) { Length = m_textureSize * m_textureSize };
        m_pins.AddRange(ReadPins(r));
        for (var i = 0; i < m_explored.Length; i++)
            if (m_explored[i] || m_exploredOthers[i])
                m_fogTexture.SetPixel(i % m_textureSize, i / m_textureSize, new Color(m_explored[i] ? 0f : 1f, m_exploredOthers[i] ? 0f : 1f, 0f));
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    PlayerProfile m_playerProfile;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    /// <summary>Saves the character: the map goes into the profile, the profile to its file.</summary>
    public void SavePlayerProfile()
    {
        if (Minimap.instance != null) Minimap.instance.SaveMapData();
        m_playerProfile?.Save();
    }
}

/// <summary>A character file: the name and one map a world, in characters/NAME.fch.</summary>
public class PlayerProfile
{
    readonly string m_playerName;
    readonly Dictionary<long, byte[]> m_worldMaps = new();

    /// <summary>
    /// The file holds only the name and the per-world maps, not the rest of the game's character
    /// file, so this stub cannot read the game's own .fch files.
    /// </summary>
    public PlayerProfile(string name)
    {
        m_playerName = name;
        if (!File.Exists(FilePath)) return;
        using var r = new BinaryReader(File.OpenRead(FilePath));
        r.ReadString();
        for (var n = r.ReadInt32(); n > 0; n--) m_worldMaps[r.ReadInt64()] = r.ReadBytes(r.ReadInt32());
    }

    string FilePath => Path.Combine(Utils.GetSaveDataPath(), "characters", m_playerName + ".fch");
    public string GetName() => m_playerName;
    public byte[] GetMapData(long world) => m_worldMaps.TryGetValue(world, out var data) ? data : null;
    public void SetMapData(long world, byte[] data) => m_worldMaps[world] = data;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        using (var w = new BinaryWriter(File.Create(FilePath)))
        {
            w.Write(m_playerName);
            w.Write(m_worldMaps.Count);
            foreach (var (world, data) in m_worldMaps) { w.Write(world); w.Write(data.Length); w.Write(data); }
        }
        return true;
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);
    /// <summary>
    /// Always false here; in the game this reports whether the character has died.
    /// </summary>
    public bool IsDead() => false;
}

public class Ship : MonoBehaviour { }

public class Player : Character
{
    public static Player m_localPlayer;

    void Awake() => m_localPlayer = this;
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>
    /// Always false, as are the three ship checks below; the game reports teleporting and ships
    /// from the player's real state.
    /// </summary>
    public bool IsTeleporting() => false;
    /// <summary>
    /// Swimming is judged from the terrain: ground more than 1 m under the water level counts, e.g.
    /// height 28.5 with water at 30. The game decides it from the character's own depth in water.
    /// </summary>
    public bool IsSwimming() => WorldGenerator.instance != null && ZoneSystem.instance != null
        && WorldGenerator.instance.GetHeight(transform.position.x, transform.position.z) < ZoneSystem.instance.m_waterLevel - 1f;
    /// <summary>
    /// This is not a ground check: any spot not counted as swimming is ground, even in mid-air.
    /// </summary>
    public bool IsOnGround() => !IsSwimming();
    public Ship GetControlledShip() => null;
    public Ship GetStandingOnShip() => null;
    public bool IsAttachedToShip() => false;
}

/// <summary>Follows the local player: the eye 2 m above its feet, looking the way it faces.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
#pragma warning disable CS0169 // read by the plug-in through its name
    bool m_freeFly;
#pragma warning restore CS0169

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The camera gives a first-person view at the player's position, whereas the game's camera
    /// sits behind and above the player and follows mouse input.
    /// </summary>
    void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || Camera.main == null) return;
        Camera.main.transform.position = player.transform.position + new Vector3(0f, 2f, 0f);
        Camera.main.transform.eulerAngles = player.transform.eulerAngles;
    }
}

// ---- content components that prefabs carry ----

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        /// <summary>
        /// Takes the first icon, or null when there is none; the game picks the icon by the item's
        /// variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public class SharedData
    {
        public string m_name = "";
        public Sprite[] m_icons = new Sprite[0];
    }
}

public class DropTable
{
    public struct DropData { public GameObject m_item; }
    public List<DropData> m_drops = new();
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public float m_respawnTimeMinutes;
    public bool m_defaultPicked;
}

public class ResourceRoot : MonoBehaviour
{
    public string m_name = "";
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 1f;
    public float m_emptyTreshold = 10f;
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new();
    public bool m_removeWhenDestroyed = true;
}

public class MineRock5 : MonoBehaviour { public DropTable m_dropItems = new(); }
public class Destructible : MonoBehaviour { public GameObject m_spawnWhenDestroyed; }
public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new(); }
public class Leviathan : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Teleport : MonoBehaviour { public string m_enterText = ""; }
public class CreatureSpawner : MonoBehaviour { public GameObject m_creaturePrefab; }

public class SpawnArea : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; public float m_weight = 1f; }
    public List<SpawnData> m_prefabs = new();
}

public class Location : MonoBehaviour
{
    public bool m_hasInterior;
    public string m_discoverLabel = "";
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);

    public bool TryGetItemPrefab(string name, out GameObject prefab)
    {
        prefab = GetItemPrefab(name);
        return prefab != null;
    }
}

/// <summary>An asset that is only at hand between Load and Release.</summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    internal readonly T m_asset;
    int m_loads;

    public SoftReference(T asset) { m_asset = asset; }
    public string name => m_asset.name;
    public bool IsValid => m_asset != null;
    public bool IsLoaded => m_loads > 0;
    public T Asset => m_loads > 0 ? m_asset : null;
    public void Load() => m_loads++;
    public void Release() => m_loads = Math.Max(0, m_loads - 1);
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius = 20f;
        public float m_interiorRadius = 40f;
        public int Hash => m_prefab.name.GetStableHashCode();
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new();
    public float m_waterLevel = 30f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Zones are 64 m squares centred on multiples of 64.</summary>
    public static Vector2i GetZone(Vector3 point)
        => new((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
}

public class Heightmap
{
    public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

/// <summary>The world's terrain: flat ground with hills (or hollows) and circles of biome.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public float m_baseHeight = 32f;
    readonly List<(float x, float z, float radius, float height)> m_hills = new();
    readonly List<(Heightmap.Biome biome, float x, float z, float radius)> m_biomes = new();

    public void AddHill(float x, float z, float radius, float height) => m_hills.Add((x, z, radius, height));
    public void AddBiome(Heightmap.Biome biome, float x, float z, float radius) => m_biomes.Add((biome, x, z, radius));

    /// <summary>Each hill is a cone: its height at the centre, nothing at its radius.</summary>
    public float GetHeight(float x, float z)
    {
        var h = m_baseHeight;
        foreach (var hill in m_hills)
        {
            var d = (float)Math.Sqrt((x - hill.x) * (x - hill.x) + (z - hill.z) * (z - hill.z));
            if (d < hill.radius) h += hill.height * (1f - d / hill.radius);
        }
        return h;
    }

    /// <summary>The last biome circle holding the point; ground under water is ocean, the rest meadows.</summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        for (var i = m_biomes.Count - 1; i >= 0; i--)
        {
            var b = m_biomes[i];
            if ((point.x - b.x) * (point.x - b.x) + (point.z - b.z) * (point.z - b.z) <= b.radius * b.radius) return b.biome;
        }
        return GetHeight(point.x, point.z) < (ZoneSystem.instance?.m_waterLevel ?? 30f) ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }
}

/// <summary>The game's strings: $tokens replaced by the words of the selected language, [token] when missing.</summary>
public class Localization
{
    public static Localization instance = new();
    readonly Dictionary<string, string> m_words = new();
    string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text)
        => text == null ? null : Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_words.TryGetValue(m.Value.Substring(1), out var w) ? w : "[" + m.Value.Substring(1) + "]");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }
    public static MessageHud instance;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Prints to the console instead of the HUD, with the localized text, the amount and the icon's
    /// name.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
        => Console.WriteLine($"[{type}] {Localization.instance.Localize(text)}{(amount > 0 ? " x" + amount : "")}{(icon != null ? " (" + icon.name + ")" : "")}");
}

public static class ZInput
{
    public static Vector3 pointerPosition { get; set; }
    /// <summary>Set by the host: the mouse was moved, and the wheel turned this frame.</summary>
    public static bool MouseActive { get; set; }
    public static float Wheel { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Wheel;
    public static bool IsMouseActive() => MouseActive;
    /// <summary>
    /// Always false, so touch input never counts here.
    /// </summary>
    public static bool IsTouchPressedDown() => false;
}

public static class Utils
{
    static string s_saveDataPath = ".";

    public static string GetSaveDataPath() => s_saveDataPath;
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    public static float DistanceXZ(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
    public static int RoundToInt(float f) => Mathf.RoundToInt(f);
    public static Camera GetMainCamera() => Camera.main;
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and run (FNV-1a of the characters).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses a different formula, so hashes from this stub,
            // such as ZoneLocation.Hash, do not match the game's for the same name.
            var h = (int)2166136261;
            foreach (var c in s) h = (h ^ c) * 16777619;
            return h;
        }
    }
}
