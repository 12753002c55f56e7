using System;
using Godot;
namespace Alnora.Game.Ui;

/// <summary>Colour maths for the sidebar background: sRGB luminance, OKLab mixing toward ink,
/// a luminance cap down the bar and a contrast check against cream labels.</summary>
public static class SideNavColor
{
	public static readonly Vector3 Ink = new(0x1C, 0x24, 0x40);

	/// <summary>CSS hex → 0..255 vector.</summary>
	public static Vector3 Rgb(string hex) { var c = Color.FromHtml(hex); return new(c.R8, c.G8, c.B8); }

	public static Color ToColor(Vector3 c) => new(c.X / 255f, c.Y / 255f, c.Z / 255f);
	static readonly Vector3 Cream = new(0xF1, 0xE6, 0xCF);

	// sRGB decode/encode
	private static float Lin(float c) { c /= 255f; return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f); }
	private static float Enc(float x) { x = System.Math.Clamp(x, 0f, 1f); return 255f * (x <= 0.0031308f ? x * 12.92f : 1.055f * MathF.Pow(x, 1f / 2.4f) - 0.055f); }

	/// <summary>Relative luminance.</summary>
	public static float Lum(Vector3 c) => 0.2126f * Lin(c.X) + 0.7152f * Lin(c.Y) + 0.0722f * Lin(c.Z);

	/// <summary>Moves a colour to the target luminance: too bright → lerp toward ink in 1% steps;
	/// too dark → scale the linear channels by 1.03 per step.</summary>
	public static Vector3 Deepen(Vector3 c, float target)
	{
		if (Lum(c) > target)
		{
			float t = 0;
			var dark = c;
			// Stops at t = 1 so a target below the ink's own luminance ends at pure ink instead of
			// looping forever.
			while (Lum(dark) > target && t < 1f) { t += .01f; dark = c.Lerp(Ink, t); }
			return dark;
		}
		var lin = new Vector3(Lin(c.X), Lin(c.Y), Lin(c.Z));
		float k = 1;
		var light = c;
		// k is capped at 12 because clamped channels can stop luminance rising, which would
		// otherwise never end the loop; about 84 steps of 1.03 reach the cap.
		while (Lum(light) < target && k < 12f)
		{
			k *= 1.03f;
			light = new Vector3(Enc(System.Math.Min(1f, lin.X * k)), Enc(System.Math.Min(1f, lin.Y * k)), Enc(System.Math.Min(1f, lin.Z * k)));
		}
		return light;
	}

	public static Vector3 Base(string primary, string secondary)
	{
		var a = Rgb(primary);
		// A primary within 70 units of ink in RGB distance would vanish against the ink base, so
		// the secondary is used instead.
		return (a - Ink).Length() < 70 ? Rgb(secondary) : a;  // fuzzy, not exact
	}

	/// <summary>sRGB 0..255 → OKLab.</summary>
	public static Vector3 ToLab(Vector3 c)
	{
		float r = Lin(c.X), g = Lin(c.Y), b = Lin(c.Z);
		var l = MathF.Cbrt(0.41222146f * r + 0.53633255f * g + 0.051445995f * b);
		var m = MathF.Cbrt(0.2119035f * r + 0.6806995f * g + 0.10739696f * b);
		var s = MathF.Cbrt(0.08830246f * r + 0.28171885f * g + 0.6299787f * b);
		return new Vector3(0.21045426f * l + 0.7936178f * m - 0.004072047f * s,
			1.9779985f * l - 2.4285922f * m + 0.4505937f * s,
			0.025904037f * l + 0.78277177f * m - 0.80867577f * s);
	}

	/// <summary>OKLab → linear sRGB.</summary>
	private static Vector3 LabToLin(Vector3 lab)
	{
		var l = lab.X + 0.39633778f * lab.Y + 0.21580376f * lab.Z;
		var m = lab.X - 0.105561346f * lab.Y - 0.06385417f * lab.Z;
		var s = lab.X - 0.08948418f * lab.Y - 1.2914855f * lab.Z;
		l = l * l * l; m = m * m * m; s = s * s * s;
		return new Vector3(4.0767417f * l - 3.3077116f * m + 0.23096994f * s,
			-1.268438f * l + 2.6097574f * m - 0.34131938f * s,
			-0.0041960864f * l - 0.7034186f * m + 1.7076957f * s);
	}

	private static float Smoother(float a, float b, float x)
	{
		var t = System.Math.Clamp((x - a) / (b - a), 0f, 1f);
		// Quintic smootherstep, 6t^5 - 15t^4 + 10t^3, which has zero slope and curvature at both
		// ends.
		return t * t * t * (t * (t * 6f - 15f) + 10f);
	}

	/// <summary>Linear-luminance ceiling down the bar.</summary>
	private static float CapAt(float y)
	{
		// The cap rises from 0.05 to 0.07 over the first 56 rows, climbs to 0.2 by row 110, holds
		// until 182 and settles at 0.105 from row 220 on.
		if (y < 56) return .05f + .02f * Smoother(0, 56, y);
		if (y < 110) return .07f + .13f * Smoother(56, 110, y);
		if (y < 182) return .2f;
		if (y < 220) return .2f - .095f * Smoother(182, 220, y);
		return .105f;
	}

	private static float LumLin(Vector3 c) => 0.2126f * c.X + 0.7152f * c.Y + 0.0722f * c.Z;

	/// <summary>Background colour at row y and time t: an OKLab mix from ink toward colB→colD, with a
	/// 15s sweeping glow, bisected down so its linear luminance stays under the cap.</summary>
	public static Vector3 Background(Vector3 inkLab, Vector3 colB, Vector3 colD, float y, float yShift, float barH, float t)
	{
		var ys = y - yShift;
		var col = colB.Lerp(colD, Smoother(110, 300, ys));
		var top = .62f + .38f * Smoother(0, 66, ys);
		// The sweep centre runs from -255 to barH + 255 every 15 s, so the glow enters and leaves
		// fully off the bar.
		var sweep = (t / 15f - MathF.Floor(t / 15f)) * (barH + 510) - 255;
		var dy = (y - sweep) / 150f;
		// Glow fades out over the bottom 160 rows of the bar.
		var glow = MathF.Exp(-dy * dy * 2.2f) * (1 - Smoother(barH - 160, barH, y));
		// The mix can exceed 1 when the glow peaks, for example 0.84 + 0.17 = 1.01, so the colour
		// may pass slightly beyond col; the cap check below still holds it.
		var mix = (ys < 66 ? top : 1 - .97f * Smoother(150, barH - 40 - yShift, ys)) * .84f + .17f * glow;
		var cap = CapAt(ys);
		var lin = LabToLin(inkLab.Lerp(col, mix));
		if (LumLin(lin) > cap)
		{
			// Bisection keeps lo below the cap on every step, so twelve halvings bring the mix
			// within mix / 4096 of the cap while always returning a colour under it.
			float lo = 0, hi = mix;
			for (var i = 0; i < 12; ++i)
			{
				var mid = (lo + hi) / 2;
				if (LumLin(LabToLin(inkLab.Lerp(col, mid))) > cap) hi = mid; else lo = mid;
			}
			lin = LabToLin(inkLab.Lerp(col, lo));
		}
		return new Vector3(Enc(lin.X), Enc(lin.Y), Enc(lin.Z));
	}

	/// <summary>Lowest cream-on-background contrast ratio over rows y0..y1 across 24 samples of the 15s sweep.</summary>
	public static float WorstContrast(Vector3 inkLab, Vector3 colB, Vector3 colD, float y0, float y1, float yShift, float barH)
	{
		float worst = 0;
		for (var k = 0; k < 24; ++k)
		for (var y = y0; y <= y1; ++y)
		{
			// Adding 3.25 to every channel of each sample makes the brightest row slightly
			// brighter, so the reported contrast errs low.
			var rgb = Background(inkLab, colB, colD, y, yShift, barH, 15f * k / 24f) + new Vector3(3.25f, 3.25f, 3.25f);
			worst = System.Math.Max(worst, Lum(rgb));
		}
		// WCAG-style contrast ratio, taken against the brightest sample because cream labels are
		// lighter than the background.
		return (Lum(Cream) + .05f) / (worst + .05f);
	}
}
