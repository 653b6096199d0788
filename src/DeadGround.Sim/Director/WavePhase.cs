namespace DeadGround.Director;

/// <summary>Lull → Release → Pressure → Boss.</summary>
public enum WavePhase
{
    /// <summary>
    /// Members are declared in phase order, so their numeric values ascend through the sequence.
    /// </summary>
    Lull,
    Release,
    Pressure,
    Boss,
}
