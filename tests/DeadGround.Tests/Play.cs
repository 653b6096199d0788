using DeadGround.Core;
using DeadGround.Run;

namespace DeadGround.Tests;

// The scripted players the tests run: one that stands still, one that shoots the nearest
// enemy, keeps away from the crowd and takes the first card it is offered.
internal static class Play
{
    public static InputFrame AtNearest(Sim sim, bool kite = true)
    {
        var snapshot = sim.Snapshot();
        var best = -1;
        var bestSquared = float.MaxValue;
        var crowd = Vec2.Zero;
        for (var i = 0; i < snapshot.EnemyPositions.Length; i++)
        {
            var offset = snapshot.EnemyPositions[i] - snapshot.PlayerPosition;
            var distance = offset.LengthSquared;
            // Each enemy pushes with a strength of 1 / distance. An enemy 20 away adds 0.05. The
            // floor of 100 on the squared distance keeps an enemy within 10 units from dominating
            // or dividing by zero.
            crowd += offset / MathF.Max(distance, 100f);
            if (distance < bestSquared)
            {
                bestSquared = distance;
                best = i;
            }
        }

        // With no enemies the player aims right and does not fire.
        var aim = best < 0 ? Vec2.Right : snapshot.EnemyPositions[best] - snapshot.PlayerPosition;

        // Away from the crowd and round it, pulled back toward the middle near the walls.
        var away = -crowd.Normalized(Vec2.Zero);
        var home = (snapshot.ArenaSize * 0.5f - snapshot.PlayerPosition) / 700f;
        // The sideways term at 0.6 makes the player circle the crowd. A player 700 units from the
        // middle gets a full unit of pull back.
        var move = kite ? away + new Vec2(-away.Y, away.X) * 0.6f + home : Vec2.Zero;
        // Dodges when the nearest enemy is within 45 units, compared squared against 2025.
        var dodge = kite && bestSquared < 45f * 45f;
        return new InputFrame(move.LimitLength(1f), aim, best >= 0, dodge, aim.Length);
    }

    // Steps until the run ends or the condition holds, answering every offer with the first card.
    public static void Until(Sim sim, Func<Sim, bool> done, int maxTicks, bool fire = true, bool kite = true)
    {
        for (var t = 0; t < maxTicks && !done(sim); t++)
        {
            if (sim.AwaitingChoice)
            {
                sim.ChooseUpgrade(0);
                // A choice uses up a loop pass without stepping, so maxTicks also counts choices.
                continue;
            }

            if (sim.Status is SimStatus.PlayerDead or SimStatus.PlayerWon) return;
            sim.Step(fire ? AtNearest(sim, kite) : InputFrame.Idle);
        }
    }
}
