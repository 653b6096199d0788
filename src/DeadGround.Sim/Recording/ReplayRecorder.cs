using DeadGround.Run;

namespace DeadGround.Recording;

/// <summary>
/// Captures a run as it is played.
///
/// It is not part of the simulation: nothing here affects the run, and the simulation never reads it.
/// The game calls Record and Observe around each tick, and asks for Build when the run ends.
/// </summary>
public sealed class ReplayRecorder
{
    private readonly ulong _seed;
    private readonly ulong _contentHash;
    private readonly int _checkpointEvery;
    private readonly int _weapon;
    private readonly int _arena;

    private readonly List<InputRun> _inputs = [];
    private readonly List<int> _choices = [];
    private readonly List<Checkpoint> _checkpoints = [];

    public ReplayRecorder(ulong seed, ulong contentHash, int checkpointEvery = 600, int weapon = 0, int arena = -1)
    {
        _seed = seed;
        _contentHash = contentHash;
        // Zero or negative intervals become 1, a checkpoint every tick, so the modulo in Observe
        // never divides by zero.
        _checkpointEvery = Math.Max(1, checkpointEvery);
        _weapon = weapon;
        _arena = arena;
    }

    /// <summary>Called once per tick with the input the tick runs on. Held frames share an entry.</summary>
    public void Record(in InputFrame input)
    {
        if (_inputs.Count > 0)
        {
            var last = _inputs[^1];
            if (last.Frame == input)
            {
                // The with expression makes a new value, so it must be stored back in place of the
                // last entry; three identical frames end up as one entry with Ticks 3.
                _inputs[^1] = last with { Ticks = last.Ticks + 1 };
                return;
            }
        }
        _inputs.Add(new InputRun(input, 1));
    }

    /// <summary>Records which card a level-up was answered with.</summary>
    public void RecordChoice(int cardIndex) => _choices.Add(cardIndex);

    /// <summary>
    /// Called once a tick, after it has run. A checkpoint is a sample rather than a cost: replaying
    /// means running the simulation again, so a divergence is only caught at a checkpoint.
    /// </summary>
    public void Observe(Sim sim)
    {
        // With the default 600, checkpoints fall on ticks 600, 1200 and so on.
        if (sim.Tick % _checkpointEvery == 0)
            _checkpoints.Add(new Checkpoint(sim.Tick, sim.StateHash()));
    }

    public Replay Build(Sim sim)
    {
        // This runs whatever the tick, so a run ending on a multiple of the interval holds that
        // tick twice.
        _checkpoints.Add(new Checkpoint(sim.Tick, sim.StateHash()));
        return new Replay(_seed, _contentHash, _inputs.ToArray(), _choices.ToArray(), _checkpoints.ToArray(), _weapon, _arena);
    }
}
