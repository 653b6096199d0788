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

	/// <summary>
	/// Capacity fixes how many entities one rebuild can hold; it never grows.
	/// </summary>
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
		// Ceiling so the far edge gets a cell; at least one cell even for a zero or negative
		// world. A 1000-wide world with 64-unit cells has 16 columns.
		_columns = Math.Max(1, (int)MathF.Ceiling(worldSize.X / _cellSize));
		_rows = Math.Max(1, (int)MathF.Ceiling(worldSize.Y / _cellSize));
		Count = 0;

		int cells = _columns * _rows;
		// Buffers only grow: a smaller world reuses the larger arrays, and the loops below run
		// over the whole cursor array.
		if (_cursor.Length < cells)
		{
			_cellStart = new int[cells + 1];
			_cursor = new int[cells];
		}
	}

	[HotPath]
	public void Rebuild(ReadOnlySpan<Vec2> positions, int count)
	{
		// Entities past capacity are left out of the grid and cannot be found by Query.
		Count = Math.Min(count, _items.Length);
		Array.Clear(_cellStart);

		for (int i = 0; i < Count; i++)
		{
			int cell = CellOf(positions[i]);
			_cellOf[i] = cell;
			// Counts are stored one slot ahead so that, after the running sum, _cellStart[cell] is
			// that cell's start and _cellStart[cell + 1] its end.
			_cellStart[cell + 1]++;
		}

		// Turn the counts into running offsets; _cursor starts at each cell's offset and serves
		// as its write head, so _cellStart keeps the offsets intact.
		for (int i = 0; i < _cursor.Length; i++)
		{
			_cellStart[i + 1] += _cellStart[i];
			_cursor[i] = _cellStart[i];
		}

		// Visiting entities in ascending index is what keeps each cell's span in ascending order.
		for (int i = 0; i < Count; i++) _items[_cursor[_cellOf[i]]++] = i;
	}

	/// <summary>
	/// Writes the indices of the last <see cref="Rebuild"/> that lie inside the circle into
	/// <paramref name="into"/>, cell by cell in row-major order, and returns how many. Stops when
	/// the buffer is full.
	/// </summary>
	[HotPath]
	public int Query(ReadOnlySpan<Vec2> positions, Vec2 centre, float radius, Span<int> into)
	{
		// Clamped so a circle reaching past the world still scans the border cells, where CellOf
		// places out-of-world positions.
		int minColumn = Math.Clamp((int)MathF.Floor((centre.X - radius) / _cellSize), 0, _columns - 1);
		int maxColumn = Math.Clamp((int)MathF.Floor((centre.X + radius) / _cellSize), 0, _columns - 1);
		int minRow = Math.Clamp((int)MathF.Floor((centre.Y - radius) / _cellSize), 0, _rows - 1);
		int maxRow = Math.Clamp((int)MathF.Floor((centre.Y + radius) / _cellSize), 0, _rows - 1);
		float radiusSquared = radius * radius;
		int found = 0;

		for (int row = minRow; row <= maxRow; row++)
		{
			for (int column = minColumn; column <= maxColumn; column++)
			{
				int cell = row * _columns + column;
				for (int i = _cellStart[cell]; i < _cellStart[cell + 1]; i++)
				{
					int item = _items[i];
					// The cell range is a bounding square, so the exact squared distance still
					// decides; a point exactly on the radius counts.
					if (positions[item].DistanceSquaredTo(centre) > radiusSquared) continue;
					// The full-buffer check comes after the distance test, so it only stops on a
					// real hit that would not fit.
					if (found >= into.Length) return found;
					into[found++] = item;
				}
			}
		}

		return found;
	}

	private int CellOf(Vec2 position)
	{
		// Positions outside the world clamp into border cells rather than indexing out of range.
		int cx = Math.Clamp((int)MathF.Floor(position.X / _cellSize), 0, _columns - 1);
		int cy = Math.Clamp((int)MathF.Floor(position.Y / _cellSize), 0, _rows - 1);
		return cy * _columns + cx;
	}
}
