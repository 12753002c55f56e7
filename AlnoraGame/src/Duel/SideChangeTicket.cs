/*
 * Drives a paper ticket that drops over the field between half-innings, tears its stub off and
 * falls away, with all motion computed from seconds elapsed since Show. The constructor builds a
 * plate holding a stub and a rest piece. Each piece shows a Bake, an off-screen viewport that
 * repaints its sheet only when asked. Fill copies a TicketHalf into shared fields (_d, labels,
 * logos, counters, cards, ring rectangle) and then queues both bakes, whose paint callbacks read
 * those fields. _Process feeds elapsed time to Apply each frame until TEnd and then calls Clear,
 * while Warm instead keeps a fully filled ticket faintly drawn for three frames so its bakes
 * render early.
 */
using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// The side-change ticket: a paper ticket that drops in over the field between half-innings. The stub carries
/// the league wordmark and the round (or event) name. The body shows the inning just finished, the line score
/// with the next batting side marked, rolling run/hit/error counts and cards for the next batters. At the end
/// the stub tears off and the ticket falls away.
/// </summary>
public sealed partial class SideChangeTicket : Control
{
	/// <summary>
	/// Screen rectangle for the ticket; its 500 by 822 size matches W and H.
	/// </summary>
	public static readonly Rect2 Area = new(470, 76, 500, 822);

	public const float W = 500f, H = 822f;

	/// <summary>
	/// The plate stays hidden until TIn and drops in over DIn seconds, landing at 1.25 s.
	/// </summary>
	public const float TIn = 0.7f, DIn = 0.55f;

	/// <summary>
	/// The JustRing frame starts growing at TSwap, the stub tears at TOut, and Leave jumps the
	/// clock to TOut.
	/// </summary>
	public const float TSwap = 1.35f, TOut = 3.2f, DOut = 0.5f;

	/// <summary>
	/// Matches the end of the fall phase in Apply (3.28 + 0.42), so Clear runs once everything has
	/// faded.
	/// </summary>
	public const float TEnd = 3.7f;

	const float StubH = 118;

	/// <summary>
	/// 118 + 288 = 406; the two sheets on the rest piece are BodyH and LowH tall, 406 + 298 = 704 =
	/// RestH.
	/// </summary>
	const float BodyH = StubH + 288;

	const float LowH = 298;

	const float RestH = H - StubH;

	const float Sh = 6, Punch = 15, Border = 3;

	const float Pad = 28;

	/// <summary>
	/// LsX = 31 and LsW = 438, the line score's left edge and width.
	/// </summary>
	const float LsX = Pad + 3, LsW = W - 2 * LsX;

	const float EdgeW = 22, LogoW = 52, TotW = 46;

	/// <summary>
	/// Nine inning columns share the width left after the side edge, logo and total columns: (438 −
	/// 22 − 52 − 46) / 9 ≈ 35.3.
	/// </summary>
	const float InnW = (LsW - EdgeW - LogoW - TotW) / 9f;

	const float TabY = 23, TabH = 28;

	const float TitleY = 83.5f, TitleH = 54.6f;

	const float LsY = 164.6f;

	const float HdH = 20, RowH = 52;

	/// <summary>
	/// Three summary boxes 12 apart: (438 − 24) / 3 = 138 wide each.
	/// </summary>
	const float SumY = 319.1f, SumH = 66, SumW = (LsW - 24) / 3f;

	const float RollH = 50;

	/// <summary>
	/// In rest-piece coordinates the next-batters tab sits at 406 + 23 = 429 and the cards at 429 +
	/// 29 + 14 = 472.
	/// </summary>
	const float LowPad = 22, HeadY = BodyH + 23, HeadH = 29, CardsY = HeadY + HeadH + 14;

	/// <summary>
	/// Three cards with 12-pixel gaps starting at x = 25: (500 − 50 − 24) / 3 = 142.
	/// </summary>
	const float CardW = (W - 2 * (Pad - 3) - 24) / 3f;

	/// <summary>
	/// Keyframe tables are flat (progress, value) pairs read by Keys; the plate starts 150 below,
	/// overshoots to −8 at 75% and settles at 0.
	/// </summary>
	static readonly float[] InY = { 0, 150, 0.75f, -8, 1, 0 };

	static readonly float[] InR = { 0, -3, 0.75f, 0.6f, 1, 0 };

	/// <summary>
	/// Scale overshoots to 1.06 at the start, dips to 0.99 and ends at 1.
	/// </summary>
	static readonly float[] InS = { 0, 1.06f, 0.75f, 0.99f, 1, 1 };

