using DeadGround.Content;
using DeadGround.Run;

namespace DeadGround.Recording;

/// <summary>Where a playback first disagreed with a recording, which is what a regression test wants to know.</summary>
public readonly record struct Divergence(int Tick, ulong Expected, ulong Actual)
{
    /// <summary>
    /// Verify only ever reports a tick of 1 or more, since the simulation's tick reaches 1 on the
    /// first step; -1 means none.
    /// </summary>
    public bool Found => Tick >= 0;
    public override string ToString() => Found ? $"tick {Tick}: expected {Expected:x16}, got {Actual:x16}" : "no divergence";

    public static readonly Divergence None = new(-1, 0, 0);
}

/// <summary>
/// Plays a recording back through a fresh simulation and reports where, if anywhere, it drifted.
///
/// This is the replay codec's whole value: decode it and run it back. Within one build the replay is
/// exact, because nothing the simulation does depends on frame rate; across a change
/// to the rules it should stop being exact, and the tick it stops at is the regression.
/// </summary>
public static class ReplayPlayer
{
    /// <summary>
    /// Runs a recording and compares its checkpoints against the simulation as it goes.
    ///
    /// The content must be the one the run was recorded against: every spawn, drop and level-up reads
    /// it, so feeding it different content proves nothing, and is checked rather than assumed.
    /// </summary>
    public static Divergence Verify(Replay replay, ContentPack content)
    {
        // Checked before any tick runs, so mismatched content throws rather than returning a
        // divergence.
        if (content.Hash != replay.ContentHash)
            throw new ContentException(
                $"This replay was recorded against content {replay.ContentHash:x16}, not {content.Hash:x16}.");

        // The weapon and the arena chosen before the run are run setup, not input, so they must be put back
        // before the first tick or the two never run the same game.
        var sim = new Sim(replay.Seed, content, replay.Weapon, replay.Arena);
        // Checkpoints must be in ascending tick order. The simulation's tick only grows, so one
        // whose tick has already passed blocks every later one from being checked.
        var checkpoint = 0;
        // Choices are spent in recorded order. One choice can leave enough experience for another
        // level, which is why this is a loop.
        var choice = 0;

        foreach (var run in replay.Inputs)
        {
            for (var i = 0; i < run.Ticks; i++)
            {
                sim.Step(run.Frame);

                // A level-up pauses the run. Answer it the way the recorder did, or every tick after it
                // is wrong and the divergence is reported at the wrong place.
                while (sim.AwaitingChoice && choice < replay.Choices.Count)
                    sim.ChooseUpgrade(replay.Choices[choice++]);

                // State can change without a tick passing – a level-up hands out stats and pauses the run
                // – so a checkpoint is judged at the tick it says, after any choice it triggered.
                while (checkpoint < replay.Checkpoints.Count && replay.Checkpoints[checkpoint].Tick == sim.Tick)
                {
                    var hash = sim.StateHash();
                    // The first mismatch ends playback; later checkpoints are not compared.
                    if (hash != replay.Checkpoints[checkpoint].Hash)
                        return new Divergence(sim.Tick, replay.Checkpoints[checkpoint].Hash, hash);
                    checkpoint++;
                }
            }
        }

        return Divergence.None;
    }
}
