/*
 * StatBlock keeps a base value and a final value for each stat. Recompute rebuilds every final
 * value from the bases and a span of modifiers. SetBase only changes the base, so the indexer
 * keeps returning the old final value until Recompute runs again.
 */
using System.Runtime.CompilerServices;

namespace DeadGround.Stats;

public readonly record struct Modifier(Stat Stat, ModifierOp Op, float Value, int SourceId);

public sealed class StatBlock
{
    private const int StatCount = StatExtensions.Count;

    private readonly float[] _base = new float[StatCount];
    private readonly float[] _final = new float[StatCount];
    private readonly float[] _flat = new float[StatCount];
    private readonly float[] _additive = new float[StatCount];
    private readonly float[] _multiplicative = new float[StatCount];

    /// <summary>
    /// With no modifiers, each final value equals its base, and every base starts at zero.
    /// </summary>
    public StatBlock() => Recompute(ReadOnlySpan<Modifier>.Empty);

    public float this[Stat stat]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _final[(int)stat];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float BaseOf(Stat stat) => _base[(int)stat];

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetBase(Stat stat, float value) => _base[(int)stat] = value;

    public void Recompute(ReadOnlySpan<Modifier> modifiers)
    {
        // Resets the accumulators so that modifiers from an earlier call don't carry over.
        for (var index = 0; index < StatCount; index++)
        {
            _flat[index] = 0f;
            _additive[index] = 0f;
            _multiplicative[index] = 1f;
        }

        foreach (var modifier in modifiers)
        {
            var stat = (int)modifier.Stat;
            // An op not listed here is ignored.
            switch (modifier.Op)
            {
                case ModifierOp.Flat:
                    _flat[stat] += modifier.Value;
                    break;
                case ModifierOp.AdditivePercent:
                    _additive[stat] += modifier.Value;
                    break;
                case ModifierOp.Multiplicative:
                    _multiplicative[stat] *= modifier.Value;
                    break;
            }
        }

        for (var index = 0; index < StatCount; index++)
        {
            // For example, base 10, flat +5, additive 0.2 and 0.3, and multiplicative 2 give (10 +
            // 5) × 1.5 × 2 = 45.
            _final[index] = (_base[index] + _flat[index]) * (1f + _additive[index]) * _multiplicative[index];
        }
    }
}
