// Stands in for the Godot engine: input. The host feeds events in through ParseInputEvent, which
// keeps the held keys, buttons, pointer and actions that the Input queries read, and hands the
// event to the running tree.
namespace Godot;

public enum Key : long
{
    None = 0,
    Space=32,
    Key0=48,
    Key1=49,
    Key2=50,
    Key3=51,
    Key4=52,
    Key5=53,
    Key6=54,
    Key7=55,
    Key8=56,
    Key9=57,
    A=65,
    B=66,
    C=67,
    D=68,
    E=69,
    F=70,
    G=71,
    H=72,
    I=73,
    J=74,
    K=75,
    L=76,
    M=77,
    N=78,
    O=79,
    P=80,
    Q=81,
    R=82,
    S=83,
    T=84,
    U=85,
    V=86,
    W=87,
    X=88,
    Y=89,
    Z=90,
    Escape=4194305,
    Tab=4194306,
    Backspace=4194308,
    Enter=4194309,
    KpEnter=4194310,
    Left=4194319,
    Up=4194320,
    Right=4194321,
    Down=4194322,
}

public enum MouseButton : long
{
    None,
    Left,
    Right,
    Middle,
}

public class Resource : GodotObject
{
}

public class InputEvent : Resource
{
}

public class InputEventKey : InputEvent
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
}

public class InputEventMouse : InputEvent
{
    public Vector2 Position { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
}

public static class Input
{
    // The default input map's ui actions, as the arrow keys drive them.
    private static readonly Dictionary<Key, string> UiActions = new()
    {
        [Key.Left] = "ui_left",
        [Key.Right] = "ui_right",
        [Key.Up] = "ui_up",
        [Key.Down] = "ui_down",
    };

    private static readonly HashSet<Key> Keys = new();
    private static readonly HashSet<MouseButton> Buttons = new();
    private static readonly Dictionary<string, float> Actions = new();

    internal static Vector2 MousePosition { get; private set; }

    public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);

    public static bool IsMouseButtonPressed(MouseButton button) => Buttons.Contains(button);

    public static void ActionPress(StringName action, float strength = 1f) => Actions[action.ToString()] = strength;

    public static void ActionRelease(StringName action) => Actions.Remove(action.ToString());

    /// <summary>The stick the four actions make, no longer than one, zero inside the deadzone.</summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY,
        StringName positiveY, float deadzone = -1f)
    {
        var vector = new Vector2(Strength(positiveX) - Strength(negativeX), Strength(positiveY) - Strength(negativeY))
            .LimitLength();
        return vector.Length() <= (deadzone < 0f ? 0.5f : deadzone) ? Vector2.Zero : vector;
    }

    /// <summary>Takes an event as if it came from the device: the state changes, then the tree sees it.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventKey key:
                if (key.Pressed) Keys.Add(key.Keycode);
                else Keys.Remove(key.Keycode);
                if (UiActions.TryGetValue(key.Keycode, out var action))
                {
                    if (key.Pressed) ActionPress(action);
                    else ActionRelease(action);
                }

                break;
            case InputEventMouseButton button:
                MousePosition = button.Position;
                if (button.Pressed) Buttons.Add(button.ButtonIndex);
                else Buttons.Remove(button.ButtonIndex);
                break;
            case InputEventMouse mouse:
                MousePosition = mouse.Position;
                break;
        }

        (Engine.GetMainLoop() as SceneTree)?.Root.PushInput(@event);
    }

    private static float Strength(StringName action) => Actions.GetValueOrDefault(action.ToString());
}
