/*
 * Shows a level-up choice on canvas layer 5. ShowCards rebuilds a row of buttons from the offered
 * cards and makes the panel visible, and HideCards hides it again. A pick, made by clicking a card
 * or pressing 1 to 3, raises Chosen with the card's position in the offered span. The panel never
 * hides itself after a pick, so hiding is left to the listener calling HideCards.
 */
using System;
using Godot;
using Upgrade = DeadGround.Run.UpgradeCard;

namespace DeadGround.Game;

// The stop a level-up makes. Cards arrive by index so the game code decides what
// each button really means — this panel knows nothing about effects.
public partial class UpgradePanel : CanvasLayer
{
    /// <summary>
    /// Looked up by casting the card's Rarity to int, so only rarity values 0 to 3 have a colour
    /// here.
    /// </summary>
    private static readonly Color[] RarityColours =
    [
        new Color("9aa4b2"),
        new Color("6fc3e8"),
        new Color("c98bf0"),
        new Color("f0c05a"),
    ];

    private HBoxContainer _row;

    public event Action<int> Chosen;

    public override void _Ready()
    {
        Layer = 5;
        Visible = false;

        var centre = new CenterContainer();
        centre.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(centre);

        var column = new VBoxContainer();
        centre.AddChild(column);

        column.AddChild(new Label { Text = "Level up", HorizontalAlignment = HorizontalAlignment.Center });

        _row = new HBoxContainer();
        _row.AddThemeConstantOverride("separation", 16);
        column.AddChild(_row);
    }

    // Replaces the row's cards with the ones on offer, the way the weapon screen lists weapons.
    public void ShowCards(ReadOnlySpan<Upgrade> cards)
    {
        // QueueFree deletes at the end of the frame, so the old buttons still count as row
        // children until then.
        foreach (var child in _row.GetChildren())
        {
            child.QueueFree();
        }

        for (var i = 0; i < cards.Length; i++)
        {
            _row.AddChild(BuildCard(cards[i], i));
        }

        Visible = true;
    }

    public void HideCards() => Visible = false;

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Only fresh presses count; repeats from a held key are ignored.
        if (!Visible || @event is not InputEventKey { Pressed: true, Echo: false } key)
        {
            return;
        }

        var index = key.Keycode switch
        {
            Key.Key1 => 0,
            Key.Key2 => 1,
            Key.Key3 => 2,
            _ => -1,
        };
        // Keys beyond the cards on show do nothing: with two cards, key 3 gives index 2 and fails
        // this check.
        if (index >= 0 && index < _row.GetChildCount())
        {
            Chosen?.Invoke(index);
        }
    }

    private Control BuildCard(in Upgrade card, int index)
    {
        var button = new Button
        {
            CustomMinimumSize = new Vector2(220, 150),
            Text = $"{index + 1}. {card.Name}\n\n{card.Description}\n\n{Describe(card)}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        button.AddThemeColorOverride("font_color", RarityColours[(int)card.Rarity]);
        var captured = index;
        button.Pressed += () => Chosen?.Invoke(captured);
        return button;
    }

    /// <summary>
    /// Builds the card's last text line, for example a lower-case rarity and category joined by a
    /// dot.
    /// </summary>
    private static string Describe(in Upgrade card) =>
        card.Rarity.ToString().ToLowerInvariant() + " · " + card.Category.ToString().ToLowerInvariant();
}