	/// <summary>
	/// Value fed to each roll column: 0, overshooting to 455 at 85%, settling at 450.
	/// </summary>
	static readonly float[] RollK = { 0, 0, 0.85f, 455, 1, 450 };

	/// <summary>
	/// Cards drop from 40 above, overshoot 6 below and settle at their home position.
	/// </summary>
	static readonly float[] CardY = { 0, -40, 0.6f, 6, 1, 0 };

	static readonly float[] CardR = { 0, -8, 0.6f, 2, 1, 0 };

	static readonly Color Paper = Palette.Paper;

	static readonly Color Wash = new(Palette.Red, 0.13f), Rule = new(Palette.Ink, 0.2f);

	static readonly StyleBoxFlat RedTab = ThemeFactory.BoxCached(BugArt.Red, BugArt.Ink, 2, 3, 0, 0, 0);

	static readonly StyleBoxFlat SumBoxSb = ThemeFactory.BoxCached(Paper, BugArt.Ink, 2, 4, 0, 0, 0);

	static readonly StyleBoxFlat EdgeBat = ThemeFactory.BoxCached(BugArt.Red, null, 0, 3, 0, 0, 0);

	static readonly StyleBoxFlat EdgeOff = ThemeFactory.BoxCached(BugArt.PaperDark, null, 0, 3, 0, 0, 0);

	const string AlnoraWm = "res://assets/league/ALNORA_wordmark_compact.png";

	/// <summary>
	/// Oversampling factor applied on top of the window scale in Bake.Paint.
	/// </summary>
	const float BakeOver = 1.08f;

	Texture2D _alnora;

	bool _practice;

	/// <summary>
	/// Half currently filled in; PaintRest reads it when its bake redraws.
	/// </summary>
	TicketHalf _d;

	readonly Bake _stubBake, _restBake;

	/// <summary>
	/// Index 0 is the away team and index 1 the home team, matching the line-score rows.
	/// </summary>
	readonly Team?[] _team = new Team?[2];

	readonly Texture2D?[] _logo = new Texture2D?[2];

	string _jornada = "—";

	bool _on;

	/// <summary>
	/// Process frames left before a Warm ends and the ticket is hidden again.
	/// </summary>
	int _warm;

	readonly Control _plate = new() { MouseFilter = MouseFilterEnum.Ignore };

	readonly Control _stub = new() { MouseFilter = MouseFilterEnum.Ignore };

	readonly Control _rest = new() { MouseFilter = MouseFilterEnum.Ignore };

	readonly JustRing _ring = new();

	readonly NumRollCol[] _rolls = { new(), new(), new() };

	readonly TicketCard[] _cards = { new(), new(), new() };

	float _t0 = -100;

	/// <summary>
	/// Seconds since Show while the ticket is showing; −1 otherwise.
	/// </summary>
	public float T => _on ? DuelArt.Now - _t0 : -1;

	/// <summary>
	/// A null jornada selects practice mode, and the stub text then falls back to the upper-cased
	/// event name or "PRÁCTICA"; the new text appears on the next Fill.
	/// </summary>
	public void SetMode(string? jornada, string? eventName = null)
	{
		_practice = jornada is null;
		_jornada = jornada
			?? eventName?.ToUpperInvariant() ?? "PRÁCTICA";
	}

	public SideChangeTicket(Team away, Team home)
	{
		_team[0] = away;
		_team[1] = home;
		MouseFilter = MouseFilterEnum.Ignore;
		Visible = false;
		_plate.Size = new(W, H);
		// Centre pivot so the drop-in rotation and scale turn about the middle of the ticket.
		_plate.PivotOffset = new(W / 2, H / 2);
		AddChild(_plate);
		_stub.Size = new(W, StubH);
		// Pivot on the stub's bottom-left corner so the tear rotation hinges on the edge it shares
		// with the body.
		_stub.PivotOffset = new(0, StubH);
		_rest.Size = new(W, RestH);
		_rest.Position = new(0, StubH);
		_plate.AddChild(_stub);
		_plate.AddChild(_rest);
		// Each bake is Sh larger in both directions so the offset drop shadow fits inside its
		// viewport.
		_stubBake = new(new(W + Sh, StubH + Sh), PaintStub);
		_restBake = new(new(W + Sh, RestH + Sh), PaintRest);
		_stub.AddChild(_stubBake.Vp);
		_stub.AddChild(_stubBake.Tex);
		_rest.AddChild(_restBake.Vp);
		_rest.AddChild(_restBake.Tex);
		// The ring, roll columns and cards are added after the baked texture, so they draw over
		// the painted sheet.
		_rest.AddChild(_ring);
		for (var col = 0; col < 3; col++)
		{
			var c = SumBox(col);
			// Each roll column sits 14 in and 8 down inside its summary box.
			_rolls[col].Position = c.Position + new Vector2(14, 8);
			_rest.AddChild(_rolls[col]);
		}

		for (var i = 0; i < 3; i++)
		{
			_cards[i].Home = new(Pad - 3 + i * (CardW + 12), CardsY);
			_cards[i].Position = _cards[i].Home;
			_rest.AddChild(_cards[i]);
		}

		// The wordmark and both logos are requested up front; Fill later picks them up with ??=
		// and keeps the first non-null texture.
		Art.Request(AlnoraWm);
		foreach (var t in _team)
		{
			Art.Request(Art.LogoPath(t!.Abbr));
		}
	}

