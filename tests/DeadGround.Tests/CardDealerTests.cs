/*
 * Checks which upgrade cards a CardDealer offers, using a fixed seven-card registry in which each
 * card tests one rule: a stack cap, a level gate, a weapon lock or a rarity. Deal builds a dealer
 * for one weapon, seeds the generator with a fixed value, and turns the offered indices back into
 * card ids for comparison.
 */
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Stats;
using DeadGround.Upgrades;
using Xunit;
using static DeadGround.Tests.SimTests;

namespace DeadGround.Tests;

public class CardDealerTests
{
    private static readonly UpgradeRegistry Cards = new(
    [
        Card("maxed", Stat.Damage, maxStacks: 1),
        Card("late", Stat.Damage, minLevel: 5),
        Card("rail_only", Stat.Pierce, weapons: ["rail"]),
        Card("plain", Stat.FireRate),
        Card("rare", Stat.MoveSpeed, Rarity.Rare),
        Card("epic", Stat.Armour, Rarity.Epic),
        Card("legend", Stat.MaxHealth, Rarity.Legendary),
    ]);

    private static string[] Deal(string weapon, int level, bool legendary = false)
    {
        var dealer = new CardDealer(Cards, ProgressionDef.Default, weapon);
        var rng = new Pcg32(5);
        // One entry per registry card, in registry order; the 1 puts "maxed" at its maxStacks of
        // 1, so that card must not be dealt.
        int[] stacks = [1, 0, 0, 0, 0, 0, 0];
        Span<int> offered = stackalloc int[8];
        var found = legendary
            ? dealer.DealLegendary(ref rng, level, stacks, offered)
            : dealer.Deal(ref rng, level, stacks, offered);
        // found is how many slots of offered were filled, and each slot holds an index into Cards.
        var ids = new string[found];
        for (var i = 0; i < found; i++) ids[i] = Cards[offered[i]].Id;
        return ids;
    }

    [Fact]
    public void DealsOnlyEligibleCardsOnceEach()
    {
        // Maxed stacks, a level gate, another gun's card and the legendary are never dealt.
        var early = Deal("pistol", 1);
        // Sorted because the order of a normal deal follows the generator; only the set of cards
        // is checked here.
        Assert.Equal(["epic", "plain", "rare"], early.Order());

        var later = Deal("rail", 5);
        Assert.Equal(["epic", "late", "plain", "rail_only", "rare"], later.Order());
    }

    [Fact]
    public void TheBossDealOffersLegendariesThenEpics()
    {
        // Not sorted: here the order is part of the rule, so legendaries come first and epics fill
        // the rest.
        Assert.Equal(["legend", "epic"], Deal("pistol", 1, legendary: true));
    }
}
