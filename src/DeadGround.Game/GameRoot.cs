/*
 * Hosts one run of the sim inside a Godot Node2D. On load it builds the camera, the HUD and the
 * upgrade, weapon and pause panels, then loads one content pack that every run shares. Each
 * unpaused physics tick reads keys, mouse and pad into an InputFrame, steps the sim once and
 * stores the tick's positions for interpolation. The tick also feeds the sim's drained events into
 * hit effects. Every frame, _Process moves the camera and rewrites the HUD, then requests a
 * redraw, and _Draw paints the latest snapshot from the ground up to the player. The _choosing and
 * _paused flags stop stepping while a panel is in charge, but drawing goes on.
 */
using System.Collections.Generic;
using DeadGround.Content;
using DeadGround.ContentLoading;
using DeadGround.Core;
using DeadGround.Entities;
using DeadGround.Run;
using Godot;

namespace DeadGround.Game
{
    // Hosts the sim, reads input for it and draws what it reports.

    public partial class GameRoot : Node2D
    {
        /// <summary>
        /// Palette for every draw call. Several colours are also reused at lower opacity through
        /// new Color(colour, alpha) instead of adding separate entries.
        /// </summary>
        static readonly Color Ground = new("0b0d12");
        static readonly Color Grid = new("141b26");
        static readonly Color Structure = new("2a3547");
        static readonly Color StructureFace = new("39485f");
        static readonly Color Player = new("f5efe3");
        static readonly Color PlayerFire = new("8fe9f7");
        static readonly Color Enemy = new("b8414a");
        static readonly Color Pickup = new("5ce46a");
        static readonly Color Warning = new("e8873a");
        static readonly Color HitFlash = new("ffffff");
        static readonly Color ShieldFlare = new("ffcf8a");
        static readonly Color EliteArmoured = new("9aa7c7");
        static readonly Color EliteHasted = new("f2d857");
        static readonly Color EliteSplitting = new("a86ad6");

        // Keyed by id, not slot: slots reshuffle as enemies die and swap-removal fills a hole.
        readonly Dictionary<long, Vector2> _previousEnemyPositions = new();
        /// <summary>
        /// Positions at the latest tick. CaptureForInterpolation copies them into the previous map
        /// before refilling it, so an enemy that first appears this tick has no previous entry.
        /// </summary>
        readonly Dictionary<long, Vector2> _currentEnemyPositions = new();
        /// <summary>
        /// Holds hit flashes, shield flares, sparks and chips. It is fed once per stepped tick from
        /// the sim's drained events and read while drawing.
        /// </summary>
        readonly HitEffects _effects = new();
        /// <summary>
        /// World units between grid lines. A line is drawn at every multiple of this up to and
        /// including the arena edge.
        /// </summary>
        const float GridSpacing = 200f;
        /// <summary>
        /// Also widens the lance, sweeping and crouch strips: it is added to the telegraph width
        /// before doubling, so a width of 20 draws a strip 2·(20+12) = 64 wide.
        /// </summary>
        const float PlayerRadius = 12f;
        const float CameraZoom = 1.5f;

        // How far the aim pulls the view at most, and how many seconds the pull takes to settle.
        const float CursorPull = 80f;
        /// <summary>
        /// With a 1/60 s tick, ApproachFraction(0.1) is 1 − e^(−0.5) ≈ 0.39, so the camera covers
        /// about 39% of its remaining offset each tick.
        /// </summary>
        const float CameraSettleSeconds = 0.1f;

        /// <summary>
        /// All of these are assigned in _Ready before any tick or frame uses them. The
        /// null-forgiving initialisers only silence nullable warnings.
        /// </summary>
        private UpgradePanel _upgrades = null!;
        private WeaponPanel _weapons = null!;
        private PauseMenu _pause = null!;
        private ColorRect _xpBar = null!;
        private Camera2D _camera = null!;
        private Label _stats = null!;
        private Label _message = null!;
        private Label _contentNote = null!;
        /// <summary>
        /// _content is loaded once and kept across runs; drawing indexes its Enemies list by the
        /// snapshot's type ids. StartRun replaces _sim with a new instance.
        /// </summary>
        ContentPack _content = null!;
        Sim _sim = null!;
        /// <summary>
        /// Player and camera positions at the previous and the latest tick boundary. _Process and
        /// _Draw blend them by the physics interpolation fraction.
        /// </summary>
        Vector2 _previousPlayerPosition;
        Vector2 _currentPlayerPosition;
        Vector2 _previousCameraPosition;
        Vector2 _currentCameraPosition;
        /// <summary>
        /// Dodge state from the previous ReadInput call. It lets only the edge (held now, not held
        /// before) reach the sim as a dodge press.
        /// </summary>
        bool _dodgeWasHeld;
        /// <summary>
        /// True while the weapon panel is open. Together with _paused it keeps _PhysicsProcess from
        /// stepping, while _Process and _Draw keep rendering the last snapshot.
        /// </summary>
        bool _choosing;
        bool _paused;

