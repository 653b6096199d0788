using System.Collections.Generic;
using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>One piece of cover, in playfield pixels. A segment with a radius; a disc is a
/// segment whose ends meet.</summary>
public readonly record struct CoverDef(Vec2 From, Vec2 To, float Radius)
{
    /// <summary>A round blocker, like a drum or a tree trunk.</summary>
    public static CoverDef Disc(Vec2 at, float radius) => new(at, at, radius);
}

/// <summary>
/// One playfield, as static data. The cover geometry is reachable from Cover directly.
/// </summary>
/// <remarks>
/// `Enclosure` orders the rotation: 0 is open ground, larger values bury routes in
/// cover. The rotation plays low to high.
/// </remarks>
public sealed record ArenaDef(
    string Id,
    string Name,
    Vec2 Size,
    IReadOnlyList<CoverDef> Cover,
    int Enclosure = 0)
{
    /// <summary>Half the arena.</summary>
    public Vec2 Centre => Size * 0.5f;
}
