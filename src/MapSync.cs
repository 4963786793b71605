/*
 * Exchanges explored map pixels, as runs, between players and a dedicated server over one routed
 * RPC. Once a local player exists, Tick sends a greeting with the whole walked and seen map and
 * collects offers for a few seconds. It then asks the preferred sender for its full map, and
 * afterwards sends the newly walked or seen pixels every two seconds. Received runs are queued and
 * written into the minimap's bit arrays over later frames, within per-frame limits. On a dedicated
 * server the same messages are merged into ServerMap, and requests are answered from it. All state
 * resets when ZNet wakes, a minimap loads or the setting changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ResourcePins;

// Shares explored map pixels between players and the server, both ways: the pixels walked and the pixels
// only seen.
internal static class MapSync
{
    private const string Method = "ResourcePins_Map";

    private const float DeltaInterval = 2f;

    // How long a greeting waits for offers before asking one of them for its map.
    private const float AnswerWait = 3f;

    // Bits flip and the texture is applied this many at a time per frame.
    private const int ApplyChangesPerFrame = 20_000;
    private const int ApplyVisitsPerFrame = 500_000;
    private const float ApplyFogInterval = 0.25f;

    private static Minimap _minimap;
    private static readonly List<int> _walked = new();
    private static readonly List<int> _seen = new();
    private static readonly Queue<(bool walked, MapRun run)> _incoming = new();
    private static int _incomingDone;
    private static bool _greeted;
    private static bool _requested;
    private static bool _settled;
    private static readonly List<(long sender, bool server)> _offers = new();
    private static readonly HashSet<long> _mismatched = new();
    private static bool _fogDirty;
    private static bool _applying;
    private static float _answerAt;
    private static float _nextDelta;
    private static float _nextFog;

    private static bool Enabled => Plugin.MapSync.Value && !Game.m_noMap;

    /// <summary>
    /// Drops the queued arrivals as well as the exchange state, so runs received before the change
    /// are never applied.
    /// </summary>
    internal static void OnSettingChanged()
    {
        Restart();
        _incoming.Clear();
        _incomingDone = 0;
    }

    private static void Restart()
    {
        // With _greeted cleared, the next Tick greets again with the whole map, which also covers
        // whatever was dropped from _walked and _seen here.
        _settled = _requested = _greeted = false;
        _offers.Clear();
        _walked.Clear();
        _seen.Clear();
    }

    // Pixels the local view revealed wait to be sent with the next delta.
    internal static void RecordSeen(int index)
    {
        // Nothing is recorded before the greeting, because the greeting's full map already holds
        // those pixels.
        if (_greeted) _seen.Add(index);
    }

    internal static void Tick()
    {
        // Queued arrivals are applied below even when sharing is off or no player exists. Only the
        // greeting, the request and the deltas wait for those conditions.
        if (_minimap == null || ZRoutedRpc.instance == null || ZNet.World == null || ServerMap.Active) return;
        ApplyIncoming();

        if (!Enabled || Player.m_localPlayer == null) return;
        if (!_greeted)
        {
            _greeted = true;
            // The seen part is built with the explored bits as exclusion, so no pixel goes out
            // twice. The wait then grows with the part count: 30 parts at 0.02 s frames move the
            // request from 3 s to 3.6 s after the greeting.
            var sent = Send(0L, MapKind.Full, askBack: true,
                MapRuns.FromBits(MapVision.Explored(_minimap), null),
                MapRuns.FromBits(MapVision.ExploredOthers(_minimap), MapVision.Explored(_minimap)));
            // The wait grows with the number of parts the greeting queued.
            _answerAt = Time.time + AnswerWait + sent * Time.deltaTime;
            _nextDelta = Time.time + DeltaInterval;
            return;
        }

        // Until a request goes out, this is checked again every tick, so an offer that arrives
        // after the wait is still taken up on a later frame.
        if (!_requested && Time.time >= _answerAt)
        {
            _settled = true;
            if (_offers.Count > 0)
            {
                _requested = true;
                var target = Pick();
                // The empty request only asks for the target's full map, which arrives through the
                // Full case of OnPlayer.
                Send(target, MapKind.Request, askBack: false, new List<MapRun>(), new List<MapRun>());
                PinLog.Sync("map", $"asked {target} for its map ({_offers.Count} offers)");
            }
        }

        if (Time.time >= _nextDelta)
        {
            _nextDelta = Time.time + DeltaInterval;
            if (_walked.Count > 0 || _seen.Count > 0)
            {
                // Sorting lets FromSorted merge neighboring indices into runs. The lists are
                // cleared only after the send.
                _walked.Sort();
                _seen.Sort();
                Send(0L, MapKind.Delta, askBack: false,
                    MapRuns.FromSorted(_walked), MapRuns.FromSorted(_seen));
                _walked.Clear();
                _seen.Clear();
            }
        }
    }

    // A server's offer first, otherwise the lowest sender id.
    private static long Pick()
    {
        // Starting from best 0, the first offer is always taken. Offers (5, player), (9, server),
        // (7, server) lead to 5, then 9, then 7.
        long best = 0;
        var bestServer = false;
        foreach (var offer in _offers)
            if (best == 0 || (offer.server && !bestServer) || (offer.server == bestServer && offer.sender < best))
            {
                best = offer.sender;
                bestServer = offer.server;
            }
        return best;
    }

    private static void OnMessage(long sender, ZPackage pkg)
    {
        if (sender == ZDOMan.GetSessionID() || ZNet.World == null || !Plugin.MapSync.Value) return;
        try
        {
            // A failed read that reports this version is dropped silently; only other versions warn.
            // _mismatched also collects size mismatches, so each sender warns once for either
            // reason until ZNet wakes again.
            if (!MapWire.TryRead(pkg.GetArray(), ZNet.World.m_uid, out var version, out var m))
            {
                // One warning per sender.
                if (version != MapWire.Protocol && _mismatched.Add(sender))
                    Plugin.Log.LogWarning(
                        $"Ignored the map from {sender}: it sends ResourcePins map protocol {version}, " +
                        $"this version speaks {MapWire.Protocol}. Every player and the server need a version " +
                        "on the same protocol.");
                return;
            }
            if (ServerMap.Active) OnServer(sender, m);
            else OnPlayer(sender, m);
        }
        catch (Exception e)
        {
            // Any exception while reading or handling is logged, and that message is dropped.
            Plugin.Log.LogWarning($"Ignored a map message from {sender}: {e.Message}");
        }
    }

    // A dedicated server merges what comes in and answers requests from its own copy.
    private static void OnServer(long sender, MapMessage m)
    {
        switch (m.Kind)
        {
            // Greetings and deltas are both merged. The server's offer carries ServerMap.Size
            // rather than a minimap's size.
            case MapKind.Full or MapKind.Delta:
                ServerMap.Merge(m);
                // A greeting that asks back gets an offer.
                if (m.AskBack)
                    Send(sender, MapKind.Here, false, new List<MapRun>(), new List<MapRun>(), ServerMap.Size);
                break;
            case MapKind.Request:
                // Without a snapshot the request gets no reply.
                if (ServerMap.Snapshot(out var size, out var walked, out var seen))
                    Send(sender, MapKind.Full, false, walked, seen, size);
                break;
        }
    }

    private static void OnPlayer(long sender, MapMessage m)
    {
        if (_minimap == null || Game.m_noMap) return;
        // A map of another size cannot be mapped onto this one.
        if (m.Size != _minimap.m_textureSize)
        {
            if (_mismatched.Add(sender))
                Plugin.Log.LogWarning($"Ignored the map from {sender}: its map is {m.Size} pixels wide, " +
                                      $"this one {_minimap.m_textureSize}.");
            return;
        }
        switch (m.Kind)
        {
            case MapKind.Full or MapKind.Delta:
                // Queued and applied over the following frames.
                foreach (var run in m.Walked) _incoming.Enqueue((true, run));
                foreach (var run in m.Seen) _incoming.Enqueue((false, run));
                // A player answers another's greeting only once its own answer wait is over.
                if (m.AskBack && _settled)
                    Send(sender, MapKind.Here, false, new List<MapRun>(), new List<MapRun>());
                break;
            case MapKind.Here:
                // Offers that arrive after the request are ignored. The FromServer flag feeds
                // Pick's preference.
                if (!_requested) _offers.Add((sender, m.FromServer));
                break;
            case MapKind.Request:
                // A player that has not greeted yet ignores requests.
                if (_greeted)
                    Send(sender, MapKind.Full, false,
                        MapRuns.FromBits(MapVision.Explored(_minimap), null),
                        MapRuns.FromBits(MapVision.ExploredOthers(_minimap), MapVision.Explored(_minimap)));
                break;
        }
    }

    // Walking beats seeing, and an explored bit is never downgraded.
    private static void ApplyIncoming()
    {
        // applied counts bits newly set, and visited counts pixels examined. Either limit ends
        // this frame's work, even in the middle of a run.
        var applied = 0;
        var visited = 0;
        if (_incoming.Count > 0)
        {
            var explored = MapVision.Explored(_minimap);
            var others = MapVision.ExploredOthers(_minimap);
            var size = _minimap.m_textureSize;
            // _applying keeps the Explore patch from putting these bits into _walked, so received
            // pixels are not sent back out.
            _applying = true;
            try
            {
                while (_incoming.Count > 0 && applied < ApplyChangesPerFrame && visited < ApplyVisitsPerFrame)
                {
                    var (walked, run) = _incoming.Peek();
                    var end = Math.Min(run.Start + run.Length, explored.Length);
                    // _incomingDone is how far into the head run earlier frames got. For a run at
                    // 100 of length 50 that stopped at pixel 130, it holds 30, and the next frame
                    // resumes at 130. Math.Max keeps the start from going below 0, and end is cut
                    // at the array length.
                    var i = Math.Max(0, run.Start + _incomingDone);
                    for (; i < end && applied < ApplyChangesPerFrame && visited < ApplyVisitsPerFrame;
                         i++, visited++)
                    {
                        // Explored pixels are never touched. A seen run also skips pixels already
                        // seen, while a walked run turns seen pixels into explored ones.
                        if (explored[i] || !walked && others[i]) continue;
                        // Index to coordinates: with size 2048, index 4100 is x 4, y 2.
                        if (walked ? MapVision.Explore(_minimap, i % size, i / size)
                                   : MapVision.ExploreOthers(_minimap, i % size, i / size))
                            applied++;
                    }
                    // A run leaves the queue only when finished, so a partial run stays at the
                    // head for Peek.
                    if (i >= end) { _incoming.Dequeue(); _incomingDone = 0; }
                    else _incomingDone = i - run.Start;
                }
            }
            finally
            {
                _applying = false;
            }
        }
        // _fogDirty carries changes across frames, so a throttled apply still happens once the
        // interval passes or the queue empties.
        _fogDirty |= applied > 0;
        // While arrivals remain, the fog texture is applied at most once per interval.
        if (!_fogDirty || _incoming.Count != 0 && Time.time < _nextFog) return;
        _fogDirty = false;
        _nextFog = Time.time + ApplyFogInterval;
        MapVision.FogTexture(_minimap).Apply();
    }

    // Splits a message into parts and queues them for the target.
    private static int Send(long target, MapKind kind, bool askBack,
                            List<MapRun> walked, List<MapRun> seen, int size = 0)
    {
        // A zero size falls back to the local texture size, or to 0 without a minimap; the server
        // passes ServerMap.Size itself.
        if (size == 0) size = _minimap != null ? _minimap.m_textureSize : 0;
        var parts = MapWire.WriteParts(ZNet.World.m_uid, kind, askBack, ServerMap.Active, size,
            walked, seen);
        foreach (var part in parts) PinSync.Enqueue(target, Method, new ZPackage(part));
        if (kind is MapKind.Full or MapKind.Delta)
            PinLog.Sync("map", $"{kind} to {target}: {walked.Count} walked runs, " +
                               $"{seen.Count} seen runs in {parts.Count} parts");
        // The greeting uses the part count to lengthen its answer wait.
        return parts.Count;
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class Register
    {
        private static void Postfix()
        {
            // With _minimap cleared, Tick and OnPlayer do nothing until LoadMapData hands over the
            // new minimap.
            _minimap = null;
            OnSettingChanged();
            // Mismatch warnings are allowed again only here, once per network start.
            _mismatched.Clear();
            ZRoutedRpc.instance?.Register<ZPackage>(Method, OnMessage);
        }
    }

    // A newly loaded minimap starts the exchange over.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.LoadMapData))]
    private static class LoadMapData
    {
        private static void Postfix(Minimap __instance)
        {
            _minimap = __instance;
            OnSettingChanged();
        }
    }

    // Records the pixels the game's own explorer newly revealed.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(int), typeof(int))]
    private static class Explore
    {
        private static void Postfix(Minimap __instance, int x, int y, bool __result)
        {
            // Bits written by ApplyIncoming, bits set before the greeting and bits on another
            // minimap are not recorded. The index y*size+x is the one ApplyIncoming splits with %
            // and /.
            if (__result && !_applying && _greeted && __instance == _minimap)
                _walked.Add(y * __instance.m_textureSize + x);
        }
    }
}
