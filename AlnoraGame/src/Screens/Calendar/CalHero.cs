/*
 * Draws one calendar series as a two-colour hero panel and lets the two team logos act as links.
 * Set copies colours, logos, records and banner text from the calendar data and series into
 * fields. It also rebuilds the link rectangles and restyles the two halves. Halves and the two
 * logo-box helpers are shared by _Draw and Links, so hit areas match the drawn logos. SetMix moves
 * the colour blend, and mouse input goes to the two-slot link set.
 */
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens.Calendar;

/// <summary>The series hero — a rectangle with two solid halves in team colours, each team's logo beside the
/// central meet-line, and a record plate at each half's outer edge. At mix 0 the halves hold the previous series'
/// colours; pushing the mix eases them into this one's; the stats always show this series.</summary>
internal sealed partial class CalHero : Control
{
	/// <summary>
	/// Shadow is subtracted from the control size so the offset shadow stays inside the bounds;
	/// Border is both the frame width and the outer corner radius of the halves.
	/// </summary>
	private const float Shadow = 4, Border = 3;

	private readonly StyleBoxFlat _left = new() { AntiAliasing = true }, _right = new() { AntiAliasing = true };
	private Color _lFrom, _lTo, _rFrom, _rTo;
	/// <summary>
	/// Starting at 1 means a hero drawn with no blend shows the target colours.
	/// </summary>
	private float _mix = 1;
	private Texture2D _lLogo, _rLogo;
	/// <summary>
	/// Empty until Set runs; _Draw skips the rivalry tab while _riv is empty.
	/// </summary>
	private string _lRec = "", _lRank = "", _rRec = "", _rRank = "", _tab = "", _riv = "", _lw = "", _rw = "", _ln = "", _pk = "";
	private Color _tabBg = CalDraw.Red;
	private bool _lDim, _rDim;
	private float _serieW;
	private int _lId, _rId;

	// Clickable view links (CardRef scheme) on the two team logos.
	private readonly CalLinks _links = new(2, 1);

	internal Vector2? QaLink(int slot) => _links.Center(slot);

	public CalHero()
	{
		MouseFilter = MouseFilterEnum.Pass;
		// Logo boxes depend on Size, so the link rectangles must be rebuilt on every resize.
		Resized += Links;
		MouseExited += () => { if (_links.Move(this, null)) QueueRedraw(); };
		// Only the outer corners are rounded, so the halves meet square at the centre line.
		_left.CornerRadiusTopLeft = _left.CornerRadiusBottomLeft = (int)Border;
		_right.CornerRadiusTopRight = _right.CornerRadiusBottomRight = (int)Border;
		// Measured once with the same font and size _Draw uses, so the wins band can centre the
		// word.
		_serieW = CalDraw.W(SerieF, 12, "SERIE");
	}

	public void Set(CalendarData d, CalSeries s, bool keepColours)
	{
		var lg = d.C.League;
		var l = lg.Team(s.LeftId);
		var r = lg.Team(s.RightId);
		var cl = Art.Bleed(l);
		var cr = Art.Bleed(r);
		// CurLeft and CurRight are read before _lTo, _rTo and _mix change, so an interrupted blend
		// restarts from the colours on screen.
		_lFrom = keepColours ? CurLeft : cl;
		_rFrom = keepColours ? CurRight : cr;
		_lTo = cl;
		_rTo = cr;
		_lLogo = Art.Logo(l.Abbr);
		_rLogo = Art.Logo(r.Abbr);
		var lineL = d.Lines[s.LeftId];
		var lineR = d.Lines[s.RightId];
		_lRec = lineL.Record;
		_lRank = lineL.Rank;
		_rRec = lineR.Record;
		_rRank = lineR.Rank;
		var n = s.Index + 1;
		var label = s.Playoff ? s.RoundName.ToUpperInvariant() : $"SERIE {n}";
		var span = $"J{s.J1}–{s.J2}";
		// A tie counts as "P", because only W > L gives "G"; upcoming playoff tabs omit the game
		// span.
		if (s.Done) { _tab = label + " · FINAL · " + (s.W > s.L ? "G" : "P"); _tabBg = CalDraw.Red; }
		else if (s.Now) { _tab = label + " · EN JUEGO"; _tabBg = CalDraw.Red; }
		else { _tab = s.Playoff ? label : label + " · " + span; _tabBg = CalDraw.Ink2; }
		_riv = d.Rivalry.TryGetValue(s.OppId, out var rv) ? rv : "";
		// W and L are from the user's side, so they are mapped by team id; if the user is the
		// right team with W=2, L=1, the left shows 1 and the right shows 2.
		var wL = s.LeftId == d.Me ? s.W : s.L;
		var wR = s.RightId == d.Me ? s.W : s.L;
		if (s.Future) { _lw = _rw = "–"; _lDim = _rDim = true; }
		else { _lw = wL.ToString(); _rw = wR.ToString(); _lDim = s.Done && wL < wR; _rDim = s.Done && wR < wL; }
		_ln = span + " · " + (s.Playoff ? "AL MEJOR DE 7" : s.UserHome ? "EN CASA" : "@ VISITA");
		// Playoff games use the right team's park; otherwise the user's park when home, else the
		// opponent's.
		var where = s.Playoff ? r : lg.Team(s.UserHome ? d.Me : s.OppId);
		_pk = "Estadio " + where.Ballpark;
		// With keepColours the hero shows the old colours until SetMix pushes the blend forward.
		_mix = keepColours ? 0 : 1;
		_lId = l.Id;
		_rId = r.Id;
		Links();
		ApplyMix();
	}

