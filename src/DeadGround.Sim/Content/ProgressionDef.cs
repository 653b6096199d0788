/*
 * Holds progression tuning as immutable values set once by the constructor, plus a shared Default
 * instance. XP needed per level is a power curve of the level, and the rarity weights are summed
 * once into TotalRarityWeight.
 */
using System.Collections.Generic;
using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>Data-defined XP curve, card offers, gem scaling, and act pacing.</summary>
public sealed class ProgressionDef
{
    public ProgressionDef(float xpBase, float xpExponent, int cardsOffered, float gemXpPerHealth,
        IReadOnlyList<float> rarityWeights, IReadOnlyList<ActDef> acts)
    {
        XpBase = xpBase;
        XpExponent = xpExponent;
        CardsOffered = cardsOffered;
        GemXpPerHealth = gemXpPerHealth;
        RarityWeights = rarityWeights;
        Acts = acts;
        // The sum is taken once, here. An empty list gives 0, and Default's weights 70 + 25 + 5 +
        // 0 give 100.
        float total = 0f;
        for (int i = 0; i < rarityWeights.Count; i++) total += rarityWeights[i];
        TotalRarityWeight = total;
    }

    public float XpBase { get; }
    public float XpExponent { get; }
    public int CardsOffered { get; }
    public float GemXpPerHealth { get; }
    /// <summary>Parallel to <see cref="DeadGround.Upgrades.Rarity"/>: weight of rarity when rolling card offers.</summary>
    public IReadOnlyList<float> RarityWeights { get; }
    public float TotalRarityWeight { get; }
    public IReadOnlyList<ActDef> Acts { get; }

    /// <summary>XP needed at a level: XpBase * level ^ XpExponent.</summary>
    public float XpForLevel(int level) => XpBase * DeterministicMath.Pow(level, XpExponent);

    /// <summary>
    /// The fourth weight is 0, so Legendary has no weight in Default's list.
    /// </summary>
    public static ProgressionDef Default { get; } = new ProgressionDef(
        xpBase: 12f,
        xpExponent: 1.55f,
        cardsOffered: 3,
        gemXpPerHealth: 0.5f,
        rarityWeights: new[] { 70f, 25f, 5f, 0f },
        acts: new[] { new ActDef(25, 3000f), new ActDef(45, 6000f), new ActDef(60, 10000f) }
    );
}
