using System;

namespace DeadGround.Core;

/// <summary>
/// PCG-XSH-RR 64/32, ported by hand so every draw is bit-identical across platforms and runtime
/// versions. Never use <c>System.Random</c> inside the simulation: its algorithm and seeding
/// have changed between .NET releases, which silently invalidates seeded replays.
/// </summary>
public struct Pcg32
{
	private const ulong Multiplier = 6364136223846793005UL;

	private ulong _state;
	private readonly ulong _increment;

	public Pcg32(ulong seed, ulong sequence = 0xDA3E39CB94B95BDBUL)
	{
		_increment = (sequence << 1) | 1UL;
		_state = 0UL;
		NextUInt();
		_state += seed;
		NextUInt();
	}

	public uint NextUInt()
	{
		ulong oldState = _state;
		_state = oldState * Multiplier + _increment;

		uint xorShifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
		int rotation = (int)(oldState >> 59);
		return (xorShifted >> rotation) | (xorShifted << ((-rotation) & 31));
	}

	/// <summary>Uniform in [0, 1) using 24 bits.</summary>
	public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

	public float NextFloat(float min, float max) => min + NextFloat() * (max - min);

	/// <summary>Uniform in [min, max). Plain modulo: the tiny bias is immaterial for gameplay.</summary>
	public int NextInt(int minInclusive, int maxExclusive)
	{
		if (maxExclusive <= minInclusive) return minInclusive;
		uint range = (uint)(maxExclusive - minInclusive);
		return minInclusive + (int)(NextUInt() % range);
	}

	public float NextAngle() => NextFloat() * (2f * MathF.PI);
}
