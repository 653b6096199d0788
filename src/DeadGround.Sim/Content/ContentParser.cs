/*
 * Turns seven JSON documents into one ContentPack, refusing any document that is malformed, lacks
 * a required field, or holds a value the simulation could not run with. Parse calls a parser for
 * each file, then checks across files that every weapon named by an upgrade card exists, and
 * finally hashes all seven raw strings so the pack carries a fingerprint of its exact source text.
 * Each file parser opens its document through Read, pulls fields through Require and enum names
 * through ParseEnum, and copies values into definition records before the document is disposed.
 * Broken rules raise ContentException naming the entry and, in most messages, the file, so loading
 * stops at the first problem found.
 */
using System.Text.Json;
using DeadGround.Core;
using DeadGround.Run;
using DeadGround.Stats;
using DeadGround.Upgrades;

namespace DeadGround.Content;

/// <summary>
/// Reads the data files into a <see cref="ContentPack"/>. Every document is validated at load,
/// because a typo in JSON would otherwise surface as a divide-by-zero or a null thirty minutes into
/// a run.
/// </summary>
public static partial class ContentParser
{
    /// <summary>
    /// No cover may sit within this many units of the point a run begins.
    /// </summary>
    private const float StartClearance = 220f;

    /// <summary>
    /// A null config falls back to SimConfig.Default; every other argument is the full text of one
    /// data file.
    /// </summary>
    public static ContentPack Parse(
        string upgradesJson,
        string progressionJson,
        string enemiesJson,
        string directorJson,
        string weaponsJson,
        string arenasJson,
        string bossesJson,
        SimConfig? config = null)
    {
        // Each parser throws on its first problem, so the order of these calls only decides which
        // file's error is reported when several files are broken at once.
        var progression = ParseProgression(progressionJson);
        var upgrades = ParseUpgrades(upgradesJson);
        var director = ParseDirector(directorJson);
        var weapons = ParseWeapons(weaponsJson);
        var arenas = ParseArenas(arenasJson);
        var bosses = ParseBosses(bossesJson);
        var enemies = ParseEnemies(enemiesJson);

        // This must run after both ParseUpgrades and ParseWeapons, because it needs the finished
        // registry and catalogue to compare against each other.
        RejectCardsForWeaponsThatDoNotExist(upgrades, weapons);

        // The hash is taken over the raw strings, so an edit to whitespace or a comment also
        // changes it. The argument order given to Hash is part of the result, and reordering it
        // would give a different value for the same files.
        return new ContentPack(
            config ?? SimConfig.Default,
            upgrades,
            progression,
            enemies,
            director,
            Hash(upgradesJson, progressionJson, enemiesJson, directorJson, weaponsJson, arenasJson, bossesJson),
            weapons,
            arenas,
            bosses);
    }

    /// <summary>
    /// A card that could be offered and then do nothing is a content bug, so it is refused here rather
    /// than left to be noticed mid-run.
    /// </summary>
    private static void RejectCardsForWeaponsThatDoNotExist(UpgradeRegistry upgrades, WeaponCatalogue weapons)
    {
        // Walks every card and every weapon id it names. A card with no requirement has a null
        // list, and the inner loop's null test skips it. The first unknown id throws, so a second
        // bad card is only reported once the first is corrected.
        for (var i = 0; i < upgrades.Count; i++)
        {
            var required = upgrades[i].RequiresWeapons;
            for (var j = 0; required is not null && j < required.Count; j++)
            {
                // IndexOf reports a missing id as a negative index, which is the only case treated
                // as a failure.
                if (weapons.IndexOf(required[j]) < 0)
                {
                    throw new ContentException(
                        $"upgrades.json: '{upgrades[i].Id}' requires weapon '{required[j]}', " +
                        "which is not in weapons.json.");
                }
            }
        }
    }

    /// <summary>requiresWeapon is either one id or a list of them, since a card may belong to several lines.</summary>
    private static IReadOnlyList<string>? ParseRequiredWeapons(JsonElement element, string upgradeId)
    {
        // An absent field means the card is tied to no weapon, and that is signalled by null
        // rather than an empty list.
        if (!element.TryGetProperty("requiresWeapon", out var requires)) return null;

        // A single string becomes a one-item list, so callers only ever handle lists. A JSON
        // string value never yields null from GetString, which is why the null-forgiving operator
        // holds here.
        if (requires.ValueKind == JsonValueKind.String) return [requires.GetString()!];

        if (requires.ValueKind != JsonValueKind.Array)
            throw new ContentException($"upgrades.json: '{upgradeId}' has a requiresWeapon that is neither an id nor a list of them.");

        // An explicit null entry throws ContentException. An entry of another kind, such as a
        // number, makes GetString throw from the library instead.
        var ids = new List<string>();
        foreach (var entry in requires.EnumerateArray())
            ids.Add(entry.GetString() ?? throw new ContentException(
                $"upgrades.json: '{upgradeId}' has a null weapon id."));

        // An empty array is refused rather than read as no requirement, since omitting the field
        // already expresses that.
        if (ids.Count == 0) throw new ContentException($"upgrades.json: '{upgradeId}' requires an empty list of weapons.");

        return ids;
    }