        public override void _Ready()
        {
            _camera = new Camera2D { Zoom = Vector2.One * CameraZoom };
            AddChild(_camera);

            // The HUD sits on a CanvasLayer, so its labels and XP bar stay fixed on screen while
            // the camera moves and zooms the world.
            var hud = new CanvasLayer();
            AddChild(hud);
            _stats = new Label { Position = new Vector2(14f, 10f) };
            hud.AddChild(_stats);
            _message = new Label { Visible = false };
            _message.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _message.HorizontalAlignment = HorizontalAlignment.Center;
            hud.AddChild(_message);
            _contentNote = new Label { Visible = false, Modulate = new Color(1f, 1f, 1f, 0.45f) };
            _contentNote.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
            // With the bottom-left anchor, the negative Y offset lifts the note 26 pixels above
            // the bottom edge of the screen.
            _contentNote.Position = new Vector2(14f, -26f);
            hud.AddChild(_contentNote);

            // Starts zero wide. _Process sets its width each frame to the viewport width times the
            // XP fraction.
            _xpBar = new ColorRect { Color = Pickup, Position = Vector2.Zero, Size = new Vector2(0f, 3f) };
            hud.AddChild(_xpBar);

            _upgrades = new UpgradePanel();
            _upgrades.Chosen += OnUpgradeChosen;
            AddChild(_upgrades);

            _weapons = new WeaponPanel();
            // A picked weapon index goes straight into StartRun, which builds a fresh sim for it
            // and clears _choosing.
            _weapons.Chosen += StartRun;
            AddChild(_weapons);

            _pause = new PauseMenu();
            _pause.Resumed += () => _paused = false;
            // Restart reopens the weapon choice instead of starting a run directly. The old sim
            // stays frozen and drawn underneath until a weapon is picked.
            _pause.Restarted += () => { _paused = false; ChooseWeapon(); };
            AddChild(_pause);

            var loaded = ContentFiles.Resolve(ProjectSettings.GlobalizePath("res://"));
            _content = loaded.Pack;
            ShowContentSource(loaded);
            // StartRun runs first with weapon 0 so that _sim already exists when _Process and
            // _Draw run behind the weapon panel. ChooseWeapon then holds stepping until a real
            // choice arrives.
            StartRun();
            ChooseWeapon();
        }

        void ShowContentSource(LoadedContent loaded)
        {
            // :x16 writes the pack hash as 16 lowercase hex digits. Only directory-loaded content
            // gets the word "from" before its origin.
            var note = loaded.Source == ContentSource.Directory
                ? $"content {loaded.Pack.Hash:x16} from {loaded.Origin}"
                : $"content {loaded.Pack.Hash:x16} {loaded.Origin}";
            GD.Print(note);

            // A release build is not where you go to hunt a content bug; stay out of the way.
            if (OS.IsDebugBuild())
            {
                _contentNote.Text = note;
                _contentNote.Visible = true;
            }
        }

        /// <summary>
        /// Leaves the current sim in place but frozen. It clears the death or victory message and
        /// any upgrade cards, so only the weapon panel shows.
        /// </summary>
        void ChooseWeapon()
        {
            _choosing = true;
            _message.Visible = false;
            _upgrades.HideCards();
            _weapons.ShowWeapons(_content.Weapons);
        }

        /// <summary>
        /// Resets all per-run view state along with the sim. Effects and both enemy maps are
        /// emptied so nothing lerps or flashes from the old run, and all four player and camera
        /// positions are set to the new spawn so the first frames don't slide across from the old
        /// camera.
        /// </summary>
        void StartRun(int weapon = 0)
        {
            _sim = new Sim(1, _content, weapon);
            _choosing = false;
            _upgrades.HideCards();
            _effects.Clear();
            _previousEnemyPositions.Clear();
            _currentEnemyPositions.Clear();
            _currentPlayerPosition = ToGodot(_sim.PlayerPosition);
            _previousPlayerPosition = _currentPlayerPosition;
            _currentCameraPosition = _currentPlayerPosition;
            _previousCameraPosition = _currentPlayerPosition;
            _message.Visible = false;
        }

        public override void _UnhandledKeyInput(InputEvent @event)
        {
            // Only fresh key-downs count. Auto-repeat echoes are dropped, so holding R or Escape
            // fires once.
            if (@event is not InputEventKey { Pressed: true, Echo: false } key)
            {
                return;
            }

            switch (key.Keycode)
            {
                case Key.R:
                    ChooseWeapon();
                    break;
                case Key.Escape:
                    _paused = true;
                    _pause.Open();
                    break;
            }
        }

