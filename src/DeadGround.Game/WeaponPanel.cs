/*
 * Builds a hidden weapon-choice overlay in code and fills it with one button card per catalogue
 * entry each time ShowWeapons runs. A pick comes from clicking a card, pressing its number key, or
 * pressing Space or Enter to repeat the previous pick. Every path goes through Choose, which
 * records the index, hides the panel and raises Chosen. ShowWeapons relies on _Ready having built
 * the grid and hint first.
 */
using System.Collections.Generic;
using Godot;
using DeadGround.Content;
using Control = Godot.Control;

namespace DeadGround.Game;

/// <summary>
/// Weapon choice screen, shown over play. Built in code.
/// </summary>
public partial class WeaponPanel : CanvasLayer
{
    const int Columns = 3;

    GridContainer _grid = null!;
    Label _hint = null!;
    /// <summary>
    /// Number of cards on show, so number keys beyond the last card are ignored.
    /// </summary>
    int _count;

    public event System.Action<int>? Chosen;
    public int LastChoice { get; private set; }

    public override void _Ready()
    {
        Layer = 5;
        Visible = false;

        var root = new CenterContainer();
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        var box = new VBoxContainer();
        root.AddChild(box);

        box.AddChild(new Label
        {
            Text = "Choose a weapon",
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        _grid = new GridContainer { Columns = Columns };
        _grid.AddThemeConstantOverride("h_separation", 14);
        _grid.AddThemeConstantOverride("v_separation", 14);
        box.AddChild(_grid);

        _hint = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        box.AddChild(_hint);
    }

    public void ShowWeapons(WeaponCatalogue weapons)
    {
        // QueueFree is deferred, so the old cards leave at the end of the frame while the new ones
        // are added now.
        foreach (var child in _grid.GetChildren())
            child.QueueFree();

        _count = weapons.Count;
        for (int i = 0; i < weapons.Count; i++)
            _grid.AddChild(BuildCard(weapons[i], i));

        // LastChoice starts at 0, so on first showing the hint names the first weapon.
        _hint.Text = $"1 to {weapons.Count}, or enter for {weapons[LastChoice].Name} again";
        Visible = true;
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Hidden panels, key releases and auto-repeat echoes are skipped, so holding a key picks
        // only once.
        if (!Visible || @event is not InputEventKey key || !key.Pressed || key.Echo)
            return;

        if (key.Keycode is Key.Space or Key.Enter or Key.KpEnter)
        {
            Choose(LastChoice);
            return;
        }

        // Maps the number row to card indexes: pressing 3 gives 2, the third card.
        int i = (int)key.Keycode - (int)Key.Key1;
        if (i >= 0 && i < _count)
            Choose(i);
    }

    void Choose(int index)
    {
        LastChoice = index;
        Visible = false;
        Chosen?.Invoke(index);
    }

    Control BuildCard(WeaponDef weapon, int index)
    {
        var button = new Button
        {
            CustomMinimumSize = new Vector2(240, 160),
            Text = $"{index + 1}. {weapon.Name}\n\n{weapon.Description}\n\n{Describe(weapon)}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };

        int captured = index;
        button.Pressed += () => Choose(captured);
        return button;
    }

    static string Describe(WeaponDef weapon)
    {
        // A five-pellet weapon with Damage 12 reads "12 × 5"; the 0.# format keeps at most one
        // decimal.
        var parts = new List<string>
        {
            weapon.ProjectileCount > 1
                ? $"{weapon.Damage:0.#} × {weapon.ProjectileCount}"
                : $"{weapon.Damage:0.#} damage",
            $"{weapon.ShotsPerSecond:0.#}/s",
            $"{weapon.Range:0} range",
        };

        if (weapon.Pierce > 0)
            parts.Add($"{weapon.Pierce} pierce");
        if (weapon.BlastRadius > 0)
            parts.Add($"{weapon.BlastRadius:0} blast");
        if (weapon.SpreadRadians > 0)
            parts.Add($"{Mathf.RadToDeg(weapon.SpreadRadians):0}° spread");

        return string.Join("  ·  ", parts);
    }
}
