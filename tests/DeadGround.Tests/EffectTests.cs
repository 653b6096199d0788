using DeadGround.Core;
using DeadGround.Run;
using Xunit;

namespace DeadGround.Tests;

// Every upgrade effect, taken from the shipped cards in a run, doing what its name says.
public class EffectTests
{
    // One tick as seen from outside: the health before and after, the shots in flight before and
    // after, and what the tick announced.
    public readonly record struct Tick(Sim Sim, float HealthBefore, int ShotsBefore, SimEvent[] Events)
    {
        public bool Has(SimEventKind kind) => Events.Any(e => e.Kind == kind);
        public float[] Values(SimEventKind kind) => Events.Where(e => e.Kind == kind).Select(e => e.Value).ToArray();
        /// <summary>
        /// Negative when the tick cost health, as blood_price's -0.5 does.
        /// </summary>
        public float Healed => Sim.PlayerHealth - HealthBefore;
    }

    // Plays the shipped content with only this card in the pool until it is taken, then until the
    // effect shows, and says whether it did.
    private static bool Shows(string card, Func<Tick, bool> effect, Func<Sim, InputFrame>? player = null, int weapon = 0)
    {
        // Seed 4, with this card alone in the pool, so the first upgrade taken must be this card.
        var sim = new Sim(4, Shipped.OnlyCards(card), weapon);
        Play.Until(sim, s => s.UpgradesTaken.Count > 0, 60 * 60 * 3);
        Assert.Equal(card, Assert.Single(sim.UpgradesTaken).Id);

        // Gives up after 7200 ticks or when the run ends, and then answers false.
        for (var t = 0; t < 60 * 60 * 2 && sim.Status == SimStatus.Running; t++)
        {
            var before = (sim.PlayerHealth, sim.ProjectileCount);
            sim.Step((player ?? (s => Play.AtNearest(s)))(sim));
            // One Drain per tick, so the events are this tick's alone.
            if (effect(new Tick(sim, before.PlayerHealth, before.ProjectileCount, sim.Drain().ToArray()))) return true;
        }

        return false;
    }

    private static bool Near(float a, float b) => MathF.Abs(a - b) < 0.01f;

    // Stands still ten seconds in every twenty, so the crowd lands a hit or two.
    private static InputFrame GetsHit(Sim sim) => Play.AtNearest(sim, kite: sim.Tick % 1200 > 600);

    [Fact]
    public void ShotAndHitEffects()
    {
        // Every fourth volley goes out a second time at 60%.
        Assert.True(Shows("echo", t => t.Values(SimEventKind.ShotFired) is [var first, var echo] && Near(echo, first * 0.6f)));
        // A hit bursts at the size the card gives.
        Assert.True(Shows("volatile", t => t.Has(SimEventKind.ProjectileHit) && t.Values(SimEventKind.Explosion).Contains(50f)));
        // A hit jumps on to a neighbour.
        Assert.True(Shows("arc", t => t.Has(SimEventKind.Chained)));
        // A hit throws two shards: one shot gone, two more in flight.
        Assert.True(Shows("splinter", t => t.Has(SimEventKind.ProjectileHit) && !t.Has(SimEventKind.ShotFired)
            && t.Sim.ProjectileCount > t.ShotsBefore));
        // Every volley costs half a point of health.
        Assert.True(Shows("blood_price", t => t.Has(SimEventKind.ShotFired) && !t.Has(SimEventKind.PlayerHurt) && Near(t.Healed, -0.5f)));
    }

    [Fact]
    public void KillTickAndDodgeEffects()
    {
        // GetsHit leaves health to restore; a hurt in the same tick would hide the heal.
        Assert.True(Shows("leech", t => t.Has(SimEventKind.EnemyKilled) && !t.Has(SimEventKind.PlayerHurt) && t.Healed > 0f, GetsHit));
        // The pulse is centred on the player, at the card's 90 radius.
        Assert.True(Shows("aura", t => t.Events.Any(e => e.Kind == SimEventKind.Explosion && e.Value == 90f
            && e.Position == t.Sim.PlayerPosition)));
        Assert.True(Shows("shockwave", t => t.Events.Any(e => e.Kind == SimEventKind.Explosion && e.Value == 110f
            && e.Position == t.Sim.PlayerPosition)));
    }

    [Fact]
    public void WaveAndDamageEffects()
    {
        // The pistol's 12 damage, half as much again while recovering from a hit.
        Assert.True(Shows("spite", t => t.Values(SimEventKind.ShotFired).Contains(18f), GetsHit));
        Assert.True(Shows("mending", t => t.Has(SimEventKind.WaveCleared) && !t.Has(SimEventKind.PlayerHurt) && Near(t.Healed, 10f), GetsHit));

        // 5% more per wave cleared, and back to 12 once hit.
        var escalated = false;
        var hitSince = false;
        Assert.True(Shows("momentum", t =>
        {
            var shots = t.Values(SimEventKind.ShotFired);
            // Checked before the hit is noted, so a tick where the hit lands can never count as
            // the reset.
            if (hitSince && shots is [12f]) return true;
            hitSince |= escalated && t.Has(SimEventKind.PlayerHurt);
            // 12 × 1.05 = 12.6.
            escalated |= shots.Any(v => Near(v, 12f * 1.05f));
            return false;
        }, GetsHit));
    }

    [Fact]
    public void IncomingDamageEffects()
    {
        // Running a circle at full speed, no touch lands; standing still, it does.
        Func<Sim, InputFrame> circling = s => new InputFrame(Vec2.FromAngle(s.Tick / 50f), Vec2.Right, false, false);
        // Magnet still lets touches land above 190 speed; slipstream must never, yet standing
        // still it does.
        Assert.True(Shows("magnet", t => t.Has(SimEventKind.PlayerHurt) && t.Sim.PlayerVelocity.Length > 190f, circling));
        Assert.False(Shows("slipstream", t => t.Has(SimEventKind.PlayerHurt) && t.Sim.PlayerVelocity.Length > 190f, circling));
        Assert.True(Shows("slipstream", t => t.Has(SimEventKind.PlayerHurt), s => InputFrame.Idle));

        // Once an act, a killing blow leaves the player on 40; the next one kills.
        var sim = new Sim(3, Shipped.OnlyCards("second_wind", shortActs: true));
        Play.Until(sim, s => s.UpgradesTaken.Count > 0, 60 * 60 * 5);
        Assert.Equal("second_wind", Assert.Single(sim.UpgradesTaken).Id);
        var revived = 0;
        for (var t = 0; t < 60 * 60 * 2 && sim.Status == SimStatus.Running; t++)
        {
            sim.Step(InputFrame.Idle);
            foreach (var e in sim.Drain())
            {
                if (e.Kind == SimEventKind.Revived) revived++;
                // Health is already 40 when the event is read.
                if (e.Kind == SimEventKind.Revived) Assert.Equal(40f, sim.PlayerHealth);
            }
        }

        // One revive only; the next killing blow ends the run.
        Assert.Equal(1, revived);
        Assert.Equal(SimStatus.PlayerDead, sim.Status);
    }
}
