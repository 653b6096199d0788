/*
 * Holds the simulation's tuning values as init-only properties with built-in defaults. Tick counts
 * and per-tick smoothing fractions are derived from the second-based timings each time they are
 * read. Default is one shared instance that keeps every default.
 */
using DeadGround.Core;

namespace DeadGround.Run;

public sealed class SimConfig
{
    /// <summary>
    /// Init-only properties mean this shared instance keeps its defaults after construction.
    /// </summary>
    public static readonly SimConfig Default = new();

    public float PlayerRadius { get; init; } = 12f;
    public float PlayerMaxHealth { get; init; } = 100f;
    public float MoveSpeed { get; init; } = 200f;
    public float AccelerationSeconds { get; init; } = 0.06f;
    public float DecelerationSeconds { get; init; } = 0.06f;
    public float HitInvulnerableSeconds { get; init; } = 0.6f;
    public float DodgeDistance { get; init; } = 120f;
    public float DodgeDurationSeconds { get; init; } = 0.25f;
    public float DodgeInvulnerableSeconds { get; init; } = 0.18f;
    public float DodgeCooldownSeconds { get; init; } = 3f;
    public float ProjectileRadius { get; init; } = 3f;
    public float EnemySeparationSpeed { get; init; } = 60f;
    public float KnockbackSpeed { get; init; } = 140f;
    public float KnockbackDecaySeconds { get; init; } = 0.12f;
    public float PickupRadius { get; init; } = 60f;
    public float GemAttractSpeed { get; init; } = 320f;
    public float GemCollectRadius { get; init; } = 14f;
    public int GemCapacity { get; init; } = 1024;
    public float FanSpreadRadians { get; init; } = 0.14f;
    public float HashCellSize { get; init; } = 64f;
    public int EnemyCapacity { get; init; } = 400;
    public int ProjectileCapacity { get; init; } = 2048;
    public int ShellCapacity { get; init; } = 256;

    // Worked out on each read, so that timings set by an initializer reach them.
    public int DodgeDurationTicks => Ticks.FromSeconds(DodgeDurationSeconds).Value;
    public int DodgeInvulnerableTicks => Ticks.FromSeconds(DodgeInvulnerableSeconds).Value;
    public int DodgeCooldownTicks => Ticks.FromSeconds(DodgeCooldownSeconds).Value;
    public int HitInvulnerableTicks => Ticks.FromSeconds(HitInvulnerableSeconds).Value;
    /// <summary>
    /// Each fraction is the share of the remaining gap to a target that is closed in one tick.
    /// </summary>
    public float AccelerationFraction => ApproachFraction(AccelerationSeconds);
    public float DecelerationFraction => ApproachFraction(DecelerationSeconds);
    public float KnockbackDecayFraction => ApproachFraction(KnockbackDecaySeconds);

    /// <summary>
    /// A settle time of zero or less gives 1, which snaps in one tick. Otherwise the time constant
    /// is a third of the settle time, so about 95% of the gap (1 − e^-3) is closed once
    /// settleSeconds have passed. For example, 0.06 s gives a time constant of 0.02 s.
    /// </summary>
    private static float ApproachFraction(float settleSeconds) =>
        settleSeconds <= 0f ? 1f : 1f - DeterministicMath.Exp(-Ticks.Dt / (settleSeconds / 3f));
}
