namespace DeadGround.Core;

/// <summary>
/// Independent RNG streams. Epic 4: arena, spawn, drop, cards; gameplay randomness never shares
/// an instance by accident. Each stream is fed from the master seed and a fixed salt.
/// </summary>
public enum RngStream
{
    Arena,   // terrain + out-of-bounds roll
    Spawn,   // spawn tile + enemy type
    Drop,    // XP gem variance
    Cards,   // upgrade offers
    Crit,    // future crit rolls
    EnemyAi, // future per-enemy AI choices
    Boss,    // boss entrance/ambient choices
}
