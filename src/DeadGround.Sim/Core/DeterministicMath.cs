using System;

namespace DeadGround.Core;

/// <summary>
/// Reimplementations of the transcendentals the simulation uses.
///
/// <c>MathF.Exp</c>, <c>MathF.Sin</c> and the rest are not result-stable across .NET runtimes.
///
/// These use only operations IEEE 754 mandates to be correctly rounded — addition, subtraction,
/// multiplication, division and the float/int/double conversions — plus exact scaling by powers
/// of two. Every branch and polynomial degree is fixed, so the number of roundings and the order
/// they happen in is the same on every runtime.
/// </summary>
public static class DeterministicMath
{
	private const double TwoOverPi = 0.6366197723675814;     // 2/π
	private const double PiOver2Hi = 1.5707963267948966;    // π/2 rounded to binary64
	private const double PiOver2Lo = 6.123233995736766E-17; // π/2 − PiOver2Hi
	private const double Pi = 3.141592653589793;
	private const double PiOver4 = 0.7853981633974483;
	private const double Log2E = 1.4426950408889634;        // 1/ln 2
	private const double Ln2 = 0.6931471805599453;
	private const double Sqrt2 = 1.4142135623730951;
	private const double TanPiOver8 = 0.41421356237309503;

	/// <summary>
	/// Sine and cosine of <paramref name="radians"/>, carried out in double precision with a
	/// two-part reduction by π/2 and Taylor polynomials on [-π/4, π/4]. NaN for non-finite input.
	/// </summary>
	[HotPath]
	public static void SinCos(float radians, out float sin, out float cos)
	{
		if (!float.IsFinite(radians))
		{
			sin = float.NaN;
			cos = float.NaN;
			return;
		}

		double x = radians;
		double quarter = Math.Floor(x * TwoOverPi + 0.5);
		// Subtracting π/2 in a high and a low part keeps r accurate for larger angles, since
		// PiOver2Lo restores the bits lost when π/2 was rounded. Subtract the high part first.
		double r = x - quarter * PiOver2Hi - quarter * PiOver2Lo;

		// This is quarter mod 4, always in 0..3 because Floor rounds down for negatives. For
		// example, quarter = −1 gives −1 − 4·(−1) = 3.
		int q = (int)(quarter - 4 * Math.Floor(quarter * 0.25));
		double s = SinCore(r);
		double c = CosCore(r);

		// This rotates the core result by q quarter turns, because sin(r + qπ/2) and cos(r + qπ/2)
		// are a sign swap or a swap of s and c.
		switch (q)
		{
			case 1: sin = (float)c; cos = (float)-s; break;
			case 2: sin = (float)-s; cos = (float)-c; break;
			case 3: sin = (float)-c; cos = (float)s; break;
			default: sin = (float)s; cos = (float)c; break;
		}
	}

	[HotPath]
	public static float Sin(float radians)
	{
		SinCos(radians, out float sin, out _);
		return sin;
	}

	[HotPath]
	public static float Cos(float radians)
	{
		SinCos(radians, out _, out float cos);
		return cos;
	}

	[HotPath]
	public static float Atan2(float y, float x)
	{
		if (!float.IsFinite(y) || !float.IsFinite(x)) return float.NaN;

		double ay = Math.Abs(y);
		double ax = Math.Abs(x);
		// When both inputs are zero the result is 0, whatever the signs.
		if (ay == 0 && ax == 0) return 0;

		// The smaller value goes over the larger, so AtanCore only sees ratios in [0, 1]. It uses
		// atan(a) = π/2 − atan(1/a).
		double angle = ay <= ax ? AtanCore(ay / ax) : PiOver2Hi - AtanCore(ax / ay);
		// This reflects the angle into the left half-plane. The sign of y is applied last.
		if (x < 0) angle = Pi - angle;
		return (float)(y < 0 ? -angle : angle);
	}

	/// <summary>2 raised to <paramref name="power"/>. NaN for non-finite input.</summary>
	public static float Exp2(float power)
		=> float.IsFinite(power) ? (float)Exp2Core(power) : float.NaN;

