using System.Text.Json.Nodes;
using DeadGround.Content;
using DeadGround.ContentLoading;
using DeadGround.Run;

namespace DeadGround.Tests;

// The shipped content, as the game loads it, and ways to change one piece of it for a test.
internal static class Shipped
{
    public static readonly string Directory = ContentFiles.Locate(AppContext.BaseDirectory);

    public static ContentPack Pack { get; } = ContentFiles.Load(Directory);

    // Each act over after two waves, with a boss that falls quickly.
    public static ContentPack ShortActs { get; } = ContentFiles.Load(Directory, overlays:
    [
        ContentOverlay.Parse("""
            { "progression": { "acts": [
                { "waves": 2, "bossHealth": 400 }, { "waves": 2, "bossHealth": 400 }, { "waves": 2, "bossHealth": 400 } ] } }
            """, "short-acts"),
    ]);

    public static readonly System.Text.Json.JsonDocumentOptions Comments =
        new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip };

    public static string Text(string file) => File.ReadAllText(Path.Combine(Directory, file + ".json"));

    // The shipped files with one of them replaced, parsed as the game parses them.
    public static ContentPack Parse(string file, string text, SimConfig? config = null)
    {
        string Pick(string name) => name == file ? text : Text(name);
        return ContentParser.Parse(Pick("upgrades"), Pick("progression"), Pick("enemies"), Pick("director"),
            Pick("weapons"), Pick("arenas"), Pick("bosses"), config);
    }

    // The shipped content with only the named cards in the pool, so a level-up offers just those.
    public static ContentPack OnlyCards(params string[] ids)
    {
        var doc = JsonNode.Parse(Text("upgrades"), documentOptions: Comments)!;
        var cards = doc["upgrades"]!.AsArray();
        for (var i = cards.Count - 1; i >= 0; i--)
        {
            if (Array.IndexOf(ids, (string)cards[i]!["id"]!) < 0) cards.RemoveAt(i);
        }

        return Parse("upgrades", doc.ToJsonString());
    }
}