        /// <summary>
        /// The order matters. Input is read against the last tick's positions, then the sim steps
        /// once, then positions are captured for the frames until the next tick, and finally events
        /// are drained into effects.
        /// </summary>
        public override void _PhysicsProcess(double delta)
        {
            if (_choosing || _paused)
            {
                return;
            }
            var input = ReadInput();
            var status = _sim.Step(in input);
            CaptureForInterpolation();
            ConsumeEvents();

            // The Visible checks keep the cards, and below the message text, from being reset
            // every tick while the sim waits or the run is over.
            if (_sim.AwaitingChoice && !_upgrades.Visible)
            {
                _upgrades.ShowCards(_sim.OfferedCards);
            }
            if (status == SimStatus.PlayerDead && !_message.Visible)
            {
                _message.Text = $"Dead in act {_sim.Act} at level {_sim.Level} · R to choose a weapon and go again";
                _message.Visible = true;
            }
            if (status == SimStatus.PlayerWon && !_message.Visible)
            {
                _message.Text = $"All three acts cleared at level {_sim.Level} · R to choose a weapon and go again";
                _message.Visible = true;
            }
        }

        /// <summary>
        /// Clicks that arrive when no choice is pending are ignored. If the sim still awaits a
        /// choice after applying this one, its new offer replaces the cards instead of hiding them.
        /// </summary>
        void OnUpgradeChosen(int index)
        {
            if (!_sim.AwaitingChoice)
            {
                return;
            }
            _sim.ChooseUpgrade(index);
            if (_sim.AwaitingChoice)
            {
                _upgrades.ShowCards(_sim.OfferedCards);
            }
            else
            {
                _upgrades.HideCards();
            }
        }

        InputFrame ReadInput()
        {
            // Opposite keys cancel each other. Diagonals are normalised so they are no faster: D+S
            // gives (1, 1), which becomes about (0.707, 0.707).
            var move = new Vector2(
                (Input.IsKeyPressed(Key.D) ? 1f : 0f) - (Input.IsKeyPressed(Key.A) ? 1f : 0f),
                (Input.IsKeyPressed(Key.S) ? 1f : 0f) - (Input.IsKeyPressed(Key.W) ? 1f : 0f));
            if (move != Vector2.Zero)
            {
                move = move.Normalized();
            }
            // The pad's stick, for when there is one. Godot zeroes any axis under its
            // deadzone, so a resting stick contributes nothing rather than drifting.
            var pad = Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down");
            // The stick is used only when no movement key is held and its length is past 0.2 (0.04
            // squared). LimitLength caps it at 1 but keeps a partial tilt slower.
            if (move == Vector2.Zero && pad.LengthSquared() > 0.04f)
            {
                move = pad.LimitLength();
            }

            // Aim at the cursor, or hold the last aim direction when it's on the player.
            var toMouse = GetGlobalMousePosition() - _currentPlayerPosition;
            // A cursor within 1 unit of the player gives no usable direction, so the sim's current
            // aim is kept. The offset is measured from the last tick's player position, not the
            // interpolated one on screen.
            var aim = toMouse.LengthSquared() > 1f
                ? new Vec2(toMouse.Normalized().X, toMouse.Normalized().Y)
                : _sim.Snapshot().PlayerAim;

            // Space or the right mouse button dodges. Only the frame the hold begins sends
            // dodgePressed, so holding does not repeat the dodge.
            var dodgeHeld = Input.IsKeyPressed(Key.Space) || Input.IsMouseButtonPressed(MouseButton.Right);
            var dodgePressed = dodgeHeld && !_dodgeWasHeld;
            _dodgeWasHeld = dodgeHeld;

            // The last argument is the cursor's distance from the player. It is sent even when the
            // aim fell back to the previous direction.
            return new InputFrame(new Vec2(move.X, move.Y), aim, Input.IsMouseButtonPressed(MouseButton.Left), dodgePressed, toMouse.Length());
        }

        void CaptureForInterpolation()
        {
            var snapshot = _sim.Snapshot();
            _previousPlayerPosition = _currentPlayerPosition;
            _currentPlayerPosition = ToGodot(snapshot.PlayerPosition);

            // The maps are copied rather than swapped. The previous map then holds exactly the
            // enemies present last tick, and enemies removed this tick drop out of both maps.
            _previousEnemyPositions.Clear();
            foreach (var kvp in _currentEnemyPositions)
            {
                _previousEnemyPositions[kvp.Key] = kvp.Value;
            }
            _currentEnemyPositions.Clear();
            for (var i = 0; i < snapshot.EnemyPositions.Length; i++)
            {
                _currentEnemyPositions[snapshot.EnemyIds[i]] = ToGodot(snapshot.EnemyPositions[i]);
            }

            _previousCameraPosition = _currentCameraPosition;
            var toMouse = GetGlobalMousePosition() - _currentPlayerPosition;
            // The view leads the player by 35% of the cursor offset, capped at CursorPull. For
            // example, a cursor 300 units right gives 105, which is capped to 80.
            var target = _currentPlayerPosition + (toMouse * 0.35f).LimitLength(CursorPull);
            // The camera moves only a fraction of the way to the target each tick. A jumping
            // cursor therefore swings the view smoothly instead of snapping it.
            _currentCameraPosition = _currentCameraPosition.Lerp(target, ApproachFraction(CameraSettleSeconds));
        }

