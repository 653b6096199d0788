namespace DeadGround.Run;

/// <summary>
/// What happened, with where. The presentation layer turns this into particles, camera shake and sound;
/// the simulation never knows those exist (C-002). Replay verification can hash the event stream.
/// </summary>
public enum SimEventKind
{
    ShotFired,
    ProjectileHit,
    EnemyKilled,
    PlayerHurt,
    PlayerDied,
    GemDropped,
    GemCollected,
    LevelUp,
    ShellFired,   // Lobbed projectile launched (world-space arc for presentation)
    ShellLanded,  // Lobbed projectile landed and detonated
    Explosion,    // World-space impact for presentation (burst/flash)
    ShotBlocked,  // A shot was stopped by terrain; payload = [weapon, owner, tile, reservedId, 0]
    EnemyHurt,    // Any non-fatal hit: world position for flinch / damage flow in the presentation layer
    Chained,      // Hit-chain arc: payload[3] = source, payload[4] = target (linear indices), world = source pos
    CoverHit,     // An enemy attack was stopped by terrain/reserved cover; world = the impact, payload[3] = the tile index
    ActCleared,   // Cross-act: payload[3] = zero-based act number just cleared (0 after the first)
    ActStarted,   // Cross-act: payload[3] = zero-based number of the act now beginning
    PlayerWon,    // The closing act's boss fell: run complete at 100% (Themes — Closure)
    WaveCleared,  // The director ended the run-time wave window now; next wave in 10 s (wave-timer design)
    Revived,      // The Poultice's one-time lethal-hit save (payload[3] = weapon that struck the heal)
    BossArrived,  // The act's boss spawned at the Pressure→Boss switch (payload[3] = BossKind)
    BossPhase,    // A SECOND boss phase began (payload[3] = 1): the destroyer's mask broke (Themes)
    BossSweep,    // A boss broadcast a sweep height/lane order (payload[3] = Sweep/LaneHeight, payload[4] = tile)
    BossStrike,   // A boss's discrete ground strike resolved at a tile (payload[3] = DodgeCue, payload[4] = tile)
    BossLance,    // A plant's aimed lance resolved down its locked bearing (payload[3] = origin tile, [4] = dir)
    BossSeed,     // A seeder's assembly egg landed in the walled corridor mouth (payload[3] = lane, [4] = tile)
    PodLanded,    // A dropping pod's 1.8 s air grace ended and it armed (payload[3] = pod slot)
    PodDestroyed, // A pod was flak-popped mid-air (payload[3] = pod slot)
    BossKilled,   // The act's boss fell: the reward puddle for Act 1 awaits collection (C-013)
    PodHit,       // A player shot struck an armed pod without popping it yet
}
