using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DeadGround.Content;
using DeadGround.Run;

namespace DeadGround.ContentLoading;

/// <summary>Reads the balance data out of the <c>data/</c> directory.</summary>
public static class ContentFiles
{
    /// <summary>
    /// The folder name searched for on disk, and also the prefix of every embedded resource name,
    /// e.g. "data/weapons.json".
    /// </summary>
    public const string DirectoryName = "data";

    /// <summary>
    /// The names a preset may key. Load and LoadEmbedded each list the same seven by hand, so
    /// adding a file means changing all three.
    /// </summary>
    internal static readonly string[] Files =
    {
        "upgrades", "progression", "enemies",
        "director", "weapons", "arenas", "bosses",
    };

    /// <summary>Load and validate a content directory containing all seven files.</summary>
    public static ContentPack Load(string directory, SimConfig config = null,
        IReadOnlyList<ContentOverlay> overlays = null)
    {
        // A null overlay list becomes empty, and Apply then hands every file's text back
        // unchanged.
        var overlay = overlays ?? Array.Empty<ContentOverlay>();
        return ContentParser.Parse(
            Read(directory, "upgrades", overlay),
            Read(directory, "progression", overlay),
            Read(directory, "enemies", overlay),
            Read(directory, "director", overlay),
            Read(directory, "weapons", overlay),
            Read(directory, "arenas", overlay),
            Read(directory, "bosses", overlay),
            config);
    }

    /// <summary>
    /// Load the balance data from a <c>data/</c> directory found walking up from
    /// <paramref name="startDirectory"/>, falling back to the copy compiled into the assembly.
    /// </summary>
    /// <remarks>
    /// The directory is preferred because it is the thing meant to be edited to rebalance the
    /// game; the embedded copy is used when no such directory is found.
    /// </remarks>
    public static LoadedContent Resolve(string startDirectory, SimConfig config = null,
        IReadOnlyList<ContentOverlay> overlays = null)
    {
        // A found directory always wins. Origin is that directory's path, or a "compiled into"
        // note when the embedded copy is used.
        return TryLocate(startDirectory, out var directory)
            ? new LoadedContent(Load(directory, config, overlays), ContentSource.Directory, directory)
            : new LoadedContent(LoadEmbedded(config, overlays), ContentSource.Embedded, EmbeddedOrigin());
    }

    /// <summary>
    /// Load the balance data compiled into the assembly.
    /// </summary>
    public static ContentPack LoadEmbedded(SimConfig config = null,
        IReadOnlyList<ContentOverlay> overlays = null)
    {
        var overlay = overlays ?? Array.Empty<ContentOverlay>();
        return ContentParser.Parse(
            Embedded("upgrades", overlay),
            Embedded("progression", overlay),
            Embedded("enemies", overlay),
            Embedded("director", overlay),
            Embedded("weapons", overlay),
            Embedded("arenas", overlay),
            Embedded("bosses", overlay),
            config);
    }

    /// <summary>Load one balance preset from a JSON file on disk.</summary>
    public static ContentOverlay LoadOverlay(string path)
    {
        if (!File.Exists(path))
        {
            throw new ContentException($"Missing overlay file '{path}'.");
        }

        return ContentOverlay.Parse(File.ReadAllText(path), Path.GetFileName(path));
    }

    /// <summary>Walk up from <paramref name="startDirectory"/> to find the data directory.</summary>
    public static string Locate(string startDirectory)
    {
        if (TryLocate(startDirectory, out var directory))
        {
            return directory;
        }

        throw new ContentException(
            $"No '{DirectoryName}' directory with content found above '{startDirectory}'.");
    }

    /// <summary>
    /// Walk up from <paramref name="startDirectory"/>, returning whether a content directory was
    /// found and, if so, where.
    /// </summary>
    public static bool TryLocate(string startDirectory, out string directory)
    {
        // Blank input finds nothing; an empty path would make DirectoryInfo throw.
        if (string.IsNullOrWhiteSpace(startDirectory))
        {
            directory = null;
            return false;
        }

        // The start directory itself is checked first. The walk ends after the root, whose Parent
        // is null.
        for (var current = new DirectoryInfo(startDirectory); current != null; current = current.Parent)
        {
            var candidate = Path.Combine(current.FullName, DirectoryName);
            // Only upgrades.json marks a content directory. Any of the other six that is missing
            // only surfaces later, as the ContentException thrown in Read.
            if (Directory.Exists(candidate) && File.Exists(Path.Combine(candidate, "upgrades.json")))
            {
                directory = candidate;
                return true;
            }
        }

        directory = null;
        return false;
    }

    private static string Read(string directory, string file, IReadOnlyList<ContentOverlay> overlays)
    {
        var path = Path.Combine(directory, file + ".json");
        if (!File.Exists(path))
        {
            throw new ContentException($"Missing content file '{path}'.");
        }

        // Overlays edit the text before the parser sees it.
        return ContentOverlay.Apply(overlays, file, File.ReadAllText(path));
    }

    /// <summary>
    /// Read one data file out of the assembly's manifest resources.
    /// </summary>
    private static string Embedded(string file, IReadOnlyList<ContentOverlay> overlays)
    {
        // This has to match the manifest name the project embeds the file under; on any mismatch
        // the stream comes back null.
        var name = $"{DirectoryName}/{file}.json";
        using Stream stream = typeof(ContentFiles).Assembly.GetManifestResourceStream(name);
        if (stream == null)
        {
            throw new ContentException($"No content compiled in as '{name}'.");
        }

        using var reader = new StreamReader(stream);
        return ContentOverlay.Apply(overlays, file, reader.ReadToEnd());
    }

    /// <summary>Describes the embedded copy as the place the balance came from.</summary>
    private static string EmbeddedOrigin()
    {
        AssemblyName assembly = typeof(ContentFiles).Assembly.GetName();
        return $"compiled into {assembly.Name} {assembly.Version}";
    }
}

/// <summary>Where a resolved <see cref="LoadedContent"/> came from.</summary>
public enum ContentSource { Directory, Embedded }

/// <summary>
/// A validated <see cref="ContentPack"/> from some source, with the place it came from for
/// reporting (the directory that was edited, or the note that it is baked into the binary).
/// </summary>
public readonly record struct LoadedContent(ContentPack Pack, ContentSource Source, string Origin);
