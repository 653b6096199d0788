namespace DeadGround.Run;

/// <summary>Who a player hit is from — drives how much of a dodge-window immunity boss hits get (Armoured
/// Mask trims boss hits by 50%, but never nullifies them: Themes — boss difficulty preserved).</summary>
public enum DamageKind
{
    /// <summary>An enemy touched the player — full dodge-window immunity.</summary>
    Contact,
    /// <summary>A boss bolt/lunge/sweep/fissure — trimmed by Armoured Mask, not nullified.</summary>
    Bolt,
    /// <summary>A boss blast (spore, slam, fissure tip) — the same trimmed fraction as a bolt.</summary>
    Blast,
}
