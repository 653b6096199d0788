using System.Text.Json.Nodes;
using DeadGround.Content;
using DeadGround.ContentLoading;
using DeadGround.Run;

namespace DeadGround.Tests;

// The shipped content, as the game loads it, and ways to change one piece of it for a test.
internal static class Shipped
{
    /// <summary>
    /// Static initialisers run in text order, so Directory must stay above Pack and ShortActs,
    /// which read through it.
    /// </summary>
    public static readonly string Directory = ContentFiles.Locate(AppContext.BaseDirectory);

    public static ContentPack Pack { get; } = ContentFiles.Load(Directory);

    // Each act over after two waves, with a boss that falls quickly.
    public static ContentPack ShortActs { get; } = Parse("progression", ShortActsText);

    public static readonly System.Text.Json.JsonDocumentOptions Comments =
        new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip };

    public static string Text(string file) => File.ReadAllText(Path.Combine(Directory, file + ".json"));

    private const string ShortActsText = """
        { "xpBase": 12, "xpExponent": 1.55, "cardsOffered": 3, "gemXpPerHealth": 0.5, "rarityWeights": [70, 25, 5, 0],
          "acts": [ { "waves": 2, "bossHealth": 400 }, { "waves": 2, "bossHealth": 400 }, { "waves": 2, "bossHealth": 400 } ] }
        """;

    // The shipped files with some of them replaced, parsed as the game parses them.
    public static ContentPack Parse(SimConfig? config, params (string File, string Text)[] replaced)
    {
        // The first replacement for a name wins. Files not replaced are read from disk.
        string Pick(string name) => replaced.Where(r => r.File == name).Select(r => r.Text).FirstOrDefault() ?? Text(name);
        // The file order must match the parameter order of ContentParser.Parse.
        return ContentParser.Parse(Pick("upgrades"), Pick("progression"), Pick("enemies"), Pick("director"),
            Pick("weapons"), Pick("arenas"), Pick("bosses"), config);
    }

    public static ContentPack Parse(string file, string text) => Parse(null, (file, text));

    // A shipped file's list with only the entries whose field has the value.
    public static string Only(string file, string field, string value)
    {
        var doc = JsonNode.Parse(Text(file), documentOptions: Comments)!;
        // Each file keeps its list under a key with the file's own name.
        var entries = doc[file]!.AsArray();
        // Walks backwards so RemoveAt does not skip the entry after a removed one.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            if ((string)entries[i]![field]! != value) entries.RemoveAt(i);
        }

        // Comments in the shipped file are dropped from the result.
        return doc.ToJsonString();
    }

    // The shipped content with only the named card in the pool, so a level-up offers just that.
    public static ContentPack OnlyCards(string id, bool shortActs = false) =>
        Parse(null, ("upgrades", Only("upgrades", "id", id)), ("progression", shortActs ? ShortActsText : Text("progression")));
}
