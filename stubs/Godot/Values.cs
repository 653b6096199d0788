// Stands in for the Godot engine: the value types of GodotSharp 4.4.1 that the game calls, with
// their arithmetic done for real.
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);

    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Angle() => MathF.Atan2(Y, X);

    public readonly Vector2 Normalized()
    {
        var length = Length();
        return length == 0f ? Zero : new Vector2(X / length, Y / length);
    }

    public readonly Vector2 LimitLength(float length = 1f)
    {
        var current = Length();
        return current > 0f && current > length ? this / current * length : this;
    }

    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float scale) => new(a.X * scale, a.Y * scale);
    public static Vector2 operator *(float scale, Vector2 a) => a * scale;
    public static Vector2 operator /(Vector2 a, float divisor) => new(a.X / divisor, a.Y / divisor);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a)
    {
    }

    /// <summary>An HTML colour: "rrggbb" or "rrggbbaa", with or without a leading '#'.</summary>
    public Color(string code)
    {
        var hex = code.TrimStart('#');
        // Only six or eight hex digits are accepted, whereas Godot's constructor also takes the
        // three- and four-digit forms and named colours.
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException($"'{code}' is not an HTML colour.", nameof(code));

        if (hex.Length == 6) value = (value << 8) | 0xff;
        R = (value >> 24) / 255f;
        G = ((value >> 16) & 0xff) / 255f;
        B = ((value >> 8) & 0xff) / 255f;
        A = (value & 0xff) / 255f;
    }

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
}

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;

    public static float Exp(float s) => MathF.Exp(s);
    public static float Acos(float s) => MathF.Acos(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float RadToDeg(float rad) => rad * (180f / MathF.PI);
}
