using System;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Entities;
using DeadGround.Run;

namespace DeadGround;

// ---------------------------------------------------------------------------
// The boss fight. One boss per act, with the ground telegraphing every hit
// before it lands.
// ---------------------------------------------------------------------------

public sealed partial class Sim
{
    // One action at a time. The state, what it is doing with it and how long is
    // left, plus every cooldown the brain reads.
    private enum BossAction
    {
        /// <summary>
        /// None means the brain may pick a new action. Crouch is the windup before a Strike, and
        /// Sweeping is the phase-two swing after a Lance.
        /// </summary>
        None, Slam, Sweep, Fissure, Lunge, Crouch, Strike,
        Cut, Plant, Lance, Sweeping, Pin, Seed, Carpet,
    }

    /// <summary>
    /// Index -1 means no boss is on the field.
    /// </summary>
    private BossFight _boss = new BossFight { Index = -1 };

    public int BossIndex => _boss.Index;
    public bool BossAlive => _boss.Index >= 0;
    public int BossesKilled { get; private set; }

    // Where it stands, and which boss of the set it is.
    private struct BossFight
    {
        public bool Spawned;
        public int Index;               // pool slot, -1 when none
        public int Def;
        public float MaxHealth;
        public BossAction Action;
        /// <summary>
        /// ActionLeft counts the current action down. ActionTicks keeps its full length for dash
        /// and lunge speeds and for how far the sweep has turned.
        /// </summary>
        public int ActionLeft;
        public int ActionTicks;
        /// <summary>
        /// The heading fixed when the action began. Attacks aim along it even if the player moves.
        /// </summary>
        public Vec2 Locked;

        /// <summary>
        /// Cooldowns count down to 0 and stay there until the action they gate resets them.
        /// </summary>
        public int SlamLeft;
        public int SweepLeft;
        public int LungeLeft;
        public bool PhaseTwo;

        // Fissure chain, one crack at a time.
        public int FissureLeft;
        public float CrackDamage;
        public float CrackRadius;
        public int CrackTicks;

        public int DashLeft;
        public int CutLeft;
        public int PlantLeft;
        public int Repeats;             // strikes left in the current exchange
        public int OrbitSign;           // side the Harrier keeps to
        public bool ActionHit;          // the current action has landed

        public int LanceLeft;
        public int PinLeft;
        public Vec2 LanceOrigin;
        public int SweepSign;           // which way the lance swings
        public int SeedLeft;
        public int CarpetLeft;
    }

    // --- fight --------------------------------------------------------------

    private void SpawnBoss()
    {
        var def = _content.Bosses[_bossSequence[_act]];
        var row = _content.Progression.Acts[_act];

        // On the spawn ring round the player, clamped to the arena.
        var angle = _rng.Stream(RngStream.Boss).NextAngle();
        // The boss's radius is added so its edge, not its centre, sits on the spawn ring.
        var range = _content.Director.SpawnRadius + def.Radius;

        var at = ClampToArena(_playerPosition + Vec2.FromAngle(angle) * range, def.Radius);

        // Take the first clear angle round from the player; if there is none,
        // stay where the ring put it.
        const int steps = 16;
        for (var i = 0; i < steps; i++)
        {
            // Step 0 is the first angle. Each later step turns a further 22.5 degrees round the
            // player.
            var candidate = _playerPosition + Vec2.FromAngle(angle + MathF.Tau * i / steps) * range;
            if (IsInsideArena(candidate, def.Radius) && !_cover.Covers(candidate, def.Radius))
            {
                at = candidate;
                break;
            }
        }

        // Nothing from the waves survives the boss's arrival.
        _enemies.Clear();
        _shells.Clear();

        var index = _enemies.Add(at, def.EnemyType,
            _content.Enemies[def.EnemyType], EnemyElite.None, default);
        // If the add still fails, no fight is set up, and the waves stay cleared.
        if (index < 0)
        {
            return;
        }

        // Health comes from the act's row, not from the enemy type, so the same boss can scale per
        // act.
        _enemies.Health[index] = row.BossHealth;
        _enemies.MaxHealth[index] = row.BossHealth;
        _enemies.Heading[index] = (_playerPosition - at).Normalized(Vec2.Right);

        _boss = new BossFight
        {
            Spawned = true,
            Index = index,
            Def = _bossSequence[_act],
            MaxHealth = row.BossHealth,
            Action = BossAction.None,
            Locked = _enemies.Heading[index],
            SlamLeft = def.Tuning.SlamIntervalTicks,
            SweepLeft = def.Tuning.SweepIntervalTicks,
            FissureLeft = def.Tuning.FissureIntervalTicks,
            LungeLeft = def.Tuning.LungeIntervalTicks,
            DashLeft = def.Tuning.DashIntervalTicks,
            CutLeft = def.Tuning.CutIntervalTicks,
            PlantLeft = def.Tuning.PlantIntervalTicks,
            LanceLeft = def.Tuning.LanceIntervalTicks,
            PinLeft = def.Tuning.PinIntervalTicks,
            SeedLeft = def.Tuning.SeedIntervalTicks,
            CarpetLeft = def.Tuning.CarpetIntervalTicks,
            OrbitSign = (_enemies.Id[index] & 1) == 0 ? 1 : -1,
        };
        // The margin widens to the largest boss while one is out. NoteBossRemoved puts it back.
        _hitMargin = _content.Enemies.MaxBossRadius;
        // Cracks and pods from an earlier fight do not carry over.
        _crackCount = 0;
        _podCount = 0;

        Emit(SimEventKind.BossArrived, at, _enemies.Heading[index], row.BossHealth, _enemies.Id[index]);
    }

