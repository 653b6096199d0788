/*
 * Keeps projectiles in fixed-capacity parallel arrays. Add fills the next slot and returns its
 * index, or -1 when full. RemoveAt moves the last projectile into the freed slot, so saved indices
 * can go stale. LastHit holds an EnemyPool id.
 */
using DeadGround.Core;

namespace DeadGround.Entities;

public sealed class ProjectilePool
{
	public ProjectilePool(int capacity)
	{
		Position = new Vec2[capacity];
		Velocity = new Vec2[capacity];
		Damage = new float[capacity];
		TicksLeft = new int[capacity];
		PierceLeft = new int[capacity];
		LastHit = new long[capacity];
		Split = new bool[capacity];
		Capacity = capacity;
	}

	public Vec2[] Position { get; }
	public Vec2[] Velocity { get; }
	public float[] Damage { get; }
	public int[] TicksLeft { get; }
	public int[] PierceLeft { get; }
	public bool[] Split { get; }

	/// <summary>
	/// Id of the enemy this projectile most recently passed through, or 0 when none.
	/// </summary>
	public long[] LastHit { get; }
	public int Capacity { get; }
	public int Count { get; private set; }

	public bool IsFull => Count >= Capacity;

	public void Clear() => Count = 0;

	public int Add(Vec2 position, Vec2 velocity, float damage, int ticksLeft, int pierce = 0, bool split = false)
	{
		if (IsFull) return -1;
		int i = Count++;
		Position[i] = position;
		Velocity[i] = velocity;
		Damage[i] = damage;
		TicksLeft[i] = ticksLeft;
		PierceLeft[i] = pierce;
		// Reset to 0 so a reused slot does not inherit the previous projectile's last hit. Ids
		// start at 1, so 0 never matches a real enemy.
		LastHit[i] = 0;
		Split[i] = split;
		return i;
	}

	public void RemoveAt(int index)
	{
		int last = --Count;
		if (index != last)
		{
			Position[index] = Position[last];
			Velocity[index] = Velocity[last];
			Damage[index] = Damage[last];
			TicksLeft[index] = TicksLeft[last];
			PierceLeft[index] = PierceLeft[last];
			// LastHit moves with the projectile, so pierce tracking is kept when the projectile
			// changes slot.
			LastHit[index] = LastHit[last];
			Split[index] = Split[last];
		}
	}
}
