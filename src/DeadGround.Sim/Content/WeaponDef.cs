/*
 * Defines the weapon records and an ordered roster of them that is looked up by index. Each
 * WeaponDef is immutable tuning plus a list of hook definitions. Range is speed times lifetime;
 * for the pistol that is 900 × 1.2 = 1080. WeaponCatalogue copies its input into a private array,
 * then finds entries by index or by a linear ordinal search on Id.
 */
using System;
using System.Collections.Generic;
using DeadGround.Upgrades;

namespace DeadGround.Content;

public enum WeaponKind
{
    /// <summary>Straight travel, contact damage, visible travel time.</summary>
    Direct,
    /// <summary>Lobbed projectiles land after a delay at target position.</summary>
    Lobbed,
}

/// <summary>
/// A starting weapon: how the player's shots leave the gun. The slot is the unit of loot.
/// </summary>
public sealed record WeaponDef(
    string Id,
    string Name,
    string Description,
    WeaponKind Kind,
    float Damage,
    float ShotsPerSecond,
    float ProjectileSpeed,
    float SpreadRadians,
    int Pierce,
    float LifetimeSeconds,
    int ProjectileCount,
    float BlastRadius,
    IReadOnlyList<HookDef> Hooks)
{
    /// <summary>Speed * lifetime: the distance a shot's authored tuning reaches.</summary>
    public float Range => ProjectileSpeed * LifetimeSeconds;
}

/// <summary>
/// The starting roster, one verb each. Forcing choice over optimisation: no weapon obsoletes another.
/// </summary>
public sealed class WeaponCatalogue
{
    /// <summary>
    /// The catalogue's own copy of the defs, in input order. IndexOf returns indices into this
    /// array.
    /// </summary>
    private readonly WeaponDef[] _defs;

    public WeaponCatalogue(IReadOnlyList<WeaponDef> defs)
    {
        // Copies element by element, so later changes to the passed list do not alter the
        // catalogue's order or count.
        _defs = new WeaponDef[defs.Count];
        for (int i = 0; i < defs.Count; i++) _defs[i] = defs[i];
    }

    public int Count => _defs.Length;
    /// <summary>
    /// An index outside 0 to Count - 1 throws IndexOutOfRangeException, as array indexing does.
    /// </summary>
    public WeaponDef this[int index] => _defs[index];

    /// <summary>
    /// Linear scan with a case-sensitive ordinal comparison, so "Pistol" does not match "pistol".
    /// With duplicate ids the first one wins, and an unknown id gives -1.
    /// </summary>
    public int IndexOf(string id)
    {
        for (int i = 0; i < _defs.Length; i++)
            if (string.Equals(_defs[i].Id, id, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>
    /// Converts degrees to radians for authoring spreads. Radians(18f) is π/10, about 0.314.
    /// </summary>
    public static float Radians(float degrees) => degrees * MathF.PI / 180f;

    /// <summary>
    /// The order here fixes each weapon's index: pistol is 0 and mortar is 5. The arc thrower is
    /// the only entry with a hook, which fires ChainToNearby on ProjectileHit. The mortar is the
    /// only Lobbed weapon and the only one with a non-zero BlastRadius.
    /// </summary>
    public static WeaponCatalogue Default { get; } = new(new[]
    {
        new WeaponDef("pistol", "Pistol", "The baseline. Scales evenly with everything.",
            WeaponKind.Direct, Damage: 12f, ShotsPerSecond: 4f, ProjectileSpeed: 900f, SpreadRadians: 0f,
            Pierce: 0, LifetimeSeconds: 1.2f, ProjectileCount: 1, BlastRadius: 0f, Hooks: Array.Empty<HookDef>()),
        new WeaponDef("scattergun", "Scattergun", "Five pellets in a wide cone. Rewards closing distance.",
            WeaponKind.Direct, Damage: 6f, ShotsPerSecond: 1.4f, ProjectileSpeed: 780f, SpreadRadians: Radians(18f),
            Pierce: 0, LifetimeSeconds: 0.7f, ProjectileCount: 5, BlastRadius: 0f, Hooks: Array.Empty<HookDef>()),
        new WeaponDef("rail", "Rail", "One heavy shot through a row. Rewards holding still.",
            WeaponKind.Direct, Damage: 55f, ShotsPerSecond: 0.8f, ProjectileSpeed: 1400f, SpreadRadians: 0f,
            Pierce: 3, LifetimeSeconds: 1.4f, ProjectileCount: 1, BlastRadius: 0f, Hooks: Array.Empty<HookDef>()),
        new WeaponDef("nailgun", "Nailgun", "The lowest damage per shot in the game, and the most shots.",
            WeaponKind.Direct, Damage: 4f, ShotsPerSecond: 12f, ProjectileSpeed: 1000f, SpreadRadians: Radians(6f),
            Pierce: 0, LifetimeSeconds: 1.1f, ProjectileCount: 1, BlastRadius: 0f, Hooks: Array.Empty<HookDef>()),
        new WeaponDef("arc_thrower", "Arc Thrower", "Every hit jumps to two more. Wants crowds.",
            WeaponKind.Direct, Damage: 9f, ShotsPerSecond: 2f, ProjectileSpeed: 820f, SpreadRadians: 0f,
            Pierce: 0, LifetimeSeconds: 1.1f, ProjectileCount: 1, BlastRadius: 0f,
            Hooks: new[]
            {
                new HookDef(HookKind.ProjectileHit, EffectId.ChainToNearby,
                    new EffectParams(2f, 180f, 0.6f, 0f)),
            }),
        new WeaponDef("mortar", "Mortar", "Lobbed where you aim, over anything in the way.",
            WeaponKind.Lobbed, Damage: 24f, ShotsPerSecond: 1f, ProjectileSpeed: 620f, SpreadRadians: 0f,
            Pierce: 0, LifetimeSeconds: 1.6f, ProjectileCount: 1, BlastRadius: 60f, Hooks: Array.Empty<HookDef>()),
    });
}
