/*
 * Exercises content loading end to end: finding the data directory or falling back to the embedded
 * copy, applying preset overlays, refusing missing or malformed files with messages that name the
 * cause, and writing arenas out in a form the parser reads back. Most cases start from the shipped
 * data through Shipped and change one thing, so a failure points at a single rule.
 */
using DeadGround.Content;
using DeadGround.ContentLoading;
using DeadGround.Stats;
using Xunit;

namespace DeadGround.Tests;

public class ContentTests
{
    [Fact]
    public void ResolveFindsDataInsideTheRepositoryAndFallsBackToTheEmbeddedCopyOutsideIt()
    {
        // The test binary's directory lies inside the repository, so the data files are found
        // there; a fresh temporary directory has none, so the embedded copy is used. Equal hashes
        // show that both sources hold the same content.
        var inside = ContentFiles.Resolve(AppContext.BaseDirectory);
        var outside = ContentFiles.Resolve(Directory.CreateTempSubdirectory().FullName);

        Assert.Equal(ContentSource.Directory, inside.Source);
        Assert.Equal(Shipped.Directory, inside.Origin);
        Assert.Equal(ContentSource.Embedded, outside.Source);
        Assert.Equal(inside.Pack.Hash, outside.Pack.Hash);
        Assert.Equal(6, inside.Pack.Weapons.Count);
    }

    [Fact]
    public void APresetRetunesTheRunAndMovesTheHash()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "heavy.json");
        // The overlay nests by content file name and then by that file's own shape, so only the
        // pistol's damage is retuned.
        File.WriteAllText(path, """{ "weapons": { "weapons": [ { "id": "pistol", "damage": 30 } ] } }""");

        var content = ContentFiles.Load(Shipped.Directory, overlays: [ContentFiles.LoadOverlay(path)]);

        Assert.Equal(30f, new Sim(1, content).StatValue(Stat.Damage));
        // The shipped pistol deals 12, so the 30 above can only come from the preset, and the hash
        // has to change with it.
        Assert.Equal(12f, new Sim(1, Shipped.Pack).StatValue(Stat.Damage));
        Assert.NotEqual(Shipped.Pack.Hash, content.Hash);
    }

    [Fact]
    public void MissingFilesAndDirectoriesAreRefused()
    {
        var empty = Directory.CreateTempSubdirectory().FullName;
        // Only upgrades.json is written, so loading fails on a missing file, and the message must
        // name progression.json.
        File.WriteAllText(Path.Combine(empty, "upgrades.json"), Shipped.Text("upgrades"));

        Assert.Contains("progression.json", Assert.Throws<ContentException>(() => ContentFiles.Load(empty)).Message);
        Assert.Contains("No 'data' directory", Assert.Throws<ContentException>(() => ContentFiles.Locate(empty)).Message);
        Assert.Contains("nowhere.json", Assert.Throws<ContentException>(
            () => ContentFiles.LoadOverlay(Path.Combine(empty, "nowhere.json"))).Message);
    }

    // Each bad case is the shipped file with one thing changed; the message names the file and the entry.
    [Theory]
    [InlineData("weapons", "\"id\": \"rail\"", "\"id\": \"pistol\"", "duplicate weapon id 'pistol'")]
    [InlineData("director", "\"maxEnemies\": 400,", "", "director.json: missing required field 'maxEnemies'")]
    [InlineData("enemies", "\"archetype\": \"Runner\"", "\"archetype\": \"Sprinter\"", "'runner' has archetype 'Sprinter'")]
    [InlineData("upgrades", "\"on\": \"Tick\"", "\"on\": \"ShotFired\"", "upgrades.json: 'aura' hangs PulseAroundPlayer on ShotFired")]
    [InlineData("upgrades", "\"cost\": 0.5", "\"price\": 0.5", "upgrades.json: 'blood_price' has a HealthCostPerShot hook without its 'cost'")]
    [InlineData("arenas", "\"at\": [1100, 600]", "\"at\": [1600, 900]", "arenas.json: 'yard' has cover within 220 units of the centre")]
    [InlineData("upgrades", "\"requiresWeapon\": \"rail\"", "\"requiresWeapon\": \"railgun\"", "'rail_pierce' requires weapon 'railgun'")]
    [InlineData("progression", "\"acts\": [", "\"acts\": [], \"unused\": [", "progression.json: no acts")]
    public void TheParserRefusesBadContent(string file, string find, string replace, string message)
    {
        var text = Shipped.Text(file);
        // Guards the case itself: if the shipped file no longer contains this text, Replace would
        // change nothing and the parser would be handed valid content.
        Assert.Contains(find, text);

        var error = Assert.Throws<ContentException>(() => Shipped.Parse(file, text.Replace(find, replace)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void WrittenArenasParseBackToTheSameArenas()
    {
        var written = ArenaWriter.Write(Shipped.Pack.Arenas);
        var read = ContentParser.ParseArenas(written);

        Assert.Equal(Shipped.Pack.Arenas.Count, read.Count);
        for (var i = 0; i < read.Count; i++)
        {
            // Record equality would compare the Cover collections as objects, so they are blanked
            // for the field-by-field check and compared element by element on the next line.
            Assert.Equal(Shipped.Pack.Arenas[i] with { Cover = [] }, read[i] with { Cover = [] });
            Assert.Equal(Shipped.Pack.Arenas[i].Cover, read[i].Cover);
        }
    }
}