        void ConsumeEvents()
        {
            _effects.Age();
            _effects.Consume(_sim.Drain());
        }

        // Exponential approach per 60 Hz tick whose time constant is a third of `settleSeconds`:
        // after that many seconds the offset has closed to within 5% of its target.
        static float ApproachFraction(float settleSeconds)
            => 1f - Mathf.Exp(-Ticks.Dt / (settleSeconds / 3f));

        public override void _Process(double delta)
        {
            // _previousPlayerPosition/_currentPlayerPosition are already held at the true tick
            // boundaries by CaptureForInterpolation, so lerping between them by the physics
            // interpolation fraction smooths the view between ticks.
            var alpha = (float)Engine.GetPhysicsInterpolationFraction();

            _camera.Position = _previousCameraPosition.Lerp(_currentCameraPosition, alpha);

            var snapshot = _sim.Snapshot();
            // At 60 ticks a second, Tick/3600 is minutes and Tick/60 % 60 is seconds. For example,
            // tick 7380 shows 2:03.
            _stats.Text = $"level {snapshot.Level}   {snapshot.Tick / 3600}:{snapshot.Tick / 60 % 60:00}   "
                + $"{_sim.Kills} kills   {snapshot.EnemyPositions.Length} enemies   " +
                $"budget {_sim.SpentBudget:0}/{_sim.SpawnBudget:0}   " +
                $"{snapshot.PlayerHealth:0} hp   {Engine.GetFramesPerSecond()} fps";

            // An XpToNextLevel of zero or less would divide by zero, so the bar shows empty
            // instead. Overshoot is clamped to a full bar.
            var fraction = snapshot.XpToNextLevel > 0f
                ? Mathf.Clamp(snapshot.Xp / snapshot.XpToNextLevel, 0f, 1f)
                : 0f;
            _xpBar.Size = new Vector2(GetViewportRect().Size.X * fraction, 3f);

            // _Draw only runs after QueueRedraw, so calling it every frame keeps the world
            // repainting as the interpolation fraction changes.
            QueueRedraw();
        }

        public override void _Draw()
        {
            var alpha = (float)Engine.GetPhysicsInterpolationFraction();
            var snapshot = _sim.Snapshot();

            var arena = new Vector2(snapshot.ArenaSize.X, snapshot.ArenaSize.Y);
            DrawRect(new Rect2(Vector2.Zero, arena), Ground);
            // The <= includes the far edge when the arena size is a multiple of the spacing: a
            // 1000-wide arena gets lines at 0, 200, …, 1000.
            for (var x = 0f; x <= arena.X; x += GridSpacing)
            {
                DrawLine(new Vector2(x, 0f), new Vector2(x, arena.Y), Grid);
            }
            for (var y = 0f; y <= arena.Y; y += GridSpacing)
            {
                DrawLine(new Vector2(0f, y), new Vector2(arena.X, y), Grid);
            }

            // Ground markers and telegraphs are drawn first so that the bodies drawn after them
            // sit on top.
            DrawCover(in snapshot);
            DrawShellMarkers(in snapshot);
            DrawTelegraphs(in snapshot, alpha);
            DrawBossTelegraphs(in snapshot);

            for (var i = 0; i < snapshot.EnemyPositions.Length; i++)
            {
                var id = snapshot.EnemyIds[i];
                var position = ToGodot(snapshot.EnemyPositions[i]);
                // An enemy with no previous-tick entry, such as a new spawn, is drawn at its
                // current position instead of lerping toward it from the origin.
                var drawn = _previousEnemyPositions.TryGetValue(id, out var previous)
                    ? previous.Lerp(position, alpha)
                    : position;
                DrawEnemy(in snapshot, i, drawn);
            }

            // Over the bodies but under the player.
            DrawShells(in snapshot);
            DrawSparks();
            DrawCoverEffects();

            foreach (var gem in snapshot.GemPositions)
            {
                DrawCircle(ToGodot(gem), 4f, Pickup);
            }
            for (var i = 0; i < snapshot.ProjectilePositions.Length; i++)
            {
                var projectilePosition = ToGodot(snapshot.ProjectilePositions[i]);
                var heading = ToGodot(snapshot.ProjectileVelocities[i]).Normalized();
                // Each projectile is a 14-unit streak centred on its position and laid along its
                // velocity.
                DrawLine(projectilePosition - heading * 7f, projectilePosition + heading * 7f, PlayerFire, 6f, true);
            }

            // The player is not drawn once health reaches zero, which leaves the death message
            // over the arena.
            if (snapshot.PlayerHealth > 0f)
            {
                var playerPosition = _previousPlayerPosition.Lerp(_currentPlayerPosition, alpha);
                DrawPlayer(in snapshot, playerPosition);
            }
        }