    // --- the brain ----------------------------------------------------------

    // What the boss wants to do with this tick's movement. Its attacks are
    // decided here, before the general walk, because committing to one takes
    // over the movement.
    [HotPath]
    private Vec2 BossIntent(int index)
    {
        // It does not move while it is being killed.
        if (_enemies.Health[index] <= 0f)
        {
            // Returning here also freezes the phase check, cracks, pods and cooldowns.
            return Vec2.Zero;
        }

        var def = _content.Bosses[_boss.Def];
        var tuning = def.Tuning;

        // Worked example: MaxHealth 2000 switches to phase two at 1000 or below. The flag makes it
        // fire only once.
        if (!_boss.PhaseTwo && _enemies.Health[index] <= _boss.MaxHealth * 0.5f)
        {
            _boss.PhaseTwo = true;
            Emit(SimEventKind.BossPhase, _enemies.Position[index], Vec2.Zero, 2f, _enemies.Id[index]);
        }

        // These run before the action check, so hazards and cooldowns keep ticking during a
        // committed action.
        EruptCracks();
        TickPods();
        TickCooldowns();

        // Committed to something: carry on with it.
        if (_boss.Action != BossAction.None)
        {
            // Mid-action the heading is not turned toward the player.
            return ContinueAction(index, tuning);
        }

        var toPlayer = _playerPosition - _enemies.Position[index];
        var facing = toPlayer.Normalized(_enemies.Heading[index]);
        _enemies.Heading[index] = facing;
        var distanceSquared = toPlayer.LengthSquared;

        // Any kind not listed here fights as the Breaker.
        return def.Kind switch
        {
            BossKind.Harrier => HarrierIntent(index, tuning, facing, distanceSquared),
            BossKind.Lancer => LancerIntent(index, tuning, facing),
            BossKind.Seeder => SeederIntent(index, tuning, facing),
            _ => BreakerIntent(index, tuning, facing, distanceSquared),
        };
    }

    // The Breaker: slams close, sweeps further out, fissures at range and, in
    // phase two, lunges.
    [HotPath]
    private Vec2 BreakerIntent(int index, in BossTuning tuning, Vec2 facing, float distanceSquared)
    {
        // Checks run in priority order: slam, then sweep, then fissure, then lunge.
        if (_boss.SlamLeft <= 0 && distanceSquared <= tuning.SlamRadius * tuning.SlamRadius)
        {
            return Begin(BossAction.Slam, tuning.SlamWindupTicks, facing);
        }

        if (_boss.SweepLeft <= 0 && distanceSquared <= tuning.SweepRange * tuning.SweepRange)
        {
            return Begin(BossAction.Sweep, tuning.SweepWindupTicks, facing);
        }

        // A fissure only starts outside sweep range, so it never competes with the sweep.
        if (_boss.FissureLeft <= 0 && tuning.FissureCount > 0
            && distanceSquared > tuning.SweepRange * tuning.SweepRange)
        {
            return Begin(BossAction.Fissure, tuning.FissureWindupTicks, facing);
        }

        if (_boss.PhaseTwo && _boss.LungeLeft <= 0 && tuning.LungeTicks > 0
            && distanceSquared > tuning.SweepRange * tuning.SweepRange)
        {
            // The lunge cooldown restarts as the lunge begins. The others restart when their blow
            // lands.
            _boss.LungeLeft = tuning.LungeIntervalTicks;
            return Begin(BossAction.Lunge, tuning.LungeTicks, facing);
        }

        return facing * _enemies.Speed[index];
    }

    [HotPath]
    private void TickCooldowns()
    {
        // Counts stop at 0 and never go below it.
        _boss.SlamLeft -= _boss.SlamLeft > 0 ? 1 : 0;
        _boss.SweepLeft -= _boss.SweepLeft > 0 ? 1 : 0;
        _boss.FissureLeft -= _boss.FissureLeft > 0 ? 1 : 0;
        _boss.LungeLeft -= _boss.LungeLeft > 0 ? 1 : 0;
        _boss.DashLeft -= _boss.DashLeft > 0 ? 1 : 0;
        _boss.CutLeft -= _boss.CutLeft > 0 ? 1 : 0;
        _boss.PlantLeft -= _boss.PlantLeft > 0 ? 1 : 0;
        _boss.LanceLeft -= _boss.LanceLeft > 0 ? 1 : 0;
        _boss.PinLeft -= _boss.PinLeft > 0 ? 1 : 0;
        _boss.SeedLeft -= _boss.SeedLeft > 0 ? 1 : 0;
        _boss.CarpetLeft -= _boss.CarpetLeft > 0 ? 1 : 0;
    }

