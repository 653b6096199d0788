namespace DeadGround.Content;

/// <summary>
/// One act of the campaign: how many regular waves precede the boss, and
/// the boss's health.
/// </summary>
public readonly record struct ActDef(int Waves, float BossHealth);
