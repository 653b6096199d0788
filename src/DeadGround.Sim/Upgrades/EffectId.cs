namespace DeadGround.Upgrades;

/// <summary>
/// The closed set of special behaviours. Effects are not boolean flags but composable behaviour
/// components with event hooks; new mechanics are additions here, never rewrites.
/// </summary>
public enum EffectId
{
    EchoRepeat,
    /// <summary>
    /// Not named in EffectSchema.KindOf, so it fires on ProjectileHit, as do ChainToNearby and
    /// SplitOnHit.
    /// </summary>
    ExplodeOnHit,
    LifestealOnKill,
    ChainToNearby,
    HealthCostPerShot,
    PulseAroundPlayer,
    SplitOnHit,
    EmpowerAfterHit,
    EscalateOnWaveCleared,
    ResetEscalation,
    HealOnWaveCleared,
    ImmuneToContactAtSpeed,
    BurstOnDodgeEnd,
    ReviveOnLethalHit,
}
