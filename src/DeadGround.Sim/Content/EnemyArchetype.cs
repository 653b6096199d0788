using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>Enemy families. Behaviour is data-driven, not per-type scripts.</summary>
public enum EnemyArchetype
{
    Drifter, Runner, Lobber, Charger, Splitter, Orbiter, Shielder, Boss,
}

/// <summary>
/// EnemyArchetype has a single Boss member; the individual bosses are named here instead.
/// </summary>
public enum BossKind
{
    Breaker,
    Harrier,
    Lancer,
    Seeder,
}
