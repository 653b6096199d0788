/*
 * Drives the player's weapon and every ordinary enemy each tick, and the shots between them.
 * UpdateWeapon fires volleys on the interval the stats set, and UpdateProjectiles resolves each
 * shot against one enemy, an armed pod or cover. UpdateEnemies gets each enemy's intent from its
 * archetype, with BossIntent for the boss, then adds separation and knockback, walks it around
 * cover and applies contact damage. UpdateShells moves enemy bolts and every lobbed shell, the
 * player's included. Damage to enemies goes through HurtEnemy, which hands deaths to Kill.
 * UpdateSpawning places the director's new enemies using the spawn stream.
 */
using System;
using System.Runtime.InteropServices;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Entities;
using DeadGround.Run;
using DeadGround.Stats;
using DeadGround.Upgrades;

namespace DeadGround;

// ---------------------------------------------------------------------------
// Weapons and enemies. The player's kit, every archetype's decisions, and
// the shooting and damage that sit between them.
// ---------------------------------------------------------------------------

public sealed partial class Sim
{
    [HotPath]
    private void UpdateWeapon(in InputFrame input)
    {
        // The cooldown ticks down whether or not the trigger is held, so a held trigger fires once
        // every interval.
        if (_fireCooldownTicks > 0)
        {
            _fireCooldownTicks--;
        }

        if (!input.Fire || _fireCooldownTicks > 0)
        {
            return;
        }

        // The next shot waits a full interval from this one.
        _fireCooldownTicks = _fireIntervalTicks;
        _volleysFired++;
        // Copied here for LobShell to read.
        _aimRange = input.AimRange;
        FireVolley(1f);
        // ShotFired hooks run after the volley has left, and they receive the unscaled DamageNow.
        FireHooks(HookKind.ShotFired, _playerPosition, _playerAim, DamageNow, -1);
    }

    // One firing's worth of whatever the weapon is. Extra shots split the
    // damage by the square root of their count.
    [HotPath]
    private void FireVolley(float damageScale)
    {
        // A lobbed weapon throws one shell, and the shot-count and spread stats are ignored.
        if (_weapon.Kind == WeaponKind.Lobbed)
        {
            LobShell(damageScale);
            return;
        }

        // The count stat is rounded and is at least one shot.
        var shots = Math.Max(1, (int)MathF.Round(_stats[Stat.ProjectileCount]));
        var speed = _stats[Stat.ProjectileSpeed];
        var spread = _stats[Stat.Spread];
        var pierce = Math.Max(0, (int)MathF.Round(_stats[Stat.Pierce]));
        // Damage per shot is DamageNow times the square root of the base count, over the square
        // root of the shots. With a base of 1 and 4 shots, each shot deals half, so the volley
        // deals twice the single-shot damage.
        var each = DamageNow * damageScale
            * MathF.Sqrt(Math.Max(1, _weapon.ProjectileCount)) / MathF.Sqrt(shots);
        // The fan is centred on the aim: 3 shots with a 0.1-radian step leave at -0.1, 0 and +0.1.
        var first = -_config.FanSpreadRadians * (shots - 1) * 0.5f;

        // Before the shots leave, so a trace drawn on it reads as coming from
        // the barrel rather than from wherever the bullets have got to.
        Emit(SimEventKind.ShotFired, _playerPosition, _playerAim, each);

        for (var i = 0; i < shots; i++)
        {
            var direction = _playerAim.Rotated(first + _config.FanSpreadRadians * i);

            if (spread > 0f)
            {
                // Spread draws from the crit stream, so the other streams stay
                // untouched.
                ref var crit = ref _rng.Stream(RngStream.Crit);
                // A uniform random offset within plus or minus the spread stat.
                direction = direction.Rotated(crit.NextFloat(-spread, spread));
            }

            // Shots start just outside the player's body.
            var at = _playerPosition + direction * (_config.PlayerRadius + 6f);
            _projectiles.Add(at, direction * speed, each, _projectileLifetimeTicks, pierce, false);
        }
    }

