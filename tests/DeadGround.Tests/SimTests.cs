using DeadGround.Run;
using Xunit;
using Xunit.Abstractions;

namespace DeadGround.Tests;

public class SimTests(ITestOutputHelper output)
{
    [Theory]
    [InlineData(1UL)]
    [InlineData(2UL)]
    [InlineData(3UL)]
    public void ScratchBoss(ulong seed)
    {
        var sim = new Sim(seed);
        Play.Until(sim, s => s.Status == SimStatus.PlayerWon, 60 * 60 * 30);
        Assert.Fail($"status {sim.Status} tick {sim.Tick} level {sim.Level} kills {sim.Kills} bosses {sim.BossesKilled} act {sim.Act} hp {sim.PlayerHealth} boss {sim.BossIndex} phase {sim.WavePhase} death {sim.LastDamageType}");
    }
}
