// Stands in for the Godot player, which cannot be had here: makes GameRoot the main scene of the
// engine stand-in's tree and runs it at 60 ticks a second, one line of standard input a command:
//   tap KEY            press and release a key (1..9, W, Escape, Enter, MouseLeft, ...), a tick each
//   hold KEY           press and keep holding a key or mouse button
//   release KEY        let it go
//   mouse X Y          move the pointer, in world units
//   wait N             run N ticks with what is held
//   show               print what the screen shows: visible labels and buttons, and the last frame's shapes
// It stops when the game quits or the input ends. As with the Godot player, --path DIR starts the
// game on another folder, where it looks for data/.
using DeadGround.Game;
using DeadGround.Host;
using Godot;

if (args is ["--path", var project]) ProjectSettings.ProjectPath = Path.GetFullPath(project);

var tree = new SceneTree();
tree.Root.AddChild(new GameRoot());
tree.Step();

var pointer = Vector2.Zero;
string? line;
while (!tree.QuitRequested && (line = Console.ReadLine()) is not null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;

    switch (words[0], words.Length)
    {
        case ("tap", 2) when Press(words[1], true):
            tree.Step();
            Press(words[1], false);
            tree.Step();
            break;
        case ("hold", 2) when Press(words[1], true):
        case ("release", 2) when Press(words[1], false):
            break;
        case ("mouse", 3) when float.TryParse(words[1], out var x) && float.TryParse(words[2], out var y):
            pointer = new Vector2(x, y);
            Input.ParseInputEvent(new InputEventMouseMotion { Position = pointer });
            break;
        case ("wait", 2) when int.TryParse(words[1], out var ticks):
            for (var i = 0; i < ticks && !tree.QuitRequested; i++) tree.Step();
            break;
        case ("show", 1):
            foreach (var text in Screen.Texts(tree.Root)) Console.WriteLine(text);
            Console.WriteLine("drawn: " + string.Join(", ", Screen.Shapes(tree.Root).Select(s => $"{s.Count} {s.Shape}")));
            break;
        default:
            Console.WriteLine($"unknown command: {line}");
            break;
    }
}

return tree.ExitCode;

// A key or mouse button going down or up, as the device would report it.
bool Press(string name, bool pressed)
{
    if (name is "MouseLeft" or "MouseRight")
    {
        Input.ParseInputEvent(new InputEventMouseButton
        {
            ButtonIndex = name == "MouseLeft" ? MouseButton.Left : MouseButton.Right,
            Pressed = pressed,
            Position = pointer,
        });
        return true;
    }

    var key = Screen.KeyNamed(name);
    if (key == Key.None) return false;
    Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = pressed });
    return true;
}
