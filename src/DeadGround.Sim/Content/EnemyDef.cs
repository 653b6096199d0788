using System;
using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>
/// Shape-specific parameters for an archetype's behaviour. Only the fields
/// a given archetype reads are meaningful; the rest stay at their defaults.
/// Angular rates are per second in the JSON and converted to per-tick radians
/// on load so the simulation never converts them at runtime.
/// </summary>
public readonly record struct EnemyTuning(
    int TurnIntervalTicks = 0,    // Turrel: ticks between heading steps
    float TurnRadians = 0.0f,     // Turrel: heading delta per step
    float StandoffRange = 0.0f,   // Turrel: keeps shelling from this far out
    int AttackIntervalTicks = 0,  // Turrel: ticks between shells
    float ShellSpeed = 0.0f,      // Turrel: shell speed
    float ShellDamage = 0.0f,     // Turrel: shell damage
    float ShellBlastRadius = 0.0f,// Turrel: shell blast radius
    float TriggerRange = 0.0f,    // ChargeSplit: arms when this close
    int WindupTicks = 0,          // ChargeSplit: single stationary spark beat
    float DashSpeed = 0.0f,       // ChargeSplit: straight-line commit speed
    int DashTicks = 0,            // ChargeSplit: single commit window
    int RecoverTicks = 0,         // ChargeSplit: single recovery gap
    int SplitCount = 0,           // ChargeSplit: children spawned on death
    float SplitScale = 0.0f,      // ChargeSplit: child size relative to parent
    float OrbitRadius = 0.0f,     // Shielded: aura radius
    float OrbitBias = 0.0f,       // Shielded: minimum fraction of turrel turn speed
    float ShieldArcCosine = 0.0f, // Shielded: cos(half arc) blocked
    float ShieldTurnRadians = 0.0f) // Shielded: facing turn rate per tick
{
    public static float ArcCosine(float degrees) =>
        degrees <= 0.0f ? 0.0f : DeterministicMath.Cos(degrees * MathF.PI / 180.0f);

    /// <summary>Converts a per-second angular rate to radians per tick.</summary>
    public static float RadiansPerTick(float degreesPerSecond) =>
        degreesPerSecond * MathF.PI / 180.0f * (1.0f / 60.0f);
}

/// <summary>
/// One enemy definition. Scaling (health, damage multipliers) is applied at
/// spawn time by the encounter, not stored here: the base values are the
/// concrete enemy the player sees at multiplier 1.0.
/// </summary>
public sealed record EnemyDef(
    string Id,
    string Name,
    EnemyArchetype Archetype,
    float MaxHealth,
    float ContactDamage,
    float Speed,
    float Radius,
    float SpawnCost,
    float FirstMinute,
    float Weight,
    float WeightPerMinute,
    EnemyTuning Tuning,
    float KnockbackResistance = 0.0f
)
{
    /// <summary>Spawn weight after its ramp; zero before FirstMinute.</summary>
    public float WeightAt(float minutes) =>
        minutes < FirstMinute ? 0.0f : MathF.Max(0.0f, Weight + WeightPerMinute * (minutes - FirstMinute));
}
