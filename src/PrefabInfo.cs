/*
 * Plain data passed from the game's prefabs to the classifier: PrefabInfo describes one prefab,
 * Resource is what a counted prefab yields, and SapRoot computes when a root's level is back at
 * its threshold.
 */
using System;
using System.Collections.Generic;

namespace ResourcePins;

public sealed class PrefabInfo {
    public string Name = null!;
    public bool HasCharacter, HasLeviathan, NonKinematicRigidbody;
    public List<string>? MineDrops;
    public bool KeepsZdoWhenMined;
    public List<string>? FractureDrops;
    public List<string>? DestroyDrops;
    public string? PickItem;
    public float RespawnMinutes;
    public bool DefaultPicked;
    public SapRoot? Root;
}

// a resource root's numbers, read for its regrowth
public sealed class SapRoot {
    public const string Item = "Sap";

    public string Name = null!;
    public float MaxLevel, RegenPerSec, EmptyThreshold;

    // the tick at which the level is back at EmptyThreshold, counted from lastTime, and 0
    // when there is nothing to wait for
    public long ReadyAt(float level, long lastTime, long now) {
        if (level >= EmptyThreshold || RegenPerSec <= 0) return 0;
        // Example: threshold 10, level 4 and 0.5 per second give 12 s, so full is lastTime plus
        // 120,000,000 ticks, rounded up.
        long full = lastTime + (long)Math.Ceiling((double)(EmptyThreshold - level) / RegenPerSec * 1e7);
        // Once now reaches that tick, 0 is returned, the same as for a level already at the
        // threshold.
        return now < full ? full : 0;
    }
}

public sealed class Resource {
    public string Item = null!;
    public MemberKind Kind;
    public float RespawnMinutes;
    public bool DefaultPicked;
    public SapRoot? Root;
}