    // A lobbed shell flies to a point and bursts there. The point is clamped
    // to the arena.
    private void LobShell(float damageScale)
    {
        // Reach is speed times lifetime in seconds, the distance a straight shot would fly.
        var reach = _stats[Stat.ProjectileSpeed] * _stats[Stat.ProjectileLifetime];

        // A marked spot shortens the reach; none draws it all out.
        var to = _aimRange > 0f ? MathF.Min(_aimRange, reach) : reach;
        // The target is clamped so the shell always lands inside the arena.
        var target = ClampToArena(_playerPosition + _playerAim * to, 0f);
        var damage = DamageNow * damageScale;

        // Owner type 0 and the player flag mark it as the player's. If the pool refuses the shell,
        // nothing is emitted.
        if (!_shells.Add(_playerPosition, target, 0,
            _stats[Stat.ProjectileSpeed], damage, _stats[Stat.BlastRadius], true))
        {
            return;
        }

        Emit(SimEventKind.ShotFired, _playerPosition, _playerAim, damage);
    }

    // Moves every projectile, then lets it hit one enemy, a pod, or cover.
    [HotPath]
    private void UpdateProjectiles()
    {
        // The hash finds enemies by centre, so the query pads by the widest enemy, including the
        // boss while it lives.
        var reach = _hitMargin + _config.ProjectileRadius;

        // Runs backwards, because shots are removed in the middle of the loop.
        for (var i = _projectiles.Count - 1; i >= 0; i--)
        {
            var previous = _projectiles.Position[i];
            _projectiles.Position[i] = previous + _projectiles.Velocity[i] * Ticks.Dt;
            _projectiles.TicksLeft[i]--;
            var position = _projectiles.Position[i];

            // Expired and out-of-arena shots go before any hit test.
            if (_projectiles.TicksLeft[i] <= 0 || !IsInsideArena(position))
            {
                _projectiles.RemoveAt(i);
                continue;
            }

            var hit = false;
            var found = _enemyHash.Query(_enemies.Position, position, reach, _hits);

            for (var h = 0; h < found; h++)
            {
                var enemy = _hits[h];
                var body = _enemies.Radius[enemy] + _config.ProjectileRadius;

                // A piercing shot never hits the same enemy twice in a row.
                if (_enemies.Health[enemy] <= 0f || _enemies.Id[enemy] == _projectiles.LastHit[i]
                    || position.DistanceSquaredTo(_enemies.Position[enemy]) > body * body)
                {
                    continue;
                }

                // LastHit stores the enemy's id, not its slot, so it stays correct when the pool
                // reorders.
                var damage = _projectiles.Damage[i];
                var split = _projectiles.Split[i];
                var heading = _projectiles.Velocity[i].Normalized(default);

                Emit(SimEventKind.ProjectileHit, position, heading, damage);
                HurtEnemy(enemy, damage, heading);

                // A piercing shot carries on; otherwise it is removed now, before its hooks run.
                if (_projectiles.PierceLeft[i] > 0)
                {
                    _projectiles.PierceLeft[i]--;
                    _projectiles.LastHit[i] = _enemies.Id[enemy];
                }
                else
                {
                    _projectiles.RemoveAt(i);
                }

                // split and heading were read before the removal, so the hooks get this shot's
                // values.
                _hitFromSplit = split;
                // The subject is the enemy's slot, and that enemy may just have died.
                FireHooks(HookKind.ProjectileHit, position, heading, damage, enemy);
                hit = true;
                break;
            }

            if (hit)
            {
                continue;
            }

            // Pods are tested only when no enemy was hit. A pod hit always ends the shot, whatever
            // its pierce.
            if (_podCount > 0 && HurtPod(position, _config.ProjectileRadius, _projectiles.Damage[i]))
            {
                Emit(SimEventKind.PodHit, position, _projectiles.Velocity[i].Normalized(default), 0f);
                _projectiles.RemoveAt(i);
            }
            else
            {
                // Only a shot that hit nothing is tested against cover, along the whole step it
                // took this tick.
                ShootCover(i, previous, position);
            }
        }
    }