    // The Harrier: cuts up close, dashes when it can, and circles in between.
    [HotPath]
    private Vec2 HarrierIntent(int index, in BossTuning tuning, Vec2 facing, float distanceSquared)
    {
        // In phase two the plant comes before anything else, whatever the distance.
        if (_boss.PhaseTwo && tuning.PlantTicks > 0 && _boss.PlantLeft <= 0)
        {
            _boss.PlantLeft = tuning.PlantIntervalTicks;
            return Begin(BossAction.Plant, tuning.PlantTicks, facing);
        }

        if (_boss.CutLeft <= 0 && distanceSquared <= tuning.CutRange * tuning.CutRange)
        {
            // A Repeats value of 1 gives two cuts in all.
            _boss.Repeats = 1; // one more cut on the same heel
            return Begin(BossAction.Cut, tuning.CutWindupTicks, facing);
        }

        if (_boss.DashLeft <= 0 && tuning.DashTicks > 0)
        {
            // Worked example: DashChain 3 in phase two gives two repeats, three strikes in all.
            // Phase one always dashes once.
            _boss.Repeats = _boss.PhaseTwo ? Math.Max(0, tuning.DashChain - 1) : 0;
            return Begin(BossAction.Crouch, tuning.DashWindupTicks, facing);
        }

        return Circle(index, tuning, facing, distanceSquared);
    }

    // Walks in until it is inside the orbit radius, then circles the player,
    // pulled back toward the radius.
    [HotPath]
    private Vec2 Circle(int index, in BossTuning tuning, Vec2 facing, float distanceSquared)
    {
        var speed = _enemies.Speed[index];
        // An OrbitRadiusTwo of 0 or less keeps the phase-one radius.
        var radius = _boss.PhaseTwo && tuning.OrbitRadiusTwo > 0f ? tuning.OrbitRadiusTwo : tuning.OrbitRadius;

        if (distanceSquared > radius * radius)
        {
            return facing * speed;
        }

        // The facing is turned a quarter turn. OrbitSign picks which side.
        var side = _boss.OrbitSign >= 0 ? new Vec2(-facing.Y, facing.X) : new Vec2(facing.Y, -facing.X);
        // Only reached at or inside the radius, so span is 0 or negative. Example: radius 200 at
        // distance 150 gives -0.25. Max(radius, 1) keeps a zero radius from dividing by zero.
        var span = (MathF.Sqrt(distanceSquared) - radius) / MathF.Max(radius, 1f);
        // The clamp keeps the pull at no more than the sideways part.
        var pull = facing * Math.Clamp(span * tuning.OrbitBias, -1f, 1f);

        // Normalized again, so it moves at full speed whatever the pull.
        return (side + pull).Normalized(side) * speed;
    }

    // The Lancer: a long lance on a cooldown, and volleys of pins between
    // lances.
    [HotPath]
    private Vec2 LancerIntent(int index, in BossTuning tuning, Vec2 facing)
    {
        if (_boss.LanceLeft <= 0 && tuning.LanceWindupTicks > 0)
        {
            _boss.LanceLeft = tuning.LanceIntervalTicks;
            // The lance fires from where the windup began, even though the lancer keeps moving.
            _boss.LanceOrigin = _enemies.Position[index];
            _boss.ActionHit = false;
            return Begin(BossAction.Lance, tuning.LanceWindupTicks, facing);
        }

        // Pins are only thrown while more than PinQuietTicks remain before the next lance.
        if (_boss.PinLeft <= 0 && tuning.PinCount > 0 && _boss.LanceLeft > tuning.PinQuietTicks)
        {
            _boss.PinLeft = tuning.PinIntervalTicks;
            // Repeats is one less than PinCount, so the volley throws PinCount pins.
            _boss.Repeats = tuning.PinCount - 1;
            return Begin(BossAction.Pin, tuning.PinGapTicks, facing);
        }

        return LancerMove(index, tuning);
    }

    [HotPath]
    private Vec2 LancerMove(int index, in BossTuning tuning)
    {
        var toPlayer = _playerPosition - _enemies.Position[index];
        var facing = toPlayer.Normalized(_enemies.Heading[index]);
        var distanceSquared = toPlayer.LengthSquared;

        // LancerMove also runs during the lance windup and the sweep. The action check keeps it
        // from backing off then.
        var retreating = _boss.PhaseTwo && tuning.RetreatRange > 0f
            && _boss.Action is not (BossAction.Lance or BossAction.Sweeping)
            && distanceSquared < tuning.RetreatRange * tuning.RetreatRange;

        // Closing pressure in phase two: inside its retreat range it walks
        // away, except while it is lancing.
        return retreating ? facing * -_enemies.Speed[index] : Circle(index, tuning, facing, distanceSquared);
    }

    // The Seeder: lobs volleys of pods at the player and, in phase two, lays
    // carpets of them along its heading.
    [HotPath]
    private Vec2 SeederIntent(int index, in BossTuning tuning, Vec2 facing)
    {
        if (_boss.PhaseTwo && _boss.CarpetLeft <= 0 && tuning.CarpetCount > 0)
        {
            _boss.CarpetLeft = tuning.CarpetIntervalTicks;
            // The carpet's cooldown restarts here. The seed's restarts when its volley is thrown.
            return Begin(BossAction.Carpet, tuning.CarpetWindupTicks, facing);
        }

        if (_boss.SeedLeft <= 0 && tuning.SeedCount > 0)
        {
            return Begin(BossAction.Seed, tuning.SeedWindupTicks, facing);
        }

        return SeederMove(index);
    }

