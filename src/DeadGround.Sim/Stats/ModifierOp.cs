namespace DeadGround.Stats;

/// <summary>
/// The composition operator of a modifier. A def declares what it is; evaluation lives in
/// <see cref="StatBlock.Recompute"/>, with no per-modifier branching.
/// </summary>
public enum ModifierOp
{
    /// <summary>Sums directly into the base value.</summary>
    Flat,
    /// <summary>Summed together across all modifiers, then applied once as a multiplier.</summary>
    AdditivePercent,
    /// <summary>Each one multiplies independently; composition order does not matter.</summary>
    Multiplicative,
}
