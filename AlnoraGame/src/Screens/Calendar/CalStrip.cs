/*
 * Draws a horizontal calendar strip as a Godot Control, with one slot per regular-season series
 * and up to three slots inside a playoff box on the right. Set stores the CalendarData, and Build
 * turns it into StripStep rectangles and pips plus a lookup of played games by id; a resize
 * rebuilds the same way. Mouse motion updates the hover state and a tooltip. A left click opens a
 * played game through the open callback or passes a series to the select callback. The selection
 * outline eases between rectangles once SetSelected starts it and raises Animating, but it only
 * advances when Step is called with elapsed time.
 */
using System;
using System.Collections.Generic;
using Godot;
using QualeNix;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens.Calendar;

/// <summary>
/// Tira horizontal de las series del calendario: logo del rival por serie,
/// franjita de local/visitante sobre el logo, juegos como cuadritos
/// (verde = ganado, rojo = perdido, borde rojo = el que toca, hueco = pendiente)
/// y recuadro "POSTEMP." a la derecha.
/// </summary>
internal sealed partial class CalStrip : Control
{
	public const float RowH = 72f;
	const float PadX = 14f, Shadow = 4f, StepY = 6f, StepH = 57f;
	const float BarY = 10f, BarH = 4f, LogoY = 17f, LogoH = 28f;
	const float PipY = 49f, PipH = 10f, PipW = 7f, PipGap = 2f;
	/// <summary>
	/// PoW is 30 * 3 + 8 * 2 = 106, which is three playoff slots plus the inner padding on both
	/// sides.
	/// </summary>
	const float PoStepW = 30f, PoGap = 12f, PoPadX = 8f, PoPadY = 4f, PoW = PoStepW * 3f + PoPadX * 2f;

	static readonly Font PoF = CalDraw.Sp(CalDraw.BC7, 1), PoScoreF = CalDraw.M6, TipF = CalDraw.M6;
	static readonly Color PipLine = new(0.11f, 0.14f, 0.25f, 0.4f);
	static readonly Color NowBg = new(0.66f, 0.2f, 0.25f, 0.12f);
	static readonly Color HoverBg = new(0.11f, 0.14f, 0.25f, 0.07f);

	/// <summary>
	/// PipState codes are 0 pending, 1 won, 2 lost and 3 current. PipGame holds the game id for
	/// played games and -1 otherwise, which decides whether a pip can be hovered or clicked.
	/// </summary>
	sealed class StripStep {
		public int Series;
		public Rect2 R;
		public bool Home, Now, Future, Playoff;
		public Texture2D Logo;
		public Rect2[] Pips = [];
		public int[] PipGame = [];
		public int[] PipState = [];
		public string Score = "";
		public Color ScoreCol = CalDraw.Ink;
	}

	readonly List<StripStep> _steps = [];
	/// <summary>
	/// Only played games with a Game object are stored, keyed by game id, and they supply the
	/// tooltip text.
	/// </summary>
	readonly Dictionary<int, (int Jornada, bool Win, string Score)> _games = new();
	readonly Action<int> _open, _select;
	CalendarData _d;
	float _stepW = 34f, _poX;
	/// <summary>
	/// A value of -1 means none. _hoverPipStep is the index of the slot that owns the hovered pip,
	/// kept apart from _hoverStep.
	/// </summary>
	int _sel = -1, _hoverStep = -1, _hoverPip = -1, _hoverPipStep = -1;
	Rect2 _selFrom, _selTo;
	/// <summary>
	/// _selT is the animation progress from 0 to 1, and _selA is the outline alpha blended from
	/// _selAFrom to _selATo.
	/// </summary>
	float _selT = 1f, _selA, _selAFrom, _selATo;
	string _tip = "", _tipEnd = "";
	Vector2 _tipAt;
	float _tipW, _tipEndW;
	public Action Animating;

	const int ScheduleSeries = 30;

	public CalStrip(Action<int> open, Action<int> select)
	{
		_open = open;
		_select = select;
		MouseFilter = MouseFilterEnum.Stop;
		MouseExited += () => SetHover(-1, -1, -1);
		// Resizes before the first Set have no data to lay out, so they are ignored.
		Resized += () => { if (_d != null) Build(); };
	}

