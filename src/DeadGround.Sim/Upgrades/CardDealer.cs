using DeadGround.Core;
using DeadGround.Content;

namespace DeadGround.Upgrades;

/// <summary>
/// Rolls the cards a level-up offers. Gated by level, by remaining stacks and
/// by what the player already has; weighted by rarity; no duplicates within a deal.
///
/// Uses only the rng it is handed and never reaches into run state, so a deal is a
/// function of the rng state and nothing else.
/// </summary>
public sealed class CardDealer
{
    /// <summary>
    /// Deal and Fill each run exactly this many attempts, which fixes how far one deal advances the
    /// rng.
    /// </summary>
    const int Attempts = 24;

    readonly UpgradeRegistry _registry;
    readonly ProgressionDef _progression;
    // What the player is wielding; cards bound to other weapons are not dealt.
    readonly string _weapon;

    public CardDealer(UpgradeRegistry registry, ProgressionDef progression, string weapon = "")
    {
        _registry = registry;
        _progression = progression;
        _weapon = weapon;
    }

    /// <summary>
    /// Fills <paramref name="offered"/> with registry indices and returns how many.
    /// A short return means too few cards were eligible; this never pads with an
    /// ineligible card just to fill the span.
    /// </summary>
    public int Deal(ref Pcg32 rng, int level, ReadOnlySpan<int> stacks, Span<int> offered)
    {
        int found = 0;

        // First pass, by rarity. Every attempt draws from the rng, whether or not
        // there is still room, so the stream advances by the same amount each deal.
        for (int r = 0; r < Attempts; r++)
        {
            Rarity pick = PickRarity(ref rng);
            // With an empty registry no start is drawn, so only the rarity rolls advance the
            // stream.
            int start = _registry.Count > 0 ? rng.NextInt(0, _registry.Count) : 0;
            if (found >= offered.Length) continue;

            for (int i = 0; i < _registry.Count; i++)
            {
                // Scans the whole registry once, wrapping from a random start, and takes the first
                // eligible card of the rolled rarity.
                int candidate = (start + i) % _registry.Count;
                if (_registry[candidate].Rarity != pick) continue;
                if (IsEligible(candidate, level, stacks, offered, found)) { offered[found++] = candidate; break; }
            }
        }

        // Whatever the rarity pool could not make up, take from anything eligible but legendary.
        for (int i = 0; i < _registry.Count && found < offered.Length; i++)
        {
            // This pass draws no rng and goes in registry order, so the lowest eligible indices
            // fill the gap.
            if (_registry[i].Rarity == Rarity.Legendary) continue;
            if (IsEligible(i, level, stacks, offered, found)) offered[found++] = i;
        }

        return found;
    }

    /// <summary>Offers legendary cards first, then fills what is left with epic ones.</summary>
    public int DealLegendary(ref Pcg32 rng, int level, ReadOnlySpan<int> stacks, Span<int> offered)
    {
        // Epic fills from the count Legendary reached; together they draw twice Attempts start
        // indices.
        int found = Fill(Rarity.Legendary, ref rng, level, stacks, offered, 0);
        return Fill(Rarity.Epic, ref rng, level, stacks, offered, found);
    }

    // Offers cards of one rarity until there is no room or the attempts run out.
    int Fill(Rarity rarity, ref Pcg32 rng, int level, ReadOnlySpan<int> stacks, Span<int> offered, int found)
    {
        for (int r = 0; r < Attempts; r++)
        {
            int start = _registry.Count > 0 ? rng.NextInt(0, _registry.Count) : 0;
            if (found >= offered.Length) continue;

            for (int i = 0; i < _registry.Count; i++)
            {
                int candidate = (start + i) % _registry.Count;
                if (_registry[candidate].Rarity != rarity) continue;
                if (IsEligible(candidate, level, stacks, offered, found)) { offered[found++] = candidate; break; }
            }
        }
        return found;
    }

    bool IsEligible(int index, int level, ReadOnlySpan<int> stacks, ReadOnlySpan<int> offered, int offeredCount)
    {
        UpgradeDef def = _registry[index];
        if (level < def.MinLevel) return false;
        // stacks is indexed by registry index, so it must hold at least Count entries.
        if (stacks[index] >= def.MaxStacks) return false;
        // A gun-bound card is not a boon to hand someone holding something else.
        if (!def.Suits(_weapon)) return false;

        // Only the first offeredCount slots are compared; the rest of the span may hold anything.
        for (int i = 0; i < offeredCount; i++)
            if (offered[i] == index) return false;

        return true;
    }

    Rarity PickRarity(ref Pcg32 rng)
    {
        // Weights are indexed by Rarity value. With weights 60, 30, 10, a total of 100 and a roll
        // of 75, acc reaches 60 then 90, so index 1 is chosen.
        float roll = rng.NextFloat() * _progression.TotalRarityWeight;
        float acc = 0f;
        for (int i = 0; i < _progression.RarityWeights.Count; i++)
        {
            acc += _progression.RarityWeights[i];
            if (roll < acc) return (Rarity)i;
        }
        // Reached only when the roll is not below the sum of the weights, such as when
        // TotalRarityWeight exceeds that sum.
        return Rarity.Common;
    }
}
