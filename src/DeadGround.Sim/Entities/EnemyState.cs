namespace DeadGround.Entities;

/// <summary>
/// Per-archetype small state machine. Enough state to telegraph and to read as behavioural, not scripted.
/// </summary>
public enum EnemyState : byte
{
    Chase,     // every archetype until it acts
    Standoff,  // lobber keeping range
    Windup,    // charger telegraph
    Dash,      // charger committed move
    Recover,   // charger post-action vulnerability
    Orbit,     // orbiter
}

/// <summary>Elite variants: a named affix, more health, and a higher spawn cost.</summary>
public enum EnemyElite : byte
{
    /// <summary>
    /// None is zero, so a default or cleared slot is not elite.
    /// </summary>
    None,
    Armoured,   // every hit reduced by a flat amount
    Hasted,     // moves faster
    Splitting,  // splits on death
}
