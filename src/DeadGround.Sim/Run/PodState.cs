namespace DeadGround.Run;

/// <summary>Lifecycle of a dropped pod.</summary>
public enum PodState
{
    /// <summary>
    /// Listed in lifecycle order; a default PodState value is Flying.
    /// </summary>
    Flying,
    Armed,
    Burning,
}
