using System;

namespace DeadGround.Core;

/// <summary>
/// The simulation's 2D vector: a plain value, so positions live in flat arrays without boxing.
/// Turning goes through <see cref="DeterministicMath"/>, never <c>MathF.Sin</c>, so a rotated heading
/// is the same on every runtime and a replay stays exact.
/// </summary>
public readonly record struct Vec2(float X, float Y)
{
	public static readonly Vec2 Zero = new(0f, 0f);
	public static readonly Vec2 Right = new(1f, 0f);

	public float LengthSquared => X * X + Y * Y;

	public float Length => MathF.Sqrt(LengthSquared);

	public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);

	public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);

	public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);

	public static Vec2 operator *(Vec2 a, float scale) => new(a.X * scale, a.Y * scale);

	public static Vec2 operator /(Vec2 a, float divisor) => new(a.X / divisor, a.Y / divisor);

	/// <summary>The unit vector along this one, or <paramref name="fallback"/> when it has no length.</summary>
	[HotPath]
	public Vec2 Normalized(Vec2 fallback)
	{
		float lengthSquared = LengthSquared;
		// A zero vector returns the fallback rather than dividing by zero.
		if (lengthSquared <= 0f) return fallback;
		float length = MathF.Sqrt(lengthSquared);
		return new Vec2(X / length, Y / length);
	}

	/// <summary>This vector, shortened to <paramref name="maxLength"/> if it is longer.</summary>
	[HotPath]
	public Vec2 LimitLength(float maxLength)
	{
		float lengthSquared = LengthSquared;
		// Compares squared lengths so the common case needs no square root.
		if (lengthSquared <= maxLength * maxLength) return this;
		return this * (maxLength / MathF.Sqrt(lengthSquared));
	}

	[HotPath]
	public Vec2 Rotated(float radians)
	{
		DeterministicMath.SinCos(radians, out float sin, out float cos);
		// Positive radians turn from +X toward +Y.
		return new Vec2(X * cos - Y * sin, X * sin + Y * cos);
	}

	/// <summary>The unit vector at <paramref name="radians"/> from the x axis.</summary>
	[HotPath]
	public static Vec2 FromAngle(float radians)
	{
		DeterministicMath.SinCos(radians, out float sin, out float cos);
		return new Vec2(cos, sin);
	}

	/// <summary>
	/// t is not clamped; values outside 0 to 1 extrapolate past the endpoints.
	/// </summary>
	public static Vec2 Lerp(Vec2 from, Vec2 to, float t) => from + (to - from) * t;

	public float DistanceSquaredTo(Vec2 other) => (other - this).LengthSquared;

	public float Dot(Vec2 other) => X * other.X + Y * other.Y;

	public override string ToString() => $"({X}, {Y})";
}
