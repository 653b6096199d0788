/*
 * Builds a pause overlay in code on canvas layer 10, hidden until Open is called, with a dimming
 * backdrop and a centred column of Resume, Restart and Quit buttons. Each choice works by click or
 * by its key. Resume and Restart hide the overlay before raising their events, so listeners see it
 * closed, while Quit ends the scene tree directly.
 */
using Godot;

namespace DeadGround.Game;

// Escape opens it; the button list doubles as the keyboard legend.
public partial class PauseMenu : CanvasLayer
{
    public event System.Action Resumed;
    public event System.Action Restarted;

    public override void _Ready()
    {
        Layer = 10;
        Visible = false;

        // The backdrop stops mouse events, so clicks cannot reach controls beneath the menu while
        // it is open.
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.6f), MouseFilter = Control.MouseFilterEnum.Stop };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(dim);

        var centre = new CenterContainer();
        centre.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(centre);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);
        centre.AddChild(column);

        column.AddChild(new Label { Text = "Paused", HorizontalAlignment = HorizontalAlignment.Center });

        AddEntry(column, "Resume", "esc", Resume);
        AddEntry(column, "Restart", "r", Restart);
        AddEntry(column, "Quit", "q", Quit);
    }

    public void Open() => Visible = true;

    public override void _Input(InputEvent @event)
    {
        if (!Visible || @event is not InputEventKey key)
        {
            return;
        }

        // Marking the event handled before the pressed check swallows every key event while the
        // menu is visible, including releases and repeats, so nodes under it never react to keys.
        GetViewport().SetInputAsHandled();
        if (!key.Pressed || key.Echo)
        {
            return;
        }

        switch (key.Keycode)
        {
            case Key.Escape:
                Resume();
                break;
            case Key.R:
                Restart();
                break;
            case Key.Q:
                Quit();
                break;
        }
    }

    private void AddEntry(Node column, string label, string key, System.Action chosen)
    {
        // The key shown on each button is only a label; the keys that actually act are set in
        // _Input.
        var button = new Button { CustomMinimumSize = new Vector2(220, 40), Text = $"{label}  ·  {key}" };
        button.Pressed += chosen;
        column.AddChild(button);
    }

    private void Resume()
    {
        Visible = false;
        Resumed?.Invoke();
    }

    private void Restart()
    {
        Visible = false;
        Restarted?.Invoke();
    }

    private void Quit() => GetTree().Quit();
}
