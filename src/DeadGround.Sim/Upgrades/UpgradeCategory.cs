namespace DeadGround.Upgrades;

/// <summary>Epic 9: Offence, Defence, Mobility, Utility, Transformative.</summary>
public enum UpgradeCategory
{
    Offence,
    Defence,
    Mobility,
    Utility,
    Transformative,
}