        // The body at its type's size, flashed and punched by a fresh hit, then what marks its kind.
        void DrawEnemy(in WorldSnapshot snapshot, int index, Vector2 position)
        {
            var type = _content.Enemies[snapshot.EnemyTypes[index]];
            var radius = type.Radius;
            var body = Enemy;
            // On a recent hit, flash blends the body toward white and punch grows the radius in
            // proportion: a punch of 0.2 on a radius of 10 draws 12.
            if (_effects.TryHit(snapshot.EnemyIds[index], snapshot.EnemyMaxHealth[index], out var flash, out var punch))
            {
                body = body.Lerp(HitFlash, flash);
                radius *= 1f + punch;
            }

            DrawCircle(position, radius, body);
            if (type.Archetype == EnemyArchetype.Shielder)
            {
                DrawShield(in snapshot, index, position, radius, body);
            }
            if (type.Archetype == EnemyArchetype.Boss)
            {
                var facing = ToGodot(snapshot.EnemyHeadings[index]);
                // side is facing turned a quarter turn, giving the second axis for the boss
                // silhouette.
                DrawBossBody(in snapshot, position, facing, new Vector2(-facing.Y, facing.X), radius, body);
                DrawBossBar(in snapshot, index, position, radius);
            }
            // Drawn last so the ring sits outside the shield and boss shapes at 1.55 radii.
            DrawEliteOutline(snapshot.EnemyElites[index], position, radius);
        }

        // Faded while nothing can hurt it; the ring round it closes as the dodge comes back.
        void DrawPlayer(in WorldSnapshot snapshot, Vector2 position)
        {
            var aim = ToGodot(snapshot.PlayerAim);
            // The body is drawn at 45% opacity while the player is invulnerable.
            DrawCircle(position, PlayerRadius, snapshot.PlayerInvulnerable ? new Color(Player, 0.45f) : Player);
            DrawLine(position + aim * (PlayerRadius * 0.5f), position + aim * (PlayerRadius + 10f), PlayerFire, 4f, true);
            // The ring starts at the top (−π/2) and sweeps clockwise on screen by a full turn
            // times DodgeReadyFraction: 0.5 draws a half ring.
            DrawArc(position, PlayerRadius + 5f, -Mathf.Pi / 2f, -Mathf.Pi / 2f + Mathf.Tau * snapshot.DodgeReadyFraction,
                24, new Color(PlayerFire, 0.6f), 2f, true);
        }

        // Anchored at the body and centred on its heading, as wide as the shield's arc.
        void DrawShield(in WorldSnapshot snapshot, int index, Vector2 position, float radius, Color body)
        {
            var type = _content.Enemies[snapshot.EnemyTypes[index]];
            var heading = ToGodot(snapshot.EnemyHeadings[index]);
            // A zero heading has no angle to centre on, so no shield is drawn at all.
            if (heading == Vector2.Zero)
            {
                return;
            }
            // ShieldArcCosine is the cosine of the half-angle. It is clamped so that Acos cannot
            // return NaN, and 0.5 gives a 60° half-angle, a 120° arc.
            var half = Mathf.Acos(Mathf.Clamp(type.Tuning.ShieldArcCosine, -1f, 1f));
            var angle = heading.Angle();

            var flare = _effects.BlockFlare(snapshot.EnemyIds[index]);
            var colour = flare > 0f ? body.Lerp(ShieldFlare, 0.4f + 0.6f * flare) : body;
            // The arc thickens from 0.45 to 0.75 radii as the block flare goes from 0 to 1, while
            // its colour moves toward the flare colour.
            DrawArc(position, radius * 1.15f, angle - half, angle + half, 16, colour, radius * (0.45f + 0.3f * flare), true);
        }

        void DrawCover(in WorldSnapshot snapshot)
        {
            for (var i = 0; i < snapshot.CoverRadii.Length; i++)
            {
                var from = ToGodot(snapshot.CoverFrom[i]);
                var to = ToGodot(snapshot.CoverTo[i]);
                var radius = snapshot.CoverRadii[i];
                DrawCapsule(from, to, radius, Structure);
                // The face is drawn over the outer capsule at 85% of its radius, leaving a rim of
                // 15% of the radius.
                DrawCapsule(from, to, radius * 0.85f, StructureFace);
            }
        }

        void DrawCapsule(Vector2 from, Vector2 to, float radius, Color colour)
        {
            // When both ends are the same point only one circle is drawn. Otherwise a line twice
            // the radius wide gets round caps at both ends.
            if (from != to)
            {
                DrawLine(from, to, colour, radius * 2f);
                DrawCircle(to, radius, colour);
            }
            DrawCircle(from, radius, colour);
        }