    // Phase one walks straight at the player. Phase two walks to the middle
    // of the arena and holds there.
    [HotPath]
    private Vec2 SeederMove(int index)
    {
        var speed = _enemies.Speed[index];
        var position = _enemies.Position[index];

        if (!_boss.PhaseTwo)
        {
            return (_playerPosition - position).Normalized(_enemies.Heading[index]) * speed;
        }

        var toCentre = _arena.Size * 0.5f - position;
        var radius = _enemies.Radius[index];
        // It stops once the centre of the arena is within its own radius.
        return toCentre.LengthSquared <= radius * radius
            ? Vec2.Zero
            : toCentre.Normalized(_enemies.Heading[index]) * speed;
    }

    // A volley of spreading pods lobbed at the player where she is standing
    // when the line is drawn.
    private void SeedVolley(int index, in BossTuning tuning)
    {
        var from = _enemies.Position[index];
        // By reference, so every draw moves the shared boss stream on.
        ref var rng = ref _rng.Stream(RngStream.Boss);

        // One event for the whole volley: the telegraph circles where any pod
        // may land.
        Emit(SimEventKind.BossSeed, from, _boss.Locked, tuning.SeedSpread, _enemies.Id[index]);

        for (var i = 0; i < tuning.SeedCount; i++)
        {
            var angle = rng.NextAngle();
            // The square root spreads the pods evenly over the disc instead of bunching them at
            // its middle.
            var distance = tuning.SeedSpread * MathF.Sqrt(rng.NextFloat());
            LobPod(from, _playerPosition + Vec2.FromAngle(angle) * distance, tuning, true, 0);
        }
    }

    // A carpet of pods laid out along the locked heading, each landing a few
    // ticks after the one before.
    private void Carpet(int index, in BossTuning tuning)
    {
        var from = _enemies.Position[index];
        // A step of at least 1 keeps the pods from all landing together. Example: step 4 with 5
        // pods lands them at 4, 8, 12, 16 and 20 ticks.
        var step = Math.Max(1, tuning.CarpetStepTicks);

        // The reach sent out is that of the farthest pod.
        Emit(SimEventKind.BossSeed, from, _boss.Locked, tuning.CarpetSpacing * tuning.CarpetCount, _enemies.Id[index]);

        for (var i = 0; i < tuning.CarpetCount; i++)
        {
            var at = from + _boss.Locked * (tuning.CarpetSpacing * (i + 1));
            LobPod(from, at, tuning, false, step * (i + 1));
        }
    }

    // Throws a pod at a point. By speed, or by a fixed flight time when the
    // throw is timed rather than thrown.
    private void LobPod(Vec2 from, Vec2 target, in BossTuning tuning, bool flightSpeed, int flightTicks)
    {
        // Pods beyond the array's capacity are dropped.
        if (_podCount >= _podAt.Length)
        {
            return;
        }

        var at = ClampToArena(target, 0f);
        var flight = flightSpeed
            ? Math.Max(1, (int)MathF.Round((at - from).Length / MathF.Max(tuning.SeedSpeed, 1f) * Ticks.PerSecond))
            : Math.Max(1, flightTicks);

        var slot = _podCount++;
        _podFrom[slot] = from;
        _podAt[slot] = at;
        _podTicks[slot] = flight;
        // The total is reset whenever the phase changes, so it always holds the length of the
        // current phase.
        _podTotal[slot] = flight;
        _podHealth[slot] = tuning.SeedPodHealth;
        _podPhase[slot] = PodState.Flying;
    }

    // A pod's whole life: flying, armed, bursting, then burning on the floor
    // until it runs out.
    [HotPath]
    private void TickPods()
    {
        if (_podCount == 0)
        {
            return;
        }

        var tuning = _content.Bosses[_boss.Def].Tuning;

        // Walks backwards: RemovePod moves the last entry, which has already been ticked, into the
        // freed slot.
        for (var i = _podCount - 1; i >= 0; i--)
        {
            // The count drops before the switch, so a phase set to N ticks lasts N calls.
            _podTicks[i]--;

            switch (_podPhase[i])
            {
                case PodState.Flying:
                    if (_podTicks[i] <= 0)
                    {
                        _podPhase[i] = PodState.Armed;
                        _podTicks[i] = Math.Max(1, tuning.SeedArmTicks);
                        _podTotal[i] = _podTicks[i];
                        Emit(SimEventKind.PodLanded, _podAt[i], Vec2.Zero, tuning.SeedRadius, 0);
                    }
                    break;

                case PodState.Armed:
                    if (_podTicks[i] <= 0)
                    {
                        BloomPod(i, tuning);
                    }

                    break;

                // Here the default is the Burning phase.
                default:
                    BurnPod(i, tuning);
                    if (_podTicks[i] <= 0)
                    {
                        RemovePod(i);
                    }

                    break;
            }
        }
    }

