using System;
using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>
/// The arena's obstacles as the simulation sees them - the source of truth for line of sight.
/// A shot stops at the first block its segment touches.
///
/// Blocks never move, so a spatial grid over the arena answers "which blocks do I need?" with
/// one indexed load.
/// </summary>
public sealed class CoverField
{
    /// <summary>Edge of one grid cell, in arena units.</summary>
    private const float CellSize = 256f;

    private readonly Vec2[] _from;
    private readonly Vec2[] _to;
    private readonly float[] _radius;

    /// <summary>
    /// Block <em>indices</em>, grouped by cell. A flat offsets + list pair: the index one cell
    /// owns is <c>_items[_cellStart[cell]..._cellStart[cell + 1]]</c>.
    /// </summary>
    private readonly int[] _cellStart;
    private readonly int[] _items;
    private readonly int _columns;
    private readonly int _rows;

    /// <param name="arena">The arena whose cover this is; its blocks are copied here.</param>
    public CoverField(ArenaDef arena)
    {
        var cover = arena.Cover;
        Count = cover.Count;
        _from = new Vec2[Count];
        _to = new Vec2[Count];
        _radius = new float[Count];
        for (var i = 0; i < Count; i++)
        {
            _from[i] = cover[i].From;
            _to[i] = cover[i].To;
            _radius[i] = cover[i].Radius;
        }

        // At least one column and one row even for a zero or tiny size. A width of 600 gives
        // ceil(2.34) = 3 columns.
        _columns = Math.Max(1, (int)MathF.Ceiling(arena.Size.X / CellSize));
        _rows = Math.Max(1, (int)MathF.Ceiling(arena.Size.Y / CellSize));

        // Two-pass counting sort: how many blocks overlap each cell, then where each cell's run
        // starts, then the blocks themselves. One block may land in several cells.
        _cellStart = new int[(_columns * _rows) + 1];
        for (var i = 0; i < Count; i++)
        {
            Bounds(i, out var minColumn, out var minRow, out var maxColumn, out var maxRow);
            for (var row = minRow; row <= maxRow; row++)
            {
                for (var column = minColumn; column <= maxColumn; column++)
                {
                    // Counts go in slot cell + 1, so after the prefix sum below slot cell holds
                    // where that cell's run starts. For example, counts of 2, 0, 3 in cells 0 to 2
                    // become starts of 0, 2, 2 with a final total of 5.
                    _cellStart[(row * _columns) + column + 1]++;
                }
            }
        }

        for (var i = 1; i < _cellStart.Length; i++)
        {
            _cellStart[i] += _cellStart[i - 1];
        }

        var cursor = new int[_columns * _rows];
        Array.Copy(_cellStart, cursor, cursor.Length);
        // A block listed in several cells appears once per cell, so this length can exceed Count.
        _items = new int[_cellStart[^1]];
        for (var i = 0; i < Count; i++)
        {
            Bounds(i, out var minColumn, out var minRow, out var maxColumn, out var maxRow);
            for (var row = minRow; row <= maxRow; row++)
            {
                for (var column = minColumn; column <= maxColumn; column++)
                {
                    // Blocks are walked in index order, so each cell's run lists its blocks in
                    // ascending index order.
                    _items[cursor[(row * _columns) + column]++] = i;
                }
            }
        }
    }

    public int Count { get; }

    public ReadOnlySpan<Vec2> From => _from;

    public ReadOnlySpan<Vec2> To => _to;

    public ReadOnlySpan<float> Radius => _radius;

    /// <summary>
    /// The first block this shot's segment touches, with the contact point - or <c>-1</c> with
    /// <paramref name="contact"/> left at <paramref name="to"/>.
    /// </summary>
    [HotPath]
    public int Hit(Vec2 from, Vec2 to, float radius, out Vec2 contact)
    {
        contact = to;
        if (Count == 0)
        {
            return -1;
        }

        // The query box is fattened by the shot's radius so it reaches every block the thick
        // segment could touch.
        var low = new Vec2(MathF.Min(from.X, to.X) - radius, MathF.Min(from.Y, to.Y) - radius);
        var high = new Vec2(MathF.Max(from.X, to.X) + radius, MathF.Max(from.Y, to.Y) + radius);
        CellsOf(low, high, out var minColumn, out var minRow, out var maxColumn, out var maxRow);

        // Every candidate is measured, since row-major cell order is not the shot's order when it
        // travels left or up. Ties keep the first in cell and list order, so the answer depends on
        // nothing but the layout of the data, not on how the runs were built.
        var nearest = -1;
        var nearestSquared = float.MaxValue;
        for (var row = minRow; row <= maxRow; row++)
        {
            var rowIndex = row * _columns;
            for (var column = minColumn; column <= maxColumn; column++)
            {
                var cell = rowIndex + column;
                // A block spanning several cells is measured once per cell. The strict comparison
                // below means a repeat never replaces an earlier equal hit.
                for (var i = _cellStart[cell]; i < _cellStart[cell + 1]; i++)
                {
                    var block = _items[i];
                    var reach = _radius[block] + radius;
                    if (Geometry.DistanceSquaredBetweenSegments(
                        from, to, _from[block], _to[block], out var point) > reach * reach)
                    {
                        continue;
                    }

                    // Squared distances compare in the same order as real ones, so no square root
                    // is needed.
                    var along = from.DistanceSquaredTo(point);
                    if (along < nearestSquared)
                    {
                        nearestSquared = along;
                        contact = point;
                        nearest = block;
                    }
                }
            }
        }

        return nearest;
    }

