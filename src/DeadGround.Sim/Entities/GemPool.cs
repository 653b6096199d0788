/*
 * Stores gems as parallel position and value arrays. Add returns false when full, and RemoveAt
 * moves the last gem into the freed slot, so slot indices change after removals.
 */
using DeadGround.Core;

namespace DeadGround.Entities;

public sealed class GemPool
{
	public GemPool(int capacity)
	{
		Position = new Vec2[capacity];
		Value = new float[capacity];
		Capacity = capacity;
	}

	public Vec2[] Position { get; }
	public float[] Value { get; }
	public int Capacity { get; }
	public int Count { get; private set; }

	public void Clear() => Count = 0;

	public bool Add(Vec2 position, float value)
	{
		if (Count >= Capacity) return false;
		int i = Count++;
		Position[i] = position;
		Value[i] = value;
		return true;
	}

	public void RemoveAt(int index)
	{
		int last = --Count;
		if (index != last)
		{
			Position[index] = Position[last];
			Value[index] = Value[last];
		}
	}
}