        // Two short lines fanning out along the chip's direction, growing as they fade.
        void DrawCoverEffects()
        {
            foreach (var spark in _effects.Chips)
            {
                var across = new Vector2(-spark.Direction.Y, spark.Direction.X);
                var colour = new Color(StructureFace, spark.Fade);
                // Each arm grows from 6 units at full strength to 16 as Fade falls to 0, while it
                // fades out.
                var length = 6f + 10f * (1f - spark.Fade);
                DrawLine(spark.Position, spark.Position + spark.Direction * length + across * 4f, colour, 2f, true);
                DrawLine(spark.Position, spark.Position + spark.Direction * length - across * 4f, colour, 2f, true);
            }
        }

        // Drawn ahead of the hit, along the spark's direction.
        void DrawSparks()
        {
            foreach (var spark in _effects.Sparks)
            {
                var across = new Vector2(-spark.Direction.Y, spark.Direction.X);
                // The sparks start 18 units along the direction from the hit point, and each arm
                // grows from 10 to 18 as Fade falls.
                var at = spark.Position + spark.Direction * 18f;
                var colour = new Color(ShieldFlare, spark.Fade);
                var length = 10f + 8f * (1f - spark.Fade);
                DrawLine(at, at + spark.Direction * length + across * 6f, colour, 2f, true);
                DrawLine(at, at + spark.Direction * length - across * 6f, colour, 2f, true);
            }
        }

        // Over whatever the type already draws — a counter-focused player should still be
        // able to tell a shield from a casing at a glance.
        void DrawEliteOutline(EnemyElite elite, Vector2 position, float radius)
        {
            if (elite == EnemyElite.None)
            {
                return;
            }
            // Any elite value other than Armoured or Hasted falls through to the splitting colour.
            var colour = elite switch
            {
                EnemyElite.Armoured => EliteArmoured,
                EnemyElite.Hasted => EliteHasted,
                _ => EliteSplitting,
            };
            DrawArc(position, radius * 1.55f, 0f, Mathf.Tau, 24, colour, 3f, true);
        }

        void DrawBossBody(in WorldSnapshot snapshot, Vector2 position, Vector2 facing, Vector2 side, float radius, Color body)
        {
            switch (snapshot.BossKind)
            {
                case BossKind.Harrier:
                {
                    // 0.7071 is 1/√2, so facing ± side are unit diagonals. The two bars cross as
                    // an X with half-length 1.3 radii.
                    var spread = (facing + side) * 0.7071f * radius * 1.3f;
                    var spread2 = (facing - side) * 0.7071f * radius * 1.3f;
                    DrawLine(position - spread, position + spread, body, radius * 0.34f);
                    DrawLine(position - spread2, position + spread2, body, radius * 0.34f);
                    break;
                }
                case BossKind.Lancer:
                    // A thick rear section, then a thin spike reaching 1.7 radii ahead.
                    DrawLine(position - facing * radius * 0.55f, position + facing * radius * 0.35f, body, radius * 0.85f);
                    DrawLine(position + facing * radius * 0.35f, position + facing * radius * 1.7f, body, radius * 0.32f);
                    break;
                default:
                    // Any other boss kind draws a broad bar along the facing crossed by a longer,
                    // thinner bar along the side.
                    DrawLine(position - facing * radius * 0.45f, position + facing * radius * 0.45f, body, radius * 1.6f);
                    DrawLine(position - side * radius * 1.15f, position + side * radius * 1.15f, body, radius * 0.7f);
                    break;
            }
        }

        void DrawBossBar(in WorldSnapshot snapshot, int index, Vector2 position, float radius)
        {
            // Only the enemy at BossIndex gets a bar. A non-positive max health skips it, which
            // also prevents a division by zero.
            if (index != snapshot.BossIndex || snapshot.BossMaxHealth <= 0f)
            {
                return;
            }
            const float halfWidth = 90f;
            var fraction = Mathf.Clamp(snapshot.EnemyHealth[index] / snapshot.BossMaxHealth, 0f, 1f);
            var top = new Vector2(position.X - halfWidth, position.Y - radius - 26f);
            DrawRect(new Rect2(top, new Vector2(halfWidth * 2f, 6f)), new Color(Ground, 0.85f));
            DrawRect(new Rect2(top, new Vector2(halfWidth * 2f * fraction, 6f)),
                snapshot.BossPhase > 1 ? Warning : Enemy);
            var middle = top.X + halfWidth;
            // A tick mark at the bar's midpoint marks half health.
            DrawLine(new Vector2(middle, top.Y - 2f), new Vector2(middle, top.Y + 6f + 2f), new Color(Player, 0.8f), 2f);
        }

