using System;
using Godot;
namespace Alnora.Game.Ui;

/// <summary>Shared drawing helpers for the side navigation: easing, fonts, shapes, dashes and texture.</summary>
internal static class SideNavKit
{
	public static readonly Ease Crisp = new(0.2f, 0.8f, 0.2f, 1f);
	public const double Ms = .2;

// cream everywhere — labels on ink, highlight (never white), shadows
	public static readonly Color Cream = Palette.OnInk;
	public static readonly Color Hi = Palette.Highlight;
	public static readonly Color Shadow = new(8/255f, 11/255f, 24/255f, .6f);
	/// <summary>
	/// Creates a new spaced variation on each access; only Tabular is cached.
	/// </summary>
	public static Font Label => Fonts.Spaced(Fonts.DisplayBold, 1);
	public static Font LabelOn => Fonts.Spaced(Fonts.Display, 1);
	public static Font Foot => Fonts.Spaced(Fonts.DisplayBold, 1);
	static Font _tnum;
	public static Font Tabular { get
	{
		if (_tnum != null) return _tnum;
		var v = new FontVariation { BaseFont = Fonts.Display };
		// The tnum OpenType feature gives digits equal widths so changing numbers don't shift the
		// text sideways.
		v.OpentypeFeatures = new Godot.Collections.Dictionary { { TextServerManager.GetPrimaryInterface().NameToTag("tnum"), 1 } };
		_tnum = v;
		return v;
	} }
	static Godot.ImageTexture _tooth;

    public static Vector2[] Rounded(Rect2 r, float rad)
	{
		// Five points per corner at 22.5° steps covers the 90° arc on each corner; 20 points for
		// the open polygon.
		var pts = new Vector2[20];
		var corner = new[] { new Vector2(r.End.X - rad, r.Position.Y + rad), new Vector2(r.End.X - rad, r.End.Y - rad),
			new Vector2(r.Position.X + rad, r.End.Y - rad), new Vector2(r.Position.X + rad, r.Position.Y + rad) };
		for (var c = 0; c < 4; ++c)
		for (var s = 0; s < 5; ++s) { var a = (-90 + 90 * c + 22.5f * s) * Mathf.Pi / 180; pts[c * 5 + s] = corner[c] + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad; }
		return pts;
	}
	public static Godot.ImageTexture Tooth
	{
		get
		{
			if (_tooth != null) return _tooth;
			// A fixed seed makes the texture identical on every run.
			var rng = new Godot.RandomNumberGenerator { Seed = 4242 };
			var val = new float[44 * 44 * 2];
			for (var i = 0; i < val.Length; ++i) val[i] = rng.Randf();
			// Indices wrap with a positive modulo so the noise tiles with period 44, since x + 1
			// on the last cell maps back to 0.
			float Vn(float x, float y, int per, int off) { float H(int v, int w) { return val[off + ((v % per) + per) % per * per + ((w % per) + per) % per]; }
				int xi = (int)Mathf.Floor(x), yi = (int)Mathf.Floor(y);
				float xf = x - xi, yf = y - yi, u = xf * xf * (3 - 2 * xf), v = yf * yf * (3 - 2 * yf);
				var a = H(xi,yi); var b = H(xi+1,yi); var c = H(xi,yi+1); var d = H(xi+1,yi+1); return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v; }
			var img = Image.CreateEmpty(96, 96, false, Image.Format.Rgba8);
			for (var y = 0; y < 96; ++y) for (var x = 0; x < 96; ++x)
			{ float px = x * 44f / 96, py = y * 44f / 96; float v = (Vn(px, py, 44, 0) + .5f * Vn(px * 2 + 17, py * 2 + 9, 44, 0)) / 1.5f;
			  // Only values below 0.55 show, with alpha up to about 0.15 (0.55 × 70/255), giving
			  // sparse warm flecks.
			  float a = Mathf.Max(0, .55f - v) * 70 / 255; img.SetPixel(x, y, new Color(0.470588235f, 0.392156863f, 0.274509804f, a)); }
			return _tooth = Godot.ImageTexture.CreateFromImage(img);
		}
	}

    public static Vector2[] Offset(Vector2[] pts, Vector2 d)
	{
		var o = new Vector2[pts.Length];
		for (var i = 0; i < pts.Length; ++i) o[i] = pts[i] + d; return o;
	}

