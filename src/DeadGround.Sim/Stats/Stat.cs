/*
 * Names the seventeen stats. StatExtensions.Count is a hand-kept constant equal to that total, so
 * it must change whenever the enum does.
 */
using DeadGround.Core;

namespace DeadGround.Stats;

public enum Stat
{
    Damage,
    FireRate,
    ProjectileSpeed,
    ProjectileCount,
    ProjectileLifetime,
    MoveSpeed,
    MaxHealth,
    DodgeCooldown,
    PickupRadius,
    XpMultiplier,
    Armour,
    DodgeDistance,
    DodgeInvulnerability,
    HitInvulnerability,
    Pierce,
    Spread,
    BlastRadius,
}

public static class StatExtensions
{
    public const int Count = 17;
}
