/*
 * Defines the player's input for one tick, a record of one upgrade that was taken, and RunResult,
 * which bundles the final figures of a finished run for reading afterwards.
 */
using DeadGround.Core;

namespace DeadGround.Run;

public readonly record struct InputFrame(
    Vec2 Move,
    Vec2 Aim,
    bool Fire,
    bool Dodge,
    float AimRange = 0f)
{
    /// <summary>
    /// Means no movement, aim pointing right, no fire and no dodge, with AimRange left at its
    /// default of 0.
    /// </summary>
    public static readonly InputFrame Idle = new(Vec2.Zero, Vec2.Right, false, false);
}

/// <summary>
/// Records which upgrade was taken, both by index and by Id, and the tick and level at which it was
/// taken.
/// </summary>
public readonly record struct TakenUpgrade(int UpgradeIndex, string Id, int Tick, int Level);

public sealed class RunResult
{
    /// <summary>
    /// The lists are stored as the references passed in, so changes the caller makes to them later
    /// will show through this result.
    /// </summary>
    public RunResult(
        ulong seed,
        ulong contentHash,
        int ticks,
        SimStatus outcome,
        int level,
        float experience,
        int kills,
        IReadOnlyList<int> killsByType,
        IReadOnlyList<float> damageByType,
        IReadOnlyList<int> offersByUpgrade,
        int deathSource,
        IReadOnlyList<TakenUpgrade> upgrades,
        IReadOnlyList<int> arenas,
        int actsCleared)
    {
        Seed = seed;
        ContentHash = contentHash;
        Ticks = ticks;
        Outcome = outcome;
        Level = level;
        Experience = experience;
        Kills = kills;
        KillsByType = killsByType;
        DamageByType = damageByType;
        OffersByUpgrade = offersByUpgrade;
        DeathSource = deathSource;
        Upgrades = upgrades;
        Arenas = arenas;
        ActsCleared = actsCleared;
    }

    public ulong Seed { get; }
    public ulong ContentHash { get; }
    public int Ticks { get; }
    public SimStatus Outcome { get; }
    public int Level { get; }
    public float Experience { get; }
    public int Kills { get; }
    public IReadOnlyList<int> KillsByType { get; }
    public IReadOnlyList<float> DamageByType { get; }
    public IReadOnlyList<int> OffersByUpgrade { get; }
    public int DeathSource { get; }
    public IReadOnlyList<TakenUpgrade> Upgrades { get; }
    public IReadOnlyList<int> Arenas { get; }
    public int ActsCleared { get; }
    /// <summary>
    /// Written as Core.Ticks because the Ticks property on this class hides the type name.
    /// </summary>
    public float Minutes => Core.Ticks.MinutesAt(Ticks);
    /// <summary>
    /// True only for PlayerWon, so any other outcome counts as not won.
    /// </summary>
    public bool Won => Outcome == SimStatus.PlayerWon;
}
