/*
 * Holds the dedicated server's single pin registry for the current world, loaded on first use from
 * a JSON file named after the world and written out when the world saves. Tick runs a periodic
 * pass at most once per ScanInterval. Snapshot and ApplyRemote reach the registry through the same
 * Get, which reloads whenever the world's file path changes.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ResourcePins
{
    /// <summary>The dedicated server's registry: one per world rather than one per player, because
    /// its owner is a process and a process has no character file.</summary>
    internal static class ServerStore
    {
        static PinRegistry _registry;
        static string _path;
        static float _nextTick;

        internal static bool Active
            => ZNet.instance != null && ZNet.instance.IsDedicated() && ZNet.World != null;

        internal static void Tick()
        {
            // Active is checked first because Get reads ZNet.World.
            if (!Active || Time.time < _nextTick || Get() == null)
                return;
            // The next pass is scheduled only once a registry exists.
            _nextTick = Time.time + Plugin.ScanInterval.Value;
            PinSync.AfterScan(_registry, false);
        }

        internal static SyncBatch Snapshot(Func<object, string> nameOf)
            => Get()?.Snapshot(nameOf);

        internal static void ApplyRemote(SyncBatch batch)
            => Get()?.ApplyRemote(_map, batch, (int)Plugin.PinIcon.Value, Plugin.MergeRadius.Value,
                (int)Plugin.PlaceIcon.Value);

        static PinRegistry Get()
        {
            var world = ZNet.World;
            var path = Path.Combine(Paths.BepInExRootPath, "ResourcePins",
                                    Tracker.FileName(world.m_name) + "_server.json");
            // The cached registry is reused while the path is unchanged; a different world name
            // loads a fresh one.
            if (_registry != null && _path == path)
                return _registry;
            _path = path;
            _registry = new PinRegistry(Tracker.Load(path), world.m_uid) { Log = PinLog.Event };
            Plugin.Log.LogInfo($"Server store {Path.GetFileName(path)}: {_registry.Pins.Count} pins"
                + (_registry.Migrated ? $", migrated to format {RegistryData.CurrentVersion}" : "") + ".");
            return _registry;
        }

        static readonly NoMap _map = new NoMap();

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        private static class SaveWithWorld
        {
            private static void Postfix()
            {
                // Writes only when the registry has changes and the process is still a dedicated
                // server with a world.
                if (_registry == null || !_registry.Dirty || !Active)
                    return;
                try { RegistryJson.Save(_registry, _path); }
                catch (Exception e) { Plugin.Log.LogWarning($"Could not save {_path}: {e.Message}"); }
            }
        }
    }
}
