using System;
using DeadGround.Core;

namespace DeadGround.Entities;

/// <summary>
/// Shells. An ordinary shell flies to a fixed point over a fixed number of ticks and explodes
/// there with its blast radius.
///
/// A direct shell is the exception: it flies straight along its velocity with no blast radius
/// until its lifetime runs out. The <see cref="Direct"/> flag tells the two apart.
/// </summary>
public sealed class ShellPool
{
	/// <summary>
	/// Parallel arrays share one index per shell; only slots below Count are live.
	/// </summary>
	public ShellPool(int capacity)
	{
		Position = new Vec2[capacity];
		Velocity = new Vec2[capacity];
		Target = new Vec2[capacity];
		Damage = new float[capacity];
		BlastRadius = new float[capacity];
		TicksLeft = new int[capacity];
		TotalTicks = new int[capacity];
		OwnerType = new int[capacity];
		Direct = new bool[capacity];
		FromPlayer = new bool[capacity];
		Capacity = capacity;
	}

	public Vec2[] Position { get; }
	public Vec2[] Velocity { get; }
	public Vec2[] Target { get; }
	public float[] Damage { get; }
	public float[] BlastRadius { get; }
	public int[] TicksLeft { get; }
	public int[] TotalTicks { get; }
	public int[] OwnerType { get; }
	public bool[] Direct { get; }

	/// <summary>
	/// Shells fired on the player's side, which hit enemies instead of the player.
	/// </summary>
	public bool[] FromPlayer { get; }
	public int Capacity { get; }
	public int Count { get; private set; }

	public bool IsFull => Count >= Capacity;

	public void Clear() => Count = 0;

	/// <param name="speed">World units per second the shell travels. The flight time is the
	/// distance divided by this, rounded to whole ticks and at least one tick.</param>
	public bool Add(Vec2 position, Vec2 target, int ownerType, float speed, float damage, float blastRadius, bool fromPlayer = false)
	{
		// When full, the shell is dropped and false is returned; nothing is overwritten.
		if (IsFull) return false;

		Vec2 to = target - position;
		// Speed is floored at 1 so zero or negative speed cannot divide by zero. A target at the
		// muzzle still takes one tick.
		int flight = Math.Max(1, (int)MathF.Round(to.Length / MathF.Max(speed, 1f) * Ticks.PerSecond));

		int i = Count++;
		Position[i] = position;
		// Velocity comes from the rounded flight time, so the shell reaches the target exactly
		// when TicksLeft hits zero.
		Velocity[i] = to / (flight * Ticks.Dt);
		Target[i] = target;
		Damage[i] = damage;
		BlastRadius[i] = blastRadius;
		TicksLeft[i] = flight;
		TotalTicks[i] = flight;
		OwnerType[i] = ownerType;
		Direct[i] = false;
		FromPlayer[i] = fromPlayer;
		return true;
	}

	/// <summary>
	/// Fire a shell that flies straight along <paramref name="velocity"/> for
	/// <paramref name="lifetimeTicks"/> ticks. It has no target of its own: <see cref="Target"/>
	/// is set to the starting position.
	/// </summary>
	public bool AddDirect(Vec2 position, Vec2 velocity, int ownerType, float damage, int lifetimeTicks)
	{
		if (IsFull) return false;

		int i = Count++;
		Position[i] = position;
		Velocity[i] = velocity;
		Target[i] = position;
		Damage[i] = damage;
		BlastRadius[i] = 0f;
		// Lifetime is floored at one tick, so a zero or negative lifetime still lives one tick.
		TicksLeft[i] = Math.Max(1, lifetimeTicks);
		TotalTicks[i] = Math.Max(1, lifetimeTicks);
		OwnerType[i] = ownerType;
		Direct[i] = true;
		// Direct shells are always enemy-side; only Add can make a player shell.
		FromPlayer[i] = false;
		return true;
	}

	/// <summary>
	/// Swap-remove: the last shell moves into index, so order is not kept. A caller looping forward
	/// must revisit index after removing. The index is not checked against Count.
	/// </summary>
	public void RemoveAt(int index)
	{
		int last = --Count;
		if (index != last)
		{
			Position[index] = Position[last];
			Velocity[index] = Velocity[last];
			Target[index] = Target[last];
			Damage[index] = Damage[last];
			BlastRadius[index] = BlastRadius[last];
			TicksLeft[index] = TicksLeft[last];
			TotalTicks[index] = TotalTicks[last];
			OwnerType[index] = OwnerType[last];
			Direct[index] = Direct[last];
			FromPlayer[index] = FromPlayer[last];
		}
	}
}
