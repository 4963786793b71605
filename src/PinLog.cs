/*
 * Appends pin, place, index and sync events as comma-separated rows to log.csv under the BepInEx
 * root, each stamped with game time. Every entry point funnels into Write, which checks the
 * LogEvents setting and opens the file lazily on first use.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ResourcePins
{
    // Events go to a flat file for offline analysis instead of the BepInEx console.
    internal static class PinLog
    {
        static StreamWriter _out;
        /// <summary>
        /// Set after the first failed open, so later writes give up at once instead of retrying.
        /// </summary>
        static bool _failed;

        internal static void Index(IndexEntry e)
        {
            Write("index", e.Resource.Item, "", "", "", $"{e.Prefab} {e.Resource.Kind} respawn={e.Resource.RespawnMinutes}");
        }

        internal static void Place(string location, string category, string hasInterior, float exterior, float interior)
        {
            Write("place", location, "", "", "", category + " hasInterior=" + hasInterior + " exterior=" + Num(exterior) + " interior=" + Num(interior));
        }

        internal static void Event(string evt, PinRecord pin, string detail)
        {
            Write(evt, pin.Item, Num(pin.Anchor.X), Num(pin.Anchor.Z), pin.Members.Count.ToString(CultureInfo.InvariantCulture), detail);
        }

        internal static void Sync(string evt, string detail)
        {
            Write("sync", evt, "", "", "", detail);
        }

        static void Write(string evt, string item, string x, string z, string members, string detail)
        {
            // The setting is checked before Open, so no file is created while logging is off.
            if (!Plugin.LogEvents.Value || !Open()) return;
            // Commas in detail become semicolons so the row keeps its seven columns.
            _out.WriteLine(string.Join(",", new[] { Num(Time.time), evt, item, x, z, members, detail.Replace(',', ';') }));
        }

        static bool Open()
        {
            if (_out != null) return true;
            if (_failed) return false;
            try
            {
                string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "ResourcePins");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "log.csv");
                bool fresh = !File.Exists(path);
                // Appending keeps rows from earlier sessions, and AutoFlush writes each row
                // through as it is written.
                _out = new StreamWriter(path, true) { AutoFlush = true };
                // The header row is written only for a new file, while every open adds a session
                // row with the local date and time.
                if (fresh) _out.WriteLine("time,event,item,x,z,members,detail");
                _out.WriteLine($"{Num(Time.time)},session,,,,,{DateTime.Now:s}");
                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogWarning("Pin log disabled: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// One decimal in invariant culture, so a comma-decimal locale cannot split a field: 12.345
        /// becomes 12.3.
        /// </summary>
        static string Num(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
