namespace DeadGround.Run;

/// <summary>
/// Wind-up telegraph kind broadcast by a boss. The presentation layer keys its
/// signalling colour/particle onto this without reading boss internals.
/// </summary>
public enum BossTelegraph
{
    None,
    Slam,    // Breaker: ground slam
    Sweep,   // Breaker: ground sweep arc
    Fissure, // Breaker: ground fissure line
    Lunge,   // Harrier: lunge
    Crouch,  // Harrier: pre-lunge telegraph
    Seed,    // Seeder: egg drop in the crossfire corridors
    Carpet,  // Seeder: row-carpet pulses from the paired beams
    Cut,     // Lancer: lane-sweep beams across the stage
    Plant,   // Lancer: stationary fan beams from the plants (beam shooters)
    Lance,   // Lancer: the plant's 2.2 s aimed lance
    Sweeping, // Lancer: arena-wide sweep-chase beam
}
