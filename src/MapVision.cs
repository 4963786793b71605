/*
 * Takes over Minimap.UpdateExplore while vision is enabled. Each call explores a disc around a
 * grounded player. At a configured interval it also casts a viewshed from the camera over the
 * map's height texture, marks the visible pixels as explored by others and hands them to MapSync.
 * The height texture is copied once per minimap into a float array. If it is missing or
 * unreadable, or vision throws, the game's own exploring runs instead. A second patch blanks the
 * large map's biome name over unexplored pixels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ResourcePins;

// Replaces the game's map exploration: a walked disc around the player and a viewshed from the camera.
internal static class MapVision
{
    internal static readonly AccessTools.FieldRef<Minimap, BitArray> Explored =
        AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
    internal static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOthers =
        AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
    internal static readonly AccessTools.FieldRef<Minimap, Texture2D> FogTexture =
        AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
    private static readonly AccessTools.FieldRef<Minimap, Texture2D> HeightTexture =
        AccessTools.FieldRefAccess<Minimap, Texture2D>("m_heightTexture");
    private static readonly AccessTools.FieldRef<GameCamera, bool> FreeFly =
        AccessTools.FieldRefAccess<GameCamera, bool>("m_freeFly");
    // The game's own bit writers.
    internal static readonly Func<Minimap, int, int, bool> Explore =
        AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(
            AccessTools.Method(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(int), typeof(int) }));
    internal static readonly Func<Minimap, int, int, bool> ExploreOthers =
        AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(
            AccessTools.Method(typeof(Minimap), nameof(Minimap.ExploreOthers), new[] { typeof(int), typeof(int) }));
    private static readonly Func<Minimap, Vector3, Vector3> ScreenToWorldPoint =
        AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(
            AccessTools.Method(typeof(Minimap), nameof(Minimap.ScreenToWorldPoint)));

    /// <summary>
    /// Reused by every Look call and cleared before each viewshed.
    /// </summary>
    private static readonly List<int> _seen = new();
    /// <summary>
    /// The minimap the cached heights belong to. It is set even when reading fails, so a failed
    /// read is not retried for that minimap.
    /// </summary>
    private static Minimap _heightsOf;
    private static float[] _heights;
    private static float _nextLook;
    /// <summary>
    /// Static and never reset, so the fog settings are logged once per process.
    /// </summary>
    private static bool _fogLogged;

    // Explores a disc of the configured radius around a player standing on the ground.
    private static bool Walk(Minimap minimap, Player player)
    {
        // No disc is walked while dead, teleporting, off the ground, swimming or aboard a ship.
        if (player.IsDead() || player.IsTeleporting() || !player.IsOnGround() || player.IsSwimming() ||
            player.GetControlledShip() != null || player.GetStandingOnShip() != null || player.IsAttachedToShip())
            return false;
        if (!Pixel(minimap, player.transform.position, out var px, out var py)) return false;

        var radius = Plugin.WalkedRadius.Value;
        var size = minimap.m_textureSize;
        var any = false;
        // A pixel counts when its squared distance is at most r² + r. With radius 2 the limit is
        // 6, so (2,1) at 5 is in and the corner (2,2) at 8 is out. Pixels off the texture are
        // skipped.
        for (var y = py - radius; y <= py + radius; y++)
            for (var x = px - radius; x <= px + radius; x++)
                if (x >= 0 && y >= 0 && x < size && y < size &&
                    (x - px) * (x - px) + (y - py) * (y - py) <= radius * radius + radius)
                    any |= Explore(minimap, x, y);
        // any is true when some Explore call returned true, and the caller uses that to decide
        // whether to apply the fog.
        return any;
    }

    // Casts a viewshed from the camera; not while flying free or from inside a building.
    private static bool Look(Minimap minimap, Player player, float[] heights)
    {
        var instance = GameCamera.instance;
        var camera = Utils.GetMainCamera();
        // Both the player and the camera position are checked for interiors.
        if (instance == null || camera == null || FreeFly(instance) || player.IsDead() || player.IsTeleporting() ||
            player.InInterior() || Character.InInterior(camera.transform.position))
            return false;

        var source = camera.transform.position;
        // The angle passed on is the camera's field of view widened by its aspect ratio: 60° at
        // 16:9 gives about 91.5°.
        var horizontalFov = 2f * Mathf.Atan(Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * camera.aspect) *
                          Mathf.Rad2Deg;
        var waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        var size = minimap.m_textureSize;
        _seen.Clear();
        Viewshed.Compute(heights, size, minimap.m_pixelSize, source.x, source.z, source.y,
            camera.transform.eulerAngles.y, horizontalFov, FogRange(), waterLevel, _seen);

        var explored = Explored(minimap);
        var any = false;
        // Walked pixels are skipped. Only pixels for which ExploreOthers returns true go to
        // MapSync.
        foreach (var index in _seen)
            if (!explored[index] && ExploreOthers(minimap, index % size, index / size))
            {
                any = true;
                MapSync.RecordSeen(index);
            }
        return any;
    }

    // The distance at which the fog hides 95% of the scene, clamped to the configured range.
    private static float FogRange()
    {
        var minimum = Plugin.VisionMinRange.Value;
        // The maximum is raised to at least the minimum, so Clamp always gets an ordered range.
        var maximum = Math.Max(minimum, Plugin.VisionMaxRange.Value);
        var density = RenderSettings.fogDensity;
        if (!_fogLogged)
        {
            _fogLogged = true;
            Plugin.Log.LogInfo($"Map vision: fog {(RenderSettings.fog ? RenderSettings.fogMode.ToString() : "off")}, " +
                               $"density {density}.");
        }
        float range;
        if (!RenderSettings.fog) range = maximum;
        else
        {
            // Exponential fog keeps exp(-density·d) of the scene, so 95% is hidden at d = ln 20 /
            // density. Density 0.01 gives about 300, and squared fog gives √(ln 20)/0.01 ≈ 173. A
            // zero density or an unknown mode falls back to the maximum.
            range = RenderSettings.fogMode switch
            {
                FogMode.Linear => RenderSettings.fogEndDistance,
                FogMode.Exponential => density > 0f ? Mathf.Log(20f) / density : maximum,
                FogMode.ExponentialSquared => density > 0f ? Mathf.Sqrt(Mathf.Log(20f)) / density : maximum,
                _ => maximum,
            };
        }
        return Mathf.Clamp(range, minimum, maximum);
    }

    // The map's height texture, read once per minimap in strips of rows.
    private static float[] Heights(Minimap minimap)
    {
        // After a failed read this returns the cached null, which keeps vision off for that
        // minimap.
        if (_heightsOf == minimap) return _heights;
        _heightsOf = minimap;
        _heights = null;
        var texture = HeightTexture(minimap);
        var size = minimap.m_textureSize;
        if (texture == null || texture.width != size || texture.height != size)
        {
            Plugin.Log.LogWarning("Map vision is off for this session: the map's height texture is missing.");
            return null;
        }
        var heights = new float[size * size];
        const int strip = 64;
        try
        {
            // Reads 64 rows per GetPixels call, with a shorter last strip: size 100 reads 64 rows,
            // then 36. Each strip comes back row by row, so pixel i of the strip starting at row y
            // lands at y*size+i.
            for (var y = 0; y < size; y += strip)
            {
                var rows = Math.Min(strip, size - y);
                var pixels = texture.GetPixels(0, y, size, rows);
                for (var i = 0; i < pixels.Length; i++)
                    heights[y * size + i] = pixels[i].r;
            }
        }
        catch (Exception e)
        {
            // If any strip read throws, the whole texture is read again pixel by pixel. A second
            // failure turns vision off.
            Plugin.Log.LogInfo($"Map vision reads the height texture pixel by pixel ({e.Message}).");
            try
            {
                for (var y = 0; y < size; y++)
                    for (var x = 0; x < size; x++)
                        heights[y * size + x] = texture.GetPixel(x, y).r;
            }
            catch (Exception again)
            {
                Plugin.Log.LogWarning($"Map vision is off for this session: the map's height texture cannot be " +
                                      $"read ({again.Message}).");
                return null;
            }
        }
        _heights = heights;
        return heights;
    }

    // The minimap's pixel coordinates of a world position.
    internal static bool Pixel(Minimap minimap, Vector3 p, out int x, out int y)
    {
        // With size 2048 and pixel size 12, world x 120 becomes 10 + 1024 = pixel 1034, and world
        // 0 lands on the center pixel.
        var center = minimap.m_textureSize / 2;
        x = Utils.RoundToInt(p.x / minimap.m_pixelSize + center);
        y = Utils.RoundToInt(p.z / minimap.m_pixelSize + center);
        return x >= 0 && y >= 0 && x < minimap.m_textureSize && y < minimap.m_textureSize;
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
    private static class UpdateExplore
    {
        private static bool Prefix(Minimap __instance, Player player)
        {
            // Returning true lets the game's UpdateExplore run.
            if (!Plugin.Vision.Value || Game.m_noMap || player == null) return true;
            var heights = MapVision.Heights(__instance);
            if (heights == null) return true;
            try
            {
                var changed = Walk(__instance, player);
                if (Time.time >= _nextLook)
                {
                    _nextLook = Time.time + Plugin.VisionInterval.Value;
                    changed |= Look(__instance, player, heights);
                }
                if (changed) FogTexture(__instance).Apply();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Map vision failed, the game explores as usual for this session: {e}");
                // _heightsOf still names this minimap, so from now on Heights returns null and the
                // game explores by itself until another minimap loads.
                _heights = null;
                return true;
            }
            // Returning false skips the game's UpdateExplore.
            return false;
        }
    }

    // Hides the biome name under the cursor where the map is not explored.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateBiome))]
    private static class UpdateBiome
    {
        private static void Postfix(Minimap __instance)
        {
            if (!Plugin.Vision.Value || __instance.m_mode != Minimap.MapMode.Large ||
                string.IsNullOrEmpty(__instance.m_biomeNameLarge.text))
                return;
            // The pointer position is used with a mouse or touch; otherwise the screen center is
            // used.
            var screen = ZInput.IsMouseActive() || ZInput.IsTouchPressedDown()
                ? ZInput.pointerPosition
                : new Vector3(Screen.width / 2, Screen.height / 2);
            var world = ScreenToWorldPoint(__instance, screen);
            // A point off the map also blanks the name.
            if (!Pixel(__instance, world, out var x, out var y) ||
                !(Explored(__instance)[y * __instance.m_textureSize + x] || ExploredOthers(__instance)[y * __instance.m_textureSize + x]))
                __instance.m_biomeNameLarge.text = "";
        }
    }
}
