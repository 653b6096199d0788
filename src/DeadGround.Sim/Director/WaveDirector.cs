using System;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Entities;

namespace DeadGround.Director;

/// <summary>
/// Spends a level's spawn budget over time in waves, so the player meets a supplied amount of
/// enemy rather than a formula. Each wave is mustered in a lull, released, and then held under
/// pressure until enough of its cost has come off the field or it times out.
///
/// Given the same definition, catalogue and random stream this produces the same sequence of
/// enemies.
/// </summary>
public sealed class WaveDirector
{
	private readonly DirectorDef _def;
	private readonly EnemyCatalogue _catalogue;
	/// <summary>
	/// Scratch buffer for PickArchetype, one entry per catalogue archetype, reused to avoid
	/// allocating.
	/// </summary>
	private readonly float[] _weights;

	private int _cooldown;
	private int _phaseTicks;
	private float _waveCost;
	private float _waveReleased;
	private float _clearedAt;
	private int _actWaves;
	private int _wavesThisAct;
	/// <summary>
	/// −1 keeps IsSuppressed false until the first hit, since Clock starts at 0.
	/// </summary>
	private int _suppressedUntil = -1;

	public WavePhase Phase { get; private set; } = WavePhase.Lull;

	public WaveDirector(DirectorDef def, EnemyCatalogue catalogue, int actWaves = int.MaxValue)
	{
		_def = def;
		_catalogue = catalogue;
		_weights = new float[catalogue.Count];
		_actWaves = actWaves;
		_phaseTicks = def.LullTicksAt(0f);
	}

	/// <summary>Ticks since the run began, not counting boss phases.</summary>
	public int Clock { get; private set; }

	public int WavesThisAct => _wavesThisAct;
	public int WavesCleared { get; private set; }

	/// <summary>Cost currently on the field. What <see cref="HasRoom"/> compares against <see cref="DirectorDef.BudgetAtTick"/>.</summary>
	public float SpentBudget { get; private set; }

	public float WaveCost => _waveCost;

	public bool IsSuppressed() => Clock < _suppressedUntil;

	/// <summary>
	/// Called when the player takes a hit this tick. Pauses release rather than the clock.
	/// </summary>
	public void NotePlayerHurt() => _suppressedUntil = Clock + _def.SuppressionTicks;

	[HotPath]
	public void Advance()
	{
		// Time stops with the fight, so budget does not bank up during a boss.
		if (Phase != WavePhase.Boss) Clock++;
	}

	/// <summary>Start a new Act: reset the wave counter and the budget on the field.</summary>
	public void BeginAct(int waves)
	{
		_actWaves = waves;
		_wavesThisAct = 0;
		_waveCost = 0f;
		_waveReleased = 0f;
		_clearedAt = 0f;
		_cooldown = 0;
		_suppressedUntil = -1;
		SpentBudget = 0f;
		Phase = WavePhase.Lull;
		_phaseTicks = _def.LullTicksAt(Ticks.MinutesAt(Clock));
	}

	public void NoteSpawned(int type, float costMultiplier = 1f)
	{
		float cost = _catalogue[type].SpawnCost * costMultiplier;
		SpentBudget += cost;
		_waveReleased += cost;
	}

	public void NoteRemoved(int type, float costMultiplier = 1f)
		=> SpentBudget = MathF.Max(0f, SpentBudget - _catalogue[type].SpawnCost * costMultiplier);

	/// <summary>
	/// Advance the state machine and report how many enemies the field wants this tick.
	/// </summary>
	[HotPath]
	public int WaveSize(int aliveCount)
	{
		switch (Phase)
		{
			case WavePhase.Lull:
				if (_phaseTicks > 0)
				{
					_phaseTicks--;
					return 0;
				}
				Muster(aliveCount);
				return 0;

			case WavePhase.Boss:
				return 0;

			case WavePhase.Pressure:
				// The wave is over once enough of the budget it was paid from has come off the
				// board; the timeout ends a wave whose tail has drifted out of reach.
				if (SpentBudget <= _clearedAt || _phaseTicks <= 0)
				{
					// Only a wave whose budget came off the field counts as cleared. A timeout
					// does not.
					WavesCleared += SpentBudget <= _clearedAt ? 1 : 0;
					Phase = WavePhase.Lull;
					_phaseTicks = _def.LullTicksAt(Ticks.MinutesAt(Clock));
					return 0;
				}
				_phaseTicks--;
				return 0;

			default: // WavePhase.Release
				if (_waveReleased >= _waveCost || _phaseTicks <= 0)
				{
					Phase = WavePhase.Pressure;
					_phaseTicks = _def.WaveTimeoutTicks;
					// For example, a spend of 50, a wave of 20 and a fraction of 0.75 give 35. The
					// wave clears once the field cost falls to 35.
					_clearedAt = MathF.Max(0f, SpentBudget - _waveCost * _def.ClearedFraction);
					return 0;
				}

				_phaseTicks--;
				// The cooldown counts down on every Release tick, suppressed or not, and can go
				// negative until the next spawn resets it.
				if (_cooldown-- > 0 || IsSuppressed()) return 0;
				_cooldown = _def.SpawnIntervalTicks;
				// Capped by the per-tick maximum and the free slots on the field. Never negative.
				return Math.Min(_def.MaxSpawnsPerWave, Math.Max(0, _def.MaxEnemies - aliveCount));
		}
	}

	/// <summary>Can the current wave release another enemy right now?</summary>
	[HotPath]
	public bool HasRoom(int aliveCount)
		=> Phase == WavePhase.Release && _waveReleased < _waveCost
			&& aliveCount < _def.MaxEnemies && SpentBudget < _def.BudgetAtTick(Clock);

	/// <summary>
	/// Pick an archetype index by weight. Allocation-free. Takes the stream explicitly so the
	/// caller decides which stream is drawing.
	/// </summary>
	[HotPath]
	public int PickArchetype(ref Pcg32 rng)
	{
		float minutes = Ticks.MinutesAt(Clock);
		float total = 0f;
		for (int i = 0; i < _weights.Length; i++)
		{
			_weights[i] = _catalogue[i].WeightAt(minutes);
			total += _weights[i];
		}

		// The roll is drawn before the zero-total check, so each call advances the stream exactly
		// once whatever the weights.
		float roll = rng.NextFloat() * total;
		if (total <= 0f) return 0;
		float accumulated = 0f;
		for (int i = 0; i < _weights.Length; i++)
		{
			accumulated += _weights[i];
			if (roll < accumulated) return i;
		}
		// Reached only if float rounding leaves roll at or above the final sum.
		return _weights.Length - 1;
	}

	private void Muster(int aliveCount)
	{
		// Once the Act's quota is mustered the director enters Boss, which stops Clock and
		// spawning. Only BeginAct sets the phase back.
		if (_wavesThisAct >= _actWaves)
		{
			Phase = WavePhase.Boss;
			return;
		}

		// The budget allowed by now minus the cost already on the field. For example, 100 − 40
		// with a fraction of 0.5 gives a wave of 30.
		float banked = _def.BudgetAtTick(Clock) - SpentBudget;
		float wave = banked * _def.WaveFraction;
		if (wave < _def.MinimumWaveCost || aliveCount >= _def.MaxEnemies)
		{
			// Nothing owed yet, or the field is full: look again shortly.
			_phaseTicks = _def.LullTicksAt(Ticks.MinutesAt(Clock));
			return;
		}

		_wavesThisAct++;
		_waveCost = wave;
		_waveReleased = 0f;
		_cooldown = 0;
		Phase = WavePhase.Release;
		_phaseTicks = _def.ReleaseTicks;
	}
}