    public static WeaponCatalogue ParseWeapons(string json)
    {
        // The document is disposed when the method returns, so every value is copied out of its
        // JsonElements into a WeaponDef first.
        using var doc = Read(json, "weapons.json");
        var weapons = Require(doc.RootElement, "weapons", "weapons.json");

        var defs = new List<WeaponDef>();
        // Ordinal comparison, so ids that differ only in letter case count as distinct.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var w in weapons.EnumerateArray())
        {
            // The id must be present and a string. A JSON null is caught by the throw, while a
            // value of another kind makes GetString throw from the library.
            var id = Require(w, "id", "weapons.json").GetString()
                     ?? throw new ContentException("weapons.json: a weapon has a null id.");
            if (!seen.Add(id))
                throw new ContentException($"weapons.json: duplicate weapon id '{id}'.");

            // name falls back to the id when absent or null, and description to an empty string.
            // Every numeric field is required, and spreadDegrees is converted to radians on load.
            // A value of the wrong JSON type throws from GetSingle or GetInt32 rather than as
            // ContentException.
            defs.Add(new WeaponDef(
                id,
                w.TryGetProperty("name", out var name) ? name.GetString() ?? id : id,
                w.TryGetProperty("description", out var desc) ? desc.GetString() ?? string.Empty : string.Empty,
                ParseEnum<WeaponKind>(Require(w, "kind", "weapons.json").GetString(), id, "kind"),
                Require(w, "damage", "weapons.json").GetSingle(),
                Require(w, "shotsPerSecond", "weapons.json").GetSingle(),
                Require(w, "projectileSpeed", "weapons.json").GetSingle(),
                WeaponCatalogue.Radians(Require(w, "spreadDegrees", "weapons.json").GetSingle()),
                Require(w, "pierce", "weapons.json").GetInt32(),
                Require(w, "lifetimeSeconds", "weapons.json").GetSingle(),
                Require(w, "projectileCount", "weapons.json").GetInt32(),
                Require(w, "blastRadius", "weapons.json").GetSingle(),
                ParseHooks(w, id, "weapons.json")));
        }

        // An empty weapons array passes the loop untouched, so this check is the only guard
        // against a catalogue with nothing in it.
        if (defs.Count == 0) throw new ContentException("weapons.json: no weapons, so a run could not start.");

        return new WeaponCatalogue(defs);
    }

    public static ArenaCatalogue ParseArenas(string json)
    {
        using var doc = Read(json, "arenas.json");
        var arenas = Require(doc.RootElement, "arenas", "arenas.json");

        var defs = new List<ArenaDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var a in arenas.EnumerateArray())
        {
            var id = Require(a, "id", "arenas.json").GetString()
                     ?? throw new ContentException("arenas.json: an arena has a null id.");
            if (!seen.Add(id))
                throw new ContentException($"arenas.json: duplicate arena id '{id}'.");

            // Size is a two-number array. A zero or negative side is refused because the start
            // point and the cover bounds test are both derived from it.
            var size = ParsePoint(Require(a, "size", "arenas.json"), id, "size");
            if (size.X <= 0f || size.Y <= 0f)
                throw new ContentException($"arenas.json: '{id}' has a size of {size}.");

            // enclosure is read as an integer and passed through with no range check.
            var enclosure = Require(a, "enclosure", "arenas.json").GetInt32();

            defs.Add(new ArenaDef(
                id,
                a.TryGetProperty("name", out var name) ? name.GetString() ?? id : id,
                size,
                ParseCover(a, id, size),
                enclosure));
        }

        if (defs.Count == 0) throw new ContentException("arenas.json: no arenas, so a run would have nowhere to happen.");

