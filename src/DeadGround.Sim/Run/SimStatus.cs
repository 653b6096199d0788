namespace DeadGround.Run;

public enum SimStatus
{
    /// <summary>Spawning and shooting as normal.</summary>
    Running,
    /// <summary>Epic 10: waiting on a level-up card choice.</summary>
    AwaitingUpgrade,
    /// <summary>The closing act's boss fell: waiting on the run-completing card choice (Themes — Closure).</summary>
    AwaitingBossReward,
    /// <summary>The simulation is frozen until the caller begins a new run.</summary>
    PlayerDead,
    /// <summary>The closing act's boss fell: the run is complete at 100% (Themes — Closure). Terminal.</summary>
    PlayerWon,
}
