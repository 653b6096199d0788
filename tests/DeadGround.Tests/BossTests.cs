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
        // Telegraphs, cracks and a dead boss all keep the plain input, so the player never walks
        // out of the attack being measured.
        if (!sim.BossAlive || snapshot.Telegraph != BossTelegraph.None || snapshot.Cracks.Length > 0) return input;
        if (snapshot.PodPositions.Length > 0)
            return input with { Move = ((snapshot.PodPositions[0] - snapshot.PlayerPosition) / 20f).LimitLength(1f) };

        var offset = snapshot.PlayerPosition - snapshot.EnemyPositions[sim.BossIndex];
        // Switches between close and long range every 360 ticks, so the boss uses its attacks for
        // both ranges.
        var wanted = sim.Tick / 360 % 2 == 0 ? 145f : 330f;
        // Speed follows the gap to the wanted range, clamped to ±1. At 100 from the boss wanting
        // 145, (145 - 100) / 30 = 1.5 → 1, away from it. At 340 wanting 330 it is -0.33, towards
        // it.
        return input with { Move = offset.Normalized(Vec2.Right) * Math.Clamp((wanted - offset.Length) / 30f, -1f, 1f) };
    }

    // One act of one wave, then the one boss of the kind, and no level-ups.
    private static ContentPack OneBoss(BossKind kind, float playerHealth, int bossHealth) =>
        Shipped.Parse(new SimConfig { PlayerMaxHealth = playerHealth }, ("bosses", Shipped.Only("bosses", "kind", kind.ToString())),
            ("progression", $$"""
                { "xpBase": 1e6, "xpExponent": 1, "cardsOffered": 3, "gemXpPerHealth": 0.5, "rarityWeights": [70, 25, 5, 0],
                  "acts": [ { "waves": 1, "bossHealth": {{bossHealth}} } ] }
                """));

    // Every attack's damage, phase one and phase two, as bosses.json gives it; the hazard's is per beat.
    [Theory]
    [InlineData(BossKind.Breaker, new[] { 18f, 24f, 14f, 19f, 15f, 12f })]
    [InlineData(BossKind.Harrier, new[] { 16f, 20f, 12f, 17f })]
    [InlineData(BossKind.Lancer, new[] { 22f, 28f, 8f, 10f })]
    [InlineData(BossKind.Seeder, new[] { 16f, 20f, 2f, 2.8f })]
    public void EachAttackHurtsAPlayerWhoStandsInIt(BossKind kind, float[] damages)
    {
        // The shipped boss health, and a player who can take the whole fight.
        var sim = new Sim(1, OneBoss(kind, 1e5f, 3000));
        // Rounded to hundredths so float noise cannot hide a value like 2.8.
        var hurt = new HashSet<float>();

        for (var t = 0; t < 60 * 60 * 3 && sim.Status == SimStatus.Running; t++)
        {
            sim.Step(StandInIt(sim));
            foreach (var e in sim.Drain())
            {
                // Hits before the boss is in, or after it falls, are left out; those come from the
                // wave.
                if (e.Kind == SimEventKind.PlayerHurt && sim.BossAlive) hurt.Add(MathF.Round(e.Value, 2));
            }
        }

        Assert.Equal(SimStatus.PlayerWon, sim.Status);
        // Only presence is checked; other damage values may also show up.
        Assert.All(damages, damage => Assert.Contains(damage, hurt));
    }

    // Shot down to phase two and then only run from, the Breaker moves by nothing but its lunges,
    // each its tuned distance from the tick it starts on to the tick it ends on.
    [Fact]
    public void ABreakersLungeCoversItsDistanceAndNoMore()
    {
        var content = OneBoss(BossKind.Breaker, 1e5f, 3000);
        var sim = new Sim(1, content, 0, 0);
        var lunges = new List<float>();
        var from = Vec2.Zero;
        var start = Vec2.Zero;
        var lunging = false;

        while (lunges.Count < 3 && sim.Status == SimStatus.Running && sim.Tick < 60 * 60 * 3)
        {
            // Taken before the step, so a lunge is measured from the tick it starts on.
            if (sim.BossAlive) from = sim.Snapshot().EnemyPositions[sim.BossIndex];
            // Stops firing in phase two so knockback adds nothing to the boss's movement.
            sim.Step(Play.AtNearest(sim) with { Fire = !sim.BossAlive || sim.Snapshot().BossPhase < 2 });
            if (!sim.BossAlive) continue;

            var snapshot = sim.Snapshot();
            var now = snapshot.Telegraph == BossTelegraph.Lunge;
            if (now && !lunging) start = from;
            if (lunging && !now) lunges.Add((snapshot.EnemyPositions[sim.BossIndex] - start).Length);
            lunging = now;
        }

        Assert.Equal(3, lunges.Count);
        // Ties the 300 checked below to the tuning, so a retune fails here and not as a puzzling
        // distance.
        Assert.Equal(300f, content.Bosses[0].Tuning.LungeDistance);

        // The first lunge may still carry the knockback of the last shots.
        Assert.All(lunges.Skip(1), moved => Assert.InRange(moved, 299.5f, 300.5f));
    }

    // A pin lands the killing blow in the tick the player's last shot brings the Lancer down: the
    // act does not end, and its floor is not swept.
    [Fact]
    public void APlayerKilledInTheTickTheBossFallsLosesTheRun()
    {
        // The seed, the player's 333 health, the boss's 300 and the last two arguments together
        // put the pin and the kill in one tick; changing any can pull them apart.
        var sim = new Sim(7, OneBoss(BossKind.Lancer, 333f, 300), 1, 0);
        Play.Until(sim, s => s.BossesKilled > 0, 60 * 60 * 2, kite: false);

        Assert.Equal(1, sim.BossesKilled);
        Assert.Equal(SimStatus.PlayerDead, sim.Status);
        Assert.Equal(0, sim.Result().ActsCleared);
        // Gems are still on the floor, because the floor was not swept.
        Assert.True(sim.GemCount > 0);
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
                // A pending choice takes the first card, and no step is made that tick.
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
                    // Act counts from one, and Bosses maps each act to an entry of the pack's
                    // bosses.
                    kinds.Add(Shipped.ShortActs.Bosses[sim.Bosses[sim.Act - 1]].Kind);
                }
            }

            Assert.Equal(3, met);
        }

        // Sorted and compared with the whole enum: the three seeds together must meet every kind.
        Assert.Equal(Enum.GetValues<BossKind>(), kinds.Order());
    }

    [Fact]
    public void AKilledBossRewardsACardAndTheNextActIsOnItsOwnArena()
    {
        var sim = new Sim(3, Shipped.ShortActs);
        Play.Until(sim, s => s.Status == SimStatus.AwaitingBossReward, 60 * 60 * 5);

        Assert.Equal(SimStatus.AwaitingBossReward, sim.Status);
        // The boss reward holds only epic or better cards.
        Assert.All(sim.OfferedCards.ToArray(), card => Assert.True(card.Rarity >= Rarity.Epic));

        // Every level has dealt its cards, the one the boss's gems bring included.
        Assert.Equal(sim.Level - 1, sim.Result().Upgrades.Count);

        sim.ChooseUpgrade(0);
        Assert.Equal(2, sim.Act);
        // The new act's arena comes from the run's own Arenas order. The player starts at its
        // centre, in a lull.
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
        // A won run has no death source, given as -1.
        Assert.Equal(-1, result.DeathSource);
    }
}
