using System;
using Godot;
using QualeNix.Sim;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

// The broadcast graphic over the field for an arcade pitch: the strike-zone stick, the
// planned path projected from the release to the plate with its break mark and target,
// and the live ball with its trail. It also draws the called-pitch review and the
// pitch replay.
public partial class ArcadeOverlay : Control
{
	private const int N = 56;
	public const float StickW = 7f;
	private const float InkW = 2f;
	private const float FlashDur = 0.45f;
	public Ballpark Park;
	private PitchFlight _plan;
	public PitchFlight Plan { get => _plan; set { _plan = value; _dirty = true; QueueRedraw(); } }
	private readonly Vector2[] _pts = new Vector2[N + 1];
	private bool _dirty = true;
	public double TargetX;
	// The plan's alpha: the path, its break mark and the target fade with it.
	private float _pa = 1f;
	/// <summary>
	/// A change smaller than 0.001 is treated as no change, so repeated tweens to the same value do
	/// not queue redraws.
	/// </summary>
	public float PlanAlpha { get => _pa; set { if (Math.Abs(_pa - value) < 0.001f) return; _pa = value; QueueRedraw(); } }

	// The stick's own alpha while pitching, and the review's alpha.
	private float _za;
	private float _ra;
	public float ZoneAlpha { get => _za; set { if (Math.Abs(_za - value) < 0.001f) return; _za = value; QueueRedraw(); } }
	public float ReviewAlpha { get => _ra; set { if (Math.Abs(_ra - value) < 0.001f) return; _ra = value; QueueRedraw(); } }

	// Where the called pitch crossed the plane, and the flight the review ghosts in on.
	public double ReviewX;
	public PitchFlight ReviewFlight;

	// Time since the call; a called strike flashes the stick over its first FlashDur.
	private float _rt = 99f;
	/// <summary>
	/// Repaints while the old or the new time is inside the flash, so the last frame that ends the
	/// flash is still drawn.
	/// </summary>
	public float ReviewT { get => _rt; set { var was = value < FlashDur || _rt < FlashDur; _rt = value; if (was) QueueRedraw(); } }
	private bool _rs;
	public bool ReviewStrike { get => _rs; set { if (_rs == value) return; _rs = value; QueueRedraw(); } }
	private Vector2 _brk;
	private bool _hasBrk;
	private Vector3 _camKey;
	private static readonly float[] GhostDist = { 3.9f, 7.5f, 11.1f };
	private static readonly float[] GhostSize = { 0.92f, 0.86f, 0.8f };
	private static readonly float[] GhostAlpha = { 0.55f, 0.37f, 0.2f };
	private readonly Vector2[] _tri = new Vector2[3];
	private readonly Vector2[] _seam = new Vector2[15];
	private readonly Vector2[] _ghost = new Vector2[3];
	private readonly float[] _ghostR = new float[3];
	private Vector3? _ball;
	private readonly float[] _tabW = [-1, -1, -1, -1, -1, -1];
	private const float TabStem = 10f;
	private static readonly string[] TabText =
	{
		"ZONA",
		"STRIKE",
		"BOLA",
		"PONCHE · TIRÁNDOLE",
		"PONCHE · MIRANDO",
		"BOLETO",
	};
	private static int TabFont(int tab) => tab != 0 ? 28 : 20;
	private static readonly Godot.Color BallCream = Godot.Color.FromHtml("#FDFBF4");
	private float _turns = -1f;
	private PitchFlight _flight;
	private PitchSpin _spin;

	// The live pitch: picks the trail style and the ball's spin, and restarts the trail.
	public PitchFlight Flight
	{
		get => _flight;
		set
		{
			if (ReferenceEquals(_flight, value)) return;
			_flight = value;
			_tn = 0;
			_trail = value == null ? "" : PitchSpecs.Of(value.Type).Trail;
			_spin = value == null ? PitchSpin.Back : BallLook.SpinOf(value.Type);
			_turns = value == null ? -1f : BallLook.SpinRate(value.Type);
		}
	}
	private const int Cap = 160;
	private readonly float[] _bx = new float[Cap];
	private readonly float[] _by = new float[Cap];
	private readonly float[] _bt = new float[Cap];
	private readonly float[] _bd = new float[Cap];
	private readonly float[] _bu = new float[Cap];
	private const float TrailLife = 0.45f;
	private const float TrailInk = 0.62f;
	private const float TrailStep = 0.007f;
	private string _trail = "";
	private readonly Vector2[] _sp = new Vector2[Cap];
	private readonly float[] _sa = new float[Cap];
	private readonly float[] _sd = new float[Cap];
	private readonly float[] _su = new float[Cap];
	private readonly float[] _st = new float[Cap];
	private int _th, _tn;
	private int _bz = -1;
	private float _bzFlashAt = -99f;
	public int BlockedZone { get => _bz; set { if (_bz == value) return; _bz = value; QueueRedraw(); } }
	public void FlashBlocked() { _bzFlashAt = DuelArt.Now; QueueRedraw(); }
	private bool _bl;
	public bool BatterLeft { get => _bl; set { if (_bl == value) return; _bl = value; QueueRedraw(); } }
	private const float BlockFlashDur = 0.55f;