    // A shot that crossed cover this tick stops there.
    [HotPath]
    private void ShootCover(int projectile, Vec2 previous, Vec2 position)
    {
        // A negative result means no cover lies on the segment.
        var wall = _cover.Hit(previous, position, _config.ProjectileRadius, out var point);
        if (wall < 0)
        {
            return;
        }

        Emit(SimEventKind.CoverHit, point, _projectiles.Velocity[projectile].Normalized(default),
            _projectiles.Damage[projectile]);
        _projectiles.RemoveAt(projectile);
    }

    // --- enemies ------------------------------------------------------------

    // A blast that hurts every living enemy inside it.
    [HotPath]
    private void BurstOnEnemies(Vec2 centre, float radius, float damage)
    {
        // Emitted even when nothing is inside the radius.
        Emit(SimEventKind.Explosion, centre, Vec2.Zero, radius);

        // Reads the hash built at the start of this tick.
        var found = _enemyHash.Query(_enemies.Position, centre, radius + _hitMargin, _blast);

        for (var i = 0; i < found; i++)
        {
            var enemy = _blast[i];
            // Enemies killed earlier in the same burst are skipped.
            if (_enemies.Health[enemy] <= 0f)
            {
                continue;
            }

            var reach = radius + _enemies.Radius[enemy];
            if (_enemies.Position[enemy].DistanceSquaredTo(centre) <= reach * reach)
            {
                HurtEnemy(enemy, damage, Vec2.Zero);
            }
        }
    }

    [HotPath]
    private void HurtEnemy(int index, float damage, Vec2 knockback)
    {
        // A shot blocked by a shield deals no damage and no push.
        if (IsBehindAShield(index, knockback))
        {
            // A blocked hit deals no damage and no push.
            Emit(SimEventKind.ShotBlocked, _enemies.Position[index], knockback, damage, _enemies.Id[index]);
            return;
        }

        // Armour is flat and every hit deals at least 1: 10 damage against 12 armour deals 1.
        var taken = MathF.Max(1f, damage - _enemies.Armour[index]);
        _enemies.Health[index] -= taken;
        // The push applies on the killing hit too.
        Shove(index, knockback);

        if (_enemies.Health[index] <= 0f)
        {
            // Kill runs on the hit that takes health to zero or below; the enemy stays in the pool
            // until ReapDead.
            Kill(index);
        }
        else
        {
            Emit(SimEventKind.EnemyHurt, _enemies.Position[index], knockback, taken, _enemies.Id[index]);
        }
    }

    // Knockback. An enemy that resists it keeps its knockback within its own
    // cap: the shove is added and the whole trimmed back to that cap.
    [HotPath]
    private void Shove(int index, Vec2 knockback)
    {
        // Without resistance, the shove simply adds knockback scaled by KnockbackSpeed.
        var resistance = _enemies.KnockbackResistance[index];
        if (resistance <= 0f)
        {
            _enemies.Knockback[index] += knockback * _config.KnockbackSpeed;
            return;
        }

        // Knockback speed 600 with resistance 0.75 gives a cap of 150; the summed knockback is
        // trimmed to that. Resistance of 1 or more makes the cap zero and removes all push.
        var cap = _config.KnockbackSpeed * MathF.Max(0f, 1f - resistance);
        _enemies.Knockback[index] =
            (_enemies.Knockback[index] + knockback * cap).LimitLength(cap);
    }

    // True when a shielder is hit from the front. Zero travel is direct
    // damage, which nothing blocks.
    [HotPath]
    private bool IsBehindAShield(int index, Vec2 travel)
    {
        // Only shielders block, and only travelling hits.
        var def = _content.Enemies[_enemies.Type[index]];
        if (def.Archetype != EnemyArchetype.Shielder || travel.LengthSquared <= 0f)
        {
            return false;
        }

        var front = _enemies.Heading[index];
        // Blocked when the shot comes at the face: travel against the heading with a dot product
        // below minus ShieldArcCosine. A head-on shot gives -1, which is below -0.5.
        return travel.X * front.X + travel.Y * front.Y < -def.Tuning.ShieldArcCosine;
    }

