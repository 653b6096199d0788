using System;
using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>
/// The common-enemy budget as a function of time, read once per tick. All values are
/// content - the simulation never reaches for an unqualified number.
/// </summary>
public sealed class DirectorDef
{
    /// <summary>
    /// Seconds are turned into ticks once, here. Interval, release and timeout are clamped to at
    /// least one tick. Suppression is not clamped, so zero seconds means no suppression at all.
    /// </summary>
    public DirectorDef(
        float budgetBase,
        float budgetPerMinute,
        float budgetPerMinuteSquared,
        int maxEnemies,
        float suppressionSeconds,
        float spawnIntervalSeconds,
        int maxSpawnsPerWave,
        float spawnRadius,
        float spawnRadiusJitter,
        float waveFraction = 0.6f,
        float minimumWaveCost = 1f,
        float releaseSeconds = 1.5f,
        float clearedFraction = 0.7f,
        float waveTimeoutSeconds = 30f,
        float lullSeconds = 4.5f,
        float lullSecondsPerMinute = -0.12f,
        float minimumLullSeconds = 1.2f)
    {
        BudgetBase = budgetBase;
        BudgetPerMinute = budgetPerMinute;
        BudgetPerMinuteSquared = budgetPerMinuteSquared;
        MaxEnemies = maxEnemies;
        SuppressionTicks = Ticks.FromSeconds(suppressionSeconds).Value;
        // The floor of one tick keeps a very short interval from becoming a zero-tick pulse
        // period.
        SpawnIntervalTicks = Math.Max(1, Ticks.FromSeconds(spawnIntervalSeconds).Value);
        MaxSpawnsPerWave = maxSpawnsPerWave;
        SpawnRadius = spawnRadius;
        SpawnRadiusJitter = spawnRadiusJitter;
        WaveFraction = waveFraction;
        MinimumWaveCost = minimumWaveCost;
        ReleaseTicks = Math.Max(1, Ticks.FromSeconds(releaseSeconds).Value);
        ClearedFraction = clearedFraction;
        WaveTimeoutTicks = Math.Max(1, Ticks.FromSeconds(waveTimeoutSeconds).Value);
        // The lull stays in seconds so LullTicksAt can apply the clock before converting. With the
        // shipped values at 10 minutes the lull is max(1.2, 3 - 0.12 * 10) = 1.8 s.
        LullSeconds = lullSeconds;
        LullSecondsPerMinute = lullSecondsPerMinute;
        MinimumLullSeconds = minimumLullSeconds;
    }

    public float BudgetBase { get; }

    public float BudgetPerMinute { get; }

    public float BudgetPerMinuteSquared { get; }

    public int MaxEnemies { get; }

    /// <summary>How long after a kill no replacement may appear, in ticks - so the count dips then recovers.</summary>
    public int SuppressionTicks { get; }

    /// <summary>The interval between spawn pulses, in ticks.</summary>
    public int SpawnIntervalTicks { get; }

    /// <summary>Ceiling on bodies a single pulse appends.</summary>
    public int MaxSpawnsPerWave { get; }

    public float SpawnRadius { get; }

    public float SpawnRadiusJitter { get; }

    /// <summary>
    /// Fraction of the band released as <em>one wave</em>: the size of the contact the player
    /// fights. The rest of a spawn's cost accumulates off screen and is paid as the next one.
    /// </summary>
    public float WaveFraction { get; }

    /// <summary>The floor on a wave's budget.</summary>
    public float MinimumWaveCost { get; }

    /// <summary>The span over which a wave is released, in ticks.</summary>
    public int ReleaseTicks { get; }

    /// <summary>
    /// Taking this fraction of a wave's bodies ends the dwell without spending the rest of it.
    /// Below 1 so the contact does not relent for every straggler.
    /// </summary>
    public float ClearedFraction { get; }

    /// <summary>A wave stops waiting for its stragglers after this long, in ticks.</summary>
    public int WaveTimeoutTicks { get; }

    /// <summary>
    /// The dwell between two waves at the start of the run, before
    /// <see cref="LullSecondsPerMinute"/> tightens it.
    /// </summary>
    public float LullSeconds { get; }

    /// <summary>How the dwell changes with the clock, in seconds per minute - negative, so the longer the run, the less the player is given to set up.</summary>
    public float LullSecondsPerMinute { get; }

    /// <summary>The floor on the dwell however late the run gets.</summary>
    public float MinimumLullSeconds { get; }

    /// <summary>The dwell between two waves at <paramref name="minutes"/> elapsed, in ticks.</summary>
    public int LullTicksAt(float minutes)
        => Math.Max(0, Ticks.FromSeconds(MathF.Max(MinimumLullSeconds, LullSeconds + (LullSecondsPerMinute * minutes))).Value);

    /// <summary>
    /// Quadratic in elapsed minutes. With the shipped values at 10 minutes the budget is 18 + 2.4 *
    /// 10 + 0.09 * 100 = 51.
    /// </summary>
    public float BudgetAt(float minutes)
        => BudgetBase + (BudgetPerMinute * minutes) + (BudgetPerMinuteSquared * minutes * minutes);

    /// <summary>The budget at <paramref name="tick"/>.</summary>
    public float BudgetAtTick(int tick)
        => BudgetAt(Ticks.MinutesAt(tick));

    /// <summary>The shipped setting: slow at first, steepening over time.</summary>
    public static DirectorDef Default { get; } = new(
        18f, 2.4f, 0.09f,
        maxEnemies: 400,
        suppressionSeconds: 1.5f,
        spawnIntervalSeconds: 0.25f,
        maxSpawnsPerWave: 6,
        spawnRadius: 560f,
        spawnRadiusJitter: 90f,
        waveFraction: 1f,
        waveTimeoutSeconds: 30f,
        lullSeconds: 3f);
}