    // Bursts once, where it landed, and leaves a burning patch behind.
    private void BloomPod(int i, in BossTuning tuning)
    {
        Emit(SimEventKind.Explosion, _podAt[i], Vec2.Zero, tuning.SeedRadius, 0);

        HurtPlayerWithin(_podAt[i], tuning.SeedRadius,
            _boss.PhaseTwo ? tuning.SeedDamageTwo : tuning.SeedDamage, _boss.Index);

        _podPhase[i] = PodState.Burning;
        // A burning patch has no health left to shoot away.
        _podHealth[i] = 0f;
        _podTicks[i] = Math.Max(1, _boss.PhaseTwo ? tuning.HazardTicksTwo : tuning.HazardTicks);
        _podTotal[i] = _podTicks[i];
    }

    // Ticks into whoever stands in it, on the hazard beat.
    private void BurnPod(int i, in BossTuning tuning)
    {
        // Damage comes only on the beat. Each beat deals per × beat × Dt, which adds up to the
        // per-second rate.
        if (_podTicks[i] % HazardBeatTicks != 0 || IsInvulnerable)
        {
            return;
        }

        var radius = tuning.SeedRadius;
        if (_playerPosition.DistanceSquaredTo(_podAt[i]) > radius * radius)
        {
            return;
        }

        var per = _boss.PhaseTwo ? tuning.HazardDamageTwo : tuning.HazardDamage;
        HurtPlayer(per * HazardBeatTicks * Ticks.Dt,
            _boss.Index >= 0 ? _enemies.Type[_boss.Index] : -1, DamageKind.Blast, false);
    }

    // Player shots hurt an armed pod: shooting it down before it bursts is
    // the way the telegraph is answered. True when a pod took the hit.
    private bool HurtPod(Vec2 position, float projectileRadius, float damage)
    {
        var radius = _content.Bosses[_boss.Def].Tuning.SeedPodRadius;
        if (radius <= 0f)
        {
            return false;
        }

        var body = radius + projectileRadius;

        // One shot hurts at most one pod, and it counts as a hit even when the pod survives.
        for (var i = _podCount - 1; i >= 0; i--)
        {
            if (_podPhase[i] != PodState.Armed || position.DistanceSquaredTo(_podAt[i]) > body * body)
            {
                continue;
            }

            _podHealth[i] -= damage;
            if (_podHealth[i] <= 0f)
            {
                Emit(SimEventKind.PodDestroyed, _podAt[i], Vec2.Zero, 0f, 0);
                RemovePod(i);
            }

            return true;
        }

        return false;
    }

    private void RemovePod(int i)
    {
        // Swap-removal, so the order of the pods is not kept.
        var last = --_podCount;
        if (i == last)
        {
            return;
        }

        _podFrom[i] = _podFrom[last];
        _podAt[i] = _podAt[last];
        _podTicks[i] = _podTicks[last];
        _podTotal[i] = _podTotal[last];
        _podHealth[i] = _podHealth[last];
        _podPhase[i] = _podPhase[last];
    }

    // The lance itself, along the heading locked when it was drawn.
    private void Lance(int index, in BossTuning tuning)
    {
        var from = _boss.LanceOrigin;
        var bearing = _boss.Locked;
        var to = from + bearing * tuning.LanceRange;

        Emit(SimEventKind.BossLance, from, bearing, tuning.LanceRange, _enemies.Id[index]);

        // The sweep that follows in phase two turns toward the player's side.
        if (_boss.PhaseTwo && tuning.LanceSweepTicks > 0)
        {
            var side = new Vec2(-bearing.Y, bearing.X);
            var toPlayer = _playerPosition - from;
            // The sign of the dot product with the left normal gives the player's side. Exactly
            // ahead counts as +1.
            _boss.SweepSign = toPlayer.X * side.X + toPlayer.Y * side.Y >= 0f ? 1 : -1;
        }

        LanceHit(index, tuning, from, to);
    }

    // The shaft along its whole reach, once per action and blocked by cover.
    private void LanceHit(int index, in BossTuning tuning, Vec2 from, Vec2 to)
    {
        // ActionHit is cleared when the lance is drawn, so the lance and its sweep share a single
        // hit.
        if (_boss.ActionHit || IsInvulnerable)
        {
            return;
        }

        var edge = tuning.LanceWidth + _config.PlayerRadius;
        if (Geometry.DistanceSquaredToSegment(_playerPosition, from, to) > edge * edge)
        {
            return;
        }

        // Cover between the origin and the player stops the shaft.
        if (_cover.Hit(from, _playerPosition, 0f, out _) >= 0)
        {
            return;
        }

        _boss.ActionHit = true;
        HurtPlayer(_boss.PhaseTwo ? tuning.LanceDamageTwo : tuning.LanceDamage,
            _enemies.Type[index], DamageKind.Bolt, true);
    }

    // One pin: a bolt aimed where the player will be, falling back to the
    // locked heading.
    private void Pin(int index, in BossTuning tuning)
    {
        var from = _enemies.Position[index];
        var toPlayer = _playerPosition - from;
        // The lead is worked out in one step: it uses the time to reach her current spot, then
        // aims at where her velocity takes her in that time.
        var time = toPlayer.Length / MathF.Max(tuning.PinSpeed, 1f);
        var lead = (_playerPosition + _playerVelocity * time - from).Normalized(_boss.Locked);
        var damage = _boss.PhaseTwo ? tuning.PinDamageTwo : tuning.PinDamage;

        if (_shells.AddDirect(from, lead * tuning.PinSpeed, _enemies.Type[index], damage, 240))
        {
            // Only announced when the shell was actually added.
            Emit(SimEventKind.ShellFired, from, lead, damage, 0);
        }
    }

