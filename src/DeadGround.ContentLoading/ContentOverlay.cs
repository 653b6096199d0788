using System.Text.Json;
using System.Text.Json.Nodes;
using DeadGround.Content;

namespace DeadGround.ContentLoading;

/// <summary>
/// A balance preset: edits the text before the parser sees it. One JSON object whose keys name
/// content files and whose values are merged into those documents, so a preset states only the
/// numbers it retunes.
/// </summary>
public sealed class ContentOverlay
{
    /// <summary>
    /// The same options parse both the presets and, in Apply, the content text they merge into.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly Dictionary<string, JsonObject> _documents;

    private ContentOverlay(string name, Dictionary<string, JsonObject> documents)
    {
        Name = name;
        _documents = documents;
    }

    public string Name { get; }

    /// <summary>Reads one preset; <paramref name="name"/> is what errors call it.</summary>
    public static ContentOverlay Parse(string json, string name)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, documentOptions: Options);
        }
        catch (JsonException ex)
        {
            throw new ContentException($"{name}: {ex.Message}");
        }

        if (root is not JsonObject preset)
            throw new ContentException($"{name}: a preset is an object keyed by content file.");

        // File keys match exactly and case-sensitively, so "Enemies" is rejected rather than taken
        // as "enemies".
        var documents = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var (file, value) in preset)
        {
            if (Array.IndexOf(ContentFiles.Files, file) < 0)
                throw new ContentException($"{name}: '{file}' is not a content file.");
            if (value is not JsonObject document)
                throw new ContentException($"{name}: '{file}' is not an object to merge.");
            documents[file] = document;
        }

        return new ContentOverlay(name, documents);
    }

    /// <summary>
    /// The document with every preset that touches it merged in, in list order. A document no
    /// preset touches comes back as the same text, so its content hash does not move.
    /// </summary>
    public static string Apply(IReadOnlyList<ContentOverlay> overlays, string file, string text)
    {
        JsonObject? merged = null;
        foreach (var overlay in overlays)
        {
            if (!overlay._documents.TryGetValue(file, out var patch)) continue;

            // The target text is parsed at most once, and only when some preset touches this file.
            // Every later preset merges into the same tree.
            merged ??= JsonNode.Parse(text, documentOptions: Options) as JsonObject
                ?? throw new ContentException($"{file}.json: the document is not an object, so '{overlay.Name}' cannot merge into it.");
            Merge(merged, patch);
        }

        // Merged output is re-serialised compactly, so its text differs from the source even where
        // the values match.
        return merged?.ToJsonString() ?? text;
    }

    // Objects merge key by key; lists of entries with ids merge entry by entry; the rest is replaced.
    private static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch)
        {
            var existing = target[key];
            if (existing is JsonObject into && value is JsonObject from)
                Merge(into, from);
            else if (existing is JsonArray entries && value is JsonArray changes && Keyed(entries) && Keyed(changes))
                MergeById(entries, changes);
            else
                target[key] = value?.DeepClone();
        }
    }

    private static void MergeById(JsonArray target, JsonArray patch)
    {
        foreach (var change in patch)
        {
            var id = IdOf(change);
            // When ids repeat in the target, only the first entry with that id is merged into.
            var entry = target.FirstOrDefault(e => IdOf(e) == id);
            if (entry is JsonObject into)
                Merge(into, (JsonObject)change!);
            else
                target.Add(change!.DeepClone());
        }
    }

    private static bool Keyed(JsonArray entries) => entries.Count > 0 && entries.All(e => IdOf(e) is not null);

    /// <summary>
    /// Only string ids count; { "id": 3 } has no id, and a list holding it is not keyed.
    /// </summary>
    private static string? IdOf(JsonNode? entry)
        => entry is JsonObject o && o["id"] is JsonValue v && v.TryGetValue<string>(out var id) ? id : null;
}
