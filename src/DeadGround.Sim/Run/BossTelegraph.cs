namespace DeadGround.Run;

/// <summary>
/// Wind-up telegraph kind broadcast by a boss. The presentation layer keys its
/// signalling colour/particle onto this without reading boss internals.
/// </summary>
public enum BossTelegraph
{
    /// <summary>
    /// Reported whenever no boss is fighting or its current action puts no mark on the ground.
    /// </summary>
    None,
    Slam,    // Breaker: ground slam
    Sweep,   // Breaker: ground sweep arc
    Fissure, // Breaker: ground fissure line
    Lunge,   // Breaker: phase-two lunge
    Crouch,  // Harrier: pre-dash telegraph
    Seed,    // Seeder: a volley of pods at the player
    Carpet,  // Seeder: a carpet of pods along its heading
    Cut,     // Harrier: a close cut over an arc
    Plant,   // Harrier: a planted pause that turns its orbit round
    Lance,   // Lancer: the aimed lance
    Sweeping, // Lancer: the phase-two lance sweeping across the player
}