        return new ArenaCatalogue(defs);
    }

    /// <summary>
    /// Disc cover is written <c>at</c> and <c>radius</c>; capsule cover is written <c>from</c>, <c>to</c>
    /// and <c>radius</c>. Cover must lie inside the bounds and stay clear of the centre, where the
    /// player starts.
    /// </summary>
    private static IReadOnlyList<CoverDef> ParseCover(JsonElement element, string arenaId, Vec2 size)
    {
        // cover is optional, unlike size; an arena without it gets an empty list.
        if (!element.TryGetProperty("cover", out var cover)) return Array.Empty<CoverDef>();

        // The run starts at the arena centre. For example, a 2000 by 1500 arena starts at (1000,
        // 750).
        var startAt = size * 0.5f;
        var result = new List<CoverDef>();

        foreach (var u in cover.EnumerateArray())
        {
            var hasAt = u.TryGetProperty("at", out var at);
            var hasFrom = u.TryGetProperty("from", out var from);
            // Equal flags mean both keys or neither, so exactly one of at or from must be present.
            if (hasAt == hasFrom)
                throw new ContentException(
                    $"arenas.json: '{arenaId}' has a block of cover that is neither a disc, written as 'at', " +
                    "nor a capsule, written as 'from' and 'to'.");

            var first = hasAt ? ParsePoint(at, arenaId, "at") : ParsePoint(from, arenaId, "from");
            // A disc is stored as a capsule whose two ends coincide, so one segment distance test
            // serves both shapes. The to field is only required for capsules.
            var last = hasAt ? first : ParsePoint(Require(u, "to", "arenas.json"), arenaId, "to");
            var radius = Require(u, "radius", "arenas.json").GetSingle();

            if (radius <= 0f)
                throw new ContentException($"arenas.json: '{arenaId}' has a block of cover with radius {radius}.");

            // Only the two end points are tested against the bounds, and the radius is not added
            // to this test.
            if (!Within(first, size) || !Within(last, size))
                throw new ContentException($"arenas.json: '{arenaId}' has a block of cover outside the arena.");

            // Comparing squared distances avoids a square root. For example, with the start at
            // (1000, 750) and a disc at (1000, 1000) of radius 40, reach is 260 and the distance
            // is 250. Since 62500 <= 67600, the block is refused. At (1000, 1020) the distance is
            // 270, and 72900 passes.
            var reach = radius + StartClearance;
            if (Geometry.DistanceSquaredToSegment(startAt, first, last) <= reach * reach)
                throw new ContentException(
                    $"arenas.json: '{arenaId}' has cover within {StartClearance} units of the centre, " +
                    "where the run starts.");

            result.Add(new CoverDef(first, last, radius));
        }

        return result;
    }

    /// <summary>
    /// The test is inclusive on every edge, so a point lying exactly on the boundary counts as
    /// inside.
    /// </summary>
    private static bool Within(Vec2 point, Vec2 size)
        => point.X >= 0f && point.Y >= 0f && point.X <= size.X && point.Y <= size.Y;

    /// <summary>A point is written <c>[x, y]</c>.</summary>
    private static Vec2 ParsePoint(JsonElement element, string ownerId, string field)
    {
        // Anything other than a two-element array is refused. The message names arenas.json
        // because only the arena parsing in this file calls this method.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2)
            throw new ContentException($"arenas.json: '{ownerId}' has a {field} that is not a pair of numbers.");

        return new Vec2(element[0].GetSingle(), element[1].GetSingle());
    }

    public static DirectorDef ParseDirector(string json)
    {
        using var doc = Read(json, "director.json");
        var root = doc.RootElement;

        // Every director value is required and passed through as written. No range is checked
        // here, so, for example, a zero spawn interval loads without complaint.
        return new DirectorDef(
            Require(root, "budgetBase", "director.json").GetSingle(),
            Require(root, "budgetPerMinute", "director.json").GetSingle(),
            Require(root, "budgetPerMinuteSquared", "director.json").GetSingle(),
            Require(root, "maxEnemies", "director.json").GetInt32(),
            Require(root, "suppressionSeconds", "director.json").GetSingle(),
            Require(root, "spawnIntervalSeconds", "director.json").GetSingle(),
            Require(root, "maxSpawnsPerWave", "director.json").GetInt32(),
            Require(root, "spawnRadius", "director.json").GetSingle(),
            Require(root, "spawnRadiusJitter", "director.json").GetSingle(),
            Require(root, "waveFraction", "director.json").GetSingle(),
            Require(root, "minimumWaveCost", "director.json").GetSingle(),
            Require(root, "releaseSeconds", "director.json").GetSingle(),
            Require(root, "clearedFraction", "director.json").GetSingle(),
            Require(root, "waveTimeoutSeconds", "director.json").GetSingle(),
            Require(root, "lullSeconds", "director.json").GetSingle(),
            Require(root, "lullSecondsPerMinute", "director.json").GetSingle(),
            Require(root, "minimumLullSeconds", "director.json").GetSingle());
    }

    public static EnemyCatalogue ParseEnemies(string json)
    {
        using var doc = Read(json, "enemies.json");
        var enemies = Require(doc.RootElement, "enemies", "enemies.json");
        var defs = new List<EnemyDef>();

        foreach (var e in enemies.EnumerateArray())
        {
            var id = Require(e, "id", "enemies.json").GetString()
                ?? throw new ContentException("enemies.json: an entry has a null id.");

            // An archetype that omits its tuning block reads every tuning value as zero.
            var tuning = e.TryGetProperty("tuning", out var block) ? block : default;

            // Fields outside the tuning block are required. Inside it, TicksOf and Number read a
            // missing value as zero, so an archetype may list only some of them. The (int) casts
            // truncate toward zero: a splitCount of 2.9 becomes 2.
            defs.Add(new EnemyDef(
                id,
                e.TryGetProperty("name", out var name) ? name.GetString() ?? id : id,
                ParseEnum<EnemyArchetype>(Require(e, "archetype", "enemies.json").GetString(), id, "archetype"),
                Require(e, "maxHealth", "enemies.json").GetSingle(),
                Require(e, "contactDamage", "enemies.json").GetSingle(),
                Require(e, "speed", "enemies.json").GetSingle(),
                Require(e, "radius", "enemies.json").GetSingle(),
                Require(e, "spawnCost", "enemies.json").GetSingle(),
                Require(e, "firstMinute", "enemies.json").GetSingle(),
                Require(e, "weight", "enemies.json").GetSingle(),
                Require(e, "weightPerMinute", "enemies.json").GetSingle(),
                new EnemyTuning(
                    TicksOf(tuning, "turnIntervalSeconds"),
                    Number(tuning, "turnRadians"),
                    Number(tuning, "standoffRange"),
                    TicksOf(tuning, "attackIntervalSeconds"),
                    Number(tuning, "shellSpeed"),
                    Number(tuning, "shellDamage"),
                    Number(tuning, "shellBlastRadius"),
                    Number(tuning, "triggerRange"),
                    TicksOf(tuning, "windupSeconds"),
                    Number(tuning, "dashSpeed"),
                    TicksOf(tuning, "dashSeconds"),
                    TicksOf(tuning, "recoverSeconds"),
                    (int)Number(tuning, "splitCount"),
                    Number(tuning, "splitScale"),
                    Number(tuning, "orbitRadius"),
                    Number(tuning, "orbitBias"),
                    EnemyTuning.ArcCosine(Number(tuning, "shieldArcDegrees")),
                    EnemyTuning.RadiansPerTick(Number(tuning, "shieldTurnDegreesPerSecond"))),
                0f));
        }

        // This check comes before ParseElites, so an empty file reports this message rather than
        // an unknown splitInto target.
        if (defs.Count == 0) throw new ContentException("enemies.json: no archetypes, so nothing would ever spawn.");

        // ParseElites reads doc.RootElement, so it must run inside this method, before the using
        // declaration disposes the document.
        return new EnemyCatalogue(defs, ParseElites(doc.RootElement, defs));
    }

    /// <summary>
    /// Every elite value is required, and the archetype an elite splits into must exist.
    /// </summary>
    private static EliteTuning ParseElites(JsonElement root, IReadOnlyList<EnemyDef> defs)
    {
        // The elites block is required as a whole, even though individual archetypes may omit
        // their tuning.
        var elites = Require(root, "elites", "enemies.json");
        var target = Require(elites, "splitInto", "enemies.json").GetString()
            ?? throw new ContentException("enemies.json: elites.splitInto is null.");

        var found = false;
        // A linear, case-sensitive scan over the archetypes just parsed. The |= keeps any earlier
        // match, and the loop always runs to the end of the list.
        for (var i = 0; i < defs.Count; i++) found |= string.Equals(defs[i].Id, target, StringComparison.Ordinal);
        if (!found) throw new ContentException($"enemies.json: elites.splitInto names '{target}', which is not an archetype here.");

        // Only splitInto is cross-checked. The multipliers, counts and chances are passed through
        // without range checks.
        return new EliteTuning(
            Require(elites, "healthMultiplier", "enemies.json").GetSingle(),
            Require(elites, "spawnCostMultiplier", "enemies.json").GetSingle(),
            Require(elites, "armouredReduction", "enemies.json").GetSingle(),
            Require(elites, "hastedSpeedMultiplier", "enemies.json").GetSingle(),
            target,
            Require(elites, "splitCount", "enemies.json").GetInt32(),
            Require(elites, "firstMinute", "enemies.json").GetSingle(),
            Require(elites, "chancePerMinute", "enemies.json").GetSingle(),
            Require(elites, "maxChance", "enemies.json").GetSingle());
    }

    /// <summary>
    /// Each boss must name its pattern blocks; a value missing inside a block reads as zero.
    /// </summary>
    public static BossCatalogue ParseBosses(string json)
    {
        using var doc = Read(json, "bosses.json");
        var bosses = Require(doc.RootElement, "bosses", "bosses.json");

        var defs = new List<BossDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var b in bosses.EnumerateArray())
        {
            var id = Require(b, "id", "bosses.json").GetString()
                     ?? throw new ContentException("bosses.json: a boss has a null id.");
            if (!seen.Add(id))
                throw new ContentException($"bosses.json: duplicate boss id '{id}'.");

            // kind is parsed before the record is built so that Tuning can choose which pattern
            // blocks to read for this boss.
            var kind = ParseEnum<BossKind>(
                Require(b, "kind", "bosses.json").GetString(), id, "kind");

            // The chosen tuning reader requires its pattern blocks to be present, but each value
            // inside a block defaults to zero.
            defs.Add(new BossDef(
                id,
                b.TryGetProperty("name", out var name) ? name.GetString() ?? id : id,
                kind,
                Require(b, "radius", "bosses.json").GetSingle(),
                Require(b, "speed", "bosses.json").GetSingle(),
                Tuning(kind, b),
                Resistance(b, id),
                0));
        }

        // An empty bosses array leaves defs empty, and this check is what refuses it.
        if (defs.Count == 0) throw new ContentException("bosses.json: no bosses, so no act could end.");

        return new BossCatalogue(defs);
    }

    /// <summary>Each kind reads its own blocks; any other kind reads the breaker's.</summary>
    private static BossTuning Tuning(BossKind kind, JsonElement element) => kind switch
    {
        BossKind.Harrier => HarrierTuning(element),
        BossKind.Lancer => LancerTuning(element),
        BossKind.Seeder => SeederTuning(element),
        _ => BreakerTuning(element),
    };

    /// <summary>
    /// Reads five required blocks into the first 27 positional values of BossTuning, in this order:
    /// slam 5, sweep 7, fissure 7, fracture 5 and lunge 3. sweep's arcDegrees is the full arc and
    /// is halved before ArcCosine, so an arc of 120 goes in as 60.
    /// </summary>
    private static BossTuning BreakerTuning(JsonElement element)
    {
        var slam = Require(element, "slam", "bosses.json");
        var sweep = Require(element, "sweep", "bosses.json");
        var fissure = Require(element, "fissure", "bosses.json");
        var fracture = Require(element, "fracture", "bosses.json");
        var lunge = Require(element, "lunge", "bosses.json");

        return new BossTuning(
            TicksOf(slam, "intervalSeconds"),
            TicksOf(slam, "windupSeconds"),
            Number(slam, "radius"),
            Number(slam, "damage"),
            Number(slam, "phaseTwoDamage"),

            TicksOf(sweep, "intervalSeconds"),
            TicksOf(sweep, "windupSeconds"),
            EnemyTuning.ArcCosine(Number(sweep, "arcDegrees") * 0.5f),
            Number(sweep, "range"),
            Number(sweep, "damage"),
            Number(sweep, "phaseTwoDamage"),
            Number(sweep, "knockback"),

            TicksOf(fissure, "intervalSeconds"),
            TicksOf(fissure, "windupSeconds"),
            (int)Number(fissure, "count"),
            Number(fissure, "spacing"),
            TicksOf(fissure, "stepSeconds"),
            Number(fissure, "radius"),
            Number(fissure, "damage"),

            (int)Number(fracture, "count"),
            TicksOf(fracture, "delaySeconds"),
            Number(fracture, "ring"),
            Number(fracture, "radius"),
            Number(fracture, "damage"),

            TicksOf(lunge, "intervalSeconds"),
            TicksOf(lunge, "seconds"),
            Number(lunge, "distance"));
    }

    /// <summary>
    /// The 24 leading zeros fill the slam, sweep, fissure and fracture slots that BreakerTuning
    /// fills, and the rest are given by name. dash.phaseTwoCount is truncated to an int, so 3.5
    /// becomes 3.
    /// </summary>
    private static BossTuning HarrierTuning(JsonElement element)
    {
        var orbit = Require(element, "orbit", "bosses.json");
        var dash = Require(element, "dash", "bosses.json");
        var cut = Require(element, "cut", "bosses.json");
        var plant = Require(element, "plant", "bosses.json");

        return new BossTuning(
            0, 0, 0f, 0f, 0f,
            0, 0, 0f, 0f, 0f, 0f, 0f,
            0, 0, 0, 0f, 0, 0f, 0f,
            0, 0, 0f, 0f, 0f,

            OrbitRadius: Number(orbit, "radius"),
            OrbitRadiusTwo: Number(orbit, "phaseTwoRadius"),
            OrbitBias: Number(orbit, "bias"),

            DashIntervalTicks: TicksOf(dash, "intervalSeconds"),
            DashWindupTicks: TicksOf(dash, "windupSeconds"),
            DashTicks: TicksOf(dash, "seconds"),
            DashDistance: Number(dash, "distance"),
            DashRadius: Number(dash, "radius"),
            DashDamage: Number(dash, "damage"),
            DashDamageTwo: Number(dash, "phaseTwoDamage"),
            DashChain: (int)Number(dash, "phaseTwoCount"),
            DashLinkWindupTicks: TicksOf(dash, "phaseTwoWindupSeconds"),

            CutIntervalTicks: TicksOf(cut, "intervalSeconds"),
            CutWindupTicks: TicksOf(cut, "windupSeconds"),
            CutGapTicks: TicksOf(cut, "gapSeconds"),
            CutArcCosine: EnemyTuning.ArcCosine(Number(cut, "arcDegrees") * 0.5f),
            CutRange: Number(cut, "range"),
            CutDamage: Number(cut, "damage"),
            CutDamageTwo: Number(cut, "phaseTwoDamage"),

            PlantIntervalTicks: TicksOf(plant, "intervalSeconds"),
            PlantTicks: TicksOf(plant, "seconds"));
    }

    /// <summary>
    /// Reuses the orbit fields for the standoff block and zeroes the cut and plant fields by name.
    /// RetreatRange is also read from standoff rather than from lance or pin. The lance sweep angle
    /// goes through the local Radians, so 90 degrees gives about 1.5708.
    /// </summary>
    private static BossTuning LancerTuning(JsonElement element)
    {
        var standoff = Require(element, "standoff", "bosses.json");
        var lance = Require(element, "lance", "bosses.json");
        var pin = Require(element, "pin", "bosses.json");

        return new BossTuning(
            0, 0, 0f, 0f, 0f,
            0, 0, 0f, 0f, 0f, 0f, 0f,
            0, 0, 0, 0f, 0, 0f, 0f,
            0, 0, 0f, 0f, 0f,

            OrbitRadius: Number(standoff, "radius"),
            OrbitRadiusTwo: Number(standoff, "phaseTwoRadius"),
            OrbitBias: Number(standoff, "bias"),

            CutIntervalTicks: 0, CutWindupTicks: 0, CutGapTicks: 0,
            CutArcCosine: 0, CutRange: 0, CutDamage: 0, CutDamageTwo: 0,
            PlantIntervalTicks: 0, PlantTicks: 0,

            LanceIntervalTicks: TicksOf(lance, "intervalSeconds"),
            LanceWindupTicks: TicksOf(lance, "windupSeconds"),
            LanceRange: Number(lance, "range"),
            LanceWidth: Number(lance, "width"),
            LanceDamage: Number(lance, "damage"),
            LanceDamageTwo: Number(lance, "phaseTwoDamage"),
            LanceSweepTicks: TicksOf(lance, "phaseTwoSweepSeconds"),
            LanceSweepRadians: Radians(Number(lance, "phaseTwoSweepDegrees")),

            PinIntervalTicks: TicksOf(pin, "intervalSeconds"),
            PinCount: (int)Number(pin, "count"),
            PinGapTicks: TicksOf(pin, "gapSeconds"),
            PinSpeed: Number(pin, "speed"),
            PinDamage: Number(pin, "damage"),
            PinDamageTwo: Number(pin, "phaseTwoDamage"),
            PinQuietTicks: TicksOf(pin, "quietBeforeLanceSeconds"),
            RetreatRange: Number(standoff, "phaseTwoRetreatRange"));
    }

    /// <summary>
    /// Reads three required blocks: seed, hazard and carpet. hazard's damage values are per second
    /// and are stored without conversion, while its durations become ticks like every other seconds
    /// field.
    /// </summary>
    private static BossTuning SeederTuning(JsonElement element)
    {
        var seed = Require(element, "seed", "bosses.json");
        var hazard = Require(element, "hazard", "bosses.json");
        var carpet = Require(element, "carpet", "bosses.json");

        return new BossTuning(
            0, 0, 0f, 0f, 0f,
            0, 0, 0f, 0f, 0f, 0f, 0f,
            0, 0, 0, 0f, 0, 0f, 0f,
            0, 0, 0f, 0f, 0f,

            SeedIntervalTicks: TicksOf(seed, "intervalSeconds"),
            SeedWindupTicks: TicksOf(seed, "windupSeconds"),
            SeedCount: (int)Number(seed, "count"),
            SeedSpread: Number(seed, "spread"),
            SeedSpeed: Number(seed, "speed"),
            SeedArmTicks: TicksOf(seed, "armSeconds"),
            SeedPodHealth: Number(seed, "podHealth"),
            SeedPodRadius: Number(seed, "podRadius"),
            SeedRadius: Number(seed, "radius"),
            SeedDamage: Number(seed, "damage"),
            SeedDamageTwo: Number(seed, "phaseTwoDamage"),

            HazardTicks: TicksOf(hazard, "seconds"),
            HazardDamage: Number(hazard, "damagePerSecond"),
            HazardDamageTwo: Number(hazard, "phaseTwoDamagePerSecond"),
            HazardTicksTwo: TicksOf(hazard, "phaseTwoSeconds"),

            CarpetIntervalTicks: TicksOf(carpet, "intervalSeconds"),
            CarpetWindupTicks: TicksOf(carpet, "windupSeconds"),
            CarpetCount: (int)Number(carpet, "count"),
            CarpetSpacing: Number(carpet, "spacing"),
            CarpetStepTicks: TicksOf(carpet, "stepSeconds"));
    }

    /// <summary>
    /// Degrees are multiplied by pi over 180, so 180 gives about 3.14159.
    /// </summary>
    private static float Radians(float degrees) => degrees * (float)(Math.PI / 180.0);

    /// <summary>
    /// 0 is a boss that can be shoved; 1 is one that cannot be moved at all. Anything outside that
    /// range would either press harder than nothing or run backwards, so it is refused at load.
    /// </summary>
    private static float Resistance(JsonElement element, string id)
    {
        // The pattern refuses values below 0 or above 1 while keeping both ends legal, so exactly
        // 0 and exactly 1 load.
        var value = Require(element, "knockbackResistance", "bosses.json").GetSingle();
        if (value is < 0f or > 1f)
            throw new ContentException($"bosses.json: '{id}' has knockbackResistance {value}, which is not between 0 and 1.");
        return value;
    }

    /// <summary>FNV-1a over every document, so a change to any file changes the hash.</summary>
    public static ulong Hash(params string[] documents)
    {
        // These are the standard 64-bit FNV offset basis and prime.
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        var hash = offset;

        // The hash carries on from one document into the next, so both content and argument order
        // shape the result. An empty document leaves the hash unchanged.
        foreach (var document in documents)
        {
            for (var i = 0; i < document.Length; i++)
            {
                // unchecked keeps the multiply wrapping modulo 2^64 even if the project turns on
                // overflow checking.
                unchecked
                {
                    // Each UTF-16 char is XORed in as a whole value, not split into bytes.
                    hash ^= document[i];
                    hash *= prime;
                }
            }
        }

        return hash;
    }

    /// <summary>
    /// The ValueKind test covers a default JsonElement, whose kind is Undefined and on which
    /// TryGetProperty would throw. That case, any non-object and a missing property all read as 0.
    /// </summary>
    private static float Number(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value.GetSingle()
            : 0f;

    /// <summary>
    /// A missing field becomes 0 seconds before conversion, so it also yields the tick value for
    /// zero.
    /// </summary>
    private static int TicksOf(JsonElement element, string property) => Ticks.FromSeconds(Number(element, property)).Value;

    public static ProgressionDef ParseProgression(string json)
    {
        using var doc = Read(json, "progression.json");
        var root = doc.RootElement;

        // One weight per Rarity value, in array order. If Rarity had three values, the array would
        // need exactly three numbers.
        var weightArray = Require(root, "rarityWeights", "progression.json");
        var weights = new float[weightArray.GetArrayLength()];
        var w = 0;
        foreach (var entry in weightArray.EnumerateArray()) weights[w++] = entry.GetSingle();

        // The length is compared after filling, so both too few and too many entries are refused.
        if (weights.Length != Enum.GetValues<Rarity>().Length)
            throw new ContentException($"progression.json: rarityWeights has {weights.Length} entries, expected one per rarity.");

        var acts = Require(root, "acts", "progression.json");
        var parsedActs = new ActDef[acts.GetArrayLength()];
        var a = 0;
        foreach (var act in acts.EnumerateArray())
        {
            // waves must be positive, but bossHealth is not range-checked. The act number in the
            // message is one-based, so the first act reports as act 1.
            var waves = Require(act, "waves", "progression.json").GetInt32();
            if (waves <= 0)
                throw new ContentException($"progression.json: act {a + 1} runs for {waves} waves, so it would end before it began.");
            parsedActs[a] = new ActDef(waves, Require(act, "bossHealth", "progression.json").GetSingle());
            a++;
        }
        // The loop does nothing for an empty array, so the empty case is caught here instead.
        if (parsedActs.Length == 0) throw new ContentException("progression.json: no acts, so a run would have nothing to play.");

        return new ProgressionDef(
            Require(root, "xpBase", "progression.json").GetSingle(),
            Require(root, "xpExponent", "progression.json").GetSingle(),
            Require(root, "cardsOffered", "progression.json").GetInt32(),
            Require(root, "gemXpPerHealth", "progression.json").GetSingle(),
            weights,
            parsedActs);
    }

    public static UpgradeRegistry ParseUpgrades(string json)
    {
        using var doc = Read(json, "upgrades.json");
        var upgrades = Require(doc.RootElement, "upgrades", "upgrades.json");
        var defs = new List<UpgradeDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var u in upgrades.EnumerateArray())
        {
            var id = Require(u, "id", "upgrades.json").GetString()
                     ?? throw new ContentException("upgrades.json: an upgrade has a null id.");

            if (!seen.Add(id)) throw new ContentException($"upgrades.json: duplicate upgrade id '{id}'.");

            var rarity = ParseEnum<Rarity>(Require(u, "rarity", "upgrades.json").GetString(), id, "rarity");
            var category = ParseEnum<UpgradeCategory>(Require(u, "category", "upgrades.json").GetString(), id, "category");
            // index is taken before the Add, so it equals the card's position in the registry: the
            // third card gets 2. ParseModifiers stamps this value on each Modifier as its source.
            var index = defs.Count;

            // name is required, but a JSON null falls back to the id. maxStacks and minLevel
            // default to 1 when absent.
            defs.Add(new UpgradeDef(
                id,
                Require(u, "name", "upgrades.json").GetString() ?? id,
                u.TryGetProperty("description", out var desc) ? desc.GetString() ?? string.Empty : string.Empty,
                rarity,
                category,
                u.TryGetProperty("maxStacks", out var stacks) ? stacks.GetInt32() : 1,
                u.TryGetProperty("minLevel", out var minLevel) ? minLevel.GetInt32() : 1,
                ParseModifiers(u, id, index),
                ParseHooks(u, id),
                ParseBotValue(u, rarity, category),
                ParseRequiredWeapons(u, id)));
        }

        if (defs.Count == 0) throw new ContentException("upgrades.json: the pool is empty.");

        return new UpgradeRegistry(defs);
    }

    /// <summary>An optional override: cards that omit it are valued by rarity and whether they are transformative.</summary>
    private static float ParseBotValue(JsonElement element, Rarity rarity, UpgradeCategory category)
        => element.TryGetProperty("botValue", out var value)
            ? value.GetSingle()
            : (int)rarity * 2f + (category == UpgradeCategory.Transformative ? 3f : 0f);

    /// <summary>A modifier-less card is legal when one of its hooks does the work — "adds a projectile" is an event, not a stat.</summary>
    private static IReadOnlyList<Modifier> ParseModifiers(JsonElement element, string upgradeId, int sourceId)
    {
        // Only a hooks array with at least one entry counts. GetArrayLength throws if hooks is
        // present but is not an array.
        var hasHooks = element.TryGetProperty("hooks", out var hooks) && hooks.GetArrayLength() > 0;

        // Omitting modifiers is allowed only when hooks exist. Array.Empty returns a shared
        // instance, so hook-only cards do not each allocate a list.
        if (!element.TryGetProperty("modifiers", out var modifiers))
        {
            if (!hasHooks) throw new ContentException($"upgrades.json: '{upgradeId}' has neither modifiers nor hooks, so it would do nothing.");
            return Array.Empty<Modifier>();
        }

        var result = new List<Modifier>();

        foreach (var m in modifiers.EnumerateArray())
        {
            // Each modifier needs stat, op and value. Both names go through ParseEnum, so their
            // letter case does not matter.
            var stat = ParseEnum<Stat>(Require(m, "stat", "upgrades.json").GetString(), upgradeId, "stat");
            var op = ParseEnum<ModifierOp>(Require(m, "op", "upgrades.json").GetString(), upgradeId, "op");
            var value = Require(m, "value", "upgrades.json").GetSingle();

            result.Add(new Modifier(stat, op, value, sourceId));
        }

        // An explicit empty modifiers list is held to the same rule as an absent one.
        if (result.Count == 0 && !hasHooks)
            throw new ContentException($"upgrades.json: '{upgradeId}' has an empty modifier list and no hooks.");

        return result;
    }

    /// <summary>
    /// A hook names a moment and an effect. The pair is checked against the schema: an effect hung on
    /// a moment it was not designed for is a card that cannot do what it says, so it is refused here.
    /// </summary>
    private static IReadOnlyList<HookDef> ParseHooks(JsonElement element, string ownerId, string file = "upgrades.json")
    {
        // No hooks field means no hooks. Weapons pass their own file name so that messages point
        // at weapons.json.
        if (!element.TryGetProperty("hooks", out var hooks)) return Array.Empty<HookDef>();

        var result = new List<HookDef>();

        foreach (var h in hooks.EnumerateArray())
        {
            var effect = ParseEnum<EffectId>(Require(h, "effect", file).GetString(), ownerId, "effect");
            var on = ParseEnum<HookKind>(Require(h, "on", file).GetString(), ownerId, "hook");
            // EffectSchema.KindOf gives the one moment each effect belongs to. The written on
            // value must agree with it, and a mismatch is refused rather than corrected.
            var required = EffectSchema.KindOf(effect);

            if (on != required)
                throw new ContentException(
                    $"{file}: '{ownerId}' hangs {effect} on {on}, but it fires on {required}.");

            // The effect's parameters are read by ParseEffectParams, which is given the effect so
            // it can read the fields that effect uses.
            result.Add(new HookDef(on, effect, ParseEffectParams(h, ownerId, effect, file)));
        }

        return result;
    }

    private static TEnum ParseEnum<TEnum>(string? value, string entryId, string field)
        where TEnum : struct, Enum
    {
        // Letter case is ignored, and Enum.TryParse also accepts numeric text. A null value falls
        // through to the throw, whose message names the entry but not the file.
        if (value is not null && Enum.TryParse<TEnum>(value, ignoreCase: true, out var parsed)) return parsed;
        throw new ContentException($"'{entryId}' has {field} '{value}', which is not a known {typeof(TEnum).Name}.");
    }

    private static JsonElement Require(JsonElement element, string property, string file)
    {
        // A field that is present but JSON null is returned as is, and the caller decides what to
        // do, usually with GetString() ?? throw.
        if (element.TryGetProperty(property, out var value)) return value;
        throw new ContentException($"{file}: missing required field '{property}'.");
    }

    private static JsonDocument Read(string json, string file)
    {
        try
        {
            // The options let the data files carry comments and trailing commas.
            return JsonDocument.Parse(json, Options);
        }
        catch (JsonException ex)
        {
            // Parse errors are rewrapped with the file name, so the failure says which of the
            // seven documents was malformed.
            throw new ContentException($"{file}: {ex.Message}");
        }
    }

    /// <summary>
    /// A static readonly field is initialised before its first use, so Read can rely on it even
    /// though it is declared below.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
