using DeadGround.Core;
using DeadGround.Stats;

namespace DeadGround.Upgrades;

/// <summary>
/// Up to four floats that a hook reads where an effect's numbers are drawn. A struct,
/// so holding it allocates nothing.
/// </summary>
/// <remarks>
/// Unused slots are zero.
/// </remarks>
public readonly record struct EffectParams(
    float P0 = 0f,
    float P1 = 0f,
    float P2 = 0f,
    float P3 = 0f)
{
    /// <summary>
    /// The slot at <paramref name="index"/>, in the order <see cref="EffectSchema.ParametersOf"/>
    /// lists the effect's field names; any index past 2 reads the last slot.
    /// </summary>
    public float this[int index] => index switch
    {
        0 => P0,
        1 => P1,
        2 => P2,
        _ => P3,
    };
}
