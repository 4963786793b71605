/*
 * Keeps two Size×Size bit grids, walked and seen, merges clients' map runs into them by setting
 * bits only, and writes them to a gzip file per world when the world is saved. Get resolves the
 * world's file path on every call, reloads when that path changes, creates empty grids from the
 * first message's size, and rejects messages of any other size. Merge and Snapshot both go through
 * Get. Set raises _dirty only when a bit actually flips, and the save postfix writes only while it
 * is raised, to a temp file that then takes the stored file's place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx;
using HarmonyLib;

namespace ResourcePins
{
    /// <summary>What the dedicated server keeps of every client's map - walked and seen both. A bit
    /// once set stays set; the map is stored per world and saved with it.</summary>
    internal static class ServerMap
    {
        const int FileVersion = 1;

        static BitArray _walked;
        static BitArray _seen;
        static string _path;
        /// <summary>
        /// _sizeWarned keeps the size-mismatch warning to one log line per world.
        /// </summary>
        static bool _dirty, _sizeWarned;

        internal static bool Active => ServerStore.Active;

        internal static int Size { get; private set; }

        internal static void Merge(MapMessage m)
        {
            // Returns early when no grid exists and the message has no size, or when the message's
            // size differs from the stored one.
            if (!Get(m.Size)) return;
            Set(_walked, m.Walked);
            Set(_seen, m.Seen);
        }

        internal static bool Snapshot(out int size, out List<MapRun> walked, out List<MapRun> seen)
        {
            size = 0; walked = seen = null;
            // Snapshot passes size 0, so it never creates grids and reports false until a file or
            // a message has supplied a size.
            if (!Get())
                return false;
            size = Size;
            walked = MapRuns.FromBits(_walked);
            seen = MapRuns.FromBits(_seen, _walked);
            return true;
        }

        static void Set(BitArray bits, List<MapRun> runs)
        {
            // Runs are clipped to the grid: on a 4×4 grid of 16 bits, a run with Start -2 and
            // Length 5 sets bits 0 to 2.
            foreach (var r in runs)
                for (int i = Math.Max(0, r.Start), end = Math.Min(r.Start + r.Length, bits.Length); i < end; i++)
                    if (!bits[i]) { bits[i] = true; _dirty = true; }
        }

        /// <summary>Loads on the first call rather than at start: the world's name is not
        /// readable before a world exists, and the map's size comes from the first message.
        /// Reloaded when the world changes.</summary>
        static bool Get(int size = 0)
        {
            var path = Path.Combine(Paths.BepInExRootPath, "ResourcePins",
                Tracker.FileName(ZNet.World.m_name) + "_map.bin");
            // A different world name gives a different path, which clears both grids and the flags
            // before loading that world's file.
            if (_path != path)
            {
                _path = path;
                _walked = _seen = null;
                Size = 0;
                _dirty = _sizeWarned = false;
                Load();
            }
            // Reached only when no file was loaded, so the first message's size fixes the grid
            // size for this world.
            if (_walked == null && size > 0)
            {
                Size = size;
                _walked = new BitArray(size * size);
                _seen = new BitArray(size * size);
            }
            if (_walked == null)
                return false;
            // Size 0 from Snapshot skips this check.
            if (size > 0 && size != Size)
            {
                if (!_sizeWarned)
                    Plugin.Log.LogWarning($"Server map: ignored a map {size} pixels wide, "
                        + $"the stored one is {Size}.");
                _sizeWarned = true;
                return false;
            }
            return true;
        }

        static void Load()
        {
            if (!File.Exists(_path))
                return;
            try
            {
                using (var r = new BinaryReader(new GZipStream(File.OpenRead(_path), CompressionMode.Decompress)))
                {
                    // The layout is 4 chars "RPMP", an int version, an int size, then the walked
                    // and seen bytes.
                    if (new string(r.ReadChars(4)) != "RPMP" || r.ReadInt32() != FileVersion)
                        throw new InvalidDataException($"not a version {FileVersion} map file");
                    int size = r.ReadInt32();
                    // One bit per pixel, packed eight to a byte: size 2048 gives 524288 bytes per
                    // grid.
                    int len = size * size / 8;

                    // Two short reads would set a BitArray cut in half off a torn file.
                    var walked = r.ReadBytes(len);
                    var seen = r.ReadBytes(len);
                    if (walked.Length != len || seen.Length != len)
                        throw new InvalidDataException("file is cut short");

                    // A BitArray built from bytes has eight bits per byte, so its length is
                    // size*size when that product is a multiple of 8.
                    _walked = new BitArray(walked);
                    _seen = new BitArray(seen);
                    Size = size;
                    Plugin.Log.LogInfo($"Server map {Path.GetFileName(_path)}: {size}x{size} pixels.");
                }
            }
            catch (Exception e)
            {
                // The grids stay null here, so the next message's size starts an empty map.
                Plugin.Log.LogWarning($"Could not read {_path}, starting an empty map: {e.Message}");
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
        private static class SaveWithWorld
        {
            private static void Postfix()
            {
                if (!_dirty || _walked == null || !Active)
                    return;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    var temp = _path + ".tmp";
                    // One buffer is reused for both grids, since CopyTo overwrites every byte of
                    // it.
                    var buffer = new byte[Size * Size / 8];
                    // Disposing the writer closes the gzip and file streams, so the temp file is
                    // complete before it replaces the stored one.
                    using (var w = new BinaryWriter(new GZipStream(File.Create(temp), CompressionMode.Compress)))
                    {
                        w.Write(new[] { 'R', 'P', 'M', 'P' });
                        w.Write(FileVersion);
                        w.Write(Size);
                        _walked.CopyTo(buffer, 0);
                        w.Write(buffer);
                        _seen.CopyTo(buffer, 0);
                        w.Write(buffer);
                    }
                    // File.Replace needs an existing destination, so the first save moves the file
                    // instead.
                    if (File.Exists(_path)) File.Replace(temp, _path, null);
                    else File.Move(temp, _path);
                    // Cleared only after the swap succeeds, so a failed save is tried again on the
                    // next world save.
                    _dirty = false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Could not save {_path}: {e.Message}");
                }
            }
        }
    }
}
