using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Entities;
using DeadGround.Upgrades;

namespace DeadGround.Run;

/// <summary>
/// A read-only view of the simulation, handed to the renderer. The renderer sees positions, health,
/// and records only – never the simulation itself – so nothing it does can feed back into the rules.
/// It is built on the stack each observed tick and costs no allocation.
/// </summary>
public readonly ref struct WorldSnapshot
{
    /// <summary>
    /// Every span points into the simulation's own arrays, cut to the live count when taken. It is
    /// good only until the next Step changes those arrays. As a ref struct it cannot be kept in a
    /// field or held across an await.
    /// </summary>
    public required int Tick { get; init; }
    public required Vec2 ArenaSize { get; init; }

    // The player
    public required Vec2 PlayerPosition { get; init; }
    public required Vec2 PlayerVelocity { get; init; }
    public required Vec2 PlayerAim { get; init; }
    public required float PlayerHealth { get; init; }
    public required float PlayerMaxHealth { get; init; }
    public required bool PlayerInvulnerable { get; init; }
    public required float DodgeReadyFraction { get; init; }

    // Enemies
    public required ReadOnlySpan<Vec2> EnemyPositions { get; init; }
    /// <summary>
    /// The enemy spans are parallel: the same index is the same enemy in each.
    /// </summary>
    public required ReadOnlySpan<Vec2> EnemyVelocities { get; init; }
    public required ReadOnlySpan<float> EnemyHealth { get; init; }
    public required ReadOnlySpan<long> EnemyIds { get; init; }
    public required ReadOnlySpan<int> EnemyTypes { get; init; }
    public required ReadOnlySpan<EnemyState> EnemyStates { get; init; }
    public required ReadOnlySpan<float> EnemyMaxHealth { get; init; }
    public required ReadOnlySpan<EnemyElite> EnemyElites { get; init; }
    public required ReadOnlySpan<Vec2> EnemyHeadings { get; init; }

    // Shells and bolts, the player's and the enemies'
    public required ReadOnlySpan<Vec2> ShellPositions { get; init; }
    /// <summary>
    /// Parallel with ShellPositions, one entry per live shell.
    /// </summary>
    public required ReadOnlySpan<Vec2> ShellTargets { get; init; }
    public required ReadOnlySpan<Vec2> ShellVelocities { get; init; }
    public required ReadOnlySpan<float> ShellBlastRadii { get; init; }
    public required ReadOnlySpan<int> ShellTicksLeft { get; init; }
    public required ReadOnlySpan<bool> ShellDirect { get; init; }

    // The player's shots
    public required ReadOnlySpan<Vec2> ProjectilePositions { get; init; }
    public required ReadOnlySpan<Vec2> ProjectileVelocities { get; init; }

    // Experience gems
    public required ReadOnlySpan<Vec2> GemPositions { get; init; }

    // Cover (each a capsule segment)
    public required ReadOnlySpan<Vec2> CoverFrom { get; init; }
    /// <summary>
    /// Parallel too: segment i runs from CoverFrom[i] to CoverTo[i] with radius CoverRadii[i].
    /// </summary>
    public required ReadOnlySpan<Vec2> CoverTo { get; init; }
    public required ReadOnlySpan<float> CoverRadii { get; init; }

    // Progression
    public required int Level { get; init; }
    public required float Xp { get; init; }
    public required float XpToNextLevel { get; init; }
    /// <summary>
    /// Empty unless a card choice is waiting.
    /// </summary>
    public required ReadOnlySpan<UpgradeCard> OfferedCards { get; init; }

    // The boss, when one is fighting
    public required int Act { get; init; }
    /// <summary>
    /// -1 when no boss is fighting. BossName and BossKind then hold placeholders, not a boss's
    /// values.
    /// </summary>
    public required int BossIndex { get; init; }
    public required float BossMaxHealth { get; init; }
    public required string? BossName { get; init; }
    public required BossKind BossKind { get; init; }
    public required int BossPhase { get; init; }

    // The boss's brittle pods
    public required ReadOnlySpan<Vec2> PodPositions { get; init; }
    public required ReadOnlySpan<Vec2> PodOrigins { get; init; }
    public required ReadOnlySpan<int> PodTicksLeft { get; init; }
    public required ReadOnlySpan<int> PodTotalTicks { get; init; }
    public required ReadOnlySpan<float> PodHealth { get; init; }
    public required ReadOnlySpan<PodState> PodStates { get; init; }
    public required float PodRadius { get; init; }
    public required float PodBodyRadius { get; init; }
    public required float PodMaxHealth { get; init; }

    // The boss's telegraph (zero and None when there isn't one)
    public required BossTelegraph Telegraph { get; init; }
    public required Vec2 TelegraphCentre { get; init; }
    public required Vec2 TelegraphDirection { get; init; }
    public required float TelegraphRadius { get; init; }
    /// <summary>
    /// Zero for every telegraph except an arc.
    /// </summary>
    public required float TelegraphArcCosine { get; init; }
    public required float TelegraphWidth { get; init; }
    /// <summary>
    /// Runs from 0 at the start of a wind-up toward 1 as it runs out; it is 0 when no action is
    /// timed.
    /// </summary>
    public required float TelegraphProgress { get; init; }
    public required ReadOnlySpan<Vec2> Cracks { get; init; }
    public required ReadOnlySpan<int> CrackTicksLeft { get; init; }
    public required float CrackRadius { get; init; }
}
