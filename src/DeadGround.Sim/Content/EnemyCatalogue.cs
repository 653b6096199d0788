using System;
using System.Collections.Generic;

namespace DeadGround.Content;

/// <summary>
/// The enemy kinds: gross stats plus the archetype's own tuning. Content is the only source
/// of these numbers; the simulation takes the catalogue it is given and never a literal.
/// </summary>
/// <remarks>
/// The stats and tuning live together so a caller binds a kind's whole definition with one
/// lookup.
/// </remarks>
public sealed class EnemyCatalogue
{
    /// <summary>
    /// Filled element by element from the list the constructor is given, so later changes to that
    /// list do not reach the catalogue.
    /// </summary>
    private readonly EnemyDef[] _defs;

    /// <summary>
    /// A null elites argument gets a default EliteTuning. An empty list gives Count 0, and both
    /// radius ceilings are 0.
    /// </summary>
    public EnemyCatalogue(IReadOnlyList<EnemyDef> defs, EliteTuning? elites = null)
    {
        Elites = elites ?? new EliteTuning();
        _defs = new EnemyDef[defs.Count];
        var common = 0f;
        var boss = 0f;
        for (var i = 0; i < defs.Count; i++)
        {
            _defs[i] = defs[i];
            // Bosses are kept out of the common ceiling, so one large boss does not inflate
            // MaxRadius.
            if (defs[i].Archetype == EnemyArchetype.Boss)
            {
                boss = MathF.Max(boss, defs[i].Radius);
                continue;
            }

            common = MathF.Max(common, defs[i].Radius);
        }

        MaxRadius = common;
        // Taken over both ceilings, so MaxBossRadius is never below MaxRadius, even with no
        // bosses.
        MaxBossRadius = MathF.Max(common, boss);
    }

    /// <summary>The catalogue's ceiling on common-enemy radius.</summary>
    public float MaxRadius { get; }

    /// <summary>
    /// The ceiling on radius across every kind - unlike <see cref="MaxRadius"/>, bosses
    /// included.
    /// </summary>
    public float MaxBossRadius { get; }

    /// <summary>How newly placed enemies are drawn as elites, and what an elite does.</summary>
    public EliteTuning Elites { get; }

    public int Count => _defs.Length;

    /// <summary>
    /// No bounds check beyond the array's own. A -1 from IndexOf must be handled before indexing.
    /// </summary>
    public EnemyDef this[int index] => _defs[index];

    /// <summary>Index of the definition with <paramref name="id"/>, or <c>-1</c>.</summary>
    public int IndexOf(string id)
    {
        // This is a linear, ordinal, case-sensitive scan. If ids are duplicated, the first match
        // wins.
        for (var i = 0; i < _defs.Length; i++)
        {
            if (string.Equals(_defs[i].Id, id, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>The shipped catalogue.</summary>
    public static EnemyCatalogue Default { get; } = new(
        new[]
        {
            new EnemyDef("drifter", "Drifter", EnemyArchetype.Drifter,
                MaxHealth: 20, ContactDamage: 8, Speed: 90f, Radius: 14f, SpawnCost: 1f, FirstMinute: 0f, 10f, WeightPerMinute: -0.15f, default),
            new EnemyDef("runner", "Runner", EnemyArchetype.Runner,
                MaxHealth: 10f, ContactDamage: 6f, Speed: 170f, Radius: 11f, SpawnCost: 1f, FirstMinute: 1.5f, 0f, WeightPerMinute: 1.2f,
                new EnemyTuning(21, 0.6f, 0f, 0, 0f, 0f, 0f, 0f, 0, 0f, 0, 0, 0, 0f, 0f, 0f, 0f, 0f)),
            new EnemyDef("lobber", "Lobber", EnemyArchetype.Lobber,
                MaxHealth: 25f, ContactDamage: 10f, Speed: 70f, Radius: 15f, SpawnCost: 3f, FirstMinute: 3f, 0f, WeightPerMinute: 0.8f,
                new EnemyTuning(0, 0f, 320f, 132, 260f, 14f, 70f, 0f, 0, 0f, 0, 0, 0, 0f, 0f, 0f, 0f, 0f)),
            new EnemyDef("charger", "Charger", EnemyArchetype.Charger,
                MaxHealth: 60, ContactDamage: 20, Speed: 80f, Radius: 18f, SpawnCost: 4f, FirstMinute: 5f, 0f, WeightPerMinute: 0.7f,
                new EnemyTuning(0, 0f, 0f, 0, 0f, 0f, 0f, 420f, 48, 700f, 27, 42, 0, 0f, 0f, 0f, 0f, 0f)),
            new EnemyDef("splitter", "Splitter", EnemyArchetype.Splitter,
                MaxHealth: 40, ContactDamage: 10, Speed: 85f, Radius: 17f, SpawnCost: 3f, FirstMinute: 6f, 0f, WeightPerMinute: 0.6f,
                new EnemyTuning(0, 0f, 0f, 0, 0f, 0f, 0f, 0f, 0, 0f, 0, 0, 2, 0.55f, 0f, 0f, 0f, 0f)),
            new EnemyDef("orbiter", "Orbiter", EnemyArchetype.Orbiter,
                MaxHealth: 35, ContactDamage: 8, Speed: 115f, Radius: 13f, SpawnCost: 3f, FirstMinute: 8f, 0f, WeightPerMinute: 0.55f,
                new EnemyTuning(0, 0f, 0f, 156, 330f, 7f, 0f, 0f, 0, 0f, 0, 0, 0, 0f, 300f, 2.5f, 0f, 0f)),
            new EnemyDef("shielder", "Shielder", EnemyArchetype.Shielder,
                MaxHealth: 50f, ContactDamage: 12f, Speed: 75f, Radius: 16f, SpawnCost: 3f, FirstMinute: 10f, 0f, WeightPerMinute: 0.5f,
                new EnemyTuning(
                    0, 0f, 0f, 0, 0f, 0f, 0f, 0f, 0, 0f, 0, 0, 0, 0f, 0f, 0f,
                    EnemyTuning.ArcCosine(60f),
                    EnemyTuning.RadiansPerTick(30f))),
        });
}