    /// <summary>Is <paramref name="point"/> inside any block, fattened by <paramref name="radius"/>?</summary>
    [HotPath]
    public bool Covers(Vec2 point, float radius)
        => Hit(point, point, radius, out _) >= 0;

    /// <summary>
    /// Shoves <paramref name="position"/> out of every block it currently overlaps. Zero-length
    /// segments are exactly a point-in-thick-segment test, so <see cref="Hit"/> answers it.
    /// </summary>
    /// <param name="fallback">Where to push when exactly on a block's axis, where the direction is undefined.</param>
    /// <returns>Whether anything moved.</returns>
    [HotPath]
    public bool PushOut(ref Vec2 position, float radius, Vec2 fallback)
    {
        var moved = false;

        // Two passes: two touching blocks deflect it into each other on the first one.
        for (var pass = 0; pass < 2; pass++)
        {
            // Each pass resolves only the first block found. A position still overlapping after
            // the second pass is returned as it is, with moved set to true.
            var block = Hit(position, position, radius, out _);
            if (block < 0)
            {
                break;
            }

            moved = true;
            var reach = _radius[block] + radius;
            var nearest = Nearest(block, position);
            var away = position - nearest;
            // Puts the position exactly reach from the block's axis, on the fattened surface.
            // Below the threshold, away has no usable direction.
            position = away.LengthSquared > 1e-6f
                ? nearest + (away.Normalized(fallback) * reach)
                : nearest + (fallback.Normalized(Vec2.Right) * reach);
        }

        return moved;
    }

    /// <summary>
    /// The direction to slide along the block <paramref name="position"/> is pressed against -
    /// square to the way out of it, on whichever side <paramref name="towards"/> lies - or
    /// <see cref="Vec2.Zero"/> when not in cover.
    /// </summary>
    [HotPath]
    public Vec2 Around(Vec2 position, float radius, Vec2 towards)
    {
        // One extra unit finds the block when the position merely touches it, not only when it
        // overlaps.
        var block = Hit(position, position, radius + 1f, out _);
        if (block < 0)
        {
            return Vec2.Zero;
        }

        var away = position - Nearest(block, position);
        var outward = away.Normalized(towards);
        // Rotated a quarter turn from outward, so the result runs along the block's surface.
        var side = new Vec2(-outward.Y, outward.X);
        // When towards is square to both sides, the dot product is zero and this side is kept.
        return side.Dot(towards) >= 0f ? side : -side;
    }

    /// <summary>A block's middle.</summary>
    public Vec2 CentreOf(int block) => (_from[block] + _to[block]) * 0.5f;

    /// <summary>The point of a block's (fattened-by-nothing) segment closest to <paramref name="position"/>.</summary>
    private Vec2 Nearest(int block, Vec2 position)
    {
        var along = _to[block] - _from[block];
        var lengthSquared = along.LengthSquared;
        // A disc's ends meet, so its only axis point is From.
        if (lengthSquared <= 1e-8f)
        {
            return _from[block];
        }

        // The projection is clamped onto the segment. For a segment from (0,0) to (10,0) and a
        // position of (15,3), t is 1.5, clamped to 1, giving (10,0).
        var t = Math.Clamp((position - _from[block]).Dot(along) / lengthSquared, 0f, 1f);
        return _from[block] + (along * t);
    }

    private void Bounds(int block, out int minColumn, out int minRow, out int maxColumn, out int maxRow)
    {
        // Fattened by the block's own radius, so the rounded caps at each end are indexed too -
        // without it a shot grazing the end of a block finds nothing.
        var reach = _radius[block];
        CellsOf(
            new Vec2(MathF.Min(_from[block].X, _to[block].X) - reach, MathF.Min(_from[block].Y, _to[block].Y) - reach),
            new Vec2(MathF.Max(_from[block].X, _to[block].X) + reach, MathF.Max(_from[block].Y, _to[block].Y) + reach),
            out minColumn,
            out minRow,
            out maxColumn,
            out maxRow);
    }

    private void CellsOf(Vec2 low, Vec2 high, out int minColumn, out int minRow, out int maxColumn, out int maxRow)
    {
        // Clamping maps coordinates outside the arena onto the edge cells, so blocks and shots
        // beyond the bounds still meet there.
        minColumn = Math.Clamp((int)MathF.Floor(low.X / CellSize), 0, _columns - 1);
        maxColumn = Math.Clamp((int)MathF.Floor(high.X / CellSize), 0, _columns - 1);
        minRow = Math.Clamp((int)MathF.Floor(low.Y / CellSize), 0, _rows - 1);
        maxRow = Math.Clamp((int)MathF.Floor(high.Y / CellSize), 0, _rows - 1);
    }
}