    // A kill: counted, a gem dropped, and any splitting done.
    private void Kill(int index)
    {
        var at = _enemies.Position[index];
        var type = _enemies.Type[index];

        // Counted at the moment of death, before the enemy is reaped.
        Kills++;
        _killsByType[type]++;
        Emit(SimEventKind.EnemyKilled, at, Vec2.Zero, type);

        // The gem's XP scales with the enemy's maximum health.
        var xp = _enemies.MaxHealth[index] * _content.Progression.GemXpPerHealth;
        _gems.Add(at, xp);
        Emit(SimEventKind.GemDropped, at, Vec2.Zero, xp);

        // Splitting elites drop full-size generation-0 enemies of the configured type, and those
        // can still split by their own tuning.
        if (_enemies.Elite[index] == EnemyElite.Splitting)
        {
            var elites = _content.Enemies.Elites;
            ScatterSplits(at, _content.Enemies.IndexOf(elites.SplitInto), elites.SplitCount, 1f, 0);
        }

        // Only the first generation splits.
        var tuning = _content.Enemies[type].Tuning;
        // Only generation 0 splits by its own tuning, and its children are generation 1.
        if (tuning.SplitCount > 0 && _enemies.Generation[index] == 0)
        {
            ScatterSplits(at, type, tuning.SplitCount, tuning.SplitScale, 1);
        }

        // The enemy's slot is passed, and that slot still holds the dead enemy.
        FireHooks(HookKind.EnemyKilled, at, Vec2.Zero, 0f, index);
    }

    // Scatters split-off enemies in a ring round a death point, out of cover.
    private void ScatterSplits(Vec2 at, int type, int count, float scale, byte generation)
    {
        // IndexOf yields a negative type for an unknown kind, and then nothing spawns.
        if (type < 0 || count <= 0)
        {
            return;
        }

        var def = _content.Enemies[type];
        // The ring is 2.5 times the type's base radius, whatever the scale.
        var ring = def.Radius * 2.5f;

        for (var i = 0; i < count; i++)
        {
            // Evenly spaced around the ring: 3 splits sit at 0, 120 and 240 degrees.
            var offset = Vec2.FromAngle(MathF.Tau * i / count) * ring;
            var position = ClampToArena(at + offset, def.Radius * scale);

            // Each split is pushed out of cover along its own offset.
            _cover.PushOut(ref position, def.Radius * scale, offset);

            // A full pool refuses the split, and the director is told only about splits that were
            // added.
            if (_enemies.Add(position, type, in def, EnemyElite.None,
                default, scale, generation) >= 0)
            {
                _director.NoteSpawned(type, scale);
            }
        }
    }

    // Every living enemy decides, is separated from its neighbours, walks,
    // and touches the player.
    [HotPath]
    private void UpdateEnemies()
    {
        // Wide enough to reach two of the largest bodies touching, plus 2 units.
        var range = _content.Enemies.MaxRadius * 2f + 2f;
        var knockbackDecay = _config.KnockbackDecayFraction;

        for (var i = 0; i < _enemies.Count; i++)
        {
            // Enemies killed this tick neither act nor touch the player.
            if (_enemies.Health[i] <= 0f)
            {
                continue;
            }

            var position = _enemies.Position[i];
            var toPlayer = _playerPosition - position;
            var distanceSquared = toPlayer.LengthSquared;
            // If the enemy sits exactly on the player, the chase falls back to Right.
            var chase = toPlayer.Normalized(Vec2.Right);
            var def = _content.Enemies[_enemies.Type[i]];

            // Each archetype's intent may also change its own state, timer and heading.
            var intent = def.Archetype switch
            {
                EnemyArchetype.Runner => RunnerIntent(i, def, chase),
                EnemyArchetype.Lobber => LobberIntent(i, def, chase, distanceSquared),
                EnemyArchetype.Charger => ChargerIntent(i, def, chase, distanceSquared),
                EnemyArchetype.Orbiter => OrbiterIntent(i, def, chase, distanceSquared),
                EnemyArchetype.Shielder => ShielderIntent(i, def, chase),
                EnemyArchetype.Boss => BossIntent(i),
                _ => chase * _enemies.Speed[i],
            };

            // Decays before being added, so a shove from this tick moves the enemy at slightly
            // less than full strength.
            _enemies.Knockback[i] = Vec2.Lerp(_enemies.Knockback[i], Vec2.Zero, knockbackDecay);

            // A dashing charger and the boss push through the crowd.
            var separation = _enemies.State[i] == EnemyState.Dash || def.Archetype == EnemyArchetype.Boss
                ? Vec2.Zero
                : Separation(i, position, range);

            // Intent, separation and knockback are summed into one velocity and walked as one
            // step.
            var velocity = intent + separation * _config.EnemySeparationSpeed + _enemies.Knockback[i];
            _enemies.Velocity[i] = velocity;
            // The walk keeps the enemy inside the arena and out of cover.
            _enemies.Position[i] = Walk(position, velocity, _enemies.Radius[i]);

            if (def.Archetype == EnemyArchetype.Boss)
            {
                // Passed the position from before the walk, so the dash damage covers the stretch
                // travelled this tick.
                BossMoved(i, position);
            }

            var contact = _config.PlayerRadius + _enemies.Radius[i];
            // Contact can hurt on every tick it holds; only the invulnerability a hit grants
            // spaces the hits out.
            if (!IsInvulnerable && _enemies.Position[i].DistanceSquaredTo(_playerPosition) < contact * contact)
            {
                HurtPlayer(_enemies.ContactDamage[i], _enemies.Type[i], DamageKind.Contact, true);
            }
        }
    }

