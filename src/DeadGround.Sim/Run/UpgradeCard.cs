using DeadGround.Upgrades;

namespace DeadGround.Run;

/// <summary>An upgrade offered at a level-up, as the player sees it.</summary>
public readonly record struct UpgradeCard(
    int UpgradeIndex,
    string Id,
    string Name,
    string Description,
    Rarity Rarity,
    UpgradeCategory Category);