	public void Prewarm(Team t, int playerId)
	{
		foreach (var c in _cards)
		{
			c.Prewarm(t, playerId);
		}
	}

	/// Fills the next ticket ahead of time and keeps it drawn almost transparent for three frames so the
	/// bakes render, then hides it again.
	public void Warm(TicketHalf d)
	{
		// Filling first lets Apply and the bakes use this half's data.
		Fill(d);
		_on = false;
		_warm = 3;
		Visible = true;
		Modulate = new(1, 1, 1, 0.01f);
		_plate.Visible = true;
		// Just before TOut every phase except the tear has completed (drop, rolls, cards, ring),
		// so the ticket is laid out in its landed pose while Modulate keeps it nearly invisible.
		Apply(TOut - 0.01f);
		SetProcess(true);
	}

	public void Show(TicketHalf d)
	{
		Fill(d);
		// Apply(0) leaves the plate hidden, since its drop starts only at TIn.
		_t0 = DuelArt.Now;
		_on = true;
		_warm = 0;
		Visible = true;
		Modulate = Colors.White;
		Apply(0);
		SetProcess(true);
	}

	/// Before the ticket has landed it is dropped outright; otherwise its exit starts now unless it is
	/// already under way.
	public void Leave()
	{
		if (!_on)
		{
			return;
		}

		var t = DuelArt.Now - _t0;
		// Before TIn the plate was never visible, so the ticket is hidden at once.
		if (t < TIn)
		{
			Clear();
		}
		else if (t < TOut)
		{
			// Shifting the start time makes elapsed time equal TOut, so the tear starts on the
			// next frame; past TOut the clock is left alone.
			_t0 = DuelArt.Now - TOut;
		}
	}

	public void Clear()
	{
		_on = false;
		_warm = 0;
		Visible = false;
		Modulate = Colors.White;
		SetProcess(false);
	}

	/// <summary>
	/// Resumes processing if Show or Warm ran before the node entered the tree.
	/// </summary>
	public override void _Ready() => SetProcess(_on || _warm > 0);

	public override void _Process(double delta)
	{
		// Warm-up takes precedence: the third processed frame hides the ticket and stops
		// processing.
		if (_warm > 0)
		{
			if (--_warm == 0)
			{
				Visible = false;
				Modulate = Colors.White;
				SetProcess(false);
			}
			return;
		}
		if (!_on)
		{
			SetProcess(false);
			return;
		}

		var t = DuelArt.Now - _t0;
		if (t >= TEnd)
		{
			Clear();
		}
		else
		{
			Apply(t);
		}
	}

	void Fill(TicketHalf d)
	{
		_d = d;
		// If Art still returns null, the lookup is tried again on the next Fill.
		_alnora ??= Art.Tex(AlnoraWm);
		for (var i = 0; i < 2; i++)
		{
			_logo[i] ??= Art.Logo(_team[i]!.Abbr);
		}
		var runs = new[] { d.Runs, d.Hits, d.Errors };
		for (var c = 0; c < 3; c++)
		{
			_rolls[c].Set(runs[c]);
		}
		for (var i = 0; i < 3; i++)
		{
			// Cards beyond the number of next batters get null and are hidden.
			_cards[i].Setup(i < d.Next.Count ? d.Next[i] : null);
			_cards[i].Visible = i < d.Next.Count;
		}
		var just = JustCell(d);
		_ring.Position = just.Position;
		_ring.Size = just.Size;
		// Labels are set before the bakes are queued so the redraw paints this half's text.
		LayoutLabels(d);
		_stubBake.Paint();
		_restBake.Paint();
	}