    // Commits to an action. A lunge covers its distance over its whole
    // length, whatever the tuning makes that length; it moves from the tick
    // it starts on, which is the first of that length.
    private Vec2 Begin(BossAction action, int ticks, Vec2 facing)
    {
        _boss.Action = action;
        // Every action lasts at least one tick.
        _boss.ActionLeft = Math.Max(1, ticks);
        _boss.ActionTicks = _boss.ActionLeft;
        _boss.Locked = facing;

        if (action == BossAction.Lunge)
        {
            // The lunge moves on this tick, so this tick counts as one of its length. Example:
            // LungeTicks 10 and LungeDistance 300 cover 300 units over 10 ticks.
            if (--_boss.ActionLeft <= 0)
            {
                _boss.Action = BossAction.None;
            }

            var tuning = _content.Bosses[_boss.Def].Tuning;
            return facing * (tuning.LungeDistance / (_boss.ActionTicks * Ticks.Dt));
        }

        return Vec2.Zero;
    }

    // Carries out whatever it committed to.
    [HotPath]
    private Vec2 ContinueAction(int index, in BossTuning tuning)
    {
        // The count drops first, so a windup holds for one tick fewer calls than its length after
        // Begin.
        _boss.ActionLeft--;

        if (_boss.Action == BossAction.Lunge)
        {
            var lunge = _boss.Locked * (tuning.LungeDistance / (_boss.ActionTicks * Ticks.Dt));
            if (_boss.ActionLeft <= 0)
            {
                _boss.Action = BossAction.None;
            }

            return lunge;
        }

        if (_boss.Action == BossAction.Strike)
        {
            var run = _boss.Locked * (tuning.DashDistance / (_boss.ActionTicks * Ticks.Dt));
            if (_boss.ActionLeft <= 0)
            {
                // EndStrike may chain the next crouch, but this tick still moves at dash speed.
                EndStrike(index, tuning);
            }

            return run;
        }

        // The lance's sweep turns the bearing a touch every tick; the shaft
        // along the new bearing is what deals the damage, once.
        if (_boss.Action == BossAction.Sweeping)
        {
            SweepLance(index, tuning);
            if (_boss.ActionLeft <= 0)
            {
                _boss.Action = BossAction.None;
                // The sweep also holds pins off once it ends.
                _boss.PinLeft = Math.Max(_boss.PinLeft, tuning.PinQuietTicks);
            }

            return LancerMove(index, tuning);
        }

        // Still winding up.
        if (_boss.ActionLeft > 0)
        {
            // Windups hold its feet; the lancer and the seeder keep moving.
            if (_boss.Action == BossAction.Lance)
            {
                return LancerMove(index, tuning);
            }

            return _boss.Action is BossAction.Seed or BossAction.Carpet
                ? SeederMove(index) : Vec2.Zero;
        }

        switch (_boss.Action)
        {
            case BossAction.Slam:
                Slam(index, tuning);
                _boss.SlamLeft = tuning.SlamIntervalTicks;
                break;

            case BossAction.Fissure:
                Fissure(index, tuning);
                _boss.FissureLeft = tuning.FissureIntervalTicks;
                break;

            case BossAction.Sweep:
                Sweep(index, tuning);
                _boss.SweepLeft = tuning.SweepIntervalTicks;
                break;

            case BossAction.Crouch:
                // Each new dash gets its own single hit.
                _boss.ActionHit = false;
                Emit(SimEventKind.BossStrike, _enemies.Position[index], _boss.Locked, tuning.DashDistance, _enemies.Id[index]);
                // The strike is announced as the crouch ends, before the dash moves.
                return Begin(BossAction.Strike, tuning.DashTicks, _boss.Locked);

            case BossAction.Cut:
                return Cut(index, tuning);

            case BossAction.Plant:
                // Each plant flips which way it circles.
                _boss.OrbitSign = -_boss.OrbitSign;
                break;

            case BossAction.Lance:
                Lance(index, tuning);
                // Pins hold off for a while after a lance.
                _boss.PinLeft = Math.Max(_boss.PinLeft, tuning.PinQuietTicks);

                // In phase two the lance then sweeps across the player. The
                // sweep ends the action when it runs out.
                if (_boss.PhaseTwo && tuning.LanceSweepTicks > 0)
                {
                    _boss.Action = BossAction.Sweeping;
                    _boss.ActionLeft = tuning.LanceSweepTicks;
                    _boss.ActionTicks = _boss.ActionLeft;
                    // Returns here so the sweep is not cleared by the reset below.
                    return Vec2.Zero;
                }

                break;

            case BossAction.Seed:
                SeedVolley(index, tuning);
                _boss.SeedLeft = tuning.SeedIntervalTicks;
                break;

            case BossAction.Carpet:
                Carpet(index, tuning);
                // The carpet's cooldown was already reset when it began.
                break;

            case BossAction.Pin:
                Pin(index, tuning);
                if (_boss.Repeats > 0)
                {
                    _boss.Repeats--;
                    _boss.ActionLeft = Math.Max(1, tuning.PinGapTicks);
                    _boss.ActionTicks = _boss.ActionLeft;
                    return Vec2.Zero; // another pin after the gap
                }

                break;
        }

        _boss.Action = BossAction.None;
        return Vec2.Zero;
    }

