/*
 * Four rarity tiers, Common through Legendary, matching ProgressionDef.RarityWeights by position.
 */
namespace DeadGround.Upgrades;

public enum Rarity
{
    Common,
    Rare,
    Epic,
    Legendary,
}