	readonly string[] _sumLabel = new string[3];

	readonly float[] _labelX = new float[3];

	string _title = "";

	string _head = "";

	int _first = 1;

	void LayoutLabels(TicketHalf d)
	{
		_title = $"FIN DE LA {Scorebug.Ord(d.PrevInning)}";
		_sumLabel[0] = d.Runs == 1 ? "CARRERA" : "CARRERAS";
		_sumLabel[1] = d.Hits == 1 ? "HIT" : "HITS";
		_sumLabel[2] = d.Errors == 1 ? "ERROR" : "ERRORES";
		for (var c = 0; c < 3; c++)
		{
			// Each summary label starts 12 to the right of its roll column, so it depends on the
			// column's size after Set.
			_labelX[c] = _rolls[c].Position.X + _rolls[c].Size.X + 12;
		}
		_head = d.Next.Count > 0 ? "PRÓXIMOS AL BATE · " + d.Next[0].T.Province.ToUpperInvariant() : "PRÓXIMOS AL BATE";
		// First inning of a nine-column window: inning 5 gives max(5, 9) − 8 = 1 (columns 1–9),
		// inning 11 gives 3 (columns 3–11).
		_first = Math.Max(d.PrevInning, 9) - 8;
	}

	static Rect2 JustCell(TicketHalf d)
	{
		var first = Math.Max(d.PrevInning, 9) - 8;
		// Same window as _first; for inning 11 with first 3 the cell is column 8, at x = 31 + 22 +
		// 52 + 8 × 35.3.
		var x = LsX + EdgeW + LogoW + (d.PrevInning - first) * InnW;
		// The away row is on top; a finished bottom half moves the cell down one row.
		var y = LsY + 2 + HdH + (d.PrevBottom ? RowH : 0);
		return new(x, y, InnW, RowH);
	}

	/// <summary>
	/// Box i starts at 31 + i × 150, so box 1 starts at 181.
	/// </summary>
	static Rect2 SumBox(int i) => new(LsX + i * (SumW + 12), SumY, SumW, SumH);

	void Apply(float t)
	{
		var p = Ph(t, TIn, DIn);
		_plate.Visible = t >= TIn || _warm > 0;
		var y = Keys(p, InY);
		var r = Keys(p, InR);
		var s = Keys(p, InS);
		_plate.Position = new(0, y);
		_plate.RotationDegrees = r;
		_plate.Scale = new(s, s);
		// Alpha reaches 1 a quarter of the way into the drop; during warm-up it is held at 1
		// because the outer Modulate already hides the ticket.
		_plate.Modulate = new(1, 1, 1, _warm > 0 ? 1f : Cl(p / 0.25f));

		// The stub tears off at TOut, then stub and body drop and fade together.
		var q = Ph(t, TOut, 0.12f);
		var tear = Eo(q);
		// The fall runs from 3.28 to TEnd, after the 0.12 s tear.
		var fall = Ph(t, 3.28f, 0.42f);
		var rlv = Ei(fall);
		// The stub nudges 4 left and 4 down on the tear, then drops 60 while turning up to −9
		// degrees in total.
		_stub.Position = new(-4 * tear, tear * 4 + rlv * 60);
		_stub.RotationDegrees = -tear * 2 - Eio(fall) * 7;
		_stub.Modulate = new(1, 1, 1, 1 - rlv);
		// The body lifts by up to 200 while fading, so the two pieces separate.
		_rest.Position = new(0, StubH + tear * 3 - Eio(fall) * 200);
		_rest.Modulate = new(1, 1, 1, 1 - rlv);

		for (var i = 0; i < _rolls.Length; i++)
		{
			// Roll columns start 0.06 s apart from 1.45 s.
			_rolls[i].Roll = Keys(Ph(t, 1.45f + i * 0.06f, 0.52f), RollK);
		}
		for (var i = 0; i < 3; i++)
		{
			var c = _cards[i];
			// Cards start 0.12 s apart from 1.62 s and become fully opaque after 30% of their
			// phase.
			var op = Ph(t, 1.62f + i * 0.12f, 0.44f);
			c.Modulate = new(1, 1, 1, Cl(op / 0.3f));
			c.Position = c.Home + new Vector2(0, Keys(op, CardY));
			c.RotationDegrees = Keys(op, CardR);
		}
		// Ring width grows from 0 to Border over 0.3 s; JustRing.Set skips redraws while the width
		// stays the same.
		_ring.Set(Ph(t, TSwap, 0.3f) * Border);
	}

