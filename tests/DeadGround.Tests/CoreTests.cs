/*
 * Unit tests for the pieces the simulation rests on: spatial hash queries, deterministic vector
 * rotation, stat stacking and the wave director's phase cycle. Each test builds its object
 * directly with fixed inputs, so every expected value can be traced by hand.
 */
using DeadGround.Core;
using DeadGround.Director;
using DeadGround.Content;
using DeadGround.Stats;
using Xunit;

namespace DeadGround.Tests;

public class CoreTests
{
    [Fact]
    public void SpatialHashQueryWalksCellsInRowMajorOrderAndStopsWhenFull()
    {
        var hash = new SpatialHash(new Vec2(256, 256), 64f, 16);
        Vec2[] positions =
        [
            new(100, 100), // cell (1, 1)
            new(20, 110),  // cell (0, 1)
            new(110, 20),  // cell (1, 0)
            new(90, 80),   // cell (1, 1)
            new(250, 250), // outside the circle
        ];
        hash.Rebuild(positions, positions.Length);

        Span<int> into = stackalloc int[8];
        // The circle at (80, 80) with radius 90 spans cells 0 to 2 on each axis; walking row 0 and
        // then row 1 gives index 2 in cell (1, 0), index 1 in cell (0, 1), then 0 and 3 in cell
        // (1, 1) in the order they were added. The last point is about 240 away, outside the
        // circle.
        var found = hash.Query(positions, new Vec2(80, 80), 90f, into);
        Assert.Equal([2, 1, 0, 3], into[..found].ToArray());

        Span<int> small = stackalloc int[2];
        // A two-slot buffer takes the first two hits of the same walk, and the returned count is
        // the number written.
        Assert.Equal(2, hash.Query(positions, new Vec2(80, 80), 90f, small));
        Assert.Equal([2, 1], small.ToArray());
    }

    [Fact]
    public void Vec2TurnsThroughDeterministicMath()
    {
        const float angle = 0.7f;
        DeterministicMath.SinCos(angle, out var sin, out var cos);

        // Both sides use the same SinCos, so exact float equality holds; Rotated applies the usual
        // rotation, x cos − y sin and x sin + y cos.
        Assert.Equal(new Vec2(cos, sin), Vec2.FromAngle(angle));
        Assert.Equal(new Vec2(3f * cos - 2f * sin, 3f * sin + 2f * cos), new Vec2(3f, 2f).Rotated(angle));
    }

    [Fact]
    public void StatBlockAddsFlatThenSumsPercentsThenMultiplies()
    {
        var stats = new StatBlock();
        stats.SetBase(Stat.Damage, 10f);
        stats.Recompute(
        [
            new Modifier(Stat.Damage, ModifierOp.Flat, 2f, 0),
            new Modifier(Stat.Damage, ModifierOp.AdditivePercent, 0.25f, 1),
            new Modifier(Stat.Damage, ModifierOp.AdditivePercent, 0.25f, 2),
            new Modifier(Stat.Damage, ModifierOp.Multiplicative, 2f, 3),
            new Modifier(Stat.Damage, ModifierOp.Multiplicative, 0.5f, 4),
        ]);

        // Worked: 10 + 2 = 12, the percents sum to 1 + 0.25 + 0.25 = 1.5, and the multipliers give
        // 2 × 0.5 = 1, so the result is 18 while the base stays at 10.
        Assert.Equal((10f + 2f) * 1.5f * 1f, stats[Stat.Damage]);
        Assert.Equal(10f, stats.BaseOf(Stat.Damage));
    }

    [Fact]
    public void TheDirectorGoesFromLullToReleaseToPressureAndThenToTheBoss()
    {
        var director = new WaveDirector(DirectorDef.Default, EnemyCatalogue.Default, actWaves: 1);
        var seen = new List<WavePhase> { director.Phase };
        var rng = new Pcg32(1);
        var alive = 0;

        // Each tick advances the director, then spawns up to WaveSize enemies while it still
        // reports room; the loop ends at the boss or at the tick cap.
        for (var t = 0; t < 60 * 60 && director.Phase != WavePhase.Boss; t++)
        {
            director.Advance();
            var batch = director.WaveSize(alive);
            for (var i = 0; i < batch && director.HasRoom(alive); i++)
            {
                director.NoteSpawned(director.PickArchetype(ref rng));
                alive++;
            }

            // The whole wave is killed as soon as the pressure is on.
            if (director.Phase == WavePhase.Pressure)
            {
                // Clearing the whole wave while under pressure lets it count as cleared, which
                // leads back to a lull and, with one wave per act, on to the boss.
                for (; alive > 0; alive--) director.NoteRemoved(0);
            }

            // Only phase changes are recorded, so seen holds the sequence of phases entered.
            if (seen[^1] != director.Phase) seen.Add(director.Phase);
        }

        Assert.Equal([WavePhase.Lull, WavePhase.Release, WavePhase.Pressure, WavePhase.Lull, WavePhase.Boss], seen);
        Assert.Equal(1, director.WavesCleared);
    }
}