    // One tick's step, kept inside the arena and out of cover. A walker that
    // cover stopped almost dead is steered round it.
    [HotPath]
    private Vec2 Walk(Vec2 position, Vec2 velocity, float radius)
    {
        // The step for this tick, clamped to the arena first.
        var step = velocity * Ticks.Dt;
        var next = ClampToArena(position + step, radius);

        // Cover that did not move the body means the step stands.
        if (!_cover.PushOut(ref next, radius, position - next))
        {
            return next;
        }

        var stepSquared = step.LengthSquared;
        // The step stands if more than about 35 percent of it survived, since 0.12 is that
        // fraction squared. Example: a step of 10 that kept 3 gives 9, not more than 12, so the
        // walker is steered.
        if (stepSquared <= 0f || (next - position).LengthSquared > stepSquared * 0.12f)
        {
            return next;
        }

        // Around gives a direction to slide along the cover, or zero when there is none.
        var around = _cover.Around(next, radius, velocity.Normalized(Vec2.Right));
        if (around == Vec2.Zero)
        {
            return next;
        }

        // Slides 70 percent of the step's length, then clears cover again.
        var slid = ClampToArena(next + around * (MathF.Sqrt(stepSquared) * 0.7f), radius);
        _cover.PushOut(ref slid, radius, -around);
        return slid;
    }

    // Chases with a wobble that is redrawn every few ticks.
    [HotPath]
    private Vec2 RunnerIntent(int index, in EnemyDef def, Vec2 chase)
    {
        // The wobble is redrawn when the timer runs out, from the AI stream.
        if (--_enemies.Timer[index] <= 0)
        {
            ref var rng = ref _rng.Stream(RngStream.EnemyAi);
            _enemies.Wander[index] = rng.NextFloat(-def.Tuning.TurnRadians, def.Tuning.TurnRadians);
            _enemies.Timer[index] = def.Tuning.TurnIntervalTicks;
        }

        // The chase is turned by the current wobble.
        return chase.Rotated(_enemies.Wander[index]) * _enemies.Speed[index];
    }

    // Closes to its stand-off range, then holds and lobs shells.
    [HotPath]
    private Vec2 LobberIntent(int index, in EnemyDef def, Vec2 chase, float distanceSquared)
    {
        // Stops once inside its stand-off distance and starts the shot timer.
        var standoff = def.Tuning.StandoffRange;

        if (_enemies.State[index] == EnemyState.Chase)
        {
            if (distanceSquared > standoff * standoff)
            {
                return chase * _enemies.Speed[index];
            }

            // A full attack interval runs before the first shell.
            _enemies.State[index] = EnemyState.Standoff;
            _enemies.Timer[index] = def.Tuning.AttackIntervalTicks;
            return Vec2.Zero;
        }

        // Some slack before it gives chase again.
        var leash = standoff * 1.25f;
        // The leash is a quarter wider than the stand-off: 200 gives 250. This stops it flickering
        // between the two states at the boundary.
        if (distanceSquared > leash * leash)
        {
            _enemies.State[index] = EnemyState.Chase;
            return chase * _enemies.Speed[index];
        }

        // Throws a shell each time the timer runs out, then rearms.
        if (--_enemies.Timer[index] <= 0)
        {
            _enemies.Timer[index] = def.Tuning.AttackIntervalTicks;
            FireShell(index, def);
        }

        return Vec2.Zero;
    }