	static float Cl(float x) => x < 0 ? 0 : x > 1 ? 1 : x;

	static float Eio(float x) => x < 0.5f ? 4 * x * x * x : 1 - MathF.Pow(-2 * x + 2, 3) / 2;

	static float Eo(float x) => 1 - MathF.Pow(1 - x, 3);

	static float Ei(float x) => x * x * x;

	/// <summary>
	/// Progress through a phase starting at a and lasting d, clamped to 0–1.
	/// </summary>
	static float Ph(float t, float a, float d) => Cl((t - a) / d);

	/// <summary>
	/// Keys expects ascending progress keys. It returns the first value at or before k[0] and the
	/// last value past the final key. Otherwise it eases with Eio between neighbouring keys: InY at
	/// p = 0.375 gives 150 + (−158 × 0.5) = 71.
	/// </summary>
	static float Keys(float p, float[] k)
	{
		if (p <= k[0])
		{
			return k[1];
		}
		for (var i = 2; i < k.Length; i += 2)
		{
			if (p <= k[i])
			{
				return k[i - 1] + ((k[i + 1] - k[i - 1]) * Eio((p - k[i - 2]) / (k[i] - k[i - 2])));
			}
		}
		return k[^1];
	}

	// ─────────────────────────────── baked sheets ───────────────────────────────

	void PaintStub(CanvasItem ci)
	{
		// The stub draws its own shadow; the rest piece draws shadows separately in PaintRest.
		Part(ci, 0, StubH, shadow: true);
		if (_alnora is not null)
		{
			const float sh = 56;
			// Wordmark drawn 56 high at its own aspect ratio.
			var sw = sh * _alnora.GetWidth() / _alnora.GetHeight();
			ci.DrawTextureRect(_alnora, new(Pad + 6, (StubH - sh) / 2, sw, sh), false);
		}
		var fd = Fonts.Display;
		if (_practice)
		{
			// Width from the right margin back to the wordmark's right edge plus an 18 gap, or to
			// the left margin without a wordmark.
			var avail = W - (Pad + 6) - (_alnora is not null ? Pad + 6 + 56f * _alnora.GetWidth() / _alnora.GetHeight() + 18 : Pad + 6);
			var isz = 52;
			// Shrinks the text 2 points at a time from 52 until it fits, stopping at 24 even if it
			// still overflows.
			while (isz > 24 && BugArt.Width(fd, isz, _jornada) > avail)
			{
				isz -= 2;
			}
			var pw = BugArt.Width(fd, isz, _jornada);
			ci.DrawString(fd, new(W - Pad - 6 - pw, BugArt.Mid(fd, isz, StubH / 2)), _jornada,
				HorizontalAlignment.Left, -1, isz, BugArt.Ink);
			return;
		}
		// League mode: a 64-point number right-aligned on the stub with a small "JORNADA" label to
		// its left on the same baseline.
		var fn = 64;
		var fs = 11;
		var w = BugArt.Width(fd, fn, _jornada);
		var x = W - Pad - 6 - w;
		var yNum = BugArt.Mid(fd, fn, StubH / 2);
		ci.DrawString(fd, new(x, yNum), _jornada, HorizontalAlignment.Left, -1, fn, BugArt.Ink);
		var fz = Fonts.Spaced(Fonts.MonoSemi, 2);
		ci.DrawString(fz, new(x - 12 - BugArt.Width(fz, fs, "JORNADA"), yNum), "JORNADA",
			HorizontalAlignment.Left, -1, fs, BugArt.Muted);
	}

	void PaintRest(CanvasItem ci)
	{
		var d = _d;
		// Both shadows are drawn before either face, so neither shadow falls across the other
		// part.
		Shadow(ci, 0, BodyH);
		Shadow(ci, BodyH, LowH);
		Part(ci, 0, BodyH, false);
		Part(ci, BodyH, LowH, false);

		// Perforations along the top of each part.
		Perf(ci, 0);
		Perf(ci, BodyH);
		// Before any Fill, only the blank sheets and perforations are drawn.
		if (d is null)
		{
			return;
		}
		PaintBody(ci, d);
		var fd = Fonts.Spaced(Fonts.Display, 1);
		const int fsz = 16;
		// Tab width is the text plus 12 padding on each side plus the 4-pixel border.
		var hw = BugArt.Width(fd, fsz, _head) + 20 + 4;
		var head = new Rect2(Pad - 3, HeadY, hw, HeadH);
		ci.DrawStyleBox(RedTab, head);
		ci.DrawString(fd, new(head.Position.X + 12, BugArt.Mid(fd, fsz, head.Position.Y + HeadH / 2 + 0.5f)),
			_head, HorizontalAlignment.Left, -1, fsz, BugArt.Card);
	}

