/*
 * Describes one simulation event: its kind, position, direction, a value and an optional target,
 * which defaults to 0.
 */
using DeadGround.Core;

namespace DeadGround.Run;

public readonly record struct SimEvent(
    SimEventKind Kind,
    Vec2 Position,
    Vec2 Direction,
    float Value,
    long Target = 0);
