/*
 * Tests ContentOverlay on its own: a preset is parsed along with its file name, and Apply then
 * merges it into one content file's text.
 */
using DeadGround.Content;
using DeadGround.ContentLoading;
using Xunit;

namespace DeadGround.Tests;

public class OverlayTests
{
    /// <summary>
    /// The comment inside this data text checks that the parser accepts comments.
    /// </summary>
    private const string Enemies = """
        // Comments are allowed in the data files.
        { "enemies": [ { "id": "drifter", "speed": 90, "radius": 14 }, { "id": "runner", "speed": 170 } ],
          "elites": { "splitCount": 3, "maxChance": 0.15 } }
        """;

    [Fact]
    public void ApplyRetunesOneEntryByIdAndLeavesTheRest()
    {
        var preset = ContentOverlay.Parse("""
            { "enemies": { "enemies": [ { "id": "runner", "speed": 250 } ], "elites": { "maxChance": 0.5 } } }
            """, "fast.json");

        // Apply runs the presets over the named file's text and returns JSON text, which is parsed
        // here for inspection.
        var merged = System.Text.Json.Nodes.JsonNode.Parse(ContentOverlay.Apply([preset], "enemies", Enemies))!;

        // Array entries are matched by id, so runner takes the new speed while drifter keeps its
        // speed and radius; objects merge key by key, so elites keeps its splitCount.
        Assert.Equal(250, (int)merged["enemies"]![1]!["speed"]!);
        Assert.Equal(90, (int)merged["enemies"]![0]!["speed"]!);
        Assert.Equal(14, (int)merged["enemies"]![0]!["radius"]!);
        Assert.Equal(0.5, (double)merged["elites"]!["maxChance"]!);
        Assert.Equal(3, (int)merged["elites"]!["splitCount"]!);
        // A file that no preset touches comes back as the same string instance, not a copy.
        Assert.Same(Enemies, ContentOverlay.Apply([preset], "upgrades", Enemies));
    }

    [Fact]
    public void ParseRefusesAPresetThatNamesNoContentFile()
    {
        // A top-level key that names no content file is refused, and the message names both the
        // file and the key.
        var error = Assert.Throws<ContentException>(() => ContentOverlay.Parse("""{ "monsters": {} }""", "odd.json"));
        Assert.Contains("odd.json", error.Message);
        Assert.Contains("monsters", error.Message);
    }
}
