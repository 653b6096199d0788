using System.Collections.Generic;
using DeadGround.Run;
using DeadGround.Upgrades;

namespace DeadGround.Content;

/// <summary>
/// Everything a run reads, validated and joined: the rules, the cards, the pacing, the enemies,
/// the director, the weapons, the arenas and the bosses, with the hash of the files they came from.
/// </summary>
public sealed class ContentPack
{
    /// <summary>The given rules and cards, with the built-in director, weapons, arenas and bosses.</summary>
    public ContentPack(SimConfig config, UpgradeRegistry upgrades, ProgressionDef progression, EnemyCatalogue enemies)
        : this(config, upgrades, progression, enemies, DirectorDef.Default, 0UL,
            WeaponCatalogue.Default, ArenaCatalogue.Default, BossCatalogue.Default)
    {
    }

    public ContentPack(
        SimConfig config,
        UpgradeRegistry upgrades,
        ProgressionDef progression,
        EnemyCatalogue enemies,
        DirectorDef director,
        ulong hash,
        WeaponCatalogue weapons,
        ArenaCatalogue arenas,
        BossCatalogue bosses)
    {
        Config = config;
        Upgrades = upgrades;
        Progression = progression;
        Director = director;
        Hash = hash;
        Weapons = weapons;
        // Enemies and Bosses are not taken from the arguments as they are: both are rebuilt below,
        // with boss rows joined on.
        Arenas = arenas;

        // A boss fights as an enemy of its own, so each one gets a row the director never draws
        // (weight 0), and the boss is pointed at it.
        var rows = new List<EnemyDef>(enemies.Count + bosses.Count);
        // The given enemies go first and keep their indexes; boss rows are only ever appended
        // after them.
        for (var i = 0; i < enemies.Count; i++)
        {
            rows.Add(enemies[i]);
        }

        var joined = new BossDef[bosses.Count];
        for (var i = 0; i < bosses.Count; i++)
        {
            var boss = bosses[i];
            // Boss i's row lands at enemies.Count + i: with 5 enemies and 2 bosses, the bosses
            // point at rows 5 and 6. The record copy leaves the passed catalogue's own defs
            // untouched.
            joined[i] = boss with { EnemyType = rows.Count };
            // The row takes the boss's speed, radius and knockback resistance; its health, contact
            // damage, cost and weights are all 0.
            rows.Add(new EnemyDef(boss.Id, boss.Name, EnemyArchetype.Boss, 0f, 0f, boss.Speed, boss.Radius,
                0f, 0f, 0f, 0f, default, boss.KnockbackResistance));
        }

        // The elite tuning is carried over from the given catalogue unchanged.
        Enemies = new EnemyCatalogue(rows, enemies.Elites);
        Bosses = new BossCatalogue(joined);
    }

    public SimConfig Config { get; }
    public UpgradeRegistry Upgrades { get; }
    public ProgressionDef Progression { get; }
    public EnemyCatalogue Enemies { get; }
    public DirectorDef Director { get; }

    /// <summary>The hash of the documents this was parsed from; a replay is only good against the same.</summary>
    public ulong Hash { get; }

    public WeaponCatalogue Weapons { get; }
    public ArenaCatalogue Arenas { get; }
    public BossCatalogue Bosses { get; }

    /// <summary>The built-in content: default rules and catalogues, and no cards.</summary>
    public static ContentPack Default { get; } = new(
        SimConfig.Default, UpgradeRegistry.Empty, ProgressionDef.Default, EnemyCatalogue.Default);
}
