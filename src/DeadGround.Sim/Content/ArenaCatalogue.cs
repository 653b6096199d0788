using System;
using System.Collections.Generic;
using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>
/// The playfields a run is played on.
/// </summary>
public sealed class ArenaCatalogue
{
    /// <summary>
    /// Copied out of the given list at construction, so later changes to the caller's list never
    /// reach the catalogue.
    /// </summary>
    private readonly ArenaDef[] _defs;
    private readonly CoverField[] _cover;

    public ArenaCatalogue(IReadOnlyList<ArenaDef> defs)
    {
        _defs = new ArenaDef[defs.Count];
        _cover = new CoverField[defs.Count];
        for (int i = 0; i < defs.Count; i++)
        {
            _defs[i] = defs[i];
            // Each arena's cover is built here once, so CoverFor hands back the same instance
            // every time rather than rebuilding it per run.
            _cover[i] = new CoverField(defs[i]);
        }
    }

    public int Count => _defs.Length;

    public ArenaDef this[int index] => _defs[index];

    /// <summary>The cover built from an arena, once.</summary>
    public CoverField CoverFor(int index) => _cover[index];

    /// <summary>
    /// Which arenas this run plays, in order: a shuffled deck rather than a draw with
    /// replacement, so every arena is played once before any arena is played twice.
    /// Driven by the given generator, so the same seed replays the same sequence.
    /// </summary>
    public void DrawSequence(ref Pcg32 rng, Span<int> into)
    {
        rng.Deal(_defs.Length, into);
        // The sort runs after the deal, so the deal sets the order only among arenas of equal
        // enclosure.
        Order(into);
    }

    /// <summary>
    /// The run order: lowest enclosure first, so the open playfields come early. The sort
    /// is stable, which keeps the deal's own shuffle inside each tier.
    /// </summary>
    private void Order(Span<int> sequence)
    {
        for (int i = 1; i < sequence.Length; i++)
        {
            int held = sequence[i];
            int j = i - 1;
            // Strictly greater, never greater-or-equal: equal enclosures are not swapped, and that
            // is what keeps the sort stable.
            while (j >= 0 && _defs[sequence[j]].Enclosure > _defs[held].Enclosure)
            {
                sequence[j + 1] = sequence[j];
                j--;
            }
            sequence[j + 1] = held;
        }
    }

    public int IndexOf(string id)
    {
        for (int i = 0; i < _defs.Length; i++)
        {
            if (string.Equals(_defs[i].Id, id, StringComparison.Ordinal))
            {
                return i;
            }
        }
        // -1 when no arena carries the id; the match is ordinal, so case counts.
        return -1;
    }

    // The fallback: a single open arena without cover.
    public static ArenaCatalogue Default { get; } = new(
    [
        new ArenaDef("open", "Open",
            new Vec2(3400, 1920),
            Array.Empty<CoverDef>()),
    ]);
}
