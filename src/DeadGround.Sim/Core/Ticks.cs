using System;

namespace DeadGround.Core;

/// <summary>
/// Fixed-step constants. One tick == one simulation step.
/// </summary>
public readonly record struct Ticks(int Value)
{
	public const int PerSecond = 60;
	public const float Dt = 1f / PerSecond;

	public static readonly Ticks Zero = new(0);

	/// <summary>
	/// Rounds to the nearest tick: 0.5 s gives 30 ticks, and 0.01 s gives 0.6, which becomes 1.
	/// </summary>
	public static Ticks FromSeconds(float seconds) => new((int)MathF.Round(seconds * PerSecond));

	/// <summary>Continuous minutes elapsed by <paramref name="tick"/>.</summary>
	public static float MinutesAt(int tick) => tick / (PerSecond * 60f);

	/// <summary>
	/// There are 3600 ticks per minute, so tick 5400 is 1.5 minutes.
	/// </summary>
	public float Seconds => Value * Dt;

	public override string ToString() => $"{Value} ticks";
}