	public void Set(CalendarData d) { _d = d; Build(); }

	void Build()
	{
		var d = _d;
		float w = Size.X - Shadow;
		// Slot width comes from the space left after the side padding (PadX each side), the playoff gap and
		// the playoff box, divided by ScheduleSeries, never less than 20. Example: width 1000 gives (1000
		// - 28 - 12 - 106) / 30 = 28.46, floored to 28.
		_stepW = Mathf.Max(20f, Mathf.Floor((w - 2 * PadX - PoGap - PoW) / ScheduleSeries));
		_poX = Mathf.Round(w - PadX - PoW);
		_steps.Clear();
		_games.Clear();
		int poN = 0;
		foreach (var s in d.Series) {
			var st = new StripStep {
				Series = s.Index,
				Home = s.UserHome,
				Now = s.Now,
				Future = s.Future,
				Playoff = s.Playoff,
				Logo = Art.Logo(d.C.League.Team(s.OppId).Abbr),
			};
			// Games are recorded for playoff series as well, although pips are only built for
			// regular series.
			foreach (var g in s.Games)
				if (g.Played && g.Game != null)
					_games[g.Id] = (g.Jornada, g.Win, $"{g.Rf}-{g.Ra}");
			if (!s.Playoff) {
				// The horizontal position comes from the series Index, not from enumeration order.
				st.R = new Rect2(PadX + s.Index * _stepW, StepY, _stepW, StepH);
				int n = s.Games.Count;
				st.Pips = new Rect2[n];
				st.PipGame = new int[n];
				st.PipState = new int[n];
				// Centres the pip row in the slot. Example: with a slot width of 28 and 3 games,
				// the row is 3 * 7 + 2 * 2 = 25 wide, so it starts 1.5 in, rounded.
				float px = Mathf.Round(st.R.Position.X + (_stepW - (n * PipW + (n - 1) * PipGap)) / 2f);
				for (int i = 0; i < n; i++) {
					var g = s.Games[i];
					st.Pips[i] = new Rect2(px + i * (PipW + PipGap), PipY, PipW, PipH);
					st.PipGame[i] = g.Played ? g.Id : -1;
					// A played game shows win or loss even if it is also flagged Now.
					st.PipState[i] = g.Played ? (g.Win ? 1 : 2) : g.Now ? 3 : 0;
				}
			} else {
				// Playoff series after the third are never added to _steps, so they cannot be
				// drawn, hovered or selected.
				if (poN >= 3) continue;
				st.R = new Rect2(_poX + PoPadX + poN * PoStepW, StepY + PoPadY, PoStepW, PipY);
				poN++;
				st.Score = $"{s.W}-{s.L}";
				// The score stays ink while the series is open and turns green or red once it is
				// done by comparing W and L.
				st.ScoreCol = !s.Done ? CalDraw.Ink : s.W > s.L ? CalDraw.Green : CalDraw.Red;
			}
			_steps.Add(st);
		}
		// Reapplies the selection to the new rectangles without animation, so a rebuild keeps the
		// outline on its slot.
		SetSelected(_sel, false);
		QueueRedraw();
	}

	bool RectOf(int series, out Rect2 r)
	{
		foreach (var s in _steps) if (s.Series == series) { r = s.R; return true; }
		r = default;
		return false;
	}

	public void SetSelected(int series, bool animate)
	{
		_sel = series;
		if (_d == null) return;
		bool active = RectOf(series, out var nr);
		float a1 = active ? 1f : 0f;
		// A series without a slot keeps the last target rectangle and fades alpha to 0 there.
		if (!active) nr = _selTo;
		// With no animation, or with an invisible outline, everything snaps to the target. When
		// animate is set, the code below still runs, but from and to are equal, so the outline
		// appears without sliding.
		if (!animate || _selA <= 0.01f) {
			_selFrom = _selTo = nr;
			_selA = _selAFrom = _selATo = a1;
			_selT = 1f;
			QueueRedraw();
			if (!animate) return;
		}
		// Starting from the current eased rectangle lets a retarget during an animation continue
		// smoothly.
		_selFrom = SelRect;
		_selAFrom = _selA;
		_selTo = nr;
		_selATo = a1;
		_selT = 0f;
		Animating?.Invoke();
	}