	void PaintBody(CanvasItem ci, TicketHalf d)
	{
		var fd = Fonts.Display;
		var fz = Fonts.Spaced(Fonts.Display, 1);
		const int fsz = 15;
		var ltw = BugArt.Width(fz, fsz, "CAMBIO DE LADO");
		// Room for the dot (23 + 4), the label and 16 of right padding.
		var tabW = (23 + 4f) + ltw + 12 + 4;
		var tab = new Rect2((W - tabW) / 2, TabY, tabW, TabH);
		ci.DrawStyleBox(RedTab, tab);
		var dotX = tab.Position.X + 2 + 12 + 4.5f;
		var ty = TabY + TabH / 2 + 0.5f;
		ci.DrawCircle(new(dotX, ty), 4.5f, BugArt.Card, true, -1, true);
		ci.DrawString(fz, new(tab.Position.X + 2 + 12 + 9 + 6, BugArt.Mid(fz, fsz, ty)),
			"CAMBIO DE LADO", HorizontalAlignment.Left, -1, fsz, BugArt.Card);
		const int tsz = 62;
		var tw = BugArt.Width(fd, tsz, _title);
		const float tri = 24;
		// The title and the triangle after it are centred together as one block.
		var titleW = tw + 8 + tri;
		var x0 = (W - titleW) / 2;
		var ty2 = BugArt.Mid(fd, tsz, TitleY + TitleH / 2);
		ci.DrawString(fd, new(x0, ty2), _title, HorizontalAlignment.Left, -1, tsz, BugArt.Ink);
		// Points up after a top half and down after a bottom half, raised to about mid-cap height.
		Tri(ci, new(x0 + tw + 8 + tri / 2, ty2 - fd.GetAscent(tsz) * 0.42f), tri, up: !d.PrevBottom);
		PaintLine(ci, d);
		var fm = Fonts.Spaced(Fonts.MonoSemi, 1);
		const int ssz = 10;
		for (var col = 0; col < 3; col++)
		{
			var bx = SumBox(col);
			ci.DrawStyleBox(SumBoxSb, bx);
			ci.DrawString(fm, new(_labelX[col], BugArt.Mid(fm, ssz, bx.Position.Y + SumH / 2)),
				_sumLabel[col], HorizontalAlignment.Left, -1, ssz, BugArt.Soft);
		}
	}

