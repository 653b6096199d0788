namespace DeadGround.Core;

/// <summary>
/// Independent RNG streams, so gameplay randomness never shares an instance by accident. Each
/// stream is fed from the master seed and a fixed salt.
/// </summary>
public enum RngStream
{
    /// <summary>
    /// Every draw from a stream moves it on for all later users, so adding draws here shifts their
    /// sequences.
    /// </summary>
    Arena,   // the order the arenas are played in
    Spawn,   // spawn spot, enemy type and elite
    Drop,    // XP gem variance
    Cards,   // upgrade offers
    Crit,    // weapon spread
    EnemyAi, // per-enemy AI choices
    Boss,    // boss order, entrance, pod scatter and reward
}
