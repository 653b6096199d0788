/*
 * Drives Sim directly. The tests cover tick-by-tick hash determinism for a seed, death of an idle
 * player, progress past the first boss, refusal of bad upgrade choices, cover hits ordered by
 * direction of travel, and tick values that SimConfig derives from seconds. Card builds a minimal
 * upgrade with a single 10% additive-percent modifier for hand-made card pools.
 */
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Run;
using DeadGround.Stats;
using DeadGround.Upgrades;
using Xunit;

namespace DeadGround.Tests;

public class SimTests
{
    [Fact]
    public void SameSeedAndInputsGiveTheSameHashEveryTick()
    {
        var a = new Sim(7);
        var b = new Sim(7);
        var other = new Sim(8);
        var differed = false;

        for (var t = 0; t < 900; t++)
        {
            var input = Play.AtNearest(a);
            a.Step(input);
            b.Step(input);
            other.Step(input);
            Assert.Equal(a.StateHash(), b.StateHash());
            // Seed 8 only has to differ at some tick, not every tick, so the flag accumulates.
            differed |= a.StateHash() != other.StateHash();
        }

        Assert.True(differed);
    }

    [Fact]
    public void AnIdlePlayerIsKilledByTheCrowd()
    {
        var sim = new Sim(3);
        // The condition never holds, so this runs the full 18,000 ticks (five minutes at 60 a
        // second) unless the player dies first; fire: false keeps the player from shooting.
        Play.Until(sim, _ => false, 60 * 60 * 5, fire: false);

        var result = sim.Result();
        Assert.Equal(SimStatus.PlayerDead, sim.Status);
        Assert.Equal(SimStatus.PlayerDead, result.Outcome);
        Assert.Equal(sim.LastDamageType, result.DeathSource);
        // DeathSource indexes the enemy catalogue, so the crowd's killer resolves to the drifter
        // entry.
        Assert.Equal("drifter", ContentPack.Default.Enemies[result.DeathSource].Id);
    }

    [Fact]
    public void AShootingPlayerLevelsUpAndGetsThroughABoss()
    {
        var sim = new Sim(2);
        // The budget is 72,000 ticks, twenty minutes at 60 a second; clearing a boss should leave
        // the sim in act 2.
        Play.Until(sim, s => s.BossesKilled >= 1, 60 * 60 * 20);

        Assert.True(sim.BossesKilled == 1, $"{sim.Status} {sim.Tick} {sim.Act} {sim.BossIndex}");
        Assert.Equal(2, sim.Act);
        Assert.True(sim.Level > 5);
    }

    [Fact]
    public void ChoosingACardThatIsNotOfferedIsRefused()
    {
        var cards = new UpgradeRegistry(
        [
            Card("damage", Stat.Damage), Card("rate", Stat.FireRate), Card("speed", Stat.MoveSpeed),
        ]);
        // A three-card pool with default progression and enemies keeps the offer predictable.
        var content = new ContentPack(SimConfig.Default, cards, ProgressionDef.Default, EnemyCatalogue.Default);
        var sim = new Sim(1, content);

        // No level-up has happened yet, so no choice is pending and any index is refused.
        Assert.Throws<InvalidOperationException>(() => sim.ChooseUpgrade(0));

        Play.Until(sim, s => s.AwaitingChoice, 60 * 60 * 3);
        Assert.True(sim.AwaitingChoice);
        // Length is one past the last valid index, and -1 is below the first.
        Assert.Throws<ArgumentOutOfRangeException>(() => sim.ChooseUpgrade(sim.OfferedCards.Length));
        Assert.Throws<ArgumentOutOfRangeException>(() => sim.ChooseUpgrade(-1));
    }

    [Fact]
    public void AShotStopsAtTheNearestCoverWhicheverWayItTravels()
    {
        // Two discs in different grid cells, both on the shot's line.
        var cover = new CoverField(new ArenaDef("a", "a", new Vec2(1024f, 512f),
            [CoverDef.Disc(new Vec2(100f, 100f), 20f), CoverDef.Disc(new Vec2(600f, 100f), 20f)]));

        Assert.Equal(0, cover.Hit(new Vec2(0f, 100f), new Vec2(900f, 100f), 3f, out _));
        // Travelling from x 900, the disc at 600 is reached first, so index 1 wins and the contact
        // lies on its near side, beyond 500.
        Assert.Equal(1, cover.Hit(new Vec2(900f, 100f), new Vec2(0f, 100f), 3f, out var contact));
        Assert.True(contact.X > 500f);
    }

    [Fact]
    public void ConfigTimingsSetByInitializerReachTheirTicks()
    {
        var config = new SimConfig { DodgeDurationSeconds = 0.5f, KnockbackDecaySeconds = 0f };

        // 0.5 seconds at 60 ticks a second gives 30 ticks, which shows values set by initializer
        // feed the derived properties.
        Assert.Equal(30, config.DodgeDurationTicks);
        Assert.Equal(1f, config.KnockbackDecayFraction);
    }

    internal static UpgradeDef Card(string id, Stat stat, Rarity rarity = Rarity.Common, int minLevel = 1,
        int maxStacks = 5, string[]? weapons = null) =>
        new(id, id, "", rarity, UpgradeCategory.Offence, maxStacks, minLevel,
            [new Modifier(stat, ModifierOp.AdditivePercent, 0.1f, 0)], [], 1f, weapons);
}