    // One tick of the lance's sweep: the locked bearing turned by how far the
    // sweep has run, hitting at most once per action.
    [HotPath]
    private void SweepLance(int index, in BossTuning tuning)
    {
        // Ticks left are already counted down, so the first tick turns by 1/ActionTicks of the
        // sweep. Example: 1.2 rad over 20 ticks with 15 left turns 0.3 rad.
        var turned = tuning.LanceSweepRadians
            * (1f - (float)_boss.ActionLeft / _boss.ActionTicks) * _boss.SweepSign;
        var bearing = _boss.Locked.Rotated(turned);
        var from = _boss.LanceOrigin;

        LanceHit(index, tuning, from, from + bearing * tuning.LanceRange);
    }

    // The dash is over; another is chained while the Harrier still has one
    // in it, turned back at the player.
    private void EndStrike(int index, in BossTuning tuning)
    {
        if (_boss.Repeats > 0)
        {
            _boss.Repeats--;
            // Re-aimed at the player's position now, and the heading follows.
            var turned = (_playerPosition - _enemies.Position[index]).Normalized(_boss.Locked);
            _enemies.Heading[index] = turned;
            Begin(BossAction.Crouch, tuning.DashLinkWindupTicks, turned);
        }
        else
        {
            _boss.Action = BossAction.None;
            _boss.DashLeft = tuning.DashIntervalTicks;
        }
    }

    // The cut: a swing over the locked arc, and a second one after a short
    // gap.
    private Vec2 Cut(int index, in BossTuning tuning)
    {
        SwingArc(index, tuning.CutRange, tuning.CutArcCosine,
            _boss.PhaseTwo ? tuning.CutDamageTwo : tuning.CutDamage, 0f);

        if (_boss.Repeats > 0)
        {
            _boss.Repeats--;
            _boss.ActionLeft = Math.Max(1, tuning.CutGapTicks);
            _boss.ActionTicks = _boss.ActionLeft;
            return Vec2.Zero;
        }

        _boss.Action = BossAction.None;
        _boss.CutLeft = tuning.CutIntervalTicks;
        return Vec2.Zero;
    }

    // During a dash, the stretch the boss covered this tick hurts the player,
    // once per dash.
    private void BossMoved(int index, Vec2 from)
    {
        // Only the boss, only while dashing, and only before this dash has landed.
        if (_boss.Index != index || _boss.Action != BossAction.Strike || _boss.ActionHit)
        {
            return;
        }

        var tuning = _content.Bosses[_boss.Def].Tuning;
        var edge = tuning.DashRadius + _config.PlayerRadius;

        // The whole stretch moved this tick is tested, so a fast dash cannot pass over the player
        // between ticks.
        if (IsInvulnerable
            || Geometry.DistanceSquaredToSegment(_playerPosition, from, _enemies.Position[index]) > edge * edge)
        {
            return;
        }

        _boss.ActionHit = true;
        HurtPlayer(_boss.PhaseTwo ? tuning.DashDamageTwo : tuning.DashDamage,
            _enemies.Type[index], DamageKind.Blast, true);
    }

    // The slam, and in phase two a ring of cracks round it.
    private void Slam(int index, in BossTuning tuning)
    {
        var at = _enemies.Position[index];
        var damage = _boss.PhaseTwo ? tuning.SlamDamageTwo : tuning.SlamDamage;

        Emit(SimEventKind.Explosion, at, Vec2.Zero, tuning.SlamRadius, 0);
        HurtPlayerWithin(at, tuning.SlamRadius, damage, index);

        if (!_boss.PhaseTwo || tuning.FractureCount <= 0)
        {
            return;
        }

        // This replaces any cracks still pending from a fissure.
        _crackCount = Math.Min(tuning.FractureCount, _cracks.Length);
        _boss.CrackDamage = tuning.FractureDamage;
        _boss.CrackRadius = tuning.FractureRadius;
        _boss.CrackTicks = Math.Max(1, tuning.FractureDelayTicks);

        var facing = DeterministicMath.Atan2(_boss.Locked.Y, _boss.Locked.X);
        for (var i = 0; i < _crackCount; i++)
        {
            // The first crack lies along the locked heading and the rest are spaced evenly. Six
            // cracks sit 60 degrees apart.
            var direction = Vec2.FromAngle(facing + i * MathF.Tau / _crackCount);
            _cracks[i] = ClampToArena(at + direction * tuning.FractureRing, 0f);
            _crackTicks[i] = _boss.CrackTicks;
        }
    }

