/*
 * Runs one arena run as a fixed-step simulation. Step advances the wave director, rebuilds the
 * enemy hash, then moves the player, weapon, projectiles, enemies and shells in that order; it
 * then fires tick hooks, spawns, notes cleared waves, reaps the dead and checks whether the act's
 * boss fight should start or end. Every partial of the class shares the pooled arrays and player
 * fields declared here, and the outside reads them only through Snapshot, Drain and StateHash.
 * Levelling and boss kills pause the run on a card offer, and ChooseUpgrade applies the card and
 * sets it running again. Upgrade behaviour is data: hooks are filed by hook point and dispatched
 * by FireHooks into the effect methods.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Director;
using DeadGround.Entities;
using DeadGround.Run;
using DeadGround.Stats;
using DeadGround.Upgrades;

namespace DeadGround;

// ---------------------------------------------------------------------------
// The simulation, declared here with its data:
//
//   Sim.cs     declaration, lifecycle, upgrades, hashing
//   Weapons.cs the player's kit, enemy archetypes and the shooting between them
//   Bosses.cs  the fight, per act, telegraphed on the ground
// ---------------------------------------------------------------------------

public sealed partial class Sim
{
    // The boss's cracks: where each one is, and how long before it opens.
    private readonly Vec2[] _cracks = new Vec2[12];
    /// <summary>
    /// Parallel to _cracks. A positive count ticks down, zero erupts on that same tick, and -1
    /// marks a spent crack that EruptCracks skips. A crack set to 1 therefore decrements to 0 and
    /// bursts on its first tick. Slam and Fissure clamp their crack count to these twelve slots.
    /// </summary>
    private readonly int[] _crackTicks = new int[12];

    /// <summary>
    /// Only the first _crackCount slots are live, and Snapshot exposes exactly that prefix.
    /// EruptCracks drops it to zero once no crack is still counting down. Spawning or removing the
    /// boss also resets it.
    /// </summary>
    private int _crackCount;

    // The seeder's pods, in flight toward a point and, once landed, ticking
    // away as a hazard.
    private readonly Vec2[] _podFrom = new Vec2[24];
    /// <summary>
    /// Landing point, clamped to the arena by LobPod. All six pod arrays are indexed by the same
    /// slot below _podCount. RemovePod fills a hole by copying the last slot into it, so a new pod
    /// array must be copied there too.
    /// </summary>
    private readonly Vec2[] _podAt = new Vec2[24];
    /// <summary>
    /// Ticks left in the pod's current PodState. _podTotal keeps the length that state began with,
    /// so the view can draw progress as ticks left over total.
    /// </summary>
    private readonly int[] _podTicks = new int[24];
    private readonly int[] _podTotal = new int[24];
    /// <summary>
    /// Only armed pods lose health, in HurtPod. BloomPod zeroes it once the pod bursts.
    /// </summary>
    private readonly float[] _podHealth = new float[24];
    private readonly PodState[] _podPhase = new PodState[24];

    // Burning ground hurts on this beat, in ticks.
    private const int HazardBeatTicks = 12;

    /// <summary>
    /// LobPod drops a throw outright when all 24 slots are taken.
    /// </summary>
    private int _podCount;

    // The boss drawn for each act.
    private readonly int[] _bossSequence;
    /// <summary>
    /// Scratch buffer that Separation's hash queries fill.
    /// </summary>
    private readonly int[] _neighbours = new int[64];
    /// <summary>
    /// Scratch buffer for the hit query each projectile makes.
    /// </summary>
    private readonly int[] _hits = new int[16];
    private readonly StatBlock _stats = new();
    private readonly List<Modifier> _modifiers = new();
    private readonly List<TakenUpgrade> _taken = new();
    /// <summary>
    /// Padding added to hash query radii, because the hash finds enemies by centre. SpawnBoss
    /// raises it to the largest boss radius, and NoteBossRemoved drops it back to the largest
    /// ordinary radius.
    /// </summary>
    private float _hitMargin;
    /// <summary>
    /// The enemy type that last hurt the player, or -1 for none. Result reports it only when the
    /// run ended in death.
    /// </summary>
    private int _lastDamageType = -1;
    /// <summary>
    /// Source id for the weapon's own hooks. Upgrade hooks use their upgrade index, which is never
    /// negative.
    /// </summary>
    private const int WeaponSource = -1;
    /// <summary>
    /// Enemy bolts use this radius both to strike the player and to test against cover.
    /// </summary>
    private const float BoltRadius = 5f;
    private readonly ContentPack _content;
    private readonly WeaponDef _weapon;
    private readonly int _weaponIndex;
    private int _level = 1;
    /// <summary>
    /// Copied from input on each trigger pull and read by LobShell. Zero or less means the shell
    /// flies its full reach.
    /// </summary>
    private float _aimRange;
    private readonly SimConfig _config;
    private readonly RunRng _rng;
    private readonly int[] _arenaSequence;
    private ArenaDef _arena;
    private CoverField _cover;
    private readonly EnemyPool _enemies;
    private readonly ProjectilePool _projectiles;
    private readonly GemPool _gems;
    private readonly ShellPool _shells;
    private readonly SimEvent[] _events;
    private readonly SpatialHash _enemyHash;
    private readonly WaveDirector _director;
    /// <summary>
    /// Sized to enemy capacity, so a burst or chain query that returns every enemy still fits.
    /// </summary>
    private readonly int[] _blast;
    /// <summary>
    /// How many times each upgrade index has been taken; the dealer reads it when dealing.
    /// </summary>
    private readonly int[] _stacks;
    private readonly CardDealer _dealer;
    private readonly int[] _offeredIndices;
    private readonly UpgradeCard[] _offeredCards;
    private readonly float[] _damageByType;
    private readonly int[] _killsByType;
    private readonly int[] _offersByUpgrade;
    private int _offeredCount;
    private int _eventCount;
    private int _act;
    private float _xp;
    private float _xpToNextLevel;
    private Vec2 _playerPosition;
    private Vec2 _playerVelocity;
    private Vec2 _playerKnockback;
    private Vec2 _playerAim = Vec2.Right;
    private Vec2 _dodgeDirection = Vec2.Right;
    private float _playerHealth;
    private int _fireIntervalTicks;
    private int _dodgeCooldownTicks;
    private int _dodgeTicksLeft;
    private int _dodgeCooldownLeft;
    private int _dodgeInvulnerableTicks;
    private int _hitInvulnerableTicks;
    /// <summary>
    /// Counts down the grace period after a hit or a revive. Dodge invulnerability is worked out
    /// separately in IsInvulnerable.
    /// </summary>
    private int _invulnerableTicks;
    private int _fireCooldownTicks;
    private int _projectileLifetimeTicks;
    private readonly List<ActiveHook>[] _hooks;
    /// <summary>
    /// Trigger pulls so far. It is incremented before the volley and its hooks run, so the first
    /// pull reads 1.
    /// </summary>
    private int _volleysFired;
    /// <summary>
    /// One bit per HookKind, set while that point's hooks are running. The bit for each kind is 1
    /// &lt;&lt; kind.
    /// </summary>
    private int _insideHooks;
    /// <summary>
    /// Start tick of the current one-second lifesteal window; _healedThisWindow is what that window
    /// has healed so far.
    /// </summary>
    private int _healWindowStart;
    private float _healedThisWindow;
    /// <summary>
    /// DamageNow multiplies by _empowerScale while Tick is below this.
    /// </summary>
    private int _empoweredUntil;
    private float _empowerScale = 1f;
    /// <summary>
    /// A fraction added on top of damage: 0.3 makes DamageNow 1.3 times the stat. Hooks raise it on
    /// wave clears and reset it.
    /// </summary>
    private float _escalation;
    /// <summary>
    /// Scratch value for DamageIncoming hooks. Intercept seeds it, hooks may lower or zero it, and
    /// Intercept returns whatever is left.
    /// </summary>
    private float _incomingDamage;
    private DamageKind _incomingKind;
    /// <summary>
    /// Limits the revive to once per act; BeginNextAct clears it.
    /// </summary>
    private bool _revivedThisAct;
    /// <summary>
    /// The revive can run inside HurtPlayer while UpdateShells is still walking the shell pool. The
    /// clear therefore waits until Step regains control, so that loop's indices stay valid.
    /// </summary>
    private bool _clearShells;
    /// <summary>
    /// Set from the striking projectile just before ProjectileHit hooks run, so SplitOnHit can
    /// refuse to split a split shot.
    /// </summary>
    private bool _hitFromSplit;
    /// <summary>
    /// The director's cleared-wave count as last seen; NoteClearedWaves acts only when the two
    /// differ.
    /// </summary>
    private int _wavesCleared;

    public SimStatus Status { get; private set; } = SimStatus.Running;

    // The seed the run was drawn from.
    public ulong Seed => _rng.Seed;

    /// <summary>
    /// With no config, the default pack is used. Otherwise a pack is built around the config with
    /// no upgrades and default progression and enemies.
    /// </summary>
    public Sim(ulong seed, SimConfig? config = null)
        : this(seed, config is null ? ContentPack.Default : new ContentPack(
            config, UpgradeRegistry.Empty, ProgressionDef.Default, EnemyCatalogue.Default)) { }

    /// <summary>
    /// weapon is clamped into range. arena below zero lets each act draw its own arena; any other
    /// value pins every act to that one arena.
    /// </summary>
    public Sim(ulong seed, ContentPack content, int weapon = 0, int arena = -1)
    {
        _content = content;
        _config = content.Config;
        // Out-of-range choices are clamped rather than rejected: asking for weapon 9 with three
        // weapons gives index 2.
        _weaponIndex = Math.Clamp(weapon, 0, content.Weapons.Count - 1);
        _weapon = content.Weapons[_weaponIndex];
        _rng = new RunRng(seed);

        // The arena order is drawn first, from the arena stream, so the first
        // draw on it is stable.
        _arenaSequence = new int[content.Progression.Acts.Count];
        // The draw is made even when the arena is then overridden, so the arena stream is used the
        // same way in both cases.
        content.Arenas.DrawSequence(ref _rng.Stream(RngStream.Arena), _arenaSequence);
        if (arena >= 0)
        {
            // Clamped like the weapon: arena 7 with four arenas gives 3.
            var fixedArena = Math.Clamp(arena, 0, content.Arenas.Count - 1);
            for (var i = 0; i < _arenaSequence.Length; i++)
            {
                _arenaSequence[i] = fixedArena;
            }
        }

        // The first act's arena fixes the arena size and cover, which the hash below is built for.
        ArenaIndex = _arenaSequence[0];
        _arena = content.Arenas[ArenaIndex];
        _cover = content.Arenas.CoverFor(ArenaIndex);

        // The boss order is drawn right after, from its own stream, so the
        // first draw on that stream is stable however the other streams grow.
        _bossSequence = new int[content.Progression.Acts.Count];
        // Each act's boss index; SpawnBoss reads the entry for the current act.
        content.Bosses.DrawSequence(ref _rng.Stream(RngStream.Boss), _bossSequence);

        // One slot per possible enemy, so a blast can list every live enemy.
        _blast = new int[_config.EnemyCapacity];

        _enemies = new EnemyPool(_config.EnemyCapacity);
        _projectiles = new ProjectilePool(_config.ProjectileCapacity);
        _gems = new GemPool(_config.GemCapacity);
        _shells = new ShellPool(_config.ShellCapacity);
        // Room for 512 events per tick; Emit drops anything past that.
        _events = new SimEvent[512];

        // Sized for the first arena; BeginNextAct resets it whenever the arena changes.
        _enemyHash = new SpatialHash(_arena.Size, _config.HashCellSize, _config.EnemyCapacity);
        _hitMargin = content.Enemies.MaxRadius;

        // The director starts on act zero's waves, and BeginNextAct hands it each later act.
        _director = new WaveDirector(content.Director, content.Enemies,
            content.Progression.Acts[0].Waves);

        _damageByType = new float[content.Enemies.Count];
        _killsByType = new int[content.Enemies.Count];
        _offersByUpgrade = new int[content.Upgrades.Count];

        // Every hook point gets a list, so firing one never checks for null.
        var points = Enum.GetValues<HookKind>().Length;
        // Indexed by (int)HookKind, one list per enum value.
        _hooks = new List<ActiveHook>[points];
        for (var i = 0; i < points; i++)
        {
            _hooks[i] = new List<ActiveHook>();
        }

        // Card buffers hold exactly CardsOffered entries, the most one deal can produce.
        _stacks = new int[content.Upgrades.Count];
        _offeredIndices = new int[content.Progression.CardsOffered];
        _offeredCards = new UpgradeCard[content.Progression.CardsOffered];

        // The dealer's table is built once, here, from the registry.
        _dealer = new CardDealer(content.Upgrades, content.Progression, _weapon.Id);

        // The weapon's own hooks are in force from tick zero, and go with the
        // weapon rather than with the run.
        AddHooks(_weapon.Hooks, WeaponSource);

        // Bases must be set and stats recomputed before the player's health is read from MaxHealth
        // and before any fire or dodge tick counts are used.
        SetStatBases();
        RecomputeStats();
        // The run begins at the arena centre with full health.
        _playerPosition = _arena.Centre;
        _playerHealth = _stats[Stat.MaxHealth];
        // Threshold for reaching level 2, since _level starts at 1.
        _xpToNextLevel = content.Progression.XpForLevel(_level + 1);
    }

    /// <summary>
    /// Incremented at the start of each running Step, so the first simulated tick is 1.
    /// </summary>
    public int Tick { get; private set; }

    public ArenaDef Arena => _arena;

    // The arena now in play, and the run's arena for every act.
    public int ArenaIndex { get; private set; }

    public ReadOnlySpan<int> Arenas => _arenaSequence;

    /// <summary>
    /// One-based for display; _act itself is zero-based.
    /// </summary>
    public int Act => _act + 1;

    public int ActsCleared { get; private set; }

    // --- loop ---------------------------------------------------------------

    [HotPath]
    public SimStatus Step(in InputFrame input)
    {
        // Events are minted per tick, never held across one.
        _eventCount = 0;

        // A paused or finished run does not advance. Its event count was still reset above, so
        // Drain after such a call returns nothing.
        if (Status != SimStatus.Running)
        {
            return Status;
        }

        Tick++;

        // The director's clock moves before anything reads its phase or budget this tick.
        _director.Advance();

        // One hash build serves every query this tick: projectile hits,
        // bursts and separation.
        _enemyHash.Rebuild(_enemies.Position, _enemies.Count);
        // The player moves first, so this tick's shots leave from the new position. Projectiles
        // then move straight away, which includes the ones just fired.
        UpdatePlayer(input);
        UpdateWeapon(input);
        UpdateProjectiles();
        // Enemies killed by projectiles this tick already have health at or below zero and skip
        // their update.
        UpdateEnemies();
        UpdateShells();
        // A revive during this tick asked for the shells to go, which is only done here, after the
        // shell loop has finished.
        if (_clearShells)
        {
            _shells.Clear();
            _clearShells = false;
        }

        UpdateGems();
        // Tick hooks run after all movement and combat, so a pulse hits enemies where they ended
        // up.
        FireHooks(HookKind.Tick, _playerPosition, Vec2.Zero, 0f, -1);
        // Enemies spawned here first act on the next tick.
        UpdateSpawning();
        NoteClearedWaves();
        // Reaping comes before AdvanceAct, so a boss killed this tick already shows index -1 when
        // the act end is checked.
        ReapDead();
        AdvanceAct();

        return Status;
    }

    // --- state --------------------------------------------------------------

    public WorldSnapshot Snapshot() => new()
    {
        Tick = Tick,
        ArenaSize = _arena.Size,
        PlayerPosition = _playerPosition,
        PlayerVelocity = _playerVelocity,
        PlayerAim = _playerAim,
        PlayerHealth = _playerHealth,
        PlayerMaxHealth = _stats[Stat.MaxHealth],
        PlayerInvulnerable = IsInvulnerable,
        DodgeReadyFraction = DodgeReady,
        EnemyPositions = _enemies.Position.AsSpan(0, _enemies.Count),
        EnemyVelocities = _enemies.Velocity.AsSpan(0, _enemies.Count),
        EnemyHealth = _enemies.Health.AsSpan(0, _enemies.Count),
        EnemyIds = _enemies.Id.AsSpan(0, _enemies.Count),
        ProjectilePositions = _projectiles.Position.AsSpan(0, _projectiles.Count),
        ProjectileVelocities = _projectiles.Velocity.AsSpan(0, _projectiles.Count),
        GemPositions = _gems.Position.AsSpan(0, _gems.Count),
        CoverFrom = _cover.From,
        CoverTo = _cover.To,
        CoverRadii = _cover.Radius,
        EnemyTypes = _enemies.Type.AsSpan(0, _enemies.Count),
        EnemyStates = _enemies.State.AsSpan(0, _enemies.Count),
        EnemyMaxHealth = _enemies.MaxHealth.AsSpan(0, _enemies.Count),
        EnemyElites = _enemies.Elite.AsSpan(0, _enemies.Count),
        EnemyHeadings = _enemies.Heading.AsSpan(0, _enemies.Count),
        ShellPositions = _shells.Position.AsSpan(0, _shells.Count),
        ShellTargets = _shells.Target.AsSpan(0, _shells.Count),
        ShellVelocities = _shells.Velocity.AsSpan(0, _shells.Count),
        ShellBlastRadii = _shells.BlastRadius.AsSpan(0, _shells.Count),
        ShellTicksLeft = _shells.TicksLeft.AsSpan(0, _shells.Count),
        ShellDirect = _shells.Direct.AsSpan(0, _shells.Count),
        Level = _level,
        Xp = _xp,
        XpToNextLevel = _xpToNextLevel,
        OfferedCards = _offeredCards.AsSpan(0, _offeredCount),
        Act = _act + 1,
        BossIndex = _boss.Index,
        BossMaxHealth = _boss.MaxHealth,
        BossName = _boss.Index >= 0 ? _content.Bosses[_boss.Def].Name : "",
        BossKind = _boss.Index >= 0 ? _content.Bosses[_boss.Def].Kind : BossKind.Breaker,
        BossPhase = _boss.PhaseTwo ? 2 : 1,
        Telegraph = TelegraphKind,
        TelegraphCentre = TelegraphCentre,
        TelegraphDirection = TelegraphDirection,
        TelegraphRadius = TelegraphRadius,
        TelegraphArcCosine = TelegraphArcCosine,
        TelegraphWidth = TelegraphWidth,
        // The wind-up as the view draws it: how much of it has run.
        TelegraphProgress = _boss.ActionTicks > 0
            ? 1f - _boss.ActionLeft / (float)_boss.ActionTicks : 0f,
        Cracks = _cracks.AsSpan(0, _crackCount),
        CrackTicksLeft = _crackTicks.AsSpan(0, _crackCount),
        CrackRadius = _boss.CrackRadius,
        PodPositions = _podAt.AsSpan(0, _podCount),
        PodOrigins = _podFrom.AsSpan(0, _podCount),
        PodTicksLeft = _podTicks.AsSpan(0, _podCount),
        PodTotalTicks = _podTotal.AsSpan(0, _podCount),
        PodHealth = _podHealth.AsSpan(0, _podCount),
        PodStates = _podPhase.AsSpan(0, _podCount),
        PodRadius = PodTuning.SeedRadius,
        PodBodyRadius = PodTuning.SeedPodRadius,
        PodMaxHealth = PodTuning.SeedPodHealth,
    };

    // Where the ground is about to be marked: the lance from where it was
    // drawn, everything else from the boss.
    private Vec2 TelegraphCentre => _boss.Index < 0 ? Vec2.Zero
        : _boss.Action is BossAction.Lance or BossAction.Sweeping
            ? _boss.LanceOrigin
            : _enemies.Position[_boss.Index];

    /// <summary>
    /// While the lance sweeps, the bearing is turned by the same formula SweepLance uses, so the
    /// drawn shaft matches the one that hits. Example: 1.2 radians of sweep with 15 of 30 ticks
    /// left and SweepSign -1 gives -0.6. ActionTicks is set from LanceSweepTicks, which is positive
    /// whenever Sweeping is entered.
    /// </summary>
    private Vec2 TelegraphDirection => _boss.Index < 0
        || _boss.Action != BossAction.Sweeping
            ? _boss.Locked
            : _boss.Locked.Rotated(
                _content.Bosses[_boss.Def].Tuning.LanceSweepRadians
                * (1f - (float)_boss.ActionLeft / _boss.ActionTicks) * _boss.SweepSign);

    // Each shape's width: a cone's reach travels in TelegraphRadius, a
    // line's breadth in this, a burst's radius in neither.
    private float TelegraphWidth
    {
        // Zero whenever the shape has no breadth of its own.
        get
        {
            // With no boss there is nothing to mark, and the boss def must not be read.
            if (_boss.Index < 0)
            {
                return 0f;
            }

            // The dash corridor is as wide as the dash's hit radius, and the lance's band as wide
            // as its shaft.
            var tuning = _content.Bosses[_boss.Def].Tuning;
            return _boss.Action switch
            {
                BossAction.Crouch => tuning.DashRadius,
                BossAction.Lance or BossAction.Sweeping => tuning.LanceWidth,
                BossAction.Carpet => tuning.SeedRadius,
                _ => 0f,
            };
        }
    }

    /// <summary>
    /// With no boss this falls back to default tuning, so pod sizes read as zero. Pods are cleared
    /// when the boss is removed in any case.
    /// </summary>
    private BossTuning PodTuning => _boss.Index >= 0
        ? _content.Bosses[_boss.Def].Tuning : default;

    // What the ground is about to be marked with.
    private BossTelegraph TelegraphKind => _boss.Index < 0 ? BossTelegraph.None
        : _boss.Action switch
        {
            BossAction.Slam => BossTelegraph.Slam,
            BossAction.Sweep => BossTelegraph.Sweep,
            BossAction.Fissure => BossTelegraph.Fissure,
            BossAction.Lunge => BossTelegraph.Lunge,
            BossAction.Crouch => BossTelegraph.Crouch,
            BossAction.Cut => BossTelegraph.Cut,
            BossAction.Plant => BossTelegraph.Plant,
            BossAction.Lance => BossTelegraph.Lance,
            BossAction.Sweeping => BossTelegraph.Sweeping,
            BossAction.Seed => BossTelegraph.Seed,
            BossAction.Carpet => BossTelegraph.Carpet,
            _ => BossTelegraph.None,
        };

    // The mark's reach, whatever its shape.
    private float TelegraphRadius
    {
        // Distance from TelegraphCentre to the far edge of the mark.
        get
        {
            if (_boss.Index < 0)
            {
                return 0f;
            }

            // The line reaches its last crack: spacing 60 with 5 cracks marks 300 units, the fifth
            // crack's distance.
            var tuning = _content.Bosses[_boss.Def].Tuning;
            return _boss.Action switch
            {
                BossAction.Slam => tuning.SlamRadius,
                BossAction.Sweep => tuning.SweepRange,
                BossAction.Fissure => tuning.FissureSpacing * tuning.FissureCount,
                BossAction.Lunge => tuning.LungeDistance,
                BossAction.Crouch => tuning.DashDistance,
                BossAction.Cut => tuning.CutRange,
                BossAction.Lance or BossAction.Sweeping => tuning.LanceRange,
                BossAction.Seed => tuning.SeedSpread,
                BossAction.Carpet => tuning.CarpetSpacing * tuning.CarpetCount,
                _ => 0f,
            };
        }
    }

    // An arc's facing, as the cosine it is measured against.
    private float TelegraphArcCosine
    {
        // Zero for every action that is not an arc.
        get
        {
            if (_boss.Index < 0)
            {
                return 0f;
            }

            var tuning = _content.Bosses[_boss.Def].Tuning;
            // SwingArc hits when the player's direction has at least this dot product with the
            // locked facing. A cosine of 0.5 is a 120-degree cone.
            return _boss.Action switch
            {
                BossAction.Sweep => tuning.SweepArcCosine,
                BossAction.Cut => tuning.CutArcCosine,
                _ => 0f,
            };
        }
    }

    // Everything that happened this tick. Valid only until the next Step().
    public ReadOnlySpan<SimEvent> Drain() => _events.AsSpan(0, _eventCount);

    // 64-bit FNV-1a over the state that decides the next tick.
    public ulong StateHash()
    {
        // The 64-bit FNV offset basis. Every Mix below folds into it in a fixed order, so
        // reordering or adding a field changes every hash.
        var hash = 1469598103934665603UL;

        Mix(ref hash, (ulong)Tick);
        Mix(ref hash, (ulong)Status);
        Mix(ref hash, (ulong)ArenaIndex);
        Mix(ref hash, (ulong)_act);
        Mix(ref hash, (ulong)_director.Clock);
        // Shifted by one so that "no boss" mixes in as 0.
        Mix(ref hash, (ulong)(_boss.Index + 1));
        Mix(ref hash, (ulong)_boss.Action);
        // ActionLeft and the crack count stand in for the boss fight's progress; the rest of
        // BossFight is not mixed in.
        Mix(ref hash, (ulong)_boss.ActionLeft);
        Mix(ref hash, (ulong)_crackCount);
        // Knockback is mixed in because it decides the player's next position.
        MixVec(ref hash, _playerKnockback);
        MixVec(ref hash, _playerPosition);
        MixVec(ref hash, _playerVelocity);
        MixFloat(ref hash, _playerHealth);
        Mix(ref hash, (ulong)_level);
        MixFloat(ref hash, _xp);
        Mix(ref hash, (ulong)_gems.Count);
        Mix(ref hash, (ulong)_dodgeTicksLeft);
        Mix(ref hash, (ulong)_dodgeCooldownLeft);
        Mix(ref hash, (ulong)_invulnerableTicks);
        Mix(ref hash, (ulong)_enemies.Count);

        // Enemies are mixed in pool order, so the same enemies stored in different slots hash
        // differently.
        for (var i = 0; i < _enemies.Count; i++)
        {
            MixVec(ref hash, _enemies.Position[i]);
            MixFloat(ref hash, _enemies.Health[i]);
            Mix(ref hash, (ulong)_enemies.Type[i]);
            Mix(ref hash, (ulong)_enemies.State[i]);
            Mix(ref hash, (ulong)_enemies.Timer[i]);
        }

        // Only projectile positions are mixed in here.
        Mix(ref hash, (ulong)_projectiles.Count);
        for (var i = 0; i < _projectiles.Count; i++)
        {
            MixVec(ref hash, _projectiles.Position[i]);
        }

        Mix(ref hash, (ulong)_shells.Count);
        for (var i = 0; i < _shells.Count; i++)
        {
            MixVec(ref hash, _shells.Position[i]);
            Mix(ref hash, (ulong)_shells.TicksLeft[i]);
        }

        return hash;
    }

    /// <summary>
    /// Takes one whole value per step: xor it in, then multiply by the 64-bit FNV prime.
    /// </summary>
    private static void Mix(ref ulong hash, ulong value)
    {
        hash ^= value;
        hash *= 1099511628211UL;
    }

    /// <summary>
    /// Uses the raw bit pattern, so 0 and -0, or two NaNs with different bits, hash differently.
    /// </summary>
    private static void MixFloat(ref ulong hash, float value) =>
        Mix(ref hash, BitConverter.SingleToUInt32Bits(value));

    private static void MixVec(ref ulong hash, Vec2 value)
    {
        MixFloat(ref hash, value.X);
        MixFloat(ref hash, value.Y);
    }

    // --- upgrades -----------------------------------------------------------

    public int Level => _level;
    public float Xp => _xp;
    public float XpToNextLevel => _xpToNextLevel;
    public int GemCount => _gems.Count;
    public ReadOnlySpan<UpgradeCard> OfferedCards => _offeredCards.AsSpan(0, _offeredCount);
    /// <summary>
    /// True in both pause states that hold a card offer.
    /// </summary>
    public bool AwaitingChoice => Status is SimStatus.AwaitingUpgrade or SimStatus.AwaitingBossReward;
    public ReadOnlySpan<int> UpgradeStacks => _stacks;
    public float StatValue(Stat stat) => _stats[stat];

    // Takes one offered card. Must be offered and legal; anything else is a
    // mistake by the caller and surfaces as such.
    public void ChooseUpgrade(int cardIndex)
    {
        // Calling this while running, won or dead throws instead of being ignored.
        if (Status is not (SimStatus.AwaitingUpgrade or SimStatus.AwaitingBossReward))
        {
            throw new InvalidOperationException("No upgrade is on offer.");
        }

        // cardIndex selects a position in the offer, not an upgrade index.
        if (cardIndex < 0 || cardIndex >= _offeredCount)
        {
            throw new ArgumentOutOfRangeException(nameof(cardIndex),
                cardIndex, $"Only {_offeredCount} cards were offered.");
        }

        // The card position is mapped to its upgrade index.
        var index = _offeredIndices[cardIndex];
        var def = _content.Upgrades[index];

        _stacks[index]++;
        // Records the tick and the level at which the upgrade was taken.
        _taken.Add(new TakenUpgrade(index, def.Id, Tick, _level));

        // Taken before the modifiers change it, so the rise in MaxHealth can be healed.
        var previousMax = _stats[Stat.MaxHealth];

        // Modifiers only accumulate, and RecomputeStats applies the whole list each time.
        foreach (var modifier in def.Modifiers)
        {
            _modifiers.Add(modifier);
        }

        // The upgrade's index becomes the source id of its hooks.
        AddHooks(def.Hooks, index);
        RecomputeStats();

        // Raising the maximum heals by the difference.
        _playerHealth += MathF.Max(0f, _stats[Stat.MaxHealth] - previousMax);

        // Read before the status resets, because the reset erases which kind of offer this was.
        // The line above raises health by exactly the rise: MaxHealth going from 100 to 120 heals
        // 20.
        var fromBoss = Status == SimStatus.AwaitingBossReward;
        // The offer is spent, so OfferedCards becomes empty.
        _offeredCount = 0;
        Status = SimStatus.Running;

        // Taking a boss reward is what starts the next act.
        if (fromBoss)
        {
            // The next act begins once the boss reward is taken.
            BeginNextAct();
        }

        // XP kept coming in while the run was paused, but no level resolved. Example: 150 XP
        // against a threshold of 100 gives another level and possibly another offer immediately.
        ResolvePendingLevels();
    }

    private void AddHooks(IReadOnlyList<HookDef> hooks, int sourceId)
    {
        for (var i = 0; i < hooks.Count; i++)
        {
            var hook = hooks[i];
            // Hooks are filed by their point and appended, so they fire in the order they were
            // taken; the weapon's come first.
            _hooks[(int)hook.On].Add(new ActiveHook(hook.Effect, hook.Params, sourceId));
        }
    }

    // Runs every hook on one point. A point never fires inside itself, so an
    // effect that triggers its own point does not recurse.
    [HotPath]
    private void FireHooks(HookKind kind, Vec2 position, Vec2 direction, float value, int subject)
    {
        // Every point has a list, so no null check is needed.
        var hooks = _hooks[(int)kind];
        var bit = 1 << (int)kind;
        // Different points may still nest. A ProjectileHit explosion kills an enemy, and Kill
        // fires EnemyKilled hooks inside it. A point that is already running is skipped.
        if (hooks.Count == 0 || (_insideHooks & bit) != 0)
        {
            return;
        }

        _insideHooks |= bit;
        // The span views the list's own storage. Hooks are only ever added in the constructor and
        // ChooseUpgrade, never while hooks are firing.
        var active = CollectionsMarshal.AsSpan(hooks);

        for (var i = 0; i < active.Length; i++)
        {
            // What P0, P1 and P2 mean depends on which effect reads them.
            var parameters = active[i].Params;
            switch (active[i].Effect)
            {
                case EffectId.EchoRepeat:
                    EchoRepeat(parameters);
                    break;
                case EffectId.ExplodeOnHit:
                    ExplodeOnHit(parameters, position, subject);
                    break;
                case EffectId.LifestealOnKill:
                    LifestealOnKill(parameters);
                    break;
                case EffectId.ChainToNearby:
                    ChainToNearby(parameters, position, subject);
                    break;
                case EffectId.HealthCostPerShot:
                    HealthCostPerShot(parameters);
                    break;
                case EffectId.PulseAroundPlayer:
                    PulseAroundPlayer(parameters);
                    break;
                case EffectId.SplitOnHit:
                    SplitOnHit(parameters, position, direction, value);
                    break;
                case EffectId.EmpowerAfterHit:
                    EmpowerAfterHit(parameters);
                    break;
                case EffectId.EscalateOnWaveCleared:
                    // Additive per clear: P0 of 0.1 over three waves gives DamageNow times 1.3.
                    _escalation += parameters.P0;
                    break;
                case EffectId.ResetEscalation:
                    _escalation = 0f;
                    break;
                case EffectId.HealOnWaveCleared:
                    HealOnWaveCleared(parameters);
                    break;
                case EffectId.ImmuneToContactAtSpeed:
                    ImmuneToContactAtSpeed(parameters);
                    break;
                case EffectId.BurstOnDodgeEnd:
                    BurstOnDodgeEnd(parameters);
                    break;
                case EffectId.ReviveOnLethalHit:
                    ReviveOnLethalHit(parameters);
                    break;
            }
        }

        // The point can fire again on its next trigger.
        _insideHooks &= ~bit;
    }

    // --- effects ------------------------------------------------------------

    [HotPath]
    private void EchoRepeat(in EffectParams parameters)
    {
        // Fires every P0-th volley; a P0 below 1 counts as every volley. With P0 of 3, volleys 3,
        // 6 and 9 get an extra volley at damage scale P1.
        var every = Math.Max(1, (int)parameters.P0);
        if (_volleysFired % every != 0)
        {
            return;
        }

        FireVolley(parameters.P1);
    }

    [HotPath]
    private void PulseAroundPlayer(in EffectParams parameters)
    {
        // Keyed to the global tick, so with P2 of 30 it fires on ticks 30, 60, 90 and so on,
        // however long ago it was taken.
        var every = Math.Max(1, (int)parameters.P2);
        if (Tick % every != 0)
        {
            return;
        }

        BurstOnEnemies(_playerPosition, parameters.P0, DamageNow * parameters.P1);
    }

    [HotPath]
    private void ExplodeOnHit(in EffectParams parameters, Vec2 centre, int alreadyHit)
    {
        // P0 is the blast radius and P1 its damage as a fraction of DamageNow.
        var radius = parameters.P0;
        var damage = DamageNow * parameters.P1;

        Emit(SimEventKind.Explosion, centre, Vec2.Zero, radius);

        // The hash compares centres, so the query is padded by the largest enemy radius. The exact
        // edge test follows below.
        var found = _enemyHash.Query(_enemies.Position, centre, radius + _content.Enemies.MaxRadius, _blast);
        for (var i = 0; i < found; i++)
        {
            var enemy = _blast[i];
            // The enemy the shot itself hit is spared, so it is not hurt twice by one hit.
            if (enemy == alreadyHit || _enemies.Health[enemy] <= 0f)
            {
                continue;
            }

            var reach = radius + _enemies.Radius[enemy];
            if (_enemies.Position[enemy].DistanceSquaredTo(centre) > reach * reach)
            {
                continue;
            }

            HurtEnemy(enemy, damage, Vec2.Zero);
        }
    }

    // Heals per kill, capped per one-second window.
    [HotPath]
    private void LifestealOnKill(in EffectParams parameters)
    {
        // A new window opens once a full second has passed since the last one began.
        if (Tick - _healWindowStart >= Ticks.PerSecond)
        {
            _healWindowStart = Tick;
            _healedThisWindow = 0f;
        }

        // P0 is the heal per kill and P1 the cap per window. With P0 of 3 and P1 of 5, kills in
        // one window heal 3, then 2, then nothing.
        var room = parameters.P1 - _healedThisWindow;
        var max = _stats[Stat.MaxHealth];
        // A dead player is never healed back.
        if (room <= 0f || _playerHealth >= max || _playerHealth <= 0f)
        {
            return;
        }

        var heal = MathF.Min(MathF.Min(parameters.P0, room), max - _playerHealth);
        _playerHealth += heal;
        _healedThisWindow += heal;
    }

    [HotPath]
    private void ChainToNearby(in EffectParams parameters, Vec2 from, int alreadyHit)
    {
        // P0 jumps (at least one), P1 the range from the last enemy struck, and P2 damage as a
        // fraction of DamageNow.
        var jumps = Math.Max(1, (int)parameters.P0);
        var range = parameters.P1;
        var damage = DamageNow * parameters.P2;
        var previous = alreadyHit;
        var at = from;

        for (var i = 0; i < jumps; i++)
        {
            // Only the previous enemy and the original are excluded, so a chain may bounce back: O
            // to A to B and then to A again.
            var next = NearestOtherThan(at, range, previous, alreadyHit);
            if (next < 0)
            {
                return;
            }

            var to = _enemies.Position[next];
            Emit(SimEventKind.Chained, at, (to - at).Normalized(default), damage);
            HurtEnemy(next, damage, Vec2.Zero);
            previous = next;
            at = to;
        }
    }

    [HotPath]
    private int NearestOtherThan(Vec2 from, float range, int previous, int origin)
    {
        // The query is padded by the largest enemy radius, but the range check below uses centre
        // distance only.
        var found = _enemyHash.Query(_enemies.Position, from, range + _content.Enemies.MaxRadius, _blast);
        var best = -1;
        var bestSquared = float.MaxValue;

        for (var i = 0; i < found; i++)
        {
            var enemy = _blast[i];
            if (enemy == previous || enemy == origin || _enemies.Health[enemy] <= 0f)
            {
                continue;
            }

            var distanceSquared = _enemies.Position[enemy].DistanceSquaredTo(from);
            // A strict less-than, so on a tie the enemy found first in query order wins.
            if (distanceSquared < bestSquared && distanceSquared <= range * range)
            {
                bestSquared = distanceSquared;
                best = enemy;
            }
        }

        return best;
    }

    // Two split shots off a hit, never off a split shot's own hit.
    [HotPath]
    private void SplitOnHit(in EffectParams parameters, Vec2 at, Vec2 heading, float landed)
    {
        // A split shot's hit never splits again, and a hit with no heading has no direction to
        // split from.
        if (_hitFromSplit || heading.LengthSquared <= 0f)
        {
            return;
        }

        // P0 scales the damage that landed, and P1 is the angle in degrees each way from the
        // heading.
        var damage = landed * parameters.P0;
        var angle = parameters.P1 * MathF.PI / 180f;
        var speed = _stats[Stat.ProjectileSpeed];

        // Split shots carry the split flag and no pierce, and they live as long as a normal shot.
        _projectiles.Add(at, heading.Rotated(angle) * speed, damage, _projectileLifetimeTicks, 0, true);
        _projectiles.Add(at, heading.Rotated(-angle) * speed, damage, _projectileLifetimeTicks, 0, true);
    }

    [HotPath]
    private void EmpowerAfterHit(in EffectParams parameters)
    {
        // Lasts as long as hit invulnerability. A new trigger overwrites both the scale and the
        // end tick.
        _empowerScale = parameters.P0;
        _empoweredUntil = Tick + _hitInvulnerableTicks;
    }

    [HotPath]
    private void HealOnWaveCleared(in EffectParams parameters)
    {
        // Only a living player below maximum is healed, and never past the maximum.
        var max = _stats[Stat.MaxHealth];
        if (_playerHealth <= 0f || _playerHealth >= max)
        {
            return;
        }

        _playerHealth = MathF.Min(max, _playerHealth + parameters.P0);
    }

    [HotPath]
    private void ImmuneToContactAtSpeed(in EffectParams parameters)
    {
        // Changes only contact damage that is on its way in.
        if (_incomingKind != DamageKind.Contact)
        {
            return;
        }

        // P0 is a fraction of move speed. Example: speed 200 and P0 of 0.8 set the bar at 160, so
        // moving at 170 cancels the contact hit. Dodge velocity counts too.
        var threshold = _stats[Stat.MoveSpeed] * parameters.P0;
        if (_playerVelocity.LengthSquared >= threshold * threshold)
        {
            _incomingDamage = 0f;
        }
    }

    // Once per act, a lethal hit is cancelled and the player comes back.
    [HotPath]
    private void ReviveOnLethalHit(in EffectParams parameters)
    {
        // A hit counts as lethal when it is at least the current health. An earlier DamageIncoming
        // hook may already have lowered _incomingDamage.
        if (_revivedThisAct || _incomingDamage < _playerHealth)
        {
            return;
        }

        _revivedThisAct = true;
        _incomingDamage = 0f;
        // The player comes back on P0 health, never less than 1.
        _playerHealth = MathF.Max(1f, parameters.P0);
        _invulnerableTicks = _hitInvulnerableTicks;
        // Enemy shells are cleared too, and this is deferred to Step.
        _clearShells = true;
        Emit(SimEventKind.Revived, _playerPosition, Vec2.Zero, _playerHealth);
    }

    [HotPath]
    private void BurstOnDodgeEnd(in EffectParams parameters)
    {
        // P0 is the radius and P1 damage as a fraction of DamageNow. P2 is how far enemies are
        // pushed.
        var radius = parameters.P0;
        var damage = DamageNow * parameters.P1;

        // How far a unit of knockback carries before it decays away, so the
        // push is given in distance.
        var carry = _config.KnockbackSpeed * Ticks.Dt / MathF.Max(_config.KnockbackDecayFraction, 1e-4f);
        // A unit of knockback decays geometrically, so it carries KnockbackSpeed times Dt, divided
        // by the decay fraction. Example: 600, 1/60 and 0.2 carry 50 units, so P2 of 100 becomes a
        // push of 2. Resistant enemies still cap it in Shove.
        var push = parameters.P2 / MathF.Max(carry, 1e-4f);

        Emit(SimEventKind.Explosion, _playerPosition, Vec2.Zero, radius);

        var found = _enemyHash.Query(_enemies.Position, _playerPosition, radius + _content.Enemies.MaxRadius, _blast);
        for (var i = 0; i < found; i++)
        {
            var enemy = _blast[i];
            if (_enemies.Health[enemy] <= 0f)
            {
                continue;
            }

            var offset = _enemies.Position[enemy] - _playerPosition;
            var reach = radius + _enemies.Radius[enemy];
            if (offset.LengthSquared > reach * reach)
            {
                continue;
            }

            // Pushes outward from the player. An enemy sitting exactly on the player is pushed
            // along the aim.
            HurtEnemy(enemy, damage, offset.Normalized(_playerAim) * push);
        }
    }

    [HotPath]
    private void HealthCostPerShot(in EffectParams parameters)
    {
        // Never drops health below 1, so shooting cannot kill. It bypasses HurtPlayer, so armour,
        // invulnerability and damage hooks do not apply.
        _playerHealth = MathF.Max(1f, _playerHealth - parameters.P0);
    }

    // --- levels and stats ---------------------------------------------------

    [HotPath]
    private void UpdateGems()
    {
        // Gems inside the pickup radius drift toward the player. Only those inside the smaller
        // collect radius are taken.
        var pickup = _stats[Stat.PickupRadius];
        var pickupSquared = pickup * pickup;
        var collectSquared = _config.GemCollectRadius * _config.GemCollectRadius;
        var multiplier = _stats[Stat.XpMultiplier];

        // Runs backwards, so removing a gem never moves one that is still to be visited.
        for (var i = _gems.Count - 1; i >= 0; i--)
        {
            var toPlayer = _playerPosition - _gems.Position[i];
            var distanceSquared = toPlayer.LengthSquared;

            if (distanceSquared <= collectSquared)
            {
                var value = _gems.Value[i] * multiplier;
                Emit(SimEventKind.GemCollected, _gems.Position[i], Vec2.Zero, value);
                _gems.RemoveAt(i);
                // A level-up here can pause the run, but the loop still collects the gems left in
                // range this tick.
                GainXp(value);
            }
            else if (distanceSquared <= pickupSquared)
            {
                // Pulled at a constant speed, whatever the distance.
                _gems.Position[i] += toPlayer.Normalized(default) * _config.GemAttractSpeed * Ticks.Dt;
            }
        }
    }

    private void GainXp(float amount)
    {
        // Every XP source passes through here, so levels resolve straight away unless the run is
        // paused.
        _xp += amount;
        ResolvePendingLevels();
    }

    // One level at a time: each one deals cards and waits for a choice.
    private void ResolvePendingLevels()
    {
        // Takes one level at a time. A deal that offers cards pauses the run and ends the loop. A
        // deal that offers none leaves it running, so the next threshold is checked at once.
        while (Status == SimStatus.Running && _xp >= _xpToNextLevel)
        {
            _xp -= _xpToNextLevel;
            _level++;
            _xpToNextLevel = _content.Progression.XpForLevel(_level + 1);
            Emit(SimEventKind.LevelUp, _playerPosition, Vec2.Zero, _level);

            // Cards draw from their own stream, so the deals do not shift the other streams.
            _offeredCount = _dealer.Deal(ref _rng.Stream(RngStream.Cards), _level, _stacks, _offeredIndices);
            for (var i = 0; i < _offeredCount; i++)
            {
                _offersByUpgrade[_offeredIndices[i]]++;
                var def = _content.Upgrades[_offeredIndices[i]];
                _offeredCards[i] = new UpgradeCard(_offeredIndices[i], def.Id, def.Name,
                    def.Description, def.Rarity, def.Category);
            }

            if (_offeredCount > 0)
            {
                Status = SimStatus.AwaitingUpgrade;
            }
        }
    }

    /// <summary>
    /// The weapon sets the shooting stats and the config sets the player's.
    /// </summary>
    private void SetStatBases()
    {
        _stats.SetBase(Stat.Damage, _weapon.Damage);
        _stats.SetBase(Stat.FireRate, _weapon.ShotsPerSecond);
        _stats.SetBase(Stat.ProjectileSpeed, _weapon.ProjectileSpeed);
        _stats.SetBase(Stat.ProjectileCount, _weapon.ProjectileCount);
        _stats.SetBase(Stat.ProjectileLifetime, _weapon.LifetimeSeconds);
        _stats.SetBase(Stat.Pierce, _weapon.Pierce);
        _stats.SetBase(Stat.Spread, _weapon.SpreadRadians);
        _stats.SetBase(Stat.BlastRadius, _weapon.BlastRadius);
        _stats.SetBase(Stat.MoveSpeed, _config.MoveSpeed);
        _stats.SetBase(Stat.MaxHealth, _config.PlayerMaxHealth);
        _stats.SetBase(Stat.DodgeCooldown, _config.DodgeCooldownSeconds);
        _stats.SetBase(Stat.PickupRadius, _config.PickupRadius);
        _stats.SetBase(Stat.XpMultiplier, 1f);
        _stats.SetBase(Stat.Armour, 0f);
        _stats.SetBase(Stat.DodgeDistance, _config.DodgeDistance);
        _stats.SetBase(Stat.DodgeInvulnerability, _config.DodgeInvulnerableSeconds);
        _stats.SetBase(Stat.HitInvulnerability, _config.HitInvulnerableSeconds);
    }

    // The stats, and every tick count derived from them.
    private void RecomputeStats()
    {
        _stats.Recompute(CollectionsMarshal.AsSpan(_modifiers));
        // Rounded to whole ticks and at least 1; fire rates below 0.01 count as 0.01. At 60 ticks
        // a second, 4 shots a second gives 15 ticks.
        _fireIntervalTicks = Math.Max(1, (int)MathF.Round(Ticks.PerSecond / MathF.Max(_stats[Stat.FireRate], 0.01f)));
        _dodgeCooldownTicks = Math.Max(0, Ticks.FromSeconds(_stats[Stat.DodgeCooldown]).Value);
        _projectileLifetimeTicks = Math.Max(1, Ticks.FromSeconds(_stats[Stat.ProjectileLifetime]).Value);
        // Capped at the dodge's length, because IsInvulnerable counts it from the dodge's start. A
        // larger value would make the threshold negative and the player invulnerable between
        // dodges. Example: a 12-tick dodge with 4 ticks of invulnerability covers the ticks with
        // more than 8 left.
        _dodgeInvulnerableTicks = Math.Clamp(Ticks.FromSeconds(_stats[Stat.DodgeInvulnerability]).Value,
            0, _config.DodgeDurationTicks);
        _hitInvulnerableTicks = Math.Max(0, Ticks.FromSeconds(_stats[Stat.HitInvulnerability]).Value);
    }

    // --- acts ---------------------------------------------------------------

    private void AdvanceAct()
    {
        // Nothing about acts changes until the director reaches its boss phase.
        if (_director.Phase != WavePhase.Boss)
        {
            return;
        }

        // Spawned only becomes true once the pool accepts the boss. A full pool therefore leaves
        // it false, and the spawn is tried again next tick.
        if (!_boss.Spawned)
        {
            SpawnBoss();
            return;
        }

        // A death or a choice earlier in the tick stands; the act ends once
        // the run goes on.
        if (_boss.Index >= 0 || Status != SimStatus.Running)
        {
            return;
        }

        // Reached with the boss reaped and the run going. If the floor sweep paused the run, this
        // same call comes back after the card is chosen and then finds no gems left.
        EndAct();
    }

    // The boss is down: the floor is swept, and the run is won or moves on.
    // A level the sweep brings deals its cards first, and the act ends after.
    private void EndAct()
    {
        // Collecting the gems can level the player. That offer is dealt first, and the act ends on
        // a later tick.
        SweepFloor();
        if (Status != SimStatus.Running)
        {
            return;
        }

        _enemies.Clear();
        _projectiles.Clear();
        _shells.Clear();
        // Rebuilt as empty, so queries later this tick find none of the cleared enemies.
        _enemyHash.Rebuild(_enemies.Position, 0);

        // Every act up to and including this one is cleared.
        ActsCleared = _act + 1;
        Emit(SimEventKind.BossKilled, _playerPosition, Vec2.Zero, BossesKilled);
        Emit(SimEventKind.ActCleared, _playerPosition, Vec2.Zero, ActsCleared);

        // Beating the last act's boss wins the run and offers no reward.
        if (_act + 1 >= _content.Progression.Acts.Count)
        {
            Status = SimStatus.PlayerWon;
            Emit(SimEventKind.PlayerWon, _playerPosition, Vec2.Zero, ActsCleared);
            return;
        }

        // The reward pauses the run, and ChooseUpgrade then starts the next act.
        OfferBossReward();
        if (Status == SimStatus.AwaitingBossReward)
        {
            return;
        }

        // The dealer had nothing to offer, so the run moves straight on.
        BeginNextAct();
    }

    private void BeginNextAct()
    {
        _act++;
        // The arena and cover change together, and the hash is reset to the new size before
        // anything queries it.
        ArenaIndex = _arenaSequence[_act];
        _arena = _content.Arenas[ArenaIndex];
        _cover = _content.Arenas.CoverFor(ArenaIndex);
        _enemyHash.Reset(_arena.Size);

        // The player is recentred and stopped, and any dodge in progress is cut off. The dodge
        // cooldown and invulnerability carry over.
        _playerPosition = _arena.Centre;
        _playerVelocity = Vec2.Zero;
        _playerKnockback = Vec2.Zero;
        _dodgeTicksLeft = 0;
        _revivedThisAct = false;

        // A fresh fight with Spawned false, so the next boss phase spawns this act's boss.
        _boss = new BossFight { Index = -1 };
        // The director switches to this act's waves.
        _director.BeginAct(_content.Progression.Acts[_act].Waves);
        Emit(SimEventKind.ActStarted, _playerPosition, Vec2.Zero, _act + 1);
    }

    // Every gem left on the floor is collected at once.
    private void SweepFloor()
    {
        // One GainXp for the whole total, so levels resolve once all gems are counted.
        var multiplier = _stats[Stat.XpMultiplier];
        var total = 0f;

        for (var i = 0; i < _gems.Count; i++)
        {
            var value = _gems.Value[i] * multiplier;
            Emit(SimEventKind.GemCollected, _gems.Position[i], Vec2.Zero, value);
            total += value;
        }

        _gems.Clear();
        if (total > 0f)
        {
            GainXp(total);
        }
    }

    // Dead enemies leave the pool last to first; the boss's slot follows the
    // swap.
    private void ReapDead()
    {
        // Runs backwards, so the swap-removal never brings an unvisited enemy into a visited slot.
        for (var i = _enemies.Count - 1; i >= 0; i--)
        {
            if (_enemies.Health[i] > 0f)
            {
                continue;
            }

            // Elites are given back to the budget at their higher cost.
            _director.NoteRemoved(_enemies.Type[i], CostOf(_enemies.Elite[i]));
            // Checked while the dead enemy is still in slot i, so the boss is recognised by its
            // own index.
            NoteBossRemoved(i);
            _enemies.RemoveAt(i);
            // After removal, the enemy that was last, at index Count, now sits in i. If i was
            // itself last, from equals i and nothing changes.
            NoteBossMoved(_enemies.Count, i);
        }
    }

    [HotPath]
    private void NoteClearedWaves()
    {
        // Several waves cleared in one tick produce a single event and a single hook call,
        // carrying the new total.
        if (_director.WavesCleared == _wavesCleared)
        {
            return;
        }

        _wavesCleared = _director.WavesCleared;
        Emit(SimEventKind.WaveCleared, _playerPosition, Vec2.Zero, _wavesCleared);
        FireHooks(HookKind.WaveCleared, _playerPosition, Vec2.Zero, _wavesCleared, -1);
    }

    // --- introspection ------------------------------------------------------

    public int EnemyCount => _enemies.Count;
    public int ProjectileCount => _projectiles.Count;
    public float PlayerHealth => _playerHealth;
    public int ShellCount => _shells.Count;
    public float SpentBudget => _director.SpentBudget;
    /// <summary>
    /// The budget the director allows at its current clock, next to what it has spent.
    /// </summary>
    public float SpawnBudget => _content.Director.BudgetAtTick(_director.Clock);
    public WavePhase WavePhase => _director.Phase;
    public int WaveClock => _director.Clock;

    // The boss order: one chosen boss per act, in order.
    public ReadOnlySpan<int> Bosses => _bossSequence;

    public int LastDamageType => _lastDamageType;
    public ReadOnlySpan<float> DamageByType => _damageByType;
    public int Kills { get; private set; }
    public ReadOnlySpan<int> KillsByType => _killsByType;
    public IReadOnlyList<TakenUpgrade> UpgradesTaken => _taken;
    public ReadOnlySpan<int> OffersByUpgrade => _offersByUpgrade;

    // Everything a run's record needs, gathered after the fact.
    public RunResult Result() => new(
        _rng.Seed, _content.Hash, Tick, Status, _level, _xp, Kills,
        (int[])_killsByType.Clone(), (float[])_damageByType.Clone(), (int[])_offersByUpgrade.Clone(),
        Status == SimStatus.PlayerDead ? _lastDamageType : -1,
        _taken.ToArray(), (int[])_arenaSequence.Clone(), ActsCleared);

    // World-space accessors.
    public Vec2 PlayerPosition => _playerPosition;
    public Vec2 PlayerVelocity => _playerVelocity;

    // --- player -------------------------------------------------------------

    public bool IsInvulnerable => _invulnerableTicks > 0
        || _dodgeTicksLeft > _config.DodgeDurationTicks - _dodgeInvulnerableTicks;

    [HotPath]
    private void UpdatePlayer(in InputFrame input)
    {
        // Both cooldowns tick down before the dodge input is read, so a dodge can start on the
        // tick its cooldown reaches zero.
        if (_dodgeCooldownLeft > 0)
        {
            _dodgeCooldownLeft--;
        }

        if (_invulnerableTicks > 0)
        {
            _invulnerableTicks--;
        }

        // Input is capped at length 1, so diagonals are no faster than straight moves.
        var desired = input.Move.LimitLength(1f);
        // A zero aim keeps the previous aim.
        _playerAim = input.Aim.Normalized(_playerAim);

        // A new dodge needs the last one over and its cooldown spent.
        if (input.Dodge && _dodgeTicksLeft <= 0 && _dodgeCooldownLeft <= 0)
        {
            _dodgeTicksLeft = _config.DodgeDurationTicks;
            _dodgeCooldownLeft = _dodgeCooldownTicks;
            // Dodges go the way the player is moving, or along the aim when standing still.
            _dodgeDirection = desired.LengthSquared > 0f ? desired.Normalized(_playerAim) : _playerAim;
        }

        var dodgeEnded = false;

        if (_dodgeTicksLeft > 0)
        {
            _dodgeTicksLeft--;
            // True only on the tick the counter reaches zero. Its hooks fire after the move, from
            // the final position.
            dodgeEnded = _dodgeTicksLeft == 0;
            // The dodge covers DodgeDistance over its whole length: 120 units over 12 ticks at
            // 1/60 s is 600 units a second.
            var dodgeSpeed = _stats[Stat.DodgeDistance] / (_config.DodgeDurationTicks * Ticks.Dt);
            _playerVelocity = _dodgeDirection * dodgeSpeed;
        }
        else
        {
            var wanted = desired * _stats[Stat.MoveSpeed];
            var response = desired.LengthSquared > 0f
                ? _config.AccelerationFraction
                : _config.DecelerationFraction;
            // Eases toward the wanted velocity by a fixed fraction each tick, using the
            // deceleration fraction when there is no input.
            _playerVelocity = Vec2.Lerp(_playerVelocity, wanted, response);
        }

        // Knockback adds to the move for this tick and is clamped to the arena with everything
        // else.
        var nextPosition = ClampToArena(_playerPosition + (_playerVelocity + _playerKnockback) * Ticks.Dt, _config.PlayerRadius);
        // Decays only after it has been applied, so a fresh shove moves the player at full
        // strength once.
        _playerKnockback = Vec2.Lerp(_playerKnockback, Vec2.Zero, _config.KnockbackDecayFraction);

        // Cover is the one immovable thing on the floor. Slide along it rather
        // than stop dead, so holding into it still reads as movement.
        if (_cover.PushOut(ref nextPosition, _config.PlayerRadius, _playerPosition - nextPosition))
        {
            // Velocity is recomputed from the step actually taken, so readers such as
            // ImmuneToContactAtSpeed see the slide, not the blocked intent.
            _playerVelocity = (nextPosition - _playerPosition) / Ticks.Dt;
        }

        _playerPosition = nextPosition;

        if (dodgeEnded)
        {
            FireHooks(HookKind.DodgeEnded, _playerPosition, _dodgeDirection, 0f, -1);
        }
    }

    // Armour divides the hit, then hooks may change or cancel what is left.
    private void HurtPlayer(float damage, int sourceType, DamageKind kind, bool grantsInvulnerability = true)
    {
        // Armour divides: armour 1 halves a 20 hit to 10. The result is at least 1 before hooks.
        damage = MathF.Max(1f, damage / (1f + MathF.Max(0f, _stats[Stat.Armour])));
        // DamageIncoming hooks may lower the hit or cancel it entirely.
        damage = Intercept(damage, sourceType, kind);
        if (damage <= 0f)
        {
            return;
        }

        _playerHealth -= damage;
        // Hazard ticks pass false, so they hurt without granting grace frames.
        if (grantsInvulnerability)
        {
            _invulnerableTicks = _hitInvulnerableTicks;
        }

        _lastDamageType = sourceType;
        _director.NotePlayerHurt();
        // The unsigned compare rejects -1 and any type past the table.
        if ((uint)sourceType < (uint)_damageByType.Length)
        {
            _damageByType[sourceType] += damage;
        }

        Emit(SimEventKind.PlayerHurt, _playerPosition, Vec2.Zero, damage);
        // DamageTaken hooks run before the death check.
        FireHooks(HookKind.DamageTaken, _playerPosition, Vec2.Zero, damage, sourceType);

        if (_playerHealth > 0f)
        {
            return;
        }

        // Health is clamped at zero, and the death status stops all later Steps.
        _playerHealth = 0f;
        Status = SimStatus.PlayerDead;
        Emit(SimEventKind.PlayerDied, _playerPosition, Vec2.Zero, 0f);
    }

    [HotPath]
    private float Intercept(float damage, int sourceType, DamageKind kind)
    {
        // With no hooks on this point, the scratch fields are left alone.
        if (_hooks[(int)HookKind.DamageIncoming].Count == 0)
        {
            return damage;
        }

        _incomingDamage = damage;
        _incomingKind = kind;
        FireHooks(HookKind.DamageIncoming, _playerPosition, Vec2.Zero, damage, sourceType);
        // What the hooks left, possibly zero.
        return _incomingDamage;
    }

    // --- helpers ------------------------------------------------------------

    private Vec2 ClampToArena(Vec2 position, float radius) => new(
        Math.Clamp(position.X, radius, _arena.Size.X - radius),
        Math.Clamp(position.Y, radius, _arena.Size.Y - radius));

    /// <summary>
    /// Edges count as inside; margin keeps a body of that radius fully in.
    /// </summary>
    private bool IsInsideArena(Vec2 position, float margin = 0f) =>
        position.X >= margin && position.Y >= margin
        && position.X <= _arena.Size.X - margin && position.Y <= _arena.Size.Y - margin;

    // Events past the buffer's end are dropped.
    private void Emit(SimEventKind kind, Vec2 position, Vec2 direction, float value, long target = 0)
    {
        // Events past capacity are dropped silently; the tick itself goes on unchanged.
        if (_eventCount >= _events.Length)
        {
            return;
        }

        _events[_eventCount++] = new SimEvent(kind, position, direction, value, target);
    }
}
