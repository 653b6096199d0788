namespace DeadGround.Upgrades;

/// <summary>
/// When a behaviour fires. Lives here rather than in <c>Run</c> so the static upgrade pool can be
/// validated against it without depending on the run that executes it.
/// </summary>
public enum HookKind
{
    /// <summary>
    /// Adding new members at the end keeps existing numeric values unchanged.
    /// </summary>
    ShotFired,
    ProjectileHit,
    EnemyKilled,
    DamageTaken,
    LevelUp,
    Tick,
    PickupCollected,
    WaveCleared,
    DodgeEnded,
    DamageIncoming,
}
