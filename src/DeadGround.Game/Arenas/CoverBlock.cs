using Godot;

namespace DeadGround.Game.Arenas;

/// <summary>
/// One chunk of authored cover, placed in an arena.
///
/// The shape is this origin and at most one more point. A one-point block is a
/// disc; a two-point piece is a line with a round end on either side of it.
/// </summary>
[Tool]
public partial class CoverBlock : Node2D
{
    /// <summary>
    /// The face is drawn at 85% of this, inside the body.
    /// </summary>
    [Export] public float Radius { get; set; } = 60f;

    /// The position of the first child if it is a Node2D; its presence is what makes the
    /// cover two-point. Zero otherwise.
    public Vector2 Tail => GetChildCount() > 0 && GetChild(0) is Node2D c ? c.Position : Vector2.Zero;

    static readonly Color Body = new("2a3547");
    static readonly Color Face = new("39485f");

    /// <summary>
    /// Only the editor redraws every frame, so moving the child updates the preview. In game
    /// nothing re-queues the draw.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Engine.IsEditorHint())
            QueueRedraw();
    }

    public override void _Draw()
    {
        // Draw from the live Tail, read once per pass.
        Vector2 tail = Tail;

        DrawShape(tail, Radius, Body);
        DrawShape(tail, Radius * 0.85f, Face);
    }

    void DrawShape(Vector2 tail, float radius, Color colour)
    {
        // With no child, or a child left at the origin, only the disc is drawn.
        if (tail != Vector2.Zero)
        {
            DrawLine(Vector2.Zero, tail, colour, radius * 2f);
            DrawCircle(tail, radius, colour);
        }
        DrawCircle(Vector2.Zero, radius, colour);
    }
}
