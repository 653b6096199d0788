// Stands in for the Godot player's window: what a person would read on it.
using Godot;

namespace DeadGround.Host;

public static class Screen
{
    /// <summary>The text of every visible label and button, in tree order.</summary>
    public static IEnumerable<string> Texts(Node root) =>
        Below(root).OfType<Control>().Where(c => c.IsVisibleInTree()).Select(c => c switch
        {
            Label label => label.Text,
            Button button => "[" + button.Text.ReplaceLineEndings(" / ") + "]",
            _ => null,
        }).OfType<string>();

    /// <summary>How many of each shape the last frame drew.</summary>
    public static IEnumerable<(string Shape, int Count)> Shapes(Node root) =>
        Below(root).OfType<CanvasItem>().Where(c => c.IsVisibleInTree()).SelectMany(c => c.DrawCalls)
            .GroupBy(d => d.Shape).OrderBy(g => g.Key).Select(g => (g.Key, g.Count()));

    /// <summary>A key by the name on it: "1" is the digit, otherwise Godot's name, in any case.</summary>
    public static Key KeyNamed(string name)
    {
        if (name.Length == 1 && char.IsAsciiDigit(name[0])) name = "Key" + name;
        return Enum.TryParse<Key>(name, ignoreCase: true, out var key) && Enum.IsDefined(key) && !char.IsAsciiDigit(name[0])
            ? key
            : Key.None;
    }

    private static IEnumerable<Node> Below(Node node) =>
        node.GetChildren().SelectMany(child => Below(child).Prepend(child));
}
