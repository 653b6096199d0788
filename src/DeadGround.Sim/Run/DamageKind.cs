namespace DeadGround.Run;

/// <summary>What kind of blow a player hit is. The hooks on incoming damage read it: only a touch
/// can be outrun.</summary>
public enum DamageKind
{
    /// <summary>An enemy touched the player.</summary>
    Contact,
    /// <summary>Something that flew straight at the player: a bolt, a pin or a lance.</summary>
    Bolt,
    /// <summary>A blast: a shell, a slam, a swing, a dash, a crack or a pod.</summary>
    Blast,
}