	Rect2 SelRect {
		get {
			float f = CalDraw.Ease(_selT);
			return new Rect2(_selFrom.Position.Lerp(_selTo.Position, f), _selFrom.Size.Lerp(_selTo.Size, f));
		}
	}

	public bool Step(float dt)
	{
		if (_selT >= 1f) return false;
		// The animation lasts 0.2 s. Example: dt 0.05 adds 0.25, so it finishes in four steps.
		_selT = Math.Min(1f, _selT + dt / 0.2f);
		_selA = _selAFrom + (_selATo - _selAFrom) * CalDraw.Ease(_selT);
		QueueRedraw();
		return _selT < 1f;
	}

	public override void _GuiInput(InputEvent e)
	{
		if (_d == null) return;
		if (e is InputEventMouseMotion m) { Hover(m.Position); return; }
		if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left) {
			Hover(b.Position);
			// A played pip opens its game, and anywhere else on a slot selects the series. Clicks
			// outside every slot return before AcceptEvent, so they are not consumed.
			if (_hoverPipStep >= 0 && _hoverPip >= 0 && _steps[_hoverPipStep].PipGame[_hoverPip] >= 0)
				_open(_steps[_hoverPipStep].PipGame[_hoverPip]);
			else if (_hoverStep >= 0)
				_select(_steps[_hoverStep].Series);
			else return;
			AcceptEvent();
		}
	}

	void Hover(Vector2 p)
	{
		int step = -1, estep = -1, epip = -1;
		for (int i = 0; i < _steps.Count; i++) {
			var s = _steps[i];
			if (!s.R.HasPoint(p)) continue;
			step = i;
			for (int j = 0; j < s.Pips.Length; j++)
				if (s.PipGame[j] >= 0 && s.Pips[j].Grow(2f).HasPoint(p)) { epip = j; estep = i; }
			break;
		}
		SetHover(step, estep, epip);
	}

	void SetHover(int step, int pipStep, int pip)
	{
		// An unchanged hover state skips the tooltip rebuild and the redraw.
		if (step == _hoverStep && pip == _hoverPip && pipStep == _hoverPipStep) return;
		_hoverStep = step;
		_hoverPip = pip;
		_hoverPipStep = pipStep;
		int gid = pipStep >= 0 && pip >= 0 ? _steps[pipStep].PipGame[pip] : -1;
		if (gid >= 0 && _games.TryGetValue(gid, out var g)) {
			// The tooltip is split in two, so the second part can be drawn in gold right after the
			// first, using the widths measured here.
			_tip = $"J{g.Jornada} · {(g.Win ? "G" : "P")} {g.Score} · ";
			_tipEnd = "Ver anotación ›";
			_tipW = CalDraw.W(TipF, 12, _tip);
			_tipEndW = CalDraw.W(TipF, 12, _tipEnd);
			_tipAt = new Vector2(_steps[pipStep].Pips[pip].GetCenter().X, _steps[pipStep].Pips[pip].Position.Y);
		} else _tip = "";
		MouseDefaultCursorShape = gid >= 0 || step >= 0 ? CursorShape.PointingHand : CursorShape.Arrow;
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_d == null) return;
		var full = new Rect2(0, 0, Size.X - Shadow, Size.Y - Shadow);
		CalDraw.Box(this, full, CalDraw.Card, CalDraw.Ink, 3, 6, Shadow);

		var po = new Rect2(_poX, StepY, PoW, StepH);
		DashedRect(po, CalDraw.Ink2);

		// The flag tracks whether any playoff slot exists, and the POSTEMP. label is drawn only
		// when the box is empty.
		bool par = false;
		for (int i = 0; i < _steps.Count; i++) {
			var s = _steps[i];
			var r = s.R;
			// The current-series background takes precedence over the hover background.
			if (s.Now) DrawStyleBox(CalDraw.Flat(NowBg, NowBg, 0, 3, 0), r);
			else if (i == _hoverStep) DrawStyleBox(CalDraw.Flat(HoverBg, HoverBg, 0, 3, 0), r);
			if (s.Playoff) {
				par = true;
				CalDraw.Logo(this, s.Logo, new Rect2(r.Position.X + 3, LogoY - 4, r.Size.X - 6, LogoH), 1f, 0.5f);
				CalDraw.Text(this, PoScoreF, 13, s.Score, r.Position.X, PipY - 5, 16, s.ScoreCol, HorizontalAlignment.Center, r.Size.X);
			}
			else {
				var bar = new Rect2(r.Position.X + 3, BarY, r.Size.X - 6, BarH);
				// The bar is filled red for the current series, solid ink for home and drawn as an
				// outline only for away.
				if (s.Now) DrawStyleBox(CalDraw.Flat(CalDraw.Red, CalDraw.Red, 0, 1, 0), bar);
				else if (s.Home) DrawStyleBox(CalDraw.Flat(CalDraw.Ink, CalDraw.Ink, 0, 1, 0), bar);
				else DrawStyleBox(CalDraw.Flat(CalDraw.Clear, CalDraw.Ink, 1, 1, 0), bar);
				CalDraw.Logo(this, s.Logo, new Rect2(r.Position.X + 3, LogoY, r.Size.X - 6, LogoH), s.Future ? 0.5f : 1f, 0.5f);
				for (int j = 0; j < s.Pips.Length; j++) {
					var pr = s.Pips[j];
					if (i == _hoverPipStep && j == _hoverPip) pr = pr.Grow(1f);
					switch (s.PipState[j]) {
					case 1: DrawStyleBox(CalDraw.Flat(CalDraw.Green, CalDraw.Green, 0, 1, 0), pr); break;
					case 2: DrawStyleBox(CalDraw.Flat(CalDraw.Red, CalDraw.Red, 0, 1, 0), pr); break;
					case 3: DrawStyleBox(CalDraw.Flat(CalDraw.Clear, CalDraw.Red, 2, 1, 0), pr); break;
					default: DrawStyleBox(CalDraw.Flat(CalDraw.Clear, PipLine, 1, 1, 0), pr); break;
					}
				}
			}
		}
		if (!par) CalDraw.Text(this, PoF, 13, "POSTEMP.", po.Position.X, po.Position.Y + 2, po.Size.Y - 4, CalDraw.Ink2, HorizontalAlignment.Center, po.Size.X);

		// The outline is drawn after the slots so it sits on top, and it is skipped once faded
		// out.
		if (_selA > 0.01f) DrawStyleBox(CalDraw.Flat(CalDraw.Clear, new Color(CalDraw.Ink, _selA), 2, 3, 0), SelRect);

		if (_tip.Length > 0) {
			float w = _tipW + _tipEndW + 16, h = 20;
			// Centres the tooltip above the pip and clamps it to stay 2 px inside the card.
			float x = Math.Clamp(Mathf.Round(_tipAt.X - w / 2), 2, full.End.X - w - 2);
			float y = Mathf.Round(_tipAt.Y - 8 - h);
			// The translucent box offset by 2 px is drawn first, so it acts as a shadow under the
			// tooltip.
			DrawStyleBox(CalDraw.Flat(new Color(CalDraw.Ink, 0.35f), CalDraw.Ink, 0, 3, 0), new Rect2(x + 2, y + 2, w, h));
			DrawStyleBox(CalDraw.Flat(CalDraw.Ink, CalDraw.Ink, 0, 3, 0), new Rect2(x, y, w, h));
			CalDraw.Text(this, TipF, 12, _tip, x + 8, y + 1, h, CalDraw.Card, HorizontalAlignment.Left, -1);
			CalDraw.Text(this, TipF, 12, _tipEnd, x + 8 + _tipW, y + 1, h, CalDraw.Gold2, HorizontalAlignment.Left, -1);
		}
	}

	void DashedRect(Rect2 r, Color c)
	{
		// The rectangle is inset by 1 px so the 2 px dashes stay within its bounds.
		var a = r.Position + Vector2.One;
		var b = r.End - Vector2.One;
		DrawDashedLine(a, new(b.X, a.Y), c, 2, 5);
		DrawDashedLine(new(b.X, a.Y), b, c, 2, 5);
		DrawDashedLine(b, new(a.X, b.Y), c, 2, 5);
		DrawDashedLine(new(a.X, b.Y), a, c, 2, 5);
	}
}
