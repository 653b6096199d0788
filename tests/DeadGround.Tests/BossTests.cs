using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Director;
using DeadGround.Run;
using DeadGround.Upgrades;
using Xunit;

namespace DeadGround.Tests;

public class BossTests
{
    // A player who fights the boss at close and at long range in turn, and stands still in every
    // telegraph, and on every pod, rather than dodging it.
    private static InputFrame StandInIt(Sim sim)
    {
        var input = Play.AtNearest(sim, kite: false);
        var snapshot = sim.Snapshot();
        if (!sim.BossAlive || snapshot.Telegraph != BossTelegraph.None || snapshot.Cracks.Length > 0) return input;
        if (snapshot.PodPositions.Length > 0)
            return input with { Move = ((snapshot.PodPositions[0] - snapshot.PlayerPosition) / 20f).LimitLength(1f) };

        var offset = snapshot.PlayerPosition - snapshot.EnemyPositions[sim.BossIndex];
        var wanted = sim.Tick / 360 % 2 == 0 ? 145f : 330f;
        return input with { Move = offset.Normalized(Vec2.Right) * Math.Clamp((wanted - offset.Length) / 30f, -1f, 1f) };
    }

    // Every attack's damage, phase one and phase two, as bosses.json gives it; the hazard's is per beat.
    [Theory]
    [InlineData(BossKind.Breaker, new[] { 18f, 24f, 14f, 19f, 15f, 12f })]
    [InlineData(BossKind.Harrier, new[] { 16f, 20f, 12f, 17f })]
    [InlineData(BossKind.Lancer, new[] { 22f, 28f, 8f, 10f })]
    [InlineData(BossKind.Seeder, new[] { 16f, 20f, 2f, 2.8f })]
    public void EachAttackHurtsAPlayerWhoStandsInIt(BossKind kind, float[] damages)
    {
        // One wave, the shipped boss health, and a player who can take the whole fight.
        var content = Shipped.Parse(new SimConfig { PlayerMaxHealth = 1e5f }, ("bosses", Shipped.Only("bosses", "kind", kind.ToString())),
            ("progression", """
                { "xpBase": 1e6, "xpExponent": 1, "cardsOffered": 3, "gemXpPerHealth": 0.5, "rarityWeights": [70, 25, 5, 0],
                  "acts": [ { "waves": 1, "bossHealth": 3000 } ] }
                """));
        var sim = new Sim(1, content);
        var hurt = new HashSet<float>();

        for (var t = 0; t < 60 * 60 * 3 && sim.Status == SimStatus.Running; t++)
        {
            sim.Step(StandInIt(sim));
            foreach (var e in sim.Drain())
            {
                if (e.Kind == SimEventKind.PlayerHurt && sim.BossAlive) hurt.Add(MathF.Round(e.Value, 2));
            }
        }

        Assert.Equal(SimStatus.PlayerWon, sim.Status);
        Assert.All(damages, damage => Assert.Contains(damage, hurt));
    }

    [Fact]
    public void ABossInEveryActAndEveryKindOverAFewSeeds()
    {
        var kinds = new HashSet<BossKind>();
        for (ulong seed = 1; seed <= 3; seed++)
        {
            var sim = new Sim(seed, Shipped.ShortActs);
            var met = 0;
            for (var t = 0; t < 60 * 60 * 5 && sim.Status is not (SimStatus.PlayerDead or SimStatus.PlayerWon); t++)
            {
                if (sim.AwaitingChoice)
                {
                    sim.ChooseUpgrade(0);
                    continue;
                }

                sim.Step(Play.AtNearest(sim));
                foreach (var e in sim.Drain())
                {
                    if (e.Kind != SimEventKind.BossArrived) continue;
                    met++;
                    kinds.Add(Shipped.ShortActs.Bosses[sim.Bosses[sim.Act - 1]].Kind);
                }
            }

            Assert.Equal(3, met);
        }

        Assert.Equal(Enum.GetValues<BossKind>(), kinds.Order());
    }

    [Fact]
    public void AKilledBossRewardsACardAndTheNextActIsOnItsOwnArena()
    {
        var sim = new Sim(3, Shipped.ShortActs);
        Play.Until(sim, s => s.Status == SimStatus.AwaitingBossReward, 60 * 60 * 5);

        Assert.Equal(SimStatus.AwaitingBossReward, sim.Status);
        Assert.All(sim.OfferedCards.ToArray(), card => Assert.True(card.Rarity >= Rarity.Epic));

        sim.ChooseUpgrade(0);
        Assert.Equal(2, sim.Act);
        Assert.Equal(sim.Arenas[1], sim.ArenaIndex);
        Assert.Equal(Shipped.ShortActs.Arenas[sim.Arenas[1]], sim.Arena);
        Assert.Equal(sim.Arena.Centre, sim.PlayerPosition);
        Assert.Equal(WavePhase.Lull, sim.WavePhase);
    }

    [Fact]
    public void TheLastBossWinsTheRun()
    {
        var sim = new Sim(1, Shipped.ShortActs);
        Play.Until(sim, _ => false, 60 * 60 * 5);

        var result = sim.Result();
        Assert.True(result.Won);
        Assert.Equal(3, result.ActsCleared);
        Assert.Equal(3, sim.BossesKilled);
        Assert.Equal(-1, result.DeathSource);
    }
}
