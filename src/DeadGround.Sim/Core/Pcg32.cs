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

	/// <summary>
	/// The increment must be odd for the full period, hence &lt;&lt; 1 | 1. The top bit of the
	/// sequence is shifted out. Seeding steps once, adds the seed, then steps again, so the first
	/// draw already depends on the seed.
	/// </summary>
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
		// Relies on 64-bit unsigned wraparound; the output below is taken from the state before
		// this step.
		_state = oldState * Multiplier + _increment;

		uint xorShifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
		int rotation = (int)(oldState >> 59);
		// Masking the left shift with 31 keeps it in range when rotation is 0.
		return (xorShifted >> rotation) | (xorShifted << ((-rotation) & 31));
	}

	/// <summary>Uniform in [0, 1) using 24 bits.</summary>
	public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

	public float NextFloat(float min, float max) => min + NextFloat() * (max - min);

	/// <summary>Uniform in [min, max). Plain modulo: the tiny bias is immaterial for gameplay.</summary>
	public int NextInt(int minInclusive, int maxExclusive)
	{
		// An empty or inverted range returns the minimum without drawing, so the stream does not
		// advance.
		if (maxExclusive <= minInclusive) return minInclusive;
		uint range = (uint)(maxExclusive - minInclusive);
		return minInclusive + (int)(NextUInt() % range);
	}

	public float NextAngle() => NextFloat() * (2f * MathF.PI);

	/// <summary>
	/// Deals <paramref name="into"/> from a shuffled deck of <paramref name="cards"/>, dealing a
	/// fresh deck each time one runs out, so every card comes up once before any comes up twice.
	/// </summary>
	public void Deal(int cards, Span<int> into)
	{
		// The deck lives on the stack and is sized by cards; only the first dealt entries are
		// undealt.
		Span<int> deck = stackalloc int[cards];
		int dealt = 0;
		for (int i = 0; i < into.Length; i++)
		{
			if (dealt == 0)
			{
				for (int a = 0; a < deck.Length; a++)
				{
					deck[a] = a;
				}
				dealt = deck.Length;
			}
			int card = NextInt(0, dealt);
			into[i] = deck[card];
			// The drawn card is overwritten by the last undealt one, shrinking the pile by one
			// without shifting.
			deck[card] = deck[dealt -= 1];
		}
	}
}