	public ArcadeOverlay()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		SetAnchorsPreset(LayoutPreset.FullRect);
	}

	// The tracker runs on the host's per-frame tick; between pitches nothing is drawn,
	// so an unchanged sample is not a repaint.
	public void Track()
	{
		if (Park == null) return;
		var ck = Park.CameraKey;
		// A camera move changes every projected point, so the cached path has to be sampled again.
		if (ck != _camKey) { _camKey = ck; _dirty = true; QueueRedraw(); }
		Vector3? b = Park.PitchBall;
		if (b != _ball) { _ball = b; QueueRedraw(); }
		// Keeps repainting for 0.6 s after FlashBlocked so the flash can fade; BlockFlashDur is
		// 0.55.
		if (DuelArt.Now - _bzFlashAt < 0.6f) QueueRedraw();
		// No ball or no live flight empties the trail, so the next pitch starts a fresh ribbon
		// rather than joining the old one.
		if (b is not { } p || _flight == null) { _tn = 0; return; }
		float now = DuelArt.Now;
		// _th is the next write slot, so the newest sample sits one behind it, wrapped; adding Cap
		// keeps the index non-negative when _th is 0.
		int last = (_th - 1 + Cap) % Cap;
		// Samples closer together than TrailStep are dropped, so a fast host tick does not fill
		// the ring with near-duplicates; the first sample after a reset is always kept.
		if (_tn > 0 && now - _bt[last] < TrailStep) return;
		float dist = 0;
		if (_tn > 0)
		{
			float dx = p.X - _bx[last], dy = p.Y - _by[last];
			// Running length in field metres, summed from segment to segment. The dashes, ticks
			// and dots key off it, so their spacing stays even in the world however the view
			// foreshortens.
			dist = _bd[last] + MathF.Sqrt(dx * dx + dy * dy);
		}
		_bx[_th] = p.X; _by[_th] = p.Y; _bt[_th] = now; _bd[_th] = dist;
		var fl = _flight;
		// Fraction of the flight's drop from release to plate, so u runs 0 at release and 1 at the
		// plate. The divisor is floored at 1e-6 so a flight with no drop cannot divide by zero.
		_bu[_th] = (float)((fl.Start.Y - p.Y) / Math.Max(1e-6, fl.Start.Y - fl.End.Y));
		_th = (_th + 1) % Cap;
		// The ring holds at most Cap samples; once full, each new one overwrites the oldest.
		if (_tn < Cap) _tn++;
	}

	public void Changed()
	{
		_dirty = true;
		QueueRedraw();
	}

	public Vector2 G(double x, double y)
	{
		var c = HomeLens.Map(x, y);
		return Park.WorldToView(new Vector3(c.X, c.Y, 0f));
	}
	public Vector2 GP(double x, double y, double endX)
	{
		var c = HomeLens.MapPitch(x, y, endX);
		return Park.WorldToView(new Vector3(c.X, c.Y, 0f));
	}

	public float BallPx(double x, double y) => HomeLens.BallR(new Vector2((float)x, (float)y)) * Park.PxPerMetre;
	// The ball's screen spot and pixel radius for a field point.
	public (Vector2 Pos, float Px) BallAt(double x, double y) => (G(x, y), BallPx(x, y));

	private void Sample()
	{
		// Cleared first, so a null plan still counts as sampled until Plan or Changed marks it
		// dirty again.
		_dirty = false;
		var f = _plan;
		if (f == null) return;
		for (int i = 0; i <= N; i++)
		{
			var p = ArcadeDuel.At(f, (double)i / N);
			_pts[i] = GP(p.X, p.Y, f.End.X);
		}
		// Where the break ends; outside (0, 1) there is no mark.
		double u = PitchArsenal.BreakMarkU(f);
		// A u at or beyond either end would put the mark on the release or the plate, so it is
		// left off.
		_hasBrk = u > 0 && u < 1;
		if (_hasBrk) { var mp = ArcadeDuel.At(f, u); _brk = GP(mp.X, mp.Y, f.End.X); }
	}

	public override void _Draw()
	{
		if (Park == null) return;
		// While a replay runs (_rpT >= 0) it replaces the whole normal overlay.
		if (_rpT >= 0f) { DrawReplay(); return; }
		float sa = _za * _pa;
		bool rev = _ra > 0.01f;
		// The review takes over the stick; the live stick and its streak only show outside it.
		bool showStick = !rev && sa > 0.01f;
		if (rev)
			DrawStick(_ra, ReviewStrike && _rt < FlashDur
				? 0.85f * (1f - _rt / FlashDur) : 0f);
		else if (showStick) { DrawStick(sa, 0f); DrawStreak(sa); }
		Vector3 b;
		if (_plan != null && _pa > 0.01f)
		{
			// The planned path: cream dots over ink, release to plate.
			if (_dirty) Sample();
			float pa = _pa;
			var cream = new Godot.Color(DuelArt.Cream, pa);
			var ink = new Godot.Color(DuelArt.Ink, pa);
			// Skips the first and last points, the release and the plate; the plate end is marked
			// by DrawEndMark.
			for (int i = 1; i < N; i++)
			{
				DrawCircle(_pts[i], 3.2f, ink, antialiased: true);
				DrawCircle(_pts[i], 2.2f, cream, antialiased: true);
			}
			// The break: one red mark where the movement ends.
			if (_hasBrk) DrawCircle(_brk, 4.8f, new Godot.Color(DuelArt.Red, pa), antialiased: true);
			DrawEndMark(pa);
		}
		if (_ball is { } bp)
		{
			b = bp;
			// During the review the live ball is hidden; DrawReview draws the ball at the called
			// spot.
			if (!rev)
			{
				var head = GP(b.X, b.Y, Park.PitchEndX);
				float r = BallPx(b.X, b.Y);
				if (_flight != null) DrawTrail(head, r);
				// The ball spins the way its pitch type does.
				BallLook.Track(0, head, r, 0f, DuelArt.Now,
					_flight != null ? _spin : PitchSpin.Back, _turns);
				BallShadow(head, r, 1f);
				FigureHalo(head, r);
				Ball(head, r, 1f, false);
			}
		}
		if (rev) DrawReview(_ra);
	}

	private void DrawTrail(Vector2 head, float r)
	{
		int cnt = _tn;
		if (cnt < 2) return;
		float now = DuelArt.Now;
		float ey = Park.PitchEndX;
		for (int i = 0; i < cnt; i++)
		{
			// Walks the ring from oldest to newest. With cnt 160 and _th 5, k runs 5..159, then
			// 0..4.
			int k = (_th - cnt + i + Cap) % Cap;
			_sp[i] = GP(_bx[k], _by[k], ey);
			// Alpha falls linearly from 1 to 0 over TrailLife seconds of age, so a sample 0.3 s
			// old draws at about 0.33.
			_sa[i] = Math.Clamp(1f - (now - _bt[k]) / TrailLife, 0f, 1f);
			_sd[i] = _bd[k];
			_su[i] = _bu[k];
			_st[i] = _bt[k];
		}
		// The stored point is a frame or two stale; the rendered head is the ball now,
		// so the ribbon always ends at it.
		_sp[cnt - 1] = head;
		switch (_trail)
		{
			case "streaks":
				Seg(cnt, 2.1f, 1f, 0f);
				Rails(cnt, 4.2f, 1f, 0.7f, 0.72f);
				SpeedLines(cnt, head, r);
				break;
			case "ribbon":
				Seg(cnt, 8f, 0.22f, 0f);
				Seg(cnt, 1.3f, 1f, 0f);
				break;
			case "rings":
				Dash(cnt, 0.22f, 0.16f, 1.4f, 1f);
				TimeMarks(cnt, 0.035f, r * 0.95f, false);
				break;
			case "ruled":
				Dash(cnt, 0.55f, 0.16f, 1.8f, 1f);
				break;
			case "snap":
				Dash(cnt, 0.12f, 0.12f, 1.4f, 1f, 0f, 0.84f); // dashed up to the break
				Seg(cnt, 3.2f, 1f, 0.84f, 0.93f); // solid through it
				Dash(cnt, 0.12f, 0.12f, 1.4f, 1f, 0.93f); // dashed after
				break;
			case "fade":
				// Full width for three quarters of the flight, then thinning and fading out.
				for (int i = 1; i < cnt; i++)
				{
					float u = _su[i];
					// Past u 0.75 the width thins linearly to a floor of 0.5. At u 0.875 it is 2.3
					// - 1.8 * 0.5 = 1.4.
					float w = u < 0.75f ? 2.3f : Math.Max(0.5f, 2.3f - 1.8f * (u - 0.75f) / 0.25f);
					float a = Math.Min(_sa[i - 1], _sa[i]) * (u < 0.75f ? 1f : 0.55f + 0.45f * w / 2.3f);
					if (a > 0.01f) DrawLine(_sp[i - 1], _sp[i], TrailCol(a), w, antialiased: true);
				}
				break;
			case "flutter":
				Seg(cnt, 1.1f, 1f, 0f); // the air carries it straight; the wobble rides on top
				Ticks(cnt, 0.32f, 6f, true);
				break;
			case "helix":
				Seg(cnt, 1.6f, 1f, 0f); // the air carries it straight; the spin rides on top
				Ticks(cnt, 0.42f, 4f, false);
				break;
			case "puffs":
				Dots(cnt, 0.30f, 1.5f);
				TimeMarks(cnt, 0.06f, r * 1.55f, true);
				break;
			default:
				Seg(cnt, 1.8f, 1f);
				break;
		}
	}
	// The trail's ink, scaled by its fade.
	private Godot.Color TrailCol(float a) => new(DuelArt.Ink, TrailInk * a);
	// One stretch of the stain for every trail mark: draw where its u (the frame's
	// spot along the flight) falls in [u0, u1).
	private void Seg(int n, float w, float aMul, float u0 = 0f, float u1 = 2f)
	{
		for (int i = 1; i < n; i++)
			if (_su[i] >= u0 && _su[i] < u1)
			{
				float a = Math.Min(_sa[i - 1], _sa[i]) * aMul;
				if (a > 0.01f) DrawLine(_sp[i - 1], _sp[i], TrailCol(a), w, antialiased: true);
			}
	}
	// That stretch, drawn as a dash in METRE space — sd carries the running length,
	// so the dashes hold their pitch across the foreshortening.
	private void Dash(int n, float on, float off, float w, float aMul, float u0 = 0f,
		float u1 = 2f)
	{
		float per = on + off;
		for (int i = 1; i < n; i++)
		{
			if (_su[i] < u0 || _su[i] >= u1) continue;
			float d0 = _sd[i - 1], d1 = _sd[i];
			// Segments with no forward travel are skipped; (t - d0) / (d1 - d0) below would divide
			// by zero.
			if (d1 <= d0) continue;
			float a = Math.Min(_sa[i - 1], _sa[i]) * aMul;
			if (a < 0.01f) continue;
			var c = TrailCol(a);
			// Starts at the dash period at or before d0, so a dash that began in the last segment
			// carries on into this one. With on 0.22 and off 0.16 the period is 0.38; d0 = 1.0
			// gives s = 0.76.
			float s = MathF.Floor(d0 / per) * per;
			while (s < d1)
			{
				float t0 = Math.Max(d0, s), t1 = Math.Min(d1, s + on);
				if (t1 > t0)
					DrawLine(_sp[i - 1].Lerp(_sp[i], (t0 - d0) / (d1 - d0)),
						_sp[i - 1].Lerp(_sp[i], (t1 - d0) / (d1 - d0)), c, w, antialiased: true);
				s += per;
			}
		}
	}
	// Two copies of the current line per segment, off along its screen normal.
	private void Rails(int n, float off, float w, float aMul, float u0 = 0f)
	{
		for (int i = 1; i < n; i++)
		{
			if (_su[i] < u0) continue;
			float a = Math.Min(_sa[i - 1], _sa[i]) * aMul;
			var d = _sp[i] - _sp[i - 1];
			float len = d.Length();
			if (a < 0.01f || len < 0.01f) continue;
			var nm = new Vector2(-d.Y, d.X) / len * off;
			DrawLine(_sp[i - 1] + nm, _sp[i] + nm, TrailCol(a), w, antialiased: true);
			DrawLine(_sp[i - 1] - nm, _sp[i] - nm, TrailCol(a), w, antialiased: true);
		}
	}
	// Ticks — metres traveled, constant pitch, so they bunch far out.
	// alt alternates long and short ticks on one side; otherwise each tick crosses
	// the line on both sides.
	private void Ticks(int n, float every, float len, bool alt)
	{
		for (int i = 1; i < n; i++)
		{
			float d0 = _sd[i - 1], d1 = _sd[i];
			float a = Math.Min(_sa[i - 1], _sa[i]);
			if (d1 <= d0 || a < 0.01f) continue;
			var d = _sp[i] - _sp[i - 1];
			float dl = d.Length();
			if (dl < 0.01f) continue;
			var nm = new Vector2(-d.Y, d.X) / dl;
			// Ticks sit on whole multiples of every along the running length, so each lands in
			// exactly one segment and none doubles at a joint.
			for (float s = MathF.Ceiling(d0 / every) * every; s < d1; s += every)
			{
				var p = _sp[i - 1].Lerp(_sp[i], (s - d0) / (d1 - d0));
				// The tick's index along the whole flight, so long and short ticks alternate
				// steadily across segment joints.
				int k = (int)MathF.Round(s / every);
				float la = alt ? ((k & 1) == 1 ? len : -len * 0.6f) : len;
				float lb = alt ? 0f : -len;
				DrawLine(p + nm * lb, p + nm * la, TrailCol(a), 1f, antialiased: true);
			}
		}
	}
	// Dots at a fixed spacing in metres along the travel.
	private void Dots(int n, float every, float rad)
	{
		for (int i = 1; i < n; i++)
		{
			float d0 = _sd[i - 1], d1 = _sd[i];
			float a = Math.Min(_sa[i - 1], _sa[i]);
			if (d1 <= d0 || a < 0.01f) continue;
			for (float s = MathF.Ceiling(d0 / every) * every; s < d1; s += every)
				DrawCircle(_sp[i - 1].Lerp(_sp[i], (s - d0) / (d1 - d0)), rad, TrailCol(a), antialiased: true);
		}
	}
	// Rings on a fixed time grid; fill gives them a faint inside.
	private void TimeMarks(int n, float period, float rad, bool fill)
	{
		for (int i = 1; i < n; i++)
		{
			float t0 = _st[i - 1], t1 = _st[i];
			float a = Math.Min(_sa[i - 1], _sa[i]);
			if (t1 <= t0 || a < 0.01f) continue;
			// The time grid runs on the host clock, so the marks space out with real time rather
			// than distance.
			for (float t = MathF.Ceiling(t0 / period) * period; t < t1; t += period)
			{
				var p = _sp[i - 1].Lerp(_sp[i], (t - t0) / (t1 - t0));
				if (fill)
				{
					DrawCircle(p, rad, new Godot.Color(DuelArt.Ink, 0.14f * a), antialiased: true);
					DrawArc(p, rad, 0f, Mathf.Tau, 16, TrailCol(0.7f * a), 1f, true);
				}
				else
					DrawArc(p, rad, 0f, Mathf.Tau, 16, TrailCol(0.8f * a), 1.2f, true);
			}
		}
	}
	// The speed fan: three short strokes behind the ball along its own travel, their
	// length from its screen speed. Too early in the flight or too short a travel hides it.
	private void SpeedLines(int n, Vector2 head, float r)
	{
		// Needs at least three samples and 5% of the flight behind it, or the direction is mostly
		// noise.
		if (n < 3 || _su[n - 1] < 0.05f) return;
		// Up to three samples back from the head gives a steadier heading than the last segment
		// alone.
		var tail = _sp[Math.Max(0, n - 4)];
		var t = head - tail;
		float td = t.Length();
		if (td < 2f) return;
		var f = t / td;
		var s = new Vector2(-f.Y, f.X);
		float len = Math.Min(td * 1.2f, 26f);
		for (int k = -1; k <= 1; k++)
		{
			var q = head + s * (k * r * 1.15f) - f * (r * 1.6f);
			DrawLine(q, q - f * (len * (k != 0 ? 0.7f : 1f)), new Godot.Color(DuelArt.Ink, 0.62f), 1.1f);
		}
	}

	// The stick's screen ends and height on the plate plane.
	public void StickSpan(out float x0, out float x1, out float y)
	{
		var (a, b) = (G(-0.216, 0.432), G(0.216, 0.432));
		x0 = a.X; x1 = b.X; y = a.Y;
	}
	public Vector2 ReviewMark => PlanePoint(ReviewX);
	public Vector2 PlanePoint(double x) => G(x, 0.432);

	// A flat bar with round ends.
	private void Capsule(float x0, float x1, float y, float w, Godot.Color c)
	{
		float r = w / 2f;
		// When the span is no wider than the bar, a single dot stands in so the rect width never
		// goes negative.
		if (x1 - x0 <= w) { DrawCircle(new Vector2((x0 + x1) / 2, y), r, c, antialiased: true); return; }
		DrawRect(new Rect2(x0 + r, y - r, x1 - x0 - w, w), c);
		DrawCircle(new Vector2(x0 + r, y), r, c, antialiased: true);
		DrawCircle(new Vector2(x1 - r, y), r, c, antialiased: true);
	}

	private const float BandH = 19f;
	private const float HatchGap = 6f;
	private const float BallBandMax = 0.9f;

	// A tab's width: its measured text plus padding on both sides.
	private float TabWidth(int tab)
	{
		int fs = TabFont(tab);
		if (_tabW[tab] < 0f)
			_tabW[tab] = Fonts.Display.GetStringSize(TabText[tab], HorizontalAlignment.Left, -1f, fs).X;
		return Mathf.Round(_tabW[tab] + 2f * Mathf.Round(fs * 0.45f));
	}

	// Where a tab's near edge sits beside the stick, pushed clear of a ball at avoidX.
	private static float TabNear(int side, float x0, float x1, float notch, float avoidX, float avoidR)
	{
		float gap = TabStem + notch;
		float x = side < 0 ? x0 - gap : x1 + gap;
		if (float.IsNaN(avoidX)) return x;
		// On the right the tab is pushed right of the ball's edge, and on the left pushed left,
		// never back toward the stick.
		if (side >= 0) return Math.Max(x, avoidX + avoidR + notch + 4f);
		return Math.Min(x, avoidX - avoidR - notch - 4f);
	}

	// A labelled red tab hung off the stick's side, its notch pointing back at it; it
	// sits away from the batter and flips side when it would leave the screen.
	private void DrawTab(float a, int tab, float avoidX, float avoidR)
	{
		StickSpan(out float x0, out float x1, out float y);
		if (x1 - x0 < 4f) return;
		int fs = TabFont(tab);
		float w = TabWidth(tab);
		float h = Mathf.Round(fs * 1.32f);
		float sh = 4f;
		float notch = Mathf.Round(fs * 0.32f);
		float nh = Mathf.Round(fs * 0.3f);
		y = Mathf.Round(y);
		// Projects a point 1.3 m to the batter's side; the tab goes to the screen side opposite
		// it.
		int side = G(_bl ? 1.3 : -1.3, 0.432).X > (x0 + x1) / 2f ? -1 : 1;
		float near = TabNear(side, x0, x1, notch, avoidX, avoidR);
		// Flips when the tab would pass within 8 px of the screen edge. The flipped side is not
		// checked again.
		if (side < 0 ? near - w < 8f : near + w + sh > Size.X - 8f)
		{
			side = -side;
			near = TabNear(side, x0, x1, notch, avoidX, avoidR);
		}
		near = Mathf.Round(near);
		var box = new Rect2(side < 0 ? near - w : near, Mathf.Round(y - h / 2f), w, h);
		float tip = near - side * notch;
		float stem = side < 0 ? x0 - 2f : x1 + 2f;
		var ink = new Godot.Color(DuelArt.Ink, a);
		var red = new Godot.Color(DuelArt.Red, a);
		if (Math.Abs(tip - stem) > 1f) DrawLine(new Vector2(stem, y), new Vector2(tip, y), ink, 2f);
		var shadow = new Vector2(sh, sh);
		DrawRect(new Rect2(box.Position + shadow, box.Size), ink);
		Notch(near, tip, y, nh, shadow, ink);
		DrawRect(box, ink);
		Notch(near, tip, y, nh, Vector2.Zero, ink);
		DrawRect(box.Grow(-2f), red);
		// Pulls the red triangle in so a 2 px ink edge shows along the notch's slanted sides,
		// matching the box's 2 px inset.
		float inset = 2f * Mathf.Sqrt(notch * notch + nh * nh) / nh;
		float half = nh * (notch - inset + 2f) / notch;
		_tri[0] = new Vector2(near + side * 2, y - half);
		_tri[1] = new Vector2(near + side * 2, y + half);
		_tri[2] = new Vector2(tip + side * inset, y);
		DrawColoredPolygon(_tri, red);
		float tw = _tabW[tab];
		var at = new Vector2(Mathf.Round(box.Position.X + (w - tw) / 2f), Mathf.Round(box.Position.Y + (h + fs * 0.7f) / 2f));
		DrawString(Fonts.Display, at, TabText[tab], HorizontalAlignment.Left, -1f, fs, new Godot.Color(1f, 1f, 1f, a));
	}

	private void Notch(float near, float tip, float cy, float nh, Vector2 off, Godot.Color c)
	{
		_tri[0] = new Vector2(near, cy - nh) + off;
		_tri[1] = new Vector2(near, cy + nh) + off;
		_tri[2] = new Vector2(tip, cy) + off;
		DrawColoredPolygon(_tri, c);
	}

	// The call: up to three fading ghosts back along the approach, speed strokes behind
	// the ball at the plate, the ball itself and the STRIKE or BALL tab.
	private void DrawReview(float a)
	{
		int tab = ReviewStrike ? 1 : 2;
		var m = ReviewMark;
		float r = BallPx(ReviewX, 0.432);
		float rr = Math.Max(r, 5f);
		int n = 0;
		var f = ReviewFlight;
		// Ghosts need a flight with a positive contact time to search over.
		if (f != null && f.ContactTime > 0)
		{
			for (int k = 0; k < 3; k++)
			{
				float dist = GhostDist[k] * rr;
				double lo = 0, hi = f.ContactTime;
				// If the release is already closer than this ghost's distance, no later ghost
				// fits, so the search stops.
				if ((ScreenAt(f, lo) - m).Length() < dist) break;
				// Bisection over time, on the assumption that screen distance to the mark shrinks
				// as the ball nears the plate. Twenty-two halvings leave the time within about
				// ContactTime / 4,000,000.
				for (int i = 0; i < 22; i++)
				{
					double mid = (lo + hi) / 2;
					if ((ScreenAt(f, mid) - m).Length() > dist) lo = mid; else hi = mid;
				}
				var p = ArcadeDuel.AtTime(f, (lo + hi) / 2);
				_ghost[n] = GP(p.X, p.Y, f.End.X);
				_ghostR[n] = BallPx(p.X, p.Y);
				n++;
			}
		}
		// Drawn farthest first, so the nearer, brighter ghosts sit on top.
		for (int i = n - 1; i >= 0; i--)
			Ball(_ghost[i], _ghostR[i] * GhostSize[i], GhostAlpha[i] * a, true);
		var dir = n > 0 && (_ghost[0] - m).LengthSquared() > 1f
			? (_ghost[0] - m).Normalized() : new Vector2(0f, -1f);
		var across = new Vector2(-dir.Y, dir.X);
		var red = new Godot.Color(DuelArt.Red, 0.9f * a);
		for (int k = -1; k <= 1; k++)
		{
			var q = m + dir * (r + 0.5f * rr) + across * (k * 0.58f * rr);
			DrawLine(q, q + dir * (1.1f * rr), red, 1.6f, antialiased: true);
		}
		BallShadow(m, r, a);
		Ball(m, r, a, true);
		DrawTab(a, tab, m.X, r + 3f);
	}

	private Vector2 ScreenAt(PitchFlight f, double t)
	{
		var p = ArcadeDuel.AtTime(f, t);
		return GP(p.X, p.Y, f.End.X);
	}

	// A cream halo that lifts the ball off a figure it crosses, faded out near the stick.
	private void FigureHalo(Vector2 c, float r)
	{
		float cover = Park.FigureCover(c);
		if (cover < 0.01f) return;
		StickSpan(out _, out _, out float y);
		float a = cover * Mathf.SmoothStep(6f, 16f, Math.Abs(c.Y - y));
		if (a < 0.01f) return;
		DrawCircle(c, r + 2.6f, new Godot.Color(DuelArt.Cream, 0.92f * a), antialiased: true);
		DrawArc(c, r + 2.6f, 0f, Mathf.Tau, 32, new Godot.Color(DuelArt.Ink, 0.95f * a), 1.3f, true);
	}

	private void BallShadow(Vector2 c, float r, float a)
	{
		// Squashes the shadow to 60% height and drops it below centre; the transform is reset
		// after so later draws are not skewed.
		DrawSetTransform(c + new Vector2(0f, 0.45f * r), 0f, new Vector2(1f, 0.6f));
		DrawCircle(Vector2.Zero, r, new Godot.Color(DuelArt.Ink, 0.16f * a), antialiased: true);
		DrawCircle(Vector2.Zero, r * 0.8f, new Godot.Color(DuelArt.Ink, 0.16f * a), antialiased: true);
		DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
	}

	private void Ball(Vector2 c, float r, float a, bool still = true)
	{
		if (BallLook.Style != 0) { BallLook.Draw(this, c, r, a, 0, still); return; }
		float w = Math.Min(2f, r * 0.4f);
		DrawCircle(c, r - w / 2f, new Godot.Color(BallCream, a), antialiased: true);
		DrawArc(c, r - w / 2f, 0f, Mathf.Tau, 32, new Godot.Color(DuelArt.Ink, a), w, true);
		// Below 4.5 px there is no room for seams; only the filled, outlined disc is drawn.
		if (r < 4.5f) return;
		var red = new Godot.Color(DuelArt.Red, a);
		float sw = Math.Max(1f, r * 0.13f);
		for (int s = -1; s <= 1; s += 2)
		{
			for (int i = 0; i < _seam.Length; i++)
			{
				// t spans -π/2 to π/2 across the 15 points, tracing one seam arc on each side.
				float t = i * Mathf.Pi / (_seam.Length - 1) - Mathf.Pi / 2f;
				_seam[i] = c + new Vector2(s * (r * 0.45f + r * 0.28f * Mathf.Cos(t)), r * 0.8f * Mathf.Sin(t)) * 0.9f;
			}
			DrawPolyline(_seam, red, sw, true);
		}
	}

	// The target: a cream-edged ink post through the plane with a pointer above it.
	private void DrawEndMark(float a)
	{
		var p = PlanePoint(TargetX);
		float top = p.Y - StickW / 2f - 7f;
		float bottom = p.Y + StickW / 2f + 5f;
		var ink = new Godot.Color(DuelArt.Ink, a);
		var cream = new Godot.Color(DuelArt.Cream, a);
		DrawLine(new Vector2(p.X, top), new Vector2(p.X, bottom), cream, 4.6f, antialiased: true);
		DrawLine(new Vector2(p.X, top), new Vector2(p.X, bottom), ink, 2.2f, antialiased: true);
		_tri[0] = new Vector2(p.X - 9.5f, top - 11.5f);
		_tri[1] = new Vector2(p.X + 9.5f, top - 11.5f);
		_tri[2] = new Vector2(p.X, top + 2f);
		DrawColoredPolygon(_tri, cream);
		_tri[0] = new Vector2(p.X - 7.3f, top - 10f);
		_tri[1] = new Vector2(p.X + 7.3f, top - 10f);
		_tri[2] = new Vector2(p.X, top);
		DrawColoredPolygon(_tri, ink);
	}

	// Pitch replay: the stick, the ball's road drawn out with strobed balls, then the
	// called spot with its verdict tab, inside a framed "replay" card.
	private float _rpT = -1f;
	private PitchFlight _rpF;
	private double _rp0;
	private double _rp1;
	private int _verdict = 3;
	private readonly Vector2[] _rpPts = new Vector2[RpN + 1];
	private float _rpTabW = -1f;
	private const string RpTab = "REPETICIÓN";

	public float ReplayT { get => _rpT; set { _rpT = value; QueueRedraw(); } }
	public void BeginReplay(PitchFlight f, int verdict)
	{
		_rpF = f;
		_verdict = verdict;
		_rp1 = f.FlightTime;
		double top = ReplayFromM + 0.432;
		// A release already at or below the top of the shown stretch starts the replay at time
		// zero.
		if (ArcadeDuel.AtTime(f, 0).Y <= top) { _rp0 = 0; }
		else
		{
			// Flights fall in y — binary search the first instant at or below the top
			// of the shown stretch.
			double lo = 0, hi = _rp1;
			// Twenty-four halvings narrow the crossing time to about FlightTime / 16,000,000.
			for (int i = 0; i < 24; i++)
			{
				double mid = (lo + hi) / 2;
				if (ArcadeDuel.AtTime(f, mid).Y > top) lo = mid; else hi = mid;
			}
			_rp0 = (lo + hi) / 2;
		}
		_rpT = 0f;
		QueueRedraw();
	}
	public void EndReplay()
	{
		_rpT = -1f;
		_rpF = null;
		QueueRedraw();
	}

	private static float Ramp(float t, float a, float b) => Math.Clamp((t - a) / (b - a), 0f, 1f);
	private const float RpOut = 2.55f;
	private float ReplayBallR(double x, double y)
	{
		// Balls more than 0.5 m above the plane are drawn larger, up to 1.8 times by 4 m, to read
		// at the far end.
		float s = 1f + 0.8f * Mathf.SmoothStep(0.5f, 4f, (float)(y - 0.432));
		return BallPx(x, y) * s;
	}
	public const float RpReview = 0.6f;
	// Chapter marks the host animates on.
	public const float RpCamIn = 0.5f;
	public const float RpCamDur = 0.45f;
	public const float RpFrameIn = 0.6f;
	public const float RpBallFrom = 0.7f;
	public const float RpBallTo = 1.85f;
	// The verdict tab lands as the ball arrives.
	public const float RpVerdict = RpBallTo;
	public const float RpEnd = 2.9f;
	public const double ReplayFromM = 13;
	private const int RpN = 64;
	// One strobed ball every 50 ms of flight.
	private const double StrobeStep = 0.05;
	// The flight clock: held at the start until RpBallFrom, run to the end by RpBallTo.
	private double ReplayClock(float t)
	{
		if (t <= RpBallFrom) return _rp0;
		if (t >= RpBallTo) return _rp1;
		// Linear in host time. With _rp0 0 and _rp1 0.46, t 1.275 gives a flight time of 0.23.
		return _rp0 + (_rp1 - _rp0) * (t - RpBallFrom) / (RpBallTo - RpBallFrom);
	}
	private void DrawReplay()
	{
		float t = _rpT, o = 1f - Ramp(t, RpOut, 2.85f);
		// k fades the stick in over the first 0.12 s; kd holds the review only until it fades out
		// by RpReview.
		float k = Ramp(t, 0f, 0.12f) * o, kd = Ramp(t, 0f, 0.12f) * (1f - Ramp(t, 0.45f, RpReview));
		float kf = Ramp(t, RpReview, 0.75f) * o;
		float kd2 = Ramp(t, RpVerdict, RpVerdict + 0.1f) * o; // the called tab lands as the ball arrives
		float ka = 0f;
		// A called strike flashes the stick twice: at the start, then again as the verdict tab
		// lands.
		if (_rs)
		{
			if (t < FlashDur) ka = 0.85f * (1f - t / FlashDur);
			else if (t >= RpVerdict && t < RpVerdict + FlashDur)
				ka = 0.85f * (1f - (t - RpVerdict) / FlashDur);
		}
		if (k > 0.01f) DrawStick(k, ka * o);
		var f = _rpF;
		if (f != null && kf > 0.01f)
		{
			// The road so far in ink, strobed balls along it, and the ball at its head.
			double c = ReplayClock(t);
			if (c > _rp0 + 1e-4)
			{
				// The last point lands exactly on the clock.
				for (int i = 0; i <= RpN; i++) _rpPts[i] = ScreenAt(f, _rp0 + (c - _rp0) * i / RpN);
				DrawPolyline(_rpPts, new Godot.Color(DuelArt.Ink, 0.72f * kf), 2.4f, true);
			}
			// Strobes stop just short of the clock so one does not overlap the head ball.
			for (double d = _rp0; d < c - 1e-4; d += StrobeStep)
			{
				var sp = ArcadeDuel.AtTime(f, d);
				float a = (float)((d - _rp0) / Math.Max(1e-6, _rp1 - _rp0));
				Ball(GP(sp.X, sp.Y, f.End.X), ReplayBallR(sp.X, sp.Y) * 0.85f, (0.3f + 0.4f * a) * kf);
			}
			// Once the verdict lands, the called spot below takes over from the moving head.
			if (t < RpVerdict)
			{
				var s = ArcadeDuel.AtTime(f, c);
				var head = GP(s.X, s.Y, f.End.X);
				float r = ReplayBallR(s.X, s.Y);
				BallShadow(head, r, kf);
				FigureHalo(head, r);
				Ball(head, r, kf);
			}
		}
		if (kd > 0.01f) DrawReview(kd);
		// The called spot: the ball at the plate, a centre dot and the verdict tab.
		if (kd2 > 0.01f)
		{
			var m = ReviewMark;
			float r = BallPx(ReviewX, 0.432);
			BallShadow(m, r, kd2);
			Ball(m, r, kd2);
			DrawCircle(m, 1.3f, new Godot.Color(DuelArt.Ink, kd2), antialiased: true);
			DrawTab(kd2, _verdict, m.X, r + 3f);
		}
		if (kf > 0.01f) DrawReplayFrame(kf);
	}
	// The replay's frame: a cream border with an ink line inside, and a centred card at
	// the top with a red dot and the replay label.
	private void DrawReplayFrame(float a)
	{
		var v = Size;
		// The cream border is 10 px wide, centred on a rect inset 5 px, so it runs flush
		// with the screen edge.
		DrawRect(new Rect2(5, 5, v.X - 10, v.Y - 10),
			new Godot.Color(DuelArt.Cream, 0.85f * a), filled: false, width: 10);
		DrawRect(new Rect2(11, 11, v.X - 22, v.Y - 22), new Godot.Color(DuelArt.Ink, a), filled: false, width: 2);
		if (_rpTabW < 0) _rpTabW = Fonts.Display.GetStringSize(RpTab, HorizontalAlignment.Left, -1f, 19, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
		float pw = Mathf.Round(_rpTabW + 46), th = 32, px = Mathf.Round(v.X / 2 - pw / 2), py = 22;
		var ic = new Godot.Color(DuelArt.Ink, a);
		DrawRect(new Rect2(px + 4, py + 4, pw, th), ic);
		DrawRect(new Rect2(px, py, pw, th), ic);
		DrawRect(new Rect2(px + 2, py + 2, pw - 4, th - 4), new Godot.Color(DuelArt.Cream, a));
		DrawCircle(new Vector2(px + 17, py + th / 2), 4.5f, new Godot.Color(DuelArt.Red, a), antialiased: true);
		DrawString(Fonts.Display, new Vector2(px + 30, py + 24), RpTab, HorizontalAlignment.Left, -1f, 19, ic);
	}
}