    // Chase, wind up, dash along the locked heading, recover.
    [HotPath]
    private Vec2 ChargerIntent(int index, in EnemyDef def, Vec2 chase, float distanceSquared)
    {
        // The charger goes from windup to dash to recover and back to chase, each stage counted on
        // the same timer.
        switch (_enemies.State[index])
        {
            case EnemyState.Windup:
                // Stands still through the windup.
                if (--_enemies.Timer[index] <= 0)
                {
                    _enemies.State[index] = EnemyState.Dash;
                    _enemies.Timer[index] = def.Tuning.DashTicks;
                }

                return Vec2.Zero;

            // The dash ignores the player and runs along the heading locked when the windup began.
            case EnemyState.Dash:
                if (--_enemies.Timer[index] <= 0)
                {
                    _enemies.State[index] = EnemyState.Recover;
                    _enemies.Timer[index] = def.Tuning.RecoverTicks;
                }

                // Moves at the dash speed, not its walking speed.
                return _enemies.Heading[index] * def.Tuning.DashSpeed;

            // Stands still to recover, then chases again.
            case EnemyState.Recover:
                if (--_enemies.Timer[index] <= 0)
                {
                    _enemies.State[index] = EnemyState.Chase;
                }

                return Vec2.Zero;

            default:
                // Any state not listed above, including Chase, winds up once the player is within
                // trigger range.
                if (distanceSquared <= def.Tuning.TriggerRange * def.Tuning.TriggerRange)
                {
                    _enemies.State[index] = EnemyState.Windup;
                    _enemies.Timer[index] = def.Tuning.WindupTicks;
                    _enemies.Heading[index] = chase;
                    return Vec2.Zero;
                }

                return chase * _enemies.Speed[index];
        }
    }

    // A push away from every overlapping neighbour, stronger the deeper the
    // overlap.
    [HotPath]
    private Vec2 Separation(int index, Vec2 position, float range)
    {
        // Only overlapping neighbours push.
        var push = Vec2.Zero;
        var found = _enemyHash.Query(_enemies.Position, position, range, _neighbours);

        for (var i = 0; i < found; i++)
        {
            var other = _neighbours[i];
            if (other == index || _enemies.Health[other] <= 0f)
            {
                continue;
            }

            var reach = _enemies.Radius[index] + _enemies.Radius[other];
            var away = position - _enemies.Position[other];
            var distanceSquared = away.LengthSquared;
            // Coincident bodies are skipped, because they give no direction to push along.
            if (distanceSquared > reach * reach || distanceSquared <= 1e-6f)
            {
                continue;
            }

            var distance = MathF.Sqrt(distanceSquared);
            // The push grows with overlap: distance 5 with a reach of 20 pushes at 0.75.
            push += away / distance * (1f - distance / reach);
        }

        return push;
    }

    // Closes to its orbit, then circles the player firing bolts.
    [HotPath]
    private Vec2 OrbiterIntent(int index, in EnemyDef def, Vec2 chase, float distanceSquared)
    {
        // Chases until inside the orbit radius, then orbits from then on.
        var radius = def.Tuning.OrbitRadius;

        if (_enemies.State[index] == EnemyState.Chase)
        {
            if (distanceSquared > radius * radius)
            {
                return chase * _enemies.Speed[index];
            }

            _enemies.State[index] = EnemyState.Orbit;
            _enemies.Timer[index] = def.Tuning.AttackIntervalTicks;
        }

        // Fires a bolt each time the timer runs out, starting a full interval after it enters
        // orbit.
        if (--_enemies.Timer[index] <= 0)
        {
            _enemies.Timer[index] = def.Tuning.AttackIntervalTicks;
            FireBolt(index, def);
        }

        // The parity of the enemy's id picks which way it circles, each way a quarter turn from
        // the chase.
        var side = (_enemies.Id[index] & 1) == 0 ? chase.Rotated(1.5708f) : chase.Rotated(-1.5708f);
        // Span is how far off the orbit radius it stands, as a fraction of that radius. It pulls
        // in when outside and pushes out when inside, clamped to plus or minus 1.
        var span = (MathF.Sqrt(distanceSquared) - radius) / MathF.Max(radius, 1f);
        var pull = chase * Math.Clamp(span * def.Tuning.OrbitBias, -1f, 1f);

        // Moves at full speed in the combined direction, falling back to the sideways direction if
        // the two cancel.
        return (side + pull).Normalized(side) * _enemies.Speed[index];
    }

