/*
 * Keeps the saved RegistryData (pins, deleted spots, gone nodes) together with two position
 * indexes and a member-to-pin map, and every add or drop goes through Own, DropMember or Forget so
 * all of them agree. Scans feed Observe and ObservePlaces, which add sightings or merge them into
 * pins. Prune times out nodes and chests that stop being found. UpdateChecks pushes the checked
 * state to the map. Local changes collect in change sets that TakeDelta returns and clears, while
 * ApplyRemote runs the same merge with _remote set so incoming data is not queued again. Bind must
 * follow construction once the map is loaded, and Dirty tells the caller to save.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ResourcePins
{
    // Keeps resource and place pins on the map in step with what scans report.
    public sealed class PinRegistry
    {
        /// <summary>
        /// Used wherever a map pin, place or place deletion is matched, always on horizontal (XZ)
        /// distance, so height differences never split a match.
        /// </summary>
        public const float SimilarPinDistance = 1f;

        // Stacked nodes sit within a few centimetres of each other. Anything
        // within this is the same resource.
        public const float SameNodeDistance = 0.5f;

        /// <summary>
        /// Compared with full 3D distance, unlike the pin distances, so chests stacked on different
        /// floors stay separate.
        /// </summary>
        public const float SameChestDistance = 0.5f;

        // A new place pin is not added while a pin we do not own is this close.
        public const float PlaceGuardDistance = 5f;

        // A node we have stopped finding is only counted gone once it has been
        // missing this long.
        public const float AbsenceSeconds = 10f;

        /// <summary>
        /// The registry edits this object in place; Export hands back the same instance.
        /// </summary>
        private readonly RegistryData _data;
        /// <summary>
        /// Indexes every non-place member by item and position. Place members are never added, so a
        /// sighting can only match a resource member.
        /// </summary>
        private readonly SpotIndex<Member> _members = new SpotIndex<Member>();
        /// <summary>
        /// Must hold exactly the members in _members; Own adds to both, and DropMember and Forget
        /// remove from both.
        /// </summary>
        private readonly Dictionary<Member, PinRecord> _owner = new Dictionary<Member, PinRecord>();
        /// <summary>
        /// Mirrors _data.Gone for lookup by item and position; MarkGone and ForgetGone update both
        /// together.
        /// </summary>
        private readonly SpotIndex<GoneNode> _gone = new SpotIndex<GoneNode>();

        // A client keeps the server's records out of the changed set: they are
        // already the server's, and sending them back would only ping-pong.
        private bool _remote;

        /// <summary>
        /// Optional callback taking an event name such as "add", "merge", "drop" or "remove", the
        /// pin, and a detail string.
        /// </summary>
        public Action<string, PinRecord, string> Log;

        public PinRegistry(RegistryData data, long worldUid)
        {
            _data = data;
            // Files without chest lists get empty ones first, because Migrate, Looted and Prune
            // read Chests without a null check.
            for (int i = 0; i < data.Pins.Count; i++)
                if (data.Pins[i].Chests == null) data.Pins[i].Chests = new List<ChestState>();

            // Runs before the indexes are built, so they are built from the migrated pins, whose
            // resource members are already cleared.
            if (data.Version < RegistryData.CurrentVersion) Migrate();

            // Rebuilds the member index from the saved pins and leaves place members out.
            for (int i = 0; i < data.Pins.Count; i++)
            {
                PinRecord pin = data.Pins[i];
                foreach (Member m in pin.Members)
                    if (m.Kind != MemberKind.Place) Own(pin, m);
            }
            for (int i = 0; i < data.Gone.Count; i++)
            {
                GoneNode g = data.Gone[i];
                _gone.Add(g.Item, g.Pos, g);
            }

            // Pick times, chest states and gone nodes belong to the world they
            // were read in.
            if (data.WorldUid != worldUid)
            {
                foreach (Member m in data.Pins.SelectMany(p => p.Members))
                {
                    // ReadyAt 0 with Unknown false reads as not picked, so Regrowing is false
                    // until a scan in this world reports a pick.
                    m.ReadyAt = 0;
                    m.Unknown = false;
                }
                foreach (PinRecord pin in data.Pins) pin.Chests?.Clear();
                _gone.Clear();
                data.Gone.Clear();
                data.WorldUid = worldUid;
                // Set so the reset and the new uid are saved.
                Dirty = true;
            }
        }

        /// <summary>
        /// A live view: it changes as scans add pins and drops remove them.
        /// </summary>
        public IReadOnlyList<PinRecord> Pins { get { return _data.Pins; } }

        // Whether we have ever accounted for this place: it is known, or it was
        // deleted.
        public bool KnowsPlace(string location, V3 pos)
        {
            // Place matches at strictly under SimilarPinDistance, while Deleted also accepts a
            // distance exactly equal to it.
            return Place(location, pos) != null || Deleted(location, pos, SimilarPinDistance);
        }

        /// <summary>
        /// Set by every path that changes data and never cleared in this class, so the caller
        /// resets it after saving.
        /// </summary>
        public bool Dirty { get; set; }
        public bool Migrated { get; set; }

        public RegistryData Export()
        {
            return _data;
        }

        // Older files kept a place's contents on its own pin. Each place now has
        // one pin with a single Place member; a second pin on the same place
        // folds its chests into the kept one. Resource pins lose their members,
        // and the deletions and gone nodes are cleared.
        private void Migrate()
        {
            var kept = new List<PinRecord>();
            foreach (PinRecord old in _data.Pins)
            {
                if (!old.IsPlace) { old.Members.Clear(); kept.Add(old); continue; }

                // Taken before the first pin's Chests is replaced below, so its own chests are
                // added back into its fresh list.
                List<ChestState> chests = old.Chests;
                // Searches only pins already kept, so the first pin of a place in file order
                // becomes the one kept.
                PinRecord pin = Place(kept, old.Item, old.Anchor);
                if (pin == null)
                {
                    old.Members = new List<Member> { new Member { Pos = old.Anchor, Kind = MemberKind.Place } };
                    old.Chests = new List<ChestState>();
                    kept.Add(old);
                    pin = old;
                }
                else _copies.Add((old, pin));

                foreach (ChestState c in chests)
                {
                    // Duplicate chests fold together, and a chest counts as empty if any copy had
                    // it empty: copies with Empty false and true give true.
                    ChestState have = pin.Chests.FirstOrDefault(x => V3.Distance(x.Pos, c.Pos) < SameChestDistance);
                    if (have == null) pin.Chests.Add(c); else have.Empty |= c.Empty;
                }
            }
            _data.Pins = kept;
            _data.Ignored.Clear();
            _data.Gone.Clear();
            _data.Version = RegistryData.CurrentVersion;
            Migrated = true;
            Dirty = true;
        }

        // Pins the migration merged away, paired with the pin that kept their
        // contents. Bind removes their markers from the map.
        private readonly List<(PinRecord copy, PinRecord kept)> _copies = new List<(PinRecord, PinRecord)>();

        // Called once the map is ready.
        public void Bind(IPinMap map, IEnumerable<(object handle, V3 pos, int type)> loaded)
        {
            // Each record claims at most one map pin, the first of its type within
            // SimilarPinDistance horizontally, and a claimed pin leaves this list.
            List<(object handle, V3 pos, int type)> left = loaded.ToList();
            // Iterates a copy because Forget removes records from _data.Pins.
            foreach (PinRecord pin in _data.Pins.ToList())
            {
                int i = left.FindIndex(l => l.type == pin.Type && V3.DistanceXZ(l.pos, pin.Anchor) < SimilarPinDistance);
                if (i >= 0) { pin.Handle = left[i].handle; left.RemoveAt(i); }
                else { Forget(pin, false); Log?.Invoke("missing", pin, ""); }
            }
            // Runs after every record has claimed its marker, so a marker still unclaimed near a
            // copy's anchor belongs to no record and is removed.
            foreach (var c in _copies)
            {
                PinRecord copy = c.copy, kept = c.kept;
                if (kept.Handle != null)
                {
                    // The kept pin now holds the copy's chests too, so its checked state is
                    // computed again and pushed to the map.
                    kept.AppliedChecked = Looted(kept);
                    map.SetChecked(kept.Handle, kept.AppliedChecked);
                }
                int i = left.FindIndex(l => l.type == copy.Type && V3.DistanceXZ(l.pos, copy.Anchor) < SimilarPinDistance);
                if (i >= 0) { map.Remove(left[i].handle); left.RemoveAt(i); Log?.Invoke("remove", copy, "duplicate"); }
            }
            // Cleared so a later Bind call does not process the copies again.
            _copies.Clear();
        }

        // Whether a map pin already belongs to one of our records.
        private bool IsBound(object handle)
        {
            // Compares handles by reference over every pin, so each call is linear in the number
            // of pins.
            return _data.Pins.Any(r => r.Handle == handle);
        }

        // A pin of ours already on the map that no record holds yet. Taking it
        // over avoids drawing a second one in the same place.
        private object Adoptable(IPinMap map, V3 pos, int type, string label)
        {
            // A found pin that a record already holds is not offered, so two records never share a
            // map pin.
            object handle = map.FindOwn(pos, type, label);
            return handle == null || IsBound(handle) ? null : handle;
        }

        // -------- find sightings: accumulate weight --------

        // A sighting matches a known member, joins the nearest pin of the same
        // item within mergeRadius, or starts a new pin. A picked one-shot node is
        // dropped. Position is never rewritten: a member goes stale in place and
        // is forgotten after AbsenceSeconds.
        public void Observe(IPinMap map, IEnumerable<Sighting> sightings, int pinType, float mergeRadius)
        {
            foreach (Sighting s in sightings)
            {
                // A sighting at a gone spot revives it. A remote sighting not newer than the gone
                // time is skipped: with At 100, SeenAt 90 is skipped and SeenAt 120 clears the
                // record and goes on.
                GoneNode gone = _gone.Find(s.Item, s.Pos);
                if (gone != null)
                {
                    if (_remote && s.SeenAt <= gone.At) continue;
                    ForgetGone(gone);
                }

                Member m = _members.Find(s.Item, s.Pos);
                if (m != null)
                {
                    PinRecord owner = _owner[m];
                    // Only a local sighting clears Absent; a remote one leaves this player's
                    // absence timer running.
                    if (!_remote) m.Absent = false;
                    if (s.SeenAt > m.SeenAt) { m.SeenAt = s.SeenAt; Dirty = true; }

                    // The member is dropped and recorded gone at the sighting's time, and if it
                    // was the last one the pin leaves the map.
                    if (m.Kind == MemberKind.Oneshot && s.Picked) DropMember(map, owner, m, "picked", s.SeenAt);
                    else if (m.Kind == MemberKind.Regrows && ReadPick(m, s)) Touch(m);
                    continue;
                }

                // A picked one-shot node with no member is never pinned.
                if (s.Kind == MemberKind.Oneshot && s.Picked) continue;

                var member = new Member { Pos = s.Pos, Kind = s.Kind, SeenAt = s.SeenAt };
                if (s.Kind == MemberKind.Regrows) (member.ReadyAt, member.Unknown) = PickState(s);

                // Remote sightings carry the sender's pin anchor, so merging happens against the
                // same point the sender used.
                V3 anchor = s.Anchor ?? s.Pos;
                PinRecord pin = Nearest(s.Item, anchor, mergeRadius);

                if (pin != null)
                {
                    pin.Members.Add(member);
                    Log?.Invoke("merge", pin, s.Kind.ToString());
                }
                else
                {
                    // Deletions block only new pins; a sighting that merges into an existing pin
                    // is kept even near a deleted spot.
                    if (Deleted(s.Item, anchor, mergeRadius)) continue;

                    object handle = Adoptable(map, anchor, pinType, s.Label);
                    // With nothing to adopt, any pin of this type near the anchor blocks the new
                    // pin, and the sighting is dropped.
                    if (handle == null && map.HasPinNear(anchor, pinType)) continue;

                    pin = new PinRecord { Item = s.Item, Type = pinType, Anchor = anchor, Label = s.Label };
                    pin.Members.Add(member);
                    pin.Handle = handle ?? map.Add(anchor, pinType, s.Label);
                    _data.Pins.Add(pin);
                    Log?.Invoke(handle != null ? "adopt" : "add", pin, s.Kind.ToString());
                }

                // Both branches end here, so every new member is indexed and queued for the next
                // delta.
                Own(pin, member);
                Touch(member);
                Dirty = true;
            }
        }

        // A place's label lives on the pin, so renaming one is the pin's own
        // rename.
        private void Relabel(IPinMap map, PinRecord pin, string label)
        {
            pin.Label = label;
            if (pin.Handle != null) map.Rename(pin.Handle, label);
            Dirty = true;
        }

        // Only where the pin had nothing better to say than its category.
        // labelOf is asked once per location.
        public void RelabelPlaces(IPinMap map, Func<string, string> labelOf)
        {
            var known = new Dictionary<string, string>();
            foreach (PinRecord pin in _data.Pins.Where(p => p.IsPlace && p.Label == PlaceCatalog.Fallback(p.Category)))
            {
                // Results are cached per location, null ones included, so labelOf is called once
                // per location even when it returns nothing.
                if (!known.TryGetValue(pin.Item, out string label)) known[pin.Item] = label = labelOf(pin.Item);
                if (label == null || label == pin.Label) continue;
                Relabel(map, pin, label);
                // A place pin's single member stands for the place, so touching it puts the new
                // label in the next delta.
                Touch(pin.Members[0]);
            }
        }

        // Resource pins whose item is no longer pinned are removed. Place pins
        // are never swept.
        public void DropItems(IPinMap map, Func<string, bool> pinned)
        {
            // Iterates a copy because Forget removes from _data.Pins.
            foreach (PinRecord pin in _data.Pins.Where(p => !p.IsPlace && !pinned(p.Item)).ToList())
            {
                // Taken out of the change set so the next delta does not send members of a removed
                // pin.
                _changed.ExceptWith(pin.Members);
                // Not added to Ignored, so pinning the item again lets scans add these pins back.
                Forget(pin, false);
                map.Remove(pin.Handle);
                Log?.Invoke("remove", pin, "not in Items");
            }
        }

        // A known place near a sighting is relabelled if it still shows its
        // fallback label, not duplicated. Chest sightings update the chests of
        // the place that owns them.
        public void ObservePlaces(IPinMap map, IEnumerable<PlaceSighting> places,
            IEnumerable<ChestSighting> chests, int placeType)
        {
            foreach (PlaceSighting s in places)
            {
                PinRecord known = Place(s.Location, s.Pos);
                if (known != null)
                {
                    // Only a label still equal to the category fallback is replaced; a label set
                    // any other way stays.
                    if (known.Label == PlaceCatalog.Fallback(known.Category) && s.Label != known.Label)
                    {
                        Relabel(map, known, s.Label);
                        Touch(known.Members[0]);
                    }
                }
                else if (!Deleted(s.Location, s.Pos, SimilarPinDistance))
                {
                    object handle = Adoptable(map, s.Pos, placeType, s.Label);
                    // With nothing to adopt, any map pin within PlaceGuardDistance that no record
                    // holds blocks the new place pin.
                    if (handle == null && map.PinsNear(s.Pos, PlaceGuardDistance).Any(p => !IsBound(p))) continue;

                    var pin = new PinRecord
                    {
                        Item = s.Location, Type = placeType, Anchor = s.Pos,
                        Category = s.Category, Label = s.Label,
                        Interior = s.Interior, Radius = s.Radius,
                    };
                    // Not passed to Own, so place members stay out of the member index and Prune
                    // skips them.
                    var member = new Member { Pos = s.Pos, Kind = MemberKind.Place };
                    pin.Members.Add(member);
                    pin.Handle = handle ?? map.Add(s.Pos, placeType, s.Label);
                    _data.Pins.Add(pin);
                    Touch(member);
                    Dirty = true;
                    Log?.Invoke(handle != null ? "adopt" : "add", pin, s.Category);
                }
            }

            foreach (ChestSighting c in chests)
            {
                // A chest belongs to the first loot-bearing place whose area, from anchor,
                // interior flag and radius, contains it; a chest with no such place is ignored.
                PinRecord pin = _data.Pins.FirstOrDefault(p => p.IsPlace && PlaceCatalog.HasLoot(p.Category)
                    && PlaceCatalog.OwnsChest(p.Anchor, p.Interior, p.Radius, c.Pos));
                if (pin == null) continue;
                ChestState cs = pin.Chests.FirstOrDefault(x => V3.Distance(x.Pos, c.Pos) < SameChestDistance);
                // A remote batch never reports an unknown fill and never changes a chest already
                // recorded empty.
                if (_remote && (c.Fill == ChestFill.Unknown || (cs?.Empty ?? false))) continue;

                // A local unknown fill removes the chest record.
                if (c.Fill == ChestFill.Unknown) { if (cs != null && pin.Chests.Remove(cs)) Dirty = true; continue; }
                bool empty = c.Fill == ChestFill.Empty;
                if (cs == null)
                {
                    cs = new ChestState { Pos = c.Pos, Empty = empty };
                    pin.Chests.Add(cs);
                    TouchChest(cs);
                    Dirty = true;
                }
                else
                {
                    cs.Absent = false;
                    // Only a real change is queued, so a chest reported with the same fill again
                    // adds nothing to the next delta.
                    if (cs.Empty != empty) { cs.Empty = empty; TouchChest(cs); Dirty = true; }
                }
            }
        }

        // -------- absence --------

        private readonly HashSet<Member> _changed = new HashSet<Member>();
        private readonly HashSet<ChestState> _changedChests = new HashSet<ChestState>();
        private readonly HashSet<GoneNode> _newGone = new HashSet<GoneNode>();

        // Given a find scan that covers this spot, what do we know about gone.
        // Judged against the player rather than the scan's centre. A pin with no
        // members is only judged once the whole merge radius around it is in
        // range.
        public void Prune(IPinMap map, V3 player, float radius, float mergeRadius,
            Func<string, V3, bool> nodeAt, Func<V3, bool> chestAt, float realtime, long now)
        {
            // Iterates a copy because dropping a pin removes it from _data.Pins.
            foreach (PinRecord pin in _data.Pins.ToList())
            {
                foreach (ChestState c in pin.Chests.ToList())
                {
                    // Out of range or still found resets the timer. After a first miss at realtime
                    // 100, the chest is removed at the first scan with realtime of 110 or more
                    // that still misses it.
                    if (V3.DistanceXZ(c.Pos, player) > radius || chestAt(c.Pos)) { c.Absent = false; continue; }
                    if (!c.Absent) { c.Absent = true; c.AbsentSince = realtime; }
                    else if (realtime - c.AbsentSince >= AbsenceSeconds) { pin.Chests.Remove(c); Dirty = true; }
                }

                // A resource pin with no members is judged by its anchor, and gone means the whole
                // pin is removed.
                if (!pin.IsPlace && pin.Members.Count == 0)
                {
                    // With radius 30 and mergeRadius 5, an anchor 20 away sums to 25 and is
                    // judged; at 27 away it sums to 32 and is skipped.
                    if (V3.DistanceXZ(pin.Anchor, player) + mergeRadius > radius || nodeAt(pin.Item, pin.Anchor))
                    { pin.Absent = false; continue; }
                    if (!pin.Absent) { pin.Absent = true; pin.AbsentSince = realtime; }
                    else if (realtime - pin.AbsentSince >= AbsenceSeconds)
                    {
                        // Recorded gone at now, on the same clock as SeenAt and ReadyAt, and
                        // queued for the delta only when local.
                        GoneNode g = MarkGone(pin.Item, pin.Anchor, now);
                        if (!_remote) _newGone.Add(g);
                        DropUnclaimed(map, pin);
                    }
                    continue;
                }

                foreach (Member m in pin.Members.ToList())
                {
                    // Place members have no node to find and are never timed out.
                    if (m.Kind == MemberKind.Place) continue;
                    if (V3.DistanceXZ(m.Pos, player) > radius || nodeAt(pin.Item, m.Pos)) { m.Absent = false; continue; }

                    if (!m.Absent) { m.Absent = true; m.AbsentSince = realtime; }
                    else if (realtime - m.AbsentSince >= AbsenceSeconds) DropMember(map, pin, m, "gone", now);
                }
            }
        }

        // -------- check state --------

        // A pin is marked while there is nothing here to take.
        public void UpdateChecks(IPinMap map, long now)
        {
            foreach (PinRecord pin in _data.Pins)
            {
                // Memberless resource pins are skipped and keep whatever checked state they last
                // had.
                if (!pin.IsPlace && pin.Members.Count == 0) continue;
                bool checked_ = pin.IsPlace ? Looted(pin) : Regrowing(pin, now);
                // AppliedChecked holds the last value sent to the map, so only a change reaches
                // the map.
                if (checked_ == pin.AppliedChecked) continue;

                map.SetChecked(pin.Handle, checked_);
                pin.AppliedChecked = checked_;
                Dirty = true;
                Log?.Invoke(checked_ ? "check" : "uncheck", pin, "");
            }
        }

        // -------- removal --------

        // A pin the player removed is remembered, so it is not added again.
        public void OnRemovedByHand(object handle)
        {
            PinRecord pin = _data.Pins.FirstOrDefault(p => p.Handle == handle);
            // A handle that no record holds is a pin this registry does not manage, so it is left
            // alone.
            if (pin == null) return;
            // The player already removed the map pin, so only the record is dropped and its anchor
            // is added to Ignored.
            Forget(pin, true);
            Log?.Invoke("ignore", pin, "");
        }

        // -------- sync between clients and the server --------

        // A batch is one client's local reading of the world, handed to the world
        // owner. The owner applies it through this same merge, so two clients
        // seeing the same rock turn into one pin instead of two.
        public void ApplyRemote(IPinMap map, SyncBatch batch, int pinType, float mergeRadius, int placeType)
        {
            // Turns off change queueing and remote-only rules for the whole batch; the finally
            // resets it even if applying throws.
            _remote = true;
            try
            {
                // Gone records are applied before the sightings, so a sighting in the same batch
                // that is newer than a gone record brings the node back.
                foreach (GoneNode g in batch.Gone)
                {
                    Member m = _members.Find(g.Item, g.Pos);
                    if (m == null)
                    {
                        // With no member, the spot is recorded gone and a memberless pin of the
                        // same item within SameNodeDistance of it is removed.
                        MarkGone(g.Item, g.Pos, g.At);
                        PinRecord lost = _data.Pins.FirstOrDefault(p => !p.IsPlace && p.Members.Count == 0 && p.Item == g.Item
                            && V3.DistanceXZ(p.Anchor, g.Pos) < SameNodeDistance);
                        if (lost != null) DropUnclaimed(map, lost);
                    }
                    else if (m.SeenAt > g.At) _changed.Add(m);
                    else DropMember(map, _owner[m], m, "gone", g.At);
                }

                Observe(map, batch.Resources, pinType, mergeRadius);
                ObservePlaces(map, batch.Places, batch.Chests, placeType);
            }
            finally { _remote = false; }
        }

        public SyncBatch Snapshot(Func<object, string> nameOf)
        {
            // Null filters make Build include every pin, member and chest, and every gone record
            // is copied into the batch.
            SyncBatch batch = Build(nameOf, null, null);
            foreach (GoneNode g in _data.Gone)
                batch.Gone.Add(new GoneNode(g.Item, g.Pos, g.At));
            return batch;
        }

        // Only what changed since the last broadcast, not the whole world saved
        // so far. New gone records are sent only while they are still the ones
        // on file.
        public SyncBatch TakeDelta(Func<object, string> nameOf)
        {
            // Null, not an empty batch, means nothing changed since the last call.
            if (_changed.Count == 0 && _changedChests.Count == 0 && _newGone.Count == 0) return null;
            SyncBatch batch = Build(nameOf, _changed, _changedChests);
            // A gone record revived since it was queued is no longer the object in the index, so
            // it is left out.
            foreach (GoneNode g in _newGone.Where(g => _gone.Find(g.Item, g.Pos) == g))
                batch.Gone.Add(new GoneNode(g.Item, g.Pos, g.At));
            _changed.Clear();
            _changedChests.Clear();
            _newGone.Clear();
            return batch;
        }

        /// <summary>
        /// A null set includes everything of that kind; a set includes only its entries.
        /// </summary>
        private SyncBatch Build(Func<object, string> nameOf, HashSet<Member> members, HashSet<ChestState> chests)
        {
            var batch = new SyncBatch();
            foreach (PinRecord pin in _data.Pins)
            {
                if (pin.IsPlace)
                {
                    // A place is sent only when its member changed, but its chests are filtered on
                    // their own, so a chest change can go out without its place.
                    if (members == null || members.Contains(pin.Members[0]))
                        batch.Places.Add(new PlaceSighting { Location = pin.Item, Category = pin.Category, Label = pin.Label,
                            Pos = pin.Anchor, Interior = pin.Interior, Radius = pin.Radius });
                    foreach (ChestState c in pin.Chests)
                        if (chests == null || chests.Contains(c))
                            batch.Chests.Add(new ChestSighting { Pos = c.Pos, Fill = c.Empty ? ChestFill.Empty : ChestFill.Full });
                    continue;
                }

                // Falls back to the map pin's name when the record has no label.
                string label = pin.Label ?? nameOf(pin.Handle);
                foreach (Member m in pin.Members)
                {
                    if (members != null && !members.Contains(m)) continue;
                    batch.Resources.Add(new Sighting
                    {
                        Item = pin.Item, Label = label, Kind = m.Kind, Pos = m.Pos, Anchor = pin.Anchor,
                        Picked = m.ReadyAt > 0 || m.Unknown, ReadyAt = m.ReadyAt, SeenAt = m.SeenAt
                    });
                }
            }
            return batch;
        }

        // -------- state --------

        public static bool Regrowing(PinRecord pin, long now)
        {
            bool known = false;
            foreach (Member m in pin.Members)
            {
                if (m.Kind != MemberKind.Regrows) continue;
                // Any regrowing member that is ready, unread or past its time leaves the pin
                // unchecked. With ReadyAt values 1000 and 2000, now 1500 gives false; a pin with
                // no regrowing members also gives false.
                if (m.Unknown || m.ReadyAt == 0 || now > m.ReadyAt) return false;
                known = true;
            }
            return known;
        }

        public static bool Looted(PinRecord pin)
        {
            // A place with no known chests is never looted.
            return pin.Chests.Count > 0 && pin.Chests.All(c => c.Empty);
        }

        // Returns whether anything the pin shows changed.
        private bool ReadPick(Member m, Sighting s)
        {
            var (ready, unknown) = PickState(s);

            if (_remote)
            {
                // Two clients describing the same rock's pick may read it a few
                // seconds apart. Keeping the later time means a delta applied
                // out of order cannot move the pin backwards.
                if (ready <= m.ReadyAt) return false;
                unknown = false;
            }

            // A local reading is also applied when it moves the time back or to unknown; only
            // remote readings are limited to moving it forward.
            if (m.ReadyAt == ready && m.Unknown == unknown) return false;
            m.ReadyAt = ready;
            m.Unknown = unknown;
            return true;
        }

        // A picked node with no known pick time has an unknown regrowth.
        private static (long ready, bool unknown) PickState(Sighting s)
        {
            // A known ready time wins, then a missing pick time means unknown. Otherwise, picked
            // at T with RespawnMinutes 30 gives T + 30 × 60 × 10,000,000 ticks.
            if (s.Picked && s.ReadyAt > 0) return (s.ReadyAt, false);
            if (s.Picked && s.PickedTime <= 0) return (0, true);
            if (s.Picked) return (s.PickedTime + (long)(s.RespawnMinutes * 60.0 * TimeSpan.TicksPerSecond), false);
            return (0, false);
        }

        /// <summary>
        /// Remote changes are never queued, so a client does not send the server's data back.
        /// </summary>
        private void Touch(Member m) { if (!_remote) _changed.Add(m); }
        private void TouchChest(ChestState c) { if (!_remote) _changedChests.Add(c); }

        // -------- accessors --------

        private PinRecord Place(string location, V3 pos) { return Place(_data.Pins, location, pos); }

        private static PinRecord Place(IEnumerable<PinRecord> pins, string location, V3 pos)
        {
            // Returns the first place pin of that location within SimilarPinDistance on XZ.
            return pins.FirstOrDefault(p => p.IsPlace && p.Item == location && V3.DistanceXZ(p.Anchor, pos) < SimilarPinDistance);
        }

        private bool Deleted(string item, V3 pos, float radius)
        {
            // Includes the boundary: a deletion exactly at radius still counts.
            return _data.Ignored.Any(d => d.Item == item && V3.DistanceXZ(d.Pos, pos) <= radius);
        }

        // -------- model --------

        // Pins of the same resource within mergeRadius are the same rock seen
        // twice.
        private PinRecord Nearest(string item, V3 pos, float mergeRadius)
        {
            PinRecord best = null;
            // Starts at mergeRadius, and a pin at exactly that distance qualifies. Ties go to the
            // later pin, because an equal distance replaces the current best.
            float bestDist = mergeRadius;
            foreach (PinRecord pin in _data.Pins)
            {
                // Measured from pin anchors, not member positions, so a large cluster merges only
                // around its first anchor.
                float d = V3.DistanceXZ(pin.Anchor, pos);
                if (pin.Item != item || d > bestDist) continue;
                best = pin;
                bestDist = d;
            }
            return best;
        }

        private void Own(PinRecord pin, Member m)
        {
            // The index key is the item and position at this moment; members never move, so the
            // same key removes them later.
            _members.Add(pin.Item, m.Pos, m);
            _owner[m] = pin;
        }

        // What the file remembers about a node it no longer finds. A later time
        // replaces an earlier one.
        private GoneNode MarkGone(string item, V3 pos, long at)
        {
            // Keeps the later time. With a record at 100, a call with 80 changes nothing and
            // leaves Dirty as it was, while 120 updates it.
            GoneNode g = _gone.Find(item, pos);
            if (g == null) { g = new GoneNode(item, pos, at); _gone.Add(item, pos, g); _data.Gone.Add(g); }
            else if (g.At < at) g.At = at;
            else return g;
            Dirty = true;
            return g;
        }

        private void ForgetGone(GoneNode g)
        {
            _gone.Remove(g.Item, g.Pos, g);
            _data.Gone.Remove(g);
            Dirty = true;
        }

        private void DropMember(IPinMap map, PinRecord pin, Member m, string why, long at)
        {
            // Taken out of the pin and both indexes before the gone record is written.
            pin.Members.Remove(m);
            _members.Remove(pin.Item, m.Pos, m);
            _owner.Remove(m);
            GoneNode g = MarkGone(pin.Item, m.Pos, at); if (!_remote) _newGone.Add(g);
            Dirty = true;

            Log?.Invoke("drop", pin, why);
            // The last member leaving removes the pin from the records and the map, without adding
            // it to Ignored.
            if (pin.Members.Count > 0) return;

            Forget(pin, false);
            map.Remove(pin.Handle);
            Log?.Invoke("remove", pin, "");
        }

        // A pin with no members whose node is gone.
        private void DropUnclaimed(IPinMap map, PinRecord pin)
        {
            Forget(pin, false);
            map.Remove(pin.Handle);
            Log?.Invoke("remove", pin, "unclaimed");
        }

        private void Forget(PinRecord pin, bool ignore)
        {
            // Place members are skipped because they were never indexed; the map marker is left
            // for the caller to remove.
            foreach (Member m in pin.Members.Where(m => m.Kind != MemberKind.Place))
            {
                _members.Remove(pin.Item, m.Pos, m);
                _owner.Remove(m);
            }
            if (ignore) _data.Ignored.Add(new Spot(pin.Item, pin.Anchor));
            _data.Pins.Remove(pin);
            Dirty = true;
        }
    }
}
