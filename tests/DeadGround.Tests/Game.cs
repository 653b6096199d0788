using DeadGround.Game;
using DeadGround.Host;
using Godot;
using Xunit;

namespace DeadGround.Tests;

// The game as the host runs it: GameRoot as the main scene of the stand-in's tree, driven by the
// same input events and frames. Input is global, so these tests never run side by side.
[CollectionDefinition("Godot", DisableParallelization = true)]
public sealed class GodotCollection;

internal sealed class Game : IDisposable
{
    public readonly SceneTree Tree = new();
    public readonly GameRoot Root = new();

    public Game(string? project = null)
    {
        // Tests without a project of their own read the test directory; Dispose puts it back.
        ProjectSettings.ProjectPath = project ?? AppContext.BaseDirectory;
        Tree.Root.AddChild(Root);
        // One step, so the root has run a frame before anything reads the screen.
        Tree.Step();
    }

    public string[] Texts => Screen.Texts(Tree.Root).ToArray();

    /// <summary>
    /// The HUD is the first visible text in tree order.
    /// </summary>
    public string Hud => Texts[0];

    public void Press(Key key, bool pressed) => Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = pressed });

    public void Tap(Key key)
    {
        Press(key, true);
        // Press and release fall on separate steps, so the key is seen held for one frame.
        Tree.Step();
        Press(key, false);
        Tree.Step();
    }

    public void Fire(bool pressed, Vector2 at) =>
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = at });

    public void Wait(int ticks, Func<bool>? until = null)
    {
        // 'until' is checked before each step; with none, all ticks run.
        for (var i = 0; i < ticks && until?.Invoke() != true; i++) Tree.Step();
    }

    // Fires at the nearest enemy body on the screen each tick, as a person with the mouse would.
    public void Hunt(int ticks, Func<bool> until)
    {
        for (var i = 0; i < ticks && !until(); i++)
        {
            // Gives a zero position when no player circle was drawn.
            var player = Root.DrawCalls.LastOrDefault(d => d.Shape == "circle" && d.Color == Player).From;
            var enemies = Root.DrawCalls.Where(d => d.Shape == "circle" && d.Color == Enemy).Select(d => d.From).ToArray();
            // With no enemy on screen it aims one unit off the player, never at the player's own
            // position.
            var target = enemies.Length == 0 ? player + Vector2.One : enemies.MinBy(e => (e - player).LengthSquared());
            Fire(true, target);
            Tree.Step();
        }

        Fire(false, Vector2.Zero);
    }

    public static readonly Color Enemy = new("b8414a");
    public static readonly Color Player = new("f5efe3");

    public int Circles(Color colour) => Root.DrawCalls.Count(d => d.Shape == "circle" && d.Color == colour);

    public void Dispose()
    {
        // Input is global: every key and the button are released so nothing held leaks into the
        // next test.
        foreach (var key in Enum.GetValues<Key>()) Press(key, false);
        Fire(false, Vector2.Zero);
        ProjectSettings.ProjectPath = AppContext.BaseDirectory;
    }
}