    // Walks at the player, turning its shield toward them at a capped rate.
    [HotPath]
    private Vec2 ShielderIntent(int index, in EnemyDef def, Vec2 chase)
    {
        var heading = _enemies.Heading[index];
        var turn = def.Tuning.ShieldTurnRadians;
        // Cross and dot give the signed angle from the heading to the player.
        var cross = heading.X * chase.Y - heading.Y * chase.X;
        var dot = heading.X * chase.X + heading.Y * chase.Y;
        var angle = DeterministicMath.Atan2(cross, dot);

        // The turn is capped each tick: a cap of 0.1 against a 0.5-radian gap turns 0.1. The body
        // still walks straight at the player.
        _enemies.Heading[index] = heading.Rotated(Math.Clamp(angle, -turn, turn)).Normalized(chase);
        return chase * _enemies.Speed[index];
    }

    private void FireBolt(int index, in EnemyDef def)
    {
        var from = _enemies.Position[index];
        // Aimed at the player's current position, with no lead.
        var direction = (_playerPosition - from).Normalized(Vec2.Right);

        // The bolt lives as many ticks as the attack interval.
        if (!_shells.AddDirect(from, direction * def.Tuning.ShellSpeed, _enemies.Type[index],
            def.Tuning.ShellDamage, def.Tuning.AttackIntervalTicks))
        {
            return;
        }

        Emit(SimEventKind.ShellFired, from, direction, def.Tuning.ShellDamage);
    }

    private void FireShell(int index, in EnemyDef def)
    {
        var from = _enemies.Position[index];

        // The shell is aimed at where the player stands now and bursts there.
        if (!_shells.Add(from, _playerPosition, _enemies.Type[index], def.Tuning.ShellSpeed,
            def.Tuning.ShellDamage, def.Tuning.ShellBlastRadius, false))
        {
            return;
        }

        Emit(SimEventKind.ShellFired, from, (_playerPosition - from).Normalized(default), def.Tuning.ShellDamage);
    }

    // Bolts fly straight and hit the player or cover; lobbed shells burst
    // where they were aimed when their time runs out.
    [HotPath]
    private void UpdateShells()
    {
        // Bolts hit within the player's radius plus the bolt's radius.
        var reach = _config.PlayerRadius + BoltRadius;

        // Runs backwards, because shells are removed mid-loop.
        for (var i = _shells.Count - 1; i >= 0; i--)
        {
            var previous = _shells.Position[i];
            _shells.Position[i] = previous + _shells.Velocity[i] * Ticks.Dt;

            if (_shells.Direct[i])
            {
                // Tested at the bolt's new position only.
                var struck = _shells.Position[i].DistanceSquaredTo(_playerPosition) <= reach * reach;
                // A bolt that reaches an invulnerable player does no harm but is still removed.
                if (struck && !IsInvulnerable)
                {
                    HurtPlayer(_shells.Damage[i], _shells.OwnerType[i], DamageKind.Bolt, true);
                }

                // Cover is only tested when the bolt did not strike the player.
                var wall = -1;
                if (!struck)
                {
                    wall = _cover.Hit(previous, _shells.Position[i], BoltRadius, out var point);
                    if (wall >= 0)
                    {
                        Emit(SimEventKind.CoverHit, point, _shells.Velocity[i].Normalized(default), 0f);
                    }
                }

                // The lifetime counts down only for bolts still flying after the hit tests.
                if (struck || wall >= 0 || --_shells.TicksLeft[i] <= 0
                    || !IsInsideArena(_shells.Position[i]))
                {
                    _shells.RemoveAt(i);
                }

                continue;
            }

            // A lobbed shell lands when its count runs out, not when it reaches the target.
            if (--_shells.TicksLeft[i] > 0)
            {
                continue;
            }

            var target = _shells.Target[i];
            var blast = _shells.BlastRadius[i];
            Emit(SimEventKind.ShellLanded, target, Vec2.Zero, blast);

            // The player's shells hurt enemies only; enemy shells hurt the player only.
            if (_shells.FromPlayer[i])
            {
                BurstOnEnemies(target, blast, _shells.Damage[i]);
            }
            else if (!IsInvulnerable && target.DistanceSquaredTo(_playerPosition) <= blast * blast)
            {
                HurtPlayer(_shells.Damage[i], _shells.OwnerType[i], DamageKind.Blast, true);
            }

            _shells.RemoveAt(i);
        }
    }

