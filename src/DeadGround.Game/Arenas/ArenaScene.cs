using Godot;
using DeadGround.Content;

namespace DeadGround.Game.Arenas;

/// <summary>
/// One arena, authored as a scene. The size, the enclosure, the corridors and the
/// cover all live in the inspector and in the node tree, not in code.
///
/// Just enough drawing to see what you have built: a ground, a grid to measure
/// against, the outer wall, a frame the size of the play camera, and the radius
/// left clear around the player.
/// </summary>
[Tool]
public partial class ArenaScene : Node2D
{
    [Export] public string Id { get; set; } = string.Empty;
    [Export] public string Title { get; set; } = string.Empty;
    [Export] public Vector2 Size { get; set; } = new(3400f, 1920f);

    [Export] public int Enclosure { get; set; }

    // The radius kept clear around the player at start.
    const float StartClearance = 220f;
    const float GridSpacing = 200f;

    static readonly Color Ground    = new("0b0d12");
    static readonly Color Grid      = new("141b26");
    static readonly Color Wall      = new("3d4a5e");
    static readonly Color Frame     = new("5a6b84");
    static readonly Color Clearance = new("b8414a");

    static readonly Vector2 CameraFrame = new(850f, 480f);

    public override void _Process(double delta)
    {
        // In the editor the drawing has to be asked for again each frame.
        if (Engine.IsEditorHint())
            QueueRedraw();
    }

    public override void _Draw()
    {
        // The ground is drawn first so the grid, wall, frame and clearance ring all paint over it.
        DrawRect(new Rect2(Vector2.Zero, Size), Ground);

        // The bounds are inclusive, so an edge that falls on the spacing gets its own line: a
        // width of 3400 gives 18 vertical lines, at 0 through 3400. A height of 1920 stops at
        // 1800.
        for (float x = 0; x <= Size.X; x += GridSpacing)
            DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), Grid);
        for (float y = 0; y <= Size.Y; y += GridSpacing)
            DrawLine(new Vector2(0, y), new Vector2(Size.X, y), Grid);

        DrawRect(new Rect2(Vector2.Zero, Size), Wall, false, 8f);

        // The camera frame and the clearance ring are both centred on the arena. The default size
        // puts the centre at (1700, 960).
        Vector2 centre = Size * 0.5f;
        // The top-left corner is the centre minus half the frame, so the default size gives (1275,
        // 720).
        DrawRect(new Rect2(centre - CameraFrame * 0.5f, CameraFrame), Frame, false, 3f);
        DrawArc(centre, StartClearance, 0f, Mathf.Tau, 48, Clearance, 2f, true);
    }
}