	private void Links()
	{
		Halves(out var lr, out var rr, out var inner);
		// The link area is the logo fitted inside its box, not the whole box; a missing logo
		// clears the slot.
		if (_lLogo is not null) _links.Set(0, Art.FitRect(_lLogo, LeftLogoBox(lr, inner), 0), CardRef.Team(_lId));
		else _links.Clear(0);
		if (_rLogo is not null) _links.Set(1, Art.FitRect(_rLogo, RightLogoBox(rr, inner), 0), CardRef.Team(_rId));
		else _links.Clear(1);
	}

	private void Halves(out Rect2 lr, out Rect2 rr, out Rect2 inner)
	{
		var slab = new Rect2(0, 0, Size.X - Shadow, Size.Y - Shadow);
		inner = slab.Grow(-Border);
		// For an inner width of 791, w = 395 and the right half gets 396, so the odd pixel goes
		// right.
		var w = Mathf.Floor(inner.Size.X / 2);
		lr = new Rect2(inner.Position, new Vector2(w, inner.Size.Y));
		rr = new Rect2(inner.Position.X + w, inner.Position.Y, inner.Size.X - w, inner.Size.Y);
	}
	/// <summary>
	/// Both boxes are 156 square, sit 184 px from the centre line and 14 px below the frame,
	/// mirroring each other.
	/// </summary>
	private static Rect2 LeftLogoBox(Rect2 lr, Rect2 inner) => new(lr.End.X - 184 - 156, inner.Position.Y + 14, 156, 156);
	private static Rect2 RightLogoBox(Rect2 rr, Rect2 inner) => new(rr.Position.X + 184, inner.Position.Y + 14, 156, 156);

