/*
 * Holds enemies in fixed-capacity parallel arrays, one slot per enemy, with slots 0 to Count-1
 * live. Add fills the next free slot from an EnemyDef plus elite tuning and returns its index, or
 * -1 when full. RemoveAt moves the last live enemy into the freed slot, so an index saved before a
 * removal may then name a different enemy. Id travels with the enemy, so it still identifies it
 * after such a move.
 */
using DeadGround.Content;
using DeadGround.Core;

namespace DeadGround.Entities;

/// <summary>
/// Enemies as parallel arrays. Removal swaps the last element into the freed slot, which changes
/// iteration order.
///
/// Every enemy carries a generation number and a unique, increasing id.
/// </summary>
public sealed class EnemyPool
{
	/// <summary>
	/// Last id handed out. Add pre-increments it, so the first enemy gets 1 and no enemy ever gets
	/// 0, the value ProjectilePool.LastHit uses for "none".
	/// </summary>
	private long _nextId;

	public EnemyPool(int capacity)
	{
		Position = new Vec2[capacity];
		Velocity = new Vec2[capacity];
		Knockback = new Vec2[capacity];
		Heading = new Vec2[capacity];
		Health = new float[capacity];
		MaxHealth = new float[capacity];
		Radius = new float[capacity];
		Speed = new float[capacity];
		ContactDamage = new float[capacity];
		Wander = new float[capacity];
		Type = new int[capacity];
		Timer = new int[capacity];
		State = new EnemyState[capacity];
		Elite = new EnemyElite[capacity];
		Armour = new float[capacity];
		KnockbackResistance = new float[capacity];
		Generation = new byte[capacity];
		Id = new long[capacity];
		Capacity = capacity;
	}

	public Vec2[] Position { get; }
	public Vec2[] Velocity { get; }
	public Vec2[] Knockback { get; }
	public Vec2[] Heading { get; }
	public float[] Health { get; }
	public float[] MaxHealth { get; }
	public float[] Radius { get; }
	public float[] Speed { get; }
	public float[] ContactDamage { get; }
	public float[] Wander { get; }
	public int[] Type { get; }
	public int[] Timer { get; }
	public EnemyState[] State { get; }
	public EnemyElite[] Elite { get; }
	public float[] Armour { get; }
	public float[] KnockbackResistance { get; }

	/// <summary>
	/// How many times this enemy's lineage has split.
	/// </summary>
	public byte[] Generation { get; }
	public long[] Id { get; }
	public int Capacity { get; }
	public int Count { get; private set; }

	public bool IsFull => Count >= Capacity;

	public void Clear() => Count = 0;

	public int Add(Vec2 position, int type, in EnemyDef def, EnemyElite elite = EnemyElite.None,
		in EliteTuning tuning = default, float scale = 1f, byte generation = 0)
	{
		if (IsFull) return -1;

		bool isElite = elite != EnemyElite.None;
		// Only elites take HealthMultiplier, and scale applies to every enemy: MaxHealth 10,
		// multiplier 2 and scale 1.5 give 30.
		float health = (isElite ? def.MaxHealth * tuning.HealthMultiplier : def.MaxHealth) * scale;
		// Speed changes only for Hasted elites and is not affected by scale, unlike radius and
		// contact damage.
		float speed = elite == EnemyElite.Hasted ? def.Speed * tuning.HastedSpeedMultiplier : def.Speed;

		// The slot is claimed before any array is written. Every array is rewritten here because a
		// freed slot still holds the values of whatever enemy occupied it before.
		int i = Count++;
		Position[i] = position;
		Velocity[i] = Vec2.Zero;
		Knockback[i] = Vec2.Zero;
		Heading[i] = Vec2.Right;
		Health[i] = health;
		MaxHealth[i] = health;
		Radius[i] = def.Radius * scale;
		Speed[i] = speed;
		ContactDamage[i] = def.ContactDamage * scale;
		Wander[i] = 0f;
		Type[i] = type;
		Timer[i] = 0;
		State[i] = EnemyState.Chase;
		Elite[i] = elite;
		// Only Armoured elites carry damage reduction; every other enemy starts at zero.
		Armour[i] = elite == EnemyElite.Armoured ? tuning.ArmouredReduction : 0f;
		KnockbackResistance[i] = def.KnockbackResistance;
		Generation[i] = generation;
		Id[i] = ++_nextId;
		return i;
	}

	public void RemoveAt(int index)
	{
		// Index must be below Count. When it is the last slot, shrinking Count is enough and
		// nothing is copied.
		int last = --Count;
		if (index != last)
		{
			Position[index] = Position[last];
			Velocity[index] = Velocity[last];
			Knockback[index] = Knockback[last];
			Heading[index] = Heading[last];
			Health[index] = Health[last];
			MaxHealth[index] = MaxHealth[last];
			Radius[index] = Radius[last];
			Speed[index] = Speed[last];
			ContactDamage[index] = ContactDamage[last];
			Wander[index] = Wander[last];
			Type[index] = Type[last];
			Timer[index] = Timer[last];
			State[index] = State[last];
			Elite[index] = Elite[last];
			Armour[index] = Armour[last];
			KnockbackResistance[index] = KnockbackResistance[last];
			Generation[index] = Generation[last];
			// The moved enemy keeps its own Id, so lookups by id survive the slot change.
			Id[index] = Id[last];
		}
	}
}