	/// <summary>Flattened dash list — on/off lengths along a path.</summary>
	public static Vector2[] Dashes(Vector2[] path, bool closed, float on, float off, float start = 0)
	{
		var v = new System.Collections.Generic.List<Vector2>();
		// acc is the distance walked along the path so far; dash phase carries across segments, so
		// a dash can wrap round a corner.
		var period = on + off; double acc = 0;
		int n = closed ? path.Length : path.Length - 1;
		for (var i = 0; i < n; ++i) { var a = path[i]; var b = path[(i + 1) % path.Length];
			// Segments shorter than 0.001 are skipped to avoid dividing by a near-zero length.
			var len = (double)a.DistanceTo(b); if (len < .001) continue; var s = (b - a) / (float)len;
			for (double k = Math.Floor((acc + start) / period); k * period - start < acc + len; ++k)
			{ double t0 = Math.Max(k * period - start, acc), t1 = Math.Min(k * period - start + on, acc + len);
				if (t1 - t0 > .001) { v.Add(a + s * (float)(t0 - acc)); v.Add(a + s * (float)(t1 - acc)); } }
			acc += len; }
		return v.ToArray();
	}

	/// <summary>Even dashes, dash:period ratio constant — segment lengths differ so count = round(len/period);
	/// dashes CENTERED per segment (half-gap at each end), so corners read as symmetric bends
	/// no torn dash slivers adjacent to the corner point.</summary>
	public static Vector2[] EvenDashes(Vector2[] path, float on, float period)
	{
		var v = new System.Collections.Generic.List<Vector2>();
		for (var i = 0; i < path.Length; ++i) { var a = path[i]; var b = path[(i + 1) % path.Length];
			// A segment of length 25 with period 9 gives n = 3, seg ≈ 8.33; every segment gets at
			// least one dash.
			var len = a.DistanceTo(b); var n = Math.Max(1, (int)MathF.Round(len / period));
			var seg = len / n; var lead = (seg - on) / 2; var s = (b - a) / len;
			for (var k = 0; k < n; ++k) { v.Add(a + s * (k * seg + lead)); v.Add(a + s * (k * seg + lead + on)); } }
		return v.ToArray();
	}
	/// <summary>Stitch dashes along a horizontal rail from x0 to x1 at y: 3.8px on, every 9px.</summary>

    public static Vector2[] Stitches(float x0, float x1, float y)
	{
		var v = new System.Collections.Generic.List<Vector2>();
		// Each 9 px cell places its stitch from 1.6 to 5.4, and the 0.01 tolerance keeps a last
		// stitch that ends exactly on x1.
		for (var x = x0; x + 5.4f <= x1 + .01f; x += 9) { v.Add(new Vector2(x + 1.6f, y)); v.Add(new Vector2(x + 5.4f, y)); }
		return v.ToArray();
	}
	/// <summary>Run a 200ms eased tween into step(p); under reduced motion, or outside the tree, applies instantly and returns null.</summary>

    public static Tween Run(Node owner, Tween old, Action<float> step)
	{
		// The previous tween is always killed first so two animations never drive step at once.
		old?.Kill();
		// CreateTween needs the node in the scene tree; otherwise the end state is applied at
		// once.
		if (Settings.ReducedMotion || !owner.IsInsideTree()) { step(1); return null; }
		var t = owner.CreateTween();
		t.TweenMethod(Callable.From<float>(p => step(Crisp.Y(p))), 0f, 1f, Ms);
		return t;
	}
	/// <summary>Flat nav rod — cream fill, tan bottom rule and a soft shadow.</summary>

    public static readonly StyleBoxFlat RodBase = new()
	{
		BgColor = Color.FromHtml("#EFE5CD"), AntiAliasing = true, AntiAliasingSize = .8f,
		CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
		BorderWidthBottom = 1, BorderColor = Color.FromHtml("#CDBB93"),
		ShadowColor = new Color(8/255f, 11/255f, 24/255f, .5f), ShadowSize = 3, ShadowOffset = new Vector2(0, 2),
	};

	public static readonly StyleBoxFlat RodLight = new() { BgColor = new Color(1f, .992f, .965f, .9f), AntiAliasing = true, AntiAliasingSize = .6f,
		CornerRadiusTopLeft = 1, CornerRadiusTopRight = 1, CornerRadiusBottomLeft = 1, CornerRadiusBottomRight = 1 };
}