    /// <summary>
    /// The damage stat, raised by escalation and, while empowered, multiplied by the empower scale.
    /// </summary>
    private float DamageNow => _stats[Stat.Damage] * (1f + _escalation) * (_empoweredUntil > Tick ? _empowerScale : 1f);
    /// <summary>
    /// With no cooldown the dodge always reads as ready; otherwise this is the fraction of the
    /// cooldown already spent.
    /// </summary>
    private float DodgeReady => _dodgeCooldownTicks <= 0 ? 1f : 1f - _dodgeCooldownLeft / (float)_dodgeCooldownTicks;

    // --- spawning -----------------------------------------------------------

    // Spawns this tick's batch on a ring round the player, under the cap,
    // with up to eight tries each to find open ground.
    // RNG used: Spawn.
    [HotPath]
    private void UpdateSpawning()
    {
        // Every spawn draw comes from this one stream.
        ref var rng = ref _rng.Stream(RngStream.Spawn);
        // A batch of zero means nothing spawns this tick.
        var batch = _director.WaveSize(_enemies.Count);

        if (batch == 0)
        {
            return;
        }

        var director = _content.Director;

        for (var i = 0; i < batch; i++)
        {
            // Stops when either the pool or the director's cap is full.
            if (_enemies.IsFull || !_director.HasRoom(_enemies.Count))
            {
                return;
            }

            var type = _director.PickArchetype(ref rng);
            var def = _content.Enemies[type];
            // Type and elite are drawn before placement, so they are spent even if all eight tries
            // fail.
            var elite = RollElite(ref rng);

            for (var attempt = 0; attempt < 8; attempt++)
            {
                // Distance is the spawn radius plus a random jitter, in a random direction.
                var distance = director.SpawnRadius + rng.NextFloat(0f, director.SpawnRadiusJitter);
                var position = _playerPosition + Vec2.FromAngle(rng.NextAngle()) * distance;

                // A spot outside the arena or inside cover costs the attempt;
                // the ring is not re-aimed.
                if (!IsInsideArena(position, def.Radius) || _cover.Covers(position, def.Radius))
                {
                    continue;
                }

                // Placed on the first spot that is inside the arena and clear of cover.
                _enemies.Add(position, type, def, elite, _content.Enemies.Elites);
                // The director counts the spawn at the elite's cost.
                _director.NoteSpawned(type, CostOf(elite));
                break;
            }
        }
    }

    // One draw for whether the spawn is elite and one for which kind, both
    // always taken so the stream stays in step.
    [HotPath]
    private EnemyElite RollElite(ref Pcg32 rng)
    {
        // Both draws are taken whatever the roll, so the stream moves the same amount either way.
        var roll = rng.NextFloat();
        var pick = rng.NextInt(0, 3);
        // The elite chance depends on the director's minutes of play, and the pick selects one of
        // the kinds after None.
        return roll < _content.Enemies.Elites.ChanceAt(Ticks.MinutesAt(_director.Clock))
            ? (EnemyElite)(1 + pick)
            : EnemyElite.None;
    }

    // What an enemy counts against the director's budget: elites cost more.
    private float CostOf(EnemyElite elite) =>
        elite == EnemyElite.None ? 1f : _content.Enemies.Elites.SpawnCostMultiplier;
}
