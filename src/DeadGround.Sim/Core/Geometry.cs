using System;

namespace DeadGround.Core;

/// <summary>
/// Point and segment distances on <see cref="Vec2"/> for the simulation.
///
/// Nothing here allocates. Degenerate segments, shorter than a tiny threshold, are treated as
/// points.
/// </summary>
public static class Geometry
{
	private const float Degenerate = 1e-8f;

	/// <summary>Squared distance from <paramref name="point"/> to the closed segment.</summary>
	[HotPath]
	public static float DistanceSquaredToSegment(Vec2 point, Vec2 from, Vec2 to)
	{
		Vec2 segment = to - from;
		float lengthSquared = segment.LengthSquared;
		// This avoids dividing by a near-zero length. Such a segment is measured as the point
		// from.
		if (lengthSquared <= Degenerate) return point.DistanceSquaredTo(from);

		// t is the projection along the segment, clamped to its ends. For example, from (0,0), to
		// (2,0) and point (3,1) give t = 1.5, clamped to 1, distance² 1.
		float t = Math.Clamp((point - from).Dot(segment) / lengthSquared, 0f, 1f);
		return point.DistanceSquaredTo(from + segment * t);
	}

	/// <summary>
	/// Squared distance between two closed segments, and the nearest point on the first.
	/// </summary>
	/// <remarks>
	/// The classical form (Ericson, RTCD §5.1.9): it handles parallel segments, point-like
	/// segments, and closest points that would fall outside either segment.
	/// </remarks>
	[HotPath]
	public static float DistanceSquaredBetweenSegments(
		Vec2 fromA, Vec2 toA, Vec2 fromB, Vec2 toB, out Vec2 nearestOnA)
	{
		Vec2 a = toA - fromA;
		Vec2 b = toB - fromB;
		Vec2 offset = fromA - fromB;

		float aa = a.LengthSquared;
		float bb = b.LengthSquared;
		float bo = b.Dot(offset);

		if (aa <= Degenerate)
		{
			nearestOnA = fromA;
			return DistanceSquaredToSegment(fromA, fromB, toB);
		}
		if (bb <= Degenerate)
		{
			nearestOnA = fromA + a * Math.Clamp(-a.Dot(offset) / aa, 0f, 1f);
			return nearestOnA.DistanceSquaredTo(fromB);
		}

		float ao = a.Dot(offset);
		float ab = a.Dot(b);
		float denominator = aa * bb - ab * ab;

		// A near-zero denominator means the segments are parallel. Any s is then valid, so 0 is
		// used and t follows from it.
		float s = denominator > Degenerate ? Math.Clamp((ab * bo - ao * bb) / denominator, 0f, 1f) : 0f;
		float t = (ab * s + bo) / bb;

		// When t is clamped to an end of B, s is recomputed as the nearest point on A to that end.
		if (t < 0f)
		{
			t = 0f;
			s = Math.Clamp(-ao / aa, 0f, 1f);
		}
		else if (t > 1f)
		{
			t = 1f;
			s = Math.Clamp((ab - ao) / aa, 0f, 1f);
		}

		nearestOnA = fromA + a * s;
		return nearestOnA.DistanceSquaredTo(fromB + b * t);
	}
}
