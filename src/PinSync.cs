/*
 * Shares pin changes between peers over routed RPCs. After each local scan, AfterScan sends the
 * full snapshot once per session and then each nonempty delta, all to target 0. Send splits every
 * batch into parts and queues one package per part, and each Flush sends only one of them, so how
 * often Flush is called sets the pace. Handlers registered on ZNet.Awake, which also resets the
 * session state, hand incoming batches to the server store or the tracker. When a batch asks back,
 * the receiver sends its own snapshot to that sender.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ResourcePins
{
    // Sharing the world's map between clients.
    //
    // One client scans its surroundings and tells the world owner - the player
    // whose save it lives in, or the server on a dedicated one. The owner folds
    // that into its own file and sends the answer back: everything on the
    // first transmit, then only what changed since.
    //
    // The relay lives on RoutedRPC; batches from a peer speaking another
    // protocol version are ignored with one warning per peer.
    internal static class PinSync
    {
        /// <summary>
        /// A batch on State counts as full and one on Delta as partial for the receiver.
        /// </summary>
        private const string State = "ResourcePins_State";
        private const string Delta = "ResourcePins_Delta";

        // A batch is split into parts of this many entries before sending.
        private const int PartSize = 50;

        /// <summary>
        /// Set once the first snapshot goes out; reset only when ZNet wakes.
        /// </summary>
        private static bool _greeted;

        // One package per Flush, across every batch.
        private static readonly Queue<(long target, string method, ZPackage pkg)> _outbox
            = new Queue<(long, string, ZPackage)>();

        // The first greeting scan sends the whole world once; every scan sends
        // what changed since the last one.
        internal static void AfterScan(PinRegistry registry, bool greet)
        {
            // Taken before the checks below, so changes are cleared even when sync is off or no
            // world is loaded, and they are never sent later.
            SyncBatch delta = registry.TakeDelta(NameOf);
            if (!Plugin.Sync.Value || ZRoutedRpc.instance == null || ZNet.World == null) return;

            if (greet && !_greeted)
            {
                _greeted = true;
                // The snapshot asks the receiver to answer with its own world.
                Send(0, State, registry.Snapshot(NameOf), true);
            }
            if (delta != null && !delta.IsEmpty) Send(0, Delta, delta, false);
        }

        internal static void Flush()
        {
            if (_outbox.Count == 0) return;
            // With no RPC instance left, every queued package is dropped.
            if (ZRoutedRpc.instance == null) { _outbox.Clear(); return; }
            (long target, string method, ZPackage pkg) = _outbox.Dequeue();
            ZRoutedRpc.instance.InvokeRoutedRPC(target, method, new object[] { pkg });
        }

        internal static void Enqueue(long target, string method, ZPackage pkg)
        {
            _outbox.Enqueue((target, method, pkg));
        }

        /// <summary>
        /// Senders already warned about a version mismatch.
        /// </summary>
        private static readonly HashSet<long> _mismatched = new HashSet<long>();

        private static void OnBatch(long sender, ZPackage pkg, bool full)
        {
            // Batches routed back from this session are dropped.
            if (IsSelf(sender) || !Plugin.Sync.Value || ZNet.World == null) return;
            try
            {
                // Only a version mismatch produces a warning, once per sender; any other failed
                // read drops the batch silently.
                if (!SyncWire.TryRead(pkg.GetArray(), ZNet.World.m_uid, out int version, out bool askBack, out SyncBatch batch))
                {
                    if (version != SyncWire.Protocol && _mismatched.Add(sender))
                        Plugin.Log.LogWarning($"Ignored pins from {sender}: it sends ResourcePins protocol {version}, this version "
                            + $"speaks {SyncWire.Protocol}. Every player and the server need a version on the same protocol.");
                    return;
                }

                PinLog.Sync(full ? "state" : "delta", $"from {sender}: {Count(batch)}");

                bool server = ServerStore.Active;
                if (server) ServerStore.ApplyRemote(batch);
                else Tracker.ApplyRemote(batch, full);

                if (askBack)
                {
                    SyncBatch world = server ? ServerStore.Snapshot(NameOf) : Tracker.Snapshot(NameOf);
                    // The reply goes only to the sender and does not ask back, so two peers never
                    // keep answering each other.
                    if (world != null) Send(sender, State, world, false);
                }
            }
            catch (Exception e)
            {
                // Any exception while reading or applying drops the whole batch.
                Plugin.Log.LogWarning($"Ignored a pin batch from {sender}: {e.Message}");
            }
        }

        private static bool IsSelf(long sender) { return sender == ZDOMan.GetSessionID(); }

        private static void Send(long target, string method, SyncBatch batch, bool askBack)
        {
            List<SyncBatch> parts = batch.Split(PartSize);
            for (int i = 0; i < parts.Count; i++)
            {
                // Only the first part carries askBack, so the receiver replies once per batch.
                byte[] bytes = SyncWire.Write(ZNet.World.m_uid, askBack && i == 0, parts[i]);
                _outbox.Enqueue((target, method, new ZPackage(bytes)));
            }
            PinLog.Sync(method == State ? "state" : "delta", $"to {target}: {Count(batch)} in {parts.Count} parts");
        }

        private static string NameOf(object pin)
        {
            Minimap.PinData data = pin as Minimap.PinData;
            // A handle that is not a map pin gives an empty name.
            return data == null ? "" : data.m_name;
        }
        private static string Count(SyncBatch b) { return $"{b.Resources.Count} resources {b.Places.Count} places {b.Chests.Count} chests {b.Gone.Count} gone"; }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Register
        {
            /// <summary>
            /// Runs on every ZNet.Awake, clearing session state before handlers are registered;
            /// without an RPC instance nothing is registered.
            /// </summary>
            private static void Postfix()
            {
                _greeted = false;
                _outbox.Clear();
                _mismatched.Clear();
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                rpc.Register<ZPackage>(State, (long sender, ZPackage pkg) => OnBatch(sender, pkg, true));
                rpc.Register<ZPackage>(Delta, (long sender, ZPackage pkg) => OnBatch(sender, pkg, false));
            }
        }
    }
}