    // A line of cracks out along the locked heading, nearest first.
    private void Fissure(int index, in BossTuning tuning)
    {
        var at = _enemies.Position[index];

        _crackCount = Math.Min(tuning.FissureCount, _cracks.Length);
        _boss.CrackDamage = tuning.FissureDamage;
        _boss.CrackRadius = tuning.FissureRadius;

        var step = Math.Max(1, tuning.FissureStepTicks);
        // CrackTicks holds the delay of the farthest crack.
        _boss.CrackTicks = step * _crackCount;

        Emit(SimEventKind.Explosion, at, _boss.Locked, tuning.FissureSpacing, 0);

        for (var i = 0; i < _crackCount; i++)
        {
            _cracks[i] = ClampToArena(at + _boss.Locked * (tuning.FissureSpacing * (i + 1)), 0f);
            // Crack i erupts after step × (i + 1) ticks.
            _crackTicks[i] = step * (i + 1);
        }
    }

    private void Sweep(int index, in BossTuning tuning)
    {
        var damage = _boss.PhaseTwo ? tuning.SweepDamageTwo : tuning.SweepDamage;
        SwingArc(index, tuning.SweepRange, tuning.SweepArcCosine, damage, tuning.SweepKnockback);
    }

    // Damage, and a shove, for a swing over an arc: the sweep and the cut
    // land the same way.
    private void SwingArc(int index, float range, float arcCosine, float damage, float knockback)
    {
        var at = _enemies.Position[index];
        var offset = _playerPosition - at;

        // The swing is announced even when the player is out of reach.
        Emit(SimEventKind.BossSweep, at, _boss.Locked, range, _enemies.Id[index]);

        if (IsInvulnerable || offset.LengthSquared > range * range)
        {
            return;
        }

        var direction = offset.Normalized(_boss.Locked);
        // The player must lie within the arc round the locked heading. An arcCosine of 0.5 allows
        // up to 60 degrees either side.
        if (direction.X * _boss.Locked.X + direction.Y * _boss.Locked.Y < arcCosine)
        {
            return;
        }

        HurtPlayer(damage, _enemies.Type[index], DamageKind.Blast, true);
        // The cut passes a knockback of 0, and ShovePlayer ignores that.
        ShovePlayer(direction, knockback);
    }

    // Counts the cracks down and bursts the ones that reached nought. Called
    // only when the boss is really on the field: a tick without one touches
    // nothing.
    [HotPath]
    private void EruptCracks()
    {
        var kept = 0;
        for (var i = 0; i < _crackCount; i++)
        {
            // Spent cracks at -1 skip both branches. The count is not compacted until every crack
            // is spent.
            if (_crackTicks[i] > 0 && --_crackTicks[i] > 0)
            {
                kept++;
                continue;
            }

            // True only on the tick a crack's count reaches 0.
            if (_crackTicks[i] == 0)
            {
                Emit(SimEventKind.Explosion, _cracks[i], Vec2.Zero, _boss.CrackRadius, 0);
                HurtPlayerWithin(_cracks[i], _boss.CrackRadius, _boss.CrackDamage, _boss.Index);

                // Erupted cracks are spent and do not hurt again.
                _crackTicks[i] = -1;
            }
        }

        if (kept == 0)
        {
            _crackCount = 0;
        }
    }

    // --- damage to the player -------------------------------------------------

    private void HurtPlayerWithin(Vec2 centre, float radius, float damage, int source)
    {
        if (IsInvulnerable || _playerPosition.DistanceSquaredTo(centre) > radius * radius)
        {
            return;
        }

        HurtPlayer(damage, source >= 0 ? _enemies.Type[source] : -1, DamageKind.Blast, true);
    }

    // The boss's own blow shoves the player: one charge, decaying on its own.
    private void ShovePlayer(Vec2 direction, float units)
    {
        if (units <= 0f)
        {
            return;
        }

        // The floor keeps the shove from vanishing when the decay fraction is 0.
        var length = MathF.Max(_config.KnockbackDecayFraction, 1e-4f);
        _playerKnockback += direction * (units * length / Ticks.Dt);
    }

    // A boss's reward: a legendary deal, drawn on the boss stream.
    private void OfferBossReward()
    {
        _offeredCount = _dealer.DealLegendary(
            ref _rng.Stream(RngStream.Boss), _level, _stacks, _offeredIndices);

        for (var i = 0; i < _offeredCount; i++)
        {
            // Keeps a running count of how often each upgrade has been offered.
            _offersByUpgrade[_offeredIndices[i]]++;
            var def = _content.Upgrades[_offeredIndices[i]];
            _offeredCards[i] = new UpgradeCard(_offeredIndices[i], def.Id, def.Name,
                def.Description, def.Rarity, def.Category);
        }

        // If nothing is dealt, the status stays as it is.
        if (_offeredCount > 0)
        {
            Status = SimStatus.AwaitingBossReward;
        }
    }

    // --- pool bookkeeping ---------------------------------------------------------

    // The boss died. Everything it had on the field dies with it.
    private void NoteBossRemoved(int index)
    {
        if (_boss.Index != index)
        {
            return;
        }

        _boss.Index = -1;
        _boss.Action = BossAction.None;
        // Its cracks and pods go with it, and the hit margin returns to that of ordinary enemies.
        _crackCount = 0;
        _podCount = 0;
        _hitMargin = _content.Enemies.MaxRadius;
        BossesKilled++;
    }

    // The pool's swap-removal moves the boss too, so its slot follows it.
    private void NoteBossMoved(int from, int to)
    {
        if (_boss.Index == from)
        {
            _boss.Index = to;
        }
    }
}
