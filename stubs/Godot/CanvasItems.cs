// Stands in for the Godot engine: the things that are drawn and the controls. Visibility and
// the properties the game sets are kept; draw calls are recorded for the last frame a node was
// drawn, not rendered, and layout is left to a renderer that is not rebuilt here.
namespace Godot;

/// <summary>One recorded draw call: its shape ("rect", "line", "circle" or "arc") and where it went.</summary>
public readonly record struct DrawCall(string Shape, Vector2 From, Vector2 To, float Size, Color Color);

public class CanvasItem : Node
{
    private readonly List<DrawCall> _drawn = new();
    private bool _redraw;
    private bool _drawing;
    private bool _visible = true;

    public bool Visible
    {
        get => _visible;
        set
        {
            _redraw |= value && !_visible;
            _visible = value;
        }
    }

    public Color Modulate { get; set; } = new(1f, 1f, 1f);

    /// <summary>What the last frame this item was drawn in drew, in order.</summary>
    public IReadOnlyList<DrawCall> DrawCalls => _drawn;

    public virtual void _Draw()
    {
    }

    public void QueueRedraw() => _redraw = true;

    public Rect2 GetViewportRect() => new(Vector2.Zero, GetViewport().Size);

    /// <summary>The pointer in world units: the stand-in draws with no camera transform.</summary>
    public Vector2 GetGlobalMousePosition() => Input.MousePosition;

    public bool IsVisibleInTree()
    {
        for (Node? node = this; node is not null; node = node.GetParent())
        {
            if (node is CanvasItem { Visible: false } or CanvasLayer { Visible: false }) return false;
        }

        return IsInsideTree();
    }

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) =>
        Record("line", from, to, width, color);

    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) =>
        Record("rect", rect.Position, rect.Position + rect.Size, width, color);

    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f,
        bool antialiased = false) =>
        Record("circle", position, position, radius, color);

    /// <summary>
    /// The start and end angles and the point count are dropped, so a recorded arc looks like a
    /// full circle of that radius, whereas Godot draws only the part between startAngle and
    /// endAngle.
    /// </summary>
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color,
        float width = -1f, bool antialiased = false) =>
        Record("arc", center, center, radius, color);

    private void Record(string shape, Vector2 from, Vector2 to, float size, Color color)
    {
        // A draw call made outside _Draw is silently ignored here, whereas Godot reports an error
        // for it.
        if (_drawing) _drawn.Add(new DrawCall(shape, from, to, size, color));
    }

    private protected override void OnEnter() => _redraw = true;

    // A queued redraw of a visible item replaces what it drew before.
    internal void Redraw()
    {
        if (!_redraw || !IsVisibleInTree()) return;
        _redraw = false;
        _drawn.Clear();
        _drawing = true;
        _Draw();
        _drawing = false;
    }
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
}

public class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = Vector2.One;
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}

public class Control : CanvasItem
{
    public enum LayoutPreset
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        CenterLeft,
        CenterTop,
        CenterRight,
        CenterBottom,
        Center,
        LeftWide,
        TopWide,
        RightWide,
        BottomWide,
        VcenterWide,
        HcenterWide,
        FullRect,
    }

    public enum MouseFilterEnum
    {
        Stop,
        Pass,
        Ignore,
    }

    private readonly Dictionary<string, object> _themeOverrides = new();

    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public LayoutPreset AnchorsPreset { get; private set; }

    /// <summary>
    /// Only stores the preset and ignores keepOffsets, so Position and Size stay as they were,
    /// whereas Godot moves the anchors and offsets and so the control's rect.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) => AnchorsPreset = preset;

    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides[name.ToString()] = constant;

    public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides[name.ToString()] = color;
}

public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
    Fill,
}

public class TextServer : GodotObject
{
    public enum AutowrapMode
    {
        Off,
        Arbitrary,
        Word,
        WordSmart,
    }
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
}

public class ColorRect : Control
{
    public Color Color { get; set; } = new(1f, 1f, 1f);
}

public class BaseButton : Control
{
    public static class SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public event Action? Pressed;

    /// <summary>
    /// Pressed fires only when code emits the signal, since no pointer or key event ever presses a
    /// button here, unlike Godot, where a click on the button emits it.
    /// </summary>
    private protected override void OnSignal(StringName signal)
    {
        if (signal.Equals(SignalName.Pressed)) Pressed?.Invoke();
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public class Container : Control
{
}

public class CenterContainer : Container
{
}

public class BoxContainer : Container
{
}

public class VBoxContainer : BoxContainer
{
}

public class HBoxContainer : BoxContainer
{
}

public class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}
