/*
 * Drives the whole game through the Game helper by tapping keys, aiming the mouse and stepping the
 * tree, then reads the draw calls and texts to check weapon choice, firing, level-up offers,
 * pause, restart, quit and death. Input is shared across the process, so the class joins the Godot
 * collection and its tests run one at a time.
 */
using Godot;
using Xunit;

namespace DeadGround.Tests;

// The game's jobs, driven through GameRoot on the stand-in's tree the way the host drives it.
[Collection("Godot")]
public class GameFlowTests
{
    /// <summary>
    /// The colour of the player's shots, used to pick projectiles out of the draw calls.
    /// </summary>
    private static readonly Color PlayerFire = new("8fe9f7");

    /// <summary>
    /// The HUD separates its fields with three spaces, and the second field is the run clock.
    /// </summary>
    private static string Clock(Game game) => game.Hud.Split("   ")[1];

    [Fact]
    public void TheWeaponScreenListsEveryWeaponAndAChoiceStartsARunWithIt()
    {
        using var game = new Game();
        Assert.Contains("Choose a weapon", game.Texts);
        Assert.Contains(game.Texts, t => t.StartsWith("content ") && t.Contains(" from "));
        for (var i = 0; i < Shipped.Pack.Weapons.Count; i++)
        {
            // Each weapon appears as a bracketed entry numbered from 1, in content order.
            Assert.Contains(game.Texts, t => t.StartsWith($"[{i + 1}. {Shipped.Pack.Weapons[i].Name} "));
        }

        game.Tap(Key.Key2);
        Assert.DoesNotContain("Choose a weapon", game.Texts);

        // The scattergun's five pellets leave together.
        game.Fire(true, new Vector2(2400f, 960f));
        game.Wait(1);
        game.Fire(false, Vector2.Zero);
        // One tick after the trigger is pulled, every line drawn in the shot colour at width 6 is
        // a pellet, so a count of five means all of them left in the same tick.
        Assert.Equal(5, game.Root.DrawCalls.Count(d => d.Shape == "line" && d.Color == PlayerFire && d.Size == 6f));
    }

    [Fact]
    public void ALevelUpIsShownAndAnsweredAndTheNextPendingLevelFollows()
    {
        // A project whose levels cost one experience each, so one gem is several levels.
        var project = Directory.CreateTempSubdirectory().FullName;
        var data = Directory.CreateDirectory(Path.Combine(project, "data")).FullName;
        foreach (var file in Directory.GetFiles(Shipped.Directory)) File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
        // The Replace calls only take effect while these exact strings are in the shipped file;
        // otherwise the run keeps normal level costs and the level-up may not arrive within the
        // hunt.
        File.WriteAllText(Path.Combine(data, "progression.json"),
            Shipped.Text("progression").Replace("\"xpBase\": 12", "\"xpBase\": 1").Replace("\"xpExponent\": 1.55", "\"xpExponent\": 0"));

        using var game = new Game(project);
        game.Tap(Key.Key1);
        game.Hunt(60 * 30, () => game.Texts.Contains("Level up"));

        Assert.Contains("Level up", game.Texts);
        Assert.StartsWith("level 2 ", game.Hud);
        // Exactly three numbered entries are the three cards on offer.
        Assert.Equal(3, game.Texts.Count(t => t.StartsWith("[1. ") || t.StartsWith("[2. ") || t.StartsWith("[3. ")));

        // Answering the first offer brings up the next pending level at once, with no further
        // stepping for experience.
        game.Tap(Key.Key1);
        Assert.Contains("Level up", game.Texts);
        Assert.StartsWith("level 3 ", game.Hud);
        Assert.Equal(3, game.Texts.Count(t => t.StartsWith("[1. ") || t.StartsWith("[2. ") || t.StartsWith("[3. ")));
    }

    [Fact]
    public void EscapePausesAndResumesRRestartsAndQQuits()
    {
        using var game = new Game();
        game.Tap(Key.Key1);
        game.Wait(120);

        game.Tap(Key.Escape);
        Assert.Contains("Paused", game.Texts);
        // The clock is read while paused and again after 120 more ticks; an unchanged value shows
        // that the run is frozen.
        var stopped = Clock(game);
        game.Wait(120);
        Assert.Equal(stopped, Clock(game));

        game.Tap(Key.Escape);
        Assert.DoesNotContain("Paused", game.Texts);
        game.Wait(120);
        Assert.NotEqual(stopped, Clock(game));

        game.Tap(Key.Escape);
        // From the pause screen, R ends the run and returns to weapon selection.
        game.Tap(Key.R);
        Assert.DoesNotContain("Paused", game.Texts);
        Assert.Contains("Choose a weapon", game.Texts);

        game.Tap(Key.Key1);
        game.Tap(Key.Escape);
        game.Tap(Key.Q);
        // The tree records the quit request as a flag, so it can be checked.
        Assert.True(game.Tree.QuitRequested);
    }

    [Fact]
    public void DeathShowsTheMessageAndRGoesBackToTheWeaponScreen()
    {
        using var game = new Game();
        game.Tap(Key.Key1);
        // No input is given after the choice, so the crowd kills the player; the wait stops as
        // soon as the death message appears.
        game.Wait(60 * 60, () => game.Texts.Any(t => t.StartsWith("Dead in act 1")));
        Assert.Contains(game.Texts, t => t.StartsWith("Dead in act 1 at level 1"));

        game.Tap(Key.R);
        Assert.Contains("Choose a weapon", game.Texts);
        Assert.DoesNotContain(game.Texts, t => t.StartsWith("Dead"));
    }
}
