namespace DeadGround.Core;

/// <summary>
/// Holds a fixed set of PCG streams. Stream indexes by the enum's integer value, so every RngStream
/// value must lie in 0..StreamCount−1.
/// </summary>
public sealed class RunRng
{
	private const int StreamCount = 7;
	private readonly Pcg32[] _streams = new Pcg32[StreamCount];

	/// <summary>
	/// Derives every stream from a single value via a SplitMix64 step, so only the run seed
	/// needs to be recorded to reproduce a run.
	/// </summary>
	public RunRng(ulong runSeed)
	{
		Seed = runSeed;
		for (int i = 0; i < StreamCount; i++)
		{
			ulong derived = Mix(runSeed, (ulong)i);
			// Mixing a perturbed seed gives each stream an increment that differs from its state.
			ulong sequence = Mix(runSeed ^ 0x9E3779B97F4A7C15UL, (ulong)i);
			_streams[i] = new Pcg32(derived, sequence);
		}
	}

	public ulong Seed { get; }

	/// <summary>By reference so callers keep drawing from one continuous sequence.</summary>
	public ref Pcg32 Stream(RngStream stream) => ref _streams[(int)stream];

	private static ulong Mix(ulong seed, ulong index)
	{
		// index + 1 makes index 0 still add the constant.
		ulong z = seed + 0x9E3779B97F4A7C15UL * (index + 1);
		z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
		z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
		return z ^ (z >> 31);
	}
}
