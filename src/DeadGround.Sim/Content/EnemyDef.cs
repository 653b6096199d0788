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
    int TurnIntervalTicks = 0,    // Runner: ticks between wobble draws
    float TurnRadians = 0.0f,     // Runner: widest wobble off the chase
    float StandoffRange = 0.0f,   // Lobber: keeps shelling from this far out
    int AttackIntervalTicks = 0,  // Lobber, Orbiter: ticks between shells
    float ShellSpeed = 0.0f,      // Lobber, Orbiter: shell speed
    float ShellDamage = 0.0f,     // Lobber, Orbiter: shell damage
    float ShellBlastRadius = 0.0f,// Lobber: shell blast radius
    float TriggerRange = 0.0f,    // Charger: arms when this close
    int WindupTicks = 0,          // Charger: single stationary spark beat
    float DashSpeed = 0.0f,       // Charger: straight-line commit speed
    int DashTicks = 0,            // Charger: single commit window
    int RecoverTicks = 0,         // Charger: single recovery gap
    int SplitCount = 0,           // Splitter: children spawned on death
    float SplitScale = 0.0f,      // Splitter: child size relative to parent
    float OrbitRadius = 0.0f,     // Orbiter: orbit radius
    float OrbitBias = 0.0f,       // Orbiter: pull back toward the orbit radius
    float ShieldArcCosine = 0.0f, // Shielder: cos(half arc) blocked
    float ShieldTurnRadians = 0.0f) // Shielder: facing turn rate per tick
{
    /// <summary>
    /// Goes through DeterministicMath so the stored cosine matches on every runtime. Zero or
    /// negative degrees return 0, not the cosine of the angle. The shipped Shielder passes 60,
    /// which stores 0.5.
    /// </summary>
    public static float ArcCosine(float degrees) =>
        degrees <= 0.0f ? 0.0f : DeterministicMath.Cos(degrees * MathF.PI / 180.0f);

    /// <summary>Converts a per-second angular rate to radians per tick.</summary>
    public static float RadiansPerTick(float degreesPerSecond) =>
        degreesPerSecond * MathF.PI / 180.0f * Ticks.Dt;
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
