namespace DeadGround.Run;

/// <summary>
/// StateHash mixes in the numeric status, so reordering these changes every recorded checkpoint's
/// hash.
/// </summary>
public enum SimStatus
{
    /// <summary>Spawning and shooting as normal.</summary>
    Running,
    /// <summary>Waiting on a level-up card choice.</summary>
    AwaitingUpgrade,
    /// <summary>An act's boss fell: waiting on the boss reward's card choice, before the next act.</summary>
    AwaitingBossReward,
    /// <summary>The simulation is frozen until the caller begins a new run.</summary>
    PlayerDead,
    /// <summary>The closing act's boss fell: the run is complete at 100%. Terminal.</summary>
    PlayerWon,
}
