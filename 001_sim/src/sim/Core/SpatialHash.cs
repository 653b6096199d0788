using System;

namespace DeadGround.Core;

/// <summary>
/// Static uniform grid rebuilt each tick from a contiguous position array.
///
/// Layout is counting-sort into flat arrays, so the entities of one cell sit in a contiguous
/// int span rather than in per-cell lists. Rebuilding does not allocate.
///
/// Insertion order within a cell is ascending entity index, so results are deterministic without
/// any sorting.
/// </summary>
public sealed class SpatialHash
{
	private readonly float _cellSize;
	private readonly int[] _items;
	private readonly int[] _cellOf;
	private int _columns;
	private int _rows;
	private int[] _cellStart;
	private int[] _cursor;

	public SpatialHash(Vec2 worldSize, float cellSize, int capacity)
	{
		_cellSize = cellSize;
		_items = new int[capacity];
		_cellOf = new int[capacity];
		_cellStart = Array.Empty<int>();
		_cursor = Array.Empty<int>();
		Reset(worldSize);
	}

	public int Count { get; private set; }

	public void Reset(Vec2 worldSize)
	{
		_columns = Math.Max(1, (int)MathF.Ceiling(worldSize.X / _cellSize));
		_rows = Math.Max(1, (int)MathF.Ceiling(worldSize.Y / _cellSize));
		Count = 0;

		int cells = _columns * _rows;
		if (_cursor.Length < cells)
		{
			_cellStart = new int[cells + 1];
			_cursor = new int[cells];
		}
	}

	[HotPath]
	public void Rebuild(ReadOnlySpan<Vec2> positions, int count)
	{
		Count = Math.Min(count, _items.Length);
		Array.Clear(_cellStart);

		for (int i = 0; i < Count; i++)
		{
			int cell = CellOf(positions[i]);
			_cellOf[i] = cell;
			_cellStart[cell + 1]++;
		}

		// Turn the counts into running offsets; _cursor starts at each cell's offset and serves
		// as its write head, so _cellStart keeps the offsets intact.
		for (int i = 0; i < _cursor.Length; i++)
		{
			_cellStart[i + 1] += _cellStart[i];
			_cursor[i] = _cellStart[i];
		}

		for (int i = 0; i < Count; i++) _items[_cursor[_cellOf[i]]++] = i;
	}

	private int CellOf(Vec2 position)
	{
		int cx = Math.Clamp((int)MathF.Floor(position.X / _cellSize), 0, _columns - 1);
		int cy = Math.Clamp((int)MathF.Floor(position.Y / _cellSize), 0, _rows - 1);
		return cy * _columns + cx;
	}
}
