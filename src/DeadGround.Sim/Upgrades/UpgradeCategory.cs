namespace DeadGround.Upgrades;

/// <summary>Offence, Defence, Mobility, Utility, Transformative.</summary>
public enum UpgradeCategory
{
    /// <summary>
    /// A card carries one of these as UpgradeDef.Category; CardDealer never filters on it.
    /// </summary>
    Offence,
    Defence,
    Mobility,
    Utility,
    Transformative,
}
