using System;
using System.Collections.Generic;
using Godot;

namespace DeadGround.Game;

// The reactions the simulation announced, shown until they fade. Hits flash the
// struck sprite and give it a punch; blocked hits spark and flare on the target;
// chipped hits leave a mark of their own.
public sealed class HitEffects
{
    // Direction is where the reaction travels, opposite to the incoming blow.
    // Fade is 1 when it appears, 0 when gone.
    public readonly record struct Spark(Vector2 Position, Vector2 Direction, float Fade);

    /// <summary>
    /// A hit or block shows while its count is 5 down to 1, so its fade runs 1.0, 0.8, 0.6, 0.4,
    /// 0.2 and then it is gone.
    /// </summary>
    private const int FlashTicks = 5;
    /// <summary>
    /// Each Age takes 1/12 off a mark's fade, so a spark or chip lasts about twelve ticks.
    /// </summary>
    private const int SparkTicks = 12;

    private readonly Dictionary<long, Hit> _hits = new();
    private readonly Dictionary<long, int> _blocks = new();
    private readonly List<Spark> _sparks = new();
    private readonly List<Spark> _chips = new();
    /// <summary>
    /// Shared by both passes in Age and cleared before each one. Ids that ran out are gathered
    /// first and removed after the loop.
    /// </summary>
    private readonly List<long> _expired = new();

    public IReadOnlyList<Spark> Sparks => _sparks;
    public IReadOnlyList<Spark> Chips => _chips;

    public void Clear()
    {
        _hits.Clear();
        _blocks.Clear();
        _sparks.Clear();
        _chips.Clear();
    }

    public void Consume(ReadOnlySpan<Run.SimEvent> events)
    {
        foreach (var e in events)
        {
            switch (e.Kind)
            {
                case Run.SimEventKind.EnemyHurt:
                    // The same target can be struck twice in a tick; the flash
                    // reads the hardest blow, not just the last one.
                    float landed = _hits.TryGetValue(e.Target, out var existing)
                        ? Mathf.Max(existing.Landed, e.Value)
                        : e.Value;
                    // Every new hit restarts the flash at full length, even on a target that is
                    // still flashing.
                    _hits[e.Target] = new Hit(FlashTicks, landed);
                    break;
                case Run.SimEventKind.ShotBlocked:
                    // A second block on the same target restarts its flare rather than adding to
                    // it.
                    _blocks[e.Target] = FlashTicks;
                    _sparks.Add(new Spark
                    {
                        Position = new Vector2(e.Position.X, e.Position.Y),
                        Direction = new Vector2(-e.Direction.X, -e.Direction.Y),
                        Fade = 1,
                    });
                    break;
                case Run.SimEventKind.CoverHit:
                    _chips.Add(new Spark
                    {
                        Position = new Vector2(e.Position.X, e.Position.Y),
                        Direction = new Vector2(-e.Direction.X, -e.Direction.Y),
                        Fade = 1,
                    });
                    break;
            }
        }
    }

    public void Age()
    {
        _expired.Clear();
        foreach (var (id, hit) in _hits)
        {
            // A hit at 1 is dropped instead of going to 0, so TryHit never sees a zero fade.
            if (hit.TicksLeft <= 1)
            {
                _expired.Add(id);
            }
            else
            {
                _hits[id] = hit with { TicksLeft = hit.TicksLeft - 1 };
            }
        }
        foreach (var id in _expired)
        {
            _hits.Remove(id);
        }

        _expired.Clear();
        foreach (var (id, ticksLeft) in _blocks)
        {
            if (ticksLeft <= 1)
            {
                _expired.Add(id);
            }
            else
            {
                _blocks[id] = ticksLeft - 1;
            }
        }
        foreach (var id in _expired)
        {
            _blocks.Remove(id);
        }

        Fade(_sparks);
        Fade(_chips);
    }

    private static void Fade(List<Spark> marks)
    {
        // Walks backwards so RemoveAt only shifts entries that have already been faded.
        for (var i = marks.Count - 1; i >= 0; i--)
        {
            var next = marks[i].Fade - 1f / SparkTicks;
            if (next <= 0)
            {
                marks.RemoveAt(i);
            }
            else
            {
                marks[i] = marks[i] with { Fade = next };
            }
        }
    }

    public bool TryHit(long id, float maxHealth, out float flash, out float punch)
    {
        if (!_hits.TryGetValue(id, out var hit))
        {
            flash = punch = 0;
            return false;
        }

        // Harder landed blows flash and snap a touch more, within bounds that keep
        // the reaction readable at any hit size.
        var strength = maxHealth > 0 ? Mathf.Clamp(hit.Landed / maxHealth, 0f, 1f) : 0f;
        // Worked example: Landed 30 against maxHealth 100 gives strength 0.3. A fresh hit then
        // gives flash 0.685 and punch 0.19, and both scale down with the fade.
        var fade = hit.TicksLeft / (float)FlashTicks;
        flash = fade * (0.55f + 0.45f * strength);
        punch = fade * (0.1f + 0.3f * strength);
        return true;
    }

    /// <summary>
    /// 1 on the tick of the block, falling by 0.2 each tick, and 0 once the block is gone or for an
    /// unknown id.
    /// </summary>
    public float BlockFlare(long id) =>
        _blocks.TryGetValue(id, out var ticksLeft) ? ticksLeft / (float)FlashTicks : 0f;

    private readonly record struct Hit(int TicksLeft, float Landed);
}