        // Read from the telegraph fields the boss itself stepped, not re-derived here —
        // the picture and the damage must not be allowed to drift apart.
        void DrawBossTelegraphs(in WorldSnapshot snapshot)
        {
            var center = ToGodot(snapshot.TelegraphCentre);
            var direction = ToGodot(snapshot.TelegraphDirection);
            var radius = snapshot.TelegraphRadius;
            var progress = snapshot.TelegraphProgress;

            switch (snapshot.Telegraph)
            {
                case BossTelegraph.Slam:
                    // The outer ring brightens from alpha 0.3 to 0.8 as progress runs from 0 to 1,
                    // while the inner ring grows out to the full radius.
                    DrawArc(center, radius, 0f, Mathf.Tau, 48, new Color(Warning, 0.3f + 0.5f * progress), 3f, true);
                    DrawArc(center, radius * progress, 0f, Mathf.Tau, 48, new Color(Warning, 0.2f), 10f, true);
                    break;

                case BossTelegraph.Sweep:
                case BossTelegraph.Cut:
                {
                    var angle = Mathf.Atan2(direction.Y, direction.X);
                    // As with the shield, the arc cosine is the cosine of the half-angle. The band
                    // also thickens with progress, from nothing to 0.35 radii.
                    var half = Mathf.Acos(Mathf.Clamp(snapshot.TelegraphArcCosine, -1f, 1f));
                    DrawArc(center, radius * 0.8f, angle - half, angle + half, 32, new Color(Warning, 0.3f + 0.5f * progress), radius * 0.35f * progress, true);
                    break;
                }

                case BossTelegraph.Lunge:
                    DrawLine(center, center + direction * radius, new Color(Warning, 0.25f + 0.45f * progress), 14f, true);
                    break;

                case BossTelegraph.Fissure:
                    DrawLine(center, center + direction * radius, new Color(Warning, 0.4f), 10f, true);
                    break;

                case BossTelegraph.Lance:
                    DrawLine(center, center + direction * radius, new Color(Warning, 0.2f + 0.4f * progress), (snapshot.TelegraphWidth + PlayerRadius) * 2f, true);
                    break;

                case BossTelegraph.Sweeping:
                    DrawLine(center, center + direction * radius, new Color(Warning, 0.18f + 0.35f * progress), (snapshot.TelegraphWidth + PlayerRadius) * 2f, true);
                    DrawLine(center, center + direction * radius * progress, new Color(Warning, 0.5f), 4f, true);
                    break;

                case BossTelegraph.Crouch:
                    DrawLine(center, center + direction * radius, new Color(HitFlash, 0.8f), 10f, true);
                    DrawLine(center, center + direction * radius, new Color(Warning, 0.45f), (snapshot.TelegraphWidth + PlayerRadius) * 2f, true);
                    break;

                case BossTelegraph.Seed:
                    DrawArc(center, radius * progress, 0f, Mathf.Tau, 40, new Color(Warning, 0.15f + 0.3f * progress), 3f, true);
                    break;

                case BossTelegraph.Carpet:
                    DrawLine(center, center + direction * radius, new Color(Warning, 0.12f + 0.3f * progress), snapshot.TelegraphWidth * 2f, true);
                    DrawLine(center, center + direction * radius * progress, new Color(Warning, 0.5f), 4f, true);
                    break;

                case BossTelegraph.Plant:
                    DrawArc(center, 26f + 10f * progress, 0f, Mathf.Tau, 24, new Color(Warning, 0.25f + 0.4f * progress), 3f, true);
                    break;
            }

            for (var i = 0; i < snapshot.Cracks.Length; i++)
            {
                var ticks = snapshot.CrackTicksLeft[i];
                // A negative tick count skips the crack.
                if (ticks < 0)
                {
                    continue;
                }
                var at = ToGodot(snapshot.Cracks[i]);
                // The fill grows as ticks fall from 36 to 0: 18 ticks left draws a ring at half
                // the crack radius.
                var fraction = 1f - Mathf.Clamp(ticks / 36f, 0f, 1f);
                DrawArc(at, snapshot.CrackRadius, 0f, Mathf.Tau, 32, new Color(Warning, 0.5f), 2f, true);
                DrawArc(at, snapshot.CrackRadius * fraction, 0f, Mathf.Tau, 32, new Color(Warning, 0.25f), 6f, true);
            }

            DrawPods(in snapshot);
        }