	/// <summary>log₂(<paramref name="value"/>). NaN for zero, negatives and non-finite input.</summary>
	public static float Log2(float value)
		=> float.IsFinite(value) && value > 0 ? (float)Log2Core(value) : float.NaN;

	/// <summary>eⁿ, composed as 2^(n·log₂ e) in double precision.</summary>
	public static float Exp(float power)
		=> float.IsFinite(power) ? (float)Exp2Core(power * Log2E) : float.NaN;

	/// <summary>value^power via 2^(power·log₂ value), double internally. Positive values only.</summary>
	public static float Pow(float value, float power)
	{
		if (!float.IsFinite(value) || !float.IsFinite(power) || value <= 0f) return float.NaN;
		// Returns an exact 1 here rather than a rounded result from the series.
		if (power == 0f || value == 1f) return 1f;
		return (float)Exp2Core(power * Log2Core(value));
	}

	private static double SinCore(double r)
	{
		double r2 = r * r;
		return r * (1
			+ r2 * (-1.0 / 6
			+ r2 * (1.0 / 120
			+ r2 * (-1.0 / 5040
			+ r2 * (1.0 / 362880
			+ r2 * (-1.0 / 39916800))))));
	}

	private static double CosCore(double r)
	{
		double r2 = r * r;
		return 1 + r2 * (-0.5
			+ r2 * (1.0 / 24
			+ r2 * (-1.0 / 720
			+ r2 * (1.0 / 40320
			+ r2 * (-1.0 / 3628800)))));
	}

	private static double AtanCore(double ratio)
	{
		double offset = 0;
		double r = ratio;

		// Above tan(π/8), atan(r) = π/4 + atan((r−1)/(r+1)) folds r into about [−0.414, 0.414],
		// where the fixed series converges. For example, r = 1 becomes 0 plus π/4.
		if (r > TanPiOver8)
		{
			r = (r - 1) / (r + 1);
			offset = PiOver4;
		}

		double r2 = r * r;
		double poly = 1 + r2 * (-1.0 / 3
			+ r2 * (1.0 / 5
			+ r2 * (-1.0 / 7
			+ r2 * (1.0 / 9
			+ r2 * (-1.0 / 11
			+ r2 * (1.0 / 13
			+ r2 * (-1.0 / 15
			+ r2 * (1.0 / 17
			+ r2 * (-1.0 / 19
			+ r2 * (1.0 / 21))))))))));

		return offset + r * poly;
	}

	private static double Log2Core(double value)
	{
		int exponent = Math.ILogB(value);
		// m is in [1, 2). Halving above √2 moves it to (√2/2, √2], so |t| stays below about 0.172.
		double m = Math.ScaleB(value, -exponent);
		if (m > Sqrt2)
		{
			m *= 0.5;
			exponent++;
		}

		double t = (m - 1) / (m + 1);
		double t2 = t * t;
		double series = 1 + t2 * (1.0 / 3
			+ t2 * (1.0 / 5
			+ t2 * (1.0 / 7
			+ t2 * (1.0 / 9
			+ t2 * (1.0 / 11
			+ t2 * (1.0 / 13))))));

		// 2·t·series is ln m, and Log2E turns it into log₂ m. For example, 8 gives exponent 3, m =
		// 1, t = 0, result 3.
		return exponent + 2 * t * series * Log2E;
	}

	private static double Exp2Core(double power)
	{
		// Beyond these limits ScaleB would give infinity or zero anyway. The limits also keep
		// (int)n in range.
		if (power >= 1025) return double.PositiveInfinity;
		if (power <= -1075) return 0;

		// Rounding to the nearest integer keeps power − n in [−0.5, 0.5], so f stays within about
		// ±0.347.
		double n = Math.Floor(power + 0.5);
		double f = (power - n) * Ln2;

		double e = 1 + f * (1
			+ f * (1.0 / 2
			+ f * (1.0 / 6
			+ f * (1.0 / 24
			+ f * (1.0 / 120
			+ f * (1.0 / 720
			+ f * (1.0 / 5040
			+ f * (1.0 / 40320
			+ f * (1.0 / 362880)))))))));

		return Math.ScaleB(e, (int)n);
	}
}
