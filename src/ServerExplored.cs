using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace ResourcePins
{
    /// <summary>What the dedicated server exports for an outside browser: the cartography tables'
    /// explored maps, unioned, written to a file beside the world's pins.</summary>
    internal static class ServerExplored
    {
        const string TablePrefab = "piece_cartographytable";

        /// <summary>The table maps last written, so an unchanged set is not written again.</summary>
        static List<byte[]> _written;

        /// <summary>Rewrites the file from every table with a stored map.
        /// A table whose map arrived after this point is in the next save.</summary>
        static void Save(string path)
        {
            var zdos = new List<ZDO>();
            int cursor = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(TablePrefab, zdos, ref cursor)) { }
            var maps = zdos.Select(t => t.GetByteArray(ZDOVars.s_data)).Where(d => d != null).ToList();

            if (_written != null && maps.Count == _written.Count
                && _written.Zip(maps, (a, b) => a.SequenceEqual(b)).All(same => same)) return;

            byte[] union = null;
            int size = 0;
            foreach (var map in maps)
            {
                var decoded = ExploredMask.Read(map, out int texture);
                if (decoded == null || union != null && texture != size)
                {
                    Plugin.Log.LogWarning($"Skipped a cartography table: its explored map is not a "
                        + $"{(size > 0 ? size.ToString() : "square")} texture.");
                    continue;
                }
                if (union == null) { union = decoded; size = texture; }
                else ExploredMask.Or(union, decoded);
            }
            if (union == null) return;

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            using (var f = File.Create(temp))
                ExploredMask.Write(f, size, ExploredMask.PixelSize, union);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
            _written = maps;
        }

        /// <summary>Written whenever the world is saved.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        private static class SaveWithWorld
        {
            private static void Postfix()
            {
                if (!Plugin.ExportExplored.Value || !ServerStore.Active || ZDOMan.instance == null) return;
                var path = Path.Combine(Paths.BepInExRootPath, "ResourcePins",
                    Tracker.FileName(ZNet.World.m_name) + "_explored.bin");
                try { Save(path); }
                catch (Exception e) { Plugin.Log.LogWarning($"Could not save {path}: {e.Message}"); }
            }
        }
    }
}