	public override void _GuiInput(InputEvent e)
	{
		// Hover changes are the only trigger for a redraw, and motion never reaches the click
		// test.
		if (e is InputEventMouseMotion mm) { if (_links.Move(this, mm.Position)) QueueRedraw(); return; }
		// The event is consumed only when a link was hit, so other clicks pass on.
		if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb && _links.Click(mb.Position)) AcceptEvent();
	}

	private Color CurLeft => CalDraw.Mix(_lFrom, _lTo, CalDraw.Ease(_mix));
	private Color CurRight => CalDraw.Mix(_rFrom, _rTo, CalDraw.Ease(_mix));

	public void SetMix(float t) { _mix = t; ApplyMix(); }
	/// <summary>
	/// The blended colours go into the style boxes that _Draw paints at full half size.
	/// </summary>
	private void ApplyMix() { _left.BgColor = CurLeft; _right.BgColor = CurRight; QueueRedraw(); }

	public override void _Draw()
	{
		var slab = new Rect2(0, 0, Size.X - Shadow, Size.Y - Shadow);
		// The offset drop shadow.
		DrawStyleBox(CalDraw.Flat(CalDraw.Ink, CalDraw.Ink, 0, radius: 6), new Rect2(slab.Position + new Vector2(Shadow, Shadow), slab.Size));
		Halves(out var lr, out var rr, out var inner);
		DrawStyleBox(_left, lr);
		DrawStyleBox(_right, rr);
		// Clear fill so the halves show through; the border rings the slab.
		DrawStyleBox(CalDraw.Flat(CalDraw.Clear, CalDraw.Ink, (int)Border, radius: 6), slab);
		CalDraw.Logo(this, _lLogo, LeftLogoBox(lr, inner));
		CalDraw.Logo(this, _rLogo, RightLogoBox(rr, inner));
		// Record plates sit at each half's outer edge, vertically centred.
		var plateY = inner.Position.Y + Mathf.Round((inner.Size.Y - 82) / 2);
		Plate(new Vector2(lr.Position.X + 24, plateY), _lRec, _lRank);
		// The right plate is 176 wide, so its right edge sits 24 px in, mirroring the left plate.
		Plate(new Vector2(rr.End.X - 24 - 176, plateY), _rRec, _rRank);
		// The banner: a bordered card straddling the meet-line between the logos.
		var banner = new Rect2(Mathf.Round(inner.Position.X + inner.Size.X / 2 - 168), inner.Position.Y + 36, 336, 130);
		CalDraw.Box(this, banner, CalDraw.Card, CalDraw.Ink, 3, 6);
		CalDraw.Tab(this, banner.Position.X + 15, banner.Position.Y, _tab, _tabBg, CalDraw.Card, TabF, 13, false);
		if (_riv.Length > 0) CalDraw.Tab(this, banner.End.X - 15, banner.Position.Y, _riv, CalDraw.Ink, CalDraw.Gold2, RivF, 13, true);
		// Wins band centred on the meet-line: [wins][SERIE][wins], the word between the two digits.
		var bx = banner.Position.X + Border + 16;
		var bw = banner.Size.X - Border * 2 - 32;
		var bandY = banner.Position.Y + Border + 8;
		// With bw = 336 − 6 − 32 = 298 and a word width of 40, gap = 129, so each digit centres in
		// a 129-px slot beside the word.
		var gap = (bw - _serieW) / 2;
		CalDraw.Text(this, WinsF, 64, _lw, bx, bandY, 56, _lDim ? CalDraw.Dim : CalDraw.Ink, HorizontalAlignment.Center, gap);
		CalDraw.Text(this, SerieF, 12, "SERIE", bx + gap, bandY, 56, CalDraw.Ink, HorizontalAlignment.Left);
		CalDraw.Text(this, WinsF, 64, _rw, bx + gap + _serieW, bandY, 56, _rDim ? CalDraw.Dim : CalDraw.Ink, HorizontalAlignment.Center, gap);
		CalDraw.Text(this, LnF, 14, _ln, bx, bandY + 60, 20, CalDraw.Red, HorizontalAlignment.Center, bw);
		CalDraw.Text(this, PkF, 15, _pk, bx, bandY + 84, 20, CalDraw.Ink, HorizontalAlignment.Center, bw);
		_links.DrawHover(this);
	}

	private void Plate(Vector2 p, string rec, string rank)
	{
		var r = new Rect2(p, new Vector2(176, 82));
		CalDraw.Box(this, r, CalDraw.Card, CalDraw.Ink, 3, 6);
		CalDraw.Text(this, Rec, 48, rec, r.Position.X, r.Position.Y + 11, 40, CalDraw.Ink, HorizontalAlignment.Center, r.Size.X);
		CalDraw.Text(this, RankF, 12, rank, r.Position.X, r.Position.Y + 55, 16, CalDraw.Ink, HorizontalAlignment.Center, r.Size.X);
	}

	/// <summary>
	/// The fonts are static and shared by every hero.
	/// </summary>
	private static readonly Font Rec = CalDraw.BC8, RankF = CalDraw.Sp(CalDraw.M6, 1), TabF = CalDraw.Sp(CalDraw.BC7, 1), RivF = CalDraw.Sp(CalDraw.BC7, 2);
	private static readonly Font WinsF = CalDraw.BC8, SerieF = CalDraw.Sp(CalDraw.M6, 2), LnF = CalDraw.M6, PkF = CalDraw.B6;
}
