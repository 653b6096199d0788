using System;
using System.Collections.Generic;
using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>
/// One boss: its pattern and the numbers that drive it. <see cref="EnemyType"/> is the enemy
/// row its body spawns as, which <see cref="ContentPack"/> adds to the enemy catalogue.
/// </summary>
public sealed record BossDef(
    string Id,
    string Name,
    BossKind Kind,
    float Radius,
    float Speed,
    BossTuning Tuning,
    float KnockbackResistance,
    int EnemyType);

/// <summary>The bosses an act can end with: one chosen boss per act.</summary>
public sealed class BossCatalogue
{
    private readonly BossDef[] _defs;

    public BossCatalogue(IReadOnlyList<BossDef> defs)
    {
        // A copy of the caller's list, so adding to or reordering that list afterwards leaves the
        // catalogue as it was.
        _defs = new BossDef[defs.Count];
        for (int i = 0; i < defs.Count; i++)
        {
            _defs[i] = defs[i];
        }
    }

    public int Count => _defs.Length;

    /// <summary>
    /// Indexes follow the order of the given list; an index outside 0 to Count - 1 throws.
    /// </summary>
    public BossDef this[int index] => _defs[index];

    /// <summary>
    /// Which boss each act meets: a shuffled deck, so every boss is met once before any is met
    /// twice. Driven by the given generator, so the same seed replays the same bosses.
    /// </summary>
    public void DrawSequence(ref Pcg32 rng, Span<int> into) => rng.Deal(_defs.Length, into);

    // The fallback: one Breaker, so a run without content still has a fight in every act.
    public static BossCatalogue Default { get; } = new(
    [
        new BossDef("breaker", "The Breaker", BossKind.Breaker, 46f, 70f,
            new BossTuning(
                SlamIntervalTicks: 240, SlamWindupTicks: 54, SlamRadius: 150f, SlamDamage: 18f, SlamDamageTwo: 24f,
                SweepIntervalTicks: 300, SweepWindupTicks: 42, SweepArcCosine: 0.5f, SweepRange: 260f,
                SweepDamage: 14f, SweepDamageTwo: 18f, SweepKnockback: 90f,
                FissureIntervalTicks: 360, FissureWindupTicks: 48, FissureCount: 6, FissureSpacing: 70f,
                FissureStepTicks: 6, FissureRadius: 44f, FissureDamage: 14f,
                FractureCount: 6, FractureDelayTicks: 36, FractureRing: 190f, FractureRadius: 50f, FractureDamage: 12f,
                LungeIntervalTicks: 420, LungeTicks: 24, LungeDistance: 300f),
            0.7f, 0),
    ]);
}
