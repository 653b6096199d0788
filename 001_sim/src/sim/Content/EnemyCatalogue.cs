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
    private readonly EnemyDef[] _defs;

    public EnemyCatalogue(IReadOnlyList<EnemyDef> defs, EliteTuning? elites = null)
    {
        Elites = elites ?? new EliteTuning();
        _defs = new EnemyDef[defs.Count];
        var common = 0f;
        var boss = 0f;
        for (var i = 0; i < defs.Count; i++)
        {
            _defs[i] = defs[i];
            if (defs[i].Archetype == EnemyArchetype.Boss)
            {
                boss = MathF.Max(boss, defs[i].Radius);
                continue;
            }

            common = MathF.Max(common, defs[i].Radius);
        }

        MaxRadius = common;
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

    public EnemyDef this[int index] => _defs[index];

    /// <summary>Index of the definition with <paramref name="id"/>, or <c>-1</c>.</summary>
    public int IndexOf(string id)
    {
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
                hp: 20, touch: 8, speed: 90f, radius: 14f, cost: 1f, density: 0f, 10f, minimumMinutes: -0.15f),
            new EnemyDef("runner", "Runner", EnemyArchetype.Runner,
                hp: 10f, touch: 6f, speed: 170f, radius: 11f, cost: 1f, density: 1.5f, 0f, minimumMinutes: 1.2f,
                new EnemyTuning(21, 0.6f, 0f, 0, 0f, 0f, 0f, 0f, 0, 0f, 0, 0, 0, 0f, 0f, 0f, 0f, 0f)),
            new EnemyDef("lobber", "Lobber", EnemyArchetype.Lobber,
                hp: 25f, touch: 10f, speed: 70f, radius: 15f, cost: 3f, density: 3f, 0f, minimumMinutes: 0.8f,
                new EnemyTuning(0, 0f, 320f, 132, 260f, 14f, 70f, 0f, 0, 0f, 0, 0, 0, 0f, 0f, 0f, 0f, 0f)),
            new EnemyDef("charger", "Charger", EnemyArchetype.Charger,
                hp: 60, touch: 20, speed: 80f, radius: 18f, cost: 4f, density: 5f, 0f, minimumMinutes: 0.7f,
                new EnemyTuning(0, 0f, 0f, 0, 0f, 0f, 0f, 420f, 48, 700f, 27, 42, 0, 0f, 0f, 0f, 0f, 0f)),
            new EnemyDef("splitter", "Splitter", EnemyArchetype.Splitter,
                hp: 40, touch: 10, speed: 85f, radius: 17f, cost: 3f, density: 6f, 0f, minimumMinutes: 0.6f,
                new EnemyTuning(0, 0f, 0f, 0, 0f, 0f, 0f, 0f, 0, 0f, 0, 0, 2, 0.55f, 0f, 0f, 0f, 0f)),
            new EnemyDef("orbiter", "Orbiter", EnemyArchetype.Orbiter,
                hp: 35, touch: 8, speed: 115f, radius: 13f, cost: 3f, density: 8f, 0f, minimumMinutes: 0.55f,
                new EnemyTuning(0, 0f, 0f, 156, 330f, 7f, 0f, 0f, 0, 0f, 0, 0, 0, 0f, 300f, 2.5f, 0f, 0f)),
            new EnemyDef("shielder", "Shielder", EnemyArchetype.Shielder,
                hp: 50f, touch: 12f, speed: 75f, radius: 16f, cost: 3f, density: 10f, 0f, minimumMinutes: 0.5f,
                new EnemyTuning(
                    0, 0f, 0f, 0, 0f, 0f, 0f, 0f, 0, 0f, 0, 0, 0, 0f, 0f, 0f,
                    EnemyTuning.ArcCosine(60f),
                    EnemyTuning.RadiansPerTick(30f))),
        });
}