	void PaintLine(CanvasItem ci, TicketHalf d)
	{
		var fd = Fonts.Display;
		var fm = Fonts.MonoSemi;
		ci.DrawRect(new(LsX, LsY, LsW, 2), BugArt.Ink);
		var my = LsY + 2;
		const float ix0 = LsX + EdgeW + LogoW;
		const int nsz = 10;
		for (var k = 0; k < 9; k++)
		{
			var s = Num(_first + k);
			var cx = ix0 + k * InnW + InnW / 2;
			ci.DrawString(fm, new(cx - BugArt.Width(fm, nsz, s) / 2, BugArt.Mid(fm, nsz, my + HdH / 2)),
				s, HorizontalAlignment.Left, -1, nsz, BugArt.Muted);
		}
		var totX = ix0 + 9 * InnW;
		ci.DrawString(fm, new(totX + TotW / 2 - BugArt.Width(fm, nsz, "C") / 2, BugArt.Mid(fm, nsz, my + HdH / 2)),
			"C", HorizontalAlignment.Left, -1, nsz, BugArt.Muted);
		var just = JustCell(d);
		// Row of the side batting next: after a top half the home row (1) is marked, after a
		// bottom half the away row (0).
		var bat = d.PrevBottom ? 0 : 1;
		for (var t = 0; t < 2; t++)
		{
			var cy = my + HdH + t * RowH;
			var ty = cy + RowH / 2 + 0.5f;
			ci.DrawRect(new(LsX, cy, LsW, 1), Rule);
			var edge = new Rect2(Pad + 6, ty - (RowH - 8) / 2, EdgeW - 6, RowH - 8);
			ci.DrawStyleBox(t == bat ? EdgeBat : EdgeOff, edge);
			var elabel = t == 0 ? "VISITA" : "LOCAL";
			var efz = Fonts.Spaced(fm, 1);
			var ew = BugArt.Width(efz, 7, elabel);
			// Rotates −90° about the edge centre so the label reads vertically; the transform is
			// reset right after.
			ci.DrawSetTransform(edge.GetCenter(), -Mathf.Pi / 2, null);
			ci.DrawString(efz, new(-ew / 2, BugArt.Mid(efz, 7, 0)), elabel, HorizontalAlignment.Left, -1, 7, t == bat ? BugArt.Card : BugArt.Muted);
			ci.DrawSetTransform(Vector2.Zero, 0, null);
			var logo = _logo[t];
			if (logo is not null)
			{
				// Logo fitted 36 high, or capped at 52 wide with its height reduced to keep the
				// aspect ratio.
				var lh = LogoW - 16;
				var lw = lh * logo.GetWidth() / logo.GetHeight();
				if (lw > LogoW)
				{
					lw = LogoW;
					lh = lw * logo.GetHeight() / logo.GetWidth();
				}
				ci.DrawTextureRect(logo, new(LsX + EdgeW + (LogoW - lw) / 2, ty - lh / 2, lw, lh), false);
			}
			else
			{
				// Without a logo texture, the team abbreviation is drawn in the team's primary
				// colour.
				var ab = _team[t]!.Abbr;
				ci.DrawString(fd, new(LsX + EdgeW + (LogoW - BugArt.Width(fd, 22, ab)) / 2, BugArt.Mid(fd, 22, ty)),
					ab, HorizontalAlignment.Left, -1, 22, Color.FromHtml(_team[t]!.PrimaryColor));
			}
			var line = t == 0 ? d.LineAway : d.LineHome;
			for (var k = 0; k < 9; k++)
			{
				var inn = _first + k;
				// For inning 4 after its top half, the away cell shows a score and the home cell
				// shows "·".
				var played = inn < d.PrevInning || (inn == d.PrevInning && (t == 0 || d.PrevBottom));
				var cx = ix0 + k * InnW + InnW / 2;
				// Only the cell of the half just finished gets the red wash and red digits.
				var cur = inn == d.PrevInning && t == (d.PrevBottom ? 1 : 0);
				if (cur)
				{
					ci.DrawRect(just, Wash);
				}
				// Innings missing from the line list show 0.
				var s = played ? Num(inn - 1 < line.Count ? line[inn - 1] : 0) : "·";
				var col = !played ? new Color(BugArt.Ink, 0.28f) : cur ? BugArt.Red : BugArt.Ink;
				ci.DrawString(fd, new(cx - BugArt.Width(fd, 26, s) / 2, BugArt.Mid(fd, 26, ty)),
					s, HorizontalAlignment.Left, -1, 26, col);
			}
			var runs = Num(t == 0 ? d.RunsAway : d.RunsHome);
			ci.DrawString(fd, new(totX + 2 + (TotW - 2) / 2 - BugArt.Width(fd, 26, runs) / 2, BugArt.Mid(fd, 26, ty)),
				runs, HorizontalAlignment.Left, -1, 26, BugArt.Ink);
		}
		var totY = my + HdH + 2 * RowH;
		// A vertical rule sets off the totals column, and a rule closes the bottom of the table.
		ci.DrawRect(new(totX, my + HdH, 2, 2 * RowH), BugArt.Ink);
		ci.DrawRect(new(LsX, totY, LsW, 2), BugArt.Ink);
	}

	/// <summary>
	/// Cached strings for 0–99, so repaints do not format those numbers again.
	/// </summary>
	static readonly string[] Nums = MakeNums();

	static string[] MakeNums()
	{
		var a = new string[100];
		for (var i = 0; i < a.Length; i++)
		{
			a[i] = i.ToString();
		}
		return a;
	}

	public static string Num(int n) => n is >= 0 and < 100 ? Nums[n] : n.ToString();

	/// Filled red triangle pointing up or down.
	static void Tri(CanvasItem ci, Vector2 c, float w, bool up)
	{
		// Height 0.86 × width, close to an equilateral triangle.
		var h = w * 0.86f;
		var pts = up
			? new[] { c + new Vector2(0, -h / 2), c + new Vector2(w / 2, h / 2), c + new Vector2(-w / 2, h / 2) }
			: new[] { c + new Vector2(-w / 2, -h / 2), c + new Vector2(w / 2, -h / 2), c + new Vector2(0, h / 2) };
		ci.DrawColoredPolygon(pts, BugArt.Red);
	}

