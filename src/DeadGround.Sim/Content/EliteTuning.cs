using System;

namespace DeadGround.Content;

/// <summary>
/// Elite chance is zero through minute 4, then climbs 0.012 per minute, e.g. 0.072 at minute 10,
/// capping at 0.15 from minute 16.5.
/// </summary>
public readonly record struct EliteTuning(
    float HealthMultiplier = 6f,
    float SpawnCostMultiplier = 4f,
    float ArmouredReduction = 5f,
    float HastedSpeedMultiplier = 1.6f,
    // An enemy id, not a reference.
    string SplitInto = "drifter",
    int SplitCount = 3,
    float FirstMinute = 4f,
    float ChancePerMinute = 0.012f,
    float MaxChance = 0.15f)
{
    /// <summary>The chance a newly placed enemy is drawn as an elite at <paramref name="minutes"/> into the run.</summary>
    public float ChanceAt(float minutes)
        => minutes <= FirstMinute ? 0f : MathF.Min(MaxChance, (minutes - FirstMinute) * ChancePerMinute);
}
