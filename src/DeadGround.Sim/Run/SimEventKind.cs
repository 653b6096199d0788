namespace DeadGround.Run;

/// <summary>
/// What happened, with where. The presentation layer turns this into particles, camera shake and sound;
/// the simulation never knows those exist. Replay verification can hash the event stream.
/// </summary>
public enum SimEventKind
{
    /// <summary>
    /// Kinds are told apart by their numeric value, so a new one goes at the end. Inserting one
    /// shifts every later value and anything keyed or hashed on them. At most 512 events are kept
    /// per tick, and the rest are dropped.
    /// </summary>
    ShotFired,
    ProjectileHit,
    EnemyKilled,
    PlayerHurt,
    PlayerDied,
    GemDropped,
    GemCollected,
    LevelUp,
    ShellFired,   // An enemy shell or bolt launched; value = its damage
    ShellLanded,  // A lobbed shell landed and burst; value = its blast radius
    Explosion,    // A blast, for presentation (burst/flash); value = its radius
    ShotBlocked,  // A shielder turned a hit aside; direction = the blow, target = the enemy's id
    EnemyHurt,    // Any non-fatal hit, for flinch and damage flow; value = damage taken, target = the enemy's id
    Chained,      // Hit-chain arc: position = where it jumped from, direction = toward the next enemy
    CoverHit,     // Cover stopped a shot or a bolt; position = the impact
    ActCleared,   // Cross-act: value = how many acts are cleared (1 after the first)
    ActStarted,   // Cross-act: value = the one-based number of the act now beginning
    PlayerWon,    // The closing act's boss fell: run complete at 100%
    WaveCleared,  // The director counted a wave cleared; value = waves cleared so far
    Revived,      // The once-per-act lethal-hit save; value = the health it leaves
    BossArrived,  // The act's boss spawned at the Pressure→Boss switch; value = its health, target = its id
    BossPhase,    // The boss's second phase began; value = 2
    BossSweep,    // A boss swung over its locked arc (a sweep or a cut); value = the range
    BossStrike,   // A boss's dash set off along its locked heading; value = the dash distance
    BossLance,    // A lance resolved down its locked bearing; value = its range
    BossSeed,     // A seeder threw a volley or laid a carpet of pods; value = how far they reach
    PodLanded,    // A pod came down and armed; value = its blast radius
    PodDestroyed, // Player shots broke an armed pod before it burst
    BossKilled,   // The act's boss fell; value = bosses killed so far
    PodHit,       // A player shot struck an armed pod without popping it yet
}
