using DeadGround.Core;
using DeadGround.Stats;

namespace DeadGround.Upgrades;

/// <summary>
/// A card's effect that modifiers cannot say: <see cref="On"/> is what the effect
/// responds to, <see cref="Effect"/> names which effect, and <see cref="Params"/> is
/// that effect's numbers as four floats.
///
/// Each effect is code, named by a stable id so the card can carry it without
/// delegates.
/// </summary>
public sealed record HookDef(HookKind On, EffectId Effect, EffectParams Params);

/// <summary>One hook as a run fires it, with the card it came from.</summary>
public readonly record struct ActiveHook(EffectId Effect, EffectParams Params, int SourceId);

// What each effect responds to and the names of the numbers it reads, in slot order.
public static class EffectSchema
{
    /// <summary>
    /// Any effect not named here fires on ProjectileHit, so a new effect that answers another event
    /// must be listed.
    /// </summary>
    public static HookKind KindOf(EffectId effect) => effect switch
    {
        EffectId.EchoRepeat => HookKind.ShotFired,
        EffectId.LifestealOnKill => HookKind.EnemyKilled,
        EffectId.HealthCostPerShot => HookKind.ShotFired,
        EffectId.PulseAroundPlayer => HookKind.Tick,
        EffectId.EmpowerAfterHit => HookKind.DamageTaken,
        EffectId.ResetEscalation => HookKind.DamageTaken,
        EffectId.EscalateOnWaveCleared => HookKind.WaveCleared,
        EffectId.HealOnWaveCleared => HookKind.WaveCleared,
        EffectId.ImmuneToContactAtSpeed => HookKind.DamageIncoming,
        EffectId.ReviveOnLethalHit => HookKind.DamageIncoming,
        EffectId.BurstOnDodgeEnd => HookKind.DodgeEnded,
        _ => HookKind.ProjectileHit,
    };

    // The parameters each effect reads, in the order of the four slots.
    public static string[] ParametersOf(EffectId effect) => effect switch
    {
        EffectId.EchoRepeat => ["everyN", "damageScale"],
        EffectId.LifestealOnKill => ["healPerKill", "maxPerSecond"],
        EffectId.ChainToNearby => ["jumps", "range", "damageScale"],
        EffectId.HealthCostPerShot => ["cost"],
        EffectId.PulseAroundPlayer => ["radius", "damageScale", "everyNTicks"],
        EffectId.SplitOnHit => ["damageScale", "degrees"],
        EffectId.EmpowerAfterHit => ["damageScale"],
        EffectId.EscalateOnWaveCleared => ["damagePerWave"],
        EffectId.ResetEscalation => Array.Empty<string>(),
        EffectId.HealOnWaveCleared => ["health"],
        EffectId.ImmuneToContactAtSpeed => ["speedFraction"],
        EffectId.BurstOnDodgeEnd => ["radius", "damageScale", "shoveUnits"],
        EffectId.ReviveOnLethalHit => ["health"],
        _ => ["radius", "damageScale"],
    };
}

/// <summary>
/// One upgrade: <see cref="Modifiers"/> so it works, <see cref="Hooks"/> so the world
/// answers it, <see cref="BotValue"/> so that an AI can weigh taking it.
/// </summary>
public sealed record UpgradeDef(
    string Id,
    string Name,
    string Description,
    Rarity Rarity,
    UpgradeCategory Category,
    int MaxStacks,
    int MinLevel,
    IReadOnlyList<Modifier> Modifiers,
    IReadOnlyList<HookDef> Hooks,
    float BotValue,
    // The weapons this card is made for; null or empty is every weapon.
    IReadOnlyList<string>? RequiresWeapons = null)
{
    // Whether this card may be offered to someone wielding the given weapon.
    public bool Suits(string weapon)
    {
        // A card with no weapon list suits every weapon.
        if (RequiresWeapons is null || RequiresWeapons.Count == 0) return true;
        for (int i = 0; i < RequiresWeapons.Count; i++)
        {
            // Ordinal comparison: case counts, so names must match exactly.
            if (string.Equals(RequiresWeapons[i], weapon, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}

/// <summary>
/// The cards the dealer draws from, looked up by index or by id.
/// </summary>
public sealed class UpgradeRegistry
{
    readonly UpgradeDef[] _defs;

    public UpgradeRegistry(IReadOnlyList<UpgradeDef> defs)
    {
        // Copied into an array built here, so later changes to the passed list do not reach the
        // registry.
        _defs = new UpgradeDef[defs.Count];
        for (int i = 0; i < defs.Count; i++) _defs[i] = defs[i];
    }

    public int Count => _defs.Length;
    /// <summary>
    /// This index is what CardDealer offers and what the stacks span is read by.
    /// </summary>
    public UpgradeDef this[int index] => _defs[index];

    /// <summary>
    /// Ordinal match; with duplicate ids the lowest index wins, and -1 means no card has that id.
    /// </summary>
    public int IndexOf(string id)
    {
        for (int i = 0; i < _defs.Length; i++)
            if (string.Equals(_defs[i].Id, id, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>
    /// One shared registry with no cards; a deal from it always returns 0.
    /// </summary>
    public static UpgradeRegistry Empty { get; } = new(Array.Empty<UpgradeDef>());
}