        void DrawPods(in WorldSnapshot snapshot)
        {
            for (var i = 0; i < snapshot.PodPositions.Length; i++)
            {
                var target = ToGodot(snapshot.PodPositions[i]);
                // Max with 1 prevents a division by zero for a pod whose total is zero or less.
                var totalTicks = Mathf.Max(snapshot.PodTotalTicks[i], 1);
                var progress = 1f - Mathf.Clamp(snapshot.PodTicksLeft[i] / (float)totalTicks, 0f, 1f);

                switch (snapshot.PodStates[i])
                {
                    case PodState.Flying:
                    {
                        var start = ToGodot(snapshot.PodOrigins[i]);
                        var marked = start.Lerp(target, progress);
                        // The lift follows a parabola that peaks at 60 units halfway through the
                        // flight (240·0.5·0.5). It is subtracted from Y so the pod arcs upward on
                        // screen, while a faint dot stays on the landing point.
                        var lift = 240f * progress * (1f - progress);
                        DrawCircle(target, 6f, new Color(Warning, 0.25f));
                        DrawCircle(marked - new Vector2(0f, lift), 7f, Warning);
                        break;
                    }

                    case PodState.Armed:
                        DrawArc(target, snapshot.PodRadius, 0f, Mathf.Tau, 40, new Color(Warning, 0.45f), 2f, true);
                        DrawArc(target, snapshot.PodRadius * progress, 0f, Mathf.Tau, 40, new Color(Warning, 0.22f), 6f, true);
                        // A non-positive max health shows a full health ring instead of dividing
                        // by zero.
                        var healthFraction = snapshot.PodMaxHealth <= 0f
                            ? 1f
                            : Mathf.Clamp(snapshot.PodHealth[i] / snapshot.PodMaxHealth, 0f, 1f);
                        DrawCircle(target, snapshot.PodBodyRadius, new Color(Warning, 0.85f));
                        DrawArc(target, snapshot.PodBodyRadius + 4f, -Mathf.Pi / 2f, -Mathf.Pi / 2f + Mathf.Tau * healthFraction, 20, Player, 2f, true);
                        break;

                    default:
                        // Any other pod state fades its disc and ring out as progress rises toward
                        // 1.
                        DrawCircle(target, snapshot.PodRadius, new Color(Warning, 0.22f * (1f - progress)));
                        DrawArc(target, snapshot.PodRadius, 0f, Mathf.Tau, 40, new Color(Warning, 0.5f * (1f - progress)), 3f, true);
                        break;
                }
            }
        }

        void DrawTelegraphs(in WorldSnapshot snapshot, float alpha)
        {
            for (var i = 0; i < snapshot.EnemyStates.Length; i++)
            {
                if (snapshot.EnemyStates[i] != EnemyState.Windup)
                {
                    continue;
                }
                var type = _content.Enemies[snapshot.EnemyTypes[i]];
                // The line starts at the enemy's tick position rather than its interpolated one,
                // and points at the player's latest tick position.
                var from = ToGodot(snapshot.EnemyPositions[i]);
                var target = ToGodot(snapshot.PlayerPosition);
                var direction = (target - from).Normalized();
                // Dash speed is in units per second, so reach is speed times the dash duration in
                // seconds: 600 for 30 ticks at 60 per second reaches 300.
                var reach = type.Tuning.DashSpeed * type.Tuning.DashTicks / Ticks.PerSecond;
                DrawLine(from, from + direction * reach, new Color(Warning, 0.35f), 6f, true);
            }
        }

        void DrawShellMarkers(in WorldSnapshot snapshot)
        {
            for (var i = 0; i < snapshot.ShellTargets.Length; i++)
            {
                // Direct shells get no ground marker. Each other shell shows its blast ring, which
                // fills over its final 60 ticks: 30 left draws a half-radius fill.
                if (snapshot.ShellDirect[i])
                {
                    continue;
                }
                var target = ToGodot(snapshot.ShellTargets[i]);
                var radius = snapshot.ShellBlastRadii[i];
                var progress = 1f - Mathf.Clamp(snapshot.ShellTicksLeft[i] / 60f, 0f, 1f);
                DrawArc(target, radius, 0f, Mathf.Tau, 40, new Color(Warning, 0.25f + 0.45f * progress), 2f, true);
                DrawArc(target, radius * progress, 0f, Mathf.Tau, 40, new Color(Warning, 0.18f), 8f, true);
            }
        }

        void DrawShells(in WorldSnapshot snapshot)
        {
            for (var i = 0; i < snapshot.ShellPositions.Length; i++)
            {
                var position = ToGodot(snapshot.ShellPositions[i]);
                // Shells that are not direct are drawn as round dots. Direct ones are drawn as
                // short streaks along their velocity, longer behind than ahead.
                if (!snapshot.ShellDirect[i])
                {
                    DrawCircle(position, 7f, Warning);
                    continue;
                }
                var heading = ToGodot(snapshot.ShellVelocities[i]).Normalized();
                DrawLine(position - heading * 9f, position + heading * 5f, Warning, 5f, true);
            }
        }

        /// <summary>
        /// Copies the sim's Vec2 into Godot's Vector2 component by component.
        /// </summary>
        static Vector2 ToGodot(Vec2 value) => new(value.X, value.Y);
    }
}
