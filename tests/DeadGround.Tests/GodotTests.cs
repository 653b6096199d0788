using DeadGround.Content;
using DeadGround.Game;
using DeadGround.Game.Arenas;
using DeadGround.Run;
using Godot;
using Xunit;

namespace DeadGround.Tests;

[Collection("Godot")]
public class GodotTests
{
    [Fact]
    public void HitEffectsFlashFlareAndChipFromARunAndAgeAway()
    {
        // Shielders from the start, in the arena with cover, so a run has hits, blocks and chips.
        var content = Shipped.Parse(null, ("enemies", Shipped.Text("enemies")
            .Replace("\"firstMinute\": 10, \"weight\": 0,", "\"firstMinute\": 0, \"weight\": 20,")));
        var sim = new Sim(2, content, weapon: 3, arena: 1);
        var effects = new HitEffects();
        bool hit = false, block = false, chip = false;
        long struck = 0;

        // Stops as soon as all three effects are seen, or after 3600 ticks.
        for (var t = 0; t < 60 * 60 && !(hit && block && chip); t++)
        {
            sim.Step(Play.AtNearest(sim));
            effects.Age();
            effects.Consume(sim.Drain());
            foreach (var e in sim.Drain())
            {
                // Only a hit with a visible flash counts. Its target is kept to check below that
                // the flash has expired.
                if (e.Kind == SimEventKind.EnemyHurt && effects.TryHit(e.Target, 100f, out var flash, out _) && flash > 0f)
                {
                    hit = true;
                    struck = e.Target;
                }

                block |= e.Kind == SimEventKind.ShotBlocked && effects.BlockFlare(e.Target) == 1f && effects.Sparks.Count > 0;
                chip |= e.Kind == SimEventKind.CoverHit && effects.Chips.Count > 0;
            }
        }

        Assert.True(hit && block && chip, $"hit {hit}, block {block}, chip {chip}");

        // A flash lasts five ticks and a mark twelve, give or take the rounding of its fade.
        for (var t = 0; t < 13; t++) effects.Age();
        Assert.False(effects.TryHit(struck, 100f, out _, out _));
        Assert.Empty(effects.Sparks);
        Assert.Empty(effects.Chips);
    }

    [Fact]
    public void GameRootDrawsABodyForEveryEnemyOnTheFloor()
    {
        using var game = new Game();
        game.Tap(Key.Key1);
        // Waiting for at least ten enemies makes the count comparison cover a crowd, not one or
        // two bodies.
        game.Wait(60 * 20, () => game.Circles(Game.Enemy) >= 10);

        // The enemy count is read from the HUD text between "kills" and "enemies".
        var enemies = int.Parse(game.Hud.Split("kills")[1].Split("enemies")[0]);
        Assert.True(enemies >= 10);
        Assert.Equal(enemies, game.Circles(Game.Enemy));
    }

    [Fact]
    public void ArenaSceneAndCoverBlockDrawTheArenaAndTheirCover()
    {
        var tree = new SceneTree();
        var arena = new ArenaScene { Size = new Vector2(1000f, 600f) };
        var block = new CoverBlock { Radius = 40f };
        block.AddChild(new Node2D { Position = new Vector2(100f, 0f) });
        arena.AddChild(block);
        tree.Root.AddChild(arena);
        tree.Step();

        // The ground, the wall and the camera frame; six grid lines across and four down; the clearance.
        Assert.Equal(3, arena.DrawCalls.Count(d => d.Shape == "rect"));
        Assert.Equal(10, arena.DrawCalls.Count(d => d.Shape == "line"));
        // The clearance is centred on the arena: half of 1000 by 600 is (500, 300).
        Assert.Equal(new Vector2(500f, 300f), Assert.Single(arena.DrawCalls, d => d.Shape == "arc").From);

        // Two cells: a line between two round ends, body and face.
        Assert.Equal(2, block.DrawCalls.Count(d => d.Shape == "line"));
        // One cell at the block's origin and one at the child's position, each drawn as body and
        // face.
        Assert.Equal(4, block.DrawCalls.Count(d => d.Shape == "circle"));
        Assert.Contains(block.DrawCalls, d => d.Shape == "circle" && d.From == new Vector2(100f, 0f) && d.Size == 40f);
    }
}
