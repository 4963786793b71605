/*
 * Owns the local player's pin registry for one world and character: it loads when the map loads,
 * is fed by periodic scans of nearby objects, takes remote batches and is saved when that
 * character's profile saves. Tick, throttled to ScanInterval, fills reusable lists of resource
 * sightings, places and chests from the sectors around the player. It then runs the registry steps
 * in a fixed order: drop, observe, prune, update checks. A failed load leaves _registry null,
 * which Tick, ApplyRemote, Snapshot and the save hook test before doing anything.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ResourcePins
{
    /// <summary>Where pins persist: one file per world and character, so mushrooms someone once saw
    /// on another character do not land on this map.</summary>
    internal static class Tracker
    {
        private static PinRegistry _registry;
        /// <summary>
        /// Lets RelabelPlaces run once per loaded registry, on the first tick that has a place
        /// index.
        /// </summary>
        private static bool _relabeled;
        private static string _path;

        internal static PinRegistry Registry => _registry;

        internal static void OnMapLoaded(Minimap minimap)
        {
            try
            {
                LoadRegistry(minimap);
            }
            catch (Exception e)
            {
                _registry = null;
                Plugin.Log.LogError($"Could not load the pin registry; pins are off for this session: {e}");
            }
        }

        private static void LoadRegistry(Minimap minimap)
        {
            World world = ZNet.World;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Returning here leaves any previous registry in place.
            if (world == null || profile == null)
                return;
            _path = Path.Combine(Paths.BepInExRootPath, "ResourcePins",
                                 FileName(world.m_name + "_" + profile.GetName()) + ".json");
            _registry = new PinRegistry(Load(_path), world.m_uid) { Log = PinLog.Event };
            _relabeled = false;
            // Log was set to PinLog.Event and Notices.Event is added, so both receive every event;
            // the server store attaches only PinLog.
            _registry.Log += Notices.Event;
            Notices.Mute();
            MapFilter.Reset();
            // Existing minimap pins are handed over as (pin, position, pin type) tuples.
            _registry.Bind(_map, MapPins.All(minimap).Select(p => ((object)p, MapPins.ToV3(p.m_pos), (int)p.m_type)));
            Plugin.Log.LogInfo($"Registry {Path.GetFileName(_path)}: {_registry.Pins.Count} pins"
                + (_registry.Migrated ? $", migrated to format {RegistryData.CurrentVersion}" : "") + ".");
        }

        internal static void OnRemovedByHand(Minimap.PinData pin)
        {
            try
            {
                _registry?.OnRemovedByHand(pin);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Hand-deletion hook failed: {e}");
            }
        }

        private static float _nextScan;

        internal static void Tick()
        {
            if (_registry == null)
                return;
            if (Minimap.instance == null)
            {
                // The minimap is gone, so the registry is dropped and the next OnMapLoaded builds
                // a new one.
                _registry = null;
                return;
            }
            var player = Player.m_localPlayer;
            if (!Plugin.Enabled.Value || player == null || ZNet.instance == null || ZDOMan.instance == null
                || Time.time < _nextScan)
                return;
            // The throttle is set before the index check, so a missing index still waits a full
            // interval.
            _nextScan = Time.time + Plugin.ScanInterval.Value;

            var index = ResourceIndex.Get();
            if (index == null)
                return;

            var pos = player.transform.position;
            float radius = Plugin.ScanRadius.Value;
            var places = PlaceIndex.Get();
            if (places != null && !_relabeled)
            {
                _registry.RelabelPlaces(_map, places.PrefabLabel);
                _relabeled = true;
            }
            // Scan fills _seen, _places, _chests and _indexed, which every following step reads.
            Scan(index, places, pos, radius);
            _registry.DropItems(_map, _indexed.Contains);

            _registry.Observe(_map, _seen, (int)Plugin.PinIcon.Value, Plugin.MergeRadius.Value);
            if (places != null)
                _registry.ObservePlaces(_map, _places, _chests, places.Icon);
            long now = ZNet.instance.GetTime().Ticks;
            // Prune gets NodeAt and ChestAt, which read the lists this scan filled, so it must run
            // after Scan.
            _registry.Prune(_map, MapPins.ToV3(pos), radius, Plugin.MergeRadius.Value, NodeAt, ChestAt(places),
                            Time.realtimeSinceStartup, now);
            _registry.UpdateChecks(_map, now);

            PinSync.AfterScan(_registry, true);
            Notices.Show();
        }

        internal static SyncBatch Snapshot(Func<object, string> nameOf)
            => _registry?.Snapshot(nameOf);
        private static readonly MapPins _map = new MapPins();

        internal static void ApplyRemote(SyncBatch batch, bool full)
        {
            if (_registry == null || Minimap.instance == null || ZNet.instance == null)
                return;
            var places = PlaceIndex.Get();
            // Without a place index the batch's places are dropped, and resources are kept only
            // for items the index covers; with no index, all resources stay.
            if (places == null)
                batch.Places.Clear();
            var index = ResourceIndex.Get();
            if (index != null)
            {
                var pinned = new HashSet<string>(index.Values.Select(e => e.Resource.Item));
                batch.Resources.RemoveAll(r => !pinned.Contains(r.Item));
            }
            // A full batch mutes notices before it is applied.
            if (full)
                Notices.Mute();
            _registry.ApplyRemote(_map, batch, (int)Plugin.PinIcon.Value, Plugin.MergeRadius.Value,
                places != null ? places.Icon : PlaceIcons.Default);
            _registry.UpdateChecks(_map, ZNet.instance.GetTime().Ticks);
        }

        private static readonly List<ZDO> _zdos = new List<ZDO>();
        private static readonly List<Sighting> _seen = new List<Sighting>();
        private static readonly List<PlaceSighting> _places = new List<PlaceSighting>();
        private static readonly List<ChestSighting> _chests = new List<ChestSighting>();
        private static readonly HashSet<string> _indexed = new HashSet<string>();

        private static void Scan(Dictionary<int, IndexEntry> index, PlaceIndex places, Vector3 pos, float radius)
        {
            _zdos.Clear();
            _seen.Clear();
            _indexed.Clear();
            foreach (var e in index.Values)
                _indexed.Add(e.Resource.Item);
            long now = ZNet.instance.GetTime().Ticks;
            _places.Clear();
            _chests.Clear();
            int sectors = Mathf.CeilToInt(radius / 64f);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(sectors, 0, true), _zdos,
                null);
            foreach (var zdo in _zdos)
            {
                int prefab = zdo.GetPrefab();
                // Places are tested before the resource index, so a prefab in both counts as a
                // place, and places and chests are taken from every found sector without the
                // radius check.
                if (places != null && ScanPlace(places, zdo, prefab))
                    continue;
                if (!index.TryGetValue(prefab, out var entry))
                    continue;
                var at = zdo.GetPosition();
                if (Utils.DistanceXZ(at, pos) > radius)
                    continue;
                // Objects with a nonzero creator are skipped.
                if (zdo.GetLong(ZDOVars.s_creator, 0) != 0)
                    continue;
                var resource = entry.Resource;
                // Only pickables that are not roots carry a picked flag and time.
                bool grows = resource.Kind != MemberKind.Mined && resource.Root == null;
                // A root's ready time comes from its level and last time, which default to
                // MaxLevel and now when unset.
                long readyAt = resource.Root != null
                    ? resource.Root.ReadyAt(zdo.GetFloat(ZDOVars.s_level, resource.Root.MaxLevel),
                                            zdo.GetLong(ZDOVars.s_lastTime, now), now)
                    : 0;
                _seen.Add(new Sighting
                {
                    Item = resource.Item,
                    Label = entry.Label,
                    Kind = resource.Kind,
                    RespawnMinutes = resource.RespawnMinutes,
                    Pos = MapPins.ToV3(at),
                    Picked = readyAt > 0 || grows && zdo.GetBool(ZDOVars.s_picked, resource.DefaultPicked),
                    PickedTime = grows ? zdo.GetLong(ZDOVars.s_pickedTime, 0) : 0,
                    ReadyAt = readyAt,
                    SeenAt = now,
                });
            }
        }

        /// <summary>True if this ZDO was a place marker, a stand or a chest.</summary>
        private static bool ScanPlace(PlaceIndex places, ZDO zdo, int prefab)
        {
            if (prefab == PlaceIndex.ProxyPrefab)
            {
                var at = zdo.GetPosition();
                // An unknown location id or a place already known is consumed without a sighting.
                if (!places.Places.TryGetValue(zdo.GetInt(ZDOVars.s_location, 0), out var def)
                    || _registry.KnowsPlace(def.Location.m_prefab.name, MapPins.ToV3(at)))
                    return true;
                string label = PlaceIndex.Label(def, zdo);
                // A location with no label is consumed but not recorded.
                if (label != null)
                    _places.Add(new PlaceSighting
                    {
                        Location = def.Location.m_prefab.name,
                        Category = def.Category,
                        Label = label,
                        Pos = MapPins.ToV3(at),
                        Interior = def.Interior,
                        Radius = def.Location.m_exteriorRadius,
                    });
                return true;
            }
            bool stand = places.Stands.Contains(prefab);
            if (!stand && !places.Chests.Contains(prefab))
                return false;
            // Player-built stands and chests are consumed without a sighting.
            if (zdo.GetLong(ZDOVars.s_creator, 0) != 0)
                return true;
            // A stand's picked flag alone gives Empty or Full, while a chest's fill comes from its
            // item data.
            var fill = stand
                ? zdo.GetBool(ZDOVars.s_picked, false) ? ChestFill.Empty : ChestFill.Full
                : PlaceCatalog.ReadChest(zdo.GetBool(ZDOVars.s_addedDefaultItems, false),
                                         zdo.GetByteArray(ZDOVars.s_items));
            _chests.Add(new ChestSighting { Pos = MapPins.ToV3(zdo.GetPosition()), Fill = fill });
            return true;
        }

        /// <summary>An item not indexed in this scan cannot be checked, so it counts as present.</summary>
        private static bool NodeAt(string item, V3 pos)
            => !_indexed.Contains(item) || _seen.Any(s => s.Item == item && V3.DistanceXZ(s.Pos, pos) < PinRegistry.SameNodeDistance);

        /// <summary>
        /// Without a place index, every chest counts as present.
        /// </summary>
        private static Func<V3, bool> ChestAt(PlaceIndex places)
            => places == null ? _ => true : pos => _chests.Any(c => V3.Distance(c.Pos, pos) < PinRegistry.SameChestDistance);

        private static void Flush()
        {
            if (_registry == null || !_registry.Dirty)
                return;
            try
            {
                RegistryJson.Save(_registry, _path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not save {_path}: {e.Message}");
            }
        }

        /// <summary>Saves the pins when the current character's profile is saved.</summary>
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
        private static class SaveWithCharacter
        {
            private static void Postfix(PlayerProfile __instance, bool __result)
            {
                // Flushes only after a successful save of the current player's own profile.
                if (__result && Game.instance != null && Game.instance.GetPlayerProfile() == __instance)
                    Flush();
            }
        }

        internal static RegistryData Load(string path)
        {
            // A missing file starts empty at the current version, while an unreadable or null file
            // starts with a RegistryData that has no version set.
            if (!File.Exists(path))
                return new RegistryData { Version = RegistryData.CurrentVersion };
            try
            {
                return RegistryJson.Read(File.ReadAllText(path)) ?? new RegistryData();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read {path}, starting empty: {e.Message}");
                return new RegistryData();
            }
        }

        internal static string FileName(string s)
            => new string(s.Select(c => Array.Exists(Path.GetInvalidFileNameChars(), b => b == c) ? '_' : c).ToArray());
    }
}
