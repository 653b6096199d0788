namespace DeadGround.Entities;

/// <summary>
/// Per-archetype small state machine. Enough state to telegraph and to read as behavioural, not scripted.
/// </summary>
public enum EnemyState : byte
{
    Chase,     // drifter / runner / splitter
    Standoff,  // lobber keeping range
    Windup,    // charger / lobber telegraph
    Dash,      // charger / runner committed move
    Recover,   // charger / lobber post-action vulnerability
    Orbit,     // orbiter
}

/// <summary>Elite variants (epic 11): named affix, +50% size, HP, stronger reward.</summary>
public enum EnemyElite : byte
{
    None,
    Armoured,   // front 120° arc reduced by 35%
    Hasted,     // +35% move, -15% size
    Splitting,  // splits on death
}