	/// A ticket piece: punched corners, optional drop shadow, ink border.
	static void Part(CanvasItem ci, float y, float h, bool shadow)
	{
		var pts = PunchShape(y, h);
		if (shadow)
		{
			Shadow(ci, y, h);
		}
		ci.DrawColoredPolygon(pts, BugArt.Card);
		// Repeats the first point so the border outline closes.
		var line = new Vector2[pts.Length + 1];
		Array.Copy(pts, line, pts.Length);
		line[^1] = pts[0];
		ci.DrawPolyline(line, BugArt.Ink, Border, true);
	}

	static void Shadow(CanvasItem ci, float y, float h)
	{
		var pts = PunchShape(y, h);
		for (var i = 0; i < pts.Length; i++)
		{
			pts[i] += new Vector2(Sh, Sh);
		}
		ci.DrawColoredPolygon(pts, BugArt.Ink);
	}

	/// <summary>
	/// Quarter arcs of radius Punch centred on each corner notch the corners inward; four arcs of
	/// nine points give 36 points.
	/// </summary>
	static Vector2[] PunchShape(float y, float h)
	{
		var pts = new List<Vector2>(40);
		Arc(pts, new(0, y), 90, 0);
		Arc(pts, new(W, y), 180, 90);
		Arc(pts, new(W, y + h), 270, 180);
		Arc(pts, new(0, y + h), 360, 270);
		return pts.ToArray();
	}

	static void Arc(List<Vector2> pts, Vector2 c, float a0, float a1)
	{
		const int steps = 8;
		for (var i = 0; i <= steps; i++)
		{
			var a = Mathf.DegToRad(a0 + (a1 - a0) * i / steps);
			pts.Add(c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * Punch);
		}
	}

	/// <summary>
	/// Dashed line at half the border depth, running from x = 18 to 482.
	/// </summary>
	static void Perf(CanvasItem ci, float y) => ci.DrawDashedLine(
		new(Pad - 10, y + Border / 2), new(W - Pad + 10, y + Border / 2),
		BugArt.PaperDark, 3, 9);

	/// Renders a painter into its own viewport at screen resolution and shows the result as a texture.
	sealed class Bake
	{
		public readonly TextureRect Tex;

		readonly Painter _p;

		readonly Vector2 _size;

		/// <summary>
		/// Rendering is off until Paint asks for one frame; the 2D override stretch lets painters
		/// draw in logical units at any viewport size.
		/// </summary>
		public readonly SubViewport Vp = new()
		{
			Disable3D = true,
			TransparentBg = true,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
			Size2DOverrideStretch = true,
			GuiDisableInput = true,
		};

		float _k = -1;

		public Bake(Vector2 size, Action<CanvasItem> paint)
		{
			_size = size;
			_p = new Painter(paint);
			Vp.AddChild(_p);
			var tex = new TextureRect
			{
				Texture = Vp.GetTexture(),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.Scale,
				Size = size,
				MouseFilter = MouseFilterEnum.Ignore,
			};
			tex.TextureFilter = TextureFilterEnum.Linear;
			Tex = tex;
		}

		public void Paint()
		{
			var win = DisplayServer.WindowGetSize();
			// Window scale against 1440×900, clamped to 1–4, times 1.08: 2880×1800 gives 2.16, so
			// the 506-wide stub bake becomes 1093 pixels; 1280×720 clamps to 1 and gives 1.08.
			var k = Math.Clamp(Math.Min(win.X / 1440f, win.Y / 900f), 1f, 4f) * BakeOver;
			if (k != _k)
			{
				_k = k;
				Vp.Size = new((int)MathF.Ceiling(_size.X * k), (int)MathF.Ceiling(_size.Y * k));
				Vp.Size2DOverride = new((int)_size.X, (int)_size.Y);
			}
			// Renders one frame, and the redraw makes the painter use the current data.
			Vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
			_p.QueueRedraw();
		}
	}

	sealed partial class Painter : Node2D
	{
		readonly Action<CanvasItem>? _paint;

		/// <summary>
		/// Built this way, a Painter has no callback and draws nothing.
		/// </summary>
		public Painter()
		{
		}

		public Painter(Action<CanvasItem> paint) => _paint = paint;

		public override void _Draw() => _paint?.Invoke(this);
	}
}
