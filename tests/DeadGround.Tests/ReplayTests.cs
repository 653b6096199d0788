/*
 * Records a two-minute run of the kiting player with a recorder fed alongside the sim, then checks
 * verification from three sides: a run survives an encode and decode round trip with no
 * divergence, a checkpoint with one bit flipped is reported at its own tick, and a different
 * content pack or arbitrary bytes raise ContentException.
 */
using DeadGround.Content;
using DeadGround.Recording;
using DeadGround.Run;
using Xunit;

namespace DeadGround.Tests;

public class ReplayTests
{
    // Two minutes of the kiting player on the shipped content, taking the first card each time.
    private static Replay Record()
    {
        var sim = new Sim(11, Shipped.Pack, weapon: 2, arena: 1);
        // Seed, weapon and arena match the sim's, and the pack hash is stored, so playback can
        // rebuild the same run.
        var recorder = new ReplayRecorder(11, Shipped.Pack.Hash, checkpointEvery: 300, weapon: 2, arena: 1);
        for (var t = 0; t < 60 * 120 && sim.Status != SimStatus.PlayerDead; t++)
        {
            if (sim.AwaitingChoice)
            {
                // The choice is recorded before ChooseUpgrade, and each input before Step, with
                // Observe after, keeping the replay in the order the sim consumed them.
                recorder.RecordChoice(0);
                sim.ChooseUpgrade(0);
            }

            var input = Play.AtNearest(sim);
            recorder.Record(input);
            sim.Step(input);
            recorder.Observe(sim);
        }

        Assert.NotEmpty(sim.UpgradesTaken);
        return recorder.Build(sim);
    }

    [Fact]
    public void ARecordedRunPlaysBackWithNoDivergence()
    {
        var replay = ReplayCodec.Decode(ReplayCodec.Encode(Record()));

        Assert.Equal(Divergence.None, ReplayPlayer.Verify(replay, Shipped.Pack));
    }

    [Fact]
    public void AChangedCheckpointIsReportedAtItsTick()
    {
        var replay = Record();
        var checkpoints = replay.Checkpoints.ToArray();
        // XOR with 1 flips the low bit, so this hash can never match the one playback computes.
        checkpoints[3] = checkpoints[3] with { Hash = checkpoints[3].Hash ^ 1 };
        var changed = new Replay(replay.Seed, replay.ContentHash, replay.Inputs, replay.Choices, checkpoints,
            replay.Weapon, replay.Arena);

        var divergence = ReplayPlayer.Verify(changed, Shipped.Pack);

        Assert.Equal(checkpoints[3].Tick, divergence.Tick);
        // Expected is the stored, altered hash, not the one the sim produced.
        Assert.Equal(checkpoints[3].Hash, divergence.Expected);
    }

    [Fact]
    public void OtherContentAndFilesThatAreNotReplaysAreRefused()
    {
        var replay = Record();

        Assert.Throws<ContentException>(() => ReplayPlayer.Verify(replay, Shipped.ShortActs));
        Assert.Throws<ContentException>(() => ReplayCodec.Decode("not a replay at all"u8.ToArray()));
    }
}
