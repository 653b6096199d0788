using System.Globalization;
using System.Text;
using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>
/// Writes a catalogue back out as `arenas.json`, the file the scenes are authored to.
/// </summary>
/// <remarks>
/// Deliberately not minified: this file is read by people as well as by the game, so each
/// cover block sits on its own line in playfield pixels, under an exporter banner.
/// </remarks>
public static class ArenaWriter
{
    /// <summary>The first lines of every exported file.</summary>
    public const string Header =
        "// Generated from the scenes in src/Game/Arenas by the Export Arenas editor\n" +
        "// script. Edit a scene, not this file: the next export overwrites it.\n";

    public static string Write(ArenaCatalogue arenas)
    {
        var sb = new StringBuilder(Header);
        sb.Append("{\n  \"arenas\": [\n");
        for (int i = 0; i < arenas.Count; i++)
        {
            ArenaDef arena = arenas[i];
            sb.Append("    {\n");
            sb.Append($"      \"id\": \"{arena.Id}\",\n");
            sb.Append($"      \"name\": \"{arena.Name}\",\n");
            sb.Append($"      \"size\": {Point(arena.Size)},\n");
            // No comma or newline here, because whether one follows depends on whether a cover
            // list comes next.
            sb.Append($"      \"enclosure\": {arena.Enclosure}");
            // An arena with no cover gets no "cover" key at all, not an empty array.
            if (arena.Cover.Count > 0)
            {
                sb.Append(",\n      \"cover\": [\n");
                for (int c = 0; c < arena.Cover.Count; c++)
                {
                    sb.Append("        ").Append(Block(arena.Cover[c]));
                    sb.Append(c == arena.Cover.Count - 1 ? "\n" : ",\n");
                }
                sb.Append("      ]");
            }
            sb.Append("\n    }");
            // A comma goes after every arena but the last, so an empty catalogue writes an empty
            // "arenas" array.
            sb.Append(i == arenas.Count - 1 ? "\n" : ",\n");
        }
        sb.Append("  ]\n}\n");
        return sb.ToString();
    }

    // A disc is written `"at"` rather than as a zero length segment.
    private static string Block(CoverDef block)
    {
        // Exact equality decides the form: a segment from [10, 20] to [10, 20] is written as "at":
        // [10, 20], while endpoints differing at all keep from/to.
        string span = block.From == block.To
            ? $"\"at\": {Point(block.From)}"
            : $"\"from\": {Point(block.From)}, \"to\": {Point(block.To)}";
        // Doubled braces put literal braces into the interpolated string.
        return $"{{ {span}, \"radius\": {Number(block.Radius)} }}";
    }

    private static string Point(Vec2 point) => $"[{Number(point.X)}, {Number(point.Y)}]";

    // Culture-invariant and stable digits: 3400 px reads `3400`, never 3400.0001, so a
    // re-export of an unchanged scene is a byte-identical file. Three decimal places is far
    // below a pixel and keeps the file legible.
    private static string Number(float value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}
